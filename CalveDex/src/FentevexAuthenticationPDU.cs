/*
 * Builds and parses the byte PDUs used in user authentication. These are the server requests in a
 * fixed layout or a TLV layout, the two matching response forms, and the ack and nack packets
 * returned to SUs. AuthRespMessage carries a parsed verdict through the dispatcher to the
 * authentication handler.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalveDex
{
    // Authentication response msg
    public class AuthRespMessage : MessageBase
    {
        /// <summary>
        /// Result codes that HandleAuthResponse compares against; a full-info response converts its
        /// status item into one of these.
        /// </summary>
        public const byte m_cbAuthSuccess = 0;
        public const byte m_cbAuthFail = 1;

        public int m_nAuthID;
        public byte m_bResult;

        // Constructor
        public AuthRespMessage(int nAuthID, byte bResult)
            : base(null, MessageID.AUTHENTICATION_RESPONSE)
        {
            m_nAuthID = nAuthID;
            m_bResult = bResult;
        }

        public static MessageBase.MsgHandle m_Handler;

        public override MessageBase.MsgHandle Handler
        {
            get { return m_Handler; }
        }
    }

    /* Request */
    public class UserAuthRequestPDUBase
    {
        /// <summary>
        /// Filled by each subclass constructor; SendAuthRequest2Server sends these bytes as they
        /// are.
        /// </summary>
        public byte[] m_aAuthReq = null;
        public Int16 m_nAuthID = 0;
        public UserAuthRequestPDUBase(Int16 authID)
        {
            m_nAuthID = authID;
        }
    }

    public class UserAuthRequestPDU : UserAuthRequestPDUBase
    {
        public const byte m_cbAuthRequest = 1;

        public int m_nNameLen; /* name len */

        public UserAuthRequestPDU(String sName, Int16 authID)
            : base(authID)
        {
            byte[] bytes = EvrerixUtil.EncodeString(sName, EvrerixSettings.EncodingMode()); /* name, according to the encoding configuration */
            m_nNameLen = bytes.Length;
            // Layout: type, ID high byte, ID low byte, name length, name. For example, ID 258 with
            // a name that encodes to 3 bytes gives 01 01 02 03 followed by the 3 name bytes.
            m_aAuthReq = new byte[4 + m_nNameLen];
            m_aAuthReq[0] = m_cbAuthRequest;   /* Message type */
            m_aAuthReq[1] = (byte)(authID >> 8);    /* ID high bytes */
            m_aAuthReq[2] = (byte)(authID & 0xFF);    /* ID low bytes */
            m_aAuthReq[3] = (byte)m_nNameLen; /* name len */
            Array.Copy(bytes, 0, m_aAuthReq, 4, m_nNameLen); /* name */
        }
    }

    public class UserAuthFullInfoRequestPDU : UserAuthRequestPDUBase
    {
        // If server supports Full info authentcation method
        public UserAuthFullInfoRequestPDU(String sName, String sID, Int16 authID)
            : base(authID)
        {
            byte[] data = new byte[3 + 2 * (2 + 255)]; /* type, ID, then name and ID items of at most 255 bytes each */
            int nIndex = 0;

            data[nIndex++] = EvrerixConst.m_cbAuthenticationRequest;
            // Unlike the fixed layout, the ID bytes come from BitConverter, so their order follows
            // the machine's endianness; UserAuthFullInfoRespPDU reads the echoed ID the same way.
            byte[] temp = BitConverter.GetBytes(authID);
            for (int i = 0; i < temp.Length; i++)
            {
                data[nIndex++] = temp[i];
            }

            // The return value of WriteDataTLV is added to nIndex, so it must be the count of
            // bytes it wrote.
            nIndex += FentevexTLVEncoder.WriteDataTLV(sName, EvrerixConst.m_cbUserTag, ref data, nIndex); /* name tag */
            nIndex += FentevexTLVEncoder.WriteDataTLV(sID, EvrerixConst.m_cbIdTag, ref data, nIndex); /* ID tag */

            // Trims the worst-case buffer down to the bytes actually written.
            m_aAuthReq = new byte[nIndex];
            Array.Copy(data, m_aAuthReq, nIndex);
        }
    }

    /* Response */
    public class UserAuthRespPDUBase
    {
        public Int16 m_nAuthID;
        public byte m_bResult;

    }

    public class UserAuthRespPDU : UserAuthRespPDUBase
    {

        public const byte m_cbAuthResponse = 2;

        public UserAuthRespPDU(byte[] aData)
        {
            // The ID is big-endian in bytes 1-2 and the result is in byte 3; for example, 02 01 02
            // 00 gives ID 258 and success (0). AuthListener ensures at least 4 bytes.
            m_nAuthID = (Int16)(aData[1] * 256 + aData[2]);
            m_bResult = aData[3];
        }
    }

    public class UserAuthFullInfoRespPDU : UserAuthRespPDUBase
    {
        public const byte m_cbAuthResponse = 46;

        public UserAuthFullInfoRespPDU(byte[] aData)
        {
            m_nAuthID = BitConverter.ToInt16(aData, 1);
            m_bResult = AuthRespMessage.m_cbAuthFail; /* a response without a status item is a failure */

            // TLV items start after the type byte and the 2-byte ID. If several status items
            // appear, the last one wins; its value is decimal text, and Convert.ToByte throws on
            // text that is not a number in 0-255.
            List<FentevexTLV> tlvs = FentevexTLVParser.ParseTLV(aData, 3);
            for (int i = 0; i < tlvs.Count; i++)
            {
                FentevexTLV tlv = tlvs[i];
                if (tlv.Type == EvrerixConst.m_ResponseCodeTag) /* auth status tag */
                {
                    m_bResult = Convert.ToByte((String)tlv.Value);
                }
            }
        }
    }

    /* Ack */
    public class UserLoginAckPDU
    {
        public byte[] m_userRegAck;

        public string m_sIP;

        public UserLoginAckPDU(int nSessionTime, string sIP)
        {
            /* Type value length value */
            m_userRegAck = new byte[4];
            // Byte 0 is 0 and byte 1 is the length 2 of the two values that follow, the ack code
            // and the session time. Convert.ToByte throws OverflowException for a session time
            // outside 0-255.
            m_userRegAck[0] = 0;
            m_userRegAck[1] = 2;
            m_userRegAck[2] = EvrerixARS.m_cbUserAckOk;
            m_userRegAck[3] = Convert.ToByte(nSessionTime);
            m_sIP = sIP;
        }
    }

    public class UserLoginNackPDU
    {
        public const byte m_cbInvalidUser = 1;
        public const byte m_cbTimeout = 2;

        public byte[] m_userRegNack;

        public string m_sIP;

        public UserLoginNackPDU(int nFailReason, string sIP)
        {
            /* Type Length Value */
            m_userRegNack = new byte[4];
            // Same layout as the ack, with the error code and reason 1 (invalid user) or 2
            // (timeout).
            m_userRegNack[0] = 0;
            m_userRegNack[1] = 2;
            m_userRegNack[2] = EvrerixARS.m_cbUserAckErr;
            m_userRegNack[3] = Convert.ToByte(nFailReason);/* registration fail reason*/
            m_sIP = sIP;
        }
    }

    public class UserLogoutAckPDU
    {
        public byte[] m_userDeRegAck;

        public string m_sIP;

        //De-registration Ack
        public UserLogoutAckPDU(string sIP)
        {
            /* Type Length Value */
            m_userDeRegAck = new byte[3];
            // Length 1, because only the de-registration ack code follows.
            m_userDeRegAck[0] = 0;
            m_userDeRegAck[1] = 1;
            m_userDeRegAck[2] = EvrerixARS.m_cbDeregAck;
            /* de-registration is always successful */
            m_sIP = sIP;
        }
    }
}
