using System;
using System.Reflection;
using System.Text;

namespace PNConfiguration
{
    /// <summary>
    /// Static hub that forwards engine log lines to whichever handlers the host attaches; with no
    /// handler attached, messages are dropped.
    /// </summary>
    public static class Logger
    {
        public delegate void DebugMsgHandle(string msg);
        private static DebugMsgHandle mDebugHandle;
        public static event DebugMsgHandle OnDebugLog
        {
            add { mDebugHandle += value; }
            remove { mDebugHandle -= value; }
        }

        public delegate void ErrorMsgHandle(string msg);
        private static ErrorMsgHandle mErrorHandle;
        public static event ErrorMsgHandle OnErrorLog
        {
            add { mErrorHandle += value; }
            remove { mErrorHandle -= value; }
        }

        /// <summary>
        /// Does nothing unless a debug handler is attached. Each line is prefixed with this
        /// assembly's name, e.g. "[PNConfigurationEngine] msg".
        /// </summary>
        internal static void LogDebug(string msg)
        {
            if (mDebugHandle != null)
            {
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                mDebugHandle("[" + assemblyName + "] " + msg);
            }
        }

        /// <summary>
        /// Falls back to the debug handler when no error handler is attached, so errors still show
        /// up wherever debug output goes.
        /// </summary>
        internal static void LogError(string msg)
        {
            if (mErrorHandle != null)
            {
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                mErrorHandle("[" + assemblyName + "] " + msg);
            }
            else
            {
                LogDebug(msg);
            }
        }

        /// <summary>
        /// Walks the InnerException chain and joins each Message with a trailing space. The
        /// argument must not be null, because the first Message is read before any check.
        /// </summary>
        internal static string JoinInnerExceptions(Exception ex)
        {
            StringBuilder s = new StringBuilder();

            do
            {
                s.Append(ex.Message + " ");
                ex = ex.InnerException;
            }
            while (ex != null);

            return s.ToString();
        }
    }
}
