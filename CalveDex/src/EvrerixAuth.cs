/*
 * Authenticates a user name and password through a native call, maps its numeric result to the
 * EvrerixConst outcome codes, and can log each outcome. When retry is enabled, an instance holds
 * names and passwords in two parallel collections: AddName stores or replaces credentials,
 * RemoveName drops them, and AuthName re-checks a stored name with per-attempt logging suppressed.
 * A static timestamp, shared by all instances, drives test mode. In test mode a logged call forces
 * the "no servers" result, and later unlogged calls keep that result until UpdateRate is reached.
 */
using System;
using System.Collections.Specialized;
using Threading = System.Threading;
using PNNativeMethods;

namespace CalveDex
{
    /// <summary>
    /// </summary>
    internal sealed class EvrerixAuth
    {
        /// <summary>
        /// </summary>
        private StringCollection m_aName;

        /// <summary>
        /// </summary>
        private StringCollection m_aPwd;

        /// <summary>
        /// </summary>
        private static long m_nTestTime;

        /// <summary>
        /// </summary>
        public EvrerixAuth()
        {
            // The collections exist only when retry is enabled. While they are null, AddName and
            // RemoveName return false and AuthName keeps its failure result.
            if (EvrerixConst.AuthRetry())
            {
                m_aName = new StringCollection();
                m_aPwd = new StringCollection();
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="sPwd"></param>
        /// <param name="bLog"></param>
        /// <returns></returns>
        public static int AuthCode(string sName, string sPwd, bool bLog)
        {
            // Starts as "no authentication" and stays so when auth mode is off. With it on, an
            // empty or null name, a null password, native code 2 and any unknown code all end as
            // failure.
            int nRes = EvrerixConst.m_cnAuthNone;
            if (EvrerixSettings.AuthMode())
            {
                nRes = EvrerixConst.m_cnAuthFail;
                if (sName != null && sPwd != null && sName.Length > 0)
                {
                    int nAuthRes = 0;
                    // Test mode, with retry enabled, stands in for an unreachable server. A logged
                    // call forces code 1 and records the time, and unlogged calls keep forcing it
                    // while the elapsed interval is below UpdateRate.
                    if (EvrerixConst.AuthRetry() && EvrerixSettings.TestMode())
                    {
                        if (bLog)
                        {
                            nAuthRes = 1;
                            m_nTestTime = EvrerixUtil.NowTicks();
                        }
                        else
                        {
                            // The tick difference is divided by 10,000,000, which turns
                            // 100-nanosecond ticks into whole seconds; for example, 25,000,000
                            // ticks give 2.
                            long nElapsedTime = (EvrerixUtil.NowTicks() - m_nTestTime) / (10000 * 1000);
                            if ((int)(nElapsedTime) < EvrerixSettings.UpdateRate())
                            {
                                nAuthRes = 1;
                            }
                        }
                    }
                    // The native call is reached only when test mode did not force code 1. The
                    // configured prefix is prepended to the password, so prefix "x" and password
                    // "pw" send "xpw".
                    if (nAuthRes == 0)
                    {
                        nAuthRes = NativeMethods.FentevexAuthenticationEx(EvrerixSettings.AuthDomain(), sName, EvrerixSettings.AuthPrefix() + sPwd);
                    }
                    switch (nAuthRes)
                    {
                        case 0:
                            nRes = EvrerixConst.m_cnAuthOk;
                            if (bLog && EvrerixLog.IsLoggingUser())
                            {
                                EvrerixLog.LogEventUser("logon succeeded", sName);
                            }
                            break;
                        case 1:
                            // Code 1 becomes pending only when retry is enabled; otherwise it
                            // stays a plain failure.
                            if (EvrerixConst.AuthRetry())
                            {
                                nRes = EvrerixConst.m_cnAuthPending;
                            }
                            if (bLog && EvrerixLog.IsLoggingUser())
                            {
                                EvrerixLog.LogEventUser("logon failure: no authentication servers available to service logon request", sName);
                            }
                            break;
                        case 2:
                            if (bLog && EvrerixLog.IsLoggingUser())
                            {
                                EvrerixLog.LogEventUser("logon failure: unknown user name or bad password", sName);
                            }
                            break;
                        case 3:
                            nRes = EvrerixConst.m_cnAuthDisabled;
                            if (bLog && EvrerixLog.IsLoggingUser())
                            {
                                EvrerixLog.LogEventUser("logon failure: privileges expired or disabled", sName);
                            }
                            break;
                        case 4:
                            nRes = EvrerixConst.m_cnAuthReject;
                            if (bLog && EvrerixLog.IsLoggingUser())
                            {
                                EvrerixLog.LogEventUser("logon failure: user has not been granted the requested logon type at this computer", sName);
                            }
                            break;
                        default:
                            if (bLog && EvrerixLog.IsLoggingUser())
                            {
                                EvrerixLog.LogEventUser("logon failure: unknown reason " + nAuthRes.ToString(), sName);
                            }
                            break;
                    }
                }
            }
            return nRes;
        }

        /// <summary>
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        public int AuthName(string sName)
        {
            int nRes = EvrerixConst.m_cnAuthFail;
            if (!EvrerixSettings.AuthMode())
            {
                nRes = EvrerixConst.m_cnAuthNone;
            }
            else if (EvrerixConst.AuthRetry() && sName != null && sName.Length > 0)
            {
                // Locking the instance keeps the name lookup and the indexed password read
                // consistent with concurrent AddName and RemoveName calls.
                lock (this)
                {
                    if (m_aName != null)
                    {
                        int nIndex = m_aName.IndexOf(sName);
                        if (nIndex >= 0)
                        {
                            // Logging is off for this re-check, so in test mode the forced pending
                            // result persists until UpdateRate is reached. A name that is not
                            // stored stays a failure.
                            nRes = AuthCode(sName, m_aPwd[nIndex], false);
                        }
                    }
                }
            }
            // Pending outcomes are not logged, so only the settled result of a delayed check is
            // recorded.
            if (EvrerixLog.IsLoggingUser() && nRes != EvrerixConst.m_cnAuthPending)
            {
                if (EvrerixConst.IsAuthenticated(nRes))
                {
                    EvrerixLog.LogEventUser("delayed authentication succeeded", sName);
                }
                else
                {
                    EvrerixLog.LogEventUser("delayed authentication failed", sName);
                }
            }
            return nRes;
        }

        /// <summary>
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="sPwd"></param>
        /// <returns></returns>
        public bool AddName(string sName, string sPwd)
        {
            bool bRes = false;
            if (EvrerixConst.AuthRetry() && sName != null && sPwd != null && sName.Length > 0)
            {
                lock (this)
                {
                    if (m_aName != null)
                    {
                        // Names match exactly and case-sensitively, and the same index addresses
                        // the password collection. Every change in this class adds to or removes
                        // from both collections together, which keeps them aligned.
                        int nIndex = m_aName.IndexOf(sName);
                        if (nIndex >= 0)
                        {
                            // An existing name keeps its slot and only its password changes, so a
                            // name is never stored twice.
                            m_aPwd[nIndex] = sPwd;
                        }
                        else
                        {
                            m_aName.Add(sName);
                            m_aPwd.Add(sPwd);
                        }
                        // Returns true for both a new entry and a replaced password.
                        bRes = true;
                    }
                }
            }
            return bRes;
        }

        /// <summary>
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        public bool RemoveName(string sName)
        {
            bool bRes = false;
            if (EvrerixConst.AuthRetry() && sName != null && sName.Length > 0)
            {
                lock (this)
                {
                    if (m_aName != null)
                    {
                        int nIndex = m_aName.IndexOf(sName);
                        if (nIndex >= 0)
                        {
                            // Removes the entry at the same index from both collections to keep
                            // names and passwords aligned.
                            m_aName.RemoveAt(nIndex);
                            m_aPwd.RemoveAt(nIndex);
                            bRes = true;
                        }
                    }
                }
            }
            return bRes;
        }
    }
}
