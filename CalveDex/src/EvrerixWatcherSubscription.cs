using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using ManagedSqlite;

namespace CalveDex
{
    [System.CLSCompliant(false)]
	public sealed class EvrerixWatcher: IDisposable
	{
        /// <summary>
        /// Pause length read from settings in minutes; the presence round in Notify(ref
        /// EvrerixSU...) resumes a paused watcher once this much time has passed since
        /// notifyPausedTimestamp.
        /// </summary>
        private TimeSpan notifyResumeTime = TimeSpan.FromMinutes(EvrerixSettings.WatcherPauseNotifyTime());
        /// <summary>
        /// Set after m_cnMaxFailures consecutive failed sends, or when notifications are disabled
        /// mid-round; cleared by a new request in Subscribe or when the pause runs out.
        /// </summary>
        private bool notifyPaused = false;
        private DateTime notifyPausedTimestamp;

		/// <summary>
		/// Keep-alive requests are only recognised by ReadHeaderMsg while this is true.
		/// </summary>
		static private readonly bool m_cbKeepAliveEnabled = true;

		// Maximum number of consecutive notification failures before notifications are paused.
		private const int m_cnMaxFailures = 5;
		private const int m_cnHeaderSv2Msg = 5;
		/// <summary>
		/// A request header is a type byte plus a two-byte dialog ID, and each TLV header is a tag
		/// byte plus a one-byte length, so a single value holds at most 255 bytes.
		/// </summary>
		private const int m_cnHeaderMsg      = 3;
		private const int m_cnHeaderTLV      = 2;
		/// <summary>
		/// Size of every outgoing message buffer; all TLVs written into one notification must fit
		/// in these 256 bytes, otherwise WriteDataTLV returns 0 for the field that does not fit.
		/// </summary>
		private const int m_cnDataBuffer     = 256;

		/// <summary>
		/// Subscription kinds stored in m_nSubType: set by ReadHeaderMsg from the request type
		/// byte, or to m_cnConfirmed by the admin constructor when a TCP port is given; they select
		/// the transport in SendData and OpenConnection.
		/// </summary>
		private const int m_cnUnknownReq = 0;
		private const int m_cnUnreliable = 1;
		private const int m_cnConfirmed  = 2;
		private const int m_cnKeepAlive  = 3;
        private const int m_cnSV2 = 4;

        /// <summary>
        /// Cached hash; 0 means not yet computed, see GetHashCode.
        /// </summary>
        private      int    m_nHashCode        = 0;
		private      int    m_nSubType         = m_cnUnknownReq;
		private      short  m_nDlgID           = 0;
		/// <summary>
		/// Tick value marking the start of the next change window: the presence round asks for
		/// changes between the previous value and now, then stores now + 1.
		/// </summary>
		private      long   m_nCheckTime       = 0;
		/// <summary>
		/// Expiry as DateTime ticks; set by Subscribe from the expires value and reset to 0 by
		/// Terminate.
		/// </summary>
		private      long   m_nEndTime         = 0;
		private      byte   m_bState           = EvrerixConst.m_cbRejected; // The initial state is reject
		/// <summary>
		/// Tag from the request saying which kind of value the objects are; it must be set before
		/// SetupObjects because ID ranges are only expanded for the ID tag.
		/// </summary>
		private      byte   m_bObjectTag       = 0;
		/// <summary>
		/// Bit mask of subscribed events built by SetupEvents; presence bits are tested by the
		/// presence Notify overloads, mobility bits by NotifyMobility and the mobility Notify
		/// overload.
		/// </summary>
		private      byte   m_bEventType       = 0;
		/// <summary>
		/// Lazily built comma list of m_aObjects, or "*" when the list is empty; see ObjectsList.
		/// </summary>
		private      string m_sObjects         = string.Empty;
		/// <summary>
		/// Null before parsing; an empty collection means the wildcard subscription that covers
		/// every device.
		/// </summary>
		private StringCollection m_aObjects = null; // List of objects
		private string m_stringObjects = string.Empty;   // For database
		private      string m_sAddressIP       = string.Empty;
		private      int    m_nPortUDP         = 0;
		private      int    m_nPortTCP         = 0;

		/// <summary>
		/// UDP client and its socket number, moved between watchers by Replace; the client is
		/// connected once in OpenConnection and reused for each send.
		/// </summary>
		private      int        m_nUdpSocket   = 0;
		private      UdpClient  m_oUdpClient   = null;

        /// <summary>
        /// TCP connection for confirmed watchers and the connection for SubscribeV2 watchers; each
        /// is opened on first send and may be handed over by Replace.
        /// </summary>
        private      IEvrerixConnection reliableConnection = null;
        private      IEvrerixConnection SubscribeV2Connection = null;

		/// <summary>
		/// Parse cursor into m_aSubData, advanced only by ReadData.
		/// </summary>
		private      byte[]     m_aSubData     = null; //  The most recent SUBSCRIBE/KEEP-ALIVE data
		private      int        m_nDataIndex   = 0;

		// Notification counter
		private      int        m_nNotifyNo   = 0;
		/// <summary>
		/// Send counter and group start tick for the notification group controller at the end of
		/// SendData.
		/// </summary>
		private      long       m_nNotifyTime = 0;

        private      bool       secureConnection = false; // Whether TLS is used
        private      bool       sv2Connection = false; //subscribeV2



        /// <summary>
        /// Replaced by a new instance in each call that reads device data from the database.
        /// </summary>
        ManagedSqliteClass sqlDB; //access db
        /// <summary>
        /// Extended event bits, only set for SubscribeV2 requests; SubscribedActivityEvent tests
        /// the activity bit here.
        /// </summary>
        private      uint       m_nEventTypeExt     = 0;
        /// <summary>
        /// Inactivity interval in seconds once Subscribe has parsed it; the request gives it in
        /// minutes.
        /// </summary>
        private int m_nInactivityInterval = 0;

		/// <summary>
		/// Shared by both public constructors: Init resets all subscription data first, then the
		/// address and port are stored; the given port becomes the UDP notification port.
		/// </summary>
		private EvrerixWatcher (string sIP, int nPort) //constructor
		{
			Init();
			m_sAddressIP = sIP.Trim();
			m_nPortUDP = nPort;
		}

        /// <summary>
        /// Static switch shared by every watcher; while false the presence rounds and NotifyEx send
        /// nothing.
        /// </summary>
        static private bool m_bNotifyEnabled = true;      // Enable notifications (default)

        /// <summary>
        /// Called by REGISTER server when receive SUBSCRIBE/KEEP-ALIVE
        /// </summary>
		public EvrerixWatcher(string sIP, int nPort, byte[] aData, bool secure, bool sv2) //watcher subscribe data receive
			: this (sIP, nPort)
		{
			this.secureConnection = secure;
            this.sv2Connection = sv2;

			int  nDataLength = 0;

            // A SubscribeV2 request comes with its own port, which is kept as the TCP notification
            // port as well; Init leaves the TCP port alone for such watchers.
            if (sv2Connection)
				m_nPortTCP = nPort;

			if (aData != null)
			{
				nDataLength = aData.Length;
				if (EvrerixLog.IsLoggingDataWatcher())
					EvrerixLog.LogDataWatcher(aData, aData.Length, true);
			}

			// The request bytes are copied into m_aSubData with the read cursor at 0; Subscribe()
			// parses this copy and releases it afterwards.
			if (nDataLength > 0)
			{
				try
				{
					m_aSubData   = new byte[nDataLength];
					m_nDataIndex = 0;
					Array.Copy (aData, m_aSubData, nDataLength);
				}
				catch (Exception ex)
				{
					// With no data stored, IsSubscribing() returns false for this watcher.
					m_aSubData = null;
					EvrerixLog.LogEventWatcher("Watcher Constructor", 0, "", ex.ToString());
				}
			}
		}

        /// <summary>
        /// Constructor for Admin Subscription
        /// </summary>
        public EvrerixWatcher(string sIP, int nPort
                    , string sDlgID, string sEndTime, string sPortTCP
                    , string sObjTag, string sObjects, string sEvent
                    , string sState, string sCheckTime, bool secure)
            : this(sIP, nPort)
        {
            bool bValid = true;

            this.secureConnection = secure;
            this.m_nEventTypeExt = 0; // used for V2
            this.m_nInactivityInterval = 0; // used for V2

            // Convert throws FormatException or OverflowException on malformed strings, and those
            // propagate to the caller instead of rejecting the watcher; tag, event and state are
            // parsed as hexadecimal, so "0C" becomes 12.
            m_nDlgID = Convert.ToInt16(sDlgID);
            m_nEndTime = Convert.ToInt64(sEndTime);
            m_nPortTCP = Convert.ToInt32(sPortTCP);
            m_nCheckTime = Convert.ToInt64(sCheckTime);
            m_bObjectTag = Convert.ToByte(sObjTag, 16);
            m_bEventType = Convert.ToByte(sEvent, 16);
            m_bState = Convert.ToByte(sState, 16);

            // The tag is assigned above before SetupObjects runs, because SetupObjects expands ID
            // ranges only for the ID tag.
            if (!HasValidTag())
                bValid = false;
            if (!SetupObjects(sObjects))
                bValid = false;

            // The dialog ID must be non-negative and the UDP port in 1..65534.
            if ((m_nDlgID < 0) || (m_nPortUDP <= 0) || (m_nPortUDP >= 65535))
                bValid = false;
            // A non-zero TCP port in 1..65534 makes this a confirmed watcher; a TCP port of 0
            // leaves the subscription type as Init set it.
            if (m_nPortTCP != 0)
            {
                if ((m_nPortTCP > 0) && (m_nPortTCP < 65535))
                    m_nSubType = m_cnConfirmed;
                else
                    bValid = false;
            }

            // Valid event type
            switch (m_bEventType)
            {
                // The cases are the four single events and every combination of them ORed
                // together, fifteen in all; any other mask rejects the watcher.
                case EvrerixConst.m_cbPresentEv:
                case EvrerixConst.m_cbAbsentEv:
                case EvrerixConst.m_cbPresentEv | EvrerixConst.m_cbAbsentEv:
                case EvrerixConst.m_cbMobilityUpdateEv:
                case EvrerixConst.m_cbPresentEv | EvrerixConst.m_cbMobilityUpdateEv:
                case EvrerixConst.m_cbAbsentEv | EvrerixConst.m_cbMobilityUpdateEv:
                case EvrerixConst.m_cbPresentEv | EvrerixConst.m_cbAbsentEv | EvrerixConst.m_cbMobilityUpdateEv:
                case EvrerixConst.m_cbMobilityDeleteEv:
                case EvrerixConst.m_cbPresentEv | EvrerixConst.m_cbMobilityDeleteEv:
                case EvrerixConst.m_cbAbsentEv | EvrerixConst.m_cbMobilityDeleteEv:
                case EvrerixConst.m_cbPresentEv | EvrerixConst.m_cbAbsentEv | EvrerixConst.m_cbMobilityDeleteEv:
                case EvrerixConst.m_cbMobilityUpdateEv | EvrerixConst.m_cbMobilityDeleteEv:
                case EvrerixConst.m_cbPresentEv | EvrerixConst.m_cbMobilityUpdateEv | EvrerixConst.m_cbMobilityDeleteEv:
                case EvrerixConst.m_cbAbsentEv | EvrerixConst.m_cbMobilityUpdateEv | EvrerixConst.m_cbMobilityDeleteEv:
                case EvrerixConst.m_cbPresentEv | EvrerixConst.m_cbAbsentEv | EvrerixConst.m_cbMobilityUpdateEv | EvrerixConst.m_cbMobilityDeleteEv:
                    break;
                default:
                    bValid = false;
                    break;
            }

            // Only the masked state is checked, so flag bits stored beside it do not cause a
            // rejection.
            switch (WatcherState())
            {
                case EvrerixConst.m_cbRejected:
                case EvrerixConst.m_cbAccepted:
                case EvrerixConst.m_cbTerminated:
                    break;
                default:
                    bValid = false;
                    break;
            }

            // If invalid, reject the watcher subscription.
            if (!bValid)
                Reject();
        }

        /// <summary>
		/// Releases the connection and the activity registrations of the watcher
		/// </summary>
		public void Dispose()
		{
			if (EvrerixLog.IsLoggingWatcher())
			{
                // The logged port is the TCP port only for SubscribeV2 watchers and 0 for every
                // other kind.
                int dstPort = IsSubscribeV2() ? m_nPortTCP : 0;
                EvrerixLog.Info(string.Format("Dispose subscription[{0}] from watcher : [{1}, {2}]"
                    , m_nDlgID, m_sAddressIP, dstPort));
			}
            // Activity registrations are removed before the connection is closed; CloseConnection
            // leaves SubscribeV2 connections open.
            CleanupActivityWatcher();
			CloseConnection();
		}

        public static void EnableNotify(bool bEnabled)
        {
            // Affects every watcher in the process because the flag is static.
            m_bNotifyEnabled = bEnabled;
        }

        public static bool IsNotifyEnabled()
        {
            return m_bNotifyEnabled;
        }

        /// <summary>
        /// Seconds between inactivity reports, set by Subscribe from minutes; it travels into
        /// BuildSubscribedWatcher and GetActivityNotificationParam.
        /// </summary>
        public int InactivityInterval
        {
            get 
            {
                return m_nInactivityInterval;
            }
            set 
            {
                m_nInactivityInterval = value;
            }
        }
		public override int GetHashCode() 
		{
			// Built from WatcherInfo(-1): dialog ID and address, plus the notification port in
			// watcher mode, the same fields Equals compares; a real hash of 0 is simply recomputed
			// on each call.
			if (m_nHashCode == 0)
				m_nHashCode = WatcherInfo(-1).GetHashCode();

			return m_nHashCode;
		}

		public short DlgID()
		{
			return m_nDlgID;
		}

		public string AddressIP()
		{
			return m_sAddressIP;
		}

		public int PortUDP()
		{
			return m_nPortUDP;
		}

		public int PortTCP()
		{
			return m_nPortTCP;
		}

		/// <summary>
		/// Equality ignores objects and events: two watchers are equal when dialog ID and address
		/// match and, in watcher mode, the notification port too.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (obj != null)
			{
				EvrerixWatcher oWatcher = obj as EvrerixWatcher;
				if (oWatcher != null)
				{
					if (IsEqual (oWatcher))
						return true;
				}
			}

			return false;
		}

		private bool IsEqual (EvrerixWatcher oWatcher)
		{
			if (oWatcher != null)
			{
				if (m_nDlgID == oWatcher.m_nDlgID && m_sAddressIP == oWatcher.m_sAddressIP)
				{
					// The ports are only relevant in advanced mode
					if (EvrerixSettings.WatcherMode())
						return IsPortEqual(oWatcher);
					else
						return true;
				}
			}

			return false;
		}

		// Compare the notification port: TCP for confirmed watchers, UDP otherwise.
		public bool IsPortEqual (EvrerixWatcher oWatcher)
		{
			// This watcher's type chooses the port, so a confirmed watcher compares TCP ports and
			// any other compares UDP ports, whatever the other watcher's type.
			if (oWatcher != null)
			{
				if (IsConfirmed())
				{
					if (m_nPortTCP == oWatcher.m_nPortTCP)
						return true;
				}
				else
				{
					if (m_nPortUDP == oWatcher.m_nPortUDP)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// ID and IP tags are always allowed; the name tag only when registering as device and the
		/// user tag only when registering as user.
		/// </summary>
		public bool HasValidTag()
		{
			switch (m_bObjectTag)
			{
				case EvrerixConst.m_cbIdTag: return true;
				case EvrerixConst.m_cbNameTag: if (EvrerixConst.RegAsDevice()) return true;
					break;
				case EvrerixConst.m_cbUserTag: if (EvrerixConst.RegAsUser()) return true;
					break;
				case EvrerixConst.m_cbIpTag:  return true;
				default: break;
			}

			return false;
		}

		/// <summary>
		/// True for the tags whose objects are names; the presence round uses it to upper-case keys
		/// when names are not case sensitive.
		/// </summary>
		public bool HasNameTag()
		{
			switch (m_bObjectTag)
			{
				case EvrerixConst.m_cbNameTag: if (EvrerixConst.RegAsDevice()) return true;
					break;
				case EvrerixConst.m_cbUserTag: if (EvrerixConst.RegAsUser()) return true;
					break;

				default: break;
			}

			return false;
		}

		public bool IsSubscribing()
		{
			// True while an unparsed request is pending: data present, an address and a UDP port;
			// Subscribe() clears the data, so this turns false after parsing.
			if (m_aSubData != null && m_aSubData.Length > 0 && m_sAddressIP.Length > 0 && m_nPortUDP > 0)
				return true;

			return false;
		}

		// Return TRUE if the subscription has been processed.
		public bool Subscribe()
		{
			// The expiry defaults to the configured watcher timeout when the request has no
			// expires tag.
			int			nExpireTime = EvrerixSettings.WatcherTimeout();
			string  sObjects     = string.Empty;
            string  sInterest    = string.Empty;
			bool    bResult      = false;
			// Counts the steps reached so the log can show where parsing stopped; for example a
			// request whose events TLV is missing logs "failed at 6", and one failing inside
			// SetupEvents logs "failed at 7".
			int nStepFailed    = 0;
			byte		bType		 = 0;
			int			nLength	 = 0;

			// Init clears all earlier subscription data and closes the current connection; the
			// dialog ID and type come back from the header read below.
			Init(); // Reset watcher data

			// The do/while(false) block lets each failed check break out to the shared cleanup and
			// logging after the loop.
			do
			{
			// Step 1: Check whether the DLG header is valid
			if (ReadHeaderMsg())
			{
				// A new request from the watcher resumes notifications
				if (notifyPaused)
				{
					EvrerixLog.LogEventWatcher("Sending notifications resumed.", 0, "", "");
					notifyPaused = false;
				}
				// A keep-alive carries no TLVs; it is marked terminated and counted as processed,
				// and NotifyEx answers it with KeepAliveAck.
				if (IsKeepAlive())
				{
					m_bState = EvrerixConst.m_cbTerminated;

					bResult = true;
				}
				else
				{
					nStepFailed++; // Increment step tag value.

					// Step 2: Check to see if we have a valid expire tag and length
					if (ReadHeaderTLV(ref bType, ref nLength))
					{
						nStepFailed++;
						// The expires tag is optional: a length of 0 reads as 0 (cancel), a length
						// above 4 as int.MaxValue, and -1 means the data ran short.
						if (bType == EvrerixConst.m_cbExpiresTag)
						{
							nExpireTime = ReadIntTLV(nLength);
							if (nExpireTime < 0)
								break;

							// Move to the next tag
							if (!ReadHeaderTLV(ref bType, ref nLength))
								break;
						}

						// Step 3: Check for confirmed notification ports
						nStepFailed++;
						// A confirmed (TCP) subscription must carry a port tag next, with a port
						// in 1..65534.
						if (IsConfirmed())
						{
							if (bType != EvrerixConst.m_cbPortTag)
								break;

							int	nPortTCP = ReadIntTLV(nLength);
							if (nPortTCP <= 0 || nPortTCP >= 65535)
								break;

							m_nPortTCP = nPortTCP;

							// Move to the next tag
							if (!ReadHeaderTLV(ref bType, ref nLength))
								break;
						}

						// Step 4: Check for the object tag
						nStepFailed++;
						// Whatever tag comes next is taken as the object tag and must pass
						// HasValidTag.
						m_bObjectTag = bType;
						if (HasValidTag())
						{
							// Step 5: Check for the object IDs
							nStepFailed++;
							// With the ID tag, an object list such as "5-7,9" becomes 5, 6, 7 and
							// 9 in m_aObjects, while "*" subscribes to all devices.
							sObjects = ReadDataTLV(nLength);
							if (SetupObjects(sObjects))
							{
								m_stringObjects = sObjects;
								// Step 6: Check for the event types
								nStepFailed++;
								// The events TLV must follow the objects directly.
								if (ReadHeaderTLV(ref bType, ref nLength) && bType == EvrerixConst.m_cbEventsTag)
								{
									nStepFailed++;
									sInterest = ReadDataTLV(nLength);
									if (SetupEvents(sInterest))
									{
                                        // Step 6A: Parse the activity event if subscribed
                                        nStepFailed++;
                                        // An activity subscription is only accepted for
                                        // SubscribeV2 and then needs an inactivity TLV right after
                                        // the events; for other request kinds SetupEvents already
                                        // failed on the activity character.
                                        if (SubscribedActivityEvent())
                                        {
                                            // Step 6B: Check for the inactivity interval
                                            if (!IsSubscribeV2() || !ReadHeaderTLV(ref bType, ref nLength) || bType != EvrerixConst.m_cbInactiveParamTag)
                                                break;

                                            string sInactivityInterval = ReadDataTLV(nLength);
                                            if (sInactivityInterval == string.Empty)
                                            {
                                                break;
                                            }
                                            try
                                            {
                                                m_nInactivityInterval = Convert.ToInt32(sInactivityInterval);
                                            }
                                            catch
                                            {
                                                Reject();
                                                break;
                                            }
                                            // The interval is given in minutes and must be
                                            // 1..14400; it is stored in seconds, so 30 becomes
                                            // 1800.
                                            if ((m_nInactivityInterval < 1) || (m_nInactivityInterval > 14400))
                                            {
                                                break;
                                            }
                                            m_nInactivityInterval = m_nInactivityInterval * 60;
                                        }

										nStepFailed++;

										// Expire == 0 means that this request is a cancellation
										if (nExpireTime > 0)
										{
											// For example an expires value of 3600 sets m_nEndTime
											// to now plus one hour in ticks and marks the watcher
											// accepted with the init flag, so its next presence
											// round reports every object.
											TimeSpan oSpan = new TimeSpan(0, 0, nExpireTime);
											DateTime oExpireTime = EvrerixUtil.DateTimeNow() + oSpan;
											m_nEndTime = oExpireTime.Ticks;
											m_bState = EvrerixConst.m_cbAccepted | EvrerixConst.m_cbStateInit;
										}
										else
										{
											// Expires 0 is a cancellation: the state becomes
											// terminated and the end time is cleared, and the
											// request still counts as processed.
											Terminate();
										}

										nStepFailed++;

										// The cancellation has been processed as well as
										// the subscription; set this variable accordingly.
										bResult = true;

									}
								}
							}
						}
					}
				}
			}
			} while (false);

			// The request buffer is released whether parsing succeeded or not, so IsSubscribing()
			// turns false and the same request cannot be parsed twice.
			m_aSubData = null; // Now we don't need the data buffer anymore.

			if (EvrerixLog.IsLoggingWatcher())
			{
				string sInfo = string.Empty;
				if(IsKeepAlive())
					sInfo = "Keep-Alive";
				else if (IsSubscription())
					sInfo = string.Format("Subscribe objects[{0}] with events[{1}]", sObjects, sInterest);
				else
					sInfo = "Unknown Request";

				if (bResult)
				{
					// Only a successful subscription logs its expires seconds; a failed keep-alive
					// or subscription logs the step it reached.
					if(!IsKeepAlive())
						sInfo += " (" + nExpireTime.ToString() + ")";
				}
				else if (IsKeepAlive() || IsSubscription())
					sInfo += " (failed at " + nStepFailed.ToString() + ")";

				EvrerixLog.LogEventWatcher(sInfo, WatcherState(), m_nDlgID.ToString(), sObjects);
			}

			return bResult;
		}

         public bool NotifyMobility()
         {
             
             // Sends one mobility report per subscribed object, or one per database row for a
             // wildcard subscription, when the watcher subscribed to mobility update or delete;
             // any exception rejects the watcher and returns false.
             bool bResult = true;

             if (((m_bEventType & EvrerixConst.m_cbMobilityUpdateEv) != 0) || ((m_bEventType & EvrerixConst.m_cbMobilityDeleteEv) != 0))
             {
                 try
                 {
                    int nEntities = 0;
                    string sEntities = null;
                    sqlDB = new ManagedSqliteClass();
                     
                    
                    List<mobility_param_t> ndata= new List<mobility_param_t>();
                    
                      // For listed objects the comma list plus a trailing comma is passed with the
                      // number of entries: "5,6,7" has two commas, so 3 rows are requested.
                      nEntities = ObjectsCount();
                      StringBuilder objects = new StringBuilder("");
                      if (nEntities > 0)
                      {
                          sEntities = ObjectsList();
                          objects.Append(sEntities);
                          objects.Append(",");
                          int start = 0;
                          int count = 0;
                          while ((start = sEntities.IndexOf(',', start)) != -1)
                          {
                              start++;
                              count++;
                          }
                        
                          sqlDB.readSqlInfoRange(EvrerixService.getmobilityDBstatus(), objects.ToString(), count+1, ndata);
                          
                          for (int i = 0; i < nEntities; i++)
                          {
                              int index=0;
                              // deviceIDIndex returns a 1-based position, so 0 means no row was
                              // found and the object is reported without location data; an object
                              // that is not a number throws and rejects the watcher.
                              index =deviceIDIndex(Convert.ToInt32(m_aObjects[i]), ndata);
                              if (index == 0)
                              {
                                  NotifyMobilitySubscription(m_aObjects[i], false, null);
                              }
                              else
                              {
                                  NotifyMobilitySubscription(m_aObjects[i], false, ndata[index-1]);
                              }
                          }
                      }
                      else
                      {
                          // Wildcard: every row is read; with no rows one message with only the
                          // header is sent, because NotifyMobilitySubscription writes no TLVs when
                          // notify is true and the data is null.
                          sqlDB.readSqlInfoAll(EvrerixService.getmobilityDBstatus(), ndata);
                          if (ndata.Count == 0)
                          {
                              NotifyMobilitySubscription(null, true, null);
                          }
                          for (int i = 0; i < ndata.Count; i++)
                          {
                              NotifyMobilitySubscription(ndata[i].deviceID.ToString(), true, ndata[i]);
                          }
                      }
                   

                 }
                 catch
                 {
                     Reject();
                     bResult = false;
                 }
             }
             return bResult;

         }
		// Resend Notify or Keep-Alive Ack
		public bool NotifyAck()
		{
			// Builds a NotifyEx message with the dialog ID, the state TLV and, for accepted
			// watchers, the remaining seconds, and sends it through SendData; an accepted watcher
			// that has already expired returns true without sending, and exceptions return false.
			bool bResult = false;

			try
			{
				byte[] aData      = new byte[m_cnDataBuffer];
                int nDataIndex = 0;

                aData[0] = EvrerixConst.m_cbNotifyEx; 
                nDataIndex++;
                
                // The dialog ID is written as two bytes in BitConverter's byte order, the same
                // order ReadHeaderMsg used to read it.
                byte[] byDlgID = BitConverter.GetBytes(m_nDlgID);
                foreach (byte aByte in byDlgID)
                {
                    aData[nDataIndex] = aByte;
                    nDataIndex++;
                }

                nDataIndex += FentevexTLVEncoder.EncodeByteTLV(WatcherState(), EvrerixConst.m_cbStateTag,
                    ref aData, nDataIndex);

                if (IsAccepted())
                {
                    int nExpireValue = GetExpireTime();
                    if (nExpireValue > 0)
                    {
                    nDataIndex += FentevexTLVEncoder.EncodeIntTLV(nExpireValue, 
                        EvrerixConst.m_cbExpiresTag, ref aData, nDataIndex);
                    }
                    else
                    {
                        if (EvrerixLog.IsLoggingWatcher())
                            EvrerixLog.Info(string.Format("NotifyAck skipped for watcher[{0}]. Reason: Watcher expired.", m_nDlgID));
                        return true;
                    }
                }

				if (this.SendData (aData, nDataIndex))
					bResult = true;
				else
				{
					bResult = false;

					if (EvrerixLog.IsLoggingWatcher())
						EvrerixLog.Info (string.Format ("NotifyAck failed[{0}]. Reason: watcher is gone.", m_nDlgID));
				}
			}
			catch (Exception)
			{
				bResult = false;
			}

			return bResult;
		}

        public bool NotifyActivity(bool bOneTimeSubscription = false)
        {
            // Answers an activity subscription: with no activity records, or none matching a
            // listed device, only NotifyAck is sent; otherwise the activity store sends the
            // matching records with parameters built from this watcher, carrying
            // bOneTimeSubscription. Returns true when not subscribed to activity and false only on
            // an exception, such as a non-numeric object.
            bool bResult = true;

            if (SubscribedActivityEvent())
            {
                try
                {
                    int nEntities = ObjectsCount();
                    EvrerixRadioActivity evrerixRadioActivity = EvrerixRadioActivity.getInstance();
                    ActivityNotificationParam param = GetActivityNotificationParam();
                    param.OneTimeSubscription = bOneTimeSubscription;

                    if (evrerixRadioActivity.GetRecordCount() == 0)
                    {
                        NotifyAck();
                    }
                    else
                    {
                        if (nEntities > 0)
                        {
                            int nNotifyCount = 0;
                            for (int i = 0; i < nEntities; i++)
                            {
                                int deviceID = Convert.ToInt32(m_aObjects[i]);
                                // Each listed device goes to the store, and the count of those it
                                // reported decides whether a bare acknowledgement is still needed.
                                if (evrerixRadioActivity.NotifyActivity(deviceID, param) == true)
                                {
                                    nNotifyCount++;
                                }
                            }

                            if (nNotifyCount == 0)
                            {// no record has match watcher object
                                NotifyAck();
                            }
                        }
                        else
                        {
                            evrerixRadioActivity.NotifyActivity(param);
                        }
                    }
                }
                catch (Exception exception)
                {
                    bResult = false;
                    if (EvrerixLog.IsLoggingWatcher())
                        EvrerixLog.Info(string.Format("NotifyAckForActivitySubscription exception[{0}]. Reason: [{1}]",
                        m_nDlgID, exception.ToString()));
                }
            }

            return bResult;
        }

        private bool CleanupActivityWatcher()
        {
            // Removes this watcher, identified by its WatcherKey, from the activity store per
            // listed device, or from the all-devices list for a wildcard; the counterpart of
            // UpdateWatcherForActivityRecords, called from Dispose.
            bool bResult = true;

            if (SubscribedActivityEvent())
            {
                try
                {
                    int nEntities = ObjectsCount();
                    EvrerixRadioActivity evrerixRadioActivity = EvrerixRadioActivity.getInstance();
                    WatcherKey key = this.GetWatcherKey();

                    if (nEntities > 0)
                    {
                        for (int i = 0; i < nEntities; i++)
                        {
                            int deviceID = Convert.ToInt32(m_aObjects[i]);
                            evrerixRadioActivity.RemoveWatcher(deviceID, key);
                        }
                    }
                    else
                    {// ALL
                        evrerixRadioActivity.RemoveWatcher(key);
                    }
                }
                catch (Exception exception)
                {
                    if (EvrerixLog.IsLoggingFlow())
                    {
                        EvrerixLog.Info(string.Format("CleanupActivityWatcher exception: {0}",exception.ToString()));
                    }

                    bResult = false;
                }
            }

            return bResult;
        }

        public int deviceIDIndex(int deviceID, List<mobility_param_t> ndata)
        {
            // Linear search returning the 1-based position of the row with the given device ID, or
            // 0 when none matches; a match in ndata[2] returns 3.
            int index = 0;

            for (int i = 0; i < ndata.Count; i++)
            {
                                   
                                  if (deviceID == ndata[i].deviceID)
                                  {
                                      index = i+1;
                                      break;
                                  }
                              }
            return index;
        
        }

		/// <summary>
		/// Notify watchers for temp/short status change
		/// </summary>
		public bool Notify(ref EvrerixSU oSU, bool bNotify, long nUpdateTime)
		{
            // Runs one presence round: resolves pause and expiry, then asks oSU for each
            // subscribed object's status in the window from the previous check time to now and
            // sends one notification per object through the per-object Notify. bNotify true means
            // a solicited round that reports every object; otherwise only changes go out, except
            // on the first round after acceptance. Returns false if any send failed or the watcher
            // is still paused.
            byte bState = 0;
            long nCheckTime = m_nCheckTime;
            long nNowTime = nUpdateTime;
            string sObject = string.Empty;
            string sKey = string.Empty;
            string sID = string.Empty;
            string sIP = string.Empty;
            string sName = string.Empty;
            string sTG = string.Empty;
            int nFailures = 0;
            int nUpdates = 0;
            bool bUpdate = bNotify;
            bool bChanged = false;

            bool bResult = true;

			m_nNotifyNo   = 0;
			m_nNotifyTime = 0; // initialize notify time

			// Do not notify if the watcher did not subscribe for an event
			if (((m_bEventType & EvrerixConst.m_cbPresentEv) != 0) || ((m_bEventType & EvrerixConst.m_cbAbsentEv) != 0))
			{
                // Whether to check if logoff/time out devices had been updated
                if (notifyPaused)
                {
                    // Resumes once notifyResumeTime has passed, or when the pause time lies in the
                    // future because the clock went back; otherwise the round is skipped and
                    // returns false.
                    if (notifyPausedTimestamp < (EvrerixUtil.DateTimeNow() - notifyResumeTime) || notifyPausedTimestamp > EvrerixUtil.DateTimeNow())
                    {
                        EvrerixLog.LogEventWatcher("Sending notifications resumed.", 0, "", "");
                        notifyPaused = false;
                    }
                    else
                    {
                        return false;
                    }
                }

                // An update time not later than the last check time is replaced by now, and the
                // next window starts one tick after this round's end.
                if (nNowTime <= nCheckTime)
                    nNowTime = EvrerixUtil.NowTicks();
                m_nCheckTime = nNowTime + 1;

				// A missing status source rejects the watcher; an accepted watcher past its end
				// time is terminated before anything is sent.
				if(oSU == null)
					Reject();
				else if (IsAccepted())
				{
					if(m_nEndTime <= EvrerixUtil.NowTicks())
						Terminate();
				}

				// Do not notify if there is no request
				if (IsRejected() || (!bNotify && IsTerminated()))
				{
                    // Rejected watchers, and terminated ones outside a solicited round, get only a
                    // state message or keep-alive ack from NotifyEx.
                    bResult = NotifyEx();
				}
				else if (m_bNotifyEnabled)
				{
					// The first round after acceptance (init flag set) reports every object as if
					// solicited.
					if (!bNotify && IsAcceptedInit())
					{
						bUpdate = true;
					}

					nUpdates = ObjectsCount();
					if (nUpdates > 0)
					{
                        for (int nIndex = 0; nIndex < nUpdates; nIndex++)
						{
							sObject = m_aObjects[nIndex];
							// Name and user keys are upper-cased for the lookup when names are not
							// case sensitive, but the notification carries the object as
							// subscribed.
							if (!EvrerixConst.IsCaseSensitive() && HasNameTag())
								sKey = sObject.ToUpper();
							else
								sKey = sObject;
							bState = oSU.StatusInfo(sKey, m_bObjectTag, nCheckTime, nNowTime, ref bChanged,
								ref sID, ref sIP, ref sName, ref sTG);

							// nFailures counts consecutive failures of sends that carried an
							// update or a change; a success resets it, and the fifth failure in a
							// row pauses the watcher.
							if (Notify(sObject, bUpdate, bChanged, bState, sID, sIP, sName, sTG, null))
							{
								nFailures = 0;
							}
							else
							{
								bResult = false;
								if (bUpdate || bChanged)
								{
									nFailures++;
								}
							}

							if (!m_bNotifyEnabled || (nFailures >= m_cnMaxFailures))
							{
                                notifyPaused = true;
                                notifyPausedTimestamp = EvrerixUtil.DateTimeNow();
                                EvrerixLog.LogEventWatcher("Watcher seems to be disconnected. Sending notifications paused.", 0, "", "");
								break; // We didn't send any additional notification
							}

							// A failed unconfirmed send rejects the watcher inside Notify, which
							// ends the loop here.
							if (IsRejected())
								break;
						}
					}
					else
					{
						// Wildcard: sObject is "*" from ObjectsList, so each per-object Notify
						// takes the reported value from the device field that matches the object
						// tag.
						int nUpdated = 0;
						sObject = ObjectsList();

						if(HasNameTag())
						{
							// With a name or user tag, logged-off entries are reported first,
							// carrying only their name.
							nUpdates = oSU.LogoffCountEx();
							if (nUpdates > 0)
							{
								for (int nIndex = 0; nIndex < nUpdates; nIndex++)
								{
									bState = oSU.StatusInfo(nIndex, nCheckTime, nNowTime, ref bChanged, ref sName);
                                    if (Notify(sObject, bUpdate, bChanged, bState, "", "", sName, "", null))
									{
										nUpdated++;
										nFailures = 0;
									}
									else
									{
										bResult = false;
										if (bUpdate || bChanged)
										{
											nFailures++;
										}
									}

									if (!m_bNotifyEnabled || (nFailures >= m_cnMaxFailures))
									{
                                        notifyPaused = true;
                                        notifyPausedTimestamp = EvrerixUtil.DateTimeNow();
                                        EvrerixLog.LogEventWatcher("Watcher seems to be disconnected. Sending notifications paused.", 0, "", "");
										break; // We didn't send any additional notification
									}

									if (IsRejected())
										break;
								}
							}
						}

						nUpdates = oSU.DeviceCountEx();
						if (nUpdates > 0)
						{
							for (int nIndex = 0; nIndex < nUpdates; nIndex++)
							{
								bState = oSU.StatusInfo(nIndex, nCheckTime, nNowTime, ref bChanged,
									ref sID, ref sIP, ref sName, ref sTG);

                                // ID and IP subscriptions take every device; name and user
                                // subscriptions only devices that have a name, under the matching
                                // registration mode.
                                bool bEligible = false;
								switch (m_bObjectTag)
								{
									case EvrerixConst.m_cbIdTag:
                                    case EvrerixConst.m_cbIpTag:
                                        bEligible = true;
                                        break;

									case EvrerixConst.m_cbNameTag:
										bEligible = EvrerixConst.RegAsDevice() && sName.Length > 0;
										break;

									case EvrerixConst.m_cbUserTag:
										bEligible = EvrerixConst.RegAsUser() && sName.Length > 0;
										break;
								}

                                if (bEligible)
                                {
                                    if (Notify(sObject, bUpdate, bChanged, bState, sID, sIP, sName, sTG, null))
                                    {
                                        nUpdated++;
                                        nFailures = 0;
                                    }
                                    else
                                    {
                                        bResult = false;
                                        if (bUpdate || bChanged)
                                        {
                                            nFailures++;
                                        }
                                    }
                                }

								if (!m_bNotifyEnabled || (nFailures >= m_cnMaxFailures))
								{
                                    notifyPaused = true;
                                    notifyPausedTimestamp = EvrerixUtil.DateTimeNow();
                                    EvrerixLog.LogEventWatcher("Watcher seems to be disconnected. Sending notifications paused.", 0, "", "");
									break; // We didn't send any additional notification
								}

								if (IsRejected())
									break;
							}
						}

						// If no device produced a notification, one empty message with state 0 is
						// still sent so the watcher gets an answer for this round.
						if (nUpdated <= 0)
						{
							bResult = Notify(sObject, bUpdate, false, 0, "", "", "", "", null);
						}
					}
				}

				// Clear the init and refresh flags of an accepted watcher
				if (IsAccepted() && m_bState != EvrerixConst.m_cbAccepted)
				{
					m_bState = EvrerixConst.m_cbAccepted;
				}
			}

			return bResult;
		}

		public bool NotifyEx()// notify api
		{
			// Sends a state message: a keep-alive ack for keep-alive watchers, otherwise an empty
			// solicited notification carrying the state and expiry, after which an accepted
			// watcher drops its init and refreshed flags. Sends nothing and returns false while
			// notifications are disabled.
			bool bResult = false;

			if (m_bNotifyEnabled)
			{
				if (IsKeepAlive())
					bResult = KeepAliveAck();

				else
				{
					bResult = Notify(string.Empty, true, false, 0,
                        string.Empty, string.Empty, string.Empty, string.Empty, null);
					if (IsAccepted() && m_bState != EvrerixConst.m_cbAccepted)
					{
						m_bState = EvrerixConst.m_cbAccepted;
					}
				}
			}

			return bResult;
		}

        //api
		public bool Notify(string sObject, string sID, string sIP, string sName, string sTG, long nChangeTime, string sCsbkCapable = null)
        {
            // Reports one change found elsewhere to this watcher, always with the absent state,
            // when it subscribed to presence events; it proceeds when the change is not older than
            // the last check time, a name is given, or the change time is 0. A listed object must
            // match exactly and is sent without the name, while a wildcard subscription takes any
            // object. The result says whether the change was in scope, not whether the send
            // succeeded.
            int nUpdates = 0;
            bool bResult = false; 
            byte bState = EvrerixConst.m_cbAbsentSt;           

			// Do not notify if the watcher did not subscribe for an event
			if (((m_bEventType & EvrerixConst.m_cbPresentEv) != 0) || ((m_bEventType & EvrerixConst.m_cbAbsentEv) != 0))
			{
                if (nChangeTime >= m_nCheckTime || !string.IsNullOrEmpty(sName) || nChangeTime == 0)
				{
					nUpdates = ObjectsCount();
					if (nUpdates > 0)
					{
						for (int nIndex = 0; nIndex < nUpdates; nIndex++)
						{
							if (sObject == m_aObjects[nIndex])
							{
								Notify(sObject, false, true, bState, sID, sIP, "", sTG, sCsbkCapable);
								bResult = true;

								break;
							}
						}
					}
					else
					{
						Notify(sObject, false, true, bState, sID, sIP, sName, sTG, sCsbkCapable);
						bResult = true;
					}
				}
			}

			return bResult;
		}
   
		/// <summary>
		///  Notify watcher for device or user updates
		/// </summary>
		/// <return>Success or Failure of Notification data send</return>
		public bool Notify(string sObject, bool bNotify, bool bChanged, byte bStateSt, 
			string sID, string sIP, string sName, string sTG, 
			string sCsbkCapable = null)
		{
			// Builds and sends one notification, either when solicited (bNotify), when the watcher
			// is not accepted, or when bChanged is set; otherwise nothing is sent and false is
			// returned. Layout: type byte, two-byte dialog ID, state TLV, expires TLV for accepted
			// watchers, then, for accepted or solicited terminated watchers, the object TLV,
			// presence TLV, the ID, name, IP and TG TLVs when non-empty, the events TLV and the
			// CSBK TLV.
			int			nExpireTime     = 0;
			bool bResult = false;
			bool bComplete  = false;
			bool bOldDevice = false;
            byte bState = bStateSt;
            sqlDB = new ManagedSqliteClass();

            // Solicited reports to an accepted watcher go out as registered; with two-event mode a
            // reassign report is sent first. It is sent as registered too (a power-up report has
            // the same bytes), so the nested call does not come back into this branch.
            if (!bNotify && bState == EvrerixConst.m_cbPowerUpSt && IsAccepted())
            { // solicited reports are sent as registered
                if (EvrerixConst.TwoNotifyEvents() && EvrerixSettings.CompatibleVersion() >= 2)
                {
                    bState = EvrerixConst.m_cbPowerUpSt;
                    Notify(sObject, false, true, EvrerixConst.m_cbPresentSt, sID, sIP, sName, sTG, null); //update on new status if any change happen
                }
                bState = EvrerixConst.m_cbPresentSt;
            }

            if (bNotify || !IsAccepted())
            {
                bComplete = true;
            }
            else if (bChanged)
            {
                if (((m_bEventType & EvrerixConst.m_cbPresentEv) != 0) || ((m_bEventType & EvrerixConst.m_cbAbsentEv) != 0) || bState == EvrerixConst.m_cbPresentSt || bState == EvrerixConst.m_cbAbsentSt || bState == 0)
                //also update for renew request
                {
                    bComplete = true;
                }
            }

            if (bComplete)
            {
                try
                {
                    byte[] aDlgID = BitConverter.GetBytes(m_nDlgID);
                    byte[] aData = new byte[m_cnDataBuffer];
                    int nDataIndex = 0;

                    // Confirmed and SubscribeV2 watchers get the extended notify type, plain UDP
                    // watchers the basic one.
                    if (IsConfirmed() || IsSubscribeV2())
                    aData[0] = EvrerixConst.m_cbNotifyEx;
                    else
                        aData[0] = EvrerixConst.m_cbNotify;
                    nDataIndex++;

                    foreach (byte aByte in aDlgID)
                    {
                        aData[nDataIndex] = aByte;
                        nDataIndex++;
                    }

                    aData[nDataIndex] = EvrerixConst.m_cbStateTag;
                    nDataIndex++;
                    aData[nDataIndex] = 1; // length
                    nDataIndex++;
                    aData[nDataIndex] = WatcherState();
                    // In a solicited reply to an accepted watcher, with compatible version 1 or
                    // later, the state byte becomes the refreshed value when the object is empty
                    // (a state-only reply) or Replace has just flagged the subscription as
                    // refreshed.
                    if (bNotify && IsAccepted() && EvrerixSettings.CompatibleVersion() >= 1)
                    {
                        if (sObject.Length == 0 || IsRefreshed())
                        {
                            aData[nDataIndex] = EvrerixConst.m_cbRefreshed;
                        }
                    }
                    nDataIndex++;

                    if (IsAccepted())
                    {//always update even remain time
                            // Remaining lifetime in whole seconds, e.g. 90 s left gives a 4-byte
                            // expires value of 90; with no time left the notification is skipped,
                            // counted as success and not logged.
                            TimeSpan oSpan = new TimeSpan(m_nEndTime - EvrerixUtil.NowTicks());
                            if (oSpan.Ticks > 0)
                                nExpireTime = Convert.ToInt32(oSpan.TotalSeconds);

                        if (nExpireTime > 0)
                        {
                        byte[] byValue = BitConverter.GetBytes(nExpireTime);
                        aData[nDataIndex] = EvrerixConst.m_cbExpiresTag;
                        nDataIndex++;
                        aData[nDataIndex] = Convert.ToByte(byValue.Length);
                        nDataIndex++;
                        for (int nIndex = 0; nIndex < byValue.Length; nIndex++)
                        {
                            aData[nDataIndex] = byValue[nIndex];
                            nDataIndex++;
                        }
                        }
                        else
                        {
                            if (EvrerixLog.IsLoggingWatcher())
                                EvrerixLog.Info (string.Format ("Notification skipped for watcher [{0}]. Reason: Watcher expired.", m_nDlgID));
                            bOldDevice = true;
                            return true;
                        }
                    }

                    if(IsAccepted() || (bNotify && IsTerminated()))
                    {
                        string sValue = string.Empty;
                        byte   bTag   = 0;
                        string sEvent = "0";

                        // Maps the device state to an event code: present and power-up give "1",
                        // absent "2", unknown and any other state "0".
                        switch (bState)
                        {
                            case EvrerixConst.m_cbUnknownSt: break;
                            case EvrerixConst.m_cbPresentSt: sEvent = "1"; break;
                            case EvrerixConst.m_cbPowerUpSt: sEvent = "1"; break;
                            case EvrerixConst.m_cbAbsentSt: sEvent = "2"; break;
                        }

                        bTag = m_bObjectTag;
                        sValue = string.Empty;
                        //for *
                        if (sObject.IndexOf('*')>=0)
                        {
                            // For a wildcard object the reported value is the device's own field
                            // for the subscribed tag; if that field is empty for the IP, user or
                            // name tag, the device ID is sent under the ID tag instead, while an
                            // ID tag with no ID leaves nothing to report.
                            bool bFound = false;
                            switch (bTag)
                            {
                                case EvrerixConst.m_cbIdTag:
                                    if (sID.Length > 0)
                                        sValue = sID;
                                    bFound = true;
                                    break;
                                case EvrerixConst.m_cbIpTag:
                                    if (sIP.Length > 0)
                                    {
                                        sValue = sIP;
                                        bFound = true;
                                    }
                                    break;
                                case EvrerixConst.m_cbUserTag:
                                    if (EvrerixConst.RegAsUser() && sName.Length > 0)
                                    {
                                        sValue = sName;
                                        bFound = true;
                                    }
                                    break;
                                case EvrerixConst.m_cbNameTag:
                                    if (EvrerixConst.RegAsDevice() && sName.Length > 0)
                                    {
                                        sValue = sName;
                                        bFound = true;
                                    }
                                    break;
                            }
                            //otherwise report the device ID
                            if (!bFound && sID.Length > 0)
                            {
                                bTag = EvrerixConst.m_cbIdTag;
                                sValue = sID;
                            }
                        }
                        else
                        {
                            sValue = sObject;
                        }
                            
                            
                   // Without an object value only the header, state and expiry go out.
                   if (sValue.Length > 0)
                   {
                        nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);

                        bTag = EvrerixConst.m_cbPresenceTag;
                        // Presence value: the acknowledge code in solicited replies, the unknown
                        // code when the caller passed the unknown state, otherwise the event code;
                        // the caller's state is used here, not the one changed for power-up.
                        if (bNotify)
                            sValue = EvrerixConst.m_ccAcknowledge.ToString();
                        else if (bStateSt == EvrerixConst.m_cbUnknownSt)
                            sValue = EvrerixConst.m_ccUnknown.ToString();
                        else
                            sValue = sEvent;
                        nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);
                        // ID, name, IP and TG follow in this order; the name goes under the user
                        // tag in user registration mode and under the name tag otherwise.
                        for (int nIndex = 0; nIndex < 4; nIndex++)
                        {
                            sValue = string.Empty;
                            bTag = 0;
                            switch (nIndex)
                            {
                                case 0: sValue = sID; bTag = EvrerixConst.m_cbIdTag; break;
                                case 1: 
                                    sValue = sName;
                                    if (EvrerixConst.RegAsUser())
                                        bTag = EvrerixConst.m_cbUserTag;
                                    else
                                        bTag = EvrerixConst.m_cbNameTag;
                                    break;
                                case 2: sValue = sIP; bTag = EvrerixConst.m_cbIpTag; break;
                                case 3: sValue = sTG; bTag = EvrerixConst.m_cbTgTag; break;
                            }

                            if (sValue.Length > 0)
                                nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);
                        }

                        bTag = EvrerixConst.m_cbEventsTag;
                        sValue = sEvent;
                        nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);

                        bTag = EvrerixConst.m_cbCsbkDataTag;
                        // CSBK value: 0 without a device ID, the caller's value when given,
                        // otherwise a database lookup by the numeric ID.
                        if (sID == "")
                            sValue = 0.ToString();
                        else if (string.IsNullOrEmpty(sCsbkCapable))
                            sValue = sqlDB.readSqlCsbk(EvrerixService.getmobilityDBstatus(), Convert.ToInt32(sID)).ToString();
                        else
                            sValue = sCsbkCapable;
                        nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);
                   }
                    }

                    // A failed send rejects only an unconfirmed watcher; a confirmed one keeps its
                    // state, as SendData already tried a second time over a new connection.
                    if (SendData(aData, nDataIndex))
                            bResult = true;
                    else if (!IsConfirmed())
                        Reject();
                }
                catch (Exception ex)
                {
                    // Any exception rejects the watcher, and the exception text replaces the
                    // object in the log line below.
                    bResult = false;
                    Reject();
                    sObject = ex.ToString();
                }
                finally
                {
                    // The log shows the refreshed state where the message carried it, and the
                    // expires seconds only on success.
                    if (EvrerixLog.IsLoggingWatcher() && !bOldDevice)
                    {
                        string sInfo = "Notify";
                        string sTarget = sObject;

                        byte bRspState = WatcherState();
                        {
                            if (bResult && bNotify && IsAccepted())
                            {
                                if (sObject.Length == 0 || IsRefreshed())
                                {
                                    bRspState = EvrerixConst.m_cbRefreshed;
                                }
                            }
                        }

                        if (bResult)
                        {
							sInfo += "(" + nExpireTime.ToString() + ")";
                        }
                        if (sID.Length > 0)
                        {
                            sTarget += "[" + sID + "]";
                        }

                        EvrerixLog.LogEventWatcher(sInfo, bRspState, m_nDlgID.ToString(), sTarget);
                    }
                }
            }
            return bResult;
		}

        /// <summary>
        ///  Notify watcher for device location or logoff updates
        /// </summary>
        /// <return>Success or Failure of Notification data send</return>
        public bool Notify(string sObject, byte bStateEv,bool notifyAll)
        {
            // Sends a mobility update or delete for one object when bStateEv is a mobility event
            // the watcher subscribed to; a listed subscription ignores objects outside its list
            // and returns false. The object always goes under the ID tag; an update adds a
            // presence TLV (acknowledge when notifyAll, else the mobility update code) and eight
            // location TLVs from the database, a delete only the mobility delete code. A failed
            // send or an exception rejects the watcher.
            bool bResult = false;
            int nExpireTime = 0;
            byte bStateA = m_bEventType;
            int nUpdates = 0;

            nUpdates = ObjectsCount();
            if (nUpdates > 0)
            {
                bool bFound = false;
                for (int nIndex = 0; nIndex < nUpdates; nIndex++)
                {
                    if (sObject == m_aObjects[nIndex])
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                    return bResult;
            }



            try
            {
                // ANDing the subscribed mask with the event leaves a non-zero value only when this
                // event was subscribed, so a watcher on updates alone gets nothing for a delete.
                if ((bStateA = (byte)(bStateA & bStateEv)) != 0)
                {
                    byte[] aDlgID = BitConverter.GetBytes(m_nDlgID);
                    byte[] aData = new byte[m_cnDataBuffer];
                    int nDataIndex = 0;

                    aData[0] = EvrerixConst.m_cbNotifyEx;
                    nDataIndex++;

                    foreach (byte aByte in aDlgID)
                    {
                        aData[nDataIndex] = aByte;
                        nDataIndex++;
                    }

                    aData[nDataIndex] = EvrerixConst.m_cbStateTag;
                    nDataIndex++;
                    aData[nDataIndex] = 1; // length
                    nDataIndex++;
                    aData[nDataIndex] = WatcherState();
                    nDataIndex++;

                    if (IsAccepted())
                    {
                        TimeSpan oSpan = new TimeSpan(m_nEndTime - EvrerixUtil.NowTicks());
                        if (oSpan.Ticks > 0)
                            nExpireTime = Convert.ToInt32(oSpan.TotalSeconds);

                        if (nExpireTime > 0)
                        {
                            byte[] byValue = BitConverter.GetBytes(nExpireTime);
                            aData[nDataIndex] = EvrerixConst.m_cbExpiresTag;
                            nDataIndex++;
                            aData[nDataIndex] = Convert.ToByte(byValue.Length);
                            nDataIndex++;
                            for (int nIndex = 0; nIndex < byValue.Length; nIndex++)
                            {
                                aData[nDataIndex] = byValue[nIndex];
                                nDataIndex++;
                            }
                        }
                        else
                        {
                            if (EvrerixLog.IsLoggingWatcher())
                                EvrerixLog.Info(string.Format("Notification skipped for watcher [{0}]. Reason: Watcher expired.", m_nDlgID));
                            return true;
                        }
                    }

                        string sValue = string.Empty;
                        byte bTag = 0;

                        bTag = EvrerixConst.m_cbIdTag;
                        sValue = sObject;
                        nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);

                        sqlDB = new ManagedSqliteClass();

                        if (bStateEv == EvrerixConst.m_cbMobilityUpdateEv)
                        {
                            bTag = EvrerixConst.m_cbPresenceTag;
                            if (notifyAll)
                            {
                                sValue = EvrerixConst.m_ccAcknowledge.ToString();
                            }
                            else
                            {
                                sValue = EvrerixConst.m_ccMobilityUpdate.ToString();
                            }
                            nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);
                            List<mobility_param_t> ndata = new List<mobility_param_t>();
                            // The database call takes a comma-terminated list with its entry
                            // count, the same form NotifyMobility builds, so object "42" becomes
                            // "42," with count 1.
                            sObject = sObject + ",";
                            if (sqlDB.readSqlInfoRange(EvrerixService.getmobilityDBstatus(), sObject, 1, ndata) != 0)
                            {
                                // leDomainIP is turned into text by IPAddress; the eight TLVs go
                                // out as system, systemConfig, leDomain IP, leDomain port, site
                                // ID, slot number, slot type and peer ID, each only when its text
                                // is non-empty.
                                System.Net.IPAddress ip = new IPAddress(ndata[0].leDomainIP);
                                for (int nIndex = 0; nIndex < 8; nIndex++)
                                {
                                    switch (nIndex)
                                    {
                                        case 0: sValue = ndata[0].system.ToString(); bTag = EvrerixConst.m_cbSystemTag; break;
                                        case 1: sValue = ndata[0].systemConfig.ToString(); bTag = EvrerixConst.m_cbSystemConfigTag; break;
                                        case 2: sValue = ip.ToString(); bTag = EvrerixConst.m_cbLeDomainIpTag; break;
                                        case 3: sValue = ndata[0].leDomainPort.ToString(); bTag = EvrerixConst.m_cbLeDomainPortTag; break;
                                        case 4: sValue = ndata[0].siteId.ToString(); bTag = EvrerixConst.m_cbSiteIdTag; break;
                                        case 5: sValue = ndata[0].slotNum.ToString(); bTag = EvrerixConst.m_cbSlotNumTag; break;
                                        case 6: sValue = ndata[0].slotType.ToString(); bTag = EvrerixConst.m_cbSlotTypeTag; break;
                                        case 7: sValue = ndata[0].peerId.ToString(); bTag = EvrerixConst.m_cbPeerIdTag; break;
                                    }


                                    if (sValue.Length > 0)
                                        nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);
                                }

                            }
                            else
                            {
                                bResult = false;
                            }
                        }
                        else if (bStateEv == EvrerixConst.m_cbMobilityDeleteEv)
                        {
                            bTag = EvrerixConst.m_cbPresenceTag;
                            sValue = EvrerixConst.m_ccMobilityDelete.ToString();
                            nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);
                        }


                    if (SendData(aData, nDataIndex))
                            bResult = true;
                        else
                        Reject();

                }
            }
            catch (Exception)
            {
                bResult = false;
                Reject();
            }
            
            return bResult;
        }


        public bool NotifyMobilitySubscription(string sObject, bool notify, mobility_param_t mData)
        {
            
            // Sends the mobility state of one object in reply to a subscription: the header with
            // state and expiry, then the object under the ID tag with the acknowledge code, and
            // the eight location TLVs when mData is given. With notify true and no data only the
            // header goes out, which NotifyMobility uses for an empty database; objects outside a
            // listed subscription return false, and a failed send or exception rejects the
            // watcher.
            bool bResult = false;
            int nExpireTime = 0;
            int nUpdates = 0;

            nUpdates = ObjectsCount();
            if (nUpdates > 0)
            {
                bool bFound = false;
                for (int nIndex = 0; nIndex < nUpdates; nIndex++)
                {
                    if (sObject == m_aObjects[nIndex])
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                    return bResult;
            }

            try
            {
                byte[] aDlgID = BitConverter.GetBytes(m_nDlgID);
                byte[] aData = new byte[m_cnDataBuffer];
                int nDataIndex = 0;


                if (IsConfirmed() || IsSubscribeV2())
                    aData[0] = EvrerixConst.m_cbNotifyEx;
                else
                    aData[0] = EvrerixConst.m_cbNotify;
                nDataIndex++;


                foreach (byte aByte in aDlgID)
                {
                    aData[nDataIndex] = aByte;
                    nDataIndex++;
                }

                aData[nDataIndex] = EvrerixConst.m_cbStateTag;
                nDataIndex++;
                aData[nDataIndex] = 1; // length
                nDataIndex++;
                aData[nDataIndex] = WatcherState();
                nDataIndex++;
                

                if (IsAccepted())
                {
                    TimeSpan oSpan = new TimeSpan(m_nEndTime - EvrerixUtil.NowTicks());
                    if (oSpan.Ticks > 0)
                        nExpireTime = Convert.ToInt32(oSpan.TotalSeconds);

                    if (nExpireTime > 0)
                    {
                        byte[] byValue = BitConverter.GetBytes(nExpireTime);
                        aData[nDataIndex] = EvrerixConst.m_cbExpiresTag;
                        nDataIndex++;
                        aData[nDataIndex] = Convert.ToByte(byValue.Length);
                        nDataIndex++;
                        for (int nIndex = 0; nIndex < byValue.Length; nIndex++)
                        {
                            aData[nDataIndex] = byValue[nIndex];
                            nDataIndex++;
                        }
                    }
                    else
                    {
                        if (EvrerixLog.IsLoggingWatcher())
                            EvrerixLog.Info(string.Format("Notification skipped for watcher [{0}]. Reason: Watcher expired.", m_nDlgID));
                        return true;
                    }
                }



                string sValue = string.Empty;
                byte bTag = 0;

                // Given the outer test, the inner test holds exactly when mData is non-null, so a
                // listed object with no database row sends only its ID and the acknowledge code.
                if (mData != null || !notify)
                {


                                    bTag = EvrerixConst.m_cbIdTag;
                                    sValue = sObject;
                                    nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);

                                    bTag = EvrerixConst.m_cbPresenceTag;
                                    sValue = EvrerixConst.m_ccAcknowledge.ToString();
                                    nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);

                                    if (mData != null||notify)
                                    {
                                        System.Net.IPAddress ip = new IPAddress(mData.leDomainIP);
                                        for (int nIndex = 0; nIndex < 8; nIndex++)
                                        {
                                            switch (nIndex)
                                            {
                                                case 0: sValue = mData.system.ToString(); bTag = EvrerixConst.m_cbSystemTag; break;
                                                case 1: sValue = mData.systemConfig.ToString(); bTag = EvrerixConst.m_cbSystemConfigTag; break;
                                                case 2: sValue = ip.ToString(); bTag = EvrerixConst.m_cbLeDomainIpTag; break;
                                                case 3: sValue = mData.leDomainPort.ToString(); bTag = EvrerixConst.m_cbLeDomainPortTag; break;
                                                case 4: sValue = mData.siteId.ToString(); bTag = EvrerixConst.m_cbSiteIdTag; break;
                                                case 5: sValue = mData.slotNum.ToString(); bTag = EvrerixConst.m_cbSlotNumTag; break;
                                                case 6: sValue = mData.slotType.ToString(); bTag = EvrerixConst.m_cbSlotTypeTag; break;
                                                case 7: sValue = mData.peerId.ToString(); bTag = EvrerixConst.m_cbPeerIdTag; break;
                                            }


                                            if (sValue.Length > 0)
                                                nDataIndex += WriteDataTLV(sValue, bTag, ref aData, nDataIndex);
                                        }
                                    }
                                }



                    if (SendData(aData, nDataIndex))
                        bResult = true;
                    else
                        Reject();

                
            }
            catch (Exception)
            {
                bResult = false;
                Reject();
            }

            return bResult;
        
        }

		private bool KeepAliveAck()
		{
			// Sends the three-byte keep-alive ack, the ack type byte followed by the request's
			// dialog ID, and logs the outcome together with any exception text.
			string sResult = string.Empty;

			bool   bResult = false;

			try
			{
				// SX KEEP-ALIVE RSP serves as Keep-Alive acknowledgment. It contains the same DLG ID as in the KEEP-ALIVE REQ.
				byte[] aDlgID    = BitConverter.GetBytes(m_nDlgID);
				int    nDataLen  = aDlgID.Length + 1; // + 1 for the EvrerixConst.m_cbKeepAliveAck
				byte[] aData= new byte[nDataLen];

				aData[0] = EvrerixConst.m_cbKeepAliveAck;

				for (int nIndex=0; nIndex<aDlgID.Length; nIndex++)
					aData[nIndex+1] = aDlgID[nIndex];

				if (SendData (aData, nDataLen))
					bResult = true;
			}
			catch (Exception ex)
			{
				bResult = false;
				sResult = "failure: " + ex.ToString();
			}
			finally
			{
				if (EvrerixLog.IsLoggingWatcher())
				{
					if (bResult)
						sResult = "success";

					EvrerixLog.LogEventWatcher("Keep-Alive Ack", WatcherState(), m_nDlgID.ToString(), sResult);
				}
			}

			return bResult;
		}

		public bool Replace(EvrerixWatcher oWatcher)
		{
			// Lets this new watcher take over from an existing one with the same TCP port: the
			// connection for the kind both watchers share is moved here and cleared on the old
			// one, so disposing the old watcher does not close it. The connection moves whenever
			// the ports and kinds match; the result is true only when object tag, object list,
			// events and extended events are all identical.
			bool bResult = false;

			// Validate the passed watcher
			if (oWatcher != null && m_nPortTCP == oWatcher.m_nPortTCP)
			{
                if ((m_bObjectTag == oWatcher.m_bObjectTag) &&
                        (WatcherInfo(EvrerixConst.m_cnObjects) == oWatcher.WatcherInfo(EvrerixConst.m_cnObjects)) &&
                        (WatcherInfo(EvrerixConst.m_cnEvent) == oWatcher.WatcherInfo(EvrerixConst.m_cnEvent)) &&
                        (WatcherInfo(EvrerixConst.m_cnEventExt) == oWatcher.WatcherInfo(EvrerixConst.m_cnEventExt)))
                    bResult = true;

                        // Replace the connection.
                        if (IsSubscription() && oWatcher.IsSubscription())
				{
					if (IsConfirmed())
					{
						if (oWatcher.IsConfirmed())
						{
							this.reliableConnection = oWatcher.reliableConnection;
							oWatcher.reliableConnection = null;
						}
                    }
                    else if (IsSubscribeV2())
					{
                        if (oWatcher.IsSubscribeV2())
                        {
                            this.SubscribeV2Connection = oWatcher.SubscribeV2Connection;
                            oWatcher.SubscribeV2Connection = null;
                        }
                    }
                    else
                    {
                    if (!oWatcher.IsConfirmed())
                    {
                        this.m_nUdpSocket = oWatcher.m_nUdpSocket;
                        this.m_oUdpClient = oWatcher.m_oUdpClient;

                        oWatcher.m_nUdpSocket = 0;
                        oWatcher.m_oUdpClient = null;
                    }
				}
				}
			}

			// Mark an accepted watcher as refreshed
			if (IsAccepted())
			{
                // An accepted watcher is flagged refreshed so the next solicited reply reports the
                // refreshed state; when the subscription is unchanged it also takes over the old
                // check time, so the next round only reports later changes.
                m_bState |= EvrerixConst.m_cbRefreshed;

				// Update the timestamp
				if (bResult)
					m_nCheckTime = oWatcher.m_nCheckTime;
			}

			return bResult;
		}

		public bool IsSubscription()
		{
            // True for the three subscription kinds; keep-alive and unknown requests are not
            // subscriptions.
            switch (m_nSubType)
			{
                case m_cnUnreliable :
                case m_cnConfirmed :
                case m_cnSV2:
					return true;
				default:
					return false;
			}
		}

        public bool IsSubscribeV2()
        {
         if (m_nSubType != m_cnSV2)
                return false;
         else
				return true;
        }

		public bool IsConfirmed()
		{
            switch (m_nSubType)
			{
				case m_cnConfirmed:
					return true;
				default:
					return false;
			}
		}

		public bool IsFirstByteKeepAlive()
		{
			// Tests the first raw request byte, so it can be used before Subscribe() parses and
			// releases the data.
			return (m_aSubData != null && m_aSubData.Length > 0 && m_aSubData[0] == EvrerixConst.m_cbKeepAlive);
		}

		public bool IsKeepAlive()
		{
            switch (m_nSubType)
			{
				case m_cnKeepAlive:
					return true;
				default:
					return false;
			}
		}

		public byte WatcherState()
		{
			// The stored byte also holds the init and refreshed flags; masking them off lets
			// comparisons against the state constants ignore those flags.
			return (byte)(m_bState & EvrerixConst.m_cbStateMask);
		}

		public bool IsAccepted()
		{
			if (WatcherState() == EvrerixConst.m_cbAccepted)
				return true;

			return false;
		}

		private bool IsAcceptedInit()
		{
			// Set by Subscribe on acceptance and cleared after the next presence round or
			// NotifyEx.
			if (IsAccepted() && ((m_bState & EvrerixConst.m_cbStateInit) == EvrerixConst.m_cbStateInit))
				return true;

			return false;
		}

        private bool IsRefreshed()
        {
            if (IsAccepted() && ((m_bState & EvrerixConst.m_cbRefreshed) == EvrerixConst.m_cbRefreshed))
                return true;

            return false;
        }

        public bool CheckAndNotifySubscriptionExpired()
        {
            // When an accepted watcher's end time has passed, terminates it and sends the
            // termination through NotifyEx; returns whether that happened.
            if (IsAccepted() && m_nEndTime<= EvrerixUtil.NowTicks())
            {
                this.Terminate();
                this.NotifyEx();
                return true;
            }

            return false;
        }
		public bool IsTerminated()
		{
			if (WatcherState() == EvrerixConst.m_cbTerminated)
				return true;

			return false;
		}

		private void Terminate()
		{
            // Clearing the end time makes GetExpireTime return 0 from now on.
            m_bState = EvrerixConst.m_cbTerminated;
            m_nEndTime = 0;
		}

		public bool IsRejected()
		{
			if (WatcherState() == EvrerixConst.m_cbRejected)
				return true;

			return false;
		}

		public void Reject()
		{
			// Replaces the whole state byte, so the init and refreshed flags are dropped as well.
			m_bState = EvrerixConst.m_cbRejected;
		}

		public int ObjectsCount()
		{
			if (m_aObjects != null)
				return m_aObjects.Count;

			return 0;
		}

		private string ObjectsList()
		{
			// Built once and cached in m_sObjects: objects 5, 6 and 9 give "5,6,9", and an empty
			// or missing list gives "*".
			if (m_sObjects.Length == 0)
			{
				int nCount = ObjectsCount();

				if (nCount <= 0)
				{
					m_sObjects += '*';
				}
				else
				{
					for (int nIndex=0; nIndex<nCount; nIndex++)
					{
						if (nIndex > 0)
							m_sObjects += ',';
						m_sObjects += m_aObjects[nIndex];
					}
				}
			}

			return m_sObjects;
		}

		public long CheckTime()
		{
			return m_nCheckTime;
		}
		private void Init()
		{
			// Resets the parsed subscription data before a new request; the address, the UDP port
			// and, for SubscribeV2 watchers, the TCP port are kept.
			m_nSubType     = m_cnUnknownReq;

			m_nDlgID       = 0;
			m_nCheckTime   = 0;
			m_nEndTime     = 0;
			m_bState       = EvrerixConst.m_cbRejected; // The initial state is reject

			m_bObjectTag   = 0;
			m_bEventType   = 0;
            m_nEventTypeExt = 0;
            m_nInactivityInterval = 0;
			m_aObjects     = null;

			m_nNotifyNo    = 0;
			m_nNotifyTime  = 0; // initialize notify time

            if(!sv2Connection)
    			m_nPortTCP     = 0;
			
            CloseConnection();
		}

		private void OpenConnection()
		{
            // Opens the transport for the current subscription kind on first use and keeps it for
            // later sends; a confirmed connection found not operational is closed so the next send
            // opens a new one.
            if (IsSubscribeV2())
            {
                if (SubscribeV2Connection == null)
                {
                    SubscribeV2Connection = EvrerixTcpSV2.OpenConnection(m_sAddressIP, m_nPortTCP);

                    // Log TCP/IP connection
                    if (EvrerixLog.IsLoggingIP())
                    {
                        string sInfo = "SV2 TCP/IP connection ";

                        if (SubscribeV2Connection != null && SubscribeV2Connection.IsOperational())
                            sInfo += "established";
                        else
                            sInfo += "failed";

                        EvrerixLog.LogEventIP(sInfo, m_sAddressIP, m_nPortTCP);
                    }
                }
            }
            else if (IsConfirmed())
			{
                if (reliableConnection == null)
				{
					reliableConnection = EvrerixTCP.OpenConnection (m_sAddressIP, m_nPortTCP);

					// Log TCP/IP connection
					if (EvrerixLog.IsLoggingIP())
					{ 
						string sInfo = "TCP/IP connection ";

						if (reliableConnection != null && reliableConnection.IsOperational())
							sInfo += "established";
						else
							sInfo += "failed";

						EvrerixLog.LogEventIP(sInfo, m_sAddressIP, m_nPortTCP);
					}
				}

				if (reliableConnection != null && !reliableConnection.IsOperational ())
				{
					CloseConnection ();
					return;
				}
			}
			else
			{
				if (m_oUdpClient == null)
				{
					m_oUdpClient = new UdpClient();
					// Connect fixes the remote end, so later sends pass only the data and its
					// length.
					m_oUdpClient.Connect (m_sAddressIP, m_nPortUDP);
				}
			}
		}
		private void CloseConnection()
		{
			// SubscribeV2 watchers return at once, so their connection is not closed here;
			// otherwise the connection for the current kind is closed and cleared.
			if (sv2Connection == true)
				return;

			if (IsConfirmed())
			{
				if (reliableConnection != null)
				{
					reliableConnection.CloseConnection (false);
					reliableConnection = null;
				}
			}
			else
			{
				if (m_oUdpClient != null)
				{
					m_oUdpClient.Close();
					m_oUdpClient = null;
				}
			}
		}

		private bool SendDataUDP(byte[] aData, int nDataLen)
		{
			bool bResult = false;

			// The length must lie in 1..aData.Length; an exception closes the UDP client so the
			// next send creates a new one.
			if (aData != null && nDataLen > 0 && nDataLen <= aData.Length)
			{
				try
				{
					OpenConnection();
					if (m_oUdpClient != null)
					{
						m_oUdpClient.Send(aData, nDataLen);
						bResult = true;
					}
				}
				catch (Exception ex)
				{
					EvrerixLog.LogEventIP(ex.ToString(), 
                        m_sAddressIP, m_nPortUDP);
					CloseConnection();
					bResult = false;
				}
			}

			if (!bResult && EvrerixLog.IsLoggingWatcher())
				EvrerixLog.LogEventIP("Failed to send UDP/IP data to", m_sAddressIP, m_nPortUDP);

			return bResult;
		}

		private bool SendDataTCP(byte[] aData, int nDataLen)
		{
			bool bResult = false;

			if (aData != null && nDataLen > 0 && nDataLen <= aData.Length)
			{
				try
				{
					OpenConnection();
					if (reliableConnection != null)
					{
						// Locking on the connection keeps concurrent sends over one connection
						// from interleaving their bytes.
						lock (reliableConnection)
							if (reliableConnection.SendData (aData, nDataLen))
								bResult = true;
					}
				}
				catch (Exception ex)
				{
					EvrerixLog.LogEventIP (ex.ToString(), m_sAddressIP, m_nPortTCP);
					CloseConnection();
					bResult = false;
				}
			}

			if (!bResult && EvrerixLog.IsLoggingWatcher())
				EvrerixLog.LogEventIP("Failed to send TCP/IP data to", m_sAddressIP, m_nPortTCP);

			return bResult;
		}

        private bool SendDataSV2(byte[] aData, int nDataLen)
        {
            // Same pattern as SendDataTCP for the SubscribeV2 connection, with optional tracing
            // around the lock.
            bool bResult = false;

            if (aData != null && nDataLen > 0 && nDataLen <= aData.Length)
            {
                try
                {
                    OpenConnection();
                    if (SubscribeV2Connection != null)
                    {
                        lock (SubscribeV2Connection)
                        {
                            if (EvrerixSettings.isDebugLock())
                                EvrerixLog.Info(string.Format("SendDataSV2: WatcherConn lock start"));

                            if (SubscribeV2Connection.SendData(aData, nDataLen))
                                bResult = true;

                            if (EvrerixSettings.isDebugLock())
                                EvrerixLog.Info(string.Format("SendDataSV2: WatcherConn lock end"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    EvrerixLog.LogEventIP(ex.ToString(), m_sAddressIP, m_nPortTCP);
                    CloseConnection();
                    bResult = false;
                }
            }

            if (!bResult && EvrerixLog.IsLoggingWatcher())
                EvrerixLog.LogEventIP("Failed to send TCP/IP data to", m_sAddressIP, m_nPortTCP);

            return bResult;
        }
        
		private bool SendData(byte[] aData, int nDataLen)
		{
			// Sends one message over the transport for the subscription kind and returns whether
			// it went out. m_nNotifyNo counts sends in groups of NotifyGroup(): with a group size
			// of 10, the tenth send resets the counter and the group start time.
			int  nNotifyGroupSize = EvrerixSettings.NotifyGroup();
			bool bResult = false;

			if (EvrerixLog.IsLoggingDataWatcher())
				EvrerixLog.LogDataWatcher (aData, nDataLen, true);

			if (nNotifyGroupSize > 0 && m_nNotifyNo == 0)
				m_nNotifyTime = EvrerixUtil.NowTicks(); // Start counter

            if (IsSubscribeV2())
            {
                if (EvrerixLog.IsLoggingWatcher())
                    EvrerixLog.LogEventIP("Sending SubscribeV2 Notify to", m_sAddressIP, m_nPortTCP);

                bResult = this.SendDataSV2(aData, nDataLen);

                if (bResult && EvrerixLog.IsLoggingWatcher())
                    EvrerixLog.LogEventIP("SubscribeV2 notify sent to", m_sAddressIP, m_nPortTCP);
            }
            else if (IsConfirmed())
			{
				if (EvrerixLog.IsLoggingWatcher())
					EvrerixLog.LogEventIP("Sending Confirmed Notify to", this.m_sAddressIP, m_nPortTCP);

				// Retry once with a fresh connection if the first try fails.
				if (this.SendDataTCP (aData, nDataLen))
					bResult = true;
				else
				{
					// The second attempt goes through OpenConnection again and therefore over a
					// newly opened connection.
					CloseConnection(); // Close the old connection
					if (this.SendDataTCP (aData, nDataLen)) // Try again
						bResult = true;
				}

				if (bResult && EvrerixLog.IsLoggingWatcher())
					EvrerixLog.LogEventIP ("Confirmed Notify sent to", this.m_sAddressIP, m_nPortTCP);
			}
			else
			{
				if (EvrerixLog.IsLoggingWatcher())
				{
					if (IsKeepAlive())
						EvrerixLog.LogEventIP("Sending Keep-Alive Ack to", this.m_sAddressIP, m_nPortUDP);
					else
						EvrerixLog.LogEventIP("Sending Unconfirmed Notify to", this.m_sAddressIP, m_nPortUDP);
				}

				if (SendDataUDP (aData, nDataLen))
					bResult = true;

				if (bResult && EvrerixLog.IsLoggingWatcher())
				{
					if (this.IsKeepAlive())
						EvrerixLog.LogEventIP("Keep-Alive Ack sent to", this.m_sAddressIP, m_nPortUDP);
					else
						EvrerixLog.LogEventIP("Unconfirmed Notify sent to", this.m_sAddressIP, m_nPortUDP);
				}
			}

			// Notification controller
			if (nNotifyGroupSize > 0)
			{
				m_nNotifyNo++;
				if (m_nNotifyNo >= nNotifyGroupSize)
				{
					m_nNotifyNo   = 0;
					m_nNotifyTime = 0;
				}
			}

			return bResult;
		}
		private int ReadData(int nDataLen)
		{
			// Reserves nDataLen bytes of the request: returns their start index and advances the
			// cursor, or returns -1 without moving it when fewer bytes remain.
			int nResult = -1;

			// Return the current data index and move the data index to the new position.
			if (m_aSubData != null && (((m_nDataIndex + nDataLen) <= m_aSubData.Length)))
			{
				nResult = m_nDataIndex;
				m_nDataIndex += nDataLen;
			}

			return nResult;
		}

        // Message Header & Destination Layer ID
		private bool ReadHeaderMsg()
		{
			// Reads the three-byte header: a type byte choosing the subscription kind and a
			// two-byte dialog ID; an unknown type, or a keep-alive while keep-alives are disabled,
			// returns false, and the cursor has moved past the header either way.
			bool      bResult   = false;

			try // Check the subscribe/unsubscribe message type (for both TCP and UDP)
			{
                int       nLength    = m_cnHeaderMsg;

				int       nDataIndex = ReadData(nLength);
				if (nDataIndex >= 0)
				{
					switch(m_aSubData[nDataIndex])
					{

                        case EvrerixConst.m_cbSubscribe:
                            m_nDlgID = BitConverter.ToInt16(m_aSubData, nDataIndex + 1);
                            m_nSubType = m_cnUnreliable;
                            bResult = true;
                            break;

                        case EvrerixConst.m_cbSubscribeEx:
                            m_nDlgID = BitConverter.ToInt16(m_aSubData, nDataIndex + 1);
                            m_nSubType = m_cnConfirmed;
                            bResult = true;
                            break;

                        case EvrerixConst.m_cbKeepAlive: // Keep-alive (1 byte) + DLG ID (2 bytes)
                            {
                                if (m_cbKeepAliveEnabled)
                                {
                                    m_nDlgID = BitConverter.ToInt16(m_aSubData, nDataIndex + 1);
                                    m_nSubType = m_cnKeepAlive;
                                    bResult = true;
                                }
                            }
                            break;

                        case EvrerixConst.m_cbSubscribeV2:
                            m_nDlgID = BitConverter.ToInt16(m_aSubData, nDataIndex + 1);
                            m_nSubType = m_cnSV2;
                            bResult = true;
                            break;
                        }
				}
			}
			catch (Exception ex)
			{
				bResult = false;
				EvrerixLog.LogEventWatcher("ReadHeaderMsg", WatcherState(), m_nDlgID.ToString(), ex.ToString());
			}

			return bResult;
		}

        // Type, Length
		private bool ReadHeaderTLV(ref byte bTag, ref int nLength)
		{
			// Reads a two-byte TLV header; only the listed request tags are accepted, any other
			// tag yields tag 0 and false, and the one-byte length is always in 0..255.
			bool bResult = false;

			bTag    = 0;
			nLength = 0;

			try
			{
                int nHeaderLength = m_cnHeaderTLV;

				int nDataIndex = ReadData (nHeaderLength);
				if (nDataIndex >= 0)
				{
					 bTag = m_aSubData[nDataIndex];
                    switch (bTag)
                    {
                        case EvrerixConst.m_cbExpiresTag: 
                        case EvrerixConst.m_cbEventsTag: 
                        case EvrerixConst.m_cbPortTag:
                        case EvrerixConst.m_cbIdTag: 
                        case EvrerixConst.m_cbNameTag: 
                        case EvrerixConst.m_cbUserTag: 
                        case EvrerixConst.m_cbIpTag:
                        case EvrerixConst.m_cbInactiveParamTag: 
                            break;

                        default: bTag = 0; break;
                    }

                    if (bTag != 0)
                    {
                        nLength = Convert.ToInt32(m_aSubData[nDataIndex+1]);
                    if (nLength >= 0)
						bResult = true;
				}
			}
			}
			catch (Exception ex)
			{
				bResult = false;
				EvrerixLog.LogEventWatcher("ReadHeaderTLV", WatcherState(), m_nDlgID.ToString(), ex.ToString());
			}

			return bResult;
		}

		private int ReadIntTLV(int nLength)
		{
			// Reads an integer TLV by copying nLength bytes into a zero-filled 4-byte buffer for
			// BitConverter.ToUInt32; in little-endian order, length 2 with bytes 0x10 0x0E gives
			// 3600. Length 0 gives 0, lengths above 4 and values of int.MaxValue or more give
			// int.MaxValue, and -1 means the data ran short or reading failed.
			int nIntSize = 4;
			int nMaxLength = nIntSize;
			int nDataValue = -1;

			if (nLength == 0)
				nDataValue = 0;

			else if (nLength > nMaxLength)
				nDataValue = int.MaxValue;

			else if (nLength > 0)
			{
				try
				{
					int nDataIndex = ReadData(nLength);
					if (nDataIndex >= 0)
					{
						byte[] aData = new byte[nIntSize];
						for (int nIndex=0; nIndex<nIntSize; nIndex++)
						{
							if (nIndex < nLength)
								aData[nIndex] = m_aSubData[nDataIndex+nIndex];
							else
								aData[nIndex] = 0;
						}

						UInt32 uiValue = BitConverter.ToUInt32(aData, 0);
						if (uiValue >= int.MaxValue)
							nDataValue = int.MaxValue;
						else
							nDataValue = (int)uiValue;

						aData = null;
					}
				}
				catch (Exception ex)
				{
					EvrerixLog.LogEventWatcher("ReadIntTLV", WatcherState(), m_nDlgID.ToString(), ex.ToString());
				}
		}

			return nDataValue;
		}

		private string ReadDataTLV(int nLength)
		{
			// Decodes nLength bytes as text with the configured encoding; an empty string stands
			// for length 0, too little data or a decoding error.
			string sResult = string.Empty;
			if (nLength > 0)
			{
				try
				{
					int nDataIndex = ReadData(nLength);
					if (nDataIndex >= 0)
						sResult = EvrerixUtil.DecodeString (m_aSubData, nDataIndex, nLength, EvrerixSettings.EncodingMode());
				}
				catch (Exception ex)
				{
					sResult = string.Empty;
					EvrerixLog.LogEventWatcher("ReadDataTLV", WatcherState(), m_nDlgID.ToString(), ex.ToString());
	}
			}

			return sResult;
		}

		private int WriteDataTLV(string sData, byte bTag, ref byte[] aData, int nDataIndex)
		{
            // Writes tag, one-byte length and encoded bytes at nDataIndex and returns the number
            // of bytes written, so "12" encoded as two bytes gives 4; an empty value is written
            // with length 0. If the encoded value exceeds 255 bytes or the buffer, 0 is returned,
            // the caller's index does not advance, and the next field overwrites what was partly
            // written.
            int nDataLen = 0;

			try
			{
				byte[] aBytes = null;
				aData[nDataIndex+nDataLen] = bTag;
				nDataLen++;

				if (sData.Length > 0)
                aBytes = EvrerixUtil.EncodeString(sData, EvrerixSettings.EncodingMode());

				if (aBytes == null || aBytes.Length == 0)
				{
					aData[nDataIndex+nDataLen] = 0;
					nDataLen++;
				}
				else
				{
					aData[nDataIndex+nDataLen] = Convert.ToByte(aBytes.Length);
					nDataLen++;

					for (int nIndex=0; nIndex<aBytes.Length; nIndex++)
					{
						aData[nDataIndex+nDataLen] = aBytes[nIndex];
						nDataLen++;
					}
				}
			}
			catch (Exception ex)
			{
				nDataLen = 0;
				EvrerixLog.LogEventWatcher("WriteDataTLV", WatcherState(), m_nDlgID.ToString(), ex.ToString());
			}

			return nDataLen;
		}

		private bool SetupObjects(string sObjects)
		{
			// Fills m_aObjects from the object string: any '*' gives an empty list (all devices)
			// and true, otherwise each comma-separated item goes through SetupRange. The result is
			// true only when no item failed and at least one object was stored, so an empty string
			// returns false.
			bool bResult = false;

			m_aObjects = new StringCollection();
			if (sObjects.Length > 0)
			{
				// Check for wildcard
				if (sObjects.IndexOf('*') >= 0)
				{
					bResult = true;
				}
				else // Parse non-wildcard
				{
					if (sObjects.IndexOf(',') >= 0)
					{
						string sItem = string.Empty;

						int nStart = 0;
						int nEnd   = 0;
						while (nStart < sObjects.Length)
						{
							nEnd = sObjects.IndexOf(',', nStart);
							if (nEnd < 0)
								nEnd = sObjects.Length;

							sItem = sObjects.Substring(nStart, nEnd - nStart).Trim();
							if (!SetupRange (sItem))
								return false;

							nStart = nEnd + 1;
						}
					}
					else
					{
						if (!SetupRange (sObjects))
							return false;
					}
				}
			}

			if (m_aObjects.Count > 0)
				bResult = true;

			return bResult;
		}

		private bool SetupRange (string sObjects)
		{
			// Adds one item: with the ID tag a range such as "10-12" adds 10, 11 and 12, a
			// reversed range adds only its start, and a span above 64000 or a non-numeric bound
			// returns false. Other items are trimmed and added once, with duplicates and empty
			// items skipped.
			bool bResult = true;

			try
			{
				int nRangeAt = sObjects.IndexOf ('-', 0);
                string sValue = string.Empty;

				if (nRangeAt >= 0 && m_bObjectTag == EvrerixConst.m_cbIdTag)
				{
					long nStart = 0;
					long nEnd   = 0;

					sValue = sObjects.Substring(0, nRangeAt).Trim();
                    nStart = Convert.ToInt64(sValue);

					sValue = sObjects.Substring(nRangeAt+1).Trim();
                    nEnd = Convert.ToInt64(sValue);

                    if (nStart >= 0)
					{
						if (nEnd < nStart)
							nEnd = nStart;

						if (((nEnd - nStart) > 64000))
							return false;

                        for (long nIdx = nStart; nIdx <= nEnd; nIdx++)
						{
                            sValue = nIdx.ToString();
							if (m_aObjects.IndexOf (sValue) < 0)
								m_aObjects.Add (sValue);
						}
					}
				}
				else
				{
					// Only write valid ids (non-empty and not duplicate)
					sValue = sObjects.Trim();
					if (sValue.Length > 0 && m_aObjects.IndexOf (sValue) < 0)
						m_aObjects.Add (sValue);
				}
			}
			catch
			{
				bResult = false;
			}

			return bResult;
		}

		private bool SetupEvents (string sEvents)
		{
			// Builds the event masks from the event characters, skipping commas and whitespace;
			// device activity only counts for SubscribeV2 (in the extended mask), and for other
			// kinds it, like any unknown character, sets the error bit so the result is false.
			// Also false when no known event character is present.
			bool bResult = false;

			m_bEventType = 0;
            m_nEventTypeExt = 0;


			// Add notification on device info updates
			if (sEvents.Length > 0)
			{
				for (int nIdx=0; nIdx<sEvents.Length; nIdx++)
				{
					switch (sEvents[nIdx])
					{
						case ',':
							break;

						case EvrerixConst.m_ccPresent:
							m_bEventType |= EvrerixConst.m_cbPresentEv;
							bResult = true;
							break;

                        case EvrerixConst.m_ccAbsent:
							m_bEventType |= EvrerixConst.m_cbAbsentEv;
							bResult = true;
							break;

                        case EvrerixConst.m_ccMobilityUpdate:
                            m_bEventType |= EvrerixConst.m_cbMobilityUpdateEv;
                            bResult = true;
                            break;

						case EvrerixConst.m_ccMobilityDelete:
                            m_bEventType |= EvrerixConst.m_cbMobilityDeleteEv;
							bResult = true;
							break;

                        case EvrerixConst.m_ccDeviceActivity:
                            {
                                if (m_nSubType == m_cnSV2)
                                {
                                    m_nEventTypeExt |= EvrerixConst.m_nActivityEvExt;
                                }
                                else
                                {
                                    m_bEventType |= EvrerixConst.m_cbErrorEv;
                                }
                                bResult = true;
                            }
                            break;

						case EvrerixConst.m_csAll:
							m_bEventType |= EvrerixConst.m_cbAnyEv;
                            if (m_nSubType == m_cnSV2)
                            {
                                m_nEventTypeExt |= EvrerixConst.m_nAnyEvExt;
                            }
							bResult = true;
							break;

						default:
							{
								if (!char.IsWhiteSpace (sEvents[nIdx]))
									m_bEventType |= EvrerixConst.m_cbErrorEv;
							} 
							break;
					}
				}
			}

			if ((m_bEventType & EvrerixConst.m_cbErrorEv) != 0)
				return false;

			return bResult;
		}

		public string WatcherInfo(int nIndex)
		{
			// Returns one field as text for storage or comparison; -1 gives the hash key of dialog
			// ID and address, plus the notification port in watcher mode. Tag, events and state
			// are written as two-digit hex, which the admin constructor reads back with base 16.
			string sResult = string.Empty;

			switch (nIndex)
			{
				case -1: // Internal hash code
					sResult = m_nDlgID.ToString() + m_sAddressIP;
					if (EvrerixSettings.WatcherMode())
						sResult += (IsConfirmed() ? m_nPortTCP : m_nPortUDP).ToString();
					break;

				case EvrerixConst.m_cnWIP:
					sResult = m_sAddressIP;
					break;
				case EvrerixConst.m_cnPort:
					sResult = m_nPortUDP.ToString();
					break;

				case EvrerixConst.m_cnDlgID:
					sResult = m_nDlgID.ToString();
					break;
				case EvrerixConst.m_cnEndTime:
					sResult = m_nEndTime.ToString();
					break;
				case EvrerixConst.m_cnPortTCP:
					sResult = m_nPortTCP.ToString();
					break;

				case EvrerixConst.m_cnObjTag:
					sResult = m_bObjectTag.ToString("X2");
					break;
				case EvrerixConst.m_cnObjects:
					sResult = ObjectsList();
					break;

				case EvrerixConst.m_cnEvent:
					sResult = m_bEventType.ToString("X2");
					break;
                case EvrerixConst.m_cnEventExt:
                    sResult = m_nEventTypeExt.ToString("X8");
                    break;

				case EvrerixConst.m_cnWState:
					sResult = m_bState.ToString("X2");
					break;
				case EvrerixConst.m_cnNotifyTime:
					sResult = m_nCheckTime.ToString();
					break;

                case EvrerixConst.m_cnSecure:
                    sResult = this.secureConnection.ToString();
                    break;
			}

			return sResult;
		}

		public WatcherKey GetWatcherKey()
		{
			// Identifies this watcher to the activity store by dialog ID, IPv4 address as a number
			// and TCP port; accepted TCP ports are below 65535, so they fit in UInt16.
			return new WatcherKey(m_nDlgID,
				EvrerixUtil.IPV4Str2UInt32(m_sAddressIP),
                (UInt16)m_nPortTCP);
		}

		/// <summary>
		/// Same identity as GetWatcherKey plus the inactivity interval in seconds, in the form
		/// registered with the activity store.
		/// </summary>
		public EvrerixSubscribedWatcher BuildSubscribedWatcher()
		{
            return new EvrerixSubscribedWatcher(
				m_nDlgID,
				EvrerixUtil.IPV4Str2UInt32(m_sAddressIP),
				(UInt16)m_nPortTCP,
				this.InactivityInterval);
		}

		public int GetExpireTime()
		{
			// Remaining lifetime in seconds, rounded by Convert.ToInt32 to the nearest even number
			// on .5, so 90.5 s gives 90; 0 once expired or terminated.
			int nExpireTime = 0;
			long nRemainingTimeInTicks = m_nEndTime - EvrerixUtil.NowTicks();
			if (nRemainingTimeInTicks > 0)
			{
				TimeSpan oRemainingSpan = new TimeSpan(nRemainingTimeInTicks);
				nExpireTime = Convert.ToInt32(oRemainingSpan.TotalSeconds);
			}

			return nExpireTime;
		}

		public ActivityNotificationParam GetActivityNotificationParam()
		{
			// Snapshot of identity, inactivity interval, state and remaining seconds that the
			// activity store uses when sending; the one-time flag starts false and NotifyActivity
			// sets it.
			return new ActivityNotificationParam(m_nDlgID,
				EvrerixUtil.IPV4Str2UInt32(m_sAddressIP),
				(UInt16)m_nPortTCP,
				this.InactivityInterval,
				'0',
				this.WatcherState(), this.GetExpireTime(), false);
		}

		internal bool SubscribedActivityEvent()
		{
			// Only the extended mask is checked, and only SubscribeV2 requests set it, so only
			// SubscribeV2 watchers can hold activity subscriptions.
			return (m_nEventTypeExt & EvrerixConst.m_nActivityEvExt) != 0;
		}

		internal bool SubscribedEntity(Int32 nDeviceID)
		{
			// An empty list means all devices; otherwise the ID is compared as its decimal string,
			// so an entry "007" would not match 7.
			int nEntities = ObjectsCount();
			if (nEntities <= 0)
				return true; // ALL

			return m_aObjects.Contains (nDeviceID.ToString());
		}

		internal bool RefreshActivitySubscription(EvrerixWatcher oWatcher)
		{
			bool bResult = false;
			// True when either the given or this watcher has an activity subscription; oWatcher
			// must not be null.
			if (oWatcher.SubscribedActivityEvent() || this.SubscribedActivityEvent())
			{
				bResult = true;
			}

			return bResult;
		}

		internal bool SameActivitySubscription(EvrerixWatcher oWatcher)
		{
			bool bResult = false;
			// True only when both watchers have activity subscriptions with the same object tag
			// and the same object list text.
			if (oWatcher != null && oWatcher.SubscribedActivityEvent() && this.SubscribedActivityEvent())
			{
				if (m_bObjectTag == oWatcher.m_bObjectTag &&
					WatcherInfo(EvrerixConst.m_cnObjects) == oWatcher.WatcherInfo(EvrerixConst.m_cnObjects))
				{
					bResult = true;
				}
			}

			return bResult;
		}

		internal void UpdateWatcherForActivityRecords()
		{
			// Registers this watcher with the activity store per listed device, or once for all
			// devices with a wildcard; exceptions such as a non-numeric object are only logged.
			EvrerixRadioActivity evrerixRadioActivity = EvrerixRadioActivity.getInstance();
			if (evrerixRadioActivity == null)
			{
				return;
			}
            if (SubscribedActivityEvent())
            {
                try
                {
                    int nEntities = ObjectsCount();
                    int deviceID = 0;

                    if (nEntities > 0)
                    {
                        for (int i = 0; i < nEntities; i++)
                        {
                            deviceID = Convert.ToInt32(m_aObjects[i]);
                            evrerixRadioActivity.AddWatcher(deviceID, this.BuildSubscribedWatcher());
                        }
                    }
                    else
                    {// ALL
                        evrerixRadioActivity.AddWatcher(this.BuildSubscribedWatcher());
                    }
                }
                catch (Exception exception)
                {
                    if (EvrerixLog.IsLoggingFlow())
                    {
                        EvrerixLog.Info(string.Format("UpdateWatcherForActivityRecords DlgID[{0}], WatcherState[{1}], exception: {2}"
                            , this.m_nDlgID.ToString(), this.WatcherState(), exception.ToString()));
                    }
                }
            }
        }
	}
}
