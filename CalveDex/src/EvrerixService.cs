/*
 * Runs a Windows service built from one control thread and several worker threads. Those workers
 * are UDP listeners for subscriber (SU) and watcher datagrams, a TCP (SV2) watcher listener, a
 * message dispatcher and an authentication listener. OnStart loads parameters, creates four
 * manual-reset events and starts ServiceMain, which starts the other threads and waits on those
 * events. Listeners set the SU or watcher event when incoming data changes state, and ServiceMain
 * then runs UpdateProc, WatcherProc or ActivityProc work on the thread pool or inline. Shared
 * flags m_bRun, m_bListen and m_bSuspended coordinate shutdown: a thread that ends while m_bRun is
 * still set clears it and asks the service manager to stop the service. Static helpers query and
 * control the installed service by name from outside the service process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using ManagedSqlite;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;

using System.Collections.Generic;
using PresenceNotifier;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace CalveDex
{
    /// <summary>
    /// One instance is created per service run by Main and handed to ServiceBase.Run; the service
    /// manager then drives it through OnStart, OnStop, OnPause, OnContinue, OnShutdown and
    /// OnCustomCommand.
    /// </summary>
    public class EvrerixService : ServiceBase
    {
        #region Service Constants

        /// <summary>
        /// Status codes shared with the native status query. They are compared directly against
        /// EvrerixUtil.NativeServiceStatus results.
        /// </summary>
        public const int m_cnServiceMissing = 0;
        public const int m_cnServiceStopped = 1;
        public const int m_cnServiceStartPending = 2;
        public const int m_cnServiceStopPending = 3;
        public const int m_cnServiceRunning = 4;
        public const int m_cnServiceContinuePending = 5;
        public const int m_cnServicePausePending = 6;
        public const int m_cnServicePaused = 7;

        /// <summary>
        /// Commands 1 to 3 are not sent to the service as codes: ExecCommand turns them into Stop,
        /// Start-or-Continue and Pause calls. Codes 128 to 130 go through ExecuteCommand and arrive
        /// in OnCustomCommand, since the service control manager accepts custom command codes only
        /// in the range 128 to 255.
        /// </summary>
        private const int m_cnCmdStop = 1;
        private const int m_cnCmdRun = 2;
        private const int m_cnCmdPause = 3;
        private const int m_cnCmdReset = 128;
        private const int m_cnCmdSave = 129;
        private const int m_cnCmdList = 130;

        /// <summary>
        /// ServiceStatusInfo maps the status codes onto the state texts. The other texts, such as
        /// m_csStarted, m_csResumed and m_csShutdown, are only written to the log by the lifecycle
        /// methods.
        /// </summary>
        public const string m_csMissing = "not installed";
        public const string m_csStarting = "start pending";
        public const string m_csStarted = "started";
        public const string m_csRunning = "running";
        public const string m_csPausing = "pause pending";
        public const string m_csSuspended = "suspended";
        public const string m_csRestarting = "continue pending";
        public const string m_csResumed = "resumed";
        public const string m_csStopping = "stop pending";
        public const string m_csStopped = "stopped";
        public const string m_csShutdown = "shutting down";
        public const string m_csCmdCustom = "executing custom command";

        /// <summary>
        /// Thread type selectors shared by StartThread, IsThreadAlive and StopThread. Each value
        /// picks one of the Thread fields below, for example m_cnThreadSV2 picks
        /// m_oThreadWatcherSV2.
        /// </summary>
        public const int m_cnThreadService = 0;
        public const int m_cnThreadRNI = 1;
        public const int m_cnThreadCEN = 2;
        public const int m_cnThreadSEC = 3;
        public const int m_cnThreadSV2 = 4;
        public const int m_cnThreadMessageDispatcher = 5;
        public const int m_cnThreadAuth = 6;
        
        /// <summary>
        /// Modes passed as the boxed state object to UpdateProc. SU runs the SU update, Watcher
        /// notifies watchers, Both does both in that order, and DB saves both stores without
        /// closing them.
        /// </summary>
        public const int m_cnUpdateSU = 0;
        public const int m_cnUpdateWatcher = 1;
        public const int m_cnUpdateBoth = 2;
        public const int m_cnUpdateDB = 3;

        /// <summary>
        /// Size of the per-read buffer in HandleIncomingSV2Connection; an SV2 message longer than
        /// one read is assembled across reads by MessageBuffer.
        /// </summary>
        private const int dhParamsSize = 1024; // size increased to support dh param exchange
        private const string PNRegPassPhrase = "Passphrase";
        private const string PNRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Pritatro\\PresenceNotifier";
        #endregion
        #region UdpServer
        /// <summary>
        /// Static so that sendUdpData can reach the SU socket without a service instance.
        /// SuListener creates it lazily, and ShutdownSuUdpServer clears it before closing it.
        /// </summary>
        private static EvrerixUDP suUdpServer = null;

        #endregion

        private Container components = null;
        
        private EvrerixSU m_oSU;
        private EvrerixWatchers m_oWatchers;
        private EvrerixRadioActivity m_oActivity;

        /// <summary>
        /// Guards only the m_bStopProcessRunning test-and-set in OnStop. Other shared state is
        /// serialised with lock(this) instead, in UpdateEventTime and around ProcessRNI in
        /// SuListener.
        /// </summary>
        private Object lockObject = new Object();
        /// <summary>
        /// Run, listen and suspend flags are read and written from several threads without a lock.
        /// Clearing m_bRun or m_bListen ends the listener loops, and m_bSuspended makes ServiceMain
        /// skip work and the watcher listeners idle.
        /// </summary>
        private bool m_bRun;
        private bool m_bSuspended;
        private bool m_bListen;

        /// <summary>
        /// Last tick value stamped by UpdateEventTime; EventTime hands out values strictly after
        /// it.
        /// </summary>
        private long m_nEventTime;
        
        private List<TcpClient> ConnectedWatchersList = new List<TcpClient>();
        /// <summary>
        /// Manual-reset events in the order ServiceMain waits on them: stop, suspend (one event for
        /// both pause and continue), SU change and watcher change. ServiceMain resets each one
        /// itself before acting on it.
        /// </summary>
        private ManualResetEvent m_oStopEv;
        private ManualResetEvent m_oSuspendEv;
        private ManualResetEvent m_oSUEv;
        private ManualResetEvent m_oWatcherEv;

        private Thread m_oMainThread;
        private Thread m_oThreadSU;
        private Thread m_oThreadWatcher;
        private Thread m_oThreadWatcherSV2;
        private Thread m_oThreadMessageDispatcher;
        private Thread m_oThreadAuth;

        
        private EvrerixAuthentication m_oAuthenListener;
        private EvrerixNonARS m_oNonARSManager;
        private EvrerixTcpSV2 watcherSV2Server;

        private EvrerixUDP watcherUdpServer;

        /// <summary>
        /// Set once by the first OnStop call. UpdateProc, WatcherProc and ActivityProc check it so
        /// that work still queued on the thread pool is dropped during shutdown.
        /// </summary>
        private bool m_bStopProcessRunning = false;

        private ManagedSqliteClass sqlDB;// PNLite DB Object to initialize database.
        /// <summary>
        /// Result of initSqlDB from ServiceMain, kept static so other code can read it through
        /// getmobilityDBstatus.
        /// </summary>
        public static IntPtr mobilityDBstatus;
        /// <summary>
        /// Bundles the three arguments of a watcher mobility notification into one object, because
        /// a thread-pool WaitCallback takes a single state argument.
        /// </summary>
        private class MobNotifyParams
        {
            private string m_sObject;
            private bool m_mobilityUpdate;
            private EvrerixMobility m_fentevexParm;

            public MobNotifyParams(string sObject, bool mobilityUpdate,
                EvrerixMobility fentevexParm)
            {
                m_sObject = sObject;
                m_mobilityUpdate = mobilityUpdate;
                m_fentevexParm = fentevexParm;
            }

            public string Device
            {
                get { return m_sObject; }
            }

            public bool MobilityUpdate
            {
                get { return m_mobilityUpdate; }
            }

            public EvrerixMobility FentevexParm
            {
                get { return m_fentevexParm; }
            }

        }

        /// <summary>
        /// The unhandled-exception hook is installed before any other setup, so failures on any
        /// thread reach UnhandledExceptionHandler. The service name comes from settings, and
        /// ExecCommand and ServiceStatus look the service up by that same name.
        /// </summary>
        public EvrerixService()
        {
            InitializeComponent();

            AppDomain.CurrentDomain.UnhandledException += new
                UnhandledExceptionEventHandler( UnhandledExceptionHandler );

            ServiceName = EvrerixSettings.ServiceName();

            AutoLog = true;

            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = true;
            /* Initialize PNLite DB port.*/

            sqlDB = new ManagedSqliteClass();
        }

        /// <summary>
        /// Runs the service; an install run of this exe ("/install" or "/u") registers or removes
        /// it through EvrerixInstaller and waits for the installer to finish.
        /// </summary>
        static void Main( string[] args )
        {
            // Any argument switches to installer mode, and the service itself is not run. The
            // argument is passed to InstallHelper together with this assembly's path. For example
            // "-U" or "/uninstall" match the pattern case-insensitively and skip the wait, while
            // "/i" or any other argument is treated as an install.
            if( args.Length > 0 )
            {
                // only an install raises the event EndWait waits for; an uninstall (/u) does not
                bool bInstall = !System.Text.RegularExpressions.Regex.IsMatch( args[ 0 ], "^[/-]u(ninstall)?$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase );
                if( bInstall )
                {
                    EvrerixInstaller.StartWait();
                }
                System.Configuration.Install.ManagedInstallerClass.InstallHelper(
                    new string[] { args[ 0 ], System.Reflection.Assembly.GetExecutingAssembly().Location } );
                if( bInstall )
                {
                    EvrerixInstaller.EndWait();
                }
                return;
            }
            ServiceBase.Run( new EvrerixService() );
        }

        /// <summary>
        /// Asks the service manager for more start time; a host without one (mono-service) does
        /// not implement the request, and then there is no time limit to extend.
        /// </summary>
        private new void RequestAdditionalTime( int nMilliseconds )
        {
            try
            {
                base.RequestAdditionalTime( nMilliseconds );
            }
            catch( NotImplementedException )
            {
            }
        }

        /// <summary>
        /// The cast runs inside try because ExceptionObject need not be an Exception; in that case
        /// a placeholder exception is logged instead. After logging to the trace and the event log,
        /// the logger is shut down, and the finally block then throws a new exception, so this
        /// handler does not return normally.
        /// </summary>
        void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            
            Exception ex = null;

            try
            {
                ex = (Exception)e.ExceptionObject;
            }
            catch
            {
                ex = new Exception("Unknown exception details.");
            }
            finally
            {
                EvrerixLog.TraceMessage("Unexpected exception: " + ex.ToString(),
                   PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Fatal);

                EvrerixLog.TraceMessageWinEvent("Unexpected service error. See application's logs for details.",
                    PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Fatal);
                EvrerixLog.ShutDown();
                throw new Exception("Unexpexted exception occured. Application will now close.");
            }
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        /// <summary>
        /// Releases the events and the SU and watcher objects. OnStop already closes and nulls the
        /// events, so after a stop the null checks skip them. Thread references are only dropped
        /// here, not joined.
        /// </summary>
        protected override void Dispose( bool bDisposeManaged )
        {
            try
            {
                if( bDisposeManaged )
                {
                    if( m_oStopEv != null )
                    {
                        m_oStopEv.Close();
                        m_oStopEv = null;
                    }

                    if( m_oSuspendEv != null )
                    {
                        m_oSuspendEv.Close();
                        m_oSuspendEv = null;
                    }

                    if( m_oSUEv != null )
                    {
                        m_oSUEv.Close();
                        m_oSUEv = null;
                    }

                    if( m_oWatcherEv != null )
                    {
                        m_oWatcherEv.Close();
                        m_oWatcherEv = null;
                    }

                    m_oMainThread = null;
                    m_oThreadSU = null;
                    m_oThreadWatcher = null;

                    if( m_oSU != null )
                    {
                        m_oSU.Dispose();
                        m_oSU = null;
                    }

                    if( m_oWatchers != null )
                    {
                        m_oWatchers.Dispose();
                        m_oWatchers = null;
                    }

                    if( components != null )
                    {
                        components.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose( bDisposeManaged );
            }
        }
        /// <summary>
        /// Controls the installed service through ServiceController and does nothing when neither
        /// the managed nor the native query finds it. Each command first checks the current status,
        /// so Stop on a stopped or stop-pending service and Pause on a non-running one do nothing.
        /// Exceptions are logged, not rethrown. The worker threads use this with m_cnCmdStop to
        /// stop their own service, which then reaches OnStop through the service manager.
        /// </summary>
        public static void ExecCommand( int nCmd )
        {
            if( IsServiceInstalled() )
            {
                ServiceController oService = null;

                try
                {
                    oService = new ServiceController( EvrerixSettings.ServiceName() );
                    if( oService != null )
                    {
                        switch( nCmd )
                        {
                        case m_cnCmdStop:
                            if( oService.Status != ServiceControllerStatus.Stopped &&
                               oService.Status != ServiceControllerStatus.StopPending )
                            {
                                oService.Stop();
                            }
                            break;

                        case m_cnCmdRun:
                            // Run starts a stopped service or continues a paused or pause-pending
                            // one; in any other state, such as Running or StartPending, it does
                            // nothing.
                            if( oService.Status == ServiceControllerStatus.Stopped )
                            {
                                oService.Start();
                            }
                            else if( oService.Status == ServiceControllerStatus.Paused ||
                                oService.Status == ServiceControllerStatus.PausePending )
                            {
                                oService.Continue();
                            }
                            break;

                        case m_cnCmdPause:
                            if( oService.Status == ServiceControllerStatus.Running )
                            {
                                oService.Pause();
                            }
                            break;

                        default:
                            // Custom codes (128 to 130) are forwarded only when the service is not
                            // stopped, and OnCustomCommand handles them inside the service.
                            if( oService.Status != ServiceControllerStatus.Stopped )
                            {
                                oService.ExecuteCommand( nCmd );
                            }
                            break;
                        }
                        oService.Refresh();
                    }
                }
                catch( Exception e )
                {
                    EvrerixLog.LogEventMain( "Error executing SCM command: " + e.ToString() );
                }
                finally
                {
                    if( oService != null )
                    {
                        oService.Dispose();
                        oService = null;
                    }
                }
            }
        }
        /// <summary>
        /// Translates ServiceControllerStatus into this class's status codes. Reading Status throws
        /// InvalidOperationException when no service has this name, and that case, like any other
        /// exception, yields m_cnServiceMissing.
        /// </summary>
        public static int ServiceStatus()
        {
            int nStat = m_cnServiceMissing;
            ServiceController oSC = null;

            try
            {
                oSC = new ServiceController( EvrerixSettings.ServiceName() );
                if( oSC != null )
                {
                    switch( oSC.Status )
                    {
                    case ServiceControllerStatus.Stopped:
                        nStat = m_cnServiceStopped;
                        break;
                    case ServiceControllerStatus.StartPending:
                        nStat = m_cnServiceStartPending;
                        break;
                    case ServiceControllerStatus.StopPending:
                        nStat = m_cnServiceStopPending;
                        break;
                    case ServiceControllerStatus.Running:
                        nStat = m_cnServiceRunning;
                        break;
                    case ServiceControllerStatus.ContinuePending:
                        nStat = m_cnServiceContinuePending;
                        break;
                    case ServiceControllerStatus.PausePending:
                        nStat = m_cnServicePausePending;
                        break;
                    case ServiceControllerStatus.Paused:
                        nStat = m_cnServicePaused;
                        break;
                    default:
                        break;
                    }
                }
            }
            catch
            {
                nStat = m_cnServiceMissing;
            }
            finally
            {
                if( oSC != null )
                {
                    oSC.Dispose();
                    oSC = null;
                }
            }

            return( nStat );
        }
        /// <summary>
        /// Maps the status code onto its state text; Paused becomes "suspended", ContinuePending
        /// becomes "continue pending", and any unmapped code becomes "not installed".
        /// </summary>
        public static string ServiceStatusInfo()
        {
            int nStat = ServiceStatus();
            string csStat = "";

            switch( nStat )
            {
            case m_cnServiceStopped:
                csStat = m_csStopped;
                break;
                
            case m_cnServiceStartPending:
                csStat = m_csStarting;
                break;

            case m_cnServiceStopPending:
                csStat = m_csStopping;
                break;

            case m_cnServiceRunning:
                csStat = m_csRunning;
                break;

            case m_cnServiceContinuePending:
                csStat = m_csRestarting;
                break;

            case m_cnServicePausePending:
                csStat = m_csPausing;
                break;

            case m_cnServicePaused:
                csStat = m_csSuspended;
                break;

            default:
                csStat = m_csMissing;
                break;
            }

            return( csStat );
        }
        /// <summary>
        /// The service counts as installed when either the ServiceController query or the native
        /// query reports anything other than missing.
        /// </summary>
        public static bool IsServiceInstalled()
        {
            if( ServiceStatus() != m_cnServiceMissing )
            {
                return( true );
            }

            if (EvrerixUtil.NativeServiceStatus() != m_cnServiceMissing)
            {
                return (true);
            }

            return( false );
        }
        /// <summary>
        /// Any state other than missing or stopped counts as running, including pending states and
        /// paused, and so does any unmapped code through the default labels. Only when the managed
        /// query says missing or stopped is the native query consulted. For example, managed
        /// Stopped with native Running returns true, while Stopped from both returns false.
        /// </summary>
        public static bool IsServiceRunning()
        {
            int nStat = ServiceStatus();

            switch( nStat )
            {
                case m_cnServiceStartPending:
                case m_cnServiceContinuePending:
                case m_cnServiceRunning:
                case m_cnServicePausePending:
                case m_cnServiceStopPending:
                case m_cnServicePaused:
                default:
                    return true;
                case m_cnServiceMissing:
                case m_cnServiceStopped:
                        int nNativeStat = EvrerixUtil.NativeServiceStatus();
                
                switch (nNativeStat)
                {
                    case m_cnServiceStartPending:
                    case m_cnServiceContinuePending:
                    case m_cnServiceRunning:
                    case m_cnServicePausePending:
                    case m_cnServiceStopPending:
                    case m_cnServicePaused:
                    default:
                        return true;
                    case m_cnServiceMissing:
                    case m_cnServiceStopped:
                        return false;
                }   
            }
        }
        #region Service Adn Thread Start/Stop Methods

        /// <summary>
        /// True only while the run flag is set and the main service thread is alive; the listener
        /// threads are not considered here.
        /// </summary>
        private bool IsRunning()
        {
            if( m_bRun && IsThreadAlive( m_cnThreadService ) )
            {
                return( true );
            }
            return( false );
        }
        /// <summary>
        /// A second OnStart while m_bRun is set does nothing. Start time is extended by 60 s before
        /// loading parameters and 30 s after; if LoadParams fails, the exception fails the start.
        /// The events and the run and listen flags must exist before StartThread, because
        /// ServiceMain leaves at once when an event is null or a flag is clear. OnStart returns as
        /// soon as the main thread is launched, without waiting for the listeners.
        /// </summary>
        protected override void OnStart( string[] args )
        {
            EvrerixLog.Info("Service Starting: " + DateTime.Now.ToString());
            
            if( !m_bRun )
            {
                RequestAdditionalTime( 60000 );

                if( !EvrerixParams.LoadParams( false ) )
                {
                    throw new Exception( "Service cannot be loaded." );
                }

                RequestAdditionalTime( 30000 );
                
                m_oStopEv = new ManualResetEvent( false );
                m_oSuspendEv = new ManualResetEvent( false );
                m_oSUEv = new ManualResetEvent( false );
                m_oWatcherEv = new ManualResetEvent( false );

                m_bRun = true;
                m_bListen = true;
                m_bSuspended = false;

                EvrerixLog.InitLog();
                EvrerixLog.TraceExecutionInfo( true, false );//Enable Log for debugging purpose
                EvrerixLog.LogEventMain( m_csStarting );


                EvrerixWatcher.EnableNotify( true );
                m_oSU = new EvrerixSU();
                m_oWatchers = EvrerixWatchers.getInstance();
                m_oActivity = EvrerixRadioActivity.getInstance();
                StartThread( m_cnThreadService );

                EvrerixLog.TraceMemory();

                base.OnStart(args);
           
            }
        }
        /// <summary>
        /// Only the first call runs the shutdown below; a second OnStop arriving while the flag is
        /// set ends the process with Environment.Exit(0). The order is: disable notifications,
        /// resume a suspended service and stop the main thread, wait for busy pool threads, clear
        /// flags, stop each listener, close the events, and save.
        /// </summary>
        protected override void OnStop()
        {
            EvrerixLog.Info("Service Stopping: " + System.DateTime.Now.ToString());

            bool lockTaken = false;

            try
            {
                Monitor.Enter(lockObject, ref lockTaken);

                if (m_bStopProcessRunning)
                {
                    Environment.Exit(0);
                    return;
                }
                else
                {
                    m_bStopProcessRunning = true;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
            try 
            {
                EvrerixLog.LogEventMain( m_csStopping );

                EvrerixWatcher.EnableNotify( false );

                if( IsRunning() )
                {
                    if( m_bSuspended )
                    {
                        OnContinue();
                    }
                    StopThread( m_cnThreadService );

                }

                //Waiting until working threads ending
                int nMaxThreadNumber;
                int nThreadNumberAvailable;
                int nThreadNumberCompletionPortAvailable;
                int nWorkingThreadNumber;
                // Busy pool threads are counted as maximum minus available. For example, a maximum
                // of 32767 with 32764 available gives 3. The wait polls once a second for up to
                // ExitTimeout seconds, until the count drops to 1 or below.
                ThreadPool.GetMaxThreads(out nMaxThreadNumber, out nThreadNumberCompletionPortAvailable);
                ThreadPool.GetAvailableThreads(out nThreadNumberAvailable, out nThreadNumberCompletionPortAvailable);

                //одна работающая нитка на данный момент - это та, в которой мы сами и сейчас выполняемся
                nWorkingThreadNumber = nMaxThreadNumber - nThreadNumberAvailable;
                if (nWorkingThreadNumber > 1)
                {

                    EvrerixLog.TraceMessage("Waiting for processing threads work completion. Working threads number: " + nWorkingThreadNumber,
                        PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);

                    for (int i = EvrerixSettings.ExitTimeout(); i > 0; i--)
                    {
                        ThreadPool.GetAvailableThreads(out nThreadNumberAvailable, out nThreadNumberCompletionPortAvailable);
                        nWorkingThreadNumber = nMaxThreadNumber - nThreadNumberAvailable;
                        if (nWorkingThreadNumber <= 1)
                        {
                            EvrerixLog.TraceMessage("All processing threads have finished their work.",
                                PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
                            break;
                        }

                        Thread.Sleep(1000);
                    }
                    if (nWorkingThreadNumber > 1)
                    {
                        EvrerixLog.TraceMessage("Not all processing threads have finished their work. Working threads number: " + nWorkingThreadNumber,
                            PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Warn);
                    }
                }

                // Moved the logic to be executed after working threads kill.
                m_bRun = false;
                m_bSuspended = false;

                m_oMainThread = null;

                // Listeners are stopped after m_bRun and m_bSuspended are cleared, so their loops
                // see the cleared flags when their sockets are closed. Each StopThread call wakes
                // one thread and joins it, in the order SU, watcher UDP, SV2, dispatcher, then
                // authentication.
                StopThread( m_cnThreadRNI );
                m_oThreadSU = null;

                StopThread( m_cnThreadCEN );
                m_oThreadWatcher = null;

                StopThread( m_cnThreadSV2 );
                m_oThreadWatcherSV2 = null;        

                StopThread( m_cnThreadMessageDispatcher );
                m_oThreadMessageDispatcher = null;
                
                StopThread( m_cnThreadAuth );
                m_oThreadAuth = null;

                // Events are closed only after every thread has been joined or aborted, because
                // ServiceMain, the listeners and the queued procedures call Set or Reset on them.
                m_oStopEv.Close();
                m_oStopEv = null;
                m_oSuspendEv.Close();
                m_oSuspendEv = null;
                m_oSUEv.Close();
                m_oSUEv = null;
                m_oWatcherEv.Close();
                m_oWatcherEv = null;

                // The final save passes true to both stores, as OnShutdown also does; the custom
                // save command and the periodic refresh pass false.
                Save( true );

                m_oSU = null;
                m_oWatchers = null;

            }
            catch (Exception e)
            {
                // A failure anywhere in the stop sequence is logged, and base.OnStop and the
                // logger shutdown still run after it.
                EvrerixLog.LogEventService("Error on shutting down: " + e.ToString());
            }

            // Moved service base class final logic here.
            base.OnStop();

            EvrerixLog.LogEventMain( m_csStopped );

            EvrerixLog.ShutDown();

        }
        /// <summary>
        /// On system shutdown, only the stores are saved and the references dropped; the threads
        /// are not stopped and the events are not closed here.
        /// </summary>
        protected override void OnShutdown()
        {
            EvrerixLog.LogEventMain( m_csShutdown );
            Save( true );
            m_oSU = null;
            m_oWatchers = null;
        }
        /// <summary>
        /// OnPause and OnContinue set the same suspend event, and ServiceMain flips m_bSuspended
        /// each time it sees that event. The m_bSuspended guards here therefore decide the
        /// direction. For example, a running service gets OnPause, ServiceMain sets m_bSuspended to
        /// true, and only then does OnContinue pass its guard.
        /// </summary>
        protected override void OnPause()
        {
            if( !m_bSuspended && IsRunning() )
            {
                m_oSuspendEv.Set();
                base.OnPause();
                EvrerixLog.LogEventMain( m_csSuspended );
            }
        }
        protected override void OnContinue()
        {
            if( m_bSuspended && IsRunning() )
            {
                m_oSuspendEv.Set();
                base.OnContinue();
                EvrerixLog.LogEventMain( m_csResumed );
            }
        }
        /// <summary>
        /// Custom codes arrive here from ExecCommand's default branch: 128 reloads parameters, 129
        /// saves without closing, and 130 traces the SU list; any other code is only logged.
        /// </summary>
        protected override void OnCustomCommand( int nCommand )
        {
            EvrerixLog.LogEventService( "executing custom command " + nCommand );

            base.OnCustomCommand( nCommand );

            switch( nCommand )
            {
            case m_cnCmdReset:
                DoResetParams();
                break;
            
            case m_cnCmdSave:
                Save( false );
                break;

            case m_cnCmdList:
                if( m_oSU != null )
                {
                    m_oSU.Trace();
                }
                break;

            default:
                break;
            }
        }
        /// <summary>
        /// Each store is checked for null because OnStop and OnShutdown drop the references, and a
        /// save may still be requested afterwards.
        /// </summary>
        private void Save( bool bClose )
        {
            if( m_oSU != null )
            {
                m_oSU.Save( bClose );
            }
            if( m_oWatchers != null )
            {
                m_oWatchers.Save( bClose );
            }
        }

        #endregion
        #region thread termination methods
        /// <summary>
        /// Closing the socket is how StopThread and DoResetParams end a watcher UDP listener's
        /// current socket. Any error is logged at debug level, so the caller still goes on to its
        /// join or reload.
        /// </summary>
        private void ShutdownWatcherUdpServer()
        {
            try
            {
                // The field is cleared before the close, so the listener that wakes on it builds
                // a new server instead of reading the closed one.
                EvrerixUDP oServer = watcherUdpServer;
                if (oServer != null)
                {
                    watcherUdpServer = null;
                    oServer.Close();
                }
            }
            catch (Exception e)
            {
                EvrerixLog.LogDebugInfo("error on closing the Watcher udp server: " + e.ToString());
            }
        }
        /// <summary>
        /// Closes the listening SV2 server and, through ShutdownAll, the other SV2 connections. The
        /// field itself is cleared by the finally block in WatcherSV2Listener, not here.
        /// </summary>
        private void ShutdownWatcherSV2Server()
        {
            try
            {
                if (watcherSV2Server != null)
                {
                    watcherSV2Server.CloseConnection(true);
                    EvrerixTcpSV2.ShutdownAll();
                }
            }
            catch (Exception e)
            {
                EvrerixLog.LogDebugInfo("error on closing the Watcher V2 server: " + e.ToString());
            }
        }
        /// <summary>
        /// The dispatcher thread is not woken by closing a socket; it is stopped by posting a
        /// ServiceStopMessage into the dispatcher's own queue.
        /// </summary>
        private void ShutdownMessageDispatcherThread()
        {
            try
            {
                FentevexMessageDispatcher.getInstance().SendMessage(new ServiceStopMessage());
            }
            catch (Exception e)
            {
                EvrerixLog.LogDebugInfo("error on closing the message dispatcher thread: " + e.ToString());
            }
        }
        /// <summary>
        /// Asks the authentication manager to end the loop that AuthListener runs; a null manager
        /// means the thread never got one, and there is nothing to stop.
        /// </summary>
        private void ShutdownAuthenListenerThread()
        {
            try
            {
                if (m_oAuthenListener != null)
                {
                    m_oAuthenListener.Shutdown();
                } 
            }
            catch (Exception e)
            {
                EvrerixLog.LogDebugInfo("error on closing authentication listner thread: " + e.ToString());
            }
        }
        /// <summary>
        /// Uses the same copy, clear, close sequence as the watcher UDP server. When DoResetParams
        /// calls this while the flags are still set, SuListener finds the field null and builds a
        /// new server on the current port.
        /// </summary>
        private void ShutdownSuUdpServer()
        {
            try
            {
                EvrerixUDP oServer = suUdpServer;
                if (oServer != null)
                {
                    suUdpServer = null;
                    oServer.Close();
                }
            }
            catch (Exception e)
            {
                EvrerixLog.LogDebugInfo("error on closing the SU udp server: " + e.ToString());
            }
        }
        #endregion
        #region Main Service Method

        /// <summary>
        /// The old address and ports are captured before reloading, so only the listeners whose
        /// endpoint changed are restarted. For example, if PortSU goes from 5000 to 5001 with the
        /// same address, only the SU UDP server is closed and rebuilt. A changed address restarts
        /// both UDP servers. When the service is running, the ARS connection is closed after every
        /// successful reload.
        /// </summary>
        private void DoResetParams()
        {
            string sOldAddressPN = EvrerixSettings.AddressPN();
            int nOldSpPort = EvrerixSettings.PortSU();
            int nOldWPort = EvrerixSettings.PortWatcher();

            bool bRun = IsRunning();


            if( !EvrerixParams.LoadParams( bRun ) )
            {
                EvrerixLog.TraceMessage( "Service Command: Cannot Reset params.",
                   PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Fatal );
                return;
            }

            EvrerixParams.TraceParams();

            if( IsRunning() )
            {
                //restart only if IP or PORT has changed
                if( nOldSpPort != EvrerixSettings.PortSU() || sOldAddressPN != EvrerixSettings.AddressPN() )
                {
                    ShutdownSuUdpServer();
                }

                if (nOldWPort != EvrerixSettings.PortWatcher() || sOldAddressPN != EvrerixSettings.AddressPN())
                {
                    ShutdownWatcherUdpServer();
                }

                //close the ARS connection
                EvrerixARS.CloseConnection();
            }
        }
        #endregion

        /// <summary>
        /// Stamp for an incoming SU datagram: the current tick, or one past the last update stamp
        /// if that is later. For example, with m_nEventTime 1000 and a clock reading 990, this
        /// returns 1001, so the event sorts after the update that is already under way.
        /// </summary>
        private long EventTime()
        {
            return( Math.Max( EvrerixUtil.NowTicks(), m_nEventTime + 1 ) );
        }
        /// <summary>
        /// Returns a tick strictly greater than the previous stamp and stores it, under the same
        /// lock(this) that SuListener holds around ProcessRNI. If the stored stamp is less than
        /// 10000 ticks ahead of the clock, the method yields until the clock passes it; for
        /// example, a stored 5000 with a clock of 5000 spins until the clock reads 5001 or more. If
        /// the stored stamp is 10000 or more ahead, the spin is skipped and the current, smaller
        /// tick is stored.
        /// </summary>
        private long UpdateEventTime()
        {
            const long cnSpinTime = 10000;
            long nStart = EvrerixUtil.NowTicks();

            lock( this )
            {
                if( m_nEventTime - nStart < cnSpinTime )
                {
                    while( nStart <= m_nEventTime )
                    {
                        Thread.Sleep( 0 );
                        nStart = EvrerixUtil.NowTicks();
                    }
                }
                m_nEventTime = nStart;
            }

            return( nStart );
        }
        private bool UseThreadPool()
        {
            return( EvrerixSettings.IsThreadPoolMode() );
        }

        #region Thread Giod Methods
        /// <summary>
        /// Creates a new thread for the selected type, stores it in the matching field and starts
        /// it. Listener starts are followed by Sleep(0) to yield so the new thread can begin; an
        /// unknown type starts nothing.
        /// </summary>
        private void StartThread( int nThreadType )
       {
           ThreadStart Op = null;

           switch( nThreadType )
           {
           case m_cnThreadService:
               Op = new ThreadStart( ServiceMain );

               m_oMainThread = new Thread( Op );
               m_oMainThread.Start();

               break;

           case m_cnThreadRNI:
               Op = new ThreadStart( SuListener );
               
               m_oThreadSU = new Thread( Op );
               m_oThreadSU.Start();
               Thread.Sleep( 0 );

               break;

           case m_cnThreadCEN:
               Op = new ThreadStart( WatcherListener );

               m_oThreadWatcher = new Thread( Op );
               m_oThreadWatcher.Start();
               Thread.Sleep( 0 );

               break;

           case m_cnThreadSV2:
               Op = new ThreadStart(WatcherSV2Listener);

               m_oThreadWatcherSV2 = new Thread(Op);
               m_oThreadWatcherSV2.Start();
               Thread.Sleep(0);

               break;

           case m_cnThreadMessageDispatcher:
               Op = new ThreadStart(FentevexServiceMain);

               m_oThreadMessageDispatcher = new Thread(Op);
               m_oThreadMessageDispatcher.Start();
               Thread.Sleep(0);

               break;

           case m_cnThreadAuth:
               Op = new ThreadStart(AuthListener);

               m_oThreadAuth = new Thread(Op);
               m_oThreadAuth.Start();
               Thread.Sleep(0);
               
               break;
           }

           Op = null;
       }
        /// <summary>
        /// An unknown type, a thread that was never started, or one whose field was cleared all
        /// return false.
        /// </summary>
        private bool IsThreadAlive( int nThreadType )
       {
           Thread oThread = null;

           switch( nThreadType )
           {
           case m_cnThreadService:
               oThread = m_oMainThread;
               break;

           case m_cnThreadRNI:
               oThread = m_oThreadSU;
               break;

           case m_cnThreadCEN:
               oThread = m_oThreadWatcher;
               break;

           case m_cnThreadSV2:
               oThread = m_oThreadWatcherSV2;
               break;

           case m_cnThreadMessageDispatcher:
               oThread = m_oThreadMessageDispatcher;
               break;

           case m_cnThreadAuth:
               oThread = m_oThreadAuth;
               break;
           }

           if( oThread != null && oThread.IsAlive )
           {
               return( true );
           }

           return( false );
       }
        /// <summary>
        /// Each type is handled only if its thread is alive: the thread is woken by the stop event,
        /// by closing its server, by a stop message or by the authentication shutdown. It is then
        /// joined for ExitTimeout seconds, aborted if still running, and joined again. For example,
        /// an ExitTimeout of 5 allows up to about 10 s per thread before the failure is logged.
        /// </summary>
        private void StopThread( int nThreadType )
       {
           string csThreadType = string.Empty;
           Thread oThread = null;

           switch( nThreadType )
           {
           case m_cnThreadService:
               if( IsRunning() )
               {
                   csThreadType = "Main service thread";
                   oThread = m_oMainThread;
                   m_oStopEv.Set();
               }
               break;

           case m_cnThreadRNI:
               if( IsThreadAlive(m_cnThreadRNI) )
               {
                   EvrerixLog.LogEventService( "stopping SU thread..." );
                   csThreadType = "SU listener thread";
                   oThread = m_oThreadSU;
                   ShutdownSuUdpServer();
               }
               break;

           case m_cnThreadCEN:
               if( IsThreadAlive(m_cnThreadCEN) )
               {
                   EvrerixLog.LogEventService( "stopping Watcher thread..." );
                   
                   csThreadType = "Watcher listener thread";
                   oThread = m_oThreadWatcher;

                  ShutdownWatcherUdpServer();
               }
               break;
             case m_cnThreadSV2:
                  if( IsThreadAlive(m_cnThreadSV2) )
               {
                       EvrerixLog.LogEventService("stopping WatcherSV2 thread...");
                      
                       csThreadType = "WatcherSV2 listener thread";
                       oThread = m_oThreadWatcherSV2;

                       ShutdownWatcherSV2Server();
                   }
                   break;

               case m_cnThreadMessageDispatcher:
                   if (IsThreadAlive(m_cnThreadMessageDispatcher))
                   {
                       EvrerixLog.LogEventService("stopping Message Dispatcher thread...");
                       
                       csThreadType = "Message Dispatcher Thread";
                       oThread = m_oThreadMessageDispatcher;

                       ShutdownMessageDispatcherThread();
                   }
                   break;

               case m_cnThreadAuth:
                   if (IsThreadAlive(m_cnThreadAuth))
                   {
                       EvrerixLog.LogEventService("stopping authentication listner thread...");

                       csThreadType = "Authentication listener thread";
                       oThread = m_oThreadAuth;

                       ShutdownAuthenListenerThread();
                   }
                   break;
           }

           if( oThread != null )
           {
               int nTimeout = 1000 * EvrerixSettings.ExitTimeout();

               if( !oThread.Join( nTimeout ) )
               {
                   EvrerixLog.LogEventService( "aborting " + csThreadType + "..." );
                   oThread.Abort();

                   if( !oThread.Join( nTimeout ) )
                   {
                       EvrerixLog.LogEventService( "failed to stop " + csThreadType + "..." );
                   }
               }
           }
       }
        #endregion
        #region MAIN THREAD RUNS Listener LOOP
        /// <summary>
        /// Control loop of the service. It starts the other threads, waits on the four events for
        /// up to ExecTimeout seconds, and after each wake drives a three-state schedule: send
        /// pending SU queries, re-check unacknowledged queries, then periodic updates and DB
        /// refreshes. It ends on the stop event, on cleared flags, or when a required listener
        /// dies.
        /// </summary>
        public void ServiceMain()
        {
            const int cnWaitEventStop = 0;
            const int cnWaitEventSuspend = 1;
            const int cnWaitEventRNI = 2;
            const int cnWaitEventCEN = 3;
            const int cnWaitEventTimeout = WaitHandle.WaitTimeout;   // WAIT_TIMEOUT

            // The slots must match the cnWaitEvent indexes, because WaitAny returns the index of
            // the signalled event. When several events are set, the lowest index is returned, so
            // stop takes precedence over suspend and data events.
            ManualResetEvent[] oEvents = new ManualResetEvent[ 4 ];

            bool bAllOK = m_bRun;
            bool bReportRunning = true;


            const int cnStateQuery = 0;
            const int cnStateQueryCheckAcks = 1;
            const int cnStateUpdate = 2;

            int nState = cnStateQuery;
            // Intervals are read once, in seconds. For example, an ExecTimeout of 10 gives a 10000
            // ms wait. A RefreshRate of 0 turns off the periodic DB save, and the SU and watcher
            // event cases then save on each event instead.
            TimeSpan cntTimeoutQuery = new TimeSpan( 0, 0, EvrerixSettings.QueryTimeout() );
            TimeSpan cntTimeoutUpdt = new TimeSpan( 0, 0, EvrerixSettings.UpdateRate() );
            TimeSpan cntTimeoutRfsh = new TimeSpan( 0, 0, EvrerixSettings.RefreshRate() );
            int nTimeout = 1000 * EvrerixSettings.ExecTimeout();
            DateTime dtNextQuery = DateTime.MinValue;
            DateTime dtNextUpdt = DateTime.MinValue;
            DateTime dtNextRfsh = DateTime.MinValue;

            #region Starting the thread loops
            //THREADS Started from here
            EvrerixLog.LogEventService( "service thread started" );
            // If any store or event is missing, no listener is started and the loop below does not
            // run. The finally block then sees m_bRun still set and asks the service manager to
            // stop the service.
            if( m_oSU == null ||
                m_oWatchers == null ||
                m_oStopEv == null ||
                m_oSuspendEv == null ||
                m_oSUEv == null ||
                m_oWatcherEv == null )
            {
                bAllOK = false;
            }
            else
            {
                // Events are reset before the listeners start, so only signals raised from this
                // point on wake the loop.
                m_oStopEv.Reset();
                m_oSuspendEv.Reset();
                m_oSUEv.Reset();
                m_oWatcherEv.Reset();

                StartThread( m_cnThreadRNI );
                StartThread( m_cnThreadCEN );
                StartThread(m_cnThreadSV2);
                StartThread(m_cnThreadMessageDispatcher);
                StartThread(m_cnThreadAuth);
                
            }
            #endregion



            EvrerixLog.LogEventMain( m_csStarted );

            /* Create the PNLite DB when the service starts */
            mobilityDBstatus = sqlDB.initSqlDB(Path.Combine(EvrerixConst.CommonAppPNDir, EvrerixConst.m_csMobilityDatabase));

            // Seeds m_nEventTime before the first update or datagram, so the first EventTime stamp
            // follows the start of the service.
            UpdateEventTime();
            if( bAllOK )
            {
                oEvents[ cnWaitEventStop       ] = m_oStopEv;
                oEvents[ cnWaitEventSuspend    ] = m_oSuspendEv;
                oEvents[ cnWaitEventRNI        ] = m_oSUEv;
                oEvents[ cnWaitEventCEN        ] = m_oWatcherEv;
            }

            try
            {
                while( bAllOK )
                {
                    // Cleared run or listen flags end the loop, except while suspended, when the
                    // loop keeps waiting so that a stop or resume can still arrive.
                    if( !m_bRun || !m_bListen )
                    {
                        if(!m_bSuspended)
                        {
                            bAllOK = false;
                            break;
                        }
                    }

                    switch( WaitHandle.WaitAny( oEvents, nTimeout, false ) )
                    {
                    case cnWaitEventStop:
                        EvrerixLog.LogEventFlow( "stop event" );
                        m_bRun = false;
                        m_bListen = false;
                        m_bSuspended = false;
                        bAllOK = false;
                        break;

                    // One event serves both pause and continue, so each signal flips the suspended
                    // state.
                    case cnWaitEventSuspend:
                        m_oSuspendEv.Reset();
                        if( !m_bSuspended )
                        {
                            EvrerixLog.LogEventFlow( "suspend event" );
                            m_bSuspended = true;
                        }
                        else
                        {
                            EvrerixLog.LogEventFlow( "resume event" );
                            m_bSuspended = false;
                        }
                        break;

                    // The event is reset before the work, so a Set raised during the update wakes
                    // the loop again. While suspended, the signal is consumed without work.
                    // bReportRunning is set so that the next idle timeout logs "running" once.
                    case cnWaitEventRNI:
                        m_oSUEv.Reset();
                        if( !m_bSuspended )
                        {
                            EvrerixLog.LogEventFlow( "SU event" );
                            ExecUpdateProc( m_cnUpdateWatcher );
                            if (cntTimeoutRfsh == TimeSpan.Zero)
                            {
                                ExecUpdateProc(m_cnUpdateDB);
                            }
                        }
                        bReportRunning = true;
                        break;

                    // A watcher change triggers an immediate save only in debug mode or when
                    // periodic refresh is off; otherwise the change waits for the next refresh.
                    case cnWaitEventCEN:
                        m_oWatcherEv.Reset();
                        if( !m_bSuspended )
                        {
                            EvrerixLog.LogEventFlow( "Watcher event" );
                            if( EvrerixSettings.DebugMode() || cntTimeoutRfsh == TimeSpan.Zero )
                            {
                                m_oWatchers.Save( false );
                            }
                        }
                        bReportRunning = true;
                        break;
                     
                    // An idle timeout logs the running state once after activity; further idle
                    // timeouts without new events log nothing.
                    case cnWaitEventTimeout:
                        if( !m_bSuspended )
                        {
                            if( bReportRunning )
                            {
                                EvrerixLog.LogEventService( m_csRunning );
                                bReportRunning = false;
                            }
                        }
                        break;

                    default:
                        bAllOK = false;
                        break;
                    }

                    // Only the SU, SV2 and watcher UDP listeners are checked here. The dispatcher
                    // and authentication threads stop the service from their own finally blocks
                    // when they end.
                    if( bAllOK && m_bRun && m_bListen )
                    {
                        if( !IsThreadAlive( m_cnThreadRNI ) || 
                            !IsThreadAlive( m_cnThreadSV2 ) || 
                            !IsThreadAlive( m_cnThreadCEN ) )
                        {
                            bAllOK = false;
                            break;
                        }
                    }

                    // Worked example with QueryTimeout 5, UpdateRate 30 and RefreshRate 300:
                    // pending queries are sent, unacknowledged ones are re-sent every 5 s until
                    // none remain, and from then on SU and watchers are updated every 30 s and
                    // saved every 300 s.
                    if( bAllOK && m_bRun && !m_bSuspended )
                    {
                        switch( nState )
                        {
                        // If no queries are pending on entry, the schedule jumps straight to the
                        // update state, with both timers starting from now. After a send leaves
                        // nothing pending, the ack check is scheduled QueryTimeout seconds later.
                        case cnStateQuery:
                            if( m_oSU.QueryPending( true ) > 0 )
                            {
                                EvrerixLog.LogEventService( "sending Query requests..." );
                                ExecUpdateProc( m_cnUpdateSU );
                            }
                            else
                            {
                                nState = cnStateUpdate;
                                dtNextUpdt = EvrerixUtil.DateTimeNow() + cntTimeoutUpdt;
                                dtNextRfsh = EvrerixUtil.DateTimeNow() + cntTimeoutRfsh;
                                break;
                            }

                            if (m_oSU.QueryPending(true) == 0)
                            {
                                nState++;
                                dtNextQuery = EvrerixUtil.DateTimeNow() + cntTimeoutQuery;
                            }
                            break;

                        // Pending queries are re-sent only when the timer has expired; the state
                        // advances to updates once QueryPending(false) reports none, which also
                        // resets both update timers.
                        case cnStateQueryCheckAcks:
                            if( dtNextQuery <= EvrerixUtil.DateTimeNow() &&
                                m_oSU.QueryPending( false ) > 0 )
                            {
                                EvrerixLog.LogEventFlow( "checking Query Acks..." );
                                ExecUpdateProc( m_cnUpdateSU );
                                dtNextQuery = EvrerixUtil.DateTimeNow() + cntTimeoutQuery;
                            }

                            if( m_oSU.QueryPending( false ) == 0 )
                            {
                                nState++;
                                dtNextUpdt = EvrerixUtil.DateTimeNow() + cntTimeoutUpdt;
                                dtNextRfsh = EvrerixUtil.DateTimeNow() + cntTimeoutRfsh;
                            }
                            break;

                        // The schedule does not leave this state. Each timer is re-armed from the
                        // time its work finished, not from when it was due, so delays in the work
                        // push later runs back.
                        case cnStateUpdate:
                            if( dtNextUpdt <= EvrerixUtil.DateTimeNow() )
                            {
                                ExecUpdateProc( m_cnUpdateBoth );
                                dtNextUpdt = EvrerixUtil.DateTimeNow() + cntTimeoutUpdt;
                            }

                            if( cntTimeoutRfsh > TimeSpan.Zero &&
                                dtNextRfsh <= EvrerixUtil.DateTimeNow() )
                            {
                                ExecUpdateProc( m_cnUpdateDB );
                                dtNextRfsh = EvrerixUtil.DateTimeNow() + cntTimeoutRfsh;
                            }

                            break;

                        // Any unexpected state is reset to the update state with fresh timers and
                        // then handled as that state.
                        default:
                            nState = cnStateUpdate;
                            dtNextUpdt = EvrerixUtil.DateTimeNow() + cntTimeoutUpdt;
                            dtNextRfsh = EvrerixUtil.DateTimeNow() + cntTimeoutRfsh;
                            goto case cnStateUpdate;
                            
                        }
                    }
                }
            }
            catch( Exception e )
            {
                EvrerixLog.LogEventService( e.ToString() );
            }
            finally
            {
                // If the loop ends while m_bRun is still set, meaning it did not end through the
                // stop event, the service asks the service manager to stop itself, which leads to
                // OnStop. Clearing m_bListen ends the UDP listener loops.
                oEvents = null;
                EvrerixLog.LogEventService( "service thread ended" );
                if( m_bRun )
                {
                    m_bRun = false;
                    ExecCommand( m_cnCmdStop );
                }
                m_bListen = false;
            }
        }
        protected void FentevexServiceMain()
        {
            EvrerixLog.LogEventService("Dispatcher thread started");
            try
            {
                // The authentication and non-ARS managers receive the SU store and the SU event so
                // that they can signal ServiceMain. The dispatcher's ThreadStart then runs on this
                // thread, and when it returns or throws, this thread ends and stops the service if
                // it is still running.
                m_oAuthenListener = FentevexMessageDispatcher.getInstance().GetAuthManager();
                m_oAuthenListener.SetFentevexSU(m_oSU);
                m_oAuthenListener.SetSUEv(m_oSUEv);

                m_oNonARSManager = FentevexMessageDispatcher.getInstance().GetNonARSManager();
                m_oNonARSManager.SetFentevexSU(m_oSU);
                m_oNonARSManager.SetSUEv(m_oSUEv);

                FentevexMessageDispatcher.getInstance().ThreadStart();


            }
            catch (Exception e)
            {
                EvrerixLog.LogEventService(e.ToString());
            }
            finally
            {
                EvrerixLog.LogEventService("Message Dispatcher thread ended");
                if (m_bRun)
                {
                    m_bRun = false;
                    ExecCommand(m_cnCmdStop);
                }
                m_bListen = false;
            }
        }

        /// <summary>
        /// Runs the authentication manager's listen loop on this thread;
        /// ShutdownAuthenListenerThread ends it. m_oAuthenListener is fetched here as well as in
        /// FentevexServiceMain, from the same GetAuthManager call.
        /// </summary>
        protected void AuthListener()
        {
            EvrerixLog.LogEventService("AuthListener thread started");
            try
            {
                m_oAuthenListener = FentevexMessageDispatcher.getInstance().GetAuthManager();

                if (m_oAuthenListener != null)
                {
                    m_oAuthenListener.AuthListener();
                }

            }
            catch (Exception e)
            {
                EvrerixLog.LogEventService(e.ToString());
            }
            finally
            {
                EvrerixLog.LogEventService("Authentication Listener thread ended");
                if (m_bRun)
                {
                    m_bRun = false;
                    ExecCommand(m_cnCmdStop);
                }
                m_bListen = false;
            }
        }

        /// <summary>
        /// Receives SU datagrams while running and listening. The server is built lazily: an empty,
        /// any-host or localhost address binds only the port, and any other address binds host and
        /// port. The host is read once at thread start, and the port each time the server is
        /// rebuilt.
        /// </summary>
        protected void SuListener()
        {
            EvrerixLog.LogEventService( "SU thread started" );

            if( m_oSU != null )
            {
                string csHost = EvrerixSettings.AddressPN();
                byte[] aData = null;

                // A store that is not operational is only logged; the listener still runs.
                if( !m_oSU.IsOperational() )
                {
                    EvrerixLog.LogEventService( "Failed to initialize persistent repository for SU info" );
                }

                try
                {
                    while( m_bRun && m_bListen )
                    {
                        //create if not exist
                        if( suUdpServer == null )
                        {
                            int nPort = EvrerixSettings.PortSU();
                                
                            if( csHost.Length == 0 || csHost == EvrerixOpt.m_csAnyHost || csHost == EvrerixOpt.m_csLocalHost )
                            {
                                suUdpServer = new EvrerixUDP( nPort );
                            }
                            else
                            {
                                suUdpServer = new EvrerixUDP( csHost, nPort );
                            }

                            if( suUdpServer == null )
                            {
                                break;
                            }

                            EvrerixLog.LogEventIP( "RNI listener started:", csHost, nPort );
                        }

                        aData = suUdpServer.DoListen();

                        // Data read after the flags were cleared is ignored. A null result skips
                        // processing and the loop goes on, which differs from the watcher
                        // listener, where null ends the thread.
                        if( m_bRun && m_bListen && aData != null )
                        {
                            bool bRequestUpdate = false;

                            // ProcessRNI runs under lock(this) with a stamp from EventTime, so it
                            // cannot interleave with UpdateEventTime. A true result sets the SU
                            // event, and ServiceMain then notifies watchers.
                            lock( this )
                            {
                                if( suUdpServer.ProcessRNI( ref m_oSU, aData, EventTime() ) )
                                {
                                    bRequestUpdate = true;
                                }
                            }

                            if( bRequestUpdate )
                            {
                                m_oSUEv.Set();
                            }
                        }  
                    }
                }
                catch( Exception e )
                {
                    EvrerixLog.LogEventService( e.ToString() );
                }
                finally
                {
                    // If the loop left while both flags were still set, clearing m_bListen makes
                    // ServiceMain leave its loop and stop the service.
                    if( m_bRun && m_bListen )
                    {
                        m_bListen = false;
                    }
                }
            }
            EvrerixLog.LogEventService( "SU thread ended" );
        }
        #endregion
        #region CEN Listner methods
        /// <summary>
        /// Thread-pool handler for one accepted SV2 connection. It reads until a read returns 0,
        /// m_bRun clears or an exception occurs, and feeds the bytes into MessageBuffer, which
        /// yields complete messages. Each message is dispatched by its type byte. When the
        /// connection ends, it is removed from the SV2 connection list and that address and port
        /// lose their watcher subscription.
        /// </summary>
        private void HandleIncomingSV2Connection(object connection)
        {
            TcpClient tcpClient = null;

            try
            {
                tcpClient = (TcpClient)connection;

                EvrerixLog.Info("Client connected: " + tcpClient.Client.ToString());
                
                EvrerixWatcher oSubWatcher = null;
                EvrerixTcpSV2 SV2Server = new EvrerixTcpSV2(tcpClient);                

                byte[] aData = new byte[dhParamsSize];
                MessageBuffer msgBuffer = new MessageBuffer(2048);

                // Any positive start value would do; it only lets the while condition pass before
                // the first read.
                int bytesRead = 10000;
                short sMsgType = 0;

                string sIPAddr = string.Empty;
                int nPort = 0;

                MessageBase fentevexMessage = null;

                try
                {
                    while ( m_bRun && bytesRead > 0 )
                    {
                        bytesRead = SV2Server.Read( aData, 0, aData.Length );
                        
                        // While m_bRun stays set but m_bListen is cleared, data is read and
                        // discarded, and the connection stays open.
                        if ( m_bRun && m_bListen && bytesRead > 0 )
                        {
                            // The peer address and port are taken on the first data. If the peer
                            // closes before sending anything, RemoveSubscription below is called
                            // with an empty address and port 0.
                            sIPAddr = ( (IPEndPoint)tcpClient.Client.RemoteEndPoint ).Address.ToString();
                            nPort = ( (IPEndPoint)tcpClient.Client.RemoteEndPoint ).Port;
                            
                            msgBuffer.Add(aData, bytesRead);
                            byte[] msgDataBytes = null;
                            
                            while( ( msgDataBytes = msgBuffer.GetCompleteSv2Message() ) != null )
                            {
                                // The first two bytes of each complete message are dropped, and
                                // the next byte is the type. For example, the message [x, y, T,
                                // d1, d2] becomes [T, d1, d2] with type T.
                                byte[] CompleteDataBytes = new byte[msgDataBytes.Length - 2];
                                for (int i = 0; i < msgDataBytes.Length - 2; i++)
                                {
                                    CompleteDataBytes[i] = msgDataBytes[i + 2];
                                }
                                
                                sMsgType = CompleteDataBytes[0];

                                if ( sMsgType == EvrerixConst.m_cbSubscribeV2 )
                                {
                                    // The SV2 flag passed to the watcher marks a subscription that
                                    // arrived over TCP; only a message that parses as subscribing
                                    // is handed to ExecWatcherProc.
                                    oSubWatcher = new EvrerixWatcher( sIPAddr, nPort, CompleteDataBytes, false, true );
                                    if( oSubWatcher != null && oSubWatcher.IsSubscribing() )
                                    {
                                        ExecWatcherProc( oSubWatcher );
                                    }
                                }
                                //KeepAliveMessage: send an ack back
                                else if(sMsgType == EvrerixConst.m_cbKeepAlive)
                                {
                                    // The acknowledgement is three bytes: the ack type followed by
                                    // bytes 1 and 2 of the keep-alive, echoed back. A failed send
                                    // is logged, and the connection stays open.
                                    List<byte> ack = new List<byte>();
                                    ack.Add(EvrerixConst.m_cbKeepAliveAck);
                                    ack.Add(CompleteDataBytes[1]);
                                    ack.Add(CompleteDataBytes[2]);
                                    try
                                    {
                                        SV2Server.SendData(ack.ToArray(), ack.Count);
                                    }
                                    catch (Exception ex)
                                    {
                                        EvrerixLog.Info("SV2 send Keep Alive ack failed" + ex.ToString()); 
                                    }
                                    
                                }
                                else if (sMsgType == EvrerixConst.m_cbMobilityUpdate)
                                {
                                    // Mobility updates and deletes are parsed on this thread. Only
                                    // a non-null device string leads to a notification, which is
                                    // queued to the pool with MobilityUpdate true for an update
                                    // and false for a delete.
                                    EvrerixMobility FentevexParm = new EvrerixMobility(CompleteDataBytes);
                                    string sMobileupdate = null;

                                    sMobileupdate = FentevexParm.processUpdateMsg();
                                    if (sMobileupdate != null)
                                    {
                                            ThreadPool.QueueUserWorkItem(
                                             new WaitCallback(SendMobUpdateCb),
                                             new MobNotifyParams(sMobileupdate, true, FentevexParm));
                                    }
                                }
                                else if (sMsgType == EvrerixConst.m_cbMobilityDelete)
                                {
                                    EvrerixMobility FentevexParm = new EvrerixMobility(CompleteDataBytes);
                                    string sMobiledelete = null;

                                    sMobiledelete = FentevexParm.processDeleteMsg();
                                    if (sMobiledelete != null)
                                    {
                                        ThreadPool.QueueUserWorkItem(
                                        new WaitCallback(SendMobUpdateCb),
                                        new MobNotifyParams(sMobiledelete, false, FentevexParm));

                                    }
                                }
                                else if (sMsgType == EvrerixConst.m_cbARSQueryRequest)
                                {
                                    // ARS queries, device updates and deletes, and logouts go to
                                    // the dispatcher queue; activity messages go through
                                    // ExecActivityProc, and version queries through
                                    // SendVerQueryResp. Types that match no branch are ignored.
                                    FentevexMessageDispatcher.getInstance().SendMessage(new ARSQueryMessage(sIPAddr, nPort, CompleteDataBytes));
                                }
                                //RadioActivity Update
                                else if (sMsgType == EvrerixConst.m_cbActivityUpdate)
                                {
                                    fentevexMessage = new EvrerixUpdateRadioActMsg(sIPAddr, nPort, CompleteDataBytes);
                                    if (fentevexMessage != null)
                                    {
                                        ExecActivityProc(fentevexMessage);
                                    }
                                }
                                else if (sMsgType == EvrerixConst.m_cbActivityQueryReq)
                                {
                                    fentevexMessage = new EvrerixQueryRadioActMsg(sIPAddr, nPort, CompleteDataBytes);
                                    if (fentevexMessage != null)
                                    {
                                        ExecActivityProc(fentevexMessage);
                                    }
                                }
                                //DeviceUpdate and DeviceDelete
                                else if (sMsgType == EvrerixConst.m_cbDevUpdateReq)
                                {
                                    FentevexMessageDispatcher.getInstance().SendMessage(new DeviceUpdateMessage(sIPAddr, nPort, CompleteDataBytes));
                                         
                                }
                                else if (sMsgType == EvrerixConst.m_cbDevDeleteReq)
                                {
                                    FentevexMessageDispatcher.getInstance().SendMessage(new DeviceDeleteMessage(sIPAddr, nPort, CompleteDataBytes));
                                }
                                else if (sMsgType == EvrerixConst.m_cbUserLogoutReq)
                                {
                                    FentevexMessageDispatcher.getInstance().SendMessage(new UserLogoutWatcherMessage(sIPAddr, nPort, CompleteDataBytes));
                                }
                                else if (sMsgType == EvrerixConst.m_cbDDMSVersionQuery)
                                {
                                    MessageBase oVersionMessage = new DDMSVersionMessage(sIPAddr, nPort, CompleteDataBytes);
                                    if (oVersionMessage != null)
                                    {
                                        SendVerQueryResp(oVersionMessage);
                                    }
                                }
                            }
                            msgDataBytes = null;
                        }
                    }
                }
                catch ( IOException )
                {
                    EvrerixLog.LogEvent( "TCP/sv2 socket shut down, interrupting blocking read I/O", PresenceNotifier.PNLogLevel.MEDIUM );
                }
                catch ( SocketException e )
                {
                    if ( e.SocketErrorCode != SocketError.Shutdown )
                    {
                        EvrerixLog.LogEvent( "TCP/sv2 socket shutting down, interrupting blocking read I/O", PresenceNotifier.PNLogLevel.MEDIUM );
                    }
                    else
                    {
                        EvrerixLog.LogEvent( "TCP/sv2 socket error, interrupting blocking read I/O. Exception: " + e.ToString(), PresenceNotifier.PNLogLevel.MEDIUM );
                    }
                }
                catch ( Exception e )
                {
                    EvrerixLog.LogEvent( "Error reading data from watcher: " + SV2Server.ToString() + "; exception info: " + e.ToString(), PresenceNotifier.PNLogLevel.MEDIUM );
                }

                EvrerixTcpSV2.RemoveConnectionList(((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address,
                                 ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Port);
                m_oWatchers.RemoveSubscription( sIPAddr, nPort );

            }
            catch ( Exception e )
            {
                EvrerixLog.LogEvent( "Error connecting to a watcher: " + ( tcpClient == null ? " No connection info " : tcpClient.ToString() ) + "; exception info: " + e.ToString(), PresenceNotifier.PNLogLevel.MEDIUM );
            }
        }
        /// <summary>
        /// Runs on a pool thread queued by HandleIncomingSV2Connection and passes the device, the
        /// update-or-delete flag and the parsed message on to the watchers.
        /// </summary>
        private void SendMobUpdateCb(object obj)
        {
            MobNotifyParams NotifyParams = (MobNotifyParams)obj;
            m_oWatchers.Notify(NotifyParams.Device, NotifyParams.MobilityUpdate, NotifyParams.FentevexParm);            
        }

        /// <summary>
        /// Accepts SV2 TCP connections while m_bRun is set and hands each accepted client to a pool
        /// thread. While suspended, it spins with Sleep(0) instead of accepting. The listening
        /// server is built lazily with the watcher port. Any exception ends the loop, and the
        /// finally block clears the field so that the next start builds a new server.
        /// </summary>
        protected void WatcherSV2Listener()
        {
            EvrerixLog.LogEventService("Watcher sv2 thread started");

            string csHost = EvrerixSettings.AddressPN();
            int nPort = EvrerixSettings.PortWatcher();

            try
            {
                while ( m_bRun )
                {
                    if( m_bSuspended )
                    {
                        Thread.Sleep( 0 );
                        continue;
                    }

                    if( watcherSV2Server == null )
                    {
                        if ( csHost.Length == 0 || csHost == EvrerixOpt.m_csAnyHost || csHost == EvrerixOpt.m_csLocalHost )
                        {
                            watcherSV2Server = new EvrerixTcpSV2( string.Empty, nPort );
                        }
                        else
                        {
                            watcherSV2Server = new EvrerixTcpSV2( csHost, nPort );
                        }

                        EvrerixLog.LogEventIP( "SV2 listener started:", csHost, nPort );
                    }

                    TcpClient tcpClient = watcherSV2Server.DoListen();
                    ThreadPool.QueueUserWorkItem( HandleIncomingSV2Connection, tcpClient );

                }
            }
            catch ( SocketException e )
            {
                if ( e.SocketErrorCode != SocketError.Shutdown )
                {
                    EvrerixLog.LogEvent( "SV2 server socket shutting down, interrupting blocking listen I/O", PresenceNotifier.PNLogLevel.MEDIUM );
                }
            }
            catch ( Exception e )
            {
                EvrerixLog.LogEventService( e.ToString() );
            }
            finally
            {
                if( watcherSV2Server != null )
                {
                    watcherSV2Server = null;
                }
            }

            EvrerixLog.LogEventService("SV2 Watcher thread ended");
        }

        /// <summary>
        /// Receives watcher subscription datagrams while running and listening, and idles with
        /// Sleep(0) while suspended. Each datagram becomes an EvrerixWatcher built from the
        /// sender's address and port. Subscribing watchers are accepted or rejected according to
        /// the transmission mode.
        /// </summary>
        protected void WatcherListener()
        {
            EvrerixLog.LogEventService( "Watcher thread started" );

            if( m_oWatchers != null )
            {
                string csHost = EvrerixSettings.AddressPN();

                EvrerixWatcher oSubWatcher = null;
                byte[] aData = null;
                if( !m_oWatchers.IsOperational() )
                {
                    EvrerixLog.LogEventService( "Failed to initialize persistent repository for Watcher info" );
                }


                try
                {
                    while( m_bRun && m_bListen )
                    {
                        if( m_bSuspended )
                        {
                            Thread.Sleep( 0 );
                            continue;
                        }

                        if ( watcherUdpServer == null )
                        {
                            int nPort = EvrerixSettings.PortWatcher();

                            if( csHost.Length == 0 || csHost == EvrerixOpt.m_csAnyHost || csHost == EvrerixOpt.m_csLocalHost )
                            {
                                watcherUdpServer = new EvrerixUDP( nPort );
                            }
                            else
                            {
                                watcherUdpServer = new EvrerixUDP( csHost, nPort );
                            }

                            if( watcherUdpServer == null )
                            {
                                break;
                            }

                            EvrerixLog.LogEventIP( "CEN listener started:", csHost, nPort );
                        }

                        aData = watcherUdpServer.DoListen();
                        oSubWatcher = null;
                        // A null datagram, or cleared flags, ends the watcher thread rather than
                        // skipping one packet. A server that DoResetParams closed and cleared is
                        // built anew on the next pass.
                        if( m_bRun && m_bListen && aData == null && watcherUdpServer == null )
                        {
                            continue;
                        }
                        if( !m_bRun || !m_bListen || aData == null )
                        {
                            break;
                        }

                        // The client address and port belong to the datagram just returned by
                        // DoListen, and are read before the next receive can change them.
                        string Address = watcherUdpServer.GetClientAddress();
                        int Port = watcherUdpServer.GetClientPort();

                        oSubWatcher = new EvrerixWatcher( Address, Port, aData, false, false );
                     
                        aData = null;

                        if( oSubWatcher != null && oSubWatcher.IsSubscribing() )
                        {
                            // Clear and SecureAndClear accept every subscription. Secure accepts
                            // only datagrams whose first byte is a keep-alive and rejects the rest
                            // with a log entry. Any other mode logs an error for each datagram.
                            switch (EvrerixSettings.TransmissionMode())
                            {
                                case EvrerixConst.ETransMode.SecureAndClear:
                                case EvrerixConst.ETransMode.Clear:
                                    ExecWatcherProc(oSubWatcher);
                                    break;
                                case EvrerixConst.ETransMode.Secure:
                                    if (oSubWatcher.IsFirstByteKeepAlive())
                                    {
                                        ExecWatcherProc(oSubWatcher);
                                    }
                                    else
                                    {
                                        EvrerixLog.LogEventIP("Subscription has been rejected for", watcherUdpServer.GetClientAddress(), watcherUdpServer.GetClientPort());
                                        if (EvrerixLog.IsLoggingWatcher())
                                        {
                                            EvrerixLog.TraceMessage("Subscription rejected since only TLS connections are allowed.",
                                                                  PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Warn);
                                        }
                                    }
                                    break;
                                default:
                                    EvrerixLog.TraceMessage(EvrerixSettings.TransmissionMode().ToString() + " transmission mode not supported by PN Service.",
                                                         PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Error);
                                    break;
                            }
                        }
                    }
                }
                catch ( SocketException e )
                {
                    if ( e.SocketErrorCode != SocketError.Shutdown )
                    {
                        EvrerixLog.LogEvent( "TCP server socket shutting down, interrupting blocking listen I/O", PresenceNotifier.PNLogLevel.MEDIUM );
                    }
                }
                catch( Exception e )
                {
                    EvrerixLog.LogEventService( e.ToString() );
                }
                finally
                {
                    // As in SuListener, an unexpected exit clears m_bListen, which makes
                    // ServiceMain stop the service.
                    if( m_bRun && m_bListen )
                    {
                        m_bListen = false;
                    }
                }
            }

            EvrerixLog.LogEventService( "Watcher thread ended" );
        }
        #endregion
		#region Thread Execution handling methods

		/// <summary>
		/// Queues the update to the thread pool when pool mode is on. If queuing returns false or
		/// throws, or pool mode is off, the update runs inline on the caller, so ServiceMain blocks
		/// until it finishes.
		/// </summary>
		private void ExecUpdateProc( int nExecMode )
        {
            bool bExecuted = false;

            if( UseThreadPool() )
            {
                try
                {
                    if( ThreadPool.QueueUserWorkItem( UpdateProc, nExecMode ) )
                    {
                        bExecuted = true;
                    }
                }
                catch( Exception e )
                {
                    EvrerixLog.LogEventService( e.ToString() );
                }
            }

            if( !bExecuted )
            {
                UpdateProc( nExecMode );
            }
        }
        /// <summary>
        /// Watchers whose first byte is a keep-alive run inline on the calling listener thread even
        /// in pool mode. All others are queued, with the same inline fallback as ExecUpdateProc.
        /// </summary>
        private void ExecWatcherProc( EvrerixWatcher oWatcher )
        {
            bool bExecuted = false;

            if( UseThreadPool() && !oWatcher.IsFirstByteKeepAlive())
            {
                try// Change Route for reply Notification using ThreadPool
                {
                    if( ThreadPool.QueueUserWorkItem( WatcherProc, oWatcher ) )
                    {
                        bExecuted = true;
                    }
                }
                catch( Exception e )
                {
                    EvrerixLog.LogEventService( e.ToString() );
                }
            }

            if( !bExecuted )
            {
                WatcherProc( oWatcher );
            }
        }

        /// <summary>
        /// The stamp is taken first, which may spin until the clock passes the previous stamp. A
        /// null state object means mode 0, the SU update. During shutdown, the log line is prefixed
        /// "Canceled " and the method returns before any work, including the connection-list
        /// update.
        /// </summary>
        protected void UpdateProc( object oObj )
        {
            long nStart = 0;
            int nExecMode = 0;

            nStart = UpdateEventTime();

            if( oObj != null )
            {
                nExecMode = (int)oObj;
            }

            if( EvrerixLog.IsLoggingFlow() )
            {
                String csMsg = string.Empty;

                if (m_bStopProcessRunning)
                    csMsg = "Canceled ";

                switch( nExecMode )
                {
                case m_cnUpdateSU:
                    csMsg += "updating SU status...";
                    break;

                case m_cnUpdateWatcher:
                    csMsg += "updating Watcher status...";
                    break;

                case m_cnUpdateBoth:
                    csMsg += "updating SU & Watcher status...";
                    break;

                case m_cnUpdateDB:
                    csMsg += "refreshing DB...";
                    break;

                default:
                    csMsg += "unknown update request...";
                    break;
                }

                EvrerixLog.LogEventFlow(csMsg);
            }

            if (m_bStopProcessRunning)
                return;
            switch( nExecMode )
            {
            // A true result from the SU update sets the SU event again, so ServiceMain wakes and
            // notifies watchers. In Both mode the update result is ignored and watchers are
            // notified directly with this call's stamp.
            case m_cnUpdateSU:
                if( m_oSU != null  && 
                    m_oSU.Update( m_oWatchers ) &&
                    m_oSUEv != null )
                {
                    m_oSUEv.Set();
                }
                break;

            case m_cnUpdateWatcher:
                if(m_oWatchers != null )
                {
                    m_oWatchers.Notify( ref m_oSU, nStart );
                }
                break;

            case m_cnUpdateBoth:
                if( m_oSU != null )
                {
                   m_oSU.Update( m_oWatchers );
                }
                if( m_oWatchers != null )
                {
                    m_oWatchers.Notify( ref m_oSU, nStart );
                }
                break;

            case m_cnUpdateDB:
               Save( false );
               break;
            }
            // The TCP connection list is updated after every non-cancelled update, including an
            // unknown mode that did no other work.
            EvrerixTCP.UpdateConnectionList();

            if (EvrerixLog.IsLoggingFlow())
            {                
                EvrerixLog.LogEventFlow( "update procedure ended." );
            }
        }
        
        /// <summary>
        /// A watcher argument is a subscription request; a successful subscription sets the watcher
        /// event, which may trigger a save in ServiceMain. A null argument notifies all watchers
        /// instead. Exceptions are swallowed and logged only when flow logging is on.
        /// </summary>
        protected void WatcherProc( object oObj )
        {
            if (m_bStopProcessRunning)
            {
                if (EvrerixLog.IsLoggingFlow())
                {
                    EvrerixLog.LogEventFlow("Canceled watcher request.");
                }
                return;
            }
            try
            {

                long nStart = 0;
                nStart = UpdateEventTime();

                if (m_oWatchers != null)
                {
                    if (oObj != null)
                    {
                        EvrerixWatcher oSubWatcher = (EvrerixWatcher)oObj;
                        if (oSubWatcher.IsSubscribing() &&
                            m_oWatchers.Subscribe(ref oSubWatcher, ref m_oSU, nStart) &&
                            m_oWatcherEv != null)
                        {
                            m_oWatcherEv.Set();
                        }

                        oSubWatcher = null;
                    }
                    else
                    {
                        m_oWatchers.Notify(ref m_oSU, nStart);
                    }
                }
            }
            catch(Exception e)
            {
                if (EvrerixLog.IsLoggingFlow())
                {
                    EvrerixLog.Info(String.Format("WatcherProc exception[{0}]", e.ToString()));
                }
            }
        }

        //Changes added for Net-Info Spec Changes
        public static bool sendUdpData(byte[] aData, int nDataLen, string sIP, int nPort)
        {
            // Sends through the SU UDP socket. It returns false when that socket does not exist,
            // for example before SuListener builds it or between a close and the rebuild, or when
            // Send throws.
            bool retval = false;
            try{
                if (suUdpServer != null)
                {
                    suUdpServer.Send(aData, nDataLen, sIP, nPort);
                    retval = true;
                }
            }
            catch{
                retval = false;
            }
            return retval;
        }

        public static IntPtr getmobilityDBstatus()
        {
            return mobilityDBstatus;
        }
        /// <summary>
        /// Work is dropped once shutdown has begun. Otherwise the message runs its own Handler,
        /// receiving itself as the argument.
        /// </summary>
        protected void ActivityProc(Object oObj)
        {
            if (m_bStopProcessRunning)
            {
                if (EvrerixLog.IsLoggingFlow())
                {
                    EvrerixLog.LogEventFlow("Canceled watcher request.");
                }
                return;
            }
            if (oObj != null)
            {                
                MessageBase fentevexReqHnlr = (MessageBase)oObj;
                fentevexReqHnlr.Handler(fentevexReqHnlr);
            }
        }
        #endregion



        /// <summary>
        /// Same pattern as ExecUpdateProc: the message is queued in pool mode, with an inline
        /// fallback when queuing fails or pool mode is off.
        /// </summary>
        private void ExecActivityProc(MessageBase oMsg)
        {
            bool bExecuted = false;

            if (UseThreadPool())
            {
                try// Change Route for reply Notification using ThreadPool
                {
                    if (ThreadPool.QueueUserWorkItem(ActivityProc, oMsg))
                    {
                        bExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    EvrerixLog.LogEventService(e.ToString());
                }
            }

            if (!bExecuted)
            {
                ActivityProc(oMsg);
            }
        }
        /// <summary>
        /// Queues the version reply to the pool in pool mode, and otherwise builds and sends it on
        /// the calling connection thread.
        /// </summary>
        private void SendVerQueryResp(MessageBase oMsg)
        {
            bool bExecuted = false;

            if (UseThreadPool())
            {
                try
                {
                    if (ThreadPool.QueueUserWorkItem(HandleVersionQuery, oMsg))
                    {
                        bExecuted = true;
                    }
                }
                catch (Exception e)
                {
                    EvrerixLog.LogEventService(e.ToString());
                }
            }

            if (!bExecuted)
            {
                HandleVersionQuery(oMsg);
            }

        }

        /// <summary>
        /// The reply is the response type byte, then the dialog ID bytes in BitConverter's machine
        /// byte order, then two TLVs: this assembly's version and the protocol version. istart
        /// moves on by the length each WriteDataTLV returns; for example, a 4-byte DialogID puts
        /// the first TLV at offset 5. Only the used part of the buffer is copied and sent back to
        /// the requester's address and port.
        /// </summary>
        private void HandleVersionQuery(object msg)
        {
            DDMSVersionMessage verMessage = (DDMSVersionMessage)msg;
            string sVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string sApiVersion = EvrerixConst.m_cbProtocolVersion.ToString();

            byte[] queryRespBytes = new byte[EvrerixConst.m_cnDataBuffer];
            int istart = 0;
            queryRespBytes[istart++] = EvrerixConst.m_cbDDMSVersionResp;
            byte[] sdidBytes = BitConverter.GetBytes(verMessage.DialogID);
            for (int i = 0; i < sdidBytes.Length; i++)
            {
                queryRespBytes[istart++] = sdidBytes[i];
            }
            istart += FentevexTLVEncoder.WriteDataTLV(sVersion, FentevexTLVTags.TAG_DDMS_PN_VER, ref queryRespBytes, istart);
            istart += FentevexTLVEncoder.WriteDataTLV(sApiVersion, FentevexTLVTags.TAG_DDMS_API_VER, ref queryRespBytes, istart);

            byte[] responseBytes = new byte[istart];
            Array.Copy(queryRespBytes, responseBytes, istart);
            EvrerixTcpSV2.SendData2Watcher(verMessage.IPAddress, verMessage.Port, responseBytes, 0);
        }
	}
    
}
