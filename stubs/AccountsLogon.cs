// Stand-in for the Windows domain logon (the sign-in service FentevexAuthenticationEx asks).
// It checks a name and password against the accounts file Accounts.txt in the configuration
// folder: one account a line, "name password" or "DOMAIN\name password"; '#' starts a comment.
using System;
using System.IO;

namespace PNNativeMethods
{
    internal static class AccountsLogon
    {
        public static readonly string m_csAccountsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + @"\Pritatro\Presence Notifier\Accounts.txt";

        // 0 logged on, 1 no accounts file (no logon server), 2 unknown user or bad password
        public static int Logon(string sDomain, string sName, string sPassword)
        {
            string[] aLines;
            try
            {
                aLines = File.ReadAllLines(m_csAccountsFile);
            }
            catch (Exception)
            {
                return 1;
            }
            foreach (string sLine in aLines)
            {
                string sEntry = sLine.Trim();
                int nSep = sEntry.IndexOf(' ');
                if (sEntry.StartsWith("#") || nSep <= 0)
                    continue;
                string sUser = sEntry.Substring(0, nSep);
                int nDomain = sUser.IndexOf('\\');
                if (nDomain >= 0 && !string.Equals(sUser.Substring(0, nDomain), sDomain, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(sUser.Substring(nDomain + 1), sName, StringComparison.OrdinalIgnoreCase)
                    && sEntry.Substring(nSep + 1).Trim() == sPassword)
                    return 0;
            }
            return 2;
        }
    }
}
