/*
 * Tracks pending ARS queries from watchers. An incoming query is either rejected for bad
 * parameters, dropped as a duplicate, or recorded as an ARSQueryer and forwarded to the device as
 * a query packet. An ack from a device answers and removes every pending entry for that device's
 * IP. timeOut answers and removes entries whose deadline has passed. ARSQueryAckPDU builds the
 * one-byte-ID, dialog-ID, result-TLV frame that goes back to the watcher.
 */
using System;
using System.Collections.Generic;
using System.Text;



namespace CalveDex
{
    /// <summary>
    /// The constructor subscribes both handlers to static delegates; m_pQueryerList is shared by
    /// the handlers and timeOut.
    /// </summary>
    class FentevexARSQuery
    {
        public const string m_csQueryACK = "0";
        public const string m_csQueryTimeout = "1";

        /// <summary>
        /// Pending queries; an entry leaves either through a device ack or through timeOut.
        /// </summary>
        List<ARSQueryer> m_pQueryerList = new List<ARSQueryer>();

        public FentevexARSQuery()
        {
            ARSQueryMessage.m_Handler += new MessageBase.MsgHandle(HandleARSQueryMessage);
            ARSQueryAckMessage.m_Handler += new MessageBase.MsgHandle(HandleARSQueryAckMessage);
        }

        /// <summary>
        /// Returns MessageID.NONE for a null, rejected or duplicate message, and the message ID
        /// otherwise.
        /// </summary>
        private object HandleARSQueryMessage(MessageBase msg)
        {
            if (msg != null)
            {
                ARSQueryMessage arsQueryMsg = (ARSQueryMessage)msg;

                if (arsQueryMsg.InvalidPara)
                {
                    // If parsing threw before the dialog ID was read, the reject carries dialog ID
                    // 0.
                    ARSQueryAckPDU oARSQueryAck = new ARSQueryAckPDU(arsQueryMsg.DialogID, EvrerixConst.m_ccARSQueryReject);
                    EvrerixTcpSV2.SendData2Watcher(arsQueryMsg.WatcherIP, arsQueryMsg.PortTCP, oARSQueryAck.m_aQueryRes,
                                                0);
                    return MessageID.NONE;
                }

                /*
                 * If older watcher SA is used, must check if WatchIP and dialogID is the same.
                 * But if Watcher SA is used, socket(port) is taken into account in addition to 
                 * the watcher IP and dialogID.
                 */
                if (checkDuplicateNodes(arsQueryMsg.WatcherIP, arsQueryMsg.DialogID, arsQueryMsg.PortTCP))
                {
                    // A duplicate is dropped without any reply to the watcher.
                    return MessageID.NONE;
                }

                // The entry is recorded before the device is queried, so an ack that arrives
                // quickly can still match it.
                addQueryer(arsQueryMsg.WatcherIP, arsQueryMsg.PortTCP,
                            arsQueryMsg.DialogID, arsQueryMsg.TimeOutTime,
                            arsQueryMsg.DeviceIP);

                // The device is queried once per accepted query, even if another query for the
                // same device is already pending.
                sendARSQuery2Subscriber(arsQueryMsg.DeviceIP, arsQueryMsg.DeviceID);

                return msg.nMessageID;
            }
            else
            {
                return MessageID.NONE;
            }
        }

        /// <summary>
        /// The ack is matched only by its sender IP, m_sSuIP, against each entry's queried device
        /// IP.
        /// </summary>
        private object HandleARSQueryAckMessage(MessageBase msg)
        {
            if (msg != null)
            {
                ARSQueryAckMessage arsQueryAckMsg = (ARSQueryAckMessage)msg;
                travelARSQueryerList(arsQueryAckMsg.m_sSuIP);

                return msg.nMessageID;
            }
            else
            {
                return MessageID.NONE;
            }
        }

        private bool checkDuplicateNodes(string sWatcherIP,
                                         short nDialogID, int nPortTCP)
        {
            bool bRes = false;

            ARSQueryer existingNode = null;

            // In watcher mode the port is part of the match, so a duplicate behind another
            // port's entry is found too.
            existingNode = m_pQueryerList.Find(Queryer => Queryer.AddressIP == sWatcherIP &&
                                                     Queryer.DialogID == nDialogID &&
                                                     (!EvrerixSettings.WatcherMode() || Queryer.PortTCP == nPortTCP));

            if (existingNode != null)
            {
                if (!EvrerixSettings.WatcherMode())
                {
                    bRes = true;
                    EvrerixLog.LogDebugInfo("Duplicate node! WatcherIP: " + sWatcherIP +
                                                           " DialogID: " + nDialogID);
                }
                else
                {
                    if (existingNode.PortTCP == nPortTCP)
                    {
                        bRes = true;
                        EvrerixLog.LogDebugInfo("Duplicate node! WatcherIP: " + sWatcherIP +
                                                               " DialogID: " + nDialogID);
                    }
                }
            }

            return bRes;
        }
        /// <summary>
        /// Any entry whose deadline is at or before now gets the timeout code and is removed.
        /// FindAll returns a separate list, so removing from m_pQueryerList inside the loop is
        /// allowed.
        /// </summary>
        public void timeOut()
        {
            List<ARSQueryer> oTobeRemove = null;
            DateTime now = EvrerixUtil.DateTimeNow();

            oTobeRemove = m_pQueryerList.FindAll(Queryer => Queryer.TimeOutTime <= now);

            foreach (ARSQueryer oRemove in oTobeRemove)
            {
                ARSQueryAckPDU oARSQueryAck = new ARSQueryAckPDU(oRemove.DialogID, EvrerixConst.m_ccARSQueryTimeout);
                EvrerixTcpSV2.SendData2Watcher(oRemove.AddressIP, oRemove.PortTCP, oARSQueryAck.m_aQueryRes, 0);

                //remove
                m_pQueryerList.Remove(oRemove);
            }
        }

        /// <summary>
        /// Builds a 2-byte length, the query byte, and, if the database flag reads "1", a 2-byte
        /// CSBK option, then sends the packet to the device IP.
        /// </summary>
        public void sendARSQuery2Subscriber(string sDeviceIP, int nDeviceID)
        {
            int nArsLocationOption = 0;
            byte[] aData = new byte[EvrerixConst.m_cnDataBuffer];

            aData[0] = 0x00;//Length MSB
            aData[1] = 0x00;//Length LSB
            // The length bytes are reserved first and filled in after the payload size is known.
            nArsLocationOption += 2;

            aData[nArsLocationOption] = EvrerixARS.m_cbQuery;// MessageID ARS_LOCATION
            nArsLocationOption++;

            ManagedSqlite.ManagedSqliteClass ManagedSqliteClassObj = new ManagedSqlite.ManagedSqliteClass();

            // A new database object is created on each call, and the result is compared as a
            // string.
            string mobilityDB_status = ManagedSqliteClassObj.readSqlCsbk(EvrerixService.getmobilityDBstatus(), nDeviceID).ToString();
            if (mobilityDB_status == "1")
            {
                aData[nArsLocationOption++] = EvrerixConst.m_cbCsbkLenType;
                aData[nArsLocationOption++] = EvrerixConst.m_cbCsbkEnable;
            }

            // The length excludes the 2 prefix bytes; its bytes are swapped from BitConverter
            // order, which is big-endian on a little-endian host. Without the option,
            // nArsLocationOption is 3 and the prefix is 00 01; with it, 5 and 00 03.
            byte[] arsLocationOptionLength = BitConverter.GetBytes((ushort)(nArsLocationOption - 2));
            aData[0] = arsLocationOptionLength[1];
            aData[1] = arsLocationOptionLength[0];

            if (EvrerixARS.SendData(aData, nArsLocationOption, sDeviceIP))
            {
                // Logs only the bytes actually sent.
                EvrerixLog.LogDataSU(aData, nArsLocationOption);
            }
        }

        /// <summary>
        /// Adds unconditionally; the duplicate check is the caller's job.
        /// </summary>
        public void addQueryer(string sIP, int nPort, short nDialogID,
                               DateTime tTimeOutTime, string sDeviceIP)
        {
            ARSQueryer oARSQueryer = new ARSQueryer(sIP, nPort, nDialogID, tTimeOutTime,
                                                      sDeviceIP);
            m_pQueryerList.Add(oARSQueryer);
            EvrerixLog.LogDebugInfo("Add new watcher! WatcherIP: " + sIP +
                " Port: " + nPort +
                " DialogID: " + nDialogID + " DeviceIP: " + sDeviceIP +
                " TimeOutTime: " + tTimeOutTime);
        }

        /// <summary>
        /// Every entry for the device is answered, so several watchers waiting on one device are
        /// all served by a single ack.
        /// </summary>
        public void travelARSQueryerList(string sDeviceIP)
        {
            List<ARSQueryer> oToBeRemove = null;

            oToBeRemove = m_pQueryerList.FindAll(Queryer => Queryer.match(sDeviceIP));

            foreach (ARSQueryer oRemove in oToBeRemove)
            {
                ARSQueryAckPDU oARSQueryAck = new ARSQueryAckPDU(oRemove.DialogID, EvrerixConst.m_ccARSQueryAck);
                EvrerixTcpSV2.SendData2Watcher(oRemove.AddressIP, oRemove.PortTCP, oARSQueryAck.m_aQueryRes, 0);

                //remove
                m_pQueryerList.Remove(oRemove);
            }
        }
    }//FentevexARSQuery

    /// <summary>
    /// Holds one pending query: who asked (IP, port, dialog ID), which device was queried, and the
    /// deadline; all fields are set only in the constructor.
    /// </summary>
    public class ARSQueryer
    {
        public short DialogID
        {
            get { return m_nDialogID; }
        }
        public string QueriedDeviceIP
        {
            get { return m_sQueriedDeviceIP; }
        }

        public string AddressIP
        {
            get { return m_sAddressIP; }
        }

        public int PortTCP
        {
            get { return m_nPortTCP; }
        }

        public DateTime TimeOutTime
        {
            get { return m_tTimeOutTime; }
        }
        private string m_sAddressIP = string.Empty;
        private int m_nPortTCP;
        private short m_nDialogID;
        private string m_sQueriedDeviceIP = string.Empty;
        private DateTime m_tTimeOutTime;

        public ARSQueryer(string sIP, int nPort, short nDialogID, DateTime tTimeOutTime,
                            string sDeviceIP)
        {
            m_sAddressIP = sIP;
            m_nPortTCP = nPort;
            m_nDialogID = nDialogID;
            m_tTimeOutTime = tTimeOutTime;
            m_sQueriedDeviceIP = sDeviceIP;
        }
        public bool match(string sDeviceIP)
        {
            return sDeviceIP == m_sQueriedDeviceIP;
        }
    }

    public class ARSQueryMessage : MessageBase
    {
        public bool m_bInvalidPara;
        public short m_nDialogID;
        public string m_sWatcherIP;
        public string m_sDeviceIP;
        public int m_nDeviceID;
        public int m_nPortTCP;
        public DateTime m_tTimeOutTime;
        /// <summary>
        /// Payload layout constants: a 1-byte message ID followed by a 2-byte dialog ID, then TLVs.
        /// </summary>
        private const int m_cnMsgIDLen = 1;
        private const int m_cnDialogIDLen = 2;
        /// <summary>
        /// Timeout in seconds: 60 when no timeout TLV is present, and valid only from 5 to 300
        /// inclusive.
        /// </summary>
        private const int m_cnDefaultTimeout = 60;
        private const int m_cnMaxTimeout = 300;
        private const int m_cnMinTimeout = 5;

        public static MsgHandle m_Handler;
        public override MsgHandle Handler
        {
            get { return m_Handler; }
        }

        public short DialogID
        {
            get { return m_nDialogID; }
        }

        public string WatcherIP
        {
            get { return m_sWatcherIP; }
        }

        public int PortTCP
        {
            get { return m_nPortTCP; }
        }

        public int DeviceID
        {
            get { return m_nDeviceID; }
        }

        public string DeviceIP
        {
            get { return m_sDeviceIP; }
        }

        public DateTime TimeOutTime
        {
            get { return m_tTimeOutTime; }
        }
        public bool InvalidPara
        {
            get { return m_bInvalidPara; }
        }


        /// <summary>
        /// A parse failure is logged and leaves pData null with InvalidPara set, so the handler
        /// answers it as bad parameters.
        /// </summary>
        public ARSQueryMessage(string sIP, int nPort, byte[] aData)
            : base(null, MessageID.ARS_QUERY)
        {
            m_sWatcherIP = sIP;
            m_nPortTCP = nPort;
            int nMsgLen = 0;

            // Null or empty aData skips parsing, leaving every parsed field at its default and
            // InvalidPara false.
            if (aData != null)
            {
                nMsgLen = aData.Length;
                if (EvrerixLog.IsLoggingDataWatcher())
                {
                    EvrerixLog.LogDataWatcher(aData, aData.Length, true);
                }
            }

            if (nMsgLen > 0)
            {
                try
                {
                    // Keeps its own copy in pData because the base was given null.
                    pData = new byte[nMsgLen];
                    Array.Copy(aData, pData, nMsgLen);

                    ParseARSQueryMessage();
                }
                catch (Exception e)
                {
                    pData = null;
                    m_bInvalidPara = true;
                    EvrerixLog.LogEventWatcher("ARSQueryMessage Constructor", 0, "", e.ToString());
                }
            }

        }

        private bool checkDeviceIP(string sDeviceIP)
        {
            return EvrerixUtil.validateIPAddr(sDeviceIP);
        }
        private bool checkTimeout(int nTimeout)
        {
            bool bRes = true;
            // Bounds are inclusive: 5 and 300 pass, while 4 and 301 fail.
            if (nTimeout < m_cnMinTimeout ||
                m_cnMaxTimeout < nTimeout)
            {
                bRes = false;
            }

            return bRes;
        }

        private bool checkPara(string sDeviceIP, int nTimeout)
        {
            bool bRes = true;

            bRes = checkDeviceIP(sDeviceIP);
            // &= is not short-circuit, so the timeout is checked even when the IP fails.
            bRes &= checkTimeout(nTimeout);

            return bRes;
        }
        /// <summary>
        /// Byte 0 is the message ID, bytes 1-2 are the dialog ID, and TLVs start at offset 3. If a
        /// tag repeats, the last one wins. A missing device IP leaves an empty string, which fails
        /// validation and sets InvalidPara.
        /// </summary>
        public void ParseARSQueryMessage()
        {
            int nOffset = m_cnMsgIDLen;
            string sDeviceIP = string.Empty;
            int nTimeout = m_cnDefaultTimeout;

            m_nDialogID = BitConverter.ToInt16(pData, 1);
            nOffset += m_cnDialogIDLen;

            List<FentevexTLV> oOptionalTLV = FentevexTLVParser.ParseTLV(pData, nOffset);

            for (int i = 0; i < oOptionalTLV.Count; i++)
            {
                FentevexTLV oTLV = oOptionalTLV[i];
                if (oTLV.Type == (short)TLVTag.FENTEVEX_TAG_ARS_DEVICE_IP)
                {
                    sDeviceIP = (string)oTLV.Value;
                }
                else if (oTLV.Type == (short)TLVTag.FENTEVEX_TAG_TIMEOUT)
                {
                    // A timeout string that String2Int32 cannot parse throws, and the
                    // constructor's catch marks the message invalid.
                    nTimeout = FentevexTLVParser.String2Int32((string)oTLV.Value);
                }
            }

            if (!checkPara(sDeviceIP, nTimeout))
            {
                m_bInvalidPara = true;
                return;
            }

            // The deadline is in whole seconds from now; for example, timeout 30 gives now + 30 s,
            // compared later in timeOut.
            TimeSpan timeOutSpan = new TimeSpan(0, 0, nTimeout);
            m_tTimeOutTime = EvrerixUtil.DateTimeNow() + timeOutSpan;

            m_sDeviceIP = sDeviceIP;
            // The device ID derived from the IP is used later to look up the CSBK flag.
            m_nDeviceID = FentevexTLVParser.DecodeDeviceID(sDeviceIP);
        }
    }

    /// <summary>
    /// The payload is kept in the base pData, but only the sender IP is used, for matching pending
    /// queries.
    /// </summary>
    public class ARSQueryAckMessage : MessageBase
    {
        public string m_sSuIP;
        public static MsgHandle m_Handler;
        public override MsgHandle Handler
        {
            get { return m_Handler; }
        }

        public ARSQueryAckMessage(string sIP, byte[] pData)
            : base(pData, MessageID.ARS_QUERY_ACK)
        {
            m_sSuIP = sIP;
        }
    }

    /// <summary>
    /// Frame: byte 0 is ARS_QUERY_ACK, bytes 1-2 are the dialog ID in machine byte order, then one
    /// TLV holding the result character.
    /// </summary>
    public class ARSQueryAckPDU
    {
        //PDU using its callor to generating a payload to send to watcher
        public short DialogID
        {
            get { return m_nDialogID; }
        }

        private short m_nDialogID;
        private char m_cQueryRes;
        public byte[] m_aQueryRes;
        public int m_nQueryResLen;

        public ARSQueryAckPDU(short nDialogID, char cQueryRes)
        {
            int nOffset = 0;
            byte[] aQueryResFull = new byte[EvrerixConst.m_cnDataBuffer];

            aQueryResFull[nOffset] = (byte)MessageID.ARS_QUERY_ACK;
            nOffset++;

            byte[] aTmp = BitConverter.GetBytes(nDialogID);
            for (int i = 0; i < aTmp.Length; i++)
            {
                aQueryResFull[nOffset] = aTmp[i];
                nOffset++;
            }

            nOffset += FentevexTLVEncoder.WriteDataTLV(cQueryRes.ToString(), (byte)TLVTag.FENTEVEX_TAG_ARS_QUERY_RESULT_CODE, ref aQueryResFull, nOffset);

            m_nDialogID = nDialogID;
            m_cQueryRes = cQueryRes;

            /* Copy query result */
            m_nQueryResLen = nOffset;
            // m_aQueryRes is trimmed to exactly the encoded bytes, so its length equals
            // m_nQueryResLen.
            m_aQueryRes = new byte[m_nQueryResLen];
            Array.Copy(aQueryResFull, m_aQueryRes, m_nQueryResLen);
        }
    }
}
