/*
 * Keeps a lock-protected list of watchers and routes subscription requests and change
 * notifications to them. Subscribe looks for an existing entry equal to the incoming watcher and
 * then replaces it, adds the newcomer or rejects it. It sends that watcher its notifications only
 * after the lock is released. The Notify overloads and BuildActivityRelationShip walk the list
 * from the last index down under the same lock, so Remove can drop entries that are no longer
 * accepted without skipping any. Add and Remove set m_bModified, and Remove disposes the watcher
 * it takes out.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace CalveDex
{
    // List of watchers
    [CLSCompliant(false)]
    public class EvrerixWatcherList : System.IDisposable
    {
        // size increment
        private const int m_nChunk = 32;

        // list of subscribers
        private ArrayList m_oWatcherList;

        // modified flag
        protected bool m_bModified;

        // constructor
        public EvrerixWatcherList()
        {
            // Capacity starts at m_nChunk (32) so the first 32 adds need no regrowth. The real
            // limit on size is EvrerixSettings.MaxNoWatchers(), which Add checks.
            m_oWatcherList = new ArrayList();
            m_oWatcherList.Capacity = m_nChunk;
        }

        // release watchers
        public void Dispose()
        {
            // Each watcher is disposed, last index first, but the entries stay in the list.
            if (m_oWatcherList != null)
            {
                for (int i = m_oWatcherList.Count - 1; i >= 0; i--)
                {
                    Watcher(i).Dispose();
                }
            }
        }

        // get count
        public int GetCount()
        {
            // Returns 0 when the list is null; the count is read under the lock so it matches the
            // list at one moment.
            int nCount = 0;
            lock (this)
            {
                if (m_oWatcherList != null)
                {
                    nCount = m_oWatcherList.Count;
                }
            }
            return nCount;
        }

        /// <summary>
        /// No range check: callers pass an index already tested against Count, and a wrong index
        /// throws from ArrayList.
        /// </summary>
        private EvrerixWatcher Watcher(int nIndex)
        {
            return (EvrerixWatcher)m_oWatcherList[nIndex];
        }

        // get watcher
        public EvrerixWatcher GetWatcher(int nIndex)
        {
            // Any index outside 0..Count-1 gives null; for a list of 5, GetWatcher(5) and
            // GetWatcher(-1) both return null.
            if ((nIndex >= 0) &&
                (m_oWatcherList != null) &&
                (nIndex < m_oWatcherList.Count))
            {
                return Watcher(nIndex);
            }
            return null;
        }

        // subscribe    
        public bool Subscribe(ref EvrerixWatcher oWatcher, ref EvrerixSU oSU, long nUpdateTime)
        {
            // The result is true only when the watcher ended up in the list; keep-alive,
            // unsubscribing, rejected and list-full cases all return false.
            bool bAccepted = false;
            if ((oWatcher != null) && (m_oWatcherList != null))
            {
                bool bNotifyResult = true;
                bool bUnsubscribing = false;

                // A watcher that reports false here still goes through the match search below, so
                // an equal entry can be replaced or removed, but the new watcher itself is never
                // added.
                if (false == oWatcher.Subscribe())
                {
                    // not allowed
                    bUnsubscribing = true;
                }

                // A keep-alive request only gets NotifyEx and never searches or changes the list.
                if (true == oWatcher.IsKeepAlive())
                {
                    // keep alive
                    oWatcher.NotifyEx();
                }
                else if (true == oWatcher.IsSubscription())
                {
                    // subscription
                    bool bNeedSendingActNotification = false;
                    lock (this)
                    {
                        if (EvrerixSettings.isDebugLock())
                        {
                            EvrerixLog.Info(String.Format("Subscribe: FentevexWatcherList lock start"));
                        }

                        int nIndex = -1;
                        // Both branches yield the index of the first entry that compares equal to
                        // the new watcher, or -1 when none does.
                        if (EvrerixConst.WatcherFindMode())
                        {
                            nIndex = m_oWatcherList.IndexOf(oWatcher);
                        }
                        else
                        {
                            for (int i = 0; i < m_oWatcherList.Count; i++)
                            {
                                if (Watcher(i).Equals(oWatcher))
                                {
                                    nIndex = i;
                                    break;
                                }
                            }
                        }
                        if (nIndex >= 0)
                        {
                            // With a match, the new watcher is rejected and the old entry kept
                            // only if it is not terminated, its activity subscription refreshes
                            // against the old one and the two activity subscriptions differ.
                            // Otherwise the new watcher takes over from the old one and the old
                            // entry is removed and disposed.
                            if ((false == oWatcher.IsTerminated()) &&
                                true == oWatcher.RefreshActivitySubscription(Watcher(nIndex)) &&
                                false == oWatcher.SameActivitySubscription(Watcher(nIndex)))
                            {
                                oWatcher.Reject();
                            }
                            else
                            {
                                // A true result from Replace suppresses the normal result
                                // notification; NotifyEx is sent instead further down.
                                if (oWatcher.Replace(Watcher(nIndex)))
                                {
                                    // not need to notify
                                    bNotifyResult = false;
                                }
                                // remove old watcher
                                Remove(nIndex);
                            }
                        }
                        else
                        {
                            // preserve the flag in case a new terminated subscription
                            bNeedSendingActNotification = true;
                        }

                        // bRemoveMatches is false because any matching entry was already dealt
                        // with above.
                        if (false == bUnsubscribing && oWatcher.IsAccepted())
                        {
                            // add watcher but do not remove matching watchers
                            // Or the new terminated subscription
                            bAccepted = Add(ref oWatcher, false);
                            // Add fails when the list already holds
                            // EvrerixSettings.MaxNoWatchers() entries.
                            if (false == bAccepted)
                            {
                                // list is full or there is some other problem
                                oWatcher.Reject();
                            }
                            else if (oWatcher.IsAccepted())
                            {
                                // Only a watcher with no previous match, meaning a brand-new
                                // subscription, gets its activity records updated, and this still
                                // happens under the lock.
                                if (bNeedSendingActNotification)
                                {
                                    oWatcher.UpdateWatcherForActivityRecords();
                                }
                            }
                        }

                        if (EvrerixSettings.isDebugLock())
                        {
                            EvrerixLog.Info(String.Format("Subscribe: FentevexWatcherList lock end"));
                        }
                    }

                    // From here on the lock is released, so the notifications below can run
                    // without blocking other list operations.
                    if (oWatcher.IsRejected())
                    {
                        bNotifyResult = false;
                    }

                    if (true == bNotifyResult)
                    {
                        // asynchronous notification
                        oWatcher.Notify(ref oSU, true, nUpdateTime);
                        // mobility notification
                        oWatcher.NotifyMobility();

                        bool bImmediateNotification = false;
                        // An immediate activity notification is sent only for a new subscription
                        // that arrives already terminated.
                        if (bNeedSendingActNotification && oWatcher.IsTerminated())
                        {
                            bImmediateNotification = true;
                        }

                        // Immediately notify for immedate notification
                        oWatcher.NotifyActivity(bImmediateNotification);
                    }
                    else
                    {
                        // Reached when Replace returned true or the watcher was rejected.
                        oWatcher.NotifyEx();
                    }
                }

                // abandon if not a subscription
                if ((false == oWatcher.IsSubscription()) || (false == oWatcher.IsAccepted()))
                {
                    // fatal error
                    oWatcher.Dispose();
                }
            }
            // Watchers that are not accepted subscriptions have been disposed by the check just
            // above, so with a false result the caller's reference may point to a disposed
            // watcher.
            return bAccepted;
        }

        // notify
        public void Notify(
           ref EvrerixSU oSU, long nUpdateTime)
        {
            // The power-up list is read before any watcher is notified, and the same list is
            // passed to ResetPowerUp after the loop.
            StringCollection oPowerUpList = null;
            if (oSU != null)
            {
                // make local copy of power-up record
                oPowerUpList = oSU.PowerUpList();
            }

            lock (this)
            {
                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("Notify1: FentevexWatcherList lock start"));
                }
                // While the static IsNotifyEnabled flag is false nothing is notified and no entry
                // is removed.
                if ((m_oWatcherList != null) && (true == EvrerixWatcher.IsNotifyEnabled()))
                {
                    // notify each subscriber
                    for (int i = m_oWatcherList.Count - 1; i >= 0; i--)
                    {
                        EvrerixWatcher oWatcher = Watcher(i);
                        // When the expiry check returns true, the regular notification is skipped.
                        // In both cases an entry that is no longer accepted is removed. Walking
                        // backwards keeps this correct: with 3 entries, removing index 2 leaves
                        // indexes 0 and 1 still to visit unchanged.
                        if (oWatcher.CheckAndNotifySubscriptionExpired() == false)
                        {
                            oWatcher.Notify(ref oSU, false, nUpdateTime);
                        }
                        if (oWatcher.IsAccepted() == false)
                        {
                            Remove(i);
                        }
                    }
                }
                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("Notify1: FentevexWatcherList lock end"));
                }
            }

            // With a null oSU there was no power-up list to take, so no reset is done.
            if (oSU != null)
            {
                // reset power up record  
                oSU.ResetPowerUp(ref oPowerUpList);
            }
            oPowerUpList = null;
        }

        public void Notify(string sObject, bool mobilityUpdate, 
            object mobParms)
        {
            byte nServiceID;

            // notify each subscriber
            lock (this)
            {
                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("Notify2 mobility: FentevexWatcherList lock start"));
                }
                if ((m_oWatcherList != null) && (true == EvrerixWatcher.IsNotifyEnabled()))
                {
                    for (int i = m_oWatcherList.Count - 1; i >= 0; i--)
                    {
                        EvrerixWatcher oWatcher = Watcher(i);
                        // The flag only picks the event code, update or delete; both paths call
                        // the same Notify overload.
                        if (mobilityUpdate)
                        {
                            // mobility presence service
                            nServiceID = EvrerixConst.m_cbMobilityUpdateEv;
                            oWatcher.Notify(sObject, nServiceID, false);
                        }
                        else
                        {
                            // mobility delete service
                            nServiceID = EvrerixConst.m_cbMobilityDeleteEv;
                            oWatcher.Notify(sObject, nServiceID, false);
                        }
                        
                        if (oWatcher.IsAccepted() == false)
                        {
                            Remove(i);
                        }
                    }
                }
                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("Notify2 mobility: FentevexWatcherList lock end"));
                }
            }
        }

        public void Notify(
             string sObject,
             string sID,
             string sIP,
             string sName,
             string sTG,
             long nChangeTime,
             string sCsbkCapable)
        {
            // notify each subscriber
            lock (this)
            {
                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("Notify3: FentevexWatcherList lock start"));
                }
                if ((m_oWatcherList != null) && (true == EvrerixWatcher.IsNotifyEnabled()))
                {
                    for (int i = m_oWatcherList.Count - 1; i >= 0; i--)
                    {
                        EvrerixWatcher oWatcher = Watcher(i);
                        // Each watcher receives the same field values; after the call, entries
                        // that are no longer accepted are dropped as in the other overloads.
                        oWatcher.Notify(sObject, sID, sIP, sName, sTG, nChangeTime, sCsbkCapable);
                        if (oWatcher.IsAccepted() == false)
                        {
                            Remove(i);
                        }
                    }
                }
                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("Notify3: FentevexWatcherList lock end"));
                }
            }
        }

        // begin protected methods

        // add watcher
        protected bool Add(ref EvrerixWatcher oWatcher, bool bRemoveMatches)
        {
            // Returns false for a null watcher, a null list or a full list.
            bool bAccepted = false;
            if ((oWatcher != null) && (m_oWatcherList != null))
            {
                // With bRemoveMatches, every existing equal entry is removed and disposed first,
                // so the size check below counts the list without them.
                if (bRemoveMatches)
                {
                    // remove all previous watchers matching this one
                    for (int i = m_oWatcherList.Count - 1; i >= 0; i--)
                    {
                        if (oWatcher.Equals(Watcher(i)))
                        {
                            Remove(i);
                        }
                    }
                }

                // The count must be strictly below the limit; with a limit of 100, the
                // hundred-and-first watcher is refused.
                if (m_oWatcherList.Count < EvrerixSettings.MaxNoWatchers())
                {
                    // Inserting at index 0 moves every existing entry up by one; the Notify loops
                    // run from the last index, so front entries are visited last.
                    if (oWatcher.HasNameTag())
                    {
                        // notify present subscribers first
                        m_oWatcherList.Insert(0, oWatcher);
                    }
                    else
                    {
                        m_oWatcherList.Add(oWatcher);
                    }
                    // mark modified
                    m_bModified = true;
                    // log event
                    if (EvrerixLog.IsLoggingWatcher())
                    {
                        // Each add is logged with the watcher state, dialog id and end time when
                        // watcher logging is enabled.
                        EvrerixLog.LogEventWatcher(
                            "added", oWatcher.WatcherState(),
                            oWatcher.WatcherInfo(EvrerixConst.m_cnDlgID),
                            oWatcher.WatcherInfo(EvrerixConst.m_cnEndTime));
                    }
                    // return success
                    bAccepted = true;
                }
            }
            return bAccepted;
        }

        // remove watcher
        protected void Remove(int nIndex)
        {
            // GetWatcher makes an out-of-range index a silent no-op; otherwise the watcher is
            // disposed before RemoveAt takes it out of the list.
            EvrerixWatcher oWatcher = GetWatcher(nIndex);
            if (oWatcher != null)
            {
                // log event
                if (EvrerixLog.IsLoggingWatcher())
                {
                    EvrerixLog.LogEventWatcher(
                        "removed", oWatcher.WatcherState(),
                        oWatcher.WatcherInfo(EvrerixConst.m_cnDlgID),
                        oWatcher.WatcherInfo(EvrerixConst.m_cnEndTime));
                }

                // release watcher
                oWatcher.Dispose();

                // remove from list
                m_oWatcherList.RemoveAt(nIndex);

                // mark modified
                m_bModified = true;
            }
        }

        public void BuildActivityRelationShip(int nDeviceID)
        {
            // This stays null when the list is null or notification is disabled, and
            // UpdateRadioActRecord then receives null instead of an empty list.
            ArrayList oSubscribedWatchers = null;

            // Without a radio activity instance the method returns before taking the lock.
            EvrerixRadioActivity oRadioActivity = EvrerixRadioActivity.getInstance();
            if (oRadioActivity == null)
            {
                // Error handling
                return;
            }

            lock (this)
            {
                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("BuildActivityRelationShip: FentevexWatcherList lock start"));
                }

                if ((m_oWatcherList != null) && (true == EvrerixWatcher.IsNotifyEnabled()))
                {
                    oSubscribedWatchers = new ArrayList();

                    // Because the loop runs backwards, the collected list holds matching watchers
                    // in reverse list order.
                    for (int i = m_oWatcherList.Count - 1; i >= 0; i--)
                    {
                        EvrerixWatcher oWatcher = Watcher(i);

                        // A watcher is collected only if it is accepted, subscribed to activity
                        // events and subscribed to this device id.
                        if (oWatcher.IsAccepted() && oWatcher.SubscribedActivityEvent() && 
                            oWatcher.SubscribedEntity(nDeviceID) == true)
                        {
                            EvrerixSubscribedWatcher oSubscribedWatcher = 
                                oWatcher.BuildSubscribedWatcher();

                            oSubscribedWatchers.Add(oSubscribedWatcher);
                        }
                    }
                }

                // The radio activity record is updated while the lock is still held, so the list
                // cannot change between collection and update.
                oRadioActivity.UpdateRadioActRecord(nDeviceID, oSubscribedWatchers);

                if (EvrerixSettings.isDebugLock())
                {
                    EvrerixLog.Info(String.Format("BuildActivityRelationShip: FentevexWatcherList lock end"));
                }
            }
        }
    }
}
