using System;
using System.Net;
using System.Collections.Generic;

namespace CalveDex
{
	/// <summary>
	/// Type-Length-Value Data Parser
	/// </summary>	
	internal sealed class FentevexTLVParser
	{
		/// <summary>
		/// TLV header length (includes Tag and Lenght)
		/// </summary>
		private const int m_cnHeaderTLV = 2;

				
		private FentevexTLVParser()
		{}

		/// <summary>
		/// Parse TLV data in binary packet
		/// </summary>
		/// <param name="aData">binary data which contains TLV data</param>
		/// <param name="nIndex">current index to binary data</param>
		/// <returns>a list of parsed TLV</returns>
		public static List<FentevexTLV> ParseTLV(Byte[] aData, int nIndex)
		{
			List<FentevexTLV> oMyListTLV = new List<FentevexTLV>();

			int nPacketLen = (aData != null ? aData.Length : 0);
			try
			{
				if(aData != null)
				{
					// Each item is a tag byte, a length byte and the value. Parsing stops at the
					// first bad header or value, and items already parsed are kept.
					while(nIndex < nPacketLen)
					{
						byte bTag = 0;
						int nLength = 0;
						object oValue = null;

						if(ReadHeaderTLV(aData, nIndex, out bTag, out nLength))
						{
							nIndex += m_cnHeaderTLV;

							oValue = ReadValueTLV(aData, nIndex, bTag, nLength);

							if(oValue != null)
							{
								FentevexTLV oTLV = new FentevexTLV(bTag, nLength, oValue);
								oMyListTLV.Add(oTLV);
                                
								nIndex += nLength;
							}
							else
							{
								break;
							}
						}
						else
						{
							break;
						}
					}
				}
			}
			catch
			{
                EvrerixLog.LogEventFlow("ParseTLV failed in parsing data");
			}

			return oMyListTLV;
		}

		/// <summary>
		/// Checks the length of segment is valid or not
		/// </summary>
		/// <param name="aData">binary data</param>
		/// <param name="nIndex">current index to binary data</param>
		/// <param name="nSegmentLen">segment length to check</param>
		/// <returns>true for valid, false otherwise</returns>
		private static bool CheckLengthValid(Byte[] aData, int nIndex, int nSegmentLen)
		{
			bool bValid = false;

			if(nIndex < 0 || aData == null)
			{
				return bValid;
			}

			// For example, with a 10-byte array, index 8 and length 2 is valid, but length 3 is
			// not.
			if(nIndex + nSegmentLen <= aData.Length)
			{
				bValid = true;
			}

			return bValid;

		}

		/// <summary>
		/// read TLV header in the binary data
		/// </summary>
		/// <param name="aData">Source data</param>
		/// <param name="nIndex">index to the binary data</param>
		/// <param name="bTag">TLV Type Tag</param>
		/// <param name="nLength">length of TLV data (this does not include header length)</param>
		/// <returns>true for all OK, false otherwize</returns>
		private static bool ReadHeaderTLV(Byte[] aData, int nIndex, out byte bTag, out int nLength)
		{
			bool bRetVal = false;	 	// result value

			bool bValid = false;
			bTag = 0;
			nLength = 0;

			try
			{
				int nSegmentLen = m_cnHeaderTLV;

				// check out if data has enough length to be processed
				bValid = CheckLengthValid(aData, nIndex, nSegmentLen);	 		
			
				// if still enough length is left
				if(bValid)
				{
					// Tags not listed below become 0, which ends parsing. The list must match the
					// cases in ReadValueTLV.
					bTag = aData[nIndex];

                    // Supported types
                    switch (bTag)
                    {
                        case EvrerixConst.m_cbExpiresTag:
                        case EvrerixConst.m_cbEventsTag:
                        case EvrerixConst.m_cbPortTag:
                        case EvrerixConst.m_cbIdTag:
                        case EvrerixConst.m_cbNameTag:
                        case EvrerixConst.m_cbUserTag:
                        case EvrerixConst.m_cbIpTag:
                        case EvrerixConst.m_cbPresenceTag:
                        case EvrerixConst.m_cbSystemTag:
                        case EvrerixConst.m_cbSystemConfigTag:
                        case EvrerixConst.m_cbLeDomainIpTag:
                        case EvrerixConst.m_cbLeDomainPortTag:
                        case EvrerixConst.m_cbSiteIdTag:
                        case EvrerixConst.m_cbSlotNumTag:
                        case EvrerixConst.m_cbSlotTypeTag:
                        case EvrerixConst.m_cbPeerIdTag:
                        case EvrerixConst.m_cbARSQueryTimeout:
                        case EvrerixConst.m_ResponseCodeTag:
                            break;
                        default:
                            bTag = 0;
                            break;
                    }

					if(bTag != 0)
					{
						// The length is one unsigned byte, so a value can be at most 255 bytes.
						nLength = Convert.ToInt32(aData[nIndex+1]);

						// Check whether length is valid or not
						if(nLength >= 0)
						{
							bRetVal = true;
						}
					}
				}
			}
			catch(System.Exception)
			{
				bRetVal = false;
                EvrerixLog.LogEventFlow("ReadHeaderTLV failed in parsing TLV data");
			}

			return bRetVal;
		}

		/// <summary>
		/// read Integer(32bit) TLV
		/// </summary>
		/// <param name="aData">Source data</param>
		/// <param name="nIndex">index to the binary data</param>
		/// <param name="nSegmentLen">length of segment </param>
		/// <returns>result value</returns>
		private static int ReadIntTLV(Byte[] aData, int nIndex, int nSegmentLen)
		{		
			int nParseMax = 4;      // Int32 length
			int nRetVal = -1;		// result value

			bool bValid = false;

			// A zero length gives 0, and more than four bytes gives int.MaxValue without reading
			// the data.
			if(nSegmentLen == 0)
			{
				nRetVal = 0;
			}
			else if(nSegmentLen > nParseMax)
			{
				nRetVal = int.MaxValue;
			}
			else if(nSegmentLen > 0)
			{
				try
				{
					bValid = CheckLengthValid(aData, nIndex, nSegmentLen);

					if(bValid)
					{
						// Shorter values are zero-padded at the high end. For example, 0x2C 0x01
						// reads as 300 on a little-endian machine.
						byte[] aTmp = new byte[nParseMax];

						for(int i=0; i<nParseMax; i++)
						{
							if(i < nSegmentLen)
							{
								aTmp[i] = aData[nIndex+i];
							}
							else
							{
								aTmp[i] = 0;
							}
						}

						UInt32 uiTmp = BitConverter.ToUInt32(aTmp, 0);

						// Values at or above int.MaxValue are clamped, so 0xFFFFFFFF gives
						// int.MaxValue. If the segment overruns the array, -1 is returned and
						// ReadValueTLV turns it into null.
						if(uiTmp >= (UInt32)int.MaxValue)
						{
							nRetVal = int.MaxValue;
						}
						else
						{
							nRetVal = (int)uiTmp;
						}

						aTmp = null;
					}
				}
				catch(System.Exception)
				{
                    EvrerixLog.LogEventFlow("ReadIntTLV failed in parsing data");
				}
			}

			return nRetVal;
		}

		/// <summary>
		/// read Data TLV
		/// </summary>
		/// <param name="aData">Source data</param>
		/// <param name="nIndex">index to the binary data</param>
		/// <param name="nSegmentLen">length of segment </param>
		/// <returns>result value</returns>
		private static string ReadDataTLV(Byte[] aData, int nIndex, int nSegmentLen)
		{
		

			bool bValid = false;
			string sRetVal = string.Empty;

			if(nSegmentLen > 0)
			{
				try
				{
					bValid = CheckLengthValid(aData, nIndex, nSegmentLen);

					if(bValid)
					{
						sRetVal = EvrerixUtil.DecodeString(aData, nIndex, nSegmentLen, EvrerixSettings.EncodingMode());
					}
				}
				catch(System.Exception)
				{
					sRetVal = null;
                    EvrerixLog.LogEventFlow("ReadDataTLV failed in parsing data");
				}
			}

			// An empty or undecodable string becomes null, which stops ParseTLV. A zero-length
			// string item therefore ends parsing.
			if(string.IsNullOrEmpty(sRetVal))
			{
				sRetVal = null;
                EvrerixLog.LogEventFlow("ReadDataTLV failed, malformed packet");
			}

			return sRetVal;
		}

		/// <summary>
		/// parses the value of a TLV component
		/// </summary>
		/// <param name="aData">incoming data</param>
		/// <param name="nIndex">index of reading data</param>
		/// <param name="bTag">TLV tag</param>
		/// <param name="nTLVLen">TLV data length</param>
		/// <returns>object of parsed TLV data</returns>
		private static object ReadValueTLV(Byte[] aData, int nIndex, byte bTag, int nTLVLen)
		{
			object objRetVal = null;	// result value

			switch(bTag)
			{
				case EvrerixConst.m_cbExpiresTag:
					{
						objRetVal = ReadIntTLV(aData, nIndex, nTLVLen);

						// -1 marks a value that overruns the data, which ends parsing.
						if((int)objRetVal < 0)
						{
							objRetVal = null;
						}

						break;
					}
		
				case EvrerixConst.m_cbEventsTag:
				case EvrerixConst.m_cbPortTag:
				case EvrerixConst.m_cbIdTag:
				case EvrerixConst.m_cbNameTag:
				case EvrerixConst.m_cbUserTag:
				case EvrerixConst.m_cbIpTag:
				case EvrerixConst.m_cbPresenceTag:
				case EvrerixConst.m_cbSystemTag:
				case EvrerixConst.m_cbSystemConfigTag:
				case EvrerixConst.m_cbLeDomainIpTag:
				case EvrerixConst.m_cbLeDomainPortTag:
				case EvrerixConst.m_cbSiteIdTag:
				case EvrerixConst.m_cbSlotNumTag:
				case EvrerixConst.m_cbSlotTypeTag:
				case EvrerixConst.m_cbPeerIdTag:
				case EvrerixConst.m_cbARSQueryTimeout:
				case EvrerixConst.m_ResponseCodeTag:
                    {						
						objRetVal = ReadDataTLV(aData, nIndex, nTLVLen);

                        
						break;
					}
				default:
					{
						objRetVal = null;

						break;
					}
			}
			
			return objRetVal;
		}

		/// <summary>
		/// Decode the device id to integer
		/// </summary>
		/// <param name="sDeviceIP">device IP address</param>
		/// <returns>the decoded deviceid </returns>
		public static int DecodeDeviceID(string sDeviceIP)
		{
		    int deviceid =0;
		    byte[] ipBytes = null;
		
			IPAddress addr;
			bool isValidIP = IPAddress.TryParse(sDeviceIP, out addr);
			if (isValidIP)
			{
				ipBytes = addr.GetAddressBytes();
				ipBytes[0] = 0; //we keep the remaining last 3 s-bytes because it also unique in a network
				deviceid = BitConverter.ToInt32(ipBytes, 0);
				deviceid = IPAddress.NetworkToHostOrder(deviceid);
			}

	
			return deviceid;
		}

		/// <summary>
		/// A null string gives 0. Non-numeric or out-of-range text is logged and also gives 0.
		/// </summary>
		public static int String2Int32(String sStr)
		{
			int id = 0;

			try
			{
				id = Convert.ToInt32(sStr);
			}
			catch(Exception ex)
			{
                EvrerixLog.LogEventFlow(String.Format("FentevexTLVParser::String2Int exception{0}", ex.ToString()));
				id = 0;
			}

			return id;
		}

	} // end of class FentevexTLVParser
}
