using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using System;


namespace PNConfiguration.LoggerProvider
{
    /// <summary>
    /// Implementation of Log4net logging engne. 
    /// </summary>
    internal class Log4netLogger : ILoggerProvider
    {
        // Log file name extension
        private const string LOGFILEEXT = ".log"; 
        // Default backup file count
        private const int ROLLBACKUPS = 100;
        // Default log file size in KB
        private const int MAXFILESIZE = 5120;

        // Default log file path
        private readonly string mCommonAppPNLogsDir = Environment.GetFolderPath((Environment.SpecialFolder.CommonApplicationData)) + "\\Pritatro\\Presence Notifier\\Logs\\";
        private readonly string mLogFilePath;

        private readonly string mEventLogUniqueName = String.Empty;
        private readonly string mLogUniqueName = String.Empty;

        private log4net.ILog mLogger;
        private log4net.ILog mEventLogger;

        private LoggerProviderFactory.ELoggingAppl mLoggingAppl;

        private const string LOGGERLOGPREFIX = "Logger: ";
        private const string EVENTLOGNAME = "Application";
        /// <summary>
        /// Repository names come from the application enum, so every module of one application
        /// shares one file log and one event log. For example, PNService uses "PNServiceFileLog"
        /// and writes to "PNService.log".
        /// </summary>
        public Log4netLogger(LoggerProviderFactory.ELoggingAppl loggingAppl, string moduleName)
        {
            mEventLogUniqueName = loggingAppl.ToString() + "EventLog";
            mLogUniqueName = loggingAppl.ToString() + "FileLog";
            mLoggingAppl = loggingAppl;
            mLogFilePath = mCommonAppPNLogsDir + loggingAppl.ToString() + LOGFILEEXT; 

            #region Start file logger

            // GetRepository throws LogException when the repository does not exist yet. Only that
            // first call creates and configures the appender, so later loggers for the same
            // application reuse it.
            log4net.Repository.ILoggerRepository tmpLogRepository;
            try
            {
                tmpLogRepository = LogManager.GetRepository(mLogUniqueName);
            }
            catch (log4net.Core.LogException)
            {
                // If we are here it is because there is no logger associated with this logging module. 

                // Create loggerRep for this logging module
                tmpLogRepository = LogManager.CreateRepository(mLogUniqueName);

                // Congifure the logger repository. 
                RollingFileAppender prgmFileLogAppender = new RollingFileAppender()
                {
                    File = mLogFilePath,
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Composite,
                    MaxFileSize = MAXFILESIZE * 1024, // size in KB 
                    MaxSizeRollBackups = ROLLBACKUPS,
                    Layout = new PatternLayout("%utcdate [%t] %-5p %c ;%m%n "),
                };
                // Debug threshold lets every level through to the file.
                prgmFileLogAppender.Threshold = log4net.Core.Level.Debug;
                // ActivateOptions must run after the properties are set, or the appender would not
                // pick them up.
                prgmFileLogAppender.ActivateOptions();
                BasicConfigurator.Configure(tmpLogRepository, prgmFileLogAppender);
            }

            // Get the logger and associate the module implementing this logger to it
            // One log file logged by many modules and they can be distinguished from this attribute in logged string. 
            mLogger = LogManager.GetLogger(mLogUniqueName, moduleName);

            // start logging
            LogMsg(LOGGERLOGPREFIX + "File logger started.", ELogLevel.Info);

            #endregion

            // Launching Event logger for this process.
            LaunchEventLogger();
        }

        /// <summary>
        /// Failure here is caught and logged as a warning, so construction still succeeds and event
        /// logging is simply off.
        /// </summary>
        private void LaunchEventLogger()
        {
            try
            {
                // Start the event logger if not launched. 
                if (mEventLogger == null)
                {
                    log4net.Repository.ILoggerRepository loggerRep;
                    try
                    {
                        loggerRep = LogManager.GetRepository(mEventLogUniqueName);
                    }
                    catch (log4net.Core.LogException)
                    {
                        // Create loggerRep for this logging module
                        loggerRep = LogManager.CreateRepository(mEventLogUniqueName);

                        // Writes to the Windows "Application" log, using the enum name as the
                        // event source.
                        EventLogAppender appender = new EventLogAppender()
                        {
                            LogName = EVENTLOGNAME,
                            ApplicationName = mLoggingAppl.ToString(),
                            Layout = new PatternLayout("%m"),
                        };
                        appender.ActivateOptions();
                        BasicConfigurator.Configure(loggerRep, appender);
                    }

                    // Make use of the new loggerRep for this module
                    // One log file logged by many modules and they can be distinguished from this attribute in logged string. 
                    mEventLogger = LogManager.GetLogger(mEventLogUniqueName, mLoggingAppl.ToString());

                    // start logging
                    LogMsg(LOGGERLOGPREFIX + "Event logger started.", ELogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                // Keeping it null makes DoLog skip event output instead of using a half-built
                // logger.
                mEventLogger = null; // We do not want to operate with incomplete object. 
                // If we cannot launch Event Logging, this is not critical. We just will not have events logged for this agent. 
                LogMsg(LOGGERLOGPREFIX + "Cannot initialize Event logger: " + ex.ToString(), ELogLevel.Warn);
            }
        }

        /// <summary>
        /// A null logger is a silent no-op. Levels outside the enum are logged as Error together
        /// with a note naming the level.
        /// </summary>
        private void DoLog(string msg, ILog logObj, ELogLevel level)
        {
            if (logObj == null)
            {
                return; // event logger is not used - there is no reason for default log entry.
            }

            switch (level)
            {
                case ELogLevel.Debug:
                    {
                        logObj.Debug(msg);
                        break;
                    }
                case ELogLevel.Error:
                    {
                        logObj.Error(msg);
                        break;
                    }
                case ELogLevel.Fatal:
                    {
                        logObj.Fatal(msg);
                        break;
                    }
                case ELogLevel.Info:
                    {
                        logObj.Info(msg);
                        break;
                    }
                case ELogLevel.Warn:
                    {
                        logObj.Warn(msg);
                        break;
                    }
                default:
                    {
                        logObj.Error(LOGGERLOGPREFIX + level.ToString() + " log level not supported.");
                        logObj.Error(msg);
                        break;
                    }
            }
        }

        /// <summary>
        /// Prefixes the application name and logs as Warn to the event log only.
        /// </summary>
        private void EventWarnHandler(string msg)
        {
            DoLog(mLoggingAppl.ToString() + ": " + msg, mEventLogger, ELogLevel.Warn);
        }
        /// <summary>
        /// The event log is shut down first so its shutdown notice can still reach the open file
        /// log. Each part has its own try block, so a failure in one does not skip the other.
        /// </summary>
        public override void ShutDown()
        {
            #region Stop Event Logger

            // shut down event logging as well
            try
            {
                if (mEventLogger != null) // only if event logger was started;
                {
                    log4net.Repository.ILoggerRepository tmpLogRepository = LogManager.GetRepository(mEventLogUniqueName);
                    LogMsg(LOGGERLOGPREFIX + "Event logger is being shut down.", ELogLevel.Warn);
                    tmpLogRepository.Shutdown();
                }
            }
            catch (Exception ex)
            {
                LogMsg(LOGGERLOGPREFIX + "Cannot shut down the Event logger: " + ex.ToString(), ELogLevel.Warn);
            }

            #endregion

            #region Stop Log file

            // shut down file logging as well
            try
            {
                log4net.Repository.ILoggerRepository tmpLogRepository = LogManager.GetRepository(mLogUniqueName);

                LogMsg(LOGGERLOGPREFIX + "File logger is being shut down.", ELogLevel.Warn);
                tmpLogRepository.Shutdown();
            }
            catch (Exception ex)
            {
                LogMsg(LOGGERLOGPREFIX + "Cannot shut down the File logger: " + ex.ToString(), ELogLevel.Error);
            }

            #endregion
        }

        public override string GetLoggerFilePath()
        {
            return mLogFilePath;
        }

        /// <summary>
        /// maxFileSize is taken in KB and stored in bytes, e.g. 5120 becomes 5,242,880. Only the
        /// first appender of the file repository is examined. Any failure is logged and rethrown as
        /// a generic Exception.
        /// </summary>
        public override void ConfigureLogger(int maxSizeRollBackups, Int64 maxFileSize)
        {
            log4net.Repository.ILoggerRepository loggerRep = null;
            try
            {
                // getting access to the logger repository 
                loggerRep = LogManager.GetRepository(this.mLogUniqueName);

                // GetAppenders returns an array; it is copied so it can be indexed and counted.
                System.Collections.Generic.List<log4net.Appender.IAppender> appenderList = new System.Collections.Generic.List<log4net.Appender.IAppender>(loggerRep.GetAppenders());

                // only look at the first appender. 
                if ((appenderList.Count > 0) && (appenderList[0] is log4net.Appender.RollingFileAppender))
                {
                    // casting the appender to the correct type (the default file logging).
                    // What we recieve is in KB, while the file logger appender setting is in bytes
                    RollingFileAppender rollingFileAppender = appenderList[0] as log4net.Appender.RollingFileAppender;

                    rollingFileAppender.MaxFileSize = maxFileSize * 1024;

                    // The value is assigned only when it differs from the current one.
                    if (rollingFileAppender.MaxSizeRollBackups != maxSizeRollBackups)
                    {
                        rollingFileAppender.MaxSizeRollBackups = maxSizeRollBackups;
                    }
                }
                else
                {
                    throw new Exception("Encrypted appender not configured for " + mLoggingAppl.ToString() + " logger.");
                }
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                throw new Exception("Cannot configure logger: " + mLoggingAppl.ToString());
            }
        }
        

        public override void LogError(string msg)
        {
            DoLog(msg, mLogger, ELogLevel.Error);
        }

        public override void LogWinEventMsg(string msg, ELogLevel level)
        {
            DoLog(msg, mEventLogger, level);
        }

        public override void LogMsg(string msg, ELogLevel level)
        {
            DoLog(msg, mLogger, level);
        }
    }
}
