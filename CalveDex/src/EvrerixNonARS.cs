/*
 * Answers three kinds of watcher request: device update, device delete and user logout. The
 * constructor subscribes them to static message delegates. Each handler checks the device IP,
 * changes the SU table through IFentevexSU, and replies to the requesting watcher with a
 * one-character result code framed by SendNotification2Watcher. A name update does not reply
 * directly: it goes to the auth manager, and the answer comes back through HandleAuthResult.
 * Whenever an SU-table call reports pending process data, the shared ManualResetEvent is set, and
 * deletes also notify the watcher list.
 */
using System;
using System.Threading;

namespace CalveDex
{
    /// <summary>
    /// Handlers are added with += to static delegates, so each instance created stays subscribed
    /// and is invoked for every matching message.
    /// </summary>
    public class EvrerixNonARS
    {
        IFentevexSU m_oSU;
        EvrerixWatchers m_watcherList;

        /// <summary>
        /// Set after any SU-table call that reports pending process data; whoever waits on it lives
        /// outside this class.
        /// </summary>
        ManualResetEvent m_oSUEv;

        public EvrerixNonARS()
        {
            // Singleton watcher list; in this class only HandleDevDelete notifies it.
            m_watcherList = EvrerixWatchers.getInstance();

            DeviceUpdateMessage.m_Handler += new MessageBase.MsgHandle(HandleDevUpdate);
            DeviceDeleteMessage.m_Handler += new MessageBase.MsgHandle(HandleDevDelete);
            UserLogoutWatcherMessage.m_Handler += new MessageBase.MsgHandle(HandleUserLogoutWatcher);

            EvrerixLog.LogDebugInfo("Created EvrerixNonARS.");
        }

        /// <summary>
        /// SetFentevexSU and SetSUEv must both be called before any message arrives, since every
        /// handler dereferences them without a null check.
        /// </summary>
        public void SetFentevexSU(IFentevexSU oSU)
        {
            m_oSU = oSU;
        }

        public void SetSUEv(ManualResetEvent ev)
        {
            m_oSUEv = ev;
        }
        /// <summary>
        /// Every branch returns the message ID; the outcome reaches the watcher only as '0' for
        /// success or '1' for failure.
        /// </summary>
        public object HandleDevUpdate(MessageBase msg)
        {
            DeviceUpdateMessage deviceUpdateMsg = (DeviceUpdateMessage)msg;

            string sDevIP = deviceUpdateMsg.m_sDevIP;
            string sWatcherIP = deviceUpdateMsg.m_sWatcherIP;
            int nPort = deviceUpdateMsg.m_nWatcherPort;
            short dialogID = deviceUpdateMsg.m_nDialogID;

            // An invalid device IP gets '1' and never touches the SU table.
            if (false == EvrerixUtil.validateIPAddr(sDevIP))
            {
                SendDeviceUpdateResp(sWatcherIP, nPort, dialogID, '1');
                return msg.nMessageID;
            }

            // Presence takes precedence: if both presence and name are flagged, only the presence
            // is applied.
            if (deviceUpdateMsg.m_bHasPresence)
            {
                if (deviceUpdateMsg.m_sPresence == "1")
                {
                    HandlePresenceUpdate(sWatcherIP,
                                           nPort,
                                           dialogID,
                                           sDevIP,
                                           true);
                }
                else if (deviceUpdateMsg.m_sPresence == "2")
                {
                    HandlePresenceUpdate(sWatcherIP,
                                           nPort,
                                           dialogID,
                                           sDevIP,
                                           false);
                }
                else
                {
                    // Any presence value other than "1" or "2", for example "3", is refused with
                    // '1'.
                    SendDeviceUpdateResp(sWatcherIP, nPort, dialogID, '1');
                }
            }
            else if (deviceUpdateMsg.m_bHasName)
            {
                string sName = deviceUpdateMsg.m_sName;
                // A null or empty name means logging out whoever is on the device, and a non-empty
                // name means a login attempt.
                if (string.IsNullOrEmpty(sName))
                {
                    HandleDelUserFromWatcher(sWatcherIP,
                                             nPort,
                                             dialogID,
                                             sDevIP);
                }
                else
                {
                    HandleAddUserFromWatcher(sWatcherIP,
                                             nPort,
                                             dialogID,
                                             sDevIP,
                                             sName);
                }
            }
            else
            {
                // A message with neither presence nor name is answered with '1'.
                SendDeviceUpdateResp(sWatcherIP, nPort, dialogID, '1');
            }

            return msg.nMessageID;
        }

        /// <summary>
        /// bPresent selects the present or absent update, and the reply code follows its result.
        /// </summary>
        private void HandlePresenceUpdate(string sWatcherIP, int nWatcherPort, short nDialogID,
                                            string sDevIP, bool bPresent)
        {
            bool bProcessDataPending = false;
            bool bRes = false;

            if (bPresent)
            {
                bRes = m_oSU.UpdateToPresentByWatcher(sDevIP, ref bProcessDataPending);
            }
            else
            {
                bRes = m_oSU.UpdateToAbsentByWatcher(sDevIP, ref bProcessDataPending);
            }

            if (bRes)
            {
                SendDeviceUpdateResp(sWatcherIP, nWatcherPort, nDialogID, '0');
            }
            else
            {
                SendDeviceUpdateResp(sWatcherIP, nWatcherPort, nDialogID, '1');
            }
            // The pending flag is checked independently of bRes, so the event can be set even
            // after a failed update, and it is set only after the reply is sent.
            if (bProcessDataPending)
            {
                m_oSUEv.Set();
            }
        }

        private void HandleDelUserFromWatcher(string sWatcherIP, int nWatcherPort, short nDialogID,
                                                string sDevIP)
        {
            bool bProcessDataPending = false;
            bool bRes = false;
            // Logout is keyed by device IP alone; the name is not consulted.
            bRes = m_oSU.UserLogout(sDevIP, ref bProcessDataPending);
            if (bRes)
            {
                SendDeviceUpdateResp(sWatcherIP, nWatcherPort, nDialogID, '0');
            }
            else
            {
                SendDeviceUpdateResp(sWatcherIP, nWatcherPort, nDialogID, '1');
            }
            if (bProcessDataPending)
            {
                m_oSUEv.Set();
            }
        }

        /// <summary>
        /// Sends no reply itself, so the watcher's dialog stays open until the auth manager
        /// answers.
        /// </summary>
        private void HandleAddUserFromWatcher(string sWatcherIP, int nWatcherPort, short nDialogID,
                                                string sDevIP, string sName)
        {
            // Try to authenticate, response will be returned in HandleAuthResult()
            string sDevID = FentevexTLVParser.DecodeDeviceID(sDevIP).ToString();
            // The decoded device ID and the raw IP are both passed on, along with the watcher
            // address and dialog ID needed to reply later.
            var oAuthManager = FentevexMessageDispatcher.getInstance().GetAuthManager();
            oAuthManager.HandleUserLoginWatcher(sWatcherIP, nWatcherPort, nDialogID, sName, sDevID, sDevIP);
        }
        /// <summary>
        /// A failed authentication replies '1' without changing the SU table; a successful one
        /// attempts UserLogin and replies according to its result.
        /// </summary>
        public void HandleAuthResult(string sWatcherIP, int nWatcherPort, short nDialogID,
                                       string sDevIP, string sName, bool bResult)
        {
            bool bProcessDataPending = false;
            bool bRes = false;

            if (bResult)
            {
                /* update SU table */
                bRes = m_oSU.UserLogin(sDevIP, sName, ref bProcessDataPending);

                if (bRes)
                {
                    SendDeviceUpdateResp(sWatcherIP, nWatcherPort, nDialogID, '0');
                }
                else
                {
                    SendDeviceUpdateResp(sWatcherIP, nWatcherPort, nDialogID, '1');
                }
                if (bProcessDataPending)
                {
                    m_oSUEv.Set();
                }
            }
            else
            {
                SendDeviceUpdateResp(sWatcherIP, nWatcherPort, nDialogID, '1');
            }
        }

        /// <summary>
        /// Once the IP is valid, the reply is '0' whatever DeleteSURecord found; what was deleted
        /// reaches watchers only through the ref outputs.
        /// </summary>
        public object HandleDevDelete(MessageBase msg)
        {
            DeviceDeleteMessage deviceDeleteMsg = (DeviceDeleteMessage)msg;

            string sWatcherIP = deviceDeleteMsg.m_sWatcherIP;
            int nPort = deviceDeleteMsg.m_nWatcherPort;
            short dialogID = deviceDeleteMsg.m_nDialogID;

            if (false == EvrerixUtil.validateIPAddr(deviceDeleteMsg.m_sDevIP))
            {
                SendDeviceDeleteResp(sWatcherIP, nPort, dialogID, '1');
                return msg.nMessageID;
            }

            // The ref outputs must be definitely assigned before the call; afterwards they hold
            // the deleted record's fields.
            string sID = string.Empty;
            string sIP = string.Empty;
            string sName = string.Empty;
            string sTG = string.Empty;
            string sCsbkCapable = string.Empty;
            bool bNotify = false;
            byte bStateSU = 0;
            long nChangeTime = 0;

            // The SU record is keyed by the device ID decoded from the IP, not by the IP string.
            string sDevID = FentevexTLVParser.DecodeDeviceID(deviceDeleteMsg.m_sDevIP).ToString();

            m_oSU.DeleteSURecord(sDevID, ref sID, ref sIP,
                                 ref sName, ref sTG,
                                 ref sCsbkCapable, ref bNotify, ref bStateSU, ref nChangeTime);
            // The watcher gets its reply before the watcher list is notified.
            SendDeviceDeleteResp(sWatcherIP, nPort, dialogID, '0');

            // Only a device that was registered triggers a notification; the change time is passed
            // on only when the state is absent, otherwise 0.
            if (bNotify)
            {
                if (bStateSU == EvrerixConst.m_cbAbsentSt)
                {
                    m_watcherList.Notify(sDevID, sID, sIP, sName, sTG,
                                         nChangeTime, sCsbkCapable);
                }
                else
                {
                    m_watcherList.Notify(sDevID, sID, sIP, sName, sTG,
                                         0, sCsbkCapable);
                }
            }

            return msg.nMessageID;
        }

        /// <summary>
        /// Reply codes: '0' logout succeeded; '1' no name given, or logout failed with no device
        /// IP; '2' the device IP is invalid, or logout failed with a device IP given.
        /// </summary>
        public object HandleUserLogoutWatcher(MessageBase msg)
        {
            UserLogoutWatcherMessage logoutWatcherMsg = (UserLogoutWatcherMessage)msg;

            string sWatcherIP = logoutWatcherMsg.m_sWatcherIP;
            int nPort = logoutWatcherMsg.m_nWatcherPort;
            short dialogID = logoutWatcherMsg.m_nDialogID;


            // An empty device IP skips validation and is passed unchanged to UserLogoutByWatcher.
            if (!string.IsNullOrEmpty(logoutWatcherMsg.m_sDevIP) && (false == EvrerixUtil.validateIPAddr(logoutWatcherMsg.m_sDevIP)))
            {
                SendUserLogoutResp(sWatcherIP, nPort, dialogID, '2');
                return msg.nMessageID;
            }

            if (!string.IsNullOrEmpty(logoutWatcherMsg.m_sName))
            {
                bool bProcessDataPending = false;
                bool bRes = false;

                bRes = m_oSU.UserLogoutByWatcher(logoutWatcherMsg.m_sDevIP, logoutWatcherMsg.m_sName,
                                                        ref bProcessDataPending);

                if (bRes)
                {
                    SendUserLogoutResp(sWatcherIP, nPort, dialogID, '0');
                }
                else
                {
                    if (string.IsNullOrEmpty(logoutWatcherMsg.m_sDevIP))
                    {
                        SendUserLogoutResp(sWatcherIP, nPort, dialogID, '1');
                    }
                    else
                    {
                        SendUserLogoutResp(sWatcherIP, nPort, dialogID, '2');
                    }
                }
                if (bProcessDataPending)
                {
                    m_oSUEv.Set();
                }
            }
            else
            {
                SendUserLogoutResp(sWatcherIP, nPort, dialogID, '1');
            }

            return msg.nMessageID;
        }

        /// <summary>
        /// The three Send*Resp wrappers differ only in message ID and TLV tag.
        /// </summary>
        private bool SendDeviceUpdateResp(string sIP, int nPort, short nDialogID, char cResponse)
        {
            return SendNotification2Watcher(sIP, nPort, nDialogID, (byte)MessageID.DEVICE_UPDATE, (byte)TLVTag.FENTEVEX_TAG_DEVICE_UPDATE_RESP, cResponse);
        }

        private bool SendDeviceDeleteResp(string sIP, int nPort, short nDialogID, char cResponse)
        {
            return SendNotification2Watcher(sIP, nPort, nDialogID, (byte)MessageID.DEVICE_DELETE, (byte)TLVTag.FENTEVEX_TAG_DEVICE_DELETE_RESP, cResponse);
        }

        private bool SendUserLogoutResp(string sIP, int nPort, short nDialogID, char cResponse)
        {
            return SendNotification2Watcher(sIP, nPort, nDialogID, (byte)MessageID.USER_LOGOUT_WATCHER, (byte)TLVTag.FENTEVEX_TAG_USER_LOGOUT_WATCHER_RESP, cResponse);
        }

        /// <summary>
        /// Frame layout: byte 0 is the message ID, bytes 1-2 are the dialog ID in machine byte
        /// order, then one TLV holding the response character as a string. Returns true only if a
        /// connection opened and SendData succeeded.
        /// </summary>
        private bool SendNotification2Watcher(string sWatcherIP, int nWatcherPort, short nDialogID,
            byte bMsgID, byte bTag, char cResponse)
        {
            bool bRes = false;
            IEvrerixConnection watcherConn = null;

            watcherConn = EvrerixTcpSV2.OpenConnection(sWatcherIP, nWatcherPort);
            if (watcherConn != null)
            {
                // Locking the connection object keeps frames from other code that locks the same
                // object from interleaving with this one.
                lock (watcherConn)
                {
                    if (EvrerixSettings.isDebugLock())
                        EvrerixLog.Info($"SendNotification2Watcher: WatcherConn lock start");

                    int nOffset = 0;
                    // The buffer has the fixed size m_cnDataBuffer, but only the first nOffset
                    // bytes are sent.
                    byte[] aResponse = new byte[EvrerixConst.m_cnDataBuffer];

                    aResponse[nOffset] = bMsgID;
                    nOffset++;

                    // On a little-endian host, dialog ID 0x0102 is written as 02 01.
                    byte[] aTmp = BitConverter.GetBytes(nDialogID);
                    for (int i = 0; i < aTmp.Length; i++)
                    {
                        aResponse[nOffset] = aTmp[i];
                        nOffset++;
                    }

                    // WriteDataTLV returns the number of bytes it wrote, which advances the offset
                    // past the TLV.
                    nOffset += FentevexTLVEncoder.WriteDataTLV(cResponse.ToString(), bTag, ref aResponse, nOffset);

                    if (watcherConn.SendData(aResponse, nOffset))
                    {
                        EvrerixLog.LogDataWatcher(aResponse, nOffset, true);
                        bRes = true;
                    }

                    if (EvrerixSettings.isDebugLock())
                        EvrerixLog.Info($"SendNotification2Watcher: WatcherConn lock end");
                }
            }
            else
            {
                // Without a connection, nothing is sent and the method returns false after
                // logging.
                EvrerixLog.LogDebugInfo("Connection disconnect! IP: " + sWatcherIP +
                                                            " Port " + nWatcherPort);
            }

            return bRes;
        }
    }
} //CalveDex
