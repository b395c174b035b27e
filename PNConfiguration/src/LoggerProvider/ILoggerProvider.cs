using System;

namespace PNConfiguration.LoggerProvider
{
    /// <summary>
    /// Abstract base that the logging factory returns; callers depend only on these members, never
    /// on the log4net type.
    /// </summary>
    public abstract class ILoggerProvider
    {
        /// <summary>
        /// Levels map one to one onto log4net levels in DoLog; an added member would reach DoLog's
        /// default branch.
        /// </summary>
        public enum ELogLevel
        {
            Debug,
            Error,
            Fatal,
            Info,
            Warn
        };

        public abstract void ConfigureLogger(int maxSizeRollBackups, Int64 maxFileSize);
        public abstract string GetLoggerFilePath();
        public abstract void LogMsg(string msg, ELogLevel level);
        public abstract void LogWinEventMsg(string msg, ELogLevel level);
        public abstract void LogError(string msg);
        public abstract void ShutDown();
    }
}
