/*
 * Builds three watcher request messages from a received byte buffer plus the sender's IP and port.
 * Each constructor reads a 16-bit dialog ID at offset 1 and passes the bytes from offset 3 to
 * FentevexTLVParser.ParseTLV. It then copies the values of the tags it recognises into public
 * fields and ignores every other tag. Handlers are static per message class, so every instance of
 * a class returns the same delegate.
 */
using System;
using System.Collections.Generic;

namespace CalveDex
{
    public class DeviceUpdateMessage : MessageBase
    {
        public const string m_csPresence = "1";
        public const string m_csAbsence = "2";
        public const char m_ccSuccess = '0';
        public const char m_ccReject = '1';
        public string m_sDevIP;
        public short m_nDialogID;
        public string m_sWatcherIP;
        public int m_nWatcherPort;
        public bool m_bHasPresence;
        public string m_sPresence;
        public bool m_bHasName;
        public string m_sName;
        public static MessageBase.MsgHandle m_Handler;

        public DeviceUpdateMessage(string sIP, int nPort, byte[] aData)
            : base(null, MessageID.DEVICE_UPDATE)
        {
            m_sWatcherIP = sIP;
            m_nWatcherPort = nPort;
            // BitConverter reads the dialog ID in the machine's byte order, and a buffer shorter
            // than 3 bytes throws here. The byte at index 0 is not read by this constructor.
            m_nDialogID = BitConverter.ToInt16(aData, 1);

            List<FentevexTLV> aTLV = FentevexTLVParser.ParseTLV(aData, 3);
            for (int i = 0; i < aTLV.Count; i++)
            {
                // If a tag repeats, its last occurrence wins. IP values are trimmed, while name
                // values are stored exactly as received.
                if (aTLV[i].Type == EvrerixConst.m_cbIpTag)
                {
                    m_sDevIP = (string)aTLV[i].Value;
                    m_sDevIP = m_sDevIP.Trim();
                }
                else if (aTLV[i].Type == EvrerixConst.m_cbUserTag)
                {
                    m_bHasName = true;
                    m_sName = (string)aTLV[i].Value;
                }
                else if (aTLV[i].Type == EvrerixConst.m_cbPresenceTag)
                {
                    m_bHasPresence = true;
                    string rPresence = (string)aTLV[i].Value;
                    rPresence = rPresence.Trim();
                    // A presence value other than the two constants leaves m_sPresence null while
                    // m_bHasPresence is still true, so callers must check both. For example, " 3 "
                    // trims to "3" and is dropped.
                    if (rPresence == m_csPresence || rPresence == m_csAbsence)
                    {
                        m_sPresence = rPresence;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the static m_Handler, which stays null until some code assigns it, and is shared
        /// by every DeviceUpdateMessage.
        /// </summary>
        public override MessageBase.MsgHandle Handler
        {
            get 
            {
                return m_Handler;
            }
        }
    }

    public class DeviceDeleteMessage : MessageBase
    {
        public const char m_ccSuccess = '0';
        public const char m_ccReject = '1';
        public short m_nDialogID;
        public string m_sWatcherIP;
        public int m_nWatcherPort;
        public string m_sDevIP;
        public static MessageBase.MsgHandle m_Handler;

        public DeviceDeleteMessage(string sIP, int nPort, byte[] aData)
            : base(null, MessageID.DEVICE_DELETE)
        {
            m_sWatcherIP = sIP;
            m_nWatcherPort = nPort;
            m_nDialogID = BitConverter.ToInt16(aData, 1);
            List<FentevexTLV> aTLV = FentevexTLVParser.ParseTLV(aData, 3);

            for (int i = 0; i < aTLV.Count; i++)
            {
                // Only the IP tag is read from this message. If that tag is absent, m_sDevIP stays
                // null.
                if (aTLV[i].Type == EvrerixConst.m_cbIpTag)
                {
                    m_sDevIP = (string)aTLV[i].Value;
                    m_sDevIP = m_sDevIP.Trim();
                }
            }
        }

        public override MessageBase.MsgHandle Handler
        {
            get
            {
                return m_Handler;
            }
        }
    }

    public class UserLogoutWatcherMessage : MessageBase
    {
        public const char m_ccSuccess = '0';
        public const char m_ccUserNoExist = '1';
        public const char m_ccUserNoExistWithIP = '2';
        public short m_nDialogID;
        public string m_sWatcherIP;
        public int m_nWatcherPort;
        public string m_sDevIP;
        public bool m_bHasDevIP;
        public string m_sName;
        public static MessageBase.MsgHandle m_Handler;

        public UserLogoutWatcherMessage(string sIP, int nPort, byte[] aData)
            : base(null, MessageID.USER_LOGOUT_WATCHER)
        {
            m_sWatcherIP = sIP;
            m_nWatcherPort = nPort;
            m_nDialogID = BitConverter.ToInt16(aData, 1);
            List<FentevexTLV> aTLV = FentevexTLVParser.ParseTLV(aData, 3);

            for (int i = 0; i < aTLV.Count; i++)
            {
                if (aTLV[i].Type == EvrerixConst.m_cbIpTag)
                {
                    // m_bHasDevIP lets callers tell an absent IP tag from a present one. Without a
                    // user tag, m_sName stays null.
                    m_bHasDevIP = true;
                    m_sDevIP = (string)aTLV[i].Value;
                    m_sDevIP = m_sDevIP.Trim();
                }
                else if (aTLV[i].Type == EvrerixConst.m_cbUserTag)
                {
                    m_sName = (string)aTLV[i].Value;
                }
            }
        }

        public override MessageBase.MsgHandle Handler
        {
            get
            {
                return m_Handler;
            }
        }
    }
}
