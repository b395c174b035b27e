/*
 * Keeps a presence table of subscriber devices and the user names logged on to them. The table
 * lives in an EvrerixEncSU record store, alongside an EvrerixUsers list of logged-off names and an
 * EvrerixAuth list of names under verification. ProcessMsg takes each incoming ARS message,
 * decodes its opcode and registration fields, and routes device registrations through Registration
 * and AddRec to update the store and build a reply; logins, logouts and query acknowledgements
 * also go to the message dispatcher. A periodic Update pass expires registrations, sends or times
 * out presence queries, retries pending authentications and deletes stale records from the store
 * and the SQLite tables. Entry points take lock(this) and the private helpers are called with it
 * held; m_bModified marks unsaved changes until Save succeeds.
 */
using System;
using System.Collections.Specialized;

using ManagedSqlite;

namespace CalveDex
{/// <summary>
    /// Summary description for EvrerixSU class.
    /// </summary>
    /// 
    [CLSCompliant(false)]
    public sealed class EvrerixSU : IFentevexSU, IDisposable
    {
        /// <summary>
        /// Dirty flag set by nearly every write (SetDeviceInfo, Add, Remove, the auth and logoff
        /// helpers) and cleared only when Save writes both stores successfully.
        /// </summary>
        private bool m_bModified;
        /// <summary>
        /// Logged-off user list: Logoff adds names to it, with the device IP when a deregistration
        /// goes out; AddName("", ip) is used to drop an IP; its count is logged as inactive users.
        /// </summary>
        private EvrerixUsers m_oUsers;
        /// <summary>
        /// Names whose authentication is being verified; AuthAttempt polls it with AuthName and
        /// AuthCancel removes names from it.
        /// </summary>
        private EvrerixAuth m_oAuth;
        /// <summary>
        /// Record store; Dispose sets it to null, and each helper checks for that and returns -1,
        /// empty, 0 or false instead.
        /// </summary>
        private EvrerixEncSU m_oFileDB;
        /// <summary>
        /// Outstanding presence queries. Add raises it in query mode; Update lowers it for each
        /// query it sends; ChangeDeviceState and Remove lower it for a pending record whose query
        /// time is still 0.
        /// </summary>
        private int m_nQueryNo;
        /// <summary>
        /// Time the last query was sent; Update waits QueryRate seconds past it before releasing
        /// the next query group.
        /// </summary>
        private long m_nQueryTime;
        /// <summary>
        /// Largest event time passed to ProcessMsg; UpdateTime only moves it forward and
        /// CurrentTime never returns less than it.
        /// </summary>
        private long m_nEventTime;
        /// <summary>
        /// Replaced by a new ManagedSqliteClass in ProcessMsg and for each record Update deletes.
        /// </summary>
        private ManagedSqliteClass sqlDB;

        // Methods
        public EvrerixSU()
        {
            int nNoSU = 0;

            // The three stores are created first because the counts and logs below read them.
            m_oUsers = new EvrerixUsers();
            m_oAuth = new EvrerixAuth();
            m_oFileDB = new EvrerixEncSU();

            // Counts records that are already in the query-pending state when the store is opened.
            nNoSU = m_oFileDB.DeviceCount(EvrerixConst.m_cnPending);

            if (EvrerixSettings.QueryMode())
            {
                // Seeds the outstanding-query counter with every pending record, whether or not
                // its query was sent before.
                m_nQueryNo = nNoSU;
            }

            if (EvrerixConst.UsersLimit())
            {
                // With a users limit configured, the logged-off list is trimmed against the number
                // of present records that hold a name.
                m_oUsers.Trim(ActiveUsers());
            }

            // Loading and trimming do not count as changes, so Save(false) right after
            // construction writes nothing.
            m_bModified = false;

            EvrerixLog.LogEventMain("Devices: " + DeviceCount().ToString());
            EvrerixLog.LogEventMain("Active Users: " + ActiveUsers().ToString());
            EvrerixLog.LogEventMain("Inactive Users: " + LogoffCount().ToString());
        }

        public void Dispose()
        {
            // Closes the shared ARS connection; once m_oFileDB is null, IsOperational returns
            // false and lookups fall back to their empty results.
            EvrerixARS.CloseConnection();
            m_oUsers = null;
            m_oFileDB = null;
        }

        /// <summary>
        /// Indicator that SU engine is ready for use or not.
        /// </summary>
        /// <returns>true - SU engine is ready, false -  not ready</returns>
        public bool IsOperational()
        {
            // True from construction until Dispose clears the record store.
            if (m_oFileDB != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private long CurrentTime()
        {
            // Returns a clock that never lags behind the newest event time seen, e.g. NowTicks
            // 1000 and m_nEventTime 1200 give 1200; expiry checks and change stamps use it.
            return Math.Max(EvrerixUtil.NowTicks(), m_nEventTime);
        }

        private void UpdateTime(long nEventTime)
        {
            lock (this)
            {
                // Older timestamps are ignored, so messages handled out of order cannot move the
                // clock back.
                if (m_nEventTime < nEventTime)
                {
                    m_nEventTime = nEventTime;
                }
            }
        }

        //==========================================================
        /// <summary>
        /// Retriving the number of items in Query List
        /// </summary>
        /// <param name="bToSend">true - all devices(to be queried), false - only "unknown" devices</param>
        /// <returns>number of items</returns>
        //==========================================================
        public int QueryPending(bool bToSend)
        {
            int nResult = 0;

            // Outside query mode no queries are tracked and both variants return 0.
            if (EvrerixSettings.QueryMode())
            {
                lock (this)
                {
                    if (bToSend)
                    {
                        // Pending devices still waiting for their query message.
                        nResult = m_nQueryNo;
                    }
                    else
                    {
                        // The false branch counts every device in query-pending state, sent or
                        // not; after Dispose there are none.
                        if (m_oFileDB != null)
                        {
                            nResult = m_oFileDB.DeviceCount(EvrerixConst.m_cnPending);
                        }
                    }
                }
            }

            return nResult;
        }

        public bool Save(bool bClose)
        {
            bool bResult = true;
            // Closing forces the save whatever the dirty flag says.
            bool bModified = bClose;

            if (!bClose) 
            {
                lock (this) 
                {
                    bModified = m_bModified;
                }
            }

            if (bModified)
            {
                int nNoSU, nLogoffs;

                if (EvrerixLog.IsLoggingSU())
                {
                    // The counts are read through the locking Ex wrappers before this method takes
                    // the lock itself.
                    nNoSU = DeviceCountEx();
                    nLogoffs = LogoffCountEx();

                    EvrerixLog.LogEventSU("saving SU/Users info ...", nNoSU.ToString(), nLogoffs.ToString());
                }

                lock (this)
                {
                    if (m_oFileDB != null && !m_oFileDB.Save())
                    {
                        bResult = false;
                    }

                    // The user list is saved even if the record store failed, so one failure does
                    // not skip the other write.
                    if (m_oUsers != null && !m_oUsers.Save(bClose))
                    {
                        bResult = false;
                    }

                    if (bResult)
                    {
                        // After a failed save the dirty flag stays set, so the next call tries
                        // again.
                        m_bModified = false;
                    }
                }

                if (bResult)
                {
                    EvrerixLog.LogEventSU("SU info saved.", "", "");
                }
                else
                {
                    EvrerixLog.LogEventSU("SU info not saved.", "", "");
                }
            }

            return bResult;
        }

        ///==========================================================
        /// <summary>
        /// Update the SU and corresponding subscriber status
        /// </summary>   
        /// <param name="oWatchers">Instance of EvrerixWatchers to notify of removed SUs</param>      
        /// <returns>true - SU database has been modified,false - SU database has NOT been modified</returns>
        ///==========================================================
        public bool Update(EvrerixWatchers oWatchers)
        {// update user list
            // One maintenance pass over the table, done under the lock. It deletes unknown or
            // absent records past the persist time and marks absent the pending or present records
            // whose expiry has passed or whose query has timed out. It also sends unsent queries
            // within the group and rate limits and retries authentication on present records.
            // Returns true only when some record was marked absent; deletions set m_bModified but
            // not the return value.
            int nDevCount = DeviceCountEx();
            bool bModified = false;

            if (nDevCount > 0)
            {
                // Only records are walked when any exist, so an empty table returns false at once.
                // nRefTime lies QueryTimeout seconds before now; a query sent at or before it has
                // timed out, e.g. with 30 s a query sent 31 s ago.
                TimeSpan oTimeSpan = new TimeSpan(0, 0, EvrerixSettings.QueryTimeout());
                string sSUInfo = string.Empty;
                long nNowTime = CurrentTime();
                long nPersistTime = 0;
                long nRefTime = nNowTime - oTimeSpan.Ticks;
                long nTime = 0;
                int nQueryServed = 0;
                byte[] aMsgQuery = null;
                bool bMarkAbsent = false;
                bool bRemove = false;

                // The same TimeSpan variable is reused, now with PersistTime read as minutes.
                oTimeSpan = new TimeSpan(0, EvrerixSettings.PersistTime(), 0);
                // A PersistTime of 0 leaves nPersistTime at 0, which turns off the deletion of
                // unknown and absent records below.
                if (oTimeSpan.Ticks > 0)
                {
                    nPersistTime = nNowTime - oTimeSpan.Ticks;
                }

                // Deleted IDs are collected here and watchers are notified only after the lock is
                // released.
                StringCollection removeCollection = new StringCollection();

                lock (this)
                {
                    if (m_nQueryNo > 0)
                    {
                        // QueryGroup caps how many queries one pass may send; 0 or less sends
                        // every outstanding query at once.
                        int nQueryGroup = EvrerixSettings.QueryGroup();

                        if (nQueryGroup <= 0)
                        {
                            nQueryServed = m_nQueryNo;
                        }
                        else
                        {
                            oTimeSpan = new TimeSpan(0, 0, EvrerixSettings.QueryRate());

                            // A group goes out only once QueryRate seconds have passed since the
                            // last query; e.g. group 5 with 12 outstanding sends 5 and leaves
                            // m_nQueryNo at 7.
                            if (m_nQueryTime + oTimeSpan.Ticks <= nNowTime)
                            {
                                nQueryServed = Math.Min(nQueryGroup, m_nQueryNo);
                            }
                        }
                    }

                    if (nQueryServed > 0)
                    {
                        // The same fixed three-byte message is sent to every device queried in
                        // this pass.
                        aMsgQuery = new Byte[3];
                        aMsgQuery[0] = 0x00;
                        aMsgQuery[1] = 0x01;
                        aMsgQuery[2] = 0x74;
                    }

                    // Walking from the end means a Remove(i) touches only indices already visited,
                    // so the lower indices still to come keep pointing at the same records.
                    for (int i = nDevCount - 1; i >= 0; i--)
                    {
                        // The clock is read again for each record, and the query time stamped on a
                        // device comes from this value.
                        nNowTime = CurrentTime();
                        bMarkAbsent = false;
                        bRemove = false;

                        switch (DeviceState(i))  // current state
                        {
                            case EvrerixConst.m_cnUnknown: // not registered
                            case EvrerixConst.m_cnAbsent: // absent
                                if (nPersistTime > 0)
                                {
                                    // A record whose expiry lies at or before now minus
                                    // PersistTime is deleted; with 60 minutes, one that expired 61
                                    // minutes ago goes.
                                    nTime = ExpireTime(i);

                                    if (nTime <= nPersistTime)
                                    {// remove the device from SU database
                                        bRemove = true;
                                    }
                                }
                                break;

                            case EvrerixConst.m_cnPending: // query pending
                                // Expiry is checked before the query logic, so an expired pending
                                // record is marked absent without being queried.
                                nTime = ExpireTime(i);

                                if (nTime <= nNowTime)
                                {
                                    bMarkAbsent = true;
                                    break;
                                }

                                // A stored query time of 0 (DateTime.MinValue.Ticks) means the
                                // query has not been sent yet.
                                nTime = DeviceTime(i, EvrerixConst.m_cnQuery);
                                if (nTime > DateTime.MinValue.Ticks)
                                {// query already sent
                                    if (nTime <= nRefTime)
                                    {// pending query timeout
                                        bMarkAbsent = true;
                                    }
                                }
                                else if (nQueryServed > 0)
                                {
                                    sSUInfo = DeviceInfo(i, EvrerixConst.m_cnIP);

                                    // Queries to a device
                                    EvrerixLog.LogEventSU("Query", "", sSUInfo);

                                    if (EvrerixARS.SendData(aMsgQuery, aMsgQuery.Length, sSUInfo) && EvrerixLog.IsLoggingDataSU())
                                    {
                                        EvrerixLog.LogDataSU(aMsgQuery, aMsgQuery.Length);
                                    }

                                    // Stamping the query time makes this a sent query, so later
                                    // passes apply the timeout check instead of sending again.
                                    SetDeviceInfo(i, EvrerixConst.m_cnQuery, nNowTime.ToString());
                                    m_nQueryTime = nNowTime;
                                    // Both the global count and this pass's allowance drop whether
                                    // or not SendData succeeded.
                                    m_nQueryNo--;
                                    nQueryServed--;
                                }
                                break;

                            case EvrerixConst.m_cnPresent: // present
                                nTime = ExpireTime(i);

                                if (nTime <= nNowTime)
                                {// mark as absent
                                    bMarkAbsent = true;
                                    break;
                                }

                                // Present records that have not expired get a retry of any pending
                                // authentication.
                                AuthAttempt(i);
                                break;

                            default:
                                // A state value outside the four known ones gets the record
                                // deleted.
                                bRemove = true;
                                break;
                        }

                        if (bRemove)
                        {
                            int results = 0;
                            string deviceID = DeviceInfo(i, EvrerixConst.m_cnL2ID);

                            // The CSBK row and the info row keyed by the numeric subscriber ID are
                            // deleted from the mobility database before the record itself;
                            // Convert.ToInt32 requires the stored ID to parse as an Int32.
                            sqlDB = new ManagedSqliteClass();
                            sqlDB.deleteSqlCsbk(EvrerixService.getmobilityDBstatus(), System.Convert.ToInt32(deviceID));
                            results = sqlDB.deleteSqlInfo(EvrerixService.getmobilityDBstatus(), System.Convert.ToInt32(deviceID));

                            Remove(i);

                            // Watchers hear of the deletion only when deleteSqlInfo's result, as
                            // text, equals the device ID.
                            if (System.Convert.ToString(results) == deviceID)
                            {
                                removeCollection.Add(deviceID);
                            }
                        }

                        // MarkAsAbsent returns false for a record already absent, so only real
                        // transitions count as modifications.
                        if (bMarkAbsent && MarkAsAbsent(i, false))
                        {
                            bModified = true;
                        }
                    }

                    if (bModified)
                    {
                        m_bModified = true;
                    }
                } // lock (this)

                foreach (string strID in removeCollection)
                {
                    oWatchers.Notify(strID, false, null);
                }

                aMsgQuery = null;
            }

            return bModified;
        }

        ///==========================================================
        /// <summary>
        /// Retrieve the subscriber IDs of all devices in power-up state.
        /// </summary>        
        /// <returns>Collection of subscriber IDs</returns>
        ///==========================================================
        public StringCollection PowerUpList()
        {
            // Collects the IDs of records whose stored type still carries the power-up tag; bReset
            // is false, so the tags stay in place for ResetPowerUp.
            StringCollection oList = new StringCollection();

            lock (this)
            {
                for (int i = DeviceCount() - 1; i >= 0; i--)
                {
                    if (PowerUpEvent(i, false))
                    {
                        oList.Add(DeviceInfo(i, EvrerixConst.m_cnL2ID));
                    }
                }
            }

            return oList;
        }

        ///==========================================================
        /// <summary>
        /// Clear the power-up state of all subscribers with subscriber IDs are contained in given collection.
        /// </summary>
        /// <param name="aID">Collection of Subscriber IDs</param>
        ///==========================================================
        public void ResetPowerUp(ref StringCollection aID)
        {
            // IDs not found in the table are skipped; for each match, PowerUpEvent with bReset
            // true strips the tag bits from the stored type. The collection itself is left
            // unchanged despite the ref.
            if (aID != null && aID.Count > 0)
            {
                int i, nIndex;

                lock (this)
                {
                    for (i = 0; i < aID.Count; i++)
                    {
                        nIndex = RecordID(aID[i], EvrerixConst.m_cnL2ID);

                        if (nIndex >= 0)
                        {
                            PowerUpEvent(nIndex, true);
                        }
                    }
                }
            }
        }

        ///==========================================================
        /// <summary>
        /// Check if the user is present.
        /// </summary>
        /// <param name="sName">subscriber/user name</param>
        /// <returns>true - present, false - absent</returns>
        ///==========================================================
        public bool IsUserPresent(string sName)
        {
            bool bResult = false;

            // Null or empty names return false without a lookup.
            if (sName != null && sName.Length > 0)
            {
                int nIndex;

                lock (this)
                {
                    nIndex = RecordID(sName, EvrerixConst.m_cnName);

                    if (nIndex >= 0)
                    {
                        // True when the record holding this name is in a present state.
                        bResult = IsPresent(nIndex);
                    }
                }
            }

            return bResult;
        }

        ///==========================================================
        /// <summary>
        /// Return the status (with new information since last watcher inquiry) 
        /// of a subscriber/user at given table index.
        /// </summary>
        /// <param name="nIndex">SU table index</param>
        /// <param name="nRefTicksMin">minimum reference time (device/user data changed after this time) value in Ticks </param>
        /// <param name="nRefTicksMax">maximum reference time (device/user data changed before this time) value in Ticks</param>
        /// <param name="bChanged">return the indicator that device record has been updated or not</param>
        /// <param name="sName">subscriber/user name</param>
        /// <returns>presence status code</returns>
        ///==========================================================
        public byte StatusInfo(int nIndex, long nRefTicksMin, long nRefTicksMax, ref bool bChanged, ref string sName)
        {
            byte bResult = 0;

            // This overload indexes the logged-off user list, not the device table, and takes no
            // lock; after Dispose it reports 0, no change and an empty name.
            if (m_oUsers != null)
            {
                bResult = m_oUsers.StatusInfo(nIndex, nRefTicksMin, nRefTicksMax, ref bChanged, ref sName);
            }
            else
            {
                bChanged = false;
                sName = string.Empty;
            }

            return bResult;
        }

        ///==========================================================
        /// <summary>
        /// Return the status (with new information since last watcher inquiry) 
        /// of a subscriber/user at given table index.
        /// </summary>
        /// <param name="nIndex">SU table index</param>
        /// <param name="nRefTicksMin">minimum reference time (device/user data changed after this time) value in Ticks </param>
        /// <param name="nRefTicksMax">maximum reference time (device/user data changed before this time) value in Ticks</param>
        /// <param name="bChanged">return the indicator that device record has been updated or not</param>
        /// <param name="sID">return subscriber ID</param>
        /// <param name="sIP">return IP address</param>
        /// <param name="sName">return subscriber/user name</param>
        /// <param name="sTG">return Talk Group ID</param>
        /// <returns>presence status code</returns>
        ///==========================================================
        public byte StatusInfo(int nIndex, long nRefTicksMin, long nRefTicksMax,
                               ref bool bChanged, ref string sID, ref string sIP, ref string sName, ref string sTG)
        {
            byte bResult = 0;
            long nChangeTime = 0;

            // The outputs are cleared first, so an index outside the table returns status 0 with
            // empty strings and bChanged false.
            bChanged = false;
            sID = string.Empty;
            sIP = string.Empty;
            sName = string.Empty;
            sTG = string.Empty;

            lock (this)
            {
                if (nIndex >= 0 && nIndex < DeviceCount())
                {
                    nChangeTime = DeviceTime(nIndex, EvrerixConst.m_cnChange);

                    // bChanged is true only when the change time lies within [nRefTicksMin,
                    // nRefTicksMax]. With a window of 100..200, a change at 150 gives true; one at
                    // 250 gives false and is logged for the next cycle; one at 50 gives false.
                    if (nChangeTime >= nRefTicksMin)
                    {
                        if (nChangeTime <= nRefTicksMax)
                        {
                            bChanged = true;
                        }
                        else if (EvrerixLog.IsLoggingSU()) // nChangeTime > nRefTicksMax
                        {
                            EvrerixLog.LogEventSU("Marked for next update cycle", DeviceInfo(nIndex, EvrerixConst.m_cnL2ID), DeviceInfo(nIndex, EvrerixConst.m_cnIP));
                        }
                    }

                    sID = DeviceInfo(nIndex, EvrerixConst.m_cnL2ID);
                    sIP = DeviceInfo(nIndex, EvrerixConst.m_cnIP);

                    // While an authentication is pending, the stored name is not reported.
                    if (IsAuthPending(nIndex))
                    {// denied response pending
                        sName = string.Empty;
                    }
                    else
                    {
                        sName = DeviceInfo(nIndex, EvrerixConst.m_cnName);
                    }

                    sTG = DeviceInfo(nIndex, EvrerixConst.m_cnTG);

                    switch (DeviceState(nIndex))
                    {
                        // Unregistered records report status 0.
                        case EvrerixConst.m_cnUnknown: // not registered
                            break;

                        case EvrerixConst.m_cnAbsent: // absent
                            bResult = EvrerixConst.m_cbAbsentSt;
                            break;

                        case EvrerixConst.m_cnPending: // query pending
                        case EvrerixConst.m_cnPresent: // present
                            // Pending and present records report present, or power-up when the tag
                            // is set, only while their expiry is still in the future.
                            if (ExpireTime(nIndex) > CurrentTime())
                            {
                                if (PowerUpEvent(nIndex, false))
                                {
                                    bResult = EvrerixConst.m_cbPowerUpSt;
                                }
                                else
                                {
                                    bResult = EvrerixConst.m_cbPresentSt;
                                }
                            }
                            else
                            {// registration has expired
                                bResult = EvrerixConst.m_cbAbsentSt;
                                // Reading the status of an expired record also marks it absent, so
                                // this query changes the table and sets m_bModified.
                                MarkAsAbsent(nIndex, false);
                            }

                            break;
                    }
                }
            }

            return bResult;
        }

        ///==========================================================
        /// <summary>
        /// Return the status (with new information since last watcher inquiry) of 
        /// a subscriber/user by key (either subscriber ID or user name).
        /// </summary>
        /// <param name="sKey">subscriber ID, user name or IP address</param>
        /// <param name="bTag">type of key</param>
        /// <param name="nRefTicksMin">minimum reference time (device/user data changed after this time) value in Ticks </param>
        /// <param name="nRefTicksMax">maximum reference time (device/user data changed before this time) value in Ticks</param>
        /// <param name="bChanged">return the indicator that device record has been updated or not</param>
        /// <param name="sID">return subscriber ID</param>
        /// <param name="sIP">return IP address</param>
        /// <param name="sName">return subscriber/user name</param>
        /// <param name="sTG">return Talk Group ID</param>
        /// <returns>presence status code</returns>
        ///==========================================================
        public byte StatusInfo(string sKey, byte bTag,
                               long nRefTicksMin, long nRefTicksMax,
                               ref bool bChanged, ref string sID, ref string sIP, ref string sName, ref string sTG)
        {
            int nIndex = -1;
            byte bResult = 0;
            // The record is found and reported under one lock; lock(this) is re-entrant for the
            // owning thread, so the index overload can take it again.
            lock (this)
            {
                switch (bTag)
                {
                    case EvrerixConst.m_cbIdTag: // device ID
                        nIndex = RecordID(sKey, EvrerixConst.m_cnL2ID);
                        break;

                    case EvrerixConst.m_cbNameTag: // device name
                        // Name lookups reach the device table only when the matching registration
                        // mode (device or user) is enabled; otherwise the index stays -1 and the
                        // fallback below runs.
                        if (EvrerixConst.RegAsDevice())
                        {
                            nIndex = RecordID(sKey, EvrerixConst.m_cnName);
                        }
                        break;

                    case EvrerixConst.m_cbUserTag: // user name
                        if (EvrerixConst.RegAsUser())
                        {
                            nIndex = RecordID(sKey, EvrerixConst.m_cnName);
                        }
                        break;

                    case EvrerixConst.m_cbIpTag: // IP address
                        nIndex = RecordID(sKey, EvrerixConst.m_cnIP);
                        break;
                }

                // The index is used under the lock it was found under, so no removal can shift
                // it to another record in between.
                if (nIndex >= 0)
                {
                    bResult = StatusInfo(nIndex, nRefTicksMin, nRefTicksMax,
                                             ref bChanged, ref sID, ref sIP, ref sName, ref sTG);
                }
                else
                {
                    bChanged = false;
                    sID = string.Empty;
                    sIP = string.Empty;
                    sName = string.Empty;
                    sTG = string.Empty;

                    // An unknown name can still have a status in the logged-off user list, and a
                    // nonzero status there returns the key as the name. ID and IP lookups have no
                    // fallback and return 0.
                    switch (bTag)
                    {
                        case EvrerixConst.m_cbNameTag: // device name
                        case EvrerixConst.m_cbUserTag: // user name
                            if (m_oUsers != null)
                            {
                                bResult = m_oUsers.StatusInfo(sKey, nRefTicksMin, nRefTicksMax, ref bChanged);

                                if (bResult != 0)
                                {
                                    sName = sKey;
                                }
                            }
                            break;
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Handles one ARS message from sIP. Returns -1 when validation fails or no handler reports
        /// a result, 0 when a handler reports success without a reply, and otherwise the number of
        /// bytes written to aMsgRsp. The caller allocates aMsgRsp; the longest registration reply
        /// uses seven bytes.
        /// </summary>
        public int ProcessMsg(string sIP, byte[] aMsgData, long nEventTime,
                              ref byte[] aMsgRsp, ref string csbkCapable)
        {
            int result = -1;

            // A new SQLite accessor for each message, used here only to store the CSBK capability
            // after a registration.
            sqlDB = new ManagedSqliteClass();

            // ValidateMsg also fills csbkCapable, which Registration uses to pick the reply
            // layout.
            if (aMsgData != null && EvrerixARS.ValidateMsg(sIP, aMsgData, ref csbkCapable))
            {
                // Index 2 is the opcode byte; the two bytes before it are not read here.
                int nPduIndex = 2;
                bool bRegister = false;
                bool bTagged = false;
                bool bUserCmd = false;
                bool bDeregConfirm = false;
                int nIndex = -1;

                // The event clock advances before any handler stamps change or expiry times.
                UpdateTime(nEventTime);

                // check opcode
                switch (aMsgData[nPduIndex])
                {
                    // Tagged opcodes carry an encoding byte right after the opcode; the untagged
                    // forms go straight to the length-prefixed fields.
                    case 0xF0:  // device registration with encoding mode
                        bRegister = true;
                        bTagged = true;
                        break;

                    case 0x70:  // device registration
                        bRegister = true;
                        break;

                    case 0xF5:  // user login with encoding mode
                        bRegister = true;
                        bTagged = true;
                        bUserCmd = true;
                        break;

                    case 0x75:  // user login
                        bRegister = true;
                        bUserCmd = true;
                        break;

                    case 0x31:  // device deregistration
                        // Deregistration marks the device absent. Any name on the record is then
                        // cleared and its change time stamped, which also yields result 0.
                        if (Deregistration(sIP, false))
                        {
                            result = 0;
                        }

                        lock (this)
                        {
                            nIndex = RecordID(sIP);

                            if (nIndex >= 0)
                            {
                                string sAccountName = DeviceInfo(nIndex, EvrerixConst.m_cnName);

                                if (!string.IsNullOrEmpty(sAccountName))
                                {
                                    UpdateUserName(nIndex, "");
                                    UpdateChangeTime(nIndex);
                                    result = 0;
                                }
                            }
                        }
                        break;

                    case 0x3F:  // query acknowledgement
                        if (DeviceAck(sIP, false))
                        {
                            result = 0;
                        }

                        // The acknowledgement is forwarded to the dispatcher whether or not
                        // DeviceAck changed the record.
                        FentevexMessageDispatcher.getInstance().SendMessage(new ARSQueryAckMessage(sIP, aMsgData));
                        break;

                    case 0x36:  // user logout
                    case 0x76:
                        // Both logout opcodes are only forwarded: 0x36 sets the confirmation flag
                        // and 0x76 does not. The table is not touched here.
                        bDeregConfirm = (aMsgData[nPduIndex] == 0x36);

                        UserLogoutMessage oMsgUserLogout = new UserLogoutMessage(sIP, bDeregConfirm);
                        FentevexMessageDispatcher.getInstance().SendMessage(oMsgUserLogout);
                        break;

                    case 0x37:  // user deregistration acknowledgement
                        if (DeviceAck(sIP, true))
                        {
                            result = 0;
                        }
                        break;

                    case 0x78:
                        // Answered with a fixed three-byte reply, so aMsgRsp must hold at least
                        // three bytes.
                        aMsgRsp[0] = 0x00;
                        aMsgRsp[1] = 0x01;
                        aMsgRsp[2] = 0x3f;
                        result = 3;
                        break;

                    default:
                        // Other opcodes are only logged, and result stays -1.
                        EvrerixLog.LogEventSU("unexpected ARS message", "", sIP);
                        break;
                }

                if (bRegister)
                {
                    #region decoding

                    string subscriberID = string.Empty;
                    string deviceName = string.Empty;
                    string teamID = string.Empty;
                    int encLen = 0;   // encoded data length
                    byte encMode = 0;   // encoding mode
                    int userLength = 0;
                    // A tagged message needs at least one byte after the opcode for the encoding
                    // byte; without it, decoding is skipped and the message is logged as
                    // malformed.
                    bool bDecoded = !bTagged || nPduIndex + 1 < aMsgData.Length;

                    // get user name or encoding information
                    if (bTagged && bDecoded)
                    {
                        nPduIndex++;

                        // Bit 7 is dropped, and the low five bits select the width passed to
                        // DecodeString: 0 gives 0, 1 and 3 give 2, 2 and 4 give 1. E.g. an
                        // encoding byte of 0x81 gives encMode 0x01 and encLen 2.
                        encMode = (byte)(aMsgData[nPduIndex] & 0x7F);

                        switch ((byte)(encMode & 0x1F))
                        {
                            case 0:
                                encLen = 0;
                                break;
                            case 1:
                                encLen = 2;
                                break;
                            case 2:
                                encLen = 1;
                                break;
                            case 3:
                                encLen = 2;
                                break;
                            case 4:
                                encLen = 1;
                                break;
                            default:
                                // Any other low-bit value selects the single-string layout:
                                // encMode becomes 0x1F, and the whole raw encoding byte, bit 7
                                // included, is the string length.
                                encLen = -1;
                                encMode = 0x1F;
                                userLength = System.Convert.ToInt32(aMsgData[nPduIndex]);
                                break;
                        }
                    }

                    // Steps past the opcode (untagged) or the encoding byte (tagged) to the first
                    // data byte.
                    nPduIndex++;

                    if (bDecoded && encLen < 0)
                    {   // subscriberID (device ID), deviceName
                        if (nPduIndex + userLength <= aMsgData.Length)
                        {
                            // The single string is decoded with width 0. If it has more than 8
                            // characters, the first 8 are the subscriber ID and the rest the
                            // device name; a 12-character string gives an 8-character ID and a
                            // 4-character name.
                            string decodedData = EvrerixUtil.DecodeString(aMsgData, nPduIndex, userLength, 0);

                            if (decodedData.Length > 8)
                            {
                                subscriberID = decodedData.Substring(0, 8);
                                deviceName = decodedData.Substring(8);
                            }
                            else
                            {
                                subscriberID = decodedData;
                            }
                        }
                        else
                        {
                            bDecoded = false;
                        }
                    }
                    else if (bDecoded)
                    {   // subscriberID, deviceName, teamID
                        // Three length-prefixed fields follow: subscriber ID, device name, team
                        // ID. A zero length leaves that field empty. A missing length byte or a
                        // length that runs past the buffer marks the message malformed. E.g.
                        // lengths 3, 0, 0 fill only the ID, from the three bytes after the first
                        // length byte.
                        for (int j = 0; j < 3; j++)
                        {
                            if (nPduIndex >= aMsgData.Length)
                            {
                                bDecoded = false;
                                break;
                            }

                            int k = System.Convert.ToInt32(aMsgData[nPduIndex]);
                            nPduIndex++;

                            if (k > 0)
                            {
                                if (nPduIndex + k > aMsgData.Length)
                                {
                                    bDecoded = false;
                                    break;
                                }

                                string decodedString = EvrerixUtil.DecodeString(aMsgData, nPduIndex, k, encLen);
                                switch (j)
                                {
                                    case 0:
                                        subscriberID = decodedString;
                                        break;
                                    case 1:
                                        deviceName = decodedString;
                                        break;
                                    case 2:
                                        teamID = decodedString;
                                        break;
                                }

                                nPduIndex += k;
                            }
                        }
                    }

                    // Without case sensitivity the name is upper-cased, so the names stored and
                    // later compared are in one case.
                    subscriberID = subscriberID.Trim();

                    deviceName = deviceName.Trim();

                    if (!EvrerixConst.IsCaseSensitive())
                    {
                        deviceName = deviceName.ToUpper();
                    }

                    #endregion

                    if (!bDecoded)
                    {
                        EvrerixLog.LogEventSU("malformed ARS message", "", sIP);
                    }
                    else if (bUserCmd)
                    {
                        // User logins go to the dispatcher as a UserLoginMessage with name, ID and
                        // IP; no reply is built, so result stays -1.
                        if (deviceName != null)
                        {
                            UserLoginMessage oMsgUserLogin = new UserLoginMessage(deviceName, subscriberID, sIP);
                            FentevexMessageDispatcher.getInstance().SendMessage(oMsgUserLogin);
                        }
                    }
                    else
                    {
                        #region RegDereg Process

                        // The third decoded field reaches Registration in its password position;
                        // result becomes the reply length.
                        result = Registration(sIP, bUserCmd, encMode, subscriberID, deviceName, teamID, ref aMsgRsp, ref csbkCapable);

                        // The CSBK capability is stored only when Registration built a reply (it
                        // builds none without an ID) and both the ID and the flag parse as integers.
                        int nSubscriberID, nCsbkCapable;
                        if (result > 0 && int.TryParse(subscriberID, out nSubscriberID) && int.TryParse(csbkCapable, out nCsbkCapable))
                        {
                            sqlDB.writeSqlCsbk(EvrerixService.getmobilityDBstatus(),
                                                nSubscriberID,
                                                nCsbkCapable);
                        }

                        #endregion
                    }
                }
            }
            return result;
        }

        ///==========================================================
        /// <summary>
        /// Add new subscriber to SU database.
        /// </summary>
        /// <param name="sID">subscriber ID</param>
        /// <param name="sIP">IP address</param>
        /// <param name="bType">type of message</param>
        /// <param name="sName">subscriber/user name</param>
        /// <param name="sPwd">subscriber/user password</param>
        /// <param name="nEndTime">SU registration's expiration  </param>
        /// <param name="bUserCmd">indicator of message (true - user command, false - device command)</param>
        /// <returns>authentication code, -1 if subscriber ID or IP address is missing</returns>
        ///==========================================================
        private int AddRec(string sID, string sIP, byte bType, string sName, string sPwd, long nEndTime, bool bUserCmd)
        {
            // result carries the code from EvrerixAuth.AuthCode, or 3 or 4 as set below, and
            // Registration builds its reply from it; nRecResult only picks the log text.
            int result = 0;
            string sStoredName = string.Empty;
            int nRecResult = 0;   // 1 - record exists, no change, 2 - record exists with change, 3 - record created

            string sName4Auth = string.Empty;
            // A null name and an empty name are both treated as no name.
            if (!string.IsNullOrEmpty(sName))
            {
                sName4Auth = sName;
            }

            // Without an ID or an IP nothing is looked up, and -1 makes Registration build no
            // reply.
            if (string.IsNullOrEmpty(sID) || string.IsNullOrEmpty(sIP))
            {
                result = -1;
            }
            else
            {   // encoding tag and type code
                // Bits 0x60 of the encoding byte form the tag (0x20 is the power-up pattern
                // PowerUpEvent tests) and bits 0x1F the type code stored with the record.
                byte bTagED = (byte)(bType & 0x60);
                byte bTypeCode = (byte)(bType & 0x1F);

                bool bPresent = false;
                bool bSave = false;
                int resultRecordID = -1;
                int result2 = 0;
                long nNowTime = 0;

                lock (this)
                {
                    resultRecordID = RecordID(sID, EvrerixConst.m_cnL2ID);

                    if (sName4Auth.Length > 0)
                    {   // need to authenticate the sub/user
                        if (bUserCmd)
                        {   // user command, cancel pending denieds
                            // A new user command clears any pending authentication held under the
                            // same name.
                            AuthCancel(sName4Auth);
                        }
                        else
                        {   // device command, exist same user name with different device ???
                            // For a device command, a name already held by another record gives
                            // result 3, and AuthCode is skipped.
                            result2 = RecordID(sName4Auth, EvrerixConst.m_cnName);

                            if (result2 >= 0 && result2 != resultRecordID)
                            {
                                result = 3;
                            }
                        }

                        if (result != 3)
                        {
                            // Otherwise the name and password are checked, and result takes the
                            // authentication code.
                            result = EvrerixAuth.AuthCode(sName4Auth, sPwd, true);
                        }
                    }
                    else if (bUserCmd)
                    {   // user name required for user command
                        result = 3;
                    }

                    if (resultRecordID >= 0)
                    {   // record exists
                        // determine the types of change
                        bPresent = IsPresent(resultRecordID);

                        if (bUserCmd)
                        {
                            // A user command is accepted only from a present device at the same
                            // IP; otherwise result is 4.
                            if (!bPresent)
                            {
                                result = 4;
                            }
                            else if (DeviceInfo(resultRecordID, EvrerixConst.m_cnIP) != sIP)
                            {
                                result = 4;
                            }
                            else
                            {
                                // Inside an accepted user command, an authentication code of 2
                                // becomes 4.
                                if (result == 2)
                                {
                                    result = 4;
                                }

                                sStoredName = DeviceInfo(resultRecordID, EvrerixConst.m_cnName);

                                if (sStoredName.Length > 0)
                                {   // currently registered device
                                    // If the device already holds a name and the new attempt
                                    // failed or names another user, the old user is logged off
                                    // without a deregistration message.
                                    if (!EvrerixConst.IsAuthenticated(result) || sStoredName != sName4Auth)
                                    {// authenticated user changed or denied user trying to logon again 
                                        Logoff(resultRecordID, false);
                                        bSave = true;
                                    }
                                }
                            }
                        }

                        if (bUserCmd)
                        {   // user command
                            if (EvrerixConst.IsAuthenticated(result))
                            {   // change to logon pending (do not send logon status message)
                                // With bReset true, PowerUpEvent strips the power-up tag bits from
                                // the stored type if they are set.
                                PowerUpEvent(resultRecordID, true);
                            }
                        }
                        else
                        {   // device command
                            if (DeviceInfo(resultRecordID, EvrerixConst.m_cnIP) != sIP)
                            {   // IP address changed
                                // The new IP is taken over: any other record holding it is marked
                                // absent and loses the IP before this record stores it.
                                result2 = RecordID(sIP);

                                if (result2 >= 0) // same IP addr. device should be absent
                                {
                                    MarkAsAbsent(result2, true);
                                }

                                SetDeviceInfo(resultRecordID, EvrerixConst.m_cnIP, sIP);

                                bSave = true;
                            }

                            // Each device registration renews the expiry to nEndTime, which is
                            // DateTime.MaxValue ticks when Registration has no timeout to apply.
                            SetDeviceInfo(resultRecordID, EvrerixConst.m_cnExpire, nEndTime.ToString());

                            if (bPresent)
                            {// a subscriber can have several presence registrations
                                // A re-registration from a pending device counts as its answer and
                                // makes it present.
                                if (DeviceState(resultRecordID) == EvrerixConst.m_cnPending)
                                {
                                    ChangeDeviceState(resultRecordID, true);
                                }

                                if (bTagED == 0x20)
                                {   // power-up tag kept
                                    // With the power-up tag, the type is stored with its tag bits,
                                    // so bType 0x23 stores "23" and PowerUpEvent reports it until
                                    // reset; otherwise only the low five bits go in, so 0x43
                                    // stores "03".
                                    bTypeCode = (byte)(bType & 0x7F);
                                    bSave = true;
                                }
                                else if (bTagED != 0x40 && EvrerixSettings.NotifyMode())
                                {
                                    // An untagged re-registration of a present device counts as a
                                    // change only in notify mode; tag 0x40 never does.
                                    bSave = true;
                                }
                            }
                            else
                            {
                                // An absent or unknown record becomes present; on this path the
                                // power-up tag bits are not kept.
                                ChangeDeviceState(resultRecordID, true);
                                bSave = true;
                            }

                            SetDeviceInfo(resultRecordID, EvrerixConst.m_cnType, bTypeCode.ToString("X2"));
                        }

                        // Once authenticated, the name moves to this record: another record
                        // holding it is logged off, with a deregistration sent to that device.
                        if (sName4Auth.Length > 0 && EvrerixConst.IsAuthenticated(result))
                        {   // authenticated
                            // remove from active users
                            result2 = RecordID(sName4Auth, EvrerixConst.m_cnName);

                            if ((result2 >= 0) && (result2 != resultRecordID))
                            {
                                Logoff(result2, true);
                            }

                            if (SetDeviceInfo(resultRecordID, EvrerixConst.m_cnName, sName4Auth))
                            {
                                bSave = true;
                            }

                            if (SetDeviceInfo(resultRecordID, EvrerixConst.m_cnAuth, result.ToString()))
                            {
                                bSave = true;

                                // When the stored code changes to 2, the name is also added to the
                                // logged-off list and to the pending-authentication list that
                                // AuthAttempt checks.
                                if (result == 2)
                                {
                                    m_oUsers.AddName(sName4Auth, "");
                                    m_oAuth.AddName(sName4Auth, sPwd);
                                }
                            }
                        }

                        if (bSave)
                        {
                            // Any change stamps the change time, which StatusInfo compares with
                            // the watchers' window.
                            SetDeviceInfo(resultRecordID, EvrerixConst.m_cnChange, CurrentTime().ToString());

                            m_bModified = true;

                            nRecResult = 2;
                        }
                        else
                        {
                            nRecResult = 1;
                        }
                    }
                    else if (bUserCmd)
                    {
                        // A user command for a device without a record is refused with 4 and
                        // logged as an existing-record case.
                        result = 4;
                        nRecResult = 1;
                    }
                    else if (DeviceCount() >= EvrerixSettings.MaxNoSU())
                    {
                        // The table already holds MaxNoSU records, so the new device is refused
                        // with 4 and nothing is added.
                        result = 4;
                    }
                    else
                    {
                        // A new device at an IP already in use takes it over: the old record is
                        // marked absent and its IP is cleared.
                        result2 = RecordID(sIP);  // find out if another device record exists with same IP address

                        nNowTime = CurrentTime();

                        if (result2 >= 0)
                        {   // another device was registered with same ip addr
                            MarkAsAbsent(result2, true);
                        }

                        // Only an authenticated name is stored with the new record; otherwise the
                        // record gets an empty name and auth code 0.
                        if ((sName4Auth.Length > 0) && EvrerixConst.IsAuthenticated(result))
                        {   // authenticated, currently-not-registered sub. at new IP
                            Add(sID, sIP, bTypeCode.ToString("X2"), sName4Auth, "", nNowTime.ToString(),
                                nEndTime.ToString(), result.ToString(), true);

                            if (result == 2)
                            {
                                m_oUsers.AddName(sName4Auth, "");
                                m_oAuth.AddName(sName4Auth, sPwd);
                            }
                        }
                        else
                        {
                            Add(sID, sIP, bTypeCode.ToString("X2"), "", "", nNowTime.ToString(),
                                nEndTime.ToString(), 0.ToString(), true);
                        }

                        m_bModified = true;

                        nRecResult = 3;
                    }

                    if (sName4Auth.Length > 0)
                    {   // exist some user name in list more than once ???
                        // If the name is held by a present record with no pending authentication,
                        // it leaves the logged-off list; the list is then trimmed when a users
                        // limit applies.
                        resultRecordID = RecordID(sName4Auth, EvrerixConst.m_cnName);

                        if (resultRecordID >= 0 && IsPresent(resultRecordID) && !IsAuthPending(resultRecordID))
                        {   // remove any duplicate registered user
                            m_oUsers.RemoveName(sName4Auth);
                        }

                        if (EvrerixConst.UsersLimit())
                        {
                            m_oUsers.Trim(ActiveUsers());
                        }
                    }
                } // lock (this)
            } // if (sID != null && sID.Length > 0 ...

            // Logging runs outside the lock; nRecResult 0, meaning no record was touched, is
            // logged as rejected.
            if (EvrerixLog.IsLoggingSU())
            {
                string sResult = string.Empty;

                switch (nRecResult)
                {
                    case 1:   // record exists, no change
                        if (bUserCmd)
                        {
                            if (EvrerixConst.IsAuthenticated(result))
                            {
                                sResult = "Logon request accepted";
                            }
                            else
                            {
                                sResult = "Logon request rejected";
                            }
                        }
                        else
                        {
                            sResult = "Registration request accepted";
                        }
                        break;

                    case 2:  // record exists with change
                        sResult = "Device record updated";
                        break;

                    case 3:  // a new device is registered
                        sResult = "Device record created";
                        break;

                    default:
                        sResult = "Registration request rejected";
                        break;
                }

                if (sName4Auth.Length > 0)
                {
                    sResult += " (Name: " + sName4Auth + ", Auth code: " + result.ToString() + ")";
                }

                EvrerixLog.LogEventSU(sResult, sID, sIP);
            }

            return result;
        }

        ///==========================================================
        /// <summary>
        /// Mark a subscriber/user as absent and cancel athentication pending.
        /// </summary>
        /// <param name="nIndex">SU table index</param>
        /// <param name="bResetIP">indicator of clearing SU IP address</param>
        /// <returns></returns>
        ///==========================================================
        private bool MarkAsAbsent(int nIndex, bool bResetIP)
        {
            // Returns true when the record changed: either a transition to absent, or, with
            // bResetIP, a non-empty IP cleared. A negative index returns false.
            bool bResult = true;

            if (nIndex >= 0)
            {
                int current = DeviceState(nIndex);
                long nNowTime = CurrentTime();

                // An absent record keeps its state, but the authentication cancel and the IP reset
                // below still run.
                if (current == EvrerixConst.m_cnAbsent)
                {// already absent
                    bResult = false;
                }
                else if (EvrerixConst.IsPresentState(current))
                {   // set change time to now
                    // For a present-state record the change time is stamped and a future expiry is
                    // pulled back to now; expiry 5000 at time 3000 becomes 3000, while an expiry
                    // of 2000 stays.
                    SetDeviceInfo(nIndex, EvrerixConst.m_cnChange, nNowTime.ToString());

                    long nOldTime = ExpireTime(nIndex);

                    // set registration to expired
                    if (nOldTime > nNowTime)
                    {
                        SetDeviceInfo(nIndex, EvrerixConst.m_cnExpire, nNowTime.ToString());
                    }
                }

                if (bResult)
                {
                    // ChangeDeviceState also lowers m_nQueryNo for a pending record whose query
                    // was never sent.
                    ChangeDeviceState(nIndex, false);

                    if (EvrerixLog.IsLoggingSU())
                    {
                        EvrerixLog.LogEventSU("Deactivation", DeviceInfo(nIndex, EvrerixConst.m_cnL2ID), DeviceInfo(nIndex, EvrerixConst.m_cnIP));
                    }
                }

                // Any pending authentication on the record is cancelled in every case, even when
                // it was already absent.
                AuthCancel(nIndex);

                if (bResetIP)
                {
                    if (DeviceInfo(nIndex, EvrerixConst.m_cnIP).Length > 0)
                    {
                        SetDeviceInfo(nIndex, EvrerixConst.m_cnIP, string.Empty);
                        bResult = true;
                    }
                }

                if (bResult)
                {
                    m_bModified = true;
                }
            }
            else
            {
                bResult = false;
            }

            return bResult;
        }

        private bool IsAuthPending(int nIndex)
        {
            // A record can be auth-pending only with authentication retry and authentication mode
            // both enabled; otherwise AuthAttempt and AuthCancel do nothing.
            if (EvrerixConst.AuthRetry() && EvrerixSettings.AuthMode())
            {
                if (DeviceInfo(nIndex, EvrerixConst.m_cnAuth) == EvrerixConst.m_cnAuthPending.ToString())
                {
                    return true;
                }
            }

            return false;
        }

        private void AuthAttempt(int nIndex)
        {   // denied daemon
            // Called by Update for each present, unexpired record; it acts only on records whose
            // stored auth code is the pending code.
            if (nIndex >= 0 && IsAuthPending(nIndex))
            {
                string sName = DeviceInfo(nIndex, EvrerixConst.m_cnName);
                int nResult = 0;

                if (sName.Length > 0)
                {
                    // An AuthName result of 2 leaves the record untouched so the next Update pass
                    // asks again; any other result ends the attempt.
                    nResult = m_oAuth.AuthName(sName);

                    if (nResult != 2)
                    {
                        m_oAuth.RemoveName(sName);

                        if (EvrerixConst.IsAuthenticated(nResult))
                        {   // verified, already logged off
                            // Verified: the name leaves the logged-off list and the change time is
                            // stamped.
                            m_oUsers.RemoveName(sName);
                            SetDeviceInfo(nIndex, EvrerixConst.m_cnChange, CurrentTime().ToString());
                        }
                        else
                        {   // failed verification, device logoff
                            // Not verified: the name is cleared from the record and a fixed
                            // three-byte message is sent to the device's IP.
                            string sIP = DeviceInfo(nIndex, EvrerixConst.m_cnIP);

                            byte[] aMsgRsp = new Byte[3];
                            aMsgRsp[0] = 0x00;
                            aMsgRsp[1] = 0x01;
                            aMsgRsp[2] = 0x36;

                            SetDeviceInfo(nIndex, EvrerixConst.m_cnName, "");
                            EvrerixARS.SendData(aMsgRsp, aMsgRsp.Length, sIP);
                        }
                    }
                }

                if (nResult != 2)
                {
                    // The final code, 0 when no name was stored, replaces the stored auth code.
                    SetDeviceInfo(nIndex, EvrerixConst.m_cnAuth, nResult.ToString());
                    m_bModified = true;
                }
            }
        }

        private bool AuthCancel(int nIndex)
        {
            // Resets a pending record's auth code to none and removes its name from the record and
            // the pending list; for -1 or a record that is not pending it changes nothing and
            // returns false.
            if (nIndex >= 0 && IsAuthPending(nIndex))
            {
                string sName = DeviceInfo(nIndex, EvrerixConst.m_cnName);

                SetDeviceInfo(nIndex, EvrerixConst.m_cnAuth, EvrerixConst.m_cnAuthNone.ToString());

                if (sName.Length > 0)
                {
                    SetDeviceInfo(nIndex, EvrerixConst.m_cnName, "");
                    m_oAuth.RemoveName(sName);
                }

                m_bModified = true;

                return true;
            }

            return false;
        }

        private bool AuthCancel(string sName)
        {
            // The mode checks come first, so the name lookup is skipped when retry is off; sName
            // must not be null because its Length is read.
            if (EvrerixConst.AuthRetry() && EvrerixSettings.AuthMode() && sName.Length > 0)
            {
                if (AuthCancel(RecordID(sName, EvrerixConst.m_cnName)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get whether the power up event at the device.
        /// </summary>
        /// <param name="nIndex">The device index.</param>
        /// <param name="bReset">If this flag is true, the power-up state is removed, otherwise power-up state is unchanged</param>
        /// <returns></returns>
        private bool PowerUpEvent(int nIndex, bool bReset)
        {// power-up event at the CA terminal
            // The type is stored as two hex digits, and bits 0x60 equal to 0x20 mark power-up. For
            // "23", 0x23 & 0x60 = 0x20, so the result is true and a reset stores "03"; "43" gives
            // 0x40 and false.
            byte bTag = System.Convert.ToByte(DeviceInfo(nIndex, EvrerixConst.m_cnType), 16);

            if ((byte)(bTag & 0x60) == 0x20)
            {   // power up mode tag in message
                if (bReset)
                {
                    bTag = (byte)(bTag & 0x1F);
                    SetDeviceInfo(nIndex, EvrerixConst.m_cnType, bTag.ToString("X2"));
                }

                return true;
            }

            return false;
        }

        ///==========================================================
        /// <summary>
        /// Remove a given subscriber/user name from SU database.
        /// </summary>
        /// <param name="sName">subscriber/user name</param>
        /// <returns>true - success, false - no subscriber/user found</returns>
        ///==========================================================
        private bool Logoff(string sName)
        {
            // Finds the record by name and logs it off with a deregistration; an empty name or no
            // match returns false, and sName must not be null.
            if (sName.Length > 0)
            {
                int nIndex = RecordID(sName, EvrerixConst.m_cnName);

                if (Logoff(nIndex, true))
                {
                    return true;
                }
            }

            return false;
        }

        private bool Logoff(int nIndex, bool bSendDereg)
        {
            // Moves the record's user to the logged-off list and clears the name and auth code.
            // With bSendDereg, the IP also goes into the list, the change time is stamped and a
            // fixed three-byte message is sent to that IP. Returns true only when the name was
            // cleared.
            bool bResult = false;
            string sIP;

            if (nIndex >= 0)
            {
                string sName = DeviceInfo(nIndex, EvrerixConst.m_cnName);
                sIP = string.Empty;

                if (bSendDereg)
                {
                    sIP = DeviceInfo(nIndex, EvrerixConst.m_cnIP);
                }

                if (sName.Length > 0)
                {
                    if (m_oUsers != null)
                    {
                        // Without bSendDereg the name is listed with an empty IP.
                        m_oUsers.AddName(sName, sIP);
                    }

                    if (SetDeviceInfo(nIndex, EvrerixConst.m_cnName, ""))
                    {
                        SetDeviceInfo(nIndex, EvrerixConst.m_cnAuth, EvrerixConst.m_cnAuthNone.ToString());

                        if (bSendDereg)
                        {
                            SetDeviceInfo(nIndex, EvrerixConst.m_cnChange, CurrentTime().ToString());
                        }

                        bResult = true;
                    }

                    // The table is marked modified even when clearing the name failed.
                    m_bModified = true;
                }

                if (bResult)
                {
                    if (bSendDereg)
                    {
                        byte[] aMsgRsp = new Byte[3];
                        aMsgRsp[0] = 0x00;
                        aMsgRsp[1] = 0x01;
                        aMsgRsp[2] = 0x36;
                        EvrerixARS.SendData(aMsgRsp, aMsgRsp.Length, sIP);
                    }
                } // if (bResult)
            }

            return bResult;
        }

        ///==========================================================
        /// <summary>
        /// Add a subscriber to the SU database. 
        /// </summary>
        /// <param name="sIP">IP Address</param>
        /// <param name="bUserCmd">indicator of message (true - user command, false - device command)</param>
        /// <param name="bEncMode">encoding mode</param>
        /// <param name="sID">subscriber ID</param>
        /// <param name="sName">subscriber/User name</param>
        /// <param name="sPwd">subscriber/User password</param>
        /// <param name="aMsgRsp">return response message</param>
        /// <param name="csbkCapable">CSBK Capable</param>
        /// <returns>length of the response message, 0 - no response</returns>
        ///==========================================================
        private int Registration(string sIP, bool bUserCmd, byte bEncMode, string sID, string sName, string sPwd, ref byte[] aMsgRsp, ref string csbkCapable)
        {
            // Computes the registration expiry, records the device or user through AddRec, and
            // writes the reply into aMsgRsp, returning its length. Returns 0 when aMsgRsp is null
            // or AddRec returned -1. The longest CSBK reply needs seven bytes.
            int result = 0;
            int nRegInterval = 0;  // Actual Registration Timeout
            int nNrOperatePerLOC = 0;
            int nRegTimeout = 0;  // Threshold Registration Timeout
            DateTime dtMaxEndTime = DateTime.MaxValue;

            int nResult = -1;

            // Only device commands get a registration timeout; for user commands the expiry stays
            // at DateTime.MaxValue.
            if (!bUserCmd)
            {
                nRegTimeout = EvrerixSettings.RegTimeout(false);
            }

            if (nRegTimeout > 0)
            {
                // RegTimeout is divided by 30, rounded up and capped at 128, and the expiry is now
                // plus nRegInterval*30 minutes plus DeregTimeout seconds. E.g. 95 gives 4, so the
                // record expires in 120 minutes plus the deregistration timeout.
                nRegInterval = nRegTimeout / 30;

                if (nRegTimeout % 30 > 0)
                {
                    nRegInterval++;
                }

                if (nRegInterval > 128)
                {
                    nRegInterval = 128;
                }

                int nDeregTimeout = EvrerixSettings.DeregTimeout();

                TimeSpan oVal = new TimeSpan(0, nRegInterval * 30, nDeregTimeout);

                dtMaxEndTime = EvrerixUtil.DateTimeNow() + oVal;
            }

            nRegTimeout = EvrerixSettings.RegTimeout(true);

            if (nRegTimeout > 0)
            {
                // The same rounding with units of 1800 and the same cap, e.g. 3601 gives 3;
                // replies with a user part carry this value.
                nNrOperatePerLOC = nRegTimeout / 1800;

                if (nRegTimeout % 1800 > 0)
                {
                    nNrOperatePerLOC++;
                }

                if (nNrOperatePerLOC > 128)
                {
                    nNrOperatePerLOC = 128;
                }
            }

            // A user command without a name skips AddRec and gets code 4.
            if (!bUserCmd || (sName != null && sName.Length > 0))
            {
                // always bind device ID and IP address (bUserCmd == false)
                // if user command, also bind subscriber name
                nResult = AddRec(sID, sIP, bEncMode, sName, sPwd, dtMaxEndTime.Ticks, bUserCmd);
            }
            else
            {   // no name provided in user cmd
                nResult = 4;
            }

            result = 0;

            // A reply is built only when the caller supplied a buffer and AddRec did not return
            // -1.
            if (aMsgRsp != null && nResult >= 0)
            {   // success
                aMsgRsp[0] = 0x00;
                // Byte 1 starts at 0x02 and becomes 0x04 when the device reported CSBK capability
                // "1"; the branches below may overwrite it.
                aMsgRsp[1] = 0x02;

                if (csbkCapable == "1")
                {   // for CSBK logon
                    aMsgRsp[1] = 0x04;
                }

                if (bUserCmd)
                {
                    #region User Reg Resp
                    // User replies are four bytes long. Codes 0 to 2 give the 0xB7 form carrying
                    // nNrOperatePerLOC; codes 3 to 5 give the 0xF7 form, whose last byte is 1 when
                    // a name was given. For any other code result stays 0.
                    switch (nResult)
                    {
                        case 0:
                        case 1:
                        case 2:
                            aMsgRsp[2] = 0xB7;
                            aMsgRsp[3] = System.Convert.ToByte(nNrOperatePerLOC);
                            result = 4;
                            break;

                        case 3:
                        case 4:
                        case 5:
                            aMsgRsp[2] = 0xF7;
                            if (!string.IsNullOrEmpty(sName))
                            {
                                aMsgRsp[3] = 0x01;
                            }
                            else
                            {
                                aMsgRsp[3] = 0x00;
                            }

                            result = 4;
                            break;
                    }
                    #endregion
                }
                else
                {
                    #region Device Reg Resp
                    byte bTagED = (byte)(bEncMode & 0x60);

                    // A device registration with no tag bits gets the plain four-byte reply with
                    // nRegInterval. That covers untagged messages and the single-string layout,
                    // whose encMode 0x1F has none.
                    if (nResult >= 0 && bTagED == 0)
                    {   // registration request without user name
                        aMsgRsp[2] = 0xBF;
                        aMsgRsp[3] = System.Convert.ToByte(nRegInterval);
                        result = 4;
                    }
                    else
                    {
                        // Tagged registrations pick the reply from the AddRec code, adjusted by
                        // whether this IP is still in the logged-off list. Code 0 becomes 5 when
                        // the IP is listed, or 1 when a name was sent; codes 1 and 2 become 5 when
                        // the IP is listed.
                        int nRespType = nResult;

                        if (nRespType == 0)
                        {
                            if (m_oUsers != null && m_oUsers.HasIP(sIP))
                            {   // user logoff, device registration request
                                nRespType = 5;
                            }
                            else if (!string.IsNullOrEmpty(sName))
                            {   // user logon request, device registration response
                                nRespType = 1;
                            }
                        }
                        else if ((nRespType == 1 || nRespType == 2) && m_oUsers != null && m_oUsers.HasIP(sIP))
                        {   // user logoff, device registration request
                            nRespType = 5;
                        }

                        // Code 5 drops the IP from the logged-off list and is then answered like
                        // code 3.
                        if (nRespType == 5)
                        {
                            if (m_oUsers != null && m_oUsers.HasIP(sIP))
                            {   // user never logged off
                                lock (this)
                                {
                                    m_oUsers.AddName("", sIP);
                                    m_bModified = true;
                                }
                            }

                            nRespType = 3;
                        }

                        switch (nRespType)
                        {
                            case 0:
                                // Accepted without a user: four bytes, or six with the CSBK pair
                                // when capability is "1", with byte 1 already 0x04 from above.
                                aMsgRsp[2] = 0xBF;
                                aMsgRsp[3] = System.Convert.ToByte(nRegInterval);
                                result = 4;

                                if (csbkCapable == "1")
                                {
                                    // for CSBK logon (CSBK required)
                                    aMsgRsp[4] = 0x10;
                                    aMsgRsp[5] = 0x80;
                                    result = 6;
                                }
                                break;

                            case 1:
                            case 2:
                                // User accepted: five bytes with byte 1 set to 0x03; bit 7 is set
                                // on the interval byte and nNrOperatePerLOC follows, so interval 4
                                // gives byte 3 = 0x84.
                                aMsgRsp[1] = 0x03;
                                aMsgRsp[2] = 0xBF;
                                aMsgRsp[3] = (byte)(0x80 | System.Convert.ToByte(nRegInterval));
                                aMsgRsp[4] = System.Convert.ToByte(nNrOperatePerLOC);
                                result = 5;
                                break;

                            case 3:
                            case 4:
                                // Refused: five bytes, or seven with the CSBK pair, and byte 1
                                // counts the bytes after it (3 or 5). Byte 3 is 0x81 when a name
                                // was sent, 0x80 otherwise.
                                aMsgRsp[1] = 0x03;

                                if (csbkCapable == "1")
                                {
                                    // for CSBK logon
                                    aMsgRsp[1] = 0x05;
                                }

                                aMsgRsp[2] = 0xFF;

                                if (!string.IsNullOrEmpty(sName))
                                {
                                    aMsgRsp[3] = 0x81;
                                }
                                else
                                {
                                    aMsgRsp[3] = 0x80;
                                }

                                aMsgRsp[4] = System.Convert.ToByte(nRegInterval);
                                result = 5;

                                if (csbkCapable == "1")
                                {   // for CSBK logon
                                    aMsgRsp[5] = 0x10;
                                    aMsgRsp[6] = 0x80;
                                    result = 7;
                                }
                                break;
                        } // switch    
                    }
                    #endregion    
                }
            } // if (aMsgRsp != null ...

            // Logged for every call, including those that built no reply.
            EvrerixLog.LogEventSU(bUserCmd ? "User Registration" : "Device Registration", sID, sIP);

            return result;
        }

        ///==========================================================
        /// <summary>
        /// Mark the subscriber/user as absent.
        /// </summary>        
        /// <param name="sIP">Subscriber/User IP</param>
        /// <param name="bUserCmd">Indicator of message</param>
        /// <returns>true - subscriber marked as absent, false - no change</returns>
        ///==========================================================
        private bool Deregistration(string sIP, bool bUserCmd)
        {// NULL == sID (from sIP), set as absent
            // sID stays empty, because the record is found by IP only.
            string sID = string.Empty;
            bool bResult = false;
            int nIndex;

            lock (this)
            {
                nIndex = RecordID(sIP);

                // True only when MarkAsAbsent changed the record; an unknown IP gives false.
                if (nIndex >= 0 && MarkAsAbsent(nIndex, false))
                {
                    bResult = true;
                }
            }

            EvrerixLog.LogEventSU(bUserCmd ? "User Deregistration" : "Device Deregistration", sID, sIP);

            return bResult;
        }

        ///==========================================================
        /// <summary>
        /// Handle an acknowledgement from a device.
        /// </summary>
        /// <param name="sIP">Resposinding device's IP</param>
        /// <param name="bUserCmd">True - user command, False - device ccommand</param>
        /// <returns></returns>
        ///==========================================================
        private bool DeviceAck(string sIP, bool bUserCmd)
        {
            string sID = string.Empty;
            bool bResult = false;

            if (bUserCmd)
            {
                lock (this)
                {
                    // User acknowledgement: AddName with an empty name drops this IP from the
                    // logged-off list, and its result is returned; the ID is looked up only for
                    // the log.
                    if (m_oUsers != null)
                    { // RemoveIP(IP)
                        bResult = m_oUsers.AddName("", sIP);
                        m_bModified = true;
                    }

                    if (EvrerixLog.IsLoggingSU())
                    {
                        sID = DeviceInfo(RecordID(sIP), EvrerixConst.m_cnL2ID);
                    }
                }

                EvrerixLog.LogEventSU("User Deregistration Acknowledgement", sID, sIP);
            }
            else
            {
                lock (this)
                {
                    // A device acknowledgement matters only for a query-pending record: an expired
                    // one is marked absent and true is returned, otherwise it becomes present and
                    // false is returned. The table is marked modified either way; other states are
                    // left alone.
                    int nIndex = RecordID(sIP);

                    if (nIndex >= 0)
                    {
                        sID = DeviceInfo(nIndex, EvrerixConst.m_cnL2ID);

                        int nCurrent = DeviceState(nIndex);

                        if (nCurrent == EvrerixConst.m_cnPending)
                        {   // query pending
                            // Uses NowTicks directly, so the event-time floor in CurrentTime does
                            // not apply here.
                            if (ExpireTime(nIndex) <= EvrerixUtil.NowTicks())
                            {   // registration has expired
                                MarkAsAbsent(nIndex, false);
                                bResult = true;
                            }
                            else
                            {
                                ChangeDeviceState(nIndex, true);
                            }

                            m_bModified = true;
                        }
                    }
                }

                EvrerixLog.LogEventSU("Query Acknowledgement", sID, sIP);
            }

            return bResult;
        }

        ///==========================================================
        /// <summary>
        /// number of elements in SU database.
        /// </summary>
        /// <returns>number of elements in SU database</returns>
        ///==========================================================
        private int DeviceCount()
        {
            // Callers hold the lock; DeviceCountEx is the locking form.
            if (m_oFileDB != null)
            {
                return m_oFileDB.DeviceCount();
            }

            return 0;
        }

        ///==========================================================
        /// <summary>
        /// number of active users in SU database.
        /// </summary>
        /// <returns>number of active users in SU database</returns>
        ///==========================================================
        public int ActiveUsers()
        {
            // Counts present records that hold a name; three present records of which one is
            // named, plus one absent named record, give 1.
            int result = 0;
            string sName;

            lock (this)
            {
                for (int i = DeviceCount() - 1; i >= 0; i--)
                {
                    if (IsPresent(i))
                    {
                        sName = DeviceInfo(i, EvrerixConst.m_cnName);

                        if (sName.Length > 0)
                        {
                            result++;
                        }
                    }
                }
            }

            return result;
        }

        private int LogoffCount()
        {
            // Size of the logged-off user list; 0 after Dispose.
            if (m_oUsers != null)
            {
                return m_oUsers.UsersCount();
            }

            return 0;
        }

        private int RecordID(string sIP)
        {
            return RecordID(sIP, EvrerixConst.m_cnIP);
        }

        ///==========================================================
        /// <summary>
        /// Search for a given key's table index.
        /// </summary>
        /// <param name="sKey">key value</param>
        /// <param name="nTag">indicator of key type (0 - device ID, 1 - IP address, 3 - user name)</param>
        /// <returns>
        /// index of subscriber/user/IP that match given key, -1 if matching record not found
        /// </returns>
        ///==========================================================
        private int RecordID(string sKey, int nTag)
        {
            int nResult = -1;

            // Returns -1 both when nothing matches and after Dispose; callers treat any negative
            // index as not found.
            if (m_oFileDB != null)
            {
                nResult = m_oFileDB.RecordID(sKey, nTag);
            }

            return nResult;
        }

        ///==========================================================
        /// <summary>
        /// Get the record information from given device table index.
        /// </summary>
        /// <param name="nIndex">device index</param>
        /// <param name="nTag">indicator of value type</param>
        /// <returns>string value of the specified information, empty if no record found</returns>
        ///==========================================================
        private string DeviceInfo(int nIndex, int nTag)
        {
            if (m_oFileDB != null)
            {
                return m_oFileDB.DeviceInfo(nIndex, nTag);
            }

            return string.Empty;
        }

        ///==========================================================
        /// <summary>
        /// Get the record information from given subscriber ID.
        /// </summary>
        /// <param name="sKey">subscriber ID</param>
        /// <param name="nTag">indicator of value type</param>
        /// <returns>string value of the specified information, empty if no record found</returns>
        ///==========================================================
        public string DeviceInfo(string sKey, int nTag)
        {
            // Takes no lock; DeviceInfoEx(string, int) is the locking form.
            string sResult = string.Empty;

            if (m_oFileDB != null)
            {
                sResult = m_oFileDB.DeviceInfo(sKey, nTag);
            }

            return sResult;
        }

        private bool SetDeviceInfo(int nIndex, int nTag, string sValue)
        {
            bool bResult = false;

            // Returns the store's answer, and only a successful write sets the dirty flag, so the
            // Update* helpers that set it again change nothing.
            if (m_oFileDB != null && m_oFileDB.SetDeviceInfo(nIndex, nTag, sValue))
            {
                bResult = true;
            }

            if (bResult)
            {
                m_bModified = true;
            }

            return bResult;
        }

        private int DeviceState(int nIndex)
        {
            // The status is stored as decimal text and parsed with Convert.ToInt32.
            return System.Convert.ToInt32(DeviceInfo(nIndex, EvrerixConst.m_cnStatus));
        }

        private void ChangeDeviceState(int nIndex, bool bPresent)
        {
            // A pending record whose query time is still "0" (DateTime.MinValue.Ticks) is leaving
            // the queue, so the count drops by one; e.g. 3 outstanding, one such record made
            // present, leaves 2.
            if (m_nQueryNo > 0 && DeviceState(nIndex) == EvrerixConst.m_cnPending)
            {
                string sTemp = DeviceInfo(nIndex, EvrerixConst.m_cnQuery);
                if (sTemp == DateTime.MinValue.Ticks.ToString())
                {
                    m_nQueryNo--;
                }
            }

            // Any state other than present becomes absent; this method never sets pending or
            // unknown.
            if (bPresent)
            {
                SetDeviceInfo(nIndex, EvrerixConst.m_cnStatus, EvrerixConst.m_cnPresent.ToString());
                return;
            }

            SetDeviceInfo(nIndex, EvrerixConst.m_cnStatus, EvrerixConst.m_cnAbsent.ToString());
        }

        private bool IsPresent(int nIndex)
        {
            return EvrerixConst.IsPresentState(DeviceState(nIndex));
        }

        private long DeviceTime(int nIndex, int nTag)
        {
            // Only the change, expire and query fields hold tick values; any other tag returns 0
            // without parsing.
            switch (nTag)
            {
                case EvrerixConst.m_cnChange:  // Change Time
                case EvrerixConst.m_cnExpire:  // Expire Time
                case EvrerixConst.m_cnQuery:  // Query Time
                    return System.Convert.ToInt64(DeviceInfo(nIndex, nTag));

                default:
                    return 0;
            }
        }

        private long ExpireTime(int nIndex)
        {
            // An expiry of DateTime.MaxValue ticks never passes in the checks against CurrentTime.
            return DeviceTime(nIndex, EvrerixConst.m_cnExpire);
        }

        private void Add(string sID, string sIP, string sType, string sName, string sTG, string sStartTime, string sEndTime, string sAuth, bool bReg)
        {
            // bUpdate is the store's report; only then, and only in query mode, does the new
            // record add an outstanding query.
            bool bUpdate = false;

            if (m_oFileDB != null)
            {
                bUpdate = m_oFileDB.Add(sID, sIP, sType, sName, sTG, sStartTime, sEndTime, sAuth, bReg);
                // The table is marked modified whether or not the store reported an update.
                m_bModified = true;
            }

            if (bUpdate && EvrerixSettings.QueryMode())
            {
                m_nQueryNo++;
            }
        }

        private void Remove(int nIndex)
        {
            // The same queue bookkeeping as ChangeDeviceState, done before removal while the index
            // still refers to this record.
            if (m_nQueryNo > 0 && DeviceState(nIndex) == EvrerixConst.m_cnPending)
            {
                string sTemp = DeviceInfo(nIndex, EvrerixConst.m_cnQuery);
                if (sTemp == DateTime.MinValue.Ticks.ToString())
                {
                    m_nQueryNo--;
                }
            }

            if (m_oFileDB != null)
            {
                m_oFileDB.Remove(nIndex);
            }

            m_bModified = true;
        }

        #region protected function
        ///==========================================================
        /// <summary>
        /// number of elements in SU database (Thread-Safe version).
        /// </summary>
        /// <returns>number of elements in SU database</returns>
        ///==========================================================
        public int DeviceCountEx()
        {
            // Locking wrapper for callers outside the lock; because lock(this) is re-entrant,
            // calling it while holding the lock also works.
            int nResult = 0;

            lock (this)
            {
                nResult = DeviceCount();
            }

            return nResult;
        }

        public int LogoffCountEx()
        {
            int nResult = 0;

            lock (this)
            {
                nResult = LogoffCount();
            }

            return nResult;
        }

        private int RecordIDEx(string sKey, int nTag)
        {
            int nResult = -1;

            lock (this)
            {
                // Locking wrapper around the key lookup.
                nResult = RecordID(sKey, nTag);
            }

            return nResult;
        }

        ///==========================================================
        /// <summary>
        /// Get the record information from given device table index (thread safe). 
        /// </summary>
        /// <param name="nIndex">device index</param>
        /// <param name="nTag">indicator of value type</param>
        /// <returns>string value of the specified information, empty if no record found</returns>
        ///==========================================================
        public string DeviceInfoEx(int nIndex, int nTag)
        {
            string sResult = string.Empty;

            lock (this)
            {
                // Locking wrapper around the index lookup.
                sResult = DeviceInfo(nIndex, nTag);
            }

            return sResult;
        }

        ///==========================================================
        /// <summary>
        /// Get the record information from given subscriber ID.
        /// </summary>
        /// <param name="sKey">subscriber ID</param>
        /// <param name="nTag">indicator of value type</param>
        /// <returns>string value of the specified information, empty if no record found</returns>
        ///==========================================================
        public string DeviceInfoEx(string sKey, int nTag)
        {
            string sResult = string.Empty;

            lock (this)
            {
                sResult = DeviceInfo(sKey, nTag);
            }

            return sResult;
        }

        private void AddEx(string sID, string sIP, string sType, string sName, string sTG, string sStartTime, string sEndTime, string sAuth, bool bReg)
        {
            lock (this)
            {
                // Locking wrapper around Add, so the query count and the store change together.
                Add(sID, sIP, sType, sName, sTG, sStartTime, sEndTime, sAuth, bReg);
            }
        }

        public void RemoveEx(int nIndex)
        {
            lock (this)
            {
                // Indices outside the table are ignored; the bounds are checked under the same
                // lock as the removal.
                if (nIndex >= 0 && nIndex < DeviceCount())
                {
                    Remove(nIndex);
                }
            }
        }

        public void Trace()
        {
            // Logs the count, traces the store under the lock only when it holds records, then
            // traces the user list outside the lock.
            int nNoDevice = DeviceCountEx();

            EvrerixLog.TraceMessage("SU database: " + nNoDevice.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);

            if (nNoDevice > 0)
            {
                lock (this)
                {
                    if (m_oFileDB != null)
                    {
                        m_oFileDB.Trace();
                    }
                }
            }
            if (m_oUsers != null)
            {
                m_oUsers.Trace();
            }
        }

        public static void TraceDB()
        {
            // Static, so the store type can be traced without an instance.
            EvrerixLog.TraceMessage("SU database type: Encoded File", PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);

            EvrerixEncSU.TraceDB();
        }
        #endregion

        #region for operation

        private bool UpdateUserName(int nIndex, string sName)
        {
            bool bResult = false;

            // SetDeviceInfo has already set the dirty flag on success; the result is true only
            // when the store accepted the name.
            if (SetDeviceInfo(nIndex, EvrerixConst.m_cnName, sName))
            {
                m_bModified = true;
                bResult = true;
            }

            return bResult;
        }

        private bool UpdateChangeTime(int nIndex)
        {
            bool bResult = false;

            // Stamps the change time with CurrentTime, so it is never earlier than the latest
            // event time.
            if (SetDeviceInfo(nIndex, EvrerixConst.m_cnChange, CurrentTime().ToString()))
            {
                m_bModified = true;
                bResult = true;
            }

            return bResult;
        }

        private bool UpdateMaxEndTime(int nIndex)
        {
            bool bResult = false;
            DateTime dtMaxEndTime = DateTime.MaxValue;

            // An expiry at DateTime.MaxValue ticks never passes, so Update and StatusInfo never
            // expire this record by time.
            if (SetDeviceInfo(nIndex, EvrerixConst.m_cnExpire, dtMaxEndTime.Ticks.ToString()))
            {
                m_bModified = true;
                bResult = true;
            }

            return bResult;
        }

        private bool UpdateExpireTime(int nIndex)
        {
            bool bResult = false;
            long nCurrentTime = CurrentTime();

            // An expiry of now makes StatusInfo and the next Update pass treat the record as
            // expired.
            if (SetDeviceInfo(nIndex, EvrerixConst.m_cnExpire, nCurrentTime.ToString()))
            {
                m_bModified = true;
                bResult = true;
            }

            return bResult;
        }

        private bool UpdateToPresent(int nIndex)
        {
            bool bResult = false;

            // Writes the status field directly, skipping the query-count step that
            // ChangeDeviceState performs.
            if (SetDeviceInfo(nIndex, EvrerixConst.m_cnStatus, EvrerixConst.m_cnPresent.ToString()))
            {
                m_bModified = true;
                bResult = true;
            }

            return bResult;
        }

        private bool UpdateToAbsent(int nIndex)
        {
            bool bResult = false;

            // Writes the absent status directly, likewise skipping the query-count step.
            if (SetDeviceInfo(nIndex, EvrerixConst.m_cnStatus, EvrerixConst.m_cnAbsent.ToString()))
            {
                m_bModified = true;
                bResult = true;
            }

            return bResult;
        }

        #endregion for operation

        #region restDummy class

        /// <summary>
        /// Creates a record for a device known only by IP; FentevexTLVParser.DecodeDeviceID
        /// supplies the ID, 0 meaning none. It runs a device registration with no name and discards
        /// the reply buffer, so nothing is sent. Returns true whenever an ID was found, even if
        /// AddRec refused the record, so callers look the IP up again.
        /// </summary>
        public override bool AddNewDevice(string sDevIP)
        {
            bool bResults = false;

            // 0x20 is the power-up tag pattern, but a new record keeps only the low five bits, so
            // its type is stored as "00".
            byte bEncMode = 0x20;
            // Ten bytes covers the seven bytes Registration writes at most.
            byte[] aMsgRsp = new Byte[10];
            string strCsbk = string.Empty;
            int ID = FentevexTLVParser.DecodeDeviceID(sDevIP);
            if (ID != 0)
            {   // device ID exists
                Registration(sDevIP, false, bEncMode, ID.ToString(), null, null, ref aMsgRsp, ref strCsbk);
                bResults = true;
            }

            return bResults;
        }

        ///==========================================================
        /// <summary>
        /// Remove a subscriber record from the SU list and return its last state.
        /// </summary>
        /// <param name="sDevID">subscriber ID</param>
        /// <param name="bNotify">true if the SU was not offline, otherwise false</param>
        /// <param name="bStateSU">SU presence state</param>
        /// <param name="nChangeTime">Change time of state</param>
        /// <param name="sIP">IP address</param>
        /// <param name="sName">DeviceName</param>
        ///==========================================================
        public override void DeleteSURecord(string sDevID,
                                            ref string sID, ref string sIP, ref string sName, ref string sTG, ref string sCsbkCapable,
                                            ref bool bNotify, ref byte bStateSU, ref long nChangeTime)
        {
            // Reads the record's final status and fields, its change time and its stored CSBK
            // flag, then removes it, all under one lock. An unknown ID leaves bNotify false and
            // bStateSU 0, with the other outputs unchanged.
            bool bChanged = false;
            bNotify = false;
            bStateSU = 0;

            lock (this)
            {
                int nRecd = RecordID(sDevID, EvrerixConst.m_cnL2ID);
                if (nRecd >= 0)
                {
                    ManagedSqliteClass sqlDB = new ManagedSqliteClass();

                    // Called with a 0..0 window for its outputs; it also marks an expired record
                    // absent just before the removal.
                    bStateSU = StatusInfo(nRecd, 0, 0, ref bChanged, ref sID, ref sIP, ref sName, ref sTG);

                    if (sID != null && sIP != null)
                    {
                        nChangeTime = DeviceTime(nRecd, EvrerixConst.m_cnChange);
                        // The flag is read from SQLite while the record still exists; the ID must
                        // parse as an Int32.
                        sCsbkCapable = sqlDB.readSqlCsbk(EvrerixService.getmobilityDBstatus(), System.Convert.ToInt32(sID)).ToString();
                        Remove(nRecd);

                        // Only a record in the unknown state is removed without notification.
                        if (bStateSU == EvrerixConst.m_cbUnknownSt)
                        {
                            bNotify = false;
                        }
                        else
                        {
                            bNotify = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes the device at sDevIP present with a never-expiring registration: an unknown IP is
        /// registered through AddNewDevice first, and an offline record is switched to present.
        /// Returns true when the writes succeed or the device is already online; bModified is only
        /// ever set to true here, never cleared.
        /// </summary>
        public override bool UpdateToPresentByWatcher(string sDevIP, ref bool bModified)
        {
            bool bResult = false;
            int restDummyIndex;

            lock (this)
            {
                restDummyIndex = RecordID(sDevIP);

                if (restDummyIndex < 0)
                {
                    if (AddNewDevice(sDevIP))
                    {
                        restDummyIndex = RecordID(sDevIP);
                        if (restDummyIndex >= 0)
                        {
                            bResult = UpdateMaxEndTime(restDummyIndex);
                            bModified = true;
                        }
                    }
                }
                else if (!IsPresent(restDummyIndex))
                {   // offline
                    bResult = UpdateToPresent(restDummyIndex);
                    // & rather than && runs all three updates even after one fails, and the result
                    // is their conjunction.
                    bResult &= UpdateMaxEndTime(restDummyIndex);
                    bResult &= UpdateChangeTime(restDummyIndex);
                    bModified = true;
                }
                else if (IsPresent(restDummyIndex))
                {   // online
                    // Already online, so nothing is written.
                    bResult = true;
                }
            }

            return bResult;
        }

        /// <summary>
        /// Marks a present device absent, with its expiry and change time set to now; an unknown or
        /// already-absent IP returns true with nothing changed.
        /// </summary>
        public override bool UpdateToAbsentByWatcher(string sDevIP, ref bool bModified)
        {
            bool bResult = true;
            int restDummyIndex;

            lock (this)
            {
                restDummyIndex = RecordID(sDevIP);
                if (restDummyIndex >= 0 && IsPresent(restDummyIndex))
                {   // online
                    // ChangeDeviceState also uncounts a query-pending device whose query was not
                    // yet sent.
                    ChangeDeviceState(restDummyIndex, false);
                    // The result reflects only the expiry and change-time writes.
                    bResult &= UpdateExpireTime(restDummyIndex);
                    bResult &= UpdateChangeTime(restDummyIndex);
                    bModified = true;
                }
            }

            return bResult;
        }

        /// <summary>
        /// With an IP, the name is cleared only when it equals sName; a different name returns
        /// false with nothing changed, while an empty name or an unknown IP returns true. Without
        /// an IP, the record is found by name.
        /// </summary>
        public override bool UserLogoutByWatcher(string sDevIP, string sName, ref bool bModified)
        {
            bool bResult = false;
            int restDummyIndex;
            string sAccountName;

            lock (this)
            {
                restDummyIndex = -1;
                if (!string.IsNullOrEmpty(sDevIP))
                {
                    restDummyIndex = RecordID(sDevIP);
                    if (restDummyIndex >= 0)
                    {
                        sAccountName = DeviceInfo(restDummyIndex, EvrerixConst.m_cnName);
                        if (!string.IsNullOrEmpty(sAccountName))
                        {
                            // string == is ordinal and case-sensitive, so in non-case-sensitive
                            // mode sName must match the upper-cased stored form.
                            if (sName == sAccountName)
                            {
                                bResult = UpdateUserName(restDummyIndex, "");
                                bResult &= UpdateChangeTime(restDummyIndex);
                                bModified = true;
                            }
                        }
                        else
                        {
                            bResult = true;
                        }
                    }
                    else
                    {
                        bResult = true;
                    }
                }
                else
                {
                    restDummyIndex = RecordID(sName, EvrerixConst.m_cnName);

                    if (restDummyIndex >= 0)
                    {
                        bResult = UpdateUserName(restDummyIndex, "");
                        bResult &= UpdateChangeTime(restDummyIndex);
                        bModified = true;
                    }
                    else
                    {
                        bResult = true;
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Binds sName to the device at sDevIP. The name is first cleared from a record at another
        /// IP, then set on this IP's record; AddNewDevice creates the record first when the IP is
        /// unknown.
        /// </summary>
        public override bool UserLogin(string sDevIP, string sName, ref bool bModified)
        {
            string sStoredIP;
            string sDeviceName;

            bool bResult = true;
            int restDummyIndex;

            lock (this)
            {
                restDummyIndex = RecordID(sName, EvrerixConst.m_cnName);

                if (restDummyIndex >= 0)
                {
                    sStoredIP = DeviceInfo(restDummyIndex, EvrerixConst.m_cnIP);

                    // When the name already sits on this IP, this step does nothing.
                    if (sStoredIP != sDevIP)
                    {   // other IP device
                        bResult &= UpdateUserName(restDummyIndex, "");
                        bResult &= UpdateChangeTime(restDummyIndex);
                        bModified = true;
                    }
                }

                // If clearing the old binding failed, the new one is not attempted and false is
                // returned.
                if (bResult)
                {   // user change
                    restDummyIndex = RecordID(sDevIP);

                    if (restDummyIndex < 0)
                    {
                        if (AddNewDevice(sDevIP))
                        {
                            restDummyIndex = RecordID(sDevIP);
                            if (restDummyIndex >= 0)
                            {
                                // A device created only for a login starts absent with its expiry
                                // at now, so it is not reported present until something else marks
                                // it so.
                                bResult &= UpdateToAbsent(restDummyIndex);
                                bResult &= UpdateExpireTime(restDummyIndex);
                                bResult &= UpdateUserName(restDummyIndex, sName);
                                bModified = true;
                            }
                        }
                    }
                    else
                    {
                        sDeviceName = DeviceInfo(restDummyIndex, EvrerixConst.m_cnName);
                        // An unchanged name writes nothing and leaves bModified alone.
                        if (sDeviceName != sName)
                        {
                            bResult &= UpdateUserName(restDummyIndex, sName);
                            bResult &= UpdateChangeTime(restDummyIndex);
                            bModified = true;
                        }
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Clears the name on the device at sDevIP and stamps its change time; an unknown IP or a
        /// device without a name returns true with nothing changed.
        /// </summary>
        public override bool UserLogout(string sDevIP, ref bool bModified)
        {
            bool bResult = false;
            int restDummyIndex;
            string sAccountName;

            lock (this)
            {
                restDummyIndex = RecordID(sDevIP);
                if (restDummyIndex >= 0)
                {
                    sAccountName = DeviceInfo(restDummyIndex, EvrerixConst.m_cnName);
                    if (!string.IsNullOrEmpty(sAccountName))
                    {
                        bResult = UpdateUserName(restDummyIndex, "");
                        bResult &= UpdateChangeTime(restDummyIndex);
                        bModified = true;
                    }
                    else
                    {
                        bResult = true;
                    }
                }
                else
                {
                    bResult = true;
                }
            }

            return bResult;
        }
        #endregion
    }
}
