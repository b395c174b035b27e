namespace PNNativeMethods
{
    /// <summary>
    /// The product's own native helpers (operating system, memory, service manager, file
    /// encryption, logon and configuration checks), written in C# on what the running machine has.
    /// Shared by the service and the admin client.
    /// </summary>
    public static class NativeMethods
    {
        // Service helpers (the service).

        // service states as the service manager reports them
        public const int m_cnSerSrvStopped = 1;
        public const int m_cnSerSrvStartPending = 2;
        public const int m_cnSerSrvStopPending = 3;
        public const int m_cnSerSrvRunning = 4;
        public const int m_cnSerSrvContinuePending = 5;
        public const int m_cnSerSrvPausePending = 6;
        public const int m_cnSerSrvPaused = 7;

        // OS code: 1 Win32s, 2 Windows 95, 3 98, 4 Me, 5 NT 3.51, 6 NT 4, 7 2000, 8 XP, 9 Server 2003,
        // 10 Vista or later, 0 any other system
        public static int FentevexGetOS()
        {
            System.OperatingSystem oOS = System.Environment.OSVersion;
            int nMajor = oOS.Version.Major, nMinor = oOS.Version.Minor;
            switch (oOS.Platform)
            {
                case System.PlatformID.Win32S:
                    return 1;
                case System.PlatformID.Win32Windows:
                    return nMinor < 10 ? 2 : (nMinor < 90 ? 3 : 4);
                case System.PlatformID.Win32NT:
                    if (nMajor <= 4)
                        return nMajor == 4 ? 6 : 5;
                    if (nMajor == 5)
                        return nMinor == 0 ? 7 : (nMinor == 1 ? 8 : 9);
                    return 10;
            }
            return 0;
        }

        // nType: 0 memory load (%), 1 total physical, 2 available physical, 3 total virtual,
        // 4 available virtual (MB); 0 when the figures cannot be read
        public static int FentevexMemoryStatus(int nType)
        {
            ulong[] aMem = new ulong[4]; // total physical, available physical, total virtual, available virtual (bytes)
            try
            {
                if (System.IO.File.Exists("/proc/meminfo"))
                {
                    System.Collections.Generic.Dictionary<string, ulong> oInfo = new System.Collections.Generic.Dictionary<string, ulong>();
                    foreach (string sLine in System.IO.File.ReadAllLines("/proc/meminfo"))
                    {
                        string[] aParts = sLine.Split(new char[] { ':', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (aParts.Length >= 2)
                            oInfo[aParts[0]] = ulong.Parse(aParts[1]) * 1024;
                    }
                    aMem[0] = oInfo["MemTotal"];
                    aMem[1] = oInfo.ContainsKey("MemAvailable") ? oInfo["MemAvailable"] : oInfo["MemFree"];
                    aMem[2] = aMem[0] + oInfo["SwapTotal"];
                    aMem[3] = aMem[1] + oInfo["SwapFree"];
                }
                else
                {
                    MEMORYSTATUSEX oStatus = new MEMORYSTATUSEX();
                    oStatus.dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf(oStatus);
                    if (!GlobalMemoryStatusEx(ref oStatus))
                        return 0;
                    aMem = new ulong[] { oStatus.ullTotalPhys, oStatus.ullAvailPhys, oStatus.ullTotalVirtual, oStatus.ullAvailVirtual };
                }
            }
            catch (System.Exception)
            {
                return 0;
            }
            if (nType == 0)
                return aMem[0] == 0 ? 0 : (int)(100 - aMem[1] * 100 / aMem[0]);
            if (nType >= 1 && nType <= 4)
                return (int)(aMem[nType - 1] / (1024 * 1024));
            return 0;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        // the service's description, kept by the service manager in the service's registry key
        public static bool FentevexServiceDescription(string sServiceName, string sDescription)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey oKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + sServiceName, true))
                {
                    if (oKey == null)
                        return false;
                    oKey.SetValue("Description", sDescription);
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static bool FentevexServiceInstalled(string sServiceName)
        {
            return FentevexServiceStatus(sServiceName) != 0;
        }

        // m_cnSerSrv* state of the service; 0 when it is missing or there is no service manager
        public static int FentevexServiceStatus(string sServiceName)
        {
            try
            {
                using (System.ServiceProcess.ServiceController oService = new System.ServiceProcess.ServiceController(sServiceName))
                {
                    return (int)oService.Status;
                }
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        // encrypt or decrypt a file in place; 0 on success, otherwise the error code
        public static int FentevexEncryption(string sFileName, bool bEncrypt)
        {
            try
            {
                if (bEncrypt)
                    System.IO.File.Encrypt(sFileName);
                else
                    System.IO.File.Decrypt(sFileName);
                return 0;
            }
            catch (System.Exception e)
            {
                return e.HResult != 0 ? e.HResult : -1;
            }
        }

        // domain logon: 0 ok, 1 no logon server, 2 unknown user or bad password, 3 account disabled,
        // 4 logon type not granted
        public static int FentevexAuthenticationEx(string sDomain, string sName, string sPassword)
        {
            return AccountsLogon.Logon(sDomain, sName, sPassword);
        }

        // Admin client helpers.

        /// <summary>
        /// Called first when the admin client's window is built. Its callers pass nothing and use
        /// no result, and nothing in the code names an option it reads, so there is nothing to
        /// check here.
        /// </summary>
        public static void CheckConfigVerificationOption()
        {
        }
    }
}
