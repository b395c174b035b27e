/*
 * Makes the watcher list a single per-process instance and keeps its accepted watchers in an XML
 * file read and written through a stream factory. The constructor binds the factory to the storage
 * path and loads the file under the lock, rebuilding one watcher per row and adding it with
 * duplicate removal. Save writes only when bClose is set or the list was modified, and clears the
 * modified flag after a successful write. LoadData and SaveData build the same string-column table
 * schema, and RemoveSubscription drops watchers by IP address and TCP port.
 */
using System;
using System.Data;
using System.IO;
using Cryptography.FileStreamProvider;

namespace CalveDex
{
    // List of watchers
    [CLSCompliant(false)]
    public sealed class EvrerixWatchers : EvrerixWatcherList
    {
        // Store only one per process
        // only one instance is created
        private static volatile EvrerixWatchers m_oWatchers = null;
        /// <summary>
        /// Double-checked locking on a volatile field: the first getInstance call builds the
        /// instance and loads the file, and later calls return it without locking.
        /// </summary>
        private static object m_oSingletonLock = new object();
        public static EvrerixWatchers getInstance()
        {
            if (m_oWatchers == null)
            {
                lock (m_oSingletonLock)
                {
                    if (m_oWatchers == null)
                    {
                        m_oWatchers = new EvrerixWatchers();
                    }
                }
            }
            return m_oWatchers;
        }

        /// <summary>
        /// Supplies the read and write streams for the file path from GetStorageFile.
        /// </summary>
        private AbstractFileStreamFactory mWatcherFileStream;

        // constructor
        public EvrerixWatchers():base()
        {
            mWatcherFileStream = new FileStreamFactory(GetStorageFile());
            lock (this)
            {
                // LoadData's result is not checked; a missing or unreadable file leaves the list
                // empty or partly filled.
                LoadData();
            }
        }

        public bool IsOperational()
        {
            // Always true.
            return true;
        }

        public bool Save(bool bClose)
        {
            // bClose forces a write even when nothing changed; otherwise m_bModified alone
            // decides.
            bool bSave = bClose;
            bool bResult = true;

            if (false == bClose)
            {
                lock (this)
                {
                    bSave = m_bModified;
                }
            }

            if (bSave)
            {
                // log event
                if (EvrerixLog.IsLoggingWatcher())
                {
                    // The logged count is the full list size; SaveData skips some entries, so
                    // fewer rows may be written.
                    int nCount = GetCount();
                    EvrerixLog.LogEventWatcher(
                        "saving Watcher info...", 0,
                        nCount.ToString() + " objects", "");
                }

                lock (this)
                {
                    // Writing under the lock keeps the list fixed during the write; the flag is
                    // cleared only on success, so a failed save is retried on the next call.
                    bResult = SaveData();
                    if (bResult)
                    {
                        m_bModified = false;
                    }
                }

                // log event
                if (bResult)
                {
                    EvrerixLog.LogEventWatcher("Watcher info saved.", 0, "", "");
                }
                else
                {
                    EvrerixLog.LogEventWatcher("Watcher info not saved.", 0, "", "");
                }
            }
            return bResult;
        }

        public static String GetStorageFile()
        {
            return Path.Combine(EvrerixConst.CommonAppPNDir, EvrerixConst.m_csEncodedFileApp);
        }

        // load data
        private bool LoadData()
        {
            // A missing file returns false without logging; a file that exists but fails to load
            // also returns false and is logged in the catch block.
            string sFileName = GetStorageFile();
            bool bResult = false;
            // deserialize data file
            if (File.Exists(sFileName))
            {
                // This schema has to match SaveData's: the same number of columns, the same names
                // and all of type string, so ReadXml fills these columns.
                int nLen = EvrerixConst.RecordLenWatcher();
                Stream oStream = null;
                try
                {
                    string sTableName = EvrerixConst.GetTableName(true, false);
                    DataTable oTableIn = new DataTable(sTableName);
                    DataSet oDataSetIn = new DataSet(sTableName);
                    for (int i = 0; i < nLen; i++)
                    {
                        DataColumn oDataColumnIn = new DataColumn(
                            EvrerixConst.ColumnWatcher(i), Type.GetType("System.String"));
                        oTableIn.Columns.Add(oDataColumnIn);
                    }
                    oDataSetIn.Tables.Add(oTableIn);
                    oDataSetIn.AcceptChanges();
                    oStream = mWatcherFileStream.CreateReadStream();
                    oDataSetIn.ReadXml(oStream);
                    oStream.Close();
                    oStream = null;

                    for (int i = 0; i < oTableIn.Rows.Count; i++)
                    {
                        DataRow oRowIn = oTableIn.Rows[i];
                        string sIP = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnWIP)].ToString();
                        string sPort = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnPort)].ToString();
                        string sDlgID = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnDlgID)].ToString();
                        string sEndTime = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnEndTime)].ToString();
                        string sPortTCP = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnPortTCP)].ToString();
                        string sObjTag = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnObjTag)].ToString();
                        string sObjects = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnObjects)].ToString();
                        string sEvent = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnEvent)].ToString();
                        string sState = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnWState)].ToString();
                        string sCheckTime = oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnNotifyTime)].ToString();
                        // bool.Parse throws on anything other than a true/false string; the catch
                        // then ends loading, and watchers already added stay in the list.
                        bool bTls = bool.Parse(oRowIn[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnSecure)].ToString());
                        // A row whose secure flag does not fit the current transmission mode is
                        // only logged and skipped, so it is left out of the next save.
                        if(bTls && EvrerixSettings.TransmissionMode() == EvrerixConst.ETransMode.Clear)
                        {
                            if (EvrerixLog.IsLoggingWatcher())
                            {
                                EvrerixLog.TraceMessage("Watcher [" + sIP + ":" + 
                                    (sPortTCP == "0" ? sPort : sPortTCP) + ":" +
                                    sDlgID + "] removed. Only TCP and UDP communication available.",
                                    PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
                            }
                        }
                        else if((!bTls) && EvrerixSettings.TransmissionMode() == EvrerixConst.ETransMode.Secure)
                        {
                            if (EvrerixLog.IsLoggingWatcher())
                            {
                                EvrerixLog.TraceMessage("Watcher [" + sIP + ":" + 
                                    (sPortTCP == "0" ? sPort : sPortTCP) + ":" +
                                    sDlgID + "] removed. Only TLS communication available.",
                                    PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
                            }
                        }
                        else if (sPortTCP != "0")
                        {
                            // Ignore old ones on reload, do not break here
                            if (EvrerixLog.IsLoggingWatcher())
                            {
                                // Rows with a TCP port other than "0" are skipped and loading
                                // continues with the next row.
                                EvrerixLog.TraceMessage("Watcher [" + sIP + ":" +
                                    (sPortTCP == "0" ? sPort : sPortTCP) + ":" +
                                    sDlgID + "] removed. Do not load old reliable/SV2 subscription",
                                    PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Info);
                            }

                        }
                        else
                        {
                            // Only rows whose TCP port is "0" get here; a non-numeric port makes
                            // Convert.ToInt32 throw and ends loading through the catch.
                            int nPort = Convert.ToInt32(sPort);

                            EvrerixWatcher oWatcher = new EvrerixWatcher(
                                sIP,
                                nPort,
                                sDlgID,
                                sEndTime,
                                sPortTCP,
                                sObjTag,
                                sObjects,
                                sEvent,
                                sState,
                                sCheckTime,
                                bTls);
                            // A rebuilt watcher that is not accepted is dropped without being
                            // logged.
                            if (oWatcher.IsAccepted())
                            {
                                // Passing true means a later row equal to an earlier one replaces
                                // it. A false result here means the list is full, and loading
                                // stops while still returning true.
                                if (false == Add(ref oWatcher, true))
                                {
                                    // stop in case of problems
                                    break;
                                }
                                // log event
                                EvrerixLog.LogEventWatcher("loaded", oWatcher.WatcherState(), sDlgID, sEndTime);
                            }
                            oWatcher = null;
                        }
                    }
                    // Set even when the loop ended early at the full-list break.
                    bResult = true;
                }
                catch (Exception oResEx)
                {
                    bResult = false;
                    EvrerixLog.LogEventWatcher("Warchers data loading failure: " + oResEx.ToString(), 0,
                        "", "");
                }
                finally
                {
                    // Closes the read stream only when an exception skipped the close inside the
                    // try block.
                    if (oStream != null)
                        oStream.Close();
                }
            }
            return bResult;
        }

        private bool SaveData()
        {
            Stream oStream = null;
            bool bResult = false;
            try
            {
                string sTableName = EvrerixConst.GetTableName(true, false);
                DataTable oTableOut = new DataTable(sTableName);
                DataSet oDataSetOut = new DataSet(sTableName);
                int nLen = EvrerixConst.RecordLenWatcher();
                // The count is read once; Save holds the lock around this call, so the list cannot
                // change during the loop.
                int nCount = this.GetCount();
                for (int i = 0; i < nLen; i++)
                {
                    DataColumn oDataColumnOut = new DataColumn(
                        EvrerixConst.ColumnWatcher(i), Type.GetType("System.String"));
                    oTableOut.Columns.Add(oDataColumnOut);
                }
                oDataSetOut.Tables.Add(oTableOut);
                for (int i = 0; i < nCount; i++)
                {
                    EvrerixWatcher oWatcher = GetWatcher(i);
                    // Do not save reliable delivery subscriptions
                    if (oWatcher != null && oWatcher.IsAccepted()
                        && false == oWatcher.IsSubscribeV2()
                        && false == oWatcher.IsConfirmed())
                    {
                        DataRow oRowOut = oTableOut.NewRow();
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnWIP)] = oWatcher.WatcherInfo(EvrerixConst.m_cnWIP);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnPort)] = oWatcher.WatcherInfo(EvrerixConst.m_cnPort);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnDlgID)] = oWatcher.WatcherInfo(EvrerixConst.m_cnDlgID);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnEndTime)] = oWatcher.WatcherInfo(EvrerixConst.m_cnEndTime);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnPortTCP)] = oWatcher.WatcherInfo(EvrerixConst.m_cnPortTCP);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnObjTag)] = oWatcher.WatcherInfo(EvrerixConst.m_cnObjTag);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnObjects)] = oWatcher.WatcherInfo(EvrerixConst.m_cnObjects);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnEvent)] = oWatcher.WatcherInfo(EvrerixConst.m_cnEvent);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnWState)] = oWatcher.WatcherInfo(EvrerixConst.m_cnWState);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnNotifyTime)] = oWatcher.WatcherInfo(EvrerixConst.m_cnNotifyTime);
                        oRowOut[EvrerixConst.ColumnWatcher(EvrerixConst.m_cnSecure)] = oWatcher.WatcherInfo(EvrerixConst.m_cnSecure);
                        
                        oTableOut.Rows.Add(oRowOut);
                    }
                }
                oDataSetOut.AcceptChanges();

                // The write stream is opened only after every row has been built.
                oStream = mWatcherFileStream.CreateWriteStream();
                oDataSetOut.WriteXml(oStream);
                oStream.Close();
                oStream = null;
                bResult = true;
            }
            catch (Exception oResEx)
            {
                // Any failure while building or writing is logged and reported as false; Save then
                // keeps m_bModified set.
                bResult = false;
                EvrerixLog.LogEventWatcher("Watchers data saving failure: " + oResEx.ToString(), 0,
                    "", "");
            }
            finally
            {
                if (oStream != null)
                    oStream.Close();
            }

            return bResult;
        }

        public void RemoveSubscription(String sIP, int nPort)
        {
            lock (this)
            {
                // After a removal, i-- makes the loop look at the same index again, which now
                // holds the next entry. If matches sit at 0 and 1, removing 0 moves the second to
                // 0, and it is removed on the next pass.
                for (int i = 0; i < this.GetCount(); i++)
                {
                    EvrerixWatcher oWatcher = this.GetWatcher(i);
                    // Matching uses the TCP port, not the regular port, and compares the IP
                    // strings by value.
                    if ((oWatcher.AddressIP() == sIP) &&
                        (oWatcher.PortTCP() == nPort))
                    {
                        this.Remove(i);
                        i--;
                    }
                }
            }
        }
    }
}
