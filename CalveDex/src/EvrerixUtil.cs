using System;
using System.Globalization;
using System.Net;
using System.ServiceProcess;
using System.Reflection;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security;
using System.Management;
using System.Text;
using System.Security.Cryptography;
using PNNativeMethods;
using PNConfiguration;
using PNConfiguration.LoggerProvider;

namespace CalveDex
{
	internal sealed class EvrerixUtil
	{
		#region Attributes

		// OS type

		private const Int32 m_cnWinUnk		= 0;
		private const Int32	m_cnWin32s		= 1;
		private const Int32	m_cnWin95		= 2;
		private const Int32	m_cnWin98		= 3;
		private const Int32	m_cnWinMe		= 4;
		private const Int32	m_cnWinNT3		= 5;
		private const Int32	m_cnWinNT4		= 6;
		private const Int32	m_cnWin2000		= 7;
		private const Int32	m_cnWinXP		= 8;
		private const Int32 m_cnWin2003		= 9;
		private const Int32 m_cnWinVista	= 10;

		// memory status

		public const Int32			m_cnMemLoad			= 0;
		public const Int32			m_cnMemTotPhys		= 1;
		public const Int32			m_cnMemAvailPhys	= 2;
		public const Int32			m_cnMemTotVirt		= 3;
		public const Int32			m_cnMemAvailVirt	= 4;

		// ACL access type

		private const Int32			m_cnNoAccess			= 0;
		private const Int32			m_cnReadAccess			= 1;
		private const Int32			m_cnModifyAccess		= 2;
		private const Int32			m_cnFullAccess			= 3;

		// accounts

		private const Int32			m_cnLocalSystem			= 0;
		private const Int32			m_cnLocalService		= 1;
		private const Int32			m_cnLocalAdmins			= 2;
		private const Int32			m_cnLocalPowerUsers		= 3;
		private const Int32			m_cnLocalUsers			= 4;
		private const Int32			m_cnLocalGuests			= 5;
		private const Int32			m_cnLocalAll			= 6;

		// registry paths

		private const String m_csRegistryRoot	= @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";
		#endregion


		#region public methods
		private EvrerixUtil()
		{
		}

		// get current operating system version via windows API
		 public static String NativeOS()
		{
			switch (NativeMethods.FentevexGetOS())
			{
			case m_cnWin32s:
				return "Win32s on Windows 3.1";
			case m_cnWin95:
				return "Windows 95";
			case m_cnWin98:
				return "Windows 98";
			case m_cnWinMe:
				return "Windows Me";
			case m_cnWinNT3:
				return "Windows NT 3.51";
			case m_cnWinNT4:
				return "Windows NT 4.0";
			case m_cnWin2000:
				return "Windows 2000";
			case m_cnWinXP:
				return "Windows XP";
			case m_cnWin2003:
				return "Windows Server 2003";
			case m_cnWinVista:
				return "Windows Vista/Longhorn";
			}
			return String.Empty;
		}

		// get if operating system is windows XP or later
		public static Boolean IsWinXP()
		{
			switch (NativeMethods.FentevexGetOS())
			{
				case m_cnWinXP:
					return true;
				case m_cnWin2003:
					return true;
				case m_cnWinVista:
					return true;
				case m_cnWinUnk:
				case m_cnWin32s:
				case m_cnWin95:
				case m_cnWin98:
				case m_cnWinMe:
				case m_cnWinNT3:
				case m_cnWinNT4:
				case m_cnWin2000:
					return false;
			}
			return true;
		}
 
		// get memory status
		public static Int32 MemoryStatus(Int32 nType)
		{
			Int32 nResult = NativeMethods.FentevexMemoryStatus(nType);
			// A zero or negative native result is reported as 0, so callers cannot tell a failure
			// from a real zero reading.
			if (nResult > 0) 
			{
				return nResult;
			}
			return 0;
		}

		// update service description
		public static void UpdateServiceDescription()
		{
			String sServiceName		= EvrerixSettings.ServiceName();
			String sDescription		= EvrerixSettings.Description();
			// When the native call fails, the description is written straight into the service's
			// registry key, but only if the service is installed, so no key is created for a
			// missing service.
			if (NativeMethods.FentevexServiceDescription(sServiceName, sDescription) == false) 
			{
				if (NativeMethods.FentevexServiceInstalled(sServiceName)) 
				{
					ServiceRegistrySetValue("Description", sDescription);
				}
			}
		}

		// update service start mode
		public static Boolean UpdateServiceMode()
		{
			Boolean bResult	= true;
			try 
			{
				String sServiceName	= EvrerixSettings.ServiceName();
				Boolean	bMode		= EvrerixSettings.ServiceMode();
				// retrieve service object
				ManagementPath moPath = new ManagementPath("Win32_Service.Name='" + sServiceName + "'");
				ManagementObject moObject = new ManagementObject(moPath);
				// get his start mode
				Boolean bCurrentMode;
				switch (moObject["StartMode"].ToString()) 
				{
					case "Auto":
						bCurrentMode = true;
						break;
					case "Manual":
						bCurrentMode = false;
						break;
					// An unrecognised start mode such as "Disabled" is set opposite to the wanted
					// mode, which forces a ChangeStartMode call below.
					default:
						bCurrentMode = !bMode;
						break;
				}
				// if differents values then change
				if (bMode != bCurrentMode) 
				{
					// The method is invoked through an observer, so the change runs asynchronously
					// and this method returns true before it completes; a failure of the change
					// itself is not caught here.
					ManagementOperationObserver moObs = new ManagementOperationObserver();
					switch (bMode) 
					{
						// manual
						case false:
							moObject.InvokeMethod(moObs, "ChangeStartMode", new Object[] {"Manual"});
							break;
						// automatic
						case true:
							moObject.InvokeMethod(moObs, "ChangeStartMode", new Object[] {"Automatic"});
							break;
					}
				}
			}
			catch
			{
				EvrerixLog.TraceMessage("Cannot change service mode.",ILoggerProvider.ELogLevel.Info);
				bResult = false;
			}
			return bResult;
		}

		// get service status via windows API
		public static Int32 NativeServiceStatus()
		{
			// Any native status that matches none of the cases stays missing.
			Int32		nStatus	= EvrerixService.m_cnServiceMissing;
			switch (NativeMethods.FentevexServiceStatus(EvrerixSettings.ServiceName())) 
			{
				case NativeMethods.m_cnSerSrvStopped:
					nStatus = EvrerixService.m_cnServiceStopped;
					break;
				case NativeMethods.m_cnSerSrvStartPending:
					nStatus = EvrerixService.m_cnServiceStartPending;
					break;
				case NativeMethods.m_cnSerSrvStopPending:
					nStatus = EvrerixService.m_cnServiceStopPending;
					break;
				case NativeMethods.m_cnSerSrvRunning:
					nStatus = EvrerixService.m_cnServiceRunning;
					break;
				case NativeMethods.m_cnSerSrvContinuePending:
					nStatus = EvrerixService.m_cnServiceContinuePending;
					break;
				case NativeMethods.m_cnSerSrvPausePending:
					nStatus = EvrerixService.m_cnServicePausePending;
					break;
				case NativeMethods.m_cnSerSrvPaused:
					nStatus = EvrerixService.m_cnServicePaused;
					break;
			}
			return nStatus;
		}

		// convert access from enum type to user account
		public static String AccessAccount(Int32 nType)
		{
			// An unmatched type falls back to the anonymous SID rather than failing.
			WellKnownSidType sidAccount = WellKnownSidType.AnonymousSid;
			switch (nType)
			{
				case  m_cnLocalSystem:
					sidAccount = WellKnownSidType.LocalSystemSid;
					break;
				case  m_cnLocalService:
					sidAccount = WellKnownSidType.LocalServiceSid;
					break;
				case  m_cnLocalAdmins:
					sidAccount = WellKnownSidType.BuiltinAdministratorsSid;
					break;
				case  m_cnLocalPowerUsers:
					sidAccount = WellKnownSidType.BuiltinPowerUsersSid;
					break;
				case  m_cnLocalUsers:
					sidAccount = WellKnownSidType.BuiltinUsersSid;
					break;
				case  m_cnLocalGuests:
					sidAccount = WellKnownSidType.BuiltinGuestsSid;
					break;
				case  m_cnLocalAll:
					sidAccount = WellKnownSidType.WorldSid;
					break;
			}
			SecurityIdentifier sid = new SecurityIdentifier(sidAccount, null);
			// Translate throws if the SID has no account name on this machine; that exception is
			// not caught here.
			IdentityReference acct = sid.Translate(typeof(NTAccount));
			return acct.ToString();
		}

		// get the file path of the service
		public static String ServiceFilePath()
		{
			// GetCallingAssembly returns the assembly of the immediate caller, so the path depends
			// on which assembly calls this method.
			return Assembly.GetCallingAssembly().Location;
		}

		// get the file name of the service
		public static String ServiceFileName()
		{
			return Path.GetFileName(EvrerixUtil.ServiceFilePath());
		}

		// get the root directory of the service
		public static String RootDirectory()
		{
			return Path.GetDirectoryName(EvrerixUtil.ServiceFilePath());
		}

		// get file path
		public static String FilePath(String sFileName)
		{
			return Path.Combine(EvrerixConst.CommonAppPNDir, sFileName);
		}

		// get log file path
		public static String LogFilePath(String sFileName)
		{
			return Path.Combine(EvrerixConst.CommonAppPNLogsDir, sFileName);
		}

		// get log file path with stamps
		public static String LogFilePathEx(String sFileName, String sStamp)
		{
			// An empty or null file name yields an empty path instead of the bare log directory.
			String sExFileName = ModifyFileName(sFileName, sStamp);
			String sFilePath = String.Empty;
			if (sExFileName.Length > 0) 
			{
				sFilePath = EvrerixUtil.LogFilePath(sExFileName);
			}
			return sFilePath;
		}

		// modify file name
		public static String ModifyFileName(String sOriginalFileName, String sStamp)
		{
			String sNewFileName = String.Empty;
			if (sOriginalFileName != null && sOriginalFileName.Length > 0) 
			{
				if (sStamp != null && sStamp.Length > 0) 
				{
					String sName		= Path.GetFileNameWithoutExtension(sOriginalFileName);
					String sExtension	= Path.GetExtension(sOriginalFileName);
					// A file name without a directory part gives an empty string here, so no
					// separator is added; for example "a.log" with stamp "_1" becomes "a_1.log".
					sNewFileName = Path.GetDirectoryName(sOriginalFileName);
					if (sNewFileName.Length > 0) 
					{
						sNewFileName += Path.DirectorySeparatorChar;	
					}
					sNewFileName += sName;
					sNewFileName += sStamp;
					sNewFileName += sExtension;
				}
				else 
				{
					sNewFileName = sOriginalFileName;
				}
			}
			return sNewFileName;
		}

		// create a stream to record file
		public static FileStream CreateFileStream(String sFilePath)
		{
			FileStream f = null;
			try 
			{
				if (sFilePath != null && sFilePath.Length > 0) 
				{
					// The stream truncates any existing file and allows no sharing; on failure the
					// exception is logged and null is returned.
					f = new FileStream(sFilePath, FileMode.Create, FileSystemRights.Modify, FileShare.None, 8, FileOptions.None);
				}
			}
			catch (Exception e)
			{
				f = null;
				EvrerixLog.LogDebugInfo(e.ToString());
			}
			return f;
		}

		// remove file
		public static void RemoveFile(String sFilePath)
		{
			// A null path throws here, because only the length is checked.
			if (sFilePath.Length > 0) 
			{
				try 
				{
					if (File.Exists(sFilePath)) 
					{
						File.Delete(sFilePath);
					}
				} 
				catch (Exception e)
				{
					EvrerixLog.LogEventMain("Error on removing file " + sFilePath + ": " + e.ToString());
				}
			}
		}

		// encode string in a byte array
		public static Byte[] EncodeString(String sData, Int32 nEncMode)
		{
			Byte[] aEncData = null;
			// An empty string returns null, not an empty array, and a null string throws.
			if (sData.Length > 0)
			{
				switch (nEncMode)
				{
				case EvrerixOpt.m_cnUTF8:
				// Unknown modes fall through to UTF-8, the same as raw.
				default:
					aEncData = Encoding.UTF8.GetBytes(sData);
					break;
				case EvrerixOpt.m_cnUTF16:
					aEncData = Encoding.Unicode.GetBytes(sData);
					break;
				case EvrerixOpt.m_cnUTF16BE:
					aEncData = Encoding.BigEndianUnicode.GetBytes(sData);
					break;
				}
			}
			return aEncData;
		}

		// decode string from a byte array
		public static String DecodeString(Byte[] aData, Int32 nIndex, Int32 nLength, Int32 nEncMode)
		{
			String sData = String.Empty;
			// The whole range must lie inside the array; otherwise an empty string is returned.
			if (aData != null && nIndex >= 0 && nIndex < aData.Length && nLength > 0 && nIndex + nLength <= aData.Length) 
			{
				Boolean bUnicode = false;
				Encoding encData;
				// encoding
				switch (nEncMode)
				{
				case EvrerixOpt.m_cnUTF8:
					encData = Encoding.UTF8;
					break;
				case EvrerixOpt.m_cnUTF16:
					encData = Encoding.Unicode;
					bUnicode = true;
					break;
				case EvrerixOpt.m_cnUTF16BE:
					encData = Encoding.BigEndianUnicode;
					bUnicode = true;
					break;
				default:
					encData = Encoding.UTF8;
					break;
				}
				// get decoder
				Decoder deData = encData.GetDecoder();
				// retrieve number of char contained in aData[nIndex:nLength] with encoding 
				Int32 nCharCount = deData.GetCharCount(aData, nIndex, nLength);
				Char[] aChar = new Char[nCharCount];
				// get char of the decoded data
				nCharCount = deData.GetChars(aData, nIndex, nLength, aChar, 0);
				if (nCharCount > 0) 
				{
					if (bUnicode) 
					{
						// remove 0x00 char  
						for (Int32 i = 0; i < nCharCount; i++) 
						{
							// In the UTF-16 modes every NUL character is dropped, which strips
							// padding and also any embedded NULs.
							if (aChar[i] != 0x00) 
							{
								sData += aChar[i];
							}
						}
					}
					else 
					{
						// just keep all chars
						sData = new String(aChar);
					}
				}
			}
			return sData;
		}

		// check ip validation
		public static Boolean IsValidIP(String sAddressIP)
		{
			Boolean bValid = false;
			if (sAddressIP != null) 
			{
				try 
				{
					// The loopback and any-address constants are accepted before parsing, so they
					// pass even if Parse would reject them.
					if (sAddressIP == EvrerixOpt.m_csLocalHost) 
					{
						// is loopback
						bValid = true;
					}
					else if (sAddressIP == EvrerixOpt.m_csAnyHost) 
					{
						// is any address
						bValid = true;
					}
					else if (sAddressIP.Length > 0) 
					{
						// parse to be sure ip is correct
						IPAddress.Parse(sAddressIP);
						// it's correct
						bValid = true;
					}
				}
				catch (Exception e)
				{
					EvrerixLog.LogDebugInfo(e.ToString());
					// not correct
					bValid = false;
				}
			}
			return bValid;
		}

		// check ip of local machine
		public static Boolean IsLocalIP(String sAddressIP)
		{
			Boolean bLocalIP = false;
			if (sAddressIP != null) 
			{
				try 
				{
					Boolean bValid;
					if (sAddressIP == EvrerixOpt.m_csLocalHost) 
					{
						// is loopback
						bValid = true;
						bLocalIP = true;
					}
					else if (sAddressIP == EvrerixOpt.m_csAnyHost) 
					{
						// is any address
						bValid = true;
						bLocalIP = true;
					}
					else if (sAddressIP.Length > 0) 
					{
						// parse to be sure ip is correct
						IPAddress.Parse(sAddressIP);
						// it's correct
						bValid = true;
					}
					else 
					{
						// not correct
						bValid = false;
					}
					// Only a parsed address that is neither loopback nor any-address is checked
					// against the host's DNS entries, using exact string equality.
					if (bValid && bLocalIP == false) 
					{
						// verify with the complete host address list
						IPHostEntry sHostEntry = Dns.GetHostEntry(Environment.MachineName);
						bLocalIP = false;
						for (Int32 i = 0; i < sHostEntry.AddressList.Length; i++) 
						{
							if (sAddressIP == sHostEntry.AddressList[i].ToString()) 
							{
								bLocalIP = true;
								break;
							}
						}
					}
				}
				catch (Exception e)
				{
					EvrerixLog.LogDebugInfo(e.ToString());
					// not correct
					bLocalIP = false;
				}
			}
			return bLocalIP;
		}

		// encode ip address data in byte array
		public static Byte[] EncodeIP(Byte[] aInData, Int32 nDataLen, String sAddressIP)
		{
			Byte[]	aOutData = null;
			try 
			{
				if (aInData != null && sAddressIP != null && nDataLen > 0 && nDataLen <= aInData.Length) 
				{
					// verify if ip is correct
					IPAddress ipAddress = IPAddress.Parse(sAddressIP);
					// retrieve data
					Byte[] aEIPData = EvrerixUtil.EncodeString(ipAddress.ToString(), EvrerixSettings.ProxyEncoding() ? EvrerixOpt.m_cnUTF16 : EvrerixOpt.m_cnUTF8);
					if (aEIPData != null && aEIPData.Length > 0) 
					{
						// ip start at second index
						Int32 nIPIndex = aEIPData.Length + 1;
						Int32 nTotalLen = nDataLen + nIPIndex;
						aOutData = new Byte[nTotalLen];
						// get ip length
						aOutData[0]	= Convert.ToByte(aEIPData.Length);
						// get ip data
						for (Int32 i = 0; i < aEIPData.Length; i++) 
						{
							aOutData[i + 1] = aEIPData[i];
						}
						// get all data
						for (Int32 i = 0; i < nDataLen; i++) 
						{
							aOutData[nIPIndex + i] = aInData[i];
						}
					}
				}
			}
			catch (Exception e)
			{
				aOutData = null;
				EvrerixLog.LogEventMain(e.ToString());
			}
			return aOutData;
		}

		// decode ip address from byte array
		public static String DecodeIP(Byte[] aData)
		{
			String sAddressIP = String.Empty;
			try 
			{
				// The first byte gives the IP length, which must match the encoding that EncodeIP
				// used, because both read the ProxyEncoding setting.
				if (aData != null && aData.Length > 0) 
				{
					// read data size of ip
					Int32 nLen = Convert.ToInt32(aData[0]);
					// retrieve ip
					String sIP = DecodeString(aData, 1, nLen, EvrerixSettings.ProxyEncoding() ? EvrerixOpt.m_cnUTF16 : EvrerixOpt.m_cnUTF8);
					// check if ip is correct
					IPAddress ipAddress = IPAddress.Parse(sIP);
					sAddressIP = ipAddress.ToString();
				}
			}
			catch (Exception e)
			{
				sAddressIP = String.Empty;
				EvrerixLog.LogEventMain(e.ToString());
			}
			return sAddressIP;
		}

		// remove ip from byte array
		public static Byte[] RemoveIP(Byte[] aInData)
		{
			Byte[] aOutData = null;
			try 
			{
				if (aInData != null && aInData.Length > 0) 
				{
					// read data size of ip
					Int32 nIPLen = Convert.ToInt32(aInData[0]);
					// at second index, ip data are beginning
					Int32 nIndex = 0;
					if (nIPLen >= 0) 
					{
						// The payload length is the total length minus the length byte and the IP
						// bytes; for example, 20 - 8 - 1 gives 11.
						nIndex = aInData.Length - nIPLen - 1;
						// A buffer that holds only an IP, or is too short for it, returns null.
						if (nIndex > 0) 
						{
							// get buffer size
							aOutData = new Byte[nIndex];
							// get data
							for (Int32 i = 0; i < nIndex; i++) 
							{
								aOutData[i] = aInData[i + 1 + nIPLen];
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				aOutData = null;
				EvrerixLog.LogEventMain(e.ToString());
			}
			return aOutData;
		}

		// get date time now with date time
		public static DateTime DateTimeNow()
		{
			// returns the current universal date and time
			return DateTime.UtcNow;
		}

		// get date time now with ticks
		public static Int64 NowTicks()
		{
			// returns the time ellapsed since 0001-01-01 00:00:00
			return EvrerixUtil.DateTimeNow().Ticks;
		}

		// get local date time now
		public static String LocalTimeNow(String sFormat)
		{
			if (sFormat != null) 
			{
				return DateTime.Now.ToString(sFormat, DateTimeFormatInfo.InvariantInfo);
			}
			return String.Empty;
		}

		// get universal time now
		public static String UniversalTimeNow()
		{
			DateTime dtLocal = DateTime.Now;
			return dtLocal.ToUniversalTime().ToString("G", DateTimeFormatInfo.InvariantInfo);
		}

		// encrypt a file
		public static Boolean FileEncryption(String sFileName, Boolean bEncrypt)
		{
			Int32 nIdMethod = NativeMethods.FentevexEncryption(sFileName, bEncrypt);
			if (nIdMethod == 0) 
			{
				return true;
			}
			EvrerixLog.LogEventMain((bEncrypt ? "Encryption" : "Decryption") + " error :" + nIdMethod.ToString());
			return false;
		}


		#endregion

		#region private methods
		// get registry value with name
		private static String ServiceRegistryGetValue(String sValueName)
		{
			String sKeyPath = m_csRegistryRoot + EvrerixSettings.ServiceName();
			// get value
			Object ovValue = Registry.GetValue(sKeyPath, sValueName, null);
			String sValue = String.Empty;
			if (ovValue != null) 
			{
				sValue = ovValue.ToString();
			}
			return sValue;
		}

		// set a new value in registry
		private static Boolean ServiceRegistrySetValue(String sValueName, String sNewValue)
		{
			String sKeyPath = m_csRegistryRoot + EvrerixSettings.ServiceName();
			Boolean bDone = false;
			// verify if new value is different from current value
			if (ServiceRegistryGetValue(sValueName) == sNewValue) 
			{
				// no operation
				bDone = true;
			}
			else 
			{
				// set value as a string
				Registry.SetValue(sKeyPath, sValueName, sNewValue, RegistryValueKind.String);
				// verify
				if (ServiceRegistryGetValue(sValueName) == sNewValue) 
				{
					bDone = true;
				}
			}
			return bDone;
		}

		// verify that IP is valid
		public static bool validateIPAddr(String sIPAddr)
		{
			bool bValid = false;
			if (sIPAddr != null)
			{
				IPAddress IP;
				if (IPAddress.TryParse(sIPAddr, out IP))
				{
					// Requiring four dot-separated parts keeps only dotted IPv4 text; IPv6 and
					// short forms such as "1.2" are rejected.
					if (sIPAddr.Split('.').Length == 4)
					{
						bValid = true;
					}
				}
			}
			return bValid;
		}
		// convert string ip to UInt32
		public static UInt32	IPV4Str2UInt32(String sIPAddr)
		{
			UInt32 nIPAddress = 0;
			try
			{
				// verify if ip is correct
				IPAddress ipAddress = IPAddress.Parse(sIPAddr);
				// convert ip in bytes and from bytes to UInt32
				nIPAddress = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);
			}
			catch
			{
			}
			return nIPAddress;
		}
		#endregion
	}
}
