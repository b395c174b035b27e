/*
 * Authenticates SU and Watcher logins against a remote server over UDP. Each login becomes an
 * EvrerixAuthRecord in m_authList with a fresh m_authID, and a request PDU is sent to the server.
 * AuthListener loops on DoListen, parses each reply and sends it back through the dispatcher as an
 * AuthRespMessage. HandleAuthResponse then matches the reply by ID and answers the SU with an ack
 * or nack, or hands the result to the non-ARS manager for a Watcher. TimeOut resends pending
 * requests and drops those that reach the retry ceiling. Sending needs the UDP client, which
 * AuthListener creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace CalveDex
{
    /// <summary>
    /// Dispatcher message for an SU login; HandleUserLoginMsg ignores it unless name, ID and IP are
    /// all non-null.
    /// </summary>
    public class UserLoginMessage : MessageBase
    {
        public string m_sName;
        public string m_sID;
        public string m_sIP;

        public UserLoginMessage(string sName, string sID, string sIP)
            : base(null, MessageID.USER_LOGIN)
        {
            // Call the Base class constructor with the nMessageID parameters
            m_sName = sName;
            m_sID = sID;
            m_sIP = sIP;
        }

        /// <summary>
        /// Static, so each EvrerixAuthentication constructed adds its handler here, and Handler
        /// returns the combined delegate.
        /// </summary>
        public static MessageBase.MsgHandle m_Handler;

        public override MessageBase.MsgHandle Handler
        {
            get { return m_Handler; }
        }
    }

    /// <summary>
    /// Logout request keyed only by the unit's IP; setting m_bNoAck to true suppresses the
    /// de-registration ack to the SU.
    /// </summary>
    public class UserLogoutMessage : MessageBase
    {
        public string m_sIP;
        public bool m_bNoAck;

        public UserLogoutMessage(string sIP, bool bNoAck)
            : base(null, MessageID.USER_LOGOUT)
        {
            // Call the Base class constructor with the nMessageID parameters
            m_sIP = sIP;
            m_bNoAck = bNoAck;
        }

        public static MessageBase.MsgHandle m_Handler;

        public override MessageBase.MsgHandle Handler
        {
            get { return m_Handler; }
        }
    }

    [CLSCompliant(false)]
    public class EvrerixAuthentication
    {
        /// <summary>
        /// Loop flag for AuthListener; it is set at construction and cleared by Shutdown or when
        /// the listener loop ends.
        /// </summary>
        bool m_bRun = false;
        /// <summary>
        /// Retry ceiling for TimeOut. A record starts at 1 and gains 1 per resend, so it is sent 15
        /// times (the initial send plus 14 resends) and is dropped on the 15th TimeOut call.
        /// </summary>
        const int m_cbMaxAuthTimes = 15;
        /// <summary>
        /// Source codes stored in EvrerixAuthRecord.m_nSource; they decide whether a verdict goes
        /// back to the SU as an ack or nack PDU, or to the non-ARS manager for a Watcher.
        /// </summary>
        const int m_cnSUSrcd = 1;
        const int m_cnWtchrSrcd = 2;
        string m_sServerIP = EvrerixSettings.AuthenticationServerIP();
        int m_nPort = EvrerixSettings.AuthenticationServerPort();
        EvrerixSU m_oSU;
        ManualResetEvent m_oSUEv;
        /// <summary>
        /// Static counter; HandleUserLogin pre-increments it so each new request gets the next ID,
        /// which the server echoes back and HandleAuthResponse looks up in the list.
        /// </summary>
        public static Int16 m_authID = 0;
        UdpClient m_authConn = null;
        IPEndPoint m_epAuthServer = null;
        /// <summary>
        /// Requests waiting for a server answer; an entry leaves on success, on failure or when it
        /// hits the retry ceiling.
        /// </summary>
        List<EvrerixAuthRecord> m_authList = null;

        /// <summary>
        /// Hooks this instance into the three static message delegates. SetFentevexSU and SetSUEv
        /// must also be called before logout or successful SU login messages arrive, since those
        /// handlers use m_oSU and m_oSUEv directly.
        /// </summary>
        public EvrerixAuthentication()
        {
            m_authList = new List<EvrerixAuthRecord>();
            UserLoginMessage.m_Handler += new MessageBase.MsgHandle(HandleUserLoginMsg);
            UserLogoutMessage.m_Handler += new MessageBase.MsgHandle(HandleUserLogoutMsg);
            AuthRespMessage.m_Handler += new MessageBase.MsgHandle(HandleAuthResponse);
            m_bRun = true;
        }

        //Create UDP connection with Authentication Server
        public void CreateConnection()
        {
            m_authConn = new UdpClient();
            // Placeholder endpoint; each UdpClient.Receive overwrites it with the sender of the
            // datagram.
            m_epAuthServer = new IPEndPoint(IPAddress.Any, 0);
            if (m_authConn != null)
            {
                try
                {
                    // Connect fixes the default remote host, so SendAuthRequest2Server can send
                    // without an endpoint; a failure is only logged and the client is kept.
                    m_authConn.Connect(m_sServerIP, m_nPort);
                    EvrerixLog.LogEventIP("Authentication listener started:", m_sServerIP, m_nPort);
                }
                catch
                {
                    EvrerixLog.LogEventIP("Authentication listener connect fail:", m_sServerIP, m_nPort);
                }
            }
        }

        //Close the connction with Authentication Server
        public void CloseConnection()
        {
            try
            {
                if (m_authConn != null)
                {
                    m_authConn.Close();
                    m_authConn = null;
                }
            }
            catch (Exception e)
            {
                EvrerixLog.LogDebugInfo("error on closing the Authentication udp connection: " + e.ToString());
            }
        }

        public void SetFentevexSU(EvrerixSU oSU)
        {
            m_oSU = oSU;
        }

        public void SetSUEv(ManualResetEvent ev)
        {
            m_oSUEv = ev;
        }

        /// <summary>
        /// Blocks until one datagram arrives and returns null on any failure, so AuthListener just
        /// loops again.
        /// </summary>
        public byte[] DoListen()
        {
            byte[] bytes = null;

            try
            {
                bytes = m_authConn.Receive(ref m_epAuthServer);
            }
            catch (SocketException e)
            {
                // Any socket error other than Shutdown rebuilds the client. It closes and
                // re-creates it under the lock on the current client, the same object
                // SendAuthRequest2Server locks before sending.
                if (e.SocketErrorCode != SocketError.Shutdown)
                {
                    EvrerixLog.LogEventService("Authentication Server socket shutting down, interrupting blocking read I/O");
                    lock (m_authConn)
                    {
                        CloseConnection();
                        CreateConnection();
                    }

                }
                bytes = null;
            }
            catch (Exception e)
            {
                bytes = null;
                EvrerixLog.LogEventIP(e.ToString(), "", 0);
            }
            return bytes;

        }


        //Listen the Authentication  Server.Handle the authentication master sent from the Authentication
        public void AuthListener()
        {

            // The connection is created only here, so SendAuthRequest2Server works only once
            // AuthListener has started.
            CreateConnection();

            try
            {

                while (m_bRun)
                {

                    byte[] bytes = DoListen();

                    UserAuthRespPDUBase oUserAuthResp = null;
                    if (bytes != null && bytes.Length > 0)
                    {
                        // If the first byte equals the full-info response type, the TLV parser is
                        // used, which needs at least 3 bytes: the type plus a 2-byte ID. Any other
                        // first byte with at least 4 bytes is read as the old fixed layout.
                        if (bytes[0] == EvrerixConst.m_cbAuthenticationResponse)
                        {
                            // double check it's full info authentication PDU or not
                            if (bytes.Length >= 3)
                            {
                                oUserAuthResp = new UserAuthFullInfoRespPDU(bytes);
                            }

                        }
                        else if (bytes.Length >= 4)
                        {
                            oUserAuthResp = new UserAuthRespPDU(bytes);
                        }
                        if (oUserAuthResp != null)
                        {
                            // The result reaches m_authList only through the dispatcher, which
                            // routes this message to HandleAuthResponse.
                            AuthRespMessage authRespMsg = new AuthRespMessage(oUserAuthResp.m_nAuthID, oUserAuthResp.m_bResult);
                            FentevexMessageDispatcher.getInstance().SendMessage(authRespMsg);
                        }
                    }
                }


            }
            catch (Exception e)
            {
                EvrerixLog.LogEventService(e.ToString());
            }
            finally { if (m_bRun == true) { m_bRun = false; } }
        }


        // user login handling. Supports SU source and Watcher source
        private void HandleUserLogin(String sName, string sID, string sIP, int nSource, string sWatcherIP = "", int nWatcherPort = 0, Int16 nDialogID = 0)
        {

            UserAuthRequestPDUBase oUserAuthRequestPDU = null;
            // The retry count starts at 1 for the initial send. The record is added before the
            // request goes out, so an early reply can already find it by ID.
            EvrerixAuthRecord authRecord = new EvrerixAuthRecord(sName, ++m_authID, 1, sID, sIP, nSource, sWatcherIP, nWatcherPort, nDialogID);
            m_authList.Add(authRecord);
            // The mode is read from settings on each send; full-info mode adds the device ID as a
            // second TLV item.
            if (EvrerixSettings.AuthenticationWithFullInfo())
            {
                // if sending auth request using new TLV mode
                oUserAuthRequestPDU = new UserAuthFullInfoRequestPDU(sName, sID, m_authID);
            }
            else
            {
                // if sending auth request using old mode
                oUserAuthRequestPDU = new UserAuthRequestPDU(sName, m_authID);
            }
            SendAuthRequest2Server(oUserAuthRequestPDU);
            LogEventAuth("Sent auth request to server", authRecord);
        }


        //user login handling.For Message handling 
        public object HandleUserLoginMsg(MessageBase msg)
        {
            UserLoginMessage userLoginMsg = (UserLoginMessage)msg;
            String sName = userLoginMsg.m_sName;
            string sID = userLoginMsg.m_sID;
            string sIP = userLoginMsg.m_sIP;
            if ((sName != null) && (sID != null) && (sIP != null))
            {
                HandleUserLogin(sName, sID, sIP, m_cnSUSrcd);
            }
            // The message ID is returned whether or not the login was processed.
            return msg.nMessageID;
        }

        // user login handling. Interface for Watcher 
        public void HandleUserLoginWatcher(String sWatcherIP, int nWatcherPort, Int16 nDialogID, String sName, string sID, string sIP)
        {
            if ((sName != null) && (sID != null) && (sIP != null) && (sWatcherIP != null))
            {
                HandleUserLogin(sName, sID, sIP, m_cnWtchrSrcd, sWatcherIP, nWatcherPort, nDialogID);
            }
        }
        // user logout handling
        public object HandleUserLogoutMsg(MessageBase msg)
        {
            UserLogoutMessage userLogoutMsg = (UserLogoutMessage)msg;
            if (userLogoutMsg.m_sIP != null)
            {
                bool bModified = false;
                // UserLogout reports through bModified whether SU state changed, and the event is
                // signalled only in that case.
                m_oSU.UserLogout(userLogoutMsg.m_sIP, ref bModified);
                if (userLogoutMsg.m_bNoAck == false)
                {
                    // send user de-registration Ack to SU
                    UserLogoutAckPDU userLogoutAckPDU = new UserLogoutAckPDU(userLogoutMsg.m_sIP);
                    SendUserDeRegAck2SU(userLogoutAckPDU);
                }
                if (bModified == true)
                {
                    m_oSUEv.Set();
                }
            }
            return msg.nMessageID;
        }


        //Handling Authentication retransmit
        public void TimeOut()
        {

            // remove expired entries
            List<EvrerixAuthRecord> authList = null;
            // Expired records are collected first, because removing them from m_authList while
            // enumerating it with foreach would throw InvalidOperationException.
            authList = m_authList.FindAll(delegate(EvrerixAuthRecord authRecord)
            {
                return authRecord.m_nAuthRetry >= m_cbMaxAuthTimes;
            });

            // for each expired entries,
            // if retry reach max, send UserLoginNackPDU to SU / send fail respond to Non-ARS
            // and remove from the authentication list
            foreach (EvrerixAuthRecord authRecord in authList)
            {
                if (authRecord.m_nSource == m_cnSUSrcd)
                {
                    // The timeout nack carries reason m_cbTimeout (2), which sets it apart from a
                    // rejected user (1).
                    UserLoginNackPDU userLoginNackPDU = new UserLoginNackPDU(UserLoginNackPDU.m_cbTimeout, authRecord.m_sIP);
                    SendUserRegNack2SU(userLoginNackPDU);
                }
                if (authRecord.m_nSource == m_cnWtchrSrcd)
                {
                    EvrerixNonARS objNonARS = FentevexMessageDispatcher.getInstance().GetNonARSManager();
                    objNonARS.HandleAuthResult(authRecord.m_sWatcherIP, authRecord.m_nWatcherPort, authRecord.m_nDialogID, authRecord.m_sIP, authRecord.m_sName, false);
                }
                LogEventAuth("Auth reach threshold", authRecord);
                m_authList.Remove(authRecord);
            }


            // send out the remaining entries
            foreach (EvrerixAuthRecord authRecord in m_authList)
            {
                UserAuthRequestPDUBase oUserAuthRequestPDU = null;
                if (EvrerixSettings.AuthenticationWithFullInfo())
                {
                    // if sending auth request using new TLV mode
                    oUserAuthRequestPDU = new UserAuthFullInfoRequestPDU(authRecord.m_sName, authRecord.m_sDevID, authRecord.m_nAuthID);

                }
                else
                {
                    // if sending auth request using old mode
                    oUserAuthRequestPDU = new UserAuthRequestPDU(authRecord.m_sName, authRecord.m_nAuthID);
                }
                SendAuthRequest2Server(oUserAuthRequestPDU);
                authRecord.m_nAuthRetry++;
                LogEventAuth("Auth retry", authRecord);
            }
        }


        //handling the responses from the Authentication  server
        public object HandleAuthResponse(MessageBase msg)
        {
            AuthRespMessage authRespMsg = (AuthRespMessage)msg;
            // A response whose ID matches no record is ignored, for example one that was already
            // dropped after 15 sends.
            EvrerixAuthRecord authRecord = m_authList.Find(delegate(EvrerixAuthRecord AuthRecord)
            {
                return AuthRecord.m_nAuthID == authRespMsg.m_nAuthID;
            });
            if (authRecord != null)
            {
                // if auth success, send success message to SU, and remove the auth enrty from the auth list
                if (authRespMsg.m_bResult == AuthRespMessage.m_cbAuthSuccess)
                {
                    bool bModified = false;
                    if (authRecord.m_nSource == m_cnSUSrcd)
                    {
                        m_oSU.UserLogin(authRecord.m_sIP, authRecord.m_sName, ref bModified);
                        // The session time in the ack is always 0.
                        int nSessionTime = 0;
                        UserLoginAckPDU userLoginAckPDU = new UserLoginAckPDU(nSessionTime, authRecord.m_sIP);
                        SendUserRegAck2SU(userLoginAckPDU);
                        LogEventAuth("Auth accepted, add name to database", authRecord);

                        if (bModified == true)
                        {
                            m_oSUEv.Set();
                        }
                    }
                    if (authRecord.m_nSource == m_cnWtchrSrcd)
                    {
                        EvrerixNonARS objNonARS = FentevexMessageDispatcher.getInstance().GetNonARSManager();
                        objNonARS.HandleAuthResult(authRecord.m_sWatcherIP, authRecord.m_nWatcherPort, authRecord.m_nDialogID, authRecord.m_sIP, authRecord.m_sName, true);
                    }
                    m_authList.Remove(authRecord);
                }
                // if auth fail, send fail message to SU and remove the auth enrty from the auth list
                else if (authRespMsg.m_bResult == AuthRespMessage.m_cbAuthFail)
                {
                    if (authRecord.m_nSource == m_cnSUSrcd)
                    {
                        UserLoginNackPDU userLoginNackPDU = new UserLoginNackPDU(UserLoginNackPDU.m_cbInvalidUser, authRecord.m_sIP);
                        SendUserRegNack2SU(userLoginNackPDU);
                    }
                    if (authRecord.m_nSource == m_cnWtchrSrcd)
                    {
                        EvrerixNonARS objNonARS = FentevexMessageDispatcher.getInstance().GetNonARSManager();
                        objNonARS.HandleAuthResult(authRecord.m_sWatcherIP, authRecord.m_nWatcherPort, authRecord.m_nDialogID, authRecord.m_sIP, authRecord.m_sName, false);
                    }
                    LogEventAuth("Auth rejected", authRecord);
                    m_authList.Remove(authRecord);
                }
            }
            return msg.nMessageID;
        }

        //send the authentication request message to server
        public void SendAuthRequest2Server(UserAuthRequestPDUBase userAuthRequestPDU)
        {
            // Serializes sends with the reconnect in DoListen, which locks the same client object;
            // CreateConnection must have run first.
            lock (m_authConn)
            {
                m_authConn.Send(userAuthRequestPDU.m_aAuthReq, userAuthRequestPDU.m_aAuthReq.Length);
            }
        }

        //send the login success message to the SU
        public void SendUserRegAck2SU(UserLoginAckPDU userLoginAckPDU)
        {
            EvrerixARS.SendData(userLoginAckPDU.m_userRegAck, userLoginAckPDU.m_userRegAck.Length, userLoginAckPDU.m_sIP);
        }

        //send the login fail message to the SU
        public void SendUserRegNack2SU(UserLoginNackPDU userLoginNackPDU)
        {
            EvrerixARS.SendData(userLoginNackPDU.m_userRegNack, userLoginNackPDU.m_userRegNack.Length, userLoginNackPDU.m_sIP);
        }

        //send the logout success message to the SU
        public void SendUserDeRegAck2SU(UserLogoutAckPDU userLogoutAckPDU)
        {
            EvrerixARS.SendData(userLogoutAckPDU.m_userDeRegAck, userLogoutAckPDU.m_userDeRegAck.Length, userLogoutAckPDU.m_sIP);
        }

        //add log
        private void LogEventAuth(string sMsg, EvrerixAuthRecord authRecord)
        {
            // Nothing is logged unless SU logging is on.
            if (EvrerixLog.IsLoggingSU() == true)
            {
                sMsg = sMsg + " (Name: " + authRecord.m_sName + ")";
                EvrerixLog.LogEventSU(sMsg, authRecord.m_sDevID, authRecord.m_sIP);
            }
        }
        /// <summary>
        /// Clearing m_bRun stops AuthListener after its current receive, and closing the socket
        /// makes that blocking Receive throw.
        /// </summary>
        public void Shutdown()
        {
            m_bRun = false;
            CloseConnection();
            m_epAuthServer = null;
        }
    }

    /// <summary>
    /// One pending authentication request; the watcher fields keep their defaults for SU-sourced
    /// records.
    /// </summary>
    public class EvrerixAuthRecord
    {

        public string m_sName = string.Empty;
        public string m_sDevID = string.Empty;
        public string m_sIP = string.Empty;

        public Int16 m_nAuthID;
        /// <summary>
        /// Number of sends so far, starting at 1; TimeOut compares it with m_cbMaxAuthTimes.
        /// </summary>
        public int m_nAuthRetry;

        public int m_nSource;
        /* for the Watcher source only */
        public string m_sWatcherIP = string.Empty;
        public int m_nWatcherPort;
        public Int16 m_nDialogID;

        public EvrerixAuthRecord(string sName, Int16 nAuthID, Int16 nRetry, string sDevID, string sIP, int nSource, string sWatcherIP, int nWatcherPort, Int16 nDialogID)
        {

            m_sName = sName;
            m_nAuthID = nAuthID;
            m_nAuthRetry = nRetry;
            m_sDevID = sDevID;
            m_sIP = sIP;
            m_nSource = nSource;
            m_sWatcherIP = sWatcherIP;
            m_nWatcherPort = nWatcherPort;
            m_nDialogID = nDialogID;
        }

    }
}
