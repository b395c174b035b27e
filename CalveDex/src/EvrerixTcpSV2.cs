/*
 * Listens on a local address, accepts TCP peers and wraps each accepted client in an instance that
 * is registered in a shared static list, keyed by the peer's remote address and port. Senders find
 * a registered peer with OpenConnection (SendData2Watcher does this) and write a 2-byte length
 * prefix followed by the payload. Only one BeginWrite is outstanding at a time: data sent during
 * it is appended to a single overflow buffer, which the completion callback then posts. The
 * instance built from an address owns the listener, and instances built from a TcpClient own a
 * stream. connectionListSyncRoot guards the list, each instance is locked while it is inspected,
 * and writeLock guards the write queue.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using System.Text;

namespace CalveDex
{
	/********************************************************
	* Name   : EvrerixTcpSV2
	* Purpose: This class handles the SV2 listener and the accepted connections
	*	 Duties:		
	*		1. Listen for and accept incoming connections
	*		2. Send length-prefixed data over an accepted connection
	*		3. Dispose the socket
	*/

	internal class EvrerixTcpSV2 : IDisposable, IEvrerixConnection
    {
        /// <summary>
        /// Capacity of the overflow buffer that holds bytes queued while a write is pending; the
        /// 5,000,000 bytes are allocated only when a write first has to wait.
        /// </summary>
        private const int WRITE_BUF_SIZE = 5000000;

        /// <summary>
        /// Shared by all instances: BequeathConnection adds to it, OpenConnection searches and
        /// prunes it, RemoveConnectionList removes from it and ShutdownAll reads it, all while
        /// holding connectionListSyncRoot.
        /// </summary>
        private static List<EvrerixTcpSV2> connectionsList = new List<EvrerixTcpSV2>();
        private static object connectionListSyncRoot = new object();

        private bool isDisposed = false;
        private IPAddress address;
        private int port;

        private TcpClient tcpClient;
        private TcpListener sv2Listener;
        private NetworkStream sv2Stream;

        /// <summary>
        /// True from the moment a BeginWrite is posted until WriteCallback finds nothing queued;
        /// while it is true, SetupWrite appends to nextBuf instead of writing.
        /// </summary>
        private bool writeInFlight = false;
        private byte[] nextBuf = null;
        private int nextBufLen = 0;

		/// <summary>
		/// Guards writeInFlight, nextBuf and nextBufLen between SetupWrite and WriteCallback,
		/// separately from the lock(this) in SendData that keeps a prefix and its payload together.
		/// </summary>
		private object writeLock = new object();

		/*********************************************************/
		/* Constructor   : EvrerixTcpSV2
		* Arguments   : serverAddress - local address to listen on, port - local port
		* Description : start listening for incoming connections
		*/
		public EvrerixTcpSV2(string serverAddress, int port)
		{
			IPAddress addrIp = null;

			// An empty address and the any-address bind to every interface; any other address,
			// loopback included, binds to that address only. A null address throws at the Length
			// check.
			if(serverAddress.Length == 0
				|| serverAddress == EvrerixOpt.m_csAnyHost)
			{
				addrIp = IPAddress.Any;
			}
			else
			{
				addrIp = IPAddress.Parse(serverAddress);
			}

			// Start binds and begins listening, so a port already in use throws out of the
			// constructor.
			sv2Listener = new TcpListener(addrIp, port);
			sv2Listener.Start();
		}


		/// <summary>
		/// Wraps a client returned by DoListen on the listening instance.
		/// </summary>
		public EvrerixTcpSV2(TcpClient c)
		{
			BequeathConnection(c);
		}

		/// <summary>
		/// Blocks until a peer connects; passing the returned client to the TcpClient constructor
		/// registers it for sending.
		/// </summary>
		public TcpClient DoListen()
		{
			return sv2Listener.AcceptTcpClient();
		}

		/// <summary>
		/// Works on instances made from a TcpClient, since the listening instance never gets a
		/// stream; NetworkStream.Read returns 0 once the peer has closed.
		/// </summary>
		public int Read(byte[] buffer, int offset, int size)
		{
			return sv2Stream.Read(buffer, offset, size);
		}

		/// <summary>
		/// Takes ownership of the accepted client. When its stream is writable, the peer endpoint
		/// is recorded as the lookup key and the instance is registered; otherwise Shutdown runs
		/// and the instance stays out of the list.
		/// </summary>
		private void BequeathConnection(TcpClient client)
		{
			tcpClient = client;
			if (tcpClient != null)
			{
				sv2Stream = tcpClient.GetStream();
			}

			if (IsOperational())
			{
				port = ((IPEndPoint)client.Client.RemoteEndPoint).Port;
				address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
				

				if (connectionsList != null)
				{
					lock (connectionListSyncRoot)
					{
						connectionsList.Add(this);
					}
				}
					
				if (EvrerixLog.IsLoggingIP())
				{
					EvrerixLog.LogEventIP("SV2/TCP/IP connection bequeatched", address.ToString(), port);
				}
			}
			else
			{
				Shutdown();
			}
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
			if (!isDisposed)
			{
				// For this class CloseConnection only stops the listener, so disposing an accepted
				// instance leaves its client open.
				CloseConnection(true);

				isDisposed = true;
			}
		}

		/// <summary>
		/// True only while the instance holds an accepted client whose stream can still be written.
		/// </summary>
		public bool IsOperational()
		{
			bool bRetVal = false;

			if (tcpClient != null && sv2Stream != null && sv2Stream.CanWrite)
			{
				bRetVal = true;
			}

			return bRetVal;
		}

		/********************************************************
		* Name   : OpenConnection
		* Purpose: This method looks up an accepted connection for the given address and port.
		*/
		public static EvrerixTcpSV2 OpenConnection(string sIP, int nPortNo)
		{
			// Only looks up; it never creates a connection, and returns null for a null address, a
			// port below 1, no match, or an address that fails to parse (FormatException is caught
			// and logged).
			EvrerixTcpSV2 oTcp = null;

			if (sIP != null && nPortNo > 0)
			{
				
				lock (connectionListSyncRoot)
				{
					try
					{
						if (connectionsList != null)
						{
							IPAddress oAddressIP = IPAddress.Parse(sIP.Trim());
							for (int i = 0; i < connectionsList.Count;)
							{
								EvrerixTcpSV2 oEach = connectionsList[i];

								if (oEach == null)
								{
									connectionsList.RemoveAt(i);
									// Restarting at 0 after each removal keeps the scan from
									// skipping the entry that shifts into this slot.
									i = 0;
								}
								else
								{
									lock (oEach)
									{
										if (!oEach.IsOperational())
										{
											oEach.Shutdown();
											connectionsList.RemoveAt(i);
											i = 0;
										}
										else if (oEach.port == nPortNo && oEach.address.Equals(oAddressIP))
										{
											// No use count is kept, unlike EvrerixTCP, so every
											// caller for this peer gets the same object.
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
											EvrerixLog.LogEventIP("TLS/TCP/IP connection reused", sIP, nPortNo);
										}
										break;
									}
								}
							}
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
				}
			}

			return oTcp;
		}

		public static void RemoveConnectionList(IPAddress addrRemove, int portRemove)
		{
			// With Timeout.Infinite this waits like a plain lock, so the body always runs while
			// holding the list lock.
			if (Monitor.TryEnter(connectionListSyncRoot, Timeout.Infinite))
			{
				
				try
				{
					if (connectionsList != null && connectionsList.Count > 0)
					{
						// Walks backwards so RemoveAt does not shift entries not yet visited;
						// every entry matching the address and port is removed and its client
						// closed.
						for (int i = connectionsList.Count - 1; i >= 0; i--)
						{
							EvrerixTcpSV2 oCit = connectionsList[i];

							if (Monitor.TryEnter(oCit, Timeout.Infinite))
							{
								try
								{
									if (object.Equals(oCit.address, addrRemove) && oCit.port == portRemove)
									{
										connectionsList.RemoveAt(i);

										oCit.tcpClient.Close();
									}
								}
								finally
								{
									Monitor.Exit(oCit);
								}
							}
						}
					}
				}
				finally
				{
					Monitor.Exit(connectionListSyncRoot);
				}
			}
		}

		/********************************************************
		* Name   : CloseConnection
		* Purpose: This method stops the listener.
		*/
		public void CloseConnection(bool bNoDelay)
		{
			Shutdown();
		}


        /********************************************************
		* Name   : SendData
		* Purpose: This method will send the SR20 packet contents to the SR20 server
		*/
        public bool SendData(byte[] aData, int nDataLen)
        {
            bool retVal = false;

            // The prefix is a signed 16-bit value, so lengths stay below 65535. For example, 40000
            // becomes (short)-25536, bytes 0x40 0x9C on a little-endian host, which read back as
            // unsigned still give 40000.
            if (aData != null && nDataLen > 0 && nDataLen <= aData.Length && nDataLen < 65535)
            {
                if (IsOperational())
                {
                    byte[] aLen = null;

                    try
                    {
                        aLen = BitConverter.GetBytes((short)nDataLen);

                        if (aLen.Length == 1)
                        {
                            byte[] aLenNew = new byte[EvrerixPkt.INT16_SIZE];
                            aLenNew[0] = (byte)nDataLen;
                            aLen = aLenNew;
                        }

                        if (aLen != null && aLen.Length > 0)
                        {
                            // Both SetupWrite calls run under lock(this), so concurrent senders
                            // cannot slip their bytes between another sender's prefix and its
                            // payload.
                            lock (this)
                            {
                                //We cannot allow multiple writes to the stream.
                                SetupWrite(aLen, aLen.Length);
                                SetupWrite(aData, nDataLen);
                            }

                            // True means the bytes were posted or queued, not that they reached
                            // the peer; write failures surface later in WriteCallback.
                            retVal = true;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        EvrerixLog.LogEvent("TCP/TLS socket shut down, interrupting blocking write I/O", 2);
                        retVal = false;
                        Shutdown();
                    }
                    catch (SocketException oEx)
                    {
                        if (oEx.SocketErrorCode != SocketError.Shutdown)
                        {
                            EvrerixLog.LogEvent("TCP/TLS socket shutting down, interrupting blocking write I/O", 2);
                        }
                        retVal = false;
                        Shutdown();
                    }
                    catch (Exception oEx)
                    {
                        if (EvrerixLog.IsLoggingIP())
                        {
                            EvrerixLog.LogEventIP(oEx.ToString(), address.ToString(), port);
                        }

                        retVal = false;

                        Shutdown();
                        // A prefix may already be queued without its payload, so the connection is
                        // closed as after a write error rather than left to misframe later data.
                        sv2Stream.Close();
                        tcpClient.Close();
                    }

                    aLen = null;
                }
                else
                {
                    EvrerixLog.LogEventFlow("Trying to send, but connection already inoperational: " + this.ToString());
                }
            }
            else
            {
                EvrerixLog.LogEventFlow("Cannot send specified amount of data via TLS");
            }

            return retVal;
        }

        
        /// <summary>
        /// Sends one framed message to the registered peer at sIP:nPort, and a length of 0 means
        /// the whole buffer. It returns false when no registered connection matches or SendData
        /// fails, and logs the sent data only on success.
        /// </summary>
        public static bool SendData2Watcher(string sIP, int nPort, byte[] bMsgBuffer, int length = 0)
        {
            bool bRetVal = false;
            IEvrerixConnection connection = null;
            int datalength =0;
            if(length == 0)
            {
                datalength = bMsgBuffer.Length;
            }else
            {
                datalength = length;
            }

            connection = EvrerixTcpSV2.OpenConnection(sIP, nPort);
            if (connection != null)
            {
                lock (connection)
                {
                    if (EvrerixSettings.isDebugLock())
                    {
                        EvrerixLog.Info(string.Format("SendData2Watcher: WatcherConn lock start"));
                    }
                    if (connection.SendData(bMsgBuffer, datalength) == true)
                    {
                        EvrerixLog.LogDataWatcher(bMsgBuffer, datalength, true);
                        bRetVal = true;
                    }
                    if (EvrerixSettings.isDebugLock())
                    {
                        EvrerixLog.Info(string.Format("SendData2Watcher: WatcherConn lock end"));
                    }
                }
            }
            else
            {
                EvrerixLog.LogEventService("Connection disconnect!" + " IP: " + sIP + " Port " + nPort);
            }

            return bRetVal;
        }

        /// <summary>
        /// If no write is pending, the data is posted at once. Otherwise it is copied to the end of
        /// nextBuf. For example, a 1000-byte send posts the 2-byte prefix and queues the payload at
        /// offset 0, leaving nextBufLen at 1000.
        /// </summary>
        private void SetupWrite(byte[] data, int len)
        {
            lock (writeLock)
            {
                if (writeInFlight == false)
                {
                    writeInFlight = true;
                    sv2Stream.BeginWrite(data, 0, len, new AsyncCallback(WriteCallback), null);
                }
                else
                {
                    //First time through, may need to create the buffer.
                    if (nextBuf == null)
                    {
                        nextBuf = new byte[WRITE_BUF_SIZE];
                        nextBufLen = 0;
                    }

                    // A request that does not fit is rejected whole, with nothing partly copied.
                    int space = WRITE_BUF_SIZE - nextBufLen;

                    //We log and throw an exception if we try to overrun the buffer for debugging.
                    if (len > space)
                    {
                        EvrerixLog.LogEvent("SV2 write buffer full", 2);
                        // Inside SendData this lands in the general handler, which logs, closes
                        // the connection and returns false.
                        throw new Exception("SV2 write buffer full");
                    }
                    System.Array.Copy(data, 0, nextBuf, nextBufLen, len);
                    nextBufLen += len;
                }
            }
        }

        //Because we are only ever writing 2 buffers this function is preventing us from blocking the client
        //thread while the data is transmitted.   This way we can post the second buffer to be written when the
        //first buffer has successfully transmitted.
        private void WriteCallback(System.IAsyncResult ar)
        {
            // Runs on completion of each BeginWrite: it posts everything queued in the meantime as
            // one write, or clears writeInFlight so the next SetupWrite writes directly.
            try
            {
                sv2Stream.EndWrite(ar);
                lock (writeLock)
                {
                    if (nextBuf != null)
                    {
                        byte[] doWriteBuffer = nextBuf;
                        int doWriteLength = nextBufLen;
                        // The queue is detached before posting, so sends arriving during this
                        // write start a fresh buffer instead of changing the one being written.
                        nextBuf = null;
                        nextBufLen = 0;
                        sv2Stream.BeginWrite(doWriteBuffer, 0, doWriteLength, new AsyncCallback(WriteCallback), null);
                    }
                    else
                    {
                        writeInFlight = false;
                    }
                }
            }
            catch (Exception ex)
            {
                EvrerixLog.LogEvent("SV2 write callback error", 2);
                EvrerixLog.LogEventIP(ex.ToString(), address.ToString(), port);
                // Closing the stream makes IsOperational false, so later SendData calls log and
                // return false, and OpenConnection drops the entry on its next scan.
                sv2Stream.Close();
                tcpClient.Close();
            }
        }

        /// <summary>
        /// Closes the stream and client of every registered connection while holding the list lock,
        /// iterating over a snapshot. Entries stay listed until OpenConnection finds them not
        /// operational, and an exception on one connection is logged without stopping the rest.
        /// </summary>
        public static void ShutdownAll()
        {
            lock (connectionListSyncRoot)
            {
                if (connectionsList != null)
                {
                    EvrerixTcpSV2[] connections = connectionsList.ToArray();
                    foreach (var connection in connections)
                    {
                        try
                        {
                            connection.sv2Stream.Close();
                            connection.tcpClient.Close();
                        }
                        catch (Exception ex)
                        {
                            EvrerixLog.LogDebugInfo("Exception on shutting down the connection: " + ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the listener if this instance has one and nulls it, so repeat calls only log; for
        /// an accepted connection the socket stays open.
        /// </summary>
        private void Shutdown()
        {
            if (EvrerixLog.IsLoggingIP())
            {
                EvrerixLog.TraceMessage("SV2 server connection terminated", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);
            }

            if (sv2Listener != null)
            {
                try
                {
                    sv2Listener.Stop();
                    sv2Listener = null;
                }
                catch (Exception ex)
                {
                    EvrerixLog.LogEventMain("Execption while shutting down: " + ex);
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("Address: ");
            sb.Append(address);
            sb.Append(":");
            sb.Append(port);

            return sb.ToString();
        }
    }
}
