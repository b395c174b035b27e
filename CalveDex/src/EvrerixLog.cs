/*
 * Static logging front end that filters messages against the configured log level and sends them
 * to one logger provider, which is created when the class is first used. Each category method
 * compares EvrerixSettings.LogLevel() with a threshold from EvrerixOpt, builds its message text
 * and passes it to TraceMessage. TraceMessage drops null or empty text and then hands the rest to
 * the provider. The data methods print raw bytes as rows of eight hex pairs at Debug level. The
 * trace methods write host, memory, parameter and status details; call InitLog first so the
 * reported execution duration has a start point. ConfigureLogger, LogFilePath and ShutDown pass
 * straight through to the same provider.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Configuration.Install;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Globalization;

namespace CalveDex
{
	/// <summary>
	/// The class has only static members, and the private constructor stops it from being
	/// instantiated.
	/// </summary>
	internal sealed class EvrerixLog 
	{
		// Local Constants
		private const string m_csPortSep = ":";
		/// <summary>
		/// Three spaces are put in front of every hex row so that dumped bytes stand out under the
		/// message that came before them.
		/// </summary>
		private const string m_csTabSep = "   ";

		// Local Fields
		private static long m_nStartTime = 0;

		private EvrerixLog()
		{
			// Private contructor to prevent new instances
		}
 
		// Log Methods

		public static bool IsLogging(int nLevel) 
		{
			bool    bLog = false;

			// Higher settings include every lower level. For example, a configured level of 3
			// enables service, flow, SU, user, watcher and IP events, but not the data dumps at 4
			// or debug info at 5.
			if (EvrerixSettings.LogLevel() >= nLevel)
			{
				bLog = true;
			}

			return bLog;
		}

		public static bool IsLoggingService() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceService);}
		public static bool IsLoggingFlow() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceFlow);}
		public static bool IsLoggingSU() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceSU);}
		public static bool IsLoggingUser() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceUser);}
		public static bool IsLoggingWatcher() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceWatcher);}
		public static bool IsLoggingIP() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceIP);}
		public static bool IsLoggingDataSU() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceDataSU);}
		public static bool IsLoggingDataWatcher() {return EvrerixLog.IsLogging(EvrerixOpt.m_nTraceDataWatcher);}
		/// <summary>
		/// Debug info uses the highest level, 5, so only the most verbose setting turns it on.
		/// </summary>
		public static bool IsLoggingDebug() {return EvrerixLog.IsLogging(EvrerixOpt.m_nMaxLogLevel);}

		public static void LogMessage(string sMsg)
		{
			// Get Log Message

			if (sMsg != null && sMsg.Length > 0)
			{
				// Only this path adds the display-name prefix. The SU, user, watcher, IP and debug
				// methods call TraceMessage directly and write no prefix. Every message sent
				// through here is logged at Info level, whatever its category.
				string sMessage = EvrerixSettings.DisplayName() + " - " + sMsg;

				TraceMessage (sMessage, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
			}
		}

		public static void LogEvent(string sMsg, int nLevel)
		{
			// Log Message

			if (EvrerixLog.IsLogging(nLevel) == true)
			{
				// LogEvent lets callers pass any threshold, while the named LogEvent* methods fix
				// the threshold for their category.
				EvrerixLog.LogMessage(sMsg);
			}
		}

		/// <summary>
		/// Level 0 passes whenever the configured level is zero or above.
		/// </summary>
		public static void LogEventMain(string sMsg)
		{
			// Always log main

			EvrerixLog.LogEvent(sMsg, EvrerixOpt.m_nMinLogLevel);
		}

		public static void LogEventService(string sMsg)
		{
			// Conditional log to File
			
			if (EvrerixLog.IsLoggingService() == true)
			{
				EvrerixLog.LogMessage(sMsg);
			}
		}

		public static void LogEventFlow(string sMsg)
		{
			// Conditional log to File
			
			if (EvrerixLog.IsLoggingFlow() == true)
			{
				EvrerixLog.LogMessage(sMsg);
			}
		}

		public static void LogEventSU(string sInfo, string sID, string sIP) 
		{
			// Conditional log service event

			if (EvrerixLog.IsLoggingSU() == true)
			{
				string sMessage = "SU Event";

				if((sID != null && sID.Length > 0) || (sIP != null && sIP.Length > 0))
				{
					sMessage += " [";
					
					if(sID != null && sID.Length > 0)
					{
						sMessage += sID;

						if(sIP != null && sIP.Length > 0)
						{
							sMessage += " - ";
						}
					}

					if (sIP!=null && sIP.Length > 0)
					{
						sMessage += sIP;
					}

					sMessage += "]";
				}

				// Only null info is skipped, so empty info still adds a trailing " - ".
				if (sInfo != null)
				{
					sMessage = sMessage + " - " + sInfo;
				}

				EvrerixLog.TraceMessage(sMessage, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
			}
		}

		public static void LogEventUser(string sInfo, string sUserName) 
		{
			// Conditional log service event

		  	if (EvrerixLog.IsLoggingUser() == true)
			{
				// Example with user "bob" and info "logged in": the result is "User Event [bob] -
				// logged in". An empty name leaves out the brackets.
				string sMessage = "User Event";

				if (sUserName != null
					&& sUserName.Length > 0)
				{
					sMessage = sMessage + " [" + sUserName + "]";
				}

				if (sInfo != null)
				{
					sMessage = sMessage + " - " + sInfo;
				}

				EvrerixLog.TraceMessage(sMessage, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
			}
		}
			

		public static void LogEventWatcher(string sInfo, 
										   byte bStatus,
										   string sID,
										   string sObject)
		{
			// Write log
		   
			if (EvrerixLog.IsLoggingWatcher() == true)
			{
				string sMessage = "Watcher Event";
			
				if(sID!=null && sID.Length > 0)
				{
					sMessage = sMessage + " [" + sID + "]";
				}

				// A status byte that matches none of the four constants adds no suffix, and the
				// rest of the message is still logged.
				switch (bStatus)
				{
					case EvrerixConst.m_cbRejected:
					{
						sMessage = sMessage + " /Rejected";

						break;
					}

					case EvrerixConst.m_cbAccepted:
					{
						sMessage = sMessage + " /Accepted";

						break;
					}

					case EvrerixConst.m_cbTerminated:
					{
						sMessage = sMessage + " /Terminated";

						break;
					}

					case EvrerixConst.m_cbRefreshed:
					{
						sMessage = sMessage + " /Refresh Accepted";

						break;
					}
				}

				if (sInfo!=null)
				{
					sMessage = sMessage + " - " + sInfo;
				}

				// The object text always comes last, after the info text, marked with " >> ".
				if (sObject!=null && sObject.Length > 0)
				{
					sMessage = sMessage + " >> " + sObject;
				}

				EvrerixLog.TraceMessage(sMessage, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
			}	
		}

		public static void LogEventIP(string sInfo, string sIP, int nPort)
		{
			// Conditional log info

			if (EvrerixLog.IsLoggingIP() == true
				&& sInfo != null)
			{
				string sMessage = sInfo;

				if(nPort>0
					|| sIP!=null
					&& sIP.Length>0)
				{
					sMessage += " [";

					if(sIP!=null)
					{
						sMessage += sIP;
					}

					if(nPort>0)
					{
						sMessage = sMessage + EvrerixLog.m_csPortSep + nPort.ToString();
					}

					sMessage += "]";
				}

				EvrerixLog.TraceMessage(sMessage, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
			}
		}
		
		public static void LogDataSU(Byte[] aMsgData,
									int nMsgLength)
		{
			// Conditional log log message data received from SU

			if (EvrerixLog.IsLoggingDataSU() == true
				&& aMsgData != null 
				&& nMsgLength > 0)
			{
				StringBuilder sLog = new StringBuilder(EvrerixLog.m_csTabSep);
				StringCollection aLogList = new StringCollection();
				// In SU data the message type is the byte at offset 2, so it is named only when
				// the message has at least 3 bytes.
				int nMessageTypePosition = 2;

				for (int i = 0; i < nMsgLength; i++)
				{
					// A new row starts every eight bytes. For example, 20 bytes give rows of 8, 8
					// and 4. The last row is added after the loop, together with any decoded name.
					if (i>0 && i % 8 == 0)
					{
						aLogList.Add(sLog.ToString());
						sLog = new StringBuilder(EvrerixLog.m_csTabSep);
					}

					// X2 writes each byte as two upper-case hex digits, followed by a space.
					sLog.Append(aMsgData[i].ToString("X2") + " ");
				}

				if (nMsgLength > nMessageTypePosition)
				{
					sLog.Append(" >> ");	
					// The message name is appended to the last hex row, not to a row of its own.
					sLog.Append (EvrerixARS.GetMessageName(aMsgData[nMessageTypePosition]));
				}

				aLogList.Add(sLog.ToString());

				// The collection overload writes each row as its own Debug entry.
				EvrerixLog.TraceMessage(aLogList, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);	
				
				aLogList = null;
				sLog = null;
			}
		}
	
		public static void LogDataWatcher(byte[] aMsgData,
									 int nMsgLength,
									 bool bDecode)
		{
			// Conditional log log message data received from watcher

			if (EvrerixLog.IsLoggingDataWatcher() == true
				&& aMsgData != null 
				&& nMsgLength > 0)
			{
				StringBuilder sLog = new StringBuilder(EvrerixLog.m_csTabSep);
				StringCollection aLogList = new StringCollection();

				for (int i = 0; i < nMsgLength; i++)
				{
					if (i>0 && i % 8 == 0)
					{
						aLogList.Add(sLog.ToString());
						sLog = new StringBuilder(EvrerixLog.m_csTabSep);
					}

					sLog.Append(aMsgData[i].ToString("X2") + " ");
				}

				// Unlike SU data, the watcher type is read from the first byte. Only the last row
				// receives the " >> name" suffix.
				if (bDecode == true)
				{
					sLog.Append(" >> ");

					switch (aMsgData[0])
					{
						case EvrerixConst.m_cbSubscribe:
						{
							sLog.Append ("Unreliable Subscribe");

							break;
						}

						case EvrerixConst.m_cbNotify:
						{
							sLog.Append ("Unconfirmed Notify");

							break;
						}

						case EvrerixConst.m_cbSubscribeEx:
						{
							sLog.Append ("Reliable Subscribe");

							break;
						}

						case EvrerixConst.m_cbNotifyEx:
						{
							sLog.Append ("Confirmed Notify");

							break;
						}

						case EvrerixConst.m_cbKeepAlive:
						{
							sLog.Append ("Keep-Alive");

							break;
						}

						case EvrerixConst.m_cbKeepAliveAck:
						{
							sLog.Append ("Keep-Alive Ack");

							break;
						}

						case EvrerixConst.m_cbSubscribeV2:
						{
							sLog.Append ("SV2 Subscribe");

							break;
						}

						case EvrerixConst.m_cbMobilityUpdate:
						{
							sLog.Append ("Mobility Update");

							break;
						}

						case EvrerixConst.m_cbMobilityDelete:
						{
							sLog.Append ("Mobility Delete");

							break;
						}

						// Any first byte not listed above is labelled "Unknown", and the hex dump
						// is still written.
						default:
						{
							sLog.Append ("Unknown");

							break;
						}
					}
				}

				aLogList.Add(sLog.ToString());

				EvrerixLog.TraceMessage(aLogList, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);	

				aLogList = null;
				sLog = null;
			}
		}

		public static void LogDebugInfo(string sMsg)
		{
			// Conditional log info

			if (EvrerixLog.IsLoggingDebug() == true)
			{
				// Debug info is logged without the display-name prefix.
				EvrerixLog.TraceMessage(sMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);	
			}
		}

		// Trace methods

		public static void TraceEnvironment()
		{
			// Trace operating environment

			TimeSpan span = new TimeSpan(EvrerixUtil.NowTicks() - EvrerixLog.m_nStartTime);

			// Trace host name

			EvrerixLog.TraceMessage("Machine Name = " + Environment.MachineName, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// Trace host IP

			try
			{
				// Every address found is written on its own line.
				IPAddress [] aAddress = Dns.GetHostAddresses(string.Empty);
				
				foreach(IPAddress iAddress in aAddress)
				{
					EvrerixLog.TraceMessage("IP Address: " + iAddress.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
				}
			}
			catch(SocketException socketEx)
			{
				// Resolution failures are logged as warnings, and the rest of the environment
				// trace still runs.
				EvrerixLog.TraceMessage("Unable to resolve IP Address.  Socket exception: " + socketEx.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Warn);
			}
			catch(Exception Ex)
			{
				EvrerixLog.TraceMessage("GetHostAddresses exception: " + Ex.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Warn);
			}

			// Trace OS

			EvrerixLog.TraceMessage("Operating System: " + EvrerixUtil.NativeOS(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("OS Version = " + Environment.OSVersion.Version.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// Trace .NET version

			EvrerixLog.TraceMessage(".NET Version = " + Environment.Version.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// Trace Memory

			EvrerixLog.TraceMemory();

			// Trace Current Time

			EvrerixLog.TraceMessage("Local Time: " + EvrerixUtil.LocalTimeNow("G"), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// Trace User Environment

			EvrerixLog.TraceMessage("Domain Name = " + Environment.UserDomainName, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("User Name = " + Environment.UserName, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// Trace Application Environment

			EvrerixLog.TraceMessage("Start Directory = " + Environment.CurrentDirectory, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// These path, file and version values come from EvrerixUtil and EvrerixVersion, not
			// from the Environment class.
			EvrerixLog.TraceMessage("Executable Path = " + EvrerixUtil.ServiceFilePath(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("Executable File = " + EvrerixUtil.ServiceFileName(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("Executable Version = " + EvrerixVersion.ServiceVersionEx(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// The span is computed at entry from the InitLog start ticks, so it does not include
			// the time spent writing this trace.
			EvrerixLog.TraceMessage("Execution Duration = " + span.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
		}

		/// <summary>
		/// Each figure is a separate MemoryStatus query, selected by an EvrerixUtil constant. The
		/// unit in each label is part of the text only.
		/// </summary>
		public static void TraceMemory()
		{
			// Trace OS memory statistics

			EvrerixLog.TraceMessage("Memory Load (%): " + EvrerixUtil.MemoryStatus(EvrerixUtil.m_cnMemLoad).ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("Total Physical Memory (MB): " + EvrerixUtil.MemoryStatus(EvrerixUtil.m_cnMemTotPhys).ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("Available Physical Memory (MB): " + EvrerixUtil.MemoryStatus(EvrerixUtil.m_cnMemAvailPhys).ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("Total Virtual Memory (MB): " + EvrerixUtil.MemoryStatus(EvrerixUtil.m_cnMemTotVirt).ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			EvrerixLog.TraceMessage("Available Virtual Memory (MB): " + EvrerixUtil.MemoryStatus(EvrerixUtil.m_cnMemAvailVirt).ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
		}

		public static void TraceServiceStatus()
		{
			// Trace service operating status

			EvrerixLog.TraceMessage (EvrerixSettings.DisplayName() + " status = " + EvrerixService.ServiceStatusInfo(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
		}

		public static void TraceExecutionInfo(bool bFiles, bool bStatus) 
		{
			// Trace general service execution info

			EvrerixLog.TraceEnvironment();

			// A lone tab works as a section separator: it is not empty, so TraceMessage lets it
			// through.
			EvrerixLog.TraceMessage("\t", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

			// Parameters are always traced; the file list and the service status are added only
			// when requested.
			EvrerixParams.TraceParams();

			if(bFiles == true)
			{
				EvrerixLog.TraceMessage("\t", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

				EvrerixParams.ListFileNames();
			}

			if (bStatus == true)
			{
				EvrerixLog.TraceMessage("\t", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	

				EvrerixLog.TraceServiceStatus();
			}
		}

		public static void TraceSU(string sID,
								   string sIP,
								   string sName,
								   string sTime)
		{
			// Trace SU info

			string sMessage = "SU = [";

			// The output has the form "SU = [id, ip, name, time | formatted time]". A missing
			// field leaves an empty slot between the commas, so the field positions never move.
			long nTime = 0;

			if (sID != null)
			{
				sMessage = sMessage + sID;
			}

			sMessage = sMessage + ", ";

			if (sIP != null
				&& sIP.Length > 0)
			{
				sMessage = sMessage + sIP;
			}

			sMessage = sMessage + ", ";

			if(sName != null)
			{
				sMessage = sMessage + sName;
			}

			sMessage = sMessage + ", ";

			if(sTime != null)
			{
				sMessage = sMessage + sTime;

				// sTime is read as a count of DateTime ticks. Text that is not numeric makes
				// Convert.ToInt64 throw before anything is logged.
				nTime = Convert.ToInt64(sTime.ToString());
			}

			sMessage = sMessage + " | ";

			// A negative tick count is turned positive because the DateTime constructor rejects
			// negative ticks. A null sTime stays at zero ticks.
			if (nTime < 0)
			{
				nTime = -nTime;
			}

			DateTime dtExpires = new DateTime(nTime);
			
			// The invariant "u" pattern writes yyyy-MM-dd HH:mm:ssZ and adds the Z without
			// converting the time zone.
			sMessage = sMessage + dtExpires.ToString("u", DateTimeFormatInfo.InvariantInfo);
			
			sMessage = sMessage + "]";
			
			EvrerixLog.TraceMessage(sMessage, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
		}

		public static void TraceUser(string sName,
									 string sIP,
									 string sTime)
		{
			// Trace user info
			
			string sMessage = string.Empty ;
			// Here the ticks are not negated, so a negative value goes straight to the DateTime
			// constructor, which throws.
			long nTime = 0;

			if(sTime != null)
			{
				nTime = Convert.ToInt64(sTime.ToString());
			}

			DateTime dtExpires = new DateTime(nTime);

			if(sName != null)
			{
				sMessage = sMessage + sName;
			}

			if (sIP != null
				&& sIP.Length > 0)
			{
				sMessage = sMessage + " [" + sIP + "]";
			}

			// The " - " separator and the time are always written, even when the name and IP are
			// both missing.
			sMessage = sMessage + " - ";
			
			sMessage = sMessage + dtExpires.ToString("u", DateTimeFormatInfo.InvariantInfo);
			
			EvrerixLog.TraceMessage(sMessage, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);	
		}

		/// <summary>
		/// This is the shared sink for most methods here. It does no level check of its own;
		/// filtering by level is done by the callers through IsLogging.
		/// </summary>
		public static void TraceMessage(string sMsg,
									   PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel level)
		{
			if (string.IsNullOrEmpty (sMsg) == false)
			{
				mLoggerObj.LogMsg(sMsg, level);
			}
		}

        /// <summary>
        /// Debug through Fatal skip the IsLogging check and go straight to the provider at their
        /// fixed level.
        /// </summary>
        public static void Debug(string sMsg)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                mLoggerObj.LogMsg(sMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);
            }
        }

        public static void Info(string sMsg)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                mLoggerObj.LogMsg(sMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
            }
        }

        public static void Warn(string sMsg)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                mLoggerObj.LogMsg(sMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Warn);
            }
        }

        public static void Error(string sMsg)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                mLoggerObj.LogMsg(sMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Error);
            }
        }

        public static void Fatal(string sMsg)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                mLoggerObj.LogMsg(sMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Fatal);
            }
        }

        public static void Warn(string sMsg, Exception e)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                // If sMsg is empty, nothing is logged, even when an exception is supplied. The
                // exception text follows "Exception details:" with no space, or "NULL" is written
                // when no exception is given.
                string sFullMsg = sMsg + "\nException details:";

                if (e != null)
                    sFullMsg = sFullMsg + e.ToString();
                else
                    sFullMsg = sFullMsg + "NULL";

                mLoggerObj.LogMsg(sFullMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Warn);
            }
        }

        public static void Error(string sMsg, Exception e)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                string sFullMsg = sMsg + "\nException details:";

                if (e != null)
                    sFullMsg = sFullMsg + e.ToString();
                else
                    sFullMsg = sFullMsg + "NULL";

                mLoggerObj.LogMsg(sFullMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Error);
            }
        }

        public static void Fatal(string sMsg, Exception e)
        {
            if (string.IsNullOrEmpty(sMsg) == false)
            {
                string sFullMsg = sMsg + "\nException details:";

                if (e != null)
                    sFullMsg = sFullMsg + e.ToString();
                else
                    sFullMsg = sFullMsg + "NULL";

                mLoggerObj.LogMsg(sFullMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Fatal);
            }
        }

		/// <summary>
		/// Each string in the collection becomes its own entry, and empty items are dropped by the
		/// string overload.
		/// </summary>
		public static void TraceMessage(StringCollection aMsg, 
										PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel level)
		{
			// Conditional trace to log file
		
			if (aMsg != null && aMsg.Count > 0)
			{
				for(int i = 0; i < aMsg.Count; i++)
				{
					TraceMessage(aMsg[i], level);
				}
			}
		}

		/// <summary>
		/// This goes to the provider's separate LogWinEventMsg path instead of LogMsg.
		/// </summary>
		public static void TraceMessageWinEvent(string sMsg, 
										   PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel level)
		{
			if (string.IsNullOrEmpty(sMsg) == false)
			{
				mLoggerObj.LogWinEventMsg(sMsg, level);
			}
		}

		public static void InitLog()
		{
			// Until this runs, the start time is 0, and TraceEnvironment measures its duration
			// from that value.
			m_nStartTime = EvrerixUtil.NowTicks();
		}

		public static string LogFilePath()
		{
			// The path is whatever the provider reports; this class does not choose it.
			return mLoggerObj.GetLoggerFilePath();
		}

		public static void ConfigureLogger(int maxSizeRollBackups,
										  long maxFileSize)
		{
			// The backup count and file size are passed to the provider unchanged.
			mLoggerObj.ConfigureLogger (maxSizeRollBackups,
										maxFileSize);
		}

		public static void ShutDown()
		{
			// All logging goes through this one provider object, so calling ShutDown affects every
			// method in the class.
			mLoggerObj.ShutDown();
		}

		/// <summary>
		/// Created when the class is first initialized. An exception from the factory surfaces as a
		/// TypeInitializationException on first use of any EvrerixLog member.
		/// </summary>
		private static readonly PNConfiguration.LoggerProvider.ILoggerProvider mLoggerObj = PNConfiguration.LoggerProvider.LoggerProviderFactory.Create
			(PNConfiguration.LoggerProvider.LoggerProviderFactory.ELoggingAppl.PNService, 
			"PNService");
	}
}
