/*
 * Wraps one Windows service for an admin UI: it reads the service's status and start mode, starts,
 * stops, pauses and continues it, and changes its start mode. ChangeServiceName swaps the
 * ServiceController and checks the registry to set mServiceExist, which every action and property
 * checks first. A background thread polls the service under mLock and raises OnStatusChange only
 * when status or start mode differs from the cached values. Each action ends with StatusRefresh,
 * which raises the event as well. The event is marshalled to the UI through mSynchObj when that is
 * needed.
 */
using System;
using System.Management;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using LanguageData = SoltaVo.LanguageData;

namespace PNAdminClient
{
    public sealed class CServiceControl
    {
        // Delegate for OnStatusChange Event
        public delegate void StatusHandler(ServiceControllerStatus Status, ServiceStartMode StartMode);
        // Event fired when Service Status or Start Mode change
        public event StatusHandler OnStatusChange;

        /// <summary>
        /// Upper bound for each start, stop or pause to leave its Pending state; the wait polls
        /// every 100 ms, so up to about 300 refreshes.
        /// </summary>
        private const int SERVICE_CHANGE_TIMEOUT = 30000; // ms

        /// <summary>
        /// Drives every action and button property; while false, the cached status and start mode
        /// are held at -1.
        /// </summary>
        private bool mServiceExist;
        private string mServiceName = string.Empty;
        private int mUpdateStatusInterval;

        private Thread mObjThread;
        private ServiceControllerStatus mStatus;
        private ServiceStartMode mStartMode;
        /// <summary>
        /// Read and written only through Interlocked, because the UI thread sets it and the poll
        /// thread reads it.
        /// </summary>
        private long mSuspended; // 0: Thread is running, 1: Suspend Thread
        /// <summary>
        /// Manual-reset event set on every suspend or resume change; the poll thread checks it
        /// without blocking and waits on it only while suspended.
        /// </summary>
        private ManualResetEvent mSuspendChangedEvent = new ManualResetEvent(false);

        private ServiceController mObjServiceControl;
        // Guards mObjServiceControl and the cached status; never replaced, unlike the controller.
        private readonly object mLock = new object();

        private ISynchronizeInvoke mSynchObj;

        /// <summary>
        /// Key path under HKLM where each installed service has its own subkey named after the
        /// service.
        /// </summary>
        private const string SERVICE_REGISTRY = "SYSTEM\\CurrentControlSet\\Services\\";

        private string mErrorMessage = string.Empty;
        public string ErrorMessage { get { return mErrorMessage; } }

        #region Funtions and procedures CServiceControl

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="SyncObject">Control which will be synchronized, can be null if AutoStatus = false</param>
        /// <param name="autoUpdate">Enables/disables background status update thread</param>
        /// <param name="UpdateStatusInterval">Interval in ms for status updating</param>
        public CServiceControl(string serviceName, ISynchronizeInvoke SyncObject, bool autoUpdate, int UpdateStatusInterval)
        {
            mSynchObj = SyncObject; // may be null
            mUpdateStatusInterval = UpdateStatusInterval;
            // Placeholder controller, replaced at once by ChangeServiceName; the thread is created
            // after that, so it never polls this unnamed one.
            mObjServiceControl = new ServiceController();
            ChangeServiceName(serviceName);
            AutoStatus(autoUpdate);
        }

        /// <summary>
        /// Returns whether service with name exists.
        /// </summary>
        private bool ServiceExist(string name)
        {
            // Only the presence of the service's registry key is tested; a null key means no such
            // service.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SERVICE_REGISTRY + name))
            {
                return (key != null);
            }
        }

        /// <summary>
        /// Returns current Service Status.
        /// </summary>
        public ServiceControllerStatus GetStatus
        {
            get
            {
                // Each read queries the service again and, as a side effect, raises
                // OnStatusChange.
                StatusRefresh();
                return mStatus;
            }
        }

        /// <summary>
        /// Returns current Service Start Mode.
        /// </summary>
        public ServiceStartMode GetStartMode
        {
            get
            {
                StatusRefresh();
                return mStartMode;
            }
        }

        /// <summary>
        /// Sends an int command to the service.
        /// </summary>
        public bool ExecuteCommand(int CommandNumber)
        {
            bool success = false;
            try
            {
                if (mServiceExist)
                {
                    // A custom command number sent through the SCM; any failure, or no service,
                    // gives false.
                    mObjServiceControl.ExecuteCommand(CommandNumber);
                    success = true;
                }
            }
            catch { success = false; }
            return success;
        }

        public bool IsServerInstalled()
        {
            return mServiceExist;
        }

        /// <summary>
        /// Changes the service name.
        /// </summary>
        /// <param name="newService">New service name</param>
        /// <returns>Returns if the service exist</returns>
        public bool ChangeServiceName(string newService)
        {
            // The poll thread and the service actions take the same lock, so none of them sees the
            // controller while it is swapped.
            lock (mLock)
            {
                // If the controller constructor or the registry check throws, mServiceExist
                // becomes false and mServiceName keeps its old value.
                try
                {
                    mObjServiceControl = new ServiceController(newService);
                    mServiceExist = ServiceExist(newService);
                    mServiceName = newService;
                }
                catch { mServiceExist = false; }
                finally { StatusRefresh(); }

                return mServiceExist;
            }
        }

        /// <summary>
        /// Enables/Disables status auto update.
        /// </summary>
        /// <param name="enable"></param>
        public void AutoStatus(bool enable)
        {
            if(enable)
            {
                // The thread is created once and never stopped; later calls only resume or suspend
                // it.
                if (mObjThread == null)
                    CreateAutoUpdateThread();

                ResumeAutoUpdate();
            }
            else SuspendAutoUpdate();
        }

        public void SuspendAutoUpdate()
        {
            // Repeated suspend calls do nothing after the first, so the event is set only when the
            // flag really changes.
            if (Interlocked.Read(ref mSuspended) == 0) // if not already suspended
            {
                // Spin lock to set 1
                while (Interlocked.Exchange(ref mSuspended, 1) != 1) ;

                mSuspendChangedEvent.Set();
            }
        }

        public void ResumeAutoUpdate()
        {
            if (Interlocked.Read(ref mSuspended) != 0) // if is now suspended
            {
                // Spin lock to set 0
                while (Interlocked.Exchange(ref mSuspended, 0) != 0) ;

                mSuspendChangedEvent.Set();
            }
        }

        /// <summary>
        /// Determines whether the current thread should be suspended.
        /// </summary>
        private void SuspendAutoUpdateIfNeeded()
        {
            // Zero timeout: an unsignaled event returns at once and the poll goes on.
            if (mSuspendChangedEvent.WaitOne(0, true)) // signaled
            {
                // Reset before reading the flag, so a Set from ResumeAutoUpdate after the read
                // still wakes the thread.
                mSuspendChangedEvent.Reset();

                bool isSuspended = Interlocked.Read(ref mSuspended) != 0;

                if (isSuspended) // if suspension was requested
                {
                    // Do not block, do not make CPU load
                    mSuspendChangedEvent.WaitOne();
                }
            }
        }

        public void CreateAutoUpdateThread()
        {
            if (mObjThread == null)
            {
                mObjThread = new Thread(new ThreadStart(ThreadRun));
                mObjThread.IsBackground = true;
                mObjThread.Start();
            }
        }

        /// <summary>
        /// Poll loop: start mode is read through WMI and status through Refresh, both under mLock
        /// so the controller can't be swapped mid-read.
        /// </summary>
        private void ThreadRun()
        {
            while (true)
            {
                SuspendAutoUpdateIfNeeded();

                if (mObjServiceControl != null)
                {
                    lock (mLock)
                    {
                        try
                        {
                            ServiceStartMode newStartMode = StartMode();
                            mObjServiceControl.Refresh();

                            // Event fires only on a change; for example Stopped to StartPending
                            // raises one event, and later identical polls raise none.
                            if (mObjServiceControl.Status != mStatus || mStartMode != newStartMode)
                            {
                                // A successful read with a change means the service is there, so a
                                // service that reappears is marked as existing again.
                                mServiceExist = true;
                                mStartMode = newStartMode;
                                mStatus = mObjServiceControl.Status;

                                ExecOnStatusChange();
                            }
                        }
                        catch
                        {
                            // Refresh throws when the service can't be queried; the first failure
                            // marks it missing and StatusRefresh sends the -1 values once, later
                            // failures stay silent.
                            if (mServiceExist)
                            {
                                mServiceExist = false;
                                StatusRefresh();
                            }
                        }
                    }
                }

                // Sleep is outside the lock, so UI actions can take mLock between polls.
                Thread.Sleep(mUpdateStatusInterval);
            }
        }

        #region service actions

        /// <summary>
        /// Waits while the status name contains Pending, for at least one 100 ms step, then reports
        /// whether the final status is the wanted one; a timeout still pending gives false.
        /// </summary>
        private bool WaitForStatus(ServiceControllerStatus status, int millisecondsTimeout)
        {
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            do
            {
                Thread.Sleep(100);
                mObjServiceControl.Refresh();
            } while (mObjServiceControl.Status.ToString().Contains("Pending") && stopwatch.ElapsedMilliseconds < millisecondsTimeout);
            mObjServiceControl.Refresh();

            return (mObjServiceControl.Status == status);
        }

        /// <summary>
        /// Starts a Stopped service or continues a Paused one; any other status returns true with
        /// no action. Every failure becomes false with a localized message in ErrorMessage.
        /// </summary>
        public bool ServiceStart()
        {
            try
            {
                if (!mServiceExist) throw new System.Exception();

                // Monitor locks are reentrant, so nested locking in StatusRefresh is allowed; the
                // finally StatusRefresh runs after this lock is released.
                lock (mLock)
                {
                    mObjServiceControl.Refresh();
                    if (mObjServiceControl.Status == ServiceControllerStatus.Stopped)
                    {
                        // from stopped to running
                        mObjServiceControl.Start();
                        if (!WaitForStatus(ServiceControllerStatus.Running, SERVICE_CHANGE_TIMEOUT))
                            throw new System.Exception();
                    }
                    else if (mObjServiceControl.Status == ServiceControllerStatus.Paused)
                    {
                        // Continue is tried only if the service accepts pause and continue;
                        // otherwise the start counts as failed.
                        if (!mObjServiceControl.CanPauseAndContinue)
                            throw new System.Exception();

                        // from paused to running
                        mObjServiceControl.Continue();
                        if (!WaitForStatus(ServiceControllerStatus.Running, SERVICE_CHANGE_TIMEOUT))
                            throw new System.Exception();
                    }
                }
            }
            catch
            {
                mErrorMessage = LanguageData.UILangMsg.Instance().GetMsg(LanguageData.SupportedMsgAdmin.MSG_SERVICE_CANNOT_START);
                return false;
            }
            finally { StatusRefresh(); }
            return true;
        }

        public bool ServiceStop()
        {
            try
            {
                if (!mServiceExist) throw new System.Exception();

                lock (mLock)
                {
                    mObjServiceControl.Refresh();

                    // CanStop is checked before the status, so a service that refuses stop fails
                    // whatever its status.
                    if (!mObjServiceControl.CanStop)
                        throw new System.Exception();

                    if (mObjServiceControl.Status == ServiceControllerStatus.Running
                        || mObjServiceControl.Status == ServiceControllerStatus.Paused)
                    {
                        // from paused or running, to stopped
                        mObjServiceControl.Stop();
                        if (!WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_CHANGE_TIMEOUT))
                            throw new System.Exception();
                    }
                }
            }
            catch
            {
                mErrorMessage = LanguageData.UILangMsg.Instance().GetMsg(LanguageData.SupportedMsgAdmin.MSG_SERVICE_CANNOT_STOP);
                return false;
            }
            finally { StatusRefresh(); }
            return true;
        }

        public bool ServicePause()
        {
            try
            {
                if (!mServiceExist) throw new System.Exception();

                lock (mLock)
                {
                    mObjServiceControl.Refresh();

                    if (!mObjServiceControl.CanPauseAndContinue)
                        throw new System.Exception();

                    // Only a Running service is paused; Paused or Stopped returns true with
                    // nothing done.
                    if (mObjServiceControl.Status == ServiceControllerStatus.Running)
                    {
                        // running to paused
                        mObjServiceControl.Pause();
                        if (!WaitForStatus(ServiceControllerStatus.Paused, SERVICE_CHANGE_TIMEOUT))
                            throw new System.Exception();
                    }
                }
            }
            catch
            {
                mErrorMessage = LanguageData.UILangMsg.Instance().GetMsg(LanguageData.SupportedMsgAdmin.MSG_SERVICE_CANNOT_PAUSE);
                return false;
            }
            finally { StatusRefresh(); }
            return true;
        }

        public bool ServiceStartupMode(ServiceStartMode startMode)
        {
            try
            {
                if (!mServiceExist) throw new System.Exception();

                // Uses the stored service name, not the controller, to address the Win32_Service
                // instance; the finally StatusRefresh reads the new start mode back and raises the
                // event.
                ManagementPath managementPath = new ManagementPath("Win32_Service.Name='" + mServiceName + "'");
                ManagementObject managementObject = new ManagementObject(managementPath);
                // The enum name is passed as the WMI argument; Automatic, Manual and Disabled are
                // the names sent. A nonzero return code is a refusal.
                if (Convert.ToUInt32(managementObject.InvokeMethod("ChangeStartMode", new object[] { startMode.ToString() })) != 0) throw new System.Exception();
            }
            catch
            {
                mErrorMessage = LanguageData.UILangMsg.Instance().GetMsg(LanguageData.SupportedMsgAdmin.MSG_SERVICE_CANNOT_CHANGE_STARTUP);
                return false;
            }
            finally { StatusRefresh(); }
            return true;
        }

        #endregion service actions

        #region refresh status

        /// <summary>
        /// WMI reports "Auto", "Manual" or "Disabled"; any other string, or any WMI failure, maps
        /// to -1, which matches neither button check.
        /// </summary>
        private ServiceStartMode StartMode()
        {
            try
            {
                ManagementPath managementPath = new ManagementPath("Win32_Service.Name='" + mServiceName + "'");
                using ManagementObject managementObject = new ManagementObject(managementPath);

                switch (managementObject["StartMode"].ToString())
                {
                    case "Auto":
                        return ServiceStartMode.Automatic;
                    case "Manual":
                        return ServiceStartMode.Manual;
                    case "Disabled":
                        return ServiceStartMode.Disabled;
                }
            }
            catch { }

            return (ServiceStartMode)(-1);
        }

        /// <summary>
        /// Refreshes Start Mode and Status values and fires OnStatusChange Event.
        /// </summary>
        public void StatusRefresh()
        {
            // Missing service: both values become -1 and listeners are told, without touching the
            // controller.
            if (!mServiceExist)
            {
                mStatus = (ServiceControllerStatus)(-1);
                mStartMode = (ServiceStartMode)(-1);
                ExecOnStatusChange();
                return;
            }

            lock (mLock)
            {
                try
                {
                    mObjServiceControl.Refresh();

                    mStatus = mObjServiceControl.Status;
                }
                catch
                {
                    // The service went away while the flag still said it exists: report it as
                    // missing, as the poll thread does.
                    mServiceExist = false;
                    // With the flag now false this recursive call takes the branch above, so it
                    // recurses only once.
                    StatusRefresh();
                    return;
                }
                // Start mode is read only after status succeeded, so a failing service never gets
                // a WMI query here.
                mStartMode = StartMode();

                ExecOnStatusChange();
            }
        }

        /// <summary>
        /// Fires OnStatusChange Event, through the synchronized object when invoke is required.
        /// </summary>
        private void ExecOnStatusChange()
        {
            if (OnStatusChange != null)
            {
                // From the poll thread the handler is queued on the UI thread with the values
                // boxed now; a direct call runs the handler on the caller's thread, possibly while
                // mLock is held.
                if (mSynchObj != null && mSynchObj.InvokeRequired)
                {
                    mSynchObj.BeginInvoke(OnStatusChange, new object[] { mStatus, mStartMode });
                }
                else // mSynchObj is null or invoke is not required, invoking directly
                {
                    OnStatusChange(mStatus, mStartMode);
                }
            }
        }

        /// <summary>
        /// Button properties read the controller without Refresh, so they reflect the state from
        /// the last refresh; Start is offered only for a Stopped service that is not Disabled.
        /// </summary>
        public bool BtnServiceStart
        {
            get
            {
                return mServiceExist && (mObjServiceControl.Status == ServiceControllerStatus.Stopped && !BtnServiceEnable);
            }
        }

        public bool BtnServiceStop
        {
            get
            {
                return mServiceExist && ((mObjServiceControl.Status == ServiceControllerStatus.Running
                    || mObjServiceControl.Status == ServiceControllerStatus.Paused)
                    && mObjServiceControl.CanStop);
            }
        }

        public bool BtnServicePause
        {
            get
            {
                return mServiceExist && (mObjServiceControl.Status == ServiceControllerStatus.Running && mObjServiceControl.CanPauseAndContinue);
            }
        }

        public bool BtnServiceContinue
        {
            get
            {
                return mServiceExist && (mObjServiceControl.Status == ServiceControllerStatus.Paused && mObjServiceControl.CanPauseAndContinue);
            }
        }

        /// <summary>
        /// True when the service is Disabled, meaning the UI should offer to enable it.
        /// </summary>
        public bool BtnServiceEnable
        {
            get
            {
                return mServiceExist && mStartMode == ServiceStartMode.Disabled;
            }
        }

        public bool BtnServiceDisable
        {
            get
            {
                // Automatic and Manual both count as enabled; -1 from a failed read gives false.
                return mServiceExist && (mStartMode == ServiceStartMode.Automatic || mStartMode == ServiceStartMode.Manual);
            }
        }

        #endregion refresh status

        #endregion Funtions and procedures CServiceControl
    }
}
