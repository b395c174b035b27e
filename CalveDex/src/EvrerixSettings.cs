/*
 * Holds the service's runtime settings as static fields with built-in defaults, exposes them
 * through typed getters, and reloads them from the parameters file. Load deserializes the file
 * into FentevexConfig, then walks the parameter-name list in EvrerixOpt, reading each value as
 * text through GetStringConfigValue and applying it through SetParamValue. After each apply it
 * reads the value back with ParamValue and logs whenever the stored text differs from the file
 * text, so the two switches must accept the same names and agree on text forms. The m_bsRequest
 * flag is raised only for the length of a Load call and makes SetParamValue refuse a subset of
 * parameters.
 */
using System;
using System.ServiceProcess;
using System.IO;
using Cryptography.FileStreamProvider;
using PNConfiguration;
using PNConfiguration.UserTypes;
using PNConfiguration.LoggerProvider;

namespace CalveDex
{
	/// <summary>
	/// All state is static and shared by every caller; getters return whatever the last Load left
	/// in place, or the field defaults if Load never ran or stopped before reaching a parameter.
	/// </summary>
	internal sealed class EvrerixSettings
	{
        /// <summary>
        /// Compatibility levels for m_nCompatibleVersion; the default is COMPATIBILITY_2_0, and
        /// Load overwrites it with whatever integer the file holds, without checking it against
        /// these three values.
        /// </summary>
        public const int COMPATIBILITY_2_0 = 2;
        public const int COMPATIBILITY_1_2 = 1;
        public const int COMPATIBILITY_1_1 = 0;

        /// <summary>
        /// Blocks instances; every member is used through the type.
        /// </summary>
        private EvrerixSettings() {}

		/// <summary>
		/// Casts the stored integer straight to the enum; SetParamValue accepts any integer, so a
		/// value with no matching enum member passes through as that number.
		/// </summary>
		public static EvrerixConst.ETransMode TransmissionMode()
		{
			return ((EvrerixConst.ETransMode)m_transmissionMode);
		}

        public static string CertificateFileName()
        {
            return certificateFileName;
        }

        public static string CaCertificateFileName()
        {
            return caCertificateFileName;
        }

        public static string DhParamsFileName()
        {
            return dhParamsFileName;
        }

        public static int MaxSusbscriptionConnections()
        {
            return maxSusbscriptionConnections;
        }

        /// <summary>
        /// The watcher subscription, notification and pause values are taken from the file with
        /// Int32.Parse and carry no range check in this class.
        /// </summary>
        public static int WatcherSubscriptionTimeout()
        {
            return watcherSubscriptionTimeout;
        }

        public static int WatcherNotificationTimeout()
        {
            return watcherNotificationTimeout;
        }


        public static int WatcherPauseNotifyTime()
        {
            return watcherPauseNotifyTime;
        }

        public static string AcceptedCipherList()
        {
            return acceptedCipherList;
        }
        /// <summary>
        /// Updated only by a Load run without the request flag; a request-mode Load refuses
        /// PortSecureWatcher and keeps the current port.
        /// </summary>
        public static int SecureWatcherPort()
        {
            return secureWatcherPort;
        }

        /// <summary>
        /// Returns the integer compatibility level widened to double, so COMPATIBILITY_2_0 reads as
        /// 2.0.
        /// </summary>
        public static double CompatibleVersion()
		{
			return m_nCompatibleVersion;
		}

		public static string ServiceName()
		{
			return m_sServiceName;
		}

		/// <summary>
		/// SetParamValue accepts DisplayName and Description from the file without storing them, so
		/// these return the field defaults, and Load logs an Info line whenever the file text
		/// differs.
		/// </summary>
		public static string DisplayName()
		{
			return m_sDisplayName;
		}

		public static string Description()
		{
			return m_sDescription;
		}

		/// <summary>
		/// Changed only through SetParamValue, which calls EvrerixUtil.UpdateServiceMode right
		/// after storing the new flag.
		/// </summary>
		public static bool ServiceMode()
		{
			return m_bServiceMode;
		}

		public static bool PassivePNMode()
		{
			return (m_bPassivePNMode);
		}


		public static int AuthenticationServerPort()
		{
			return (m_nAuthenticationServerPort);
		}

		/// <summary>
		/// Falls back to EvrerixOpt.m_csLocalHost when the file value fails EvrerixUtil.IsValidIP,
		/// so a bad address does not end the load.
		/// </summary>
		public static string AuthenticationServerIP()
		{
			return m_sAuthenticationServerIP;
		}

		public static bool AuthenticationWithFullInfo()
		{
			return (m_bAuthenticationWithFullInfo);
		}

		/// <summary>
		/// SetParamValue stores EvrerixOpt.m_csLocalHost here whatever text the file holds for
		/// AddressPN.
		/// </summary>
		public static string AddressPN()
		{
			return m_sAddressPN;
		}

        public static string AddressProxy()
		{
			return m_sAddressProxy;
		}

		public static bool ModeRNI()
		{
			return m_bModeRNI;
		}

		public static bool ProxyEncoding()
		{
			return m_bProxyEncoding;
		}

		public static int PortSU()
		{
			return m_nPortSU;
		}

		/// <summary>
		/// SetParamValue sets 4005 whatever the file holds for RemotePortSU, so any other file
		/// value shows up in Load's Info log.
		/// </summary>
		public static int RemotePortSU()
		{
			return m_nRemotePortSU;
		}

		public static int PortWatcher()
		{
			return m_nPortWatcher;
		}

		public static bool WatcherMode()
		{
			return (m_bWatcherMode);
		}

		public static bool ReuseMode()
		{
			return (m_bReuseMode);
		}

		public static bool NotifyMode()
		{
			return (false);
		}

		public static int EncodingMode()
		{
			return (m_nEncodingMode);
		}

		public static bool AuthMode()
		{
			return (m_bAuthMode);
		}

		public static string AuthDomain()
		{
			return m_sAuthDomain;
		}

		public static string AuthPrefix()
		{
			return m_sAuthPrefix;
		}

		public static int UpdateRate()
		{
			return (m_nUpdateRate);
		}

		public static int RefreshRate()
		{
			return (m_nRefreshRate);
		}

		/// <summary>
		/// Reads m_nDeviceActivityRate, which no ParamValue or SetParamValue case names, so it
		/// keeps its default of 60.
		/// </summary>
		public static int ActivityCheckingRate()
		{
			return (m_nDeviceActivityRate);
		}

		public static int MaxNoSU()
		{
			return (m_nMaxNoSU);
		}

		public static int MaxNoUsers()
		{
			return (m_nMaxNoUsers);
		}

		public static int MaxNoWatchers()
		{
			return (m_nMaxNoWatchers);
		}

		public static bool DebugMode()
		{
			return (m_bDebugMode);
		}

		public static bool TestMode()
		{
            return (m_bTestMode);
		}

        public static int LogLevel()
        {
            // Debug mode forces m_nMaxLogLevel whatever level was loaded. ParamValue("LogLevel") still
            // reports the stored level, which keeps it comparable with the file text in Load.
            if (DebugMode())
                return EvrerixOpt.m_nMaxLogLevel;
            else
                return m_nLogLevel;
        }

        /// <summary>
        /// True when any bit of EvrerixOpt.m_nDebugLocks is also set in m_nDebugMask.
        /// </summary>
        public static bool isDebugLock()
        {
            if ((m_nDebugMask & EvrerixOpt.m_nDebugLocks) == 0)
                return (false);
            return (true);
        }

        /// <summary>
        /// Widens the int field to long; the field itself is filled by Convert.ToInt32, so its
        /// value stays within int range.
        /// </summary>
        public static long LogFileSize()
        {
            return (m_nLogFileSize);
        }

        public static int MaxSizeRollBackups()
        {
            return (m_nSizeRollBackups);
        }

		/// <summary>
		/// false selects the DeviceRefreshTime value and true the UserSessionTime value;
		/// SetParamValue has already rounded both to their step sizes.
		/// </summary>
		public static int RegTimeout(bool bUserMode)
		{
			if(!bUserMode)
				return(m_nRegTimeout);
			return(m_nUserTimeout);
		}

		public static int DeregTimeout()
		{
			return(m_nDeregTimeout);
		}

		public static int PersistTime()
		{
			return (m_nPersistTime);
		}

		public static bool QueryMode()
		{
			return (m_bQueryMode);
		}

		public static int QueryTimeout()
		{
			return (m_nQueryTimeout);
		}

		public static int QueryGroup()
		{
			return (m_nQueryGroup);
		}

		public static int QueryRate()
		{
			return (m_nQueryRate);
		}

		public static int WatcherTimeout()
		{
			return (m_nWatchTimeout);
		}

		public static int NotifyGroup()
		{
			return (m_nNotifyGroup);
		}

		public static int NotifyRate()
		{
			return (m_nNotifyRate);
		}

		public static int ShutdownDelay()
		{
			return (m_nShutdownDelay);
		}

		public static bool IsThreadPoolMode()
		{
			return (m_bThreadPool);
		}

		public static int ExecTimeout()
		{
			return (m_nExecTimeout);
		}

		public static int ExitTimeout()
		{
			return (m_nExitTimeout);
		}

        /// <summary>
        /// Returns the current value in the text form Load compares with the file: booleans as "1"
        /// or "0" through Convert.ToInt32, integers through ToString, strings as stored. Version is
        /// computed by EvrerixVersion rather than read from a field. An unknown name logs a warning
        /// and yields string.Empty.
        /// </summary>
        public static string ParamValue(string paramName)
		{
			switch(paramName)
			{
                case ("Version"):
                    return (EvrerixVersion.ServiceVersion(false));
                case ("CompatibleVersion"):
                    return (m_nCompatibleVersion.ToString());
                case ("ServiceName"):
                    return (m_sServiceName);
                case ("DisplayName"):
                    return (m_sDisplayName);
                case ("Description"):
					return (m_sDescription);
				case ("ServiceMode"):
					// For example, a file value of "2" makes m_bServiceMode true, which reads back
					// here as "1", so Load logs the difference at Info level.
					return (Convert.ToInt32(m_bServiceMode).ToString());
				case ("AddressPN"):
					return (m_sAddressPN);
				case ("AddressProxy"):
					return (m_sAddressProxy);
				case ("ModeRNI"):
					return (Convert.ToInt32(m_bModeRNI).ToString());
				case ("ProxyEncoding"):
					return (Convert.ToInt32(m_bProxyEncoding).ToString());
				case ("PortSU"):
					return (m_nPortSU.ToString());
				case ("RemotePortSU"):
					return (m_nRemotePortSU.ToString());
				case ("TransmissionMode"):
					return (m_transmissionMode.ToString());
				case ("PortWatcher"):
					return (m_nPortWatcher.ToString());
				case ("PassiveMode"):
					return (Convert.ToInt32(m_bPassivePNMode).ToString());
				case ("AuthenticationServerIP"):
					return (m_sAuthenticationServerIP);
				case ("AuthenticationServerPort"):
					return (m_nAuthenticationServerPort.ToString());
				case ("AuthenticationWithFullInfo"):
					return (Convert.ToInt32(m_bAuthenticationWithFullInfo).ToString());
				case ("AuthMode"):
					return (Convert.ToInt32(m_bAuthMode).ToString());
				case ("AuthDomain"):
					return (m_sAuthDomain);
				case ("AuthPrefix"):
					return (m_sAuthPrefix);
				case ("UpdateRate"):
					return (m_nUpdateRate.ToString());
				case ("RefreshRate"):
					return (m_nRefreshRate.ToString());
				case ("MaxNoSU"):
					return (m_nMaxNoSU.ToString());
				case ("MaxNoUsers"):
					return (m_nMaxNoUsers.ToString());
				case ("MaxNoWatchers"):
					return (m_nMaxNoWatchers.ToString());
				case ("DebugMode"):
					return (Convert.ToInt32(m_bDebugMode).ToString());
                case ("LogLevel"):
                    return (m_nLogLevel.ToString());
                case ("MaxLogSize"):
                    return (m_nLogFileSize.ToString());
                case ("MaxSizeRollBackups"):
                    return (m_nSizeRollBackups.ToString());
				case ("DeviceRefreshTime"):
					return (m_nRegTimeout.ToString());
				case ("UserSessionTime"):
					return (m_nUserTimeout.ToString());
				case ("DeregistrationTO"):
					return (m_nDeregTimeout.ToString());
				case ("PersistenceTO"):
					return (m_nPersistTime.ToString());
				case ("QueryMode"):
					return (Convert.ToInt32(m_bQueryMode).ToString());
				case ("QueryTO"):
					return (m_nQueryTimeout.ToString());
				case ("QueryGroup"):
					return (m_nQueryGroup.ToString());
				case ("QueryRate"):
					return (m_nQueryRate.ToString());
				case ("WatcherTO"):
					return (m_nWatchTimeout.ToString());
				case ("NotifyGroup"):
					return (m_nNotifyGroup.ToString());
				case ("NotifyRate"):
					return (m_nNotifyRate.ToString());
				case ("WatcherEncoding"):
					return (m_nEncodingMode.ToString());
                case ("WatcherMode"):
                    return ((Convert.ToInt32(m_bWatcherMode)).ToString());
				case ("ReuseMode"):
					return((Convert.ToInt32(m_bReuseMode)).ToString());
				case ("NativeMode"):
					return((Convert.ToInt32(m_bNativeMode)).ToString());
				case ("ShutdownDelay"):
					return (m_nShutdownDelay.ToString());
				case ("ThreadPool"):
					return((Convert.ToInt32(m_bThreadPool)).ToString());
				case ("ExecTO"):
					return (m_nExecTimeout.ToString());
				case ("ExitTO"):
					return (m_nExitTimeout.ToString());
                case ("TestMode"):
                    return (Convert.ToInt32(m_bTestMode).ToString());
                case ("MaxSusbscriptionConnections"):
                    return maxSusbscriptionConnections.ToString();
                case ("WatcherSubscriptionTimeout"):
                    return watcherSubscriptionTimeout.ToString();
                case ("AcceptedCipherList"):
                    return acceptedCipherList;
                case ("PortSecureWatcher"):
                    return secureWatcherPort.ToString();
                case ("WatcherNotificationTimeout"):
                    return watcherNotificationTimeout.ToString();
                case ("WatcherPauseNotifyTime"):
                    return watcherPauseNotifyTime.ToString();
                case ("CertificateFileName"):
                    return certificateFileName;
                case ("CaCertificateFileName"):
                    return caCertificateFileName;
                case ("DhParamsFileName"):
                    return dhParamsFileName;
                default:
					EvrerixLog.TraceMessage("EvrerixSettings.ParamValue: Parameter " + paramName + 
						" not supported.", ILoggerProvider.ELogLevel.Warn);
					return(string.Empty);
			}
		}

		/// <summary>
		/// Parses sValue into the field for paramName and returns true when stored, false when the
		/// name is refused or unknown. Convert.ToInt32 returns 0 for null but throws
		/// FormatException or OverflowException on bad text; Int32.Parse throws on those and on
		/// null. Such an exception leaves earlier parameters already applied and reaches Load's
		/// catch. Boolean settings treat any nonzero integer as true.
		/// </summary>
		private static bool SetParamValue(string paramName, string sValue)
		{
			switch(paramName)
			{
                case ("CompatibleVersion"):
                    // Parsed as a whole integer, so text such as "2.0" throws and ends the Load
                    // pass.
                    m_nCompatibleVersion = Int32.Parse(sValue);
                    return (true);
                case ("ServiceName"):
                    m_sServiceName = sValue;
                    return true;
                case ("DisplayName"):
					return true;
				case ("Description"):
					return true;
                case ("ServiceMode"):
                    m_bServiceMode = (Convert.ToInt32(sValue) != 0);
					EvrerixUtil.UpdateServiceMode();
					return true;
				case ("AddressPN"):
					m_sAddressPN = EvrerixOpt.m_csLocalHost;
					return true;
				case ("AddressProxy"):
					// Guarded case: while a request-mode Load is running the field is left
					// untouched, and false lets Load log the refusal when the file text differs
					// from the current value.
					if(!m_bsRequest)
					{
                        // An address that EvrerixUtil.IsValidIP rejects falls back to loopback rather
                        // than failing the load.
                        if (!EvrerixUtil.IsValidIP(sValue))
                            m_sAddressProxy = EvrerixOpt.m_csLocalHost;
                        else
                            m_sAddressProxy = sValue;
                        return true;
					}
					return false;
				case ("ModeRNI"):
					if(!m_bsRequest)
					{
                        m_bModeRNI = (Convert.ToInt32(sValue) != 0);
                        return true;
					}
					return false;
				case ("ProxyEncoding"):
                    m_bProxyEncoding = (Convert.ToInt32(sValue) != 0);
                    return (true);
				case ("PortSU"):
					if(!m_bsRequest)
					{
						m_nPortSU = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("RemotePortSU"):
					// The port is fixed at 4005 here; sValue is not read.
					m_nRemotePortSU = 4005;
					return (true);
				case ("TransmissionMode"):
					if(!m_bsRequest)
					{
						m_transmissionMode = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("PortWatcher"):
					if(!m_bsRequest)
					{
						m_nPortWatcher = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("PassiveMode"):
                    m_bPassivePNMode = (Convert.ToInt32(sValue) != 0);
					return (true);
				case ("AuthenticationServerIP"):
					if(!m_bsRequest)
					{
                        if (!EvrerixUtil.IsValidIP(sValue))
                            m_sAuthenticationServerIP = EvrerixOpt.m_csLocalHost;
                        else
                            m_sAuthenticationServerIP = sValue;
                        return true;
					}
					return false;
				case ("AuthenticationServerPort"):
					if(!m_bsRequest)
					{
						m_nAuthenticationServerPort = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("AuthenticationWithFullInfo"):
                    m_bAuthenticationWithFullInfo = (Convert.ToInt32(sValue) != 0);
                    return (true);
				case ("AuthMode"):
                    m_bAuthMode = (Convert.ToInt32(sValue) != 0);
					return (true);
				case ("AuthDomain"):
					m_sAuthDomain = sValue;
					return (true);
				case ("AuthPrefix"):
					m_sAuthPrefix = sValue;
					return (true);
				case ("UpdateRate"):
					if(!m_bsRequest)
					{
						m_nUpdateRate = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("RefreshRate"):
					if(!m_bsRequest)
					{
						m_nRefreshRate = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("MaxNoSU"):
					if(!m_bsRequest)
					{
						m_nMaxNoSU = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("MaxNoUsers"):
					if(!m_bsRequest)
					{
						m_nMaxNoUsers = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("MaxNoWatchers"):
					if(!m_bsRequest)
					{
						m_nMaxNoWatchers = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("DebugMode"):
					m_bDebugMode = (Convert.ToInt32(sValue) != 0);
					return (true);
                case ("LogLevel"):
                    // Values above m_nMaxLogLevel are capped at it; lower values are kept as
                    // given.
                    m_nLogLevel = Math.Min(EvrerixOpt.m_nMaxLogLevel,Convert.ToInt32(sValue));
                    return (true);
                case ("MaxLogSize"):
                    m_nLogFileSize = Convert.ToInt32(sValue);
                    return (true);
                case ("MaxSizeRollBackups"):
                    m_nSizeRollBackups = Convert.ToInt32(sValue);
                    return (true);
				case ("DeviceRefreshTime"):
					m_nRegTimeout = Convert.ToInt32(sValue);
					// Zero and negative values skip the rounding and are kept as given.
					if(m_nRegTimeout > 0)
					{
						// Rounds up to the next multiple of 30. For example, 100 becomes (100/30 +
						// 1)*30 = 120; 90 stays 90. More than 128 steps are capped at 3840.
						if((m_nRegTimeout % 30) > 0)
							m_nRegTimeout = ((m_nRegTimeout/30) + 1)*30;
						if((m_nRegTimeout / 30) > 128)
							m_nRegTimeout = 3840;
					}
					return (true);
				case ("UserSessionTime"):
					m_nUserTimeout = Convert.ToInt32(sValue);
					// With the default of 0, or any value not above 0, the session time is kept
					// unrounded.
					if(m_nUserTimeout > 0)
					{
						// Rounds up to the next multiple of 1800. For example, 2000 becomes
						// (2000/1800 + 1)*1800 = 3600. More than 128 steps are capped at 230400.
						if((m_nUserTimeout % 1800) > 0)
							m_nUserTimeout = ((m_nUserTimeout/1800) + 1)*1800;
						if((m_nUserTimeout / 1800) > 128)
							m_nUserTimeout = 230400;
					}
					return (true);
				case ("DeregistrationTO"):
					m_nDeregTimeout = Convert.ToInt32(sValue);
					return (true);
				case ("PersistenceTO"):
					if(!m_bsRequest)
					{
						m_nPersistTime = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("QueryMode"):
					if(!m_bsRequest)
					{
                        m_bQueryMode = (Convert.ToInt32(sValue) != 0);
                        return (true);
					}
					return false;
				case ("QueryTO"):
					if(!m_bsRequest)
					{
						m_nQueryTimeout = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("QueryGroup"):
					m_nQueryGroup = Convert.ToInt32(sValue);
					return (true);
				case ("QueryRate"):
					m_nQueryRate = Convert.ToInt32(sValue);
					return (true);
				case ("WatcherTO"):
					m_nWatchTimeout = Convert.ToInt32(sValue);
					return (true);
				case ("NotifyGroup"):
					m_nNotifyGroup = Convert.ToInt32(sValue);
					return (true);
				case ("NotifyRate"):
					m_nNotifyRate = Convert.ToInt32(sValue);
                    return (true);
                case ("WatcherEncoding"):
                    // Caps the encoding at EvrerixOpt.m_cnMaxUTF; lower values, negatives
                    // included, are kept as given.
                    m_nEncodingMode = Math.Min(EvrerixOpt.m_cnMaxUTF,Convert.ToInt32(sValue));
					return (true);
                case ("WatcherMode"):
                    m_bWatcherMode = (Convert.ToInt32(sValue) != 0);
                    return (true);
                case ("ReuseMode"):
                    if (!m_bsRequest)
                    {
                        m_bReuseMode = (Convert.ToInt32(sValue) != 0);
                        return (true);
                    }
                    return false;
                case ("NativeMode"):
					m_bNativeMode = (Convert.ToInt32(sValue) != 0);
					return (true);
				case ("ShutdownDelay"):
					m_nShutdownDelay = Convert.ToInt32(sValue);
					return (true);
				case ("ThreadPool"):
					m_bThreadPool = (Convert.ToInt32(sValue) != 0);
					return (true);
				case ("ExecTO"):
					if(!m_bsRequest)
					{
						m_nExecTimeout = Convert.ToInt32(sValue);
						return (true);
					}
					return false;
				case ("ExitTO"):
					m_nExitTimeout = Convert.ToInt32(sValue);
					return (true);
                case ("TestMode"):
                    m_bTestMode = (Convert.ToInt32(sValue) != 0);
                    return (true);
                case ("MaxSusbscriptionConnections"):
                    maxSusbscriptionConnections = Int32.Parse(sValue);
                    return true;
                case ("WatcherSubscriptionTimeout"):
                    watcherSubscriptionTimeout = Int32.Parse(sValue);
                    return true;
                case ("AcceptedCipherList"):
                    acceptedCipherList = sValue;
                    return true;
                case ("PortSecureWatcher"):
                    if (!m_bsRequest)
                    {
                        secureWatcherPort = Int32.Parse(sValue);
                        return true;
                    }
                    return false;
                case ("WatcherNotificationTimeout"):
                    watcherNotificationTimeout = Int32.Parse(sValue);
                    return true;
                case ("WatcherPauseNotifyTime"):
                    watcherPauseNotifyTime = Int32.Parse(sValue);
                    return true;
                case ("CertificateFileName"):
                    certificateFileName = sValue;
                    return true;
                case ("CaCertificateFileName"):
                    caCertificateFileName = sValue;
                    return true;
                case ("DhParamsFileName"):
                    dhParamsFileName = sValue;
                    return true;
                // Read-only. ParamValue reports EvrerixVersion.ServiceVersion(false), so a different
                // version text in the file leads Load to log a failed modification.
                case ("Version"):
                    return false;
                default:
					// Unknown names log a warning and fall through to the final false; Load then
					// calls ParamValue for the same name, which warns again and returns an empty
					// string.
					EvrerixLog.TraceMessage("EvrerixSettings.SetParamValue: Parameter " + paramName + 
						" not supported.", ILoggerProvider.ELogLevel.Warn);
					break;
			}
			return(false);
		}

        /// <summary>
        /// Joins the configured directory and file name from EvrerixOpt; Load rebuilds this path on
        /// every call.
        /// </summary>
        public static string ParamsFilePath()
        {
            return Path.Combine(EvrerixOpt.m_csConfigFilesDir, EvrerixOpt.m_csParamsFileName);
        }

        /// <summary>
        /// Returns false with an empty string until Load has set FentevexConfig; after that the
        /// result and text come from the configuration's property-note lookup.
        /// </summary>
        public static bool GetNoteConfigValue(string paramName, out string strValue)
        {
            strValue = string.Empty;
            if (FentevexConfig == null)
                return false;
            return FentevexConfig.ServiceConfiguration.GetPropNoteByName(paramName, out strValue);
        }

        /// <summary>
        /// Reads a parameter as text whatever its declared type: a SelectStringList holds a
        /// selected index, read as int and formatted, so index 2 gives "2"; every other type is
        /// read directly as string. Returns false when no configuration is loaded or the type or
        /// value lookup fails.
        /// </summary>
        private static bool GetStringConfigValue(string paramName, out string strValue)
        {
            bool bRes = false;
            strValue = String.Empty;
            Type pType = null;
            if (FentevexConfig == null)
                return false;
            bRes = FentevexConfig.ServiceConfiguration.GetValueTypeByName(paramName, out pType);
            if (bRes)
            {
                if (pType == typeof(SelectStringList))
                {
                    int item = 0;
                    bRes = FentevexConfig.ServiceConfiguration.GetValueByName<int>(paramName, out item);
                    strValue = item.ToString();
                }
                else
                {
                    bRes = FentevexConfig.ServiceConfiguration.GetValueByName<string>(paramName, out strValue);
                }
            }
            return bRes;
        }

        /// <summary>
        /// Reads PNConfig.xml and applies each known parameter in order. When bRequest is true,
        /// settings that SetParamValue guards with m_bsRequest are refused and the refusal is
        /// logged. Returns false on a missing property, a failed read, or any exception, and adds
        /// the exception message to sErrorMsg. Values applied before the failure stay in effect.
        /// </summary>
        public static bool Load(ref string sErrorMsg, bool bRequest)
		{
			// Raised before any parsing so every SetParamValue call in this pass sees it; it is
			// cleared at the end whether the pass succeeds, fails or throws, because the catch
			// absorbs the exception.
			m_bsRequest = bRequest;
            string sParamsFilePath = ParamsFilePath();
			bool bRes = true;

			// If Deserialize throws, FentevexConfig keeps its earlier value and no parameter is
			// touched.
			try
			{
                //read PNConfig.xml
                FentevexConfig = PNConfig.Deserialize(new FileStreamFactory(sParamsFilePath));

                // initialize parameters according to fresh values of PNConfig.xml
                string tempStr;
                // Walks names in list order, so a failure partway leaves earlier parameters
                // applied and later ones at their previous values.
                foreach (string item in EvrerixOpt.m_caParamsRows)
                {
                    // Skips the first list entry, and any later entry with equal text, since the
                    // comparison is by string value.
                    if (item == EvrerixOpt.m_caParamsRows[0])
                    {
                        continue;
                    }

                    tempStr = String.Empty;
                    // check if config object contains property
                    bRes = FentevexConfig.ServiceConfiguration.ContainsProperty(item);
                    if (!bRes)
                    {
                        EvrerixLog.TraceMessage("Configuration repository doesn't contain " + item + " property.", ILoggerProvider.ELogLevel.Warn);
                        // Stops the whole pass; bRes stays false, so the logger is not
                        // reconfigured and Load returns false.
                        break;
                    }
                    bRes = GetStringConfigValue(item, out tempStr);
                    if (!bRes)
                        break;

                    // set parameter value according to new value read from config file
                    bool bSetResult = SetParamValue(item, tempStr);
                    // Read back after the set so the log compares the stored form, not the file
                    // text; for example a LogLevel above m_nMaxLogLevel is stored capped and
                    // reported at Info level.
                    String paramValue = ParamValue(item);
                    //if set fail with different sValue, parameter cannot be updated and is internally updated.
                    if (!bSetResult && paramValue != tempStr)
                    {
                        EvrerixLog.TraceMessage("Parameter modification request failed ["
                            + item + "=" + tempStr + "]. Possible reason may be that parameter cannot be updated if service is Running or Installed.",
                            ILoggerProvider.ELogLevel.Error);
                    }
                    else if (paramValue != tempStr)
                    {
                        EvrerixLog.TraceMessage("Internal parameter modification ["
                            + item + "=" + tempStr +
                            "] is updated to [" + item + "=" + paramValue + "].",
                            ILoggerProvider.ELogLevel.Info);
                    }
                }

                // Applies log size and backup count only when every parameter was read, so a pass
                // that broke off keeps the previous logger setup.
                if (bRes)
                {
                    EvrerixLog.ConfigureLogger(MaxSizeRollBackups(), LogFileSize());
                }
			}
			catch (Exception ex)
			{
				bRes = false;
				// Appends rather than replaces, so text the caller already put in sErrorMsg is
				// kept; file, deserialization and parse errors all land here.
				sErrorMsg += ex.Message;
			}

			m_bsRequest = false;
			return (bRes);
		}

        /// <summary>
        /// Null until Load first deserializes the file; while it is null, GetNoteConfigValue and
        /// GetStringConfigValue return false.
        /// </summary>
        public static PNConfig FentevexConfig = null;
		static bool m_bsRequest = false; // set if request parameters

		/* Service settings. */
        static int m_nCompatibleVersion = COMPATIBILITY_2_0;

        static string m_sServiceName = "PrireNor";
		static string m_sDisplayName = "DDMS";
		static string m_sDescription = "Presence Notifier server for Pritatro network";
		static bool m_bServiceMode = true;
		static bool m_bPassivePNMode = false;
        static string m_sAuthenticationServerIP = EvrerixOpt.m_csLocalHost;
		static int m_nAuthenticationServerPort = 5055;
		static bool m_bAuthenticationWithFullInfo = true;
		
		static string m_sAddressPN = EvrerixOpt.m_csLocalHost;
        static string m_sAddressProxy = EvrerixOpt.m_csLocalHost;
		static bool m_bModeRNI = false;
		static bool m_bProxyEncoding = false;

		/// <summary>
		/// Local and remote ports share 4005 by default, and SetParamValue only ever assigns 4005
		/// to the remote one.
		/// </summary>
		static int m_nPortSU = 4005;
		static int m_nRemotePortSU = 4005;
        static int m_nPortWatcher = 3000;

		static int m_nUpdateRate = 60;
		/// <summary>
		/// Written as 5*60, giving 300.
		/// </summary>
		static int m_nRefreshRate = 5*60;
		static int m_nDeviceActivityRate = 60;

        static int m_nMaxNoSU = 64000;
        static int m_nMaxNoUsers = 192000;
        static int m_nMaxNoWatchers = 10000;

        static int m_transmissionMode = 2;
		static bool m_bWatcherMode = true;
		static bool m_bReuseMode = true;
        static int m_nEncodingMode = 1;
		static int m_nShutdownDelay = 3;

		static bool m_bAuthMode = false;
		static string m_sAuthDomain = (".");
		static string m_sAuthPrefix = string.Empty;

		/* Debug Mode */
        static bool m_bDebugMode = false;
        static bool m_bTestMode = false;
        /// <summary>
        /// DebugMode raises the level LogLevel() reports without changing this field, so ParamValue
        /// still shows the loaded value.
        /// </summary>
        static int m_nLogLevel = 0;
        /// <summary>
        /// Defaults from EvrerixOpt; Load hands these to EvrerixLog.ConfigureLogger only after a
        /// complete pass.
        /// </summary>
        static int m_nLogFileSize = EvrerixOpt.m_cnMaxLogSize;
        static int m_nSizeRollBackups = EvrerixOpt.m_cnMaxSizeRollBackups;

        static ulong m_nDebugMask = EvrerixOpt.m_nDebugNone;

		static int m_nWatchTimeout = 4*60*60;
		/// <summary>
		/// Defaults to 4*60*60 = 14400; the same number read from the file as DeviceRefreshTime
		/// would be stored as 3840, since 14400/30 = 480 steps exceeds 128.
		/// </summary>
		static int m_nRegTimeout = 4*60*60; //only OMATimers
		static int m_nUserTimeout = 0; //only OMATimers
		static int m_nDeregTimeout = 120;
		static int m_nPersistTime = 12000; 
		
		static bool m_bQueryMode = false;
		static int m_nQueryTimeout = 30;
		static int m_nQueryGroup = 0;
		static int m_nQueryRate = 5;

		static int m_nNotifyGroup = 0;
		static int m_nNotifyRate = 5;

		static bool m_bNativeMode = false;

		/* Thread settings. */
		static bool m_bThreadPool = true;
		static int m_nExecTimeout = 5;
		static int m_nExitTimeout = 5;

        /// <summary>
        /// Parsed with Int32.Parse, so an empty or null value in the file throws and ends the Load
        /// pass.
        /// </summary>
        static int maxSusbscriptionConnections = 5;
        
        static int watcherSubscriptionTimeout = 60;
        static int watcherNotificationTimeout = 60;
        static int watcherPauseNotifyTime = 10;
        
        /// <summary>
        /// Kept as the stored text; SetParamValue replaces it with the file value without checking
        /// its syntax.
        /// </summary>
        static string acceptedCipherList = "AES:3DES:!DSS:SHA:!aNULL:!eNULL:!DES:!MD5:!IDEA:!RC2:!RC4:@STRENGTH";
        
        static int secureWatcherPort = 50000;

        /// <summary>
        /// Stored as given from the file; no directory is combined with these names in this class.
        /// </summary>
        static string certificateFileName = "server.pfx";
        static string caCertificateFileName = "cacert.pem";
        static string dhParamsFileName = "dhparam.pem";
    };
}
