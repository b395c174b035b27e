using System;
using System.Text;

namespace CalveDex
{
	/// <summary>
	/// Type-Length-Value data encoder.
	/// </summary>
	public class FentevexTLVEncoder
	{
		private FentevexTLVEncoder()
		{}

		/// <summary>
		/// Generate TLV for integer type data
		/// </summary>
		/// <param name="nData">data to be encoded</param>
		/// <param name="bTag">TLV type tag</param>
		/// <param name="aData">binary buffer to hold encoding data</param>
		/// <param name="nDataIndex">offset to the current data location</param>
		/// <returns>encoded length</returns>
		public static int EncodeIntTLV(int nData, byte bTag, ref byte[] aData, int nDataIndex)
		{
			// Four bytes in machine order, so six bytes are written. For example, 300 gives tag,
			// 4, 0x2C 0x01 0x00 0x00 on a little-endian machine.
			byte[] aInData = BitConverter.GetBytes(nData);

			return EncodeBytesTLV(aInData, bTag, ref aData, nDataIndex);
		}

		/// <summary>
		/// Generate TLV for short type data
		/// </summary>
		/// <param name="nData">data to be encoded</param>
		/// <param name="bTag">TLV type tag</param>
		/// <param name="aData">binary buffer to hold encoding data</param>
		/// <param name="nDataIndex">offset to the current data location</param>
		/// <returns>encoded length</returns>
		public static int EncodeShortTLV(short nData, byte bTag, ref byte[] aData, int nDataIndex)
		{
			// Two bytes in machine order, so four bytes are written.
			byte[] aInData = BitConverter.GetBytes(nData);

			return EncodeBytesTLV(aInData, bTag, ref aData, nDataIndex);
		}

		/// <summary>
		/// Generate TLV for ByteArray type data
		/// </summary>
		/// <param name="aInData">data to be encoded</param>
		/// <param name="bTag">TLV type tag</param>
		/// <param name="aData">binary buffer to hold encoding data</param>
		/// <param name="nDataIndex">offset to the current data location</param>
		/// <returns>encoded length</returns>
		public static int EncodeBytesTLV(byte[] aInData, byte bTag, ref byte[] aData, int nDataIndex)
		{
			int nRetVal = 0;

			// The layout is tag, length byte, then value bytes, and the return value is 2 plus the
			// value length. The caller must size aData, because writing past its end throws.
			aData[nDataIndex+nRetVal] = bTag;
			nRetVal++;

			// Convert.ToByte throws for values longer than 255 bytes, after the tag byte is
			// already written.
			aData[nDataIndex+nRetVal] = Convert.ToByte(aInData.Length);
			nRetVal++;

			for(int i=0; i<aInData.Length; i++)
			{
				aData[nDataIndex+nRetVal] = aInData[i];
				nRetVal++;
			}

			return nRetVal;
		}

		/// <summary>
		/// Generate TLV for byte type data
		/// </summary>
		/// <param name="cbData">data to be encoded</param>
		/// <param name="bTag">TLV type tag</param>
		/// <param name="aData">binary buffer to hold encoding data</param>
		/// <param name="nDataIndex">offset to the current data location</param>
		/// <returns>encoded length</returns>
		public static int EncodeByteTLV(byte cbData, byte bTag, ref byte[] aData, int nDataIndex)
		{
			int nRetVal = 0;
			aData[nDataIndex+nRetVal] = bTag;
			nRetVal++;
			aData[nDataIndex+nRetVal] = 1;
			nRetVal++;
			aData[nDataIndex+nRetVal] = cbData;
			nRetVal++;
			return nRetVal;
		}

		/// <summary>
		/// Generate TLV for string type data
		/// </summary>
		/// <param name="sData">data to be encoded</param>
		/// <param name="bTag">TLV type tag</param>
		/// <param name="aData">binary buffer to hold encoding data</param>
		/// <param name="nDataIndex">offset to the current data location</param>		
		/// <returns>encoded length</returns>
		public static int WriteDataTLV(string sData, byte bTag, ref byte[] aData, int nDataIndex)
		{
			int nRetVal = 0;
			byte[] aInData = null;

			aData[nDataIndex+nRetVal] = bTag;
			nRetVal++;
			
			// A null string throws here. An empty string writes only the tag and a zero length, 2
			// bytes, which the parser treats as the end of its data.
			if(sData.Length > 0)
			{
				aInData = EvrerixUtil.EncodeString(sData, EvrerixSettings.EncodingMode());
			}

			if(aInData == null || aInData.Length == 0)
			{
				aData[nDataIndex+nRetVal] = 0;
				nRetVal++;
			}
			else
			{
				// Encoded strings longer than 255 bytes throw here, with the tag already written.
				aData[nDataIndex+nRetVal] = Convert.ToByte(aInData.Length);
				nRetVal++;

				for(int i=0; i<aInData.Length; i++)
				{
					aData[nDataIndex+nRetVal] = aInData[i];
					nRetVal++;
				}
			}

			return nRetVal;
		}
	}
}
