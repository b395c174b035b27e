/*
 * Writes configuration details to the log: single parameters or all of them, the paths of the
 * files the program uses, and the outcome of loading the settings. All members are static, and
 * each logs through EvrerixLog; LoadParams is the only one that changes state, through
 * EvrerixSettings.Load.
 */
using System;
using System.IO;

namespace CalveDex
{
    sealed class EvrerixParams
    {
        /// <summary>
        /// The private constructor means no instance can be created.
        /// </summary>
        private EvrerixParams() 
        {
        }

        /// <summary>
        /// Logs one parameter as "name=value [note]"; names unknown to EvrerixOpt are skipped
        /// silently.
        /// </summary>
        public static void TraceParam(String paramName)
        {
            if (EvrerixOpt.ParamExist(paramName))
            {
                String sMsg = paramName + "="
                   + EvrerixSettings.ParamValue(paramName);
                String sNote = EvrerixOpt.ParamNote(paramName);
                if (!String.IsNullOrEmpty(sNote))
                {
                    sMsg += " [" + sNote + "]";
                }
                EvrerixLog.TraceMessage(sMsg, PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
            }
        }

        /// <summary>
        /// Logs parameters in the order of EvrerixOpt.m_caParamsRows.
        /// </summary>
        public static void TraceParams()
        {
            // Each row is passed straight to TraceParam, so rows EvrerixOpt does not recognize
            // produce no output.
            foreach (String sParamRow in EvrerixOpt.m_caParamsRows)
            {
                TraceParam(sParamRow);
            }
        }

        /// <summary>
        /// Logs five file paths at Info level, one per line, in a fixed order; none is checked for
        /// existence.
        /// </summary>
        public static void ListFileNames()
        {
            EvrerixLog.TraceMessage("Params File: " + EvrerixSettings.ParamsFilePath(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
            EvrerixLog.TraceMessage("Log File: " + EvrerixLog.LogFilePath(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
            EvrerixLog.TraceMessage("SU Storage File: " + EvrerixEncSU.GetStorageFile(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
            EvrerixLog.TraceMessage("User Storage File: " + EvrerixUsers.GetStorageFile(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
            EvrerixLog.TraceMessage("Watchers Storage File: " + EvrerixWatchers.GetStorageFile(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
        }

        /// <summary>
        /// Returns whether the settings loaded. A non-empty error text is logged in place of the
        /// generic failure message, so only one message is written.
        /// </summary>
        public static Boolean LoadParams(Boolean bRequest)
        {
            // sError starts empty, so the Length check below is true only if Load writes text
            // through the ref parameter.
            String sError = String.Empty;
            Boolean bLoaded = false;

            bLoaded = EvrerixSettings.Load(ref sError, bRequest);
            // The error text is checked before bLoaded, so if Load returns true and also sets an
            // error, the error is still logged and true is returned.
            if (sError.Length > 0)
            {
                EvrerixLog.LogEventMain("Error on loading config parameters: " + sError);
            }
            else if (!bLoaded)
            {
                EvrerixLog.LogEventMain("Failed to load config parameters.");
            }
            return bLoaded;
        }
    }
}
