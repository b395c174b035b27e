/*
 * Tracks one device's radio activity and the watchers subscribed to it, and sends notifications to
 * those watchers over TCP. Idle time is measured from LastActiveTimeStamp, which starts at
 * construction time and which callers can move forward. Watchers are kept in an ArrayList whose
 * IndexOf and Remove go through EvrerixSubscribedWatcher's equality, which is how get, add and
 * remove find entries. A subscribed watcher gets a message only when its computed state changes,
 * while a one-time request is answered at once and marked Terminated. The static methods share one
 * (device ID, record, object) shape and cast the object to the type the instance method needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace CalveDex
{
    /// <summary>
    /// Needed because public members take UInt32 and UInt16, which are not CLS-compliant types.
    /// </summary>
    [CLSCompliant(false)]
    public class EvrerixRadioActivityRecord
    {        
        private int m_nDeviceID = 0;
        private DateTime m_dLastActiveTimeStamp;
        /// <summary>
        /// Null until the first watcher is added, unless a list is passed to the constructor.
        /// </summary>
        private ArrayList m_oSubscribedWatcherList = null;

        /// <summary>
        /// The given list is stored as is, so the caller and this record share the same list
        /// object.
        /// </summary>
        public EvrerixRadioActivityRecord(int nDeviceID, ArrayList oList = null)
        {
            m_nDeviceID = nDeviceID;
            m_dLastActiveTimeStamp = EvrerixUtil.DateTimeNow();
            m_oSubscribedWatcherList = oList;            
        }

        public int DeviceID
        {
            get { return this.m_nDeviceID; }
        }

        public DateTime LastActiveTimeStamp
        {
            get { return this.m_dLastActiveTimeStamp; }
            set { this.m_dLastActiveTimeStamp = value; }
        }

        public ArrayList WatcherList
        {
            get { return this.m_oSubscribedWatcherList; }
            set { this.m_oSubscribedWatcherList = value; }
        }

        /// <summary>
        /// Seconds since LastActiveTimeStamp, rounded to the nearest whole second with ties going
        /// to the even number, so 2.5 s gives 2 and 3.5 s gives 4; a timestamp in the future gives
        /// a negative result.
        /// </summary>
        public Int32 InactiveDuration()
        {
            long nDeltaTick = EvrerixUtil.NowTicks() - m_dLastActiveTimeStamp.Ticks;
            TimeSpan ts = TimeSpan.FromTicks(nDeltaTick);
            double nDeltaSeconds = ts.TotalSeconds;
            return Convert.ToInt32(nDeltaSeconds);
        }

        public EvrerixSubscribedWatcher GetSubscribedWatcher(short nDialogID, UInt32 nIPAddress, UInt16 nPortTCP)
        {
            if (m_oSubscribedWatcherList != null)
            {
                // Lookup goes through IndexOf, so it depends on how EvrerixSubscribedWatcher defines
                // equality. The probe is built with 0 in the fourth argument, so that argument
                // must not take part in the match.
                int index = m_oSubscribedWatcherList.IndexOf(new EvrerixSubscribedWatcher(nDialogID, nIPAddress,
                    nPortTCP, 0));
                if (index >= 0)
                {
                    return (EvrerixSubscribedWatcher)m_oSubscribedWatcherList[index];
                }
                else
                {
                    return null;
                }
            }
            return null;
        }
        
        public bool AddSubscribedWatcher(EvrerixSubscribedWatcher oWatcher)
        {
            bool bRet = false;
            try
            {
                // Created on demand, so a record built without a list can still take watchers.
                if (m_oSubscribedWatcherList == null)
                {
                    m_oSubscribedWatcherList = new ArrayList();
                }
                if (m_oSubscribedWatcherList != null)
                {
                    // Removing an equal entry first makes a re-subscription replace the old entry
                    // instead of adding a second one; the new entry goes to the end of the list.
                    m_oSubscribedWatcherList.Remove(oWatcher);
                    // A fresh instance is stored, so the list does not hold the caller's object.
                    EvrerixSubscribedWatcher oNewWatcher = new EvrerixSubscribedWatcher(oWatcher);
                    m_oSubscribedWatcherList.Add(oNewWatcher);
                }
                bRet = true;
            }
            catch (Exception ex)
            {
                if (EvrerixLog.IsLoggingFlow())
                {
                    EvrerixLog.Info(string.Format("AddSubscribedWatcher_oWatcher exception :{0}",
                        ex.ToString()));
                }
                bRet = false;
            }            
            return bRet;
        }

        public static bool AddSubscribedWatcher(int nDeviceID, EvrerixRadioActivityRecord oRecord, object oWatcher)
        {
            // A value of another type throws InvalidCastException here instead of returning false.
            return oRecord.AddSubscribedWatcher((EvrerixSubscribedWatcher)oWatcher);
        }

        public static bool NotifySubscribedWatcher(int nDeviceID, EvrerixRadioActivityRecord oRecord, object oWatcher)
        {
            return oRecord.NotifyRadioActivityToOneWatcher(nDeviceID, (ActivityNotificationParam)oWatcher);
        }

        public static bool NotifyAllSubscribedWatcher(int nDeviceID, EvrerixRadioActivityRecord oRecord, object param)
        {
            oRecord.NotifyAllWatchers();
            return true;
        }

        public bool RemoveSubscribedWatcher(EvrerixSubscribedWatcher oWatcher)
        {
            bool bRet = false;
            try
            {
                if (m_oSubscribedWatcherList != null)
                {
                    // Remove does nothing when no equal entry exists, so removing an absent
                    // watcher still reports success.
                    m_oSubscribedWatcherList.Remove(oWatcher);
                }
                bRet = true;
            }
            catch (Exception ex)
            {
                if (EvrerixLog.IsLoggingFlow())
                {
                    EvrerixLog.Info(string.Format("RemoveSubscribedWatcher_oWatcher exception :{0}",
                        ex.ToString()));
                }
                bRet = false;
            }            
            return bRet;
        }

        public static bool RemoveSubscribedWatcher(int nDeviceID, EvrerixRadioActivityRecord oRecord, object oWatcherKey)
        {
            // The probe carries 0 in its second argument, so removal relies on equality that
            // ignores that value.
            return oRecord.RemoveSubscribedWatcher(new EvrerixSubscribedWatcher((WatcherKey)oWatcherKey, 0));
        }

        /// <summary>
        /// Returns true only when the state differs from the watcher's last notified state, and
        /// records the new state so later calls return false until it flips again. The threshold is
        /// the stored watcher's InactivityInterval: with 30, an idle time of 30 s gives Inactive
        /// and 29 s gives Active. An unknown watcher yields state 0 and false.
        /// </summary>
        public bool CheckAndUpdateActivity(ActivityNotificationParam oWatcherParam, ref byte cbCurrentState, ref Int32 nInactiveDuration)
        {
            bool bUpdateNotify = false;
            cbCurrentState = 0;
            nInactiveDuration = this.InactiveDuration();
            EvrerixSubscribedWatcher oWatcher = this.GetSubscribedWatcher(oWatcherParam.WatcherID.DialogID,
                oWatcherParam.WatcherID.IPAddress, oWatcherParam.WatcherID.PortTCP);
            if (oWatcher != null)
            {
                cbCurrentState = (oWatcher.InactivityInterval <= nInactiveDuration) ?
                    (byte)ActivityStatus.Inactive : (byte)ActivityStatus.Active;
                if (cbCurrentState != oWatcher.NotifiedState)
                {
                    bUpdateNotify = true;
                    oWatcher.NotifiedState = cbCurrentState;
                }
            }
            return bUpdateNotify;
        }

        //Notify current radio activity state to a Notification watcher
        public bool NotifyRadioActivityToOneWatcher(int nDeviceID, object oParam)
        {
            bool bSuccess = false;
            ActivityNotificationParam oWatcher = (ActivityNotificationParam)oParam;
            try
            {
                byte cbState = (byte)ActivityStatus.NotExist;
                int nInactiveDuration = 0;
                // A one-time request always gets a reply, judged against the interval in the
                // request itself, with no change tracking.
                if (oWatcher.OneTimeSubscription)
                {
                    nInactiveDuration = this.InactiveDuration();
                    cbState = (nInactiveDuration >= oWatcher.InactiveInterval) ?
                        (byte)ActivityStatus.Inactive : (byte)ActivityStatus.Active;
                }
                else
                {
                    // A subscribed watcher is sent nothing when its state is unchanged, and that
                    // counts as success.
                    if (!CheckAndUpdateActivity(oWatcher, ref cbState, ref nInactiveDuration))
                    {
                        return true;
                    }
                }
                
                // One-time replies mark the subscription Terminated, all others Active.
                ActivityNotificationPDU oPDU = new ActivityNotificationPDU(oWatcher.WatcherID.DialogID, 
                    (oWatcher.OneTimeSubscription ? (byte)SubscriptionState.Terminated : 
                    (byte)SubscriptionState.Active),
                    nDeviceID, oWatcher.Event, cbState, nInactiveDuration, oWatcher.ExpireTime);
                                
                // The watcher's numeric IPv4 address is turned into text for the TCP send.
                IPAddress oIPAddr = new IPAddress(oWatcher.WatcherID.IPAddress);
                bSuccess = EvrerixTcpSV2.SendData2Watcher(oIPAddr.ToString(),
                                        oWatcher.WatcherID.PortTCP,
                                        oPDU.Buffer,
                                        oPDU.Length);
            }
            catch (Exception)
            {
                // Any failure, the send included, makes this return false instead of throwing.
                bSuccess = false; 
            }
            return bSuccess;
        }

        /// <summary>
        /// Builds a request for each subscribed watcher from its own dialog ID, address, port and
        /// interval with the device-activity event, then reuses the single-watcher path; results
        /// aren't checked, and a failed send doesn't stop the loop.
        /// </summary>
        public void NotifyAllWatchers()
        {
            if (m_oSubscribedWatcherList == null)
            {
                return;
            }

            foreach (EvrerixSubscribedWatcher oWatcher in m_oSubscribedWatcherList)
            {
                ActivityNotificationParam oParam = new ActivityNotificationParam(
                    oWatcher.DialogID, oWatcher.IPAddress, oWatcher.PortTCP,
                    oWatcher.InactivityInterval,
                    EvrerixConst.m_ccDeviceActivity, 
                    (byte)ActivityStatus.Inactive, 0, false);
                NotifyRadioActivityToOneWatcher(this.DeviceID, oParam);
            }
        }

    }
}
