using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

using PNConfiguration;

namespace CalveDex
{
	/********************************************************
	* Name   : EvrerixTCP
	* Purpose: This class handles the connection and data to and from the BlueDragon presence server
	*	 Duties:		
	*		1. Create and open the socket for communication
	*		2. Send length-prefixed data over the socket
	*		3. Dispose the socket
	*/

	internal class EvrerixTCP : IDisposable, IEvrerixConnection
	{
		// Reusing TCP connection is faster, but can create zombie TCP connection
		private static readonly bool m_bReuse = EvrerixSettings.ReuseMode();

		/// <summary>
		/// The shared list exists only in reuse mode. When it is null, LockTCP does nothing and
		/// OpenConnection always builds a fresh connection.
		/// </summary>
		private static ArrayList m_oConnections = (m_bReuse ? new ArrayList() : null);

		private bool m_bDisposed = false;
		private IPAddress m_oAddressIP;
		private int m_nPortNo;
		private int m_nConnectCount;
		private long m_nXmitTime;
		private bool m_bActive;

		private TcpClient m_oTcpClient;
		private NetworkStream m_oTcpStream;

		private Timer timer;

		/*********************************************************/
		/* Constructor   : EvrerixTCP
		* Arguments   : sIP - server address, nPortNo - server port
		* Description : open a TCP connection to the server
		*/
		private EvrerixTCP(string sIP, int nPortNo)
		{
			if (sIP != null && nPortNo > 0)
			{
				string sAddrIP = sIP.Trim();

				m_oTcpClient = new TcpClient(sAddrIP, nPortNo);
				if (m_oTcpClient != null)
				{
					m_oTcpStream = m_oTcpClient.GetStream();
				}

				if (IsOperational())
				{
					m_oAddressIP = IPAddress.Parse(sAddrIP);
					m_nPortNo = nPortNo;
					m_nConnectCount = 1;
					m_bActive = true;
				
					if (m_bReuse && m_oConnections != null)
					{
						m_oConnections.Add(this);
					}	

					// This is a one-shot timer that KillIdleConnection re-arms for the remaining
					// idle time. The setting is in seconds, so 30 becomes 30000 ms.
					timer = new Timer(new TimerCallback(KillIdleConnection), null, EvrerixSettings.WatcherNotificationTimeout() * 1000, Timeout.Infinite);
					
					if (EvrerixLog.IsLoggingIP())
					{
						EvrerixLog.LogEventIP("TCP/IP connection created", sIP, nPortNo);
					}
				}
				else
				{
					// The object is left with no client or stream, so IsOperational is false and
					// the object is never added to the list.
					Shutdown();
				}
			}
		}

		~EvrerixTCP()
		{
			Dispose(false);
		}

		/// <summary>
		/// Dispose the object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose the object.
		/// </summary>
		/// <param name="bDisposeManaged">boolean to indicate if disposing the managed resources</param>
		protected virtual void Dispose(bool bDisposeManaged)
		{
			if (!m_bDisposed)
			{
				CloseConnection(true);

				m_bDisposed = true;
			}
		}

		public bool IsOperational()
		{
			bool bRetVal = false;

			if (m_oTcpClient != null && m_oTcpStream != null && m_oTcpStream.CanWrite)
			{
				bRetVal = true;
			}

			return bRetVal;
		}

		/********************************************************
		* Name   : OpenConnection
		* Purpose: This method will open a new socket for communication with the Blue Dragon presence engine.
		*/
		public static EvrerixTCP OpenConnection(string sIP, int nPortNo)
		{
			EvrerixTCP oTcp = null;

			if (sIP != null && nPortNo > 0)
			{
				LockTCP(true);

				try
				{
					if (m_oConnections != null)
					{
						IPAddress oAddressIP = IPAddress.Parse(sIP.Trim());
						// The index only advances past entries that are kept. After any removal
						// the scan restarts from the first entry.
						for (int i = 0; i < m_oConnections.Count; )
						{
							EvrerixTCP oEach = (EvrerixTCP)m_oConnections[i];

							if (oEach == null)
							{
								m_oConnections.RemoveAt(i);
								i = 0;
							}
							else
							{
								lock(oEach)
								{
									if (!oEach.IsOperational())
									{
										oEach.Shutdown();
										m_oConnections.RemoveAt(i);
										i = 0;
									}
									else if (oEach.m_nPortNo == nPortNo && oEach.m_oAddressIP.Equals(oAddressIP))
									{
										// Each reuse adds one user, so CloseConnection must be
										// called once per OpenConnection for the count to reach
										// zero.
										oEach.m_nConnectCount++;
										oEach.m_bActive = true;
										oTcp = oEach;
									}
									else
									{
										i++;
									}
								}

								if (oTcp != null)
								{
									if (EvrerixLog.IsLoggingIP())
									{
										EvrerixLog.LogEventIP("TCP/IP connection reused", sIP, nPortNo);
									}
									break;
								}
							}
						}
					}

					if (oTcp == null)
					{
						oTcp = new EvrerixTCP(sIP, nPortNo);
					}
				}
				catch (Exception oEx)
				{
					EvrerixLog.LogEventIP(oEx.ToString(), sIP, nPortNo);
					if (oTcp != null)
					{
						oTcp.Shutdown();
						oTcp = null;
					}
				}

				LockTCP(false);
			}

			return oTcp;
		}

		public static void UpdateConnectionList()
		{
			if (m_bReuse)
			{
				LockTCP(true);

				if (m_oConnections != null && m_oConnections.Count > 0)
				{
					for (int i = m_oConnections.Count - 1; i >= 0; i--)
					{
						EvrerixTCP oCit = (EvrerixTCP)m_oConnections[i];

						int nWaitTime = 0;
						lock(oCit)
						{
							// Only entries with no users whose shutdown delay has fully passed are
							// dropped. A positive wait keeps the entry for a later pass.
							if (oCit.IsReleased(ref nWaitTime) && nWaitTime <= 0)
							{
								m_oConnections.RemoveAt(i);
								oCit.ShutdownEx();
							}
						}
					}
				}
					
				LockTCP(false);
			}
		}

		/********************************************************
		* Name   : CloseConnection
		* Purpose: This method releases a user of the connection and closes the socket
		*	   once it is no longer in use.
		*/
		public void CloseConnection(bool bNoDelay)
		{
			bool bUpdate = false;
			long nBaseTime = 0;
			int nWaitTime = 0;

			LockTCP(true);

			lock(this)
			{
				if (m_nConnectCount > 0)
				{
					if (IsOperational())
					{
						m_nConnectCount--;
					}
					else // zombie close
					{
						// A connection that is no longer writable is released at once, however
						// many users still hold it.
						m_nConnectCount = 0;
					}
					
					if (IsReleased(ref nWaitTime))
					{
						nBaseTime = m_nXmitTime;
						bUpdate = true;
					}
				}
			}
				
			// The list lock is released before the optional sleep, so other threads can reopen or
			// send on this connection meanwhile.
			LockTCP(false);
			
			if (bUpdate)
			{
				bool bFriend = false;

				if (nWaitTime > 0)
				{
					if (bNoDelay || !m_bReuse)
					{
						Thread.Sleep(nWaitTime);
					}
					else
					{
						// In reuse mode with delay allowed, the connection stays in the list and
						// UpdateConnectionList closes it once the delay has passed.
						return;
					}
				}

				LockTCP(true);

				// After the wait, the connection is kept if it was reopened (m_bActive set again)
				// or if data was sent after the release was recorded.
				if (!bNoDelay)
				{
					lock(this)
					{
						if (m_bActive)
						{
							bFriend = true;
						}
						else if (nBaseTime < m_nXmitTime) // data written
						{
							bFriend = true;
						}
					}
				}

				if (!bFriend)
				{
					if (m_bReuse && m_oConnections != null)
					{
						for (int i = 0; i < m_oConnections.Count; i++)
						{
							EvrerixTCP oCit = (EvrerixTCP)m_oConnections[i];

							// Removes this connection's own entry, not a newer one to the same
							// address and port.
							if (oCit == this)
							{
								m_oConnections.RemoveAt(i);
								break;
							}
						}
					}

					ShutdownEx();
				}

				LockTCP(false);
			}
		}

		/********************************************************
		* Name   : SendData
		* Purpose: This method will send the SR20 packet contents to the SR20 server
		*/
		public bool SendData(byte[] aData, int nDataLen)
		{
			bool retVal = false;

			if (aData != null && nDataLen > 0 && nDataLen <= aData.Length)
			{
				lock(this)
				{
					if (IsOperational())
					{
						byte[] aLen = null;

						try
						{
							// This is a two-byte length prefix in machine byte order. For example,
							// 300 is sent as 0x2C 0x01 on a little-endian machine.
							aLen = BitConverter.GetBytes((short)nDataLen);

							if (aLen != null && aLen.Length > 0)
							{
								m_oTcpStream.Write(aLen, 0, aLen.Length);
								m_oTcpStream.Write(aData, 0, nDataLen);

								m_bActive = true;
								m_nXmitTime = EvrerixUtil.NowTicks();
								retVal = true;
							}
						}
						catch (Exception oEx)
						{
							if (EvrerixLog.IsLoggingIP())
							{
								EvrerixLog.LogEventIP(oEx.ToString(), m_oAddressIP.ToString(), m_nPortNo);
							}
							
							// After a failed write the socket is closed, so IsOperational turns
							// false and the next OpenConnection scan drops the entry.
							Shutdown();

							retVal = false;
						}

						aLen = null;
					}
				}
			}

			return retVal;
		}

		private bool IsReleased(ref int nWaitTime)
		{
			bool bRel = true;

			if (m_nConnectCount > 0)
			{
				bRel = false;
			}
			else
			{
				nWaitTime = 0;
				m_bActive = false;

				// The delay counts from the last send. A connection that never sent anything gets
				// a wait of zero.
				if (m_nXmitTime > 0 && EvrerixSettings.ShutdownDelay() > 0 && IsOperational())
				{
					long nTicks = EvrerixUtil.NowTicks() - m_nXmitTime;
					long nMils = nTicks / TimeSpan.TicksPerMillisecond;

					// Ticks / 10000 gives milliseconds. For example, a 5 s delay with 2000 ms
					// since the last send leaves a 3000 ms wait, and a negative value means the
					// delay has passed.
					nWaitTime = 1000 * EvrerixSettings.ShutdownDelay() - (int)nMils;
				}
			}

			return bRel;
		}

		private void ShutdownEx()
		{
			lock(this)
			{
				Shutdown();
			}

			if (EvrerixLog.IsLoggingIP())
			{
				EvrerixLog.LogEventIP("TCP/IP connection terminated", m_oAddressIP.ToString(), m_nPortNo);
			}
		}

		private void Shutdown()
		{
			if (m_oTcpStream != null)
			{
				m_oTcpStream.Close();
				m_oTcpStream = null;
			}

			if (m_oTcpClient != null)
			{
				m_oTcpClient.Close();
				m_oTcpClient = null;
			}
		}

		/// <summary>
		/// Enter and exit must be called in pairs. Both are no-ops when reuse is off, so nothing
		/// serializes across instances in that mode.
		/// </summary>
		private static void LockTCP(bool bLock)
		{
			if (m_bReuse && m_oConnections != null)
			{
				if (bLock)
				{
					Monitor.Enter(m_oConnections);
				}
				else
				{
					Monitor.Exit(m_oConnections);
				}
			}
		}

		private void KillIdleConnection(Object o)
		{
			// The fired one-shot timer is disposed here and replaced below only if the connection
			// is still inside its timeout.
			timer.Dispose();

			LockTCP(true);

			lock(this)
			{
				// Shutdown this connection if
				// (a) nothing has been sent on it or
				// (b) it has been idle longer than the timeout
				if (IsOperational())
				{
					if (m_nXmitTime < 1)
					{
						ShutdownEx();
					}
					else
					{
						var timeInterval = EvrerixUtil.NowTicks() - m_nXmitTime;

						// Ticks / 10,000,000 gives whole seconds of idle time since the last send.
						if (timeInterval / TimeSpan.TicksPerSecond > EvrerixSettings.WatcherNotificationTimeout())
						{
							ShutdownEx();
						}
						else
						{
							// This is the remaining time in milliseconds. For example, a 60 s
							// timeout with 15 s idle re-arms the timer for 45000 ms.
							int difTime = (int)((EvrerixSettings.WatcherNotificationTimeout() * TimeSpan.TicksPerSecond - timeInterval)/TimeSpan.TicksPerMillisecond);

							if(difTime<0)
							{
								difTime = EvrerixSettings.WatcherNotificationTimeout()*1000;
							}

							timer = new Timer(new TimerCallback(KillIdleConnection), null, difTime, Timeout.Infinite);
						}
					}
				}
			}

			LockTCP(false);
		}
	}
}
