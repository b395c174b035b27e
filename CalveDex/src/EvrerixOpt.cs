/*
 * Holds the service's fixed configuration values: host addresses, text encoding selectors, log
 * size and level thresholds, refresh modes, 64-bit debug masks, the parameter file name and
 * folder, and the ordered list of parameter names. ParamExist checks a name against that list, and
 * ParamNote gets a parameter's note text from EvrerixSettings. The class has only static members
 * and cannot be instantiated.
 */
using System;

namespace CalveDex
{
	internal sealed class EvrerixOpt
	{
		// PreConfigured Constants
		public const string m_csLocalHost = "127.0.0.1";
		public const string m_csAnyHost = "0.0.0.0";
		
		// UTF Config Constants

		public const int m_cnMinUTF = 0;
		/// <summary>
		/// The Min and Max constants mark the ends of the selector range; here they equal UTF8 and
		/// UTF16BE, so a fourth encoding would also need Max raised.
		/// </summary>
		public const int m_cnUTF8 = 0;
		public const int m_cnUTF16 = 1;
		public const int m_cnUTF16BE = 2;
		public const int m_cnMaxUTF = 2;

		// Log Max Size
		public const int m_cnMaxLogSize = 1024;
		/// <summary>
		/// These are default values for log size and the number of kept rollover files, matching
		/// the MaxLogSize and MaxSizeRollBackups parameter names.
		/// </summary>
		public const int m_cnMaxSizeRollBackups = 25;
		// Log Constants
		public const int m_nMinLogLevel = 0;
		/// <summary>
		/// Levels are compared with &gt;= in EvrerixLog.IsLogging, so each setting enables itself
		/// and every lower one. The four categories at 2 switch on together, and 4 enables both
		/// data dumps.
		/// </summary>
		public const int m_nTraceService = 1;
		/// <summary>
		/// Flow, SU, user and watcher all share level 2, so they can only be enabled together.
		/// </summary>
		public const int m_nTraceFlow = 2;
		public const int m_nTraceSU = 2;
		public const int m_nTraceUser = 2;
		public const int m_nTraceWatcher = 2;
		public const int m_nTraceIP = 3;
		public const int m_nTraceDataSU = 4;
		public const int m_nTraceDataWatcher = 4;
		public const int m_nMaxLogLevel = 5;

		// Refresh Mode Constants
		public const int m_nMinRefreshMode = 0;
		/// <summary>
		/// Refresh modes follow the same pattern: Min equals Never (0) and Max equals Month (6).
		/// </summary>
		public const int m_nRefreshNever = 0;
		public const int m_nRefreshOnStart = 1;
		public const int m_nRefreshDate = 2;
		public const int m_nRefreshMonthDay = 3;
		public const int m_nRefreshDay = 4;
		public const int m_nRefreshYearMonth = 5;
		public const int m_nRefreshMonth = 6;
		public const int m_nMaxRefreshMode = 6;

		// Debug Level Constants

		public const UInt64 m_nDebugLocks = 0x0000000000000001;
		public const UInt64 m_nDebugAll = 0xFFFFFFFFFFFFFFFF;
		public const UInt64 m_nDebugNone = 0x0000000000000000;

		// Params File Name
		public const string m_csParamsFileName = "PNConfig.xml";

		// Params Configuration Path
		public static readonly string m_csConfigFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
															+ @"\Pritatro\Presence Notifier\";

		// Parameter Constants
		
		// Order must match rows in xml file (to reference by name)

		public static readonly string[] m_caParamsRows = new String[]{"Version",
																	  "ServiceName",
																	  "ServiceMode",
																	  "PortSU",
																	  "PortWatcher",
																	  "PassiveMode",
																	  "AuthenticationServerIP",
																	  "AuthenticationServerPort",
																	  "AuthenticationWithFullInfo",
																	  "DebugMode",
																	  "LogLevel",
																	  "MaxLogSize",
																	  "MaxSizeRollBackups",
																	  "DeviceRefreshTime",
																	  "DeregistrationTO",
																	  "PersistenceTO",
																	  "WatcherTO",
																	  "NotifyGroup",
																	  "NotifyRate",
																	  "NativeMode",
																	  "ShutdownDelay",
																	  "ThreadPool",
																	  "ExecTO",
																	  "ExitTO",
																	  "TestMode",
																	  "MaxSusbscriptionConnections",
																	  "WatcherSubscriptionTimeout",
																	  "AcceptedCipherList",
																	  "WatcherNotificationTimeout",
																	  "CertificateFileName",
																	  "CaCertificateFileName",
																	  "DhParamsFileName",
																	  "WatcherPauseNotifyTime"};

		// Prevent Instantiation
		private EvrerixOpt()
		{
		}

		// Methods

		public static bool ParamExist(string paramName)
		{
			// Array.IndexOf uses default string equality, which is exact and case-sensitive, so
			// "loglevel" is not found while "LogLevel" is.
			return (Array.IndexOf(m_caParamsRows, paramName) != -1);
		}
		
		public static string ParamNote(string paramName)
		{
			string note = string.Empty;

			// When the lookup fails, any value written to note is thrown away and an empty string
			// is returned.
			if (EvrerixSettings.GetNoteConfigValue(paramName, out note) == false)
			{
				return string.Empty;
			}

			return note;
		}
	}
}
