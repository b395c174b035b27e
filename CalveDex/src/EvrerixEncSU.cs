using System;
using System.Collections.Generic;
using System.IO;

using System.Data;

namespace CalveDex
{
	/// <summary>
	/// SU (device) records kept in the encoded file FentevexSU.xml. One record per device, its
	/// fields in the order of EvrerixConst.ColumnSU (0 = L2ID ... 9 = STATE), all kept as strings.
	/// </summary>
	sealed class EvrerixEncSU
	{
		private Cryptography.FileStreamProvider.AbstractFileStreamFactory mSUFileStream;

		private List<string[]> m_aRecords; // device records

		/* == EvrerixEncSU ==
		* Description: SU data constructor, loads the file
		* ========================================================= */
		public EvrerixEncSU()
		{
			mSUFileStream = new Cryptography.FileStreamProvider.FileStreamFactory(GetStorageFile());
			m_aRecords = new List<string[]>();
			lock (this)
			{
				LoadData();
			}
		} // EvrerixEncSU

		/* == DeviceCount ==
		* Returns: number of device records - int
		* ========================================================= */
		public int DeviceCount()
		{
			lock (this)
			{
				return m_aRecords.Count;
			}
		} // DeviceCount

		/* == DeviceCount ==
		* Parameters:  nState - device state (EvrerixConst.m_cnAbsent ... m_cnPresent)
		* Returns:     number of devices in that state - int
		* ========================================================= */
		public int DeviceCount(int nState)
		{
			int nCount = 0;
			string sState = nState.ToString();
			lock (this)
			{
				foreach (string[] aRecord in m_aRecords)
				{
					if (aRecord[EvrerixConst.m_cnStatus] == sState)
					{
						nCount++;
					}
				}
			}
			return nCount;
		} // DeviceCount

		/* == RecordID ==
		* Parameters:  sKey - key value, nTag - column index of the key
		* Returns:     index of the first matching record, -1 if none
		* ========================================================= */
		public int RecordID(string sKey, int nTag)
		{
			if (sKey != null && sKey.Length > 0 && IsColumn(nTag))
			{
				lock (this)
				{
					return m_aRecords.FindIndex(aRecord => aRecord[nTag] == sKey);
				}
			}
			return -1;
		} // RecordID

		/* == DeviceInfo ==
		* Parameters:  nIndex - record index, nTag - column index
		* Returns:     field value, empty if no such record
		* ========================================================= */
		public string DeviceInfo(int nIndex, int nTag)
		{
			lock (this)
			{
				if (nIndex >= 0 && nIndex < m_aRecords.Count && IsColumn(nTag))
				{
					return m_aRecords[nIndex][nTag];
				}
			}
			return string.Empty;
		} // DeviceInfo

		/* == DeviceInfo ==
		* Parameters:  sKey - subscriber ID, nTag - column index
		* Returns:     field value, empty if no such record
		* ========================================================= */
		public string DeviceInfo(string sKey, int nTag)
		{
			return DeviceInfo(RecordID(sKey, EvrerixConst.m_cnL2ID), nTag);
		} // DeviceInfo

		/* == SetDeviceInfo ==
		* Parameters:  nIndex - record index, nTag - column index, sValue - new value
		* Returns:     true if the field changed
		* ========================================================= */
		public bool SetDeviceInfo(int nIndex, int nTag, string sValue)
		{
			lock (this)
			{
				if (nIndex >= 0 && nIndex < m_aRecords.Count && IsColumn(nTag) && sValue != null
					&& m_aRecords[nIndex][nTag] != sValue)
				{
					m_aRecords[nIndex][nTag] = sValue;
					return true;
				}
			}
			return false;
		} // SetDeviceInfo

		/* == Add ==
		* Description: append a device record; a registered device starts present, any other one
		*              query pending with its query not yet sent
		* Returns:     true if the record was added query pending
		* ========================================================= */
		public bool Add(string sID, string sIP, string sType, string sName, string sTG,
			string sStartTime, string sEndTime, string sAuth, bool bReg)
		{
			int nState = bReg ? EvrerixConst.m_cnPresent : EvrerixConst.m_cnPending;
			lock (this)
			{
				m_aRecords.Add(new string[] { sID, sIP, sType, sName, sTG, sStartTime, sEndTime,
					DateTime.MinValue.Ticks.ToString(), sAuth, nState.ToString() });
			}
			return !bReg;
		} // Add

		/* == Remove ==
		* Parameters:  nIndex - record index
		* ========================================================= */
		public void Remove(int nIndex)
		{
			lock (this)
			{
				if (nIndex >= 0 && nIndex < m_aRecords.Count)
				{
					m_aRecords.RemoveAt(nIndex);
				}
			}
		} // Remove

		/* == Save ==
		* Returns: outcome - bool
		* ========================================================= */
		public bool Save()
		{
			bool bOk = false;
			lock (this)
			{
				bOk = SaveData();
			}
			EvrerixLog.LogEventSU(bOk ? "SU info saved." : "SU info not saved.", "", "");
			return bOk;
		} // Save

		/* == GetStorageFile ==
		* Returns: SU file path - string
		* ========================================================= */
		public static string GetStorageFile()
		{
			return Path.Combine(EvrerixConst.CommonAppPNDir, EvrerixConst.m_csEncodedFileSU);
		} // GetStorageFile

		private static bool IsColumn(int nTag)
		{
			return nTag >= 0 && nTag < EvrerixConst.RecordLenSU();
		} // IsColumn

		private static DataSet NewDataSet()
		{
			string sTableName = EvrerixConst.GetTableName(false, false);
			DataTable table = new DataTable(sTableName);
			DataSet dataSet = new DataSet(sTableName);
			for (int nCol = 0; nCol < EvrerixConst.RecordLenSU(); nCol++)
			{
				table.Columns.Add(new DataColumn(EvrerixConst.ColumnSU(nCol), System.Type.GetType("System.String")));
			}
			dataSet.Tables.Add(table);
			return dataSet;
		} // NewDataSet

		/* == LoadData ==
		* Description: load the records from file, at most MaxNoSU of them
		* Returns:     outcome - bool
		* ========================================================= */
		private bool LoadData()
		{
			bool bOk = false;
			if (File.Exists(GetStorageFile()))
			{
				Stream aStream = null;
				try
				{
					DataSet dataSet = NewDataSet();
					DataTable table = dataSet.Tables[0];
					dataSet.AcceptChanges();
					aStream = mSUFileStream.CreateReadStream();
					dataSet.ReadXml(aStream);
					aStream.Close(); aStream = null;
					foreach (DataRow row in table.Rows)
					{
						string[] aRecord = new string[EvrerixConst.RecordLenSU()];
						for (int nCol = 0; nCol < aRecord.Length; nCol++)
						{
							aRecord[nCol] = row[EvrerixConst.ColumnSU(nCol)].ToString().Trim();
						}
						// no key, duplicate key or over the limit: skipped
						bool bAdded = false;
						if (aRecord[EvrerixConst.m_cnL2ID].Length > 0 && m_aRecords.Count < EvrerixSettings.MaxNoSU()
							&& RecordID(aRecord[EvrerixConst.m_cnL2ID], EvrerixConst.m_cnL2ID) < 0)
						{
							m_aRecords.Add(aRecord);
							bAdded = true;
						}
						if (EvrerixLog.IsLoggingSU())
						{
							EvrerixLog.LogEventSU(bAdded ? "loaded successfully" : "failed to load",
								aRecord[EvrerixConst.m_cnL2ID], aRecord[EvrerixConst.m_cnIP]);
						}
					}
					bOk = true;
				}
				catch (Exception e)
				{
					bOk = false;
					EvrerixLog.LogEventSU("SU data loading failure: " + e.ToString(), "", "");
				}
				finally
				{
					if (aStream != null)
					{
						aStream.Close();
					}
				}
			}
			return bOk;
		} // LoadData

		/* == SaveData ==
		* Description: write all records to file
		* Returns:     outcome - bool
		* ========================================================= */
		private bool SaveData()
		{
			Stream aStream = null;
			bool bOk = false;
			try
			{
				DataSet dataSet = NewDataSet();
				DataTable table = dataSet.Tables[0];
				foreach (string[] aRecord in m_aRecords)
				{
					table.Rows.Add(aRecord);
				}
				dataSet.AcceptChanges();
				aStream = mSUFileStream.CreateWriteStream();
				dataSet.WriteXml(aStream);
				aStream.Close(); aStream = null;
				bOk = true;
			}
			catch (Exception e)
			{
				bOk = false;
				EvrerixLog.LogEventSU("SU data saving failure: " + e.ToString(), "", "");
			}
			finally
			{
				if (aStream != null)
				{
					aStream.Close();
				}
			}
			return bOk;
		} // SaveData

		// testing only
		public void Trace()
		{
			lock (this)
			{
				foreach (string[] aRecord in m_aRecords)
				{
					EvrerixLog.TraceSU(aRecord[EvrerixConst.m_cnL2ID], aRecord[EvrerixConst.m_cnIP],
						aRecord[EvrerixConst.m_cnName], aRecord[EvrerixConst.m_cnExpire]);
				}
			}
		} // Trace

		public static void TraceDB()
		{
			EvrerixLog.TraceMessage("SU database file: " + GetStorageFile(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);
		} // TraceDB
	} // EvrerixEncSU
} // CalveDex
