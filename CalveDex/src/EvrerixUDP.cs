using System;
using System.Net;
using System.Net.Sockets;

namespace CalveDex
{
	/// <summary>
	/// UDP listener that keeps the sender endpoint of the last received datagram and one response
	/// buffer reused for every reply.
	/// </summary>
	sealed class EvrerixUDP : UdpClient
	{
		// radioheards protocol specific constants
		public const int m_cnRespBuf = 10; // server to client  (16-bit checksum)

		// file logging levels
		private const byte m_cbLogText = 1; // errors, information to user
		private const byte m_cbLogUDP  = 6; // RNI UDP got data
		// local vars
		private byte[] m_aResp;
		private int m_nListenPort;
		/// <summary>
		/// Every Receive overwrites this, so the client address and port accessors only ever report
		/// the most recent sender.
		/// </summary>
		private IPEndPoint m_epClient;
		/// <summary>
		/// Passed by ref into each ProcessMsg call; each accepted registration sets it anew.
		/// </summary>
		private string m_csbkCapable = string.Empty;

		//************************** public methods **************************

		/* == EvrerixUDP ==
		* Description: connects to UDP suite of listener.
		*              all local ip addresses to listen to 
		*              the specified port
		* Parameters: port - port number to connect to
		* Returns: self
		* ========================================================= */
		public EvrerixUDP(int nPort) : base (new IPEndPoint(IPAddress.Any, nPort))
		{
			// The base constructor binds before this body runs, so a port already in use throws
			// before any field is set.
			m_aResp = new byte[m_cnRespBuf];                          // start with no data
			m_csbkCapable = string.Empty;
			m_nListenPort = nPort;
			m_epClient = new IPEndPoint(IPAddress.Any, 0);  // 0 = no data yet
		} // EvrerixUDP from port

		/* == EvrerixUDP ==
		* Description: connects to UDP suite of listener.
		*              responses sent from the specified ip
		* Parameters: sAddressIP    - server ip address to bind
		*             port         - server port number to connect to
		* Returns: self
		* ========================================================= */
		public EvrerixUDP(string sAddressIP, int nPort) : base (new IPEndPoint(IPAddress.Parse(sAddressIP), nPort))
		{
			// IPAddress.Parse throws FormatException on a malformed address, before the socket or
			// any field exists.
			m_aResp = new byte[m_cnRespBuf];                          // start with no data
			m_csbkCapable = string.Empty;
			m_nListenPort = nPort;
			m_epClient = new IPEndPoint(IPAddress.Any, 0);  // 0 = no data yet
		} // EvrerixUDP from port

		/* == DoListen ==
		* Description: listens for incoming datagram
		* Parameters:  -
		* Returns:     data - byte[] 
		* ========================================================= */
		public byte[] DoListen() 
		{
			// Null means no datagram was received, either because the receive failed or was
			// interrupted; callers must not treat it as an empty message.
			byte[] data = null;
			try
			{
				// note: wait here until client connects, socket is closed when receive fails
				data = this.Receive(ref m_epClient);
				if (EvrerixLog.IsLoggingIP())
				{
					EvrerixLog.LogEventIP("Message received from", GetClientAddress(), GetClientPort());
				}
			} 
			catch (SocketException e)
			{
				// other specific codes: http://msdn.microsoft.com/library/default.asp?
				//						 url=/library/en-us/cpref/html/frlrfsystemnetsocketssocketerrorclasstopic.asp
				if (e.SocketErrorCode != SocketError.Shutdown)
				{
					EvrerixLog.LogEvent("UDP socket shutting down, interrupting blocking read I/O", 2);
				}
				data = null;
			} 
			catch (Exception e) 
			{
				data = null;
				EvrerixLog.LogEventIP(e.ToString(), "", 0);
			}
			return data;
		} // DoListen

		/* == GetServerPort ==
		* Description: accessor
		* Parameters:  -
		* Returns:     server port# - int
		* ========================================================= */
		public int GetServerPort()
		{
			return m_nListenPort; // last port# opened to datagrams
		} // GetServerPort

		/* == GetClientPort ==
		* Description: accessor
		* Parameters:  -
		* Returns:     client port# - int
		* ========================================================= */
		public int GetClientPort()
		{
			return m_epClient.Port; // last datagram client port#
		} // GetClientPort

		/* == GetClientAddress ==
		* Description: accessor
		* Parameters:  -
		* Returns:     client ip address - string
		* ========================================================= */
		public string GetClientAddress()
		{
			return m_epClient.Address.ToString(); // last datagram client ipv4/ipv6 address
		} // GetClientAddress

		/* == ProcessRNI ==
		* Description: receives packets according to RadioNetworks, Inc.'s protocol
		* Parameters: aSU     - given radio
		*             aInData - inbound raw packet
		*             nEventTime - event time onto device (in ms)
		* Returns: processed status - outbound response for the packet is set accordingly
		* ========================================================= */
		public bool ProcessRNI(ref EvrerixSU aSU, byte[] aInData, long nEventTime)
		{
			bool bRsp = false;
			if ((aInData != null) && (aInData.Length > 0) && (aSU != null))
			{
				string sRemoteIP = string.Empty;
				byte[] byData = null;
				try
				{
					// In RNI mode the sender IP is carried inside the payload and stripped off.
					// Otherwise the UDP source of the last Receive is used, so this must run
					// before the next DoListen replaces it.
					if (EvrerixSettings.ModeRNI())
					{
						sRemoteIP = EvrerixUtil.DecodeIP(aInData);
						byData = EvrerixUtil.RemoveIP(aInData);
					}
					else
					{
						sRemoteIP = GetClientAddress();
						byData = aInData;
					}
					if (EvrerixLog.IsLoggingDataSU())
					{
						EvrerixLog.LogDataSU(byData, byData.Length);
					}
					// handle the packet data
					int nResponseLen = aSU.ProcessMsg(sRemoteIP, byData, nEventTime, ref m_aResp, ref m_csbkCapable);
					// any data to send back?
					if (nResponseLen >= 0)
					{
						// True even if the reply send below fails; only a rejected packet or an
						// exception yields false.
						bRsp = true; // successful inbound processing
						if (nResponseLen > 0)
						{
							// Only the first nResponseLen bytes of the shared buffer are sent.
							if (EvrerixARS.SendData(m_aResp, nResponseLen, sRemoteIP))
							{
								if (EvrerixLog.IsLoggingDataSU()) // log only if response was sent successfuly
								{
									EvrerixLog.LogDataSU(m_aResp, nResponseLen);
								}
							}
						}
					}
				} 
				catch (Exception e)
				{
					bRsp = false;
					EvrerixLog.LogEventIP(e.ToString(), sRemoteIP, GetClientPort());
				}
				byData = null; // release the mem immediately for while loop
			}
            return bRsp;
		} // ProcessRNI

        /// <summary>
        /// Returns false without logging when the input is rejected. sIP must be non-null because
        /// its Length is read directly.
        /// </summary>
        public static bool DoSendData(byte[] aData, int nDataLen, string sIP, int nPort)
        {
            bool bDataSent = false;
            // validate input source
            if ((aData != null) && (nDataLen <= aData.Length) && (sIP.Length > 0))
            {
                EvrerixLog.LogEventIP("Sending message to", sIP, nPort);
                try
                {
                    // create data
                    if (EvrerixService.sendUdpData(aData, nDataLen, sIP, nPort))
                    {
                        bDataSent = true;
                    }
                }
                catch (Exception e)
                {
                    bDataSent = false;
                    EvrerixLog.LogEventIP(e.ToString(), sIP, nPort);
                }
                if (bDataSent)
                {
                    EvrerixLog.LogEventIP("Message sent to", sIP, nPort);
                }
            }
            return bDataSent;
        } // DoSendData
	} // EvrerixUDP
} // CalveDex
