/*
 * Holds the identity and subscription data of a watcher: a dialog ID, an address packed into a
 * UInt32, and a TCP port. WatcherKey carries just those three values. EvrerixSubscribedWatcher
 * adds a notified state and an inactivity interval. ActivityNotificationParam wraps a WatcherKey
 * with an event character, watcher state, expiry time and one-time flag. Only
 * EvrerixSubscribedWatcher defines value equality, built from the three identity fields, so it can
 * serve as a hash key; WatcherKey keeps reference equality.
 */
using System;
using System.Net;
using System.Net.Sockets;
using PNConfiguration.LoggerProvider;
using ManagedSqlite;

namespace CalveDex
{
    /// <summary>
    /// Plain holder of the three identity values. It has no Equals or GetHashCode override, so two
    /// keys with identical values are still distinct dictionary or set keys.
    /// </summary>
    [CLSCompliant(false)]
    public class WatcherKey
    {
        private Int16 m_nDialogID;
        private UInt16 m_nPortTCP;
        private UInt32 m_nIPAddress;

        public WatcherKey(Int16 nDialogID, UInt32 nIPAddress, UInt16 nPortTCP)
        {
            m_nDialogID = nDialogID;
            m_nPortTCP = nPortTCP;
            m_nIPAddress = nIPAddress;
        }

        public Int16 DialogID
        {
            get
            {
                return m_nDialogID;
            }
            set
            {
                m_nDialogID = value;
            }
        }

        public UInt16 PortTCP
        {
            get
            {
                return m_nPortTCP;
            }
            set
            {
                m_nPortTCP = value;
            }
        }

        public UInt32 IPAddress
        {
            get
            {
                return m_nIPAddress;
            }
            set
            {
                m_nIPAddress = value;
            }
        }
    }

    /// <summary>
    /// The identity fields have public setters. Changing DialogID, IPAddress or PortTCP while the
    /// object sits in a hash-based collection changes its hash, and the entry can then no longer be
    /// found.
    /// </summary>
    [CLSCompliant(false)]
    public class EvrerixSubscribedWatcher
    {
        private Int16 m_nDialogID;
        private UInt16 m_nPortTCP;
        private UInt32 m_nIPAddress;
        private Byte m_nNotifiedState;
        private Int32 m_nInactiveInterval;

        /// <summary>
        /// NotifiedState always starts at 0, and an omitted inactivity interval defaults to 0.
        /// </summary>
        public EvrerixSubscribedWatcher(Int16 nDialogID, UInt32 nIPAddress, UInt16 nPortTCP, Int32 nInactiveInterval = 0)
        {
            m_nDialogID = nDialogID;
            m_nPortTCP = nPortTCP;
            m_nIPAddress = nIPAddress;
            m_nNotifiedState = 0;
            m_nInactiveInterval = nInactiveInterval;
        }
        /// <summary>
        /// Copies only the three identity values from the key, and a null key throws
        /// NullReferenceException here.
        /// </summary>
        public EvrerixSubscribedWatcher(WatcherKey oWatcherKey, Int32 nInactiveInterval = 0)
        {
            m_nDialogID = oWatcherKey.DialogID;
            m_nPortTCP = oWatcherKey.PortTCP;
            m_nIPAddress = oWatcherKey.IPAddress;
            m_nNotifiedState = 0;
            m_nInactiveInterval = nInactiveInterval;
        }
        /// <summary>
        /// Unlike the other two constructors, this one also copies NotifiedState and the interval,
        /// so the copy keeps the source's current state rather than resetting it to 0.
        /// </summary>
        public EvrerixSubscribedWatcher(EvrerixSubscribedWatcher oWatcher)
        {
            m_nDialogID = oWatcher.DialogID;
            m_nPortTCP = oWatcher.PortTCP;
            m_nIPAddress = oWatcher.IPAddress;
            m_nNotifiedState = oWatcher.NotifiedState;
            m_nInactiveInterval = oWatcher.InactivityInterval;
        }

        public Byte NotifiedState
        {
            get
            {
                return m_nNotifiedState;
            }
            set
            {
                m_nNotifiedState = value;
            }
        }

        public Int16 DialogID
        {
            get
            {
                return m_nDialogID;
            }
            set
            {
                m_nDialogID = value;
            }
        }

        public UInt16 PortTCP
        {
            get
            {
                return m_nPortTCP;
            }
            set
            {
                m_nPortTCP = value;
            }
        }

        public UInt32 IPAddress
        {
            get
            {
                return m_nIPAddress;
            }
            set
            {
                m_nIPAddress = value;
            }
        }

        public Int32 InactivityInterval
        {
            get
            {
                return m_nInactiveInterval;
            }
            set
            {
                m_nInactiveInterval = value;
            }
        }

        public override Boolean Equals(Object obj)
        {
            // Null and objects of other types are not equal.
            EvrerixSubscribedWatcher sw = obj as EvrerixSubscribedWatcher;
            // NotifiedState and InactivityInterval are not compared, so two watchers that differ
            // only in those fields are equal. A lookup with a fresh watcher built from a
            // WatcherKey therefore finds the stored one whatever its state.
            if (sw != null &&
                this.DialogID == sw.DialogID &&
                this.IPAddress == sw.IPAddress &&
                this.PortTCP == sw.PortTCP)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Uses the same three fields as Equals, so equal watchers hash alike. Worked example:
            // DialogID 1, IPAddress 0x0A000001, port 80 gives 1 ^ 0x0A000001 ^ 0x50 = 0x0A000050.
            // A negative DialogID is sign-extended, so -1 flips every bit of the result.
            return this.DialogID ^ (int)this.IPAddress ^ this.PortTCP;
        }
    }    // class EvrerixSubscribedWatcher

    /// <summary>
    /// Bundles one activity notification request: the watcher, the event character, the inactivity
    /// interval, the watcher state, the expiry time and whether the subscription is one-time.
    /// </summary>
    [CLSCompliant(false)]
    public class ActivityNotificationParam
    {
        private WatcherKey m_oWatcher;
        private Int32 m_nInactivityInterval;
        private Int32 m_nExpireTime;
        private Boolean m_bOneTimeSubscription;
        private Char m_ccEvent;
        /// <summary>
        /// The initializer value 1 never survives, because the only constructor always assigns
        /// bWatcherState, whose parameter defaults to 2.
        /// </summary>
        private Byte m_bWatcherState = 1;

        public ActivityNotificationParam(Int16 nDialogID, UInt32 nAddressIP, UInt16 nPortTCP, Int32 nInactiveInterval,
            Char ccEvent = EvrerixConst.m_ccDeviceActivity, Byte bWatcherState = 2, Int32 nExpireTime = 0, Boolean bOneTimeSubscription = false)
        {
            // A new WatcherKey is built for each instance from the separate values, so WatcherID
            // never shares a key object with the caller.
            m_oWatcher = new WatcherKey(nDialogID, nAddressIP, nPortTCP);
            m_nInactivityInterval = nInactiveInterval;
            m_ccEvent = ccEvent;
            m_bWatcherState = bWatcherState;
            m_nExpireTime = nExpireTime;
            m_bOneTimeSubscription = bOneTimeSubscription;
        }

        public Int32 InactiveInterval
        {
            get 
            {
                return m_nInactivityInterval; 
            }
            set 
            {
                m_nInactivityInterval = value; 
            }
        }
        public Char Event
        {
            get 
            {
                return m_ccEvent; 
            }
            set 
            {
                m_ccEvent = value; 
            }
        }
        public Byte WatcherState
        {
            get 
            {
                return m_bWatcherState; 
            }
            set 
            {
                m_bWatcherState = value; 
            }
        }
        public Int32 ExpireTime
        {
            get 
            {
                return m_nExpireTime; 
            }
            set 
            {
                m_nExpireTime = value; 
            }
        }
        public Boolean OneTimeSubscription
        {
            get 
            {
                return m_bOneTimeSubscription; 
            }
            set 
            {
                m_bOneTimeSubscription = value; 
            }
        }
        public WatcherKey WatcherID
        {
            get
            {
                return m_oWatcher;
            }
            set
            {
                m_oWatcher = value;
            }
        }
    }
}
