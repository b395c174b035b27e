/*
 * Builds outgoing messages for watchers and parses incoming ones. Every message starts with a
 * one-byte message ID, may carry a two-byte dialog ID, and then holds a run of TLV fields.
 * Outgoing messages (the activity notification and the query reply) are written into a buffer of
 * EvrerixConst.m_cnDataBuffer bytes. A running offset moves on by the count each TLV encoder
 * returns, and the final offset becomes the message length. Incoming update and query packets are
 * copied and parsed in their constructors, where only a first TLV of type DEVICE_IP is used and
 * the device ID is derived from that address text. Parse failures are caught and logged, and they
 * leave the message with no data.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalveDex
{     
    /// <summary>
    /// Holds an outgoing message as a byte buffer, its message ID and the count of valid bytes; the
    /// buffer can be longer than Length, so a sender passes Length along with Buffer.
    /// </summary>
    public abstract class PduBase
    {
        protected byte[] m_pData;
        protected int m_nPduID;
        protected int m_nDataLength;

        public int PduID
        {
            get { return m_nPduID; }
            set { m_nPduID = value; }
        }

        public byte[] Buffer
        {
            get { return m_pData; }
            set { m_pData = value; }
        }

        public int Length
        {
            get { return m_nDataLength; }
            set { m_nDataLength = value; }
        }

        /// <summary>
        /// Sets only the buffer and the ID; Length stays 0 until a caller sets it.
        /// </summary>
        public PduBase(byte[] pData, int PduID)  
        {
            m_pData = pData;
            m_nPduID = PduID;
        }

        public PduBase()
        {
            m_pData = null;
            m_nPduID = 0;
            m_nDataLength = 0;
        }
    } //End PduBase


    /// <summary>
    /// Layout: byte 0 is ACTIVITY_NOTIFICATION_NEW, bytes 1-2 the dialog ID, then the
    /// subscription-state byte TLV, an optional expiry int TLV, and four text TLVs.
    /// </summary>
    internal class ActivityNotificationPDU : PduBase 
    {
        public ActivityNotificationPDU(Int16 nDialogID, byte cbSubscriptionState, Int32 nDeviceID, char ccEvent, 
            byte cbActivityState, int nInactiveDuration, Int32 nExpireTime = 0)
        {
            int nLen = 0;
            // Fixed-size buffer, so all fields together must fit in EvrerixConst.m_cnDataBuffer
            // bytes.
            m_pData = new byte[EvrerixConst.m_cnDataBuffer];

            m_pData[0] = (byte)MessageID.ACTIVITY_NOTIFICATION_NEW;

            nLen++;

            // BitConverter writes the two bytes in the machine's byte order, so the reader must
            // use the same order; the offset is 3 after this loop.
            byte[] aDialogID = BitConverter.GetBytes(nDialogID);
            for(int i = 0; i < aDialogID.Length; i++)
            {
                m_pData[nLen++] = aDialogID[i];
            }
            
            // Each encoder writes at offset nLen and returns how many bytes it wrote, which moves
            // the offset on for the next field.
            nLen += FentevexTLVEncoder.EncodeByteTLV(cbSubscriptionState, (byte)MOTTLVType.SERVICE_STATUS, ref m_pData, nLen);

            // An expiry of 0 means the EXPIRES_DURATION field is left out entirely, so receivers
            // must treat it as optional.
            if (nExpireTime != 0)
            {
                nLen += FentevexTLVEncoder.EncodeIntTLV(nExpireTime, (byte)MOTTLVType.EXPIRES_DURATION, ref m_pData, nLen);
            }

            string strValue = string.Empty;
            byte Type = 0;

            // These four values go out as decimal text rather than binary: device ID 1234 is sent
            // as "1234", and the event char as a one-character string.
            Type = (byte)MOTTLVType.EVENT_PACKAGE_DEVICE_ID;
            strValue = nDeviceID.ToString();
            nLen += FentevexTLVEncoder.WriteDataTLV(strValue, Type, ref m_pData, nLen);

            Type = (byte)MOTTLVType.EVENT;
            strValue = ccEvent.ToString();
            nLen += FentevexTLVEncoder.WriteDataTLV(strValue, Type, ref m_pData, nLen);

            Type = (byte)MOTTLVType.RADIO_ACTIVITY_STATE;
            strValue = cbActivityState.ToString();
            nLen += FentevexTLVEncoder.WriteDataTLV(strValue, Type, ref m_pData, nLen);

            Type = (byte)MOTTLVType.RADIO_ACTIVITY_INACTIVE_INTERVAL;
            strValue = nInactiveDuration.ToString();
            nLen += FentevexTLVEncoder.WriteDataTLV(strValue, Type, ref m_pData, nLen);

            // The final offset is the message length; bytes past it in the buffer are left zero.
            m_nDataLength = nLen;
        }
    } //End ActivityNotificationPDU


    #region Message
    /// <summary>
    /// Parses a radio-activity update packet: byte 0 is the message ID and TLVs start right at byte
    /// 1, with no dialog ID.
    /// </summary>
    public class EvrerixUpdateRadioActMsg : MessageBase
    {
        private const int m_cnMsgIDLen  = 1;        
        private const int m_cnDialogIDLen = 2;
        
        private int m_nDeviceID = 0;


        private int m_nPortTCP = 0;        
        private string m_sDeviceIP = string.Empty;
        private string m_sWatcherIP = string.Empty;
        /// <summary>
        /// Static, so one handler serves every instance of this message type; Handler returns it.
        /// </summary>
        public static MessageBase.MsgHandle m_Handler = null;
        

        public override MessageBase.MsgHandle Handler { get { return m_Handler; } }
        public int DeviceID { get { return this.m_nDeviceID; } }
        public string DeviceIP { get { return this.m_sDeviceIP; } }
        public string WatcherIP { get { return this.m_sWatcherIP; } }
        public int Port { get { return this.m_nPortTCP; } }

        //Construct a MsgParser for a Activity Update packet
        public EvrerixUpdateRadioActMsg(string sIP, int nPort, byte[] aData)
            : base(null, MessageID.UPDATE_RADIO_ACTIVITY)
        {
            int nPktLen = 0;
            // The watcher address and port come from the transport, not from the packet.
            m_sWatcherIP = sIP.Trim();
            m_nPortTCP = nPort;
            if (aData != null)
            {
                // A null packet leaves nPktLen at 0, so nothing is copied or parsed and DeviceIP
                // stays empty.
                nPktLen = aData.Length;
                EvrerixLog.LogDataWatcher(aData, aData.Length, true);
            }
           
            if (nPktLen > 0)
            {
                try
                {
                    // pData is the field inherited from MessageBase; copying the bytes keeps later
                    // changes to aData out of this message.
                    pData = new byte[nPktLen];
                    Array.Copy(aData, pData, nPktLen);
                    ParseUpdateMessage();
                }
                catch (Exception ex)
                {
                    // On any parse failure pData is cleared, and DeviceIP and DeviceID keep
                    // whatever was set before the throw.
                    pData = null;
                    if (EvrerixLog.IsLoggingFlow())
                    {
                        EvrerixLog.Info(string.Format("EvrerixUpdateRadioActMsg Constructor exception :{0}", ex.ToString()));
                    }
                }
            }
        }

       private bool checkPara(string sDeviceIP)
        {
            // An empty string from a missing or mistyped TLV goes through this same check.
            return EvrerixUtil.validateIPAddr(sDeviceIP);

        }
        public void ParseUpdateMessage()
        {
            // Skips only the one-byte message ID.
            int nIndex = m_cnMsgIDLen;
            string deviceIP = string.Empty;

            List<FentevexTLV> tlvs = FentevexTLVParser.ParseTLV(pData, nIndex);

            // Only the first TLV is looked at; a DEVICE_IP field in any later position is ignored.
            if (tlvs.Count != 0)
            {
               
                FentevexTLV tlv = tlvs[0];
                if (tlv.Type == (byte)MOTTLVType.DEVICE_IP)
                {
                    deviceIP = (string)tlv.Value;
                }
            }

            // An address that fails validation leaves DeviceIP empty and DeviceID 0.
            if (this.checkPara(deviceIP))
            {
                this.m_sDeviceIP = deviceIP;
                // DeviceID is derived from the address text, so it is set only together with
                // DeviceIP.
                this.m_nDeviceID = FentevexTLVParser.DecodeDeviceID(m_sDeviceIP);
            }
        }     
    } //End EvrerixUpdateRadioActMsg


    /// <summary>
    /// Parses a query packet laid out like the update packet, plus a two-byte dialog ID at bytes
    /// 1-2, so its TLVs start at byte 3.
    /// </summary>
    public class EvrerixQueryRadioActMsg :  MessageBase
    {
        private const int m_cnMsgIDLen = 1;
        private const int m_cnDialogIDLen = 2;
        
        private int m_nDeviceID = 0;
        private Int16 m_nDialogID;


        private int m_nPortTCP = 0;
        private string m_sDeviceIP = string.Empty;
        private string m_sWatcherIP = string.Empty;
        public static MessageBase.MsgHandle m_Handler = null;
        

        public override MessageBase.MsgHandle Handler { get { return m_Handler; } }
        public int DeviceID { get { return this.m_nDeviceID; } }
        public string DeviceIP { get { return this.m_sDeviceIP; } }
        public Int16 DialogID { get { return this.m_nDialogID; } }
        public string WatcherIP { get { return this.m_sWatcherIP; } }
        public int Port { get { return this.m_nPortTCP; } }

        //Construct a MsgParser for a Activity Query packet
        public EvrerixQueryRadioActMsg(string sIP, int nPort, byte[] aData) 
            : base(null, MessageID.QUERY_RADIO_ACTIVITY_REQUEST)
        {
            int nPktLen = 0;
            m_sWatcherIP = sIP.Trim();
            m_nPortTCP = nPort;
            if (aData != null)
            {
                nPktLen = aData.Length;
                EvrerixLog.LogDataWatcher(aData, aData.Length, true);
            }
           
            if (nPktLen > 0)
            {
                try
                {
                    pData = new byte[nPktLen];
                    Array.Copy(aData, pData, nPktLen);
                    ParseQueryMessage();
                }
                catch (Exception ex)
                {
                    pData = null;
                    if (EvrerixLog.IsLoggingFlow())
                    {
                        EvrerixLog.Info(string.Format("EvrerixQueryRadioActMsg Constructor_data :{0}", ex.ToString()));
                    }
                }
            }
        }

        private bool checkPara(string sDeviceIP)
        {
            return EvrerixUtil.validateIPAddr(sDeviceIP);

        }

        public void ParseQueryMessage()
        {
            int nIndex = m_cnMsgIDLen;
            string deviceIP = string.Empty;

            // Read in BitConverter's machine byte order, matching how the PDUs here write dialog
            // IDs; a packet shorter than 3 bytes throws here and the constructor clears pData.
            this.m_nDialogID = BitConverter.ToInt16(pData, nIndex);
            nIndex += m_cnDialogIDLen;

            List<FentevexTLV> tlvs = FentevexTLVParser.ParseTLV(pData, nIndex);

            if (tlvs.Count != 0)
            {
               
                FentevexTLV tlv = tlvs[0];
                if (tlv.Type == (byte)MOTTLVType.DEVICE_IP)
                {
                    deviceIP = (string)tlv.Value;
                }
            }

            if (this.checkPara(deviceIP))
            {
                this.m_sDeviceIP = deviceIP;
                this.m_nDeviceID = FentevexTLVParser.DecodeDeviceID(m_sDeviceIP);
            }
        }
        
    } //End EvrerixQueryRadioActMsg

    
    /// <summary>
    /// Builds the reply to a query: QUERY_RADIO_ACTIVITY_RESPONSE, the echoed dialog ID, then one
    /// text TLV holding the inactive interval.
    /// </summary>
    public class EvrerixQueryActResPDU 
    {
        private Int16 m_nDialogID = 0;
        private int m_nInactiveDuration = 0;

        public byte[] m_aQueryRes;
        public int m_nQueryResLen;

        public Int16 DialogID { get { return m_nDialogID; } }
        public int InactiveDuration { get { return m_nInactiveDuration; } }

        public EvrerixQueryActResPDU(Int16 nDialogID, int nInactiveDuration)
        {
            int nLen = 0;

            byte[] pData = new byte[EvrerixConst.m_cnDataBuffer];

            pData[nLen] = (byte)MessageID.QUERY_RADIO_ACTIVITY_RESPONSE;
            nLen++;

            byte[] aDialogID = BitConverter.GetBytes(nDialogID);
            for (int i = 0; i < aDialogID.Length; i++)
            {
                pData[nLen] = aDialogID[i];
                nLen++;
            }

            // The interval is sent as decimal text, so 45 seconds becomes "45".
            nLen += FentevexTLVEncoder.WriteDataTLV(nInactiveDuration.ToString(), (byte)MOTTLVType.RADIO_ACTIVITY_INACTIVE_INTERVAL,
                ref pData, nLen);

            m_nDialogID = nDialogID;
            m_nInactiveDuration = nInactiveDuration;

            m_nQueryResLen = nLen;
            // Copies only the written bytes into an exact-size array, so m_aQueryRes.Length equals
            // m_nQueryResLen.
            m_aQueryRes = new byte[m_nQueryResLen];
            Array.Copy(pData, m_aQueryRes, m_nQueryResLen);
        }
    }
    #endregion

}
