using System;
using System.Collections.Specialized;
using System.IO;

using System.Data;

namespace CalveDex
{
	/// <summary>
	/// Three parallel collections hold one user per index. Every add, remove and trim must change
	/// all three at the same index, or names, IPs and times drift apart. Entries stay in insertion
	/// order, so index 0 is the oldest.
	/// </summary>
	sealed class EvrerixUsers
	{
		private Cryptography.FileStreamProvider.AbstractFileStreamFactory mUserFileStream;

		private StringCollection m_aName;       // list of names to display
		private StringCollection m_aIP;         // associated IP, here for ease of processing
		/// <summary>
		/// Tick counts are stored as strings and read back with Convert.ToInt64, so a non-numeric
		/// entry makes StatusInfo throw.
		/// </summary>
		private StringCollection m_aLogoffTime; // possibly empty (tag if specified)

		/* == EvrerixUsers ==
		* Description: user names data constructor
		* Parameters:  
		* Returns:     self
		* ========================================================= */
		public EvrerixUsers()
		{
			mUserFileStream = new Cryptography.FileStreamProvider.FileStreamFactory(GetStorageFile());
			m_aName = new StringCollection();
			m_aIP = new StringCollection();
			m_aLogoffTime = new StringCollection();
			// load the users data
			lock (this) 
			{
				LoadData();
			}
		} // EvrerixUsers

		/* == IsOperational ==
		* Description: check if operation
		* Parameters: 
		* Returns: ok status - bool
		* ========================================================= */
		public bool IsOperational()
		{
			return true;
		} // IsOperational 

		/* == UsersCount ==
		* Description: users count accessor
		* Parameters: -
		* Returns: total active users - int
		* ========================================================= */
		public int UsersCount()
		{
			int nCount = 0;
			lock (this)
			{
				if (m_aName != null)
				{
					nCount = m_aName.Count;
				}
			}
			return nCount;
		} // UsersCount

		/* == StatusInfo ==
		* Description: users status mainly for presence connection
		* Parameters:  sName      - user name
		*              nRefTicksMin - reference time before which not included
		*              nRefTicksMax - reference time after which not included
		*              bChanged - [out] changed status since tick
		* Returns:     status - byte
		* ========================================================= */
		public byte StatusInfo(string sName, long nRefTicksMin, long nRefTicksMax, ref bool bChanged)
		{
			// Returns 2 for any known name and 0 otherwise. bChanged is set only when the stored
			// tick lies in [min, max] inclusive. With min=100 and max=200, a tick of 150 is
			// changed, 250 is logged for the next cycle, and 50 is neither.
			byte nStatus = 0;
			long nTicks = 0L;
			bChanged = false; // assume no change for this user
			if ((sName.Length > 0) && (UsersCount() > 0))
			{
				lock (this)
				{
					// Exact, case-sensitive match; LoadData upper-cases names when the setting is
					// case-insensitive, so callers must pass names in the same form.
					int nIndex = m_aName.IndexOf(sName);
					if (nIndex >= 0)
					{
						nStatus = EvrerixConst.m_cbAbsentSt; // at least
						nTicks = Convert.ToInt64(m_aLogoffTime[nIndex]);
						if ((nTicks >= nRefTicksMin))
						{
							if (nTicks <= nRefTicksMax)
							{
								bChanged = true;
							}
							else
							{
								if (EvrerixLog.IsLoggingUser())
								{
									EvrerixLog.LogEventUser("Marked for next update cycle", sName);
								}
							}
						}
					}
				}
			}
			return nStatus;
		} // StatusInfo

		/* == StatusInfo ==
		* Description: users status mainly for websockets connection
		* Parameters:  nIndex   - user index
		*              nRefTicksMin - reference time before which not included
		*              nRefTicksMax - reference time after which not included
		*              bChanged - [out] changed status since tick
		*              sName    - [out] name returned
		* Returns:     status - byte
		* ========================================================= */
		public byte StatusInfo(int nIndex, long nRefTicksMin, long nRefTicksMax, ref bool bChanged, ref string sName)
		{
			byte nStatus = 0;
			long nTicks = 0L;
			bChanged = false; // assume no change for this user
			sName = string.Empty; // assume no user
			if (nIndex >= 0 && m_aName != null)
			{
				lock (this)
				{
					// The count is re-checked inside the lock because rows can be removed between
					// calls; a caller walking indexes 0..UsersCount may skip or repeat users if
					// that happens.
					if (nIndex < m_aName.Count)
					{
						nStatus = EvrerixConst.m_cbAbsentSt; // at least
						nTicks = Convert.ToInt64(m_aLogoffTime[nIndex]);
						sName = m_aName[nIndex];
						if ((nTicks >= nRefTicksMin) && (nTicks <= nRefTicksMax))
						{
							bChanged = true;
						}
					}
				}
			}
			return nStatus;
		} // StatusInfo 

		/* == HasName ==
		* Description: check if name exists
		* Parameters:  sName - possible name for login
		* Returns:     yes/no - bool
		* ========================================================= */
		public bool HasName(string sName)
		{
			if (RecordID(sName) < 0)
            {
				return false;
			}
			return true;
		} // HasName

		/* == HasIP ==
		* Description: check if ip exists
		* Parameters:  sIP - possible ip for login
		* Returns:     yes/no - bool
		* ========================================================= */
		public bool HasIP(string sIP)
		{
			if (RecordID(sIP, EvrerixConst.m_cnIP) < 0)
			{
				return false;
			}
			return true;
		} // HasIP

		/* == HasName ==
		* Description: does name,ip pair exist?
		* Parameters: sName - existing name
		*             sIP   - existing associated ip/port address
		* Returns: yes/no
		* ========================================================= */
		public bool HasName(string sName, string sIP)
		{
			bool bFound = false;
			if ((sName.Length > 0) && (UsersCount() > 0))
			{
				lock (this)
				{
					int nIndex = m_aName.IndexOf(sName); // (case sensitive) find name, index of ip
					if ((nIndex >= 0) && (m_aIP[nIndex] == sIP))
					{
						bFound = true; // name,ip pair exists
					}
				}
			}
			return bFound;
		} // HasName

		/* == UserName ==
		* Description: request name based on its context index
		* Parameters: nIndex - user's nth list entry (zero relative)
		* Returns: name if index is valid
		* ========================================================= */
		public string UserName(int nIndex)
		{
			string sName = string.Empty;
			if (nIndex >= 0)
			{
				lock (this)
				{
					if (nIndex < m_aName.Count)
					{
						sName = m_aName[nIndex];
					}
				}
			}
			return sName;
		} // UserName

		/* == AddName ==
		* Description: append the name to the current list
		*              associates ip with the new name user
		* Parameters: sName - new name to add
		*             sIP   - associated ip
		* Returns:    outcome - bool
		* ========================================================= */
		public bool AddName(string sName, string sIP)
		{
			bool bOk = false;
			if ((sName != null) && (sName.Length > 0))
			{ // new user login
				bOk = Add(sName, sIP, "");
			}
			else
			{ // removing IP from current name list (mostly treated as removing name for this IP)
				// An empty name means logging off by IP: each row with this IP keeps its name and
				// time but gets an empty IP. Returns true if at least one row matched.
				if (sIP.Length > 0)
				{
					lock (this)
					{
						int nIndex = m_aIP.IndexOf(sIP);
						while (nIndex >= 0)
						{
							m_aIP[nIndex] = "";                 // clear its IP
							// Searches again after each clear. The loop ends because a cleared
							// slot no longer matches, and an empty sIP never reaches here.
							nIndex = m_aIP.IndexOf(sIP);
							bOk = true;                         // done
						}
					}
				}
			}
			return bOk;
		} // AddName

		/* == RemoveName ==
		* Description: remove the supplied name from active list
		* Parameters: sName - name to remove
		* Returns:    outcome - bool
		* ========================================================= */
		public bool RemoveName(string sName)
		{
			return Remove(RecordID(sName));
		} // RemoveName

		/* == Trim ==
		* Description: trim users table if exceed max allowed
		* Parameters:  nActiveNo - active users not to be deleted
		* Returns:     -
		* ========================================================= */
		public void Trim(int nActiveNo)
		{
			// how many can be added?
			int nMaxUserRecs = EvrerixSettings.MaxNoUsers();
			// Active users reserve part of the cap. With a max of 100 and 30 active, the limit is
			// 70, so 90 stored rows lose the 20 oldest. If nActiveNo is at least the max, the
			// limit is not positive and nothing is trimmed.
			if (nActiveNo > 0)
			{
				nMaxUserRecs = nMaxUserRecs - nActiveNo;
			}

			if ((nMaxUserRecs > 0) && (UsersCount() > nMaxUserRecs))
			{
				lock (this)
				{
					// remove the top ones (the oldest ones) until we reach the max # of users allowed
					while (m_aName.Count > nMaxUserRecs)
					{
						// Index 0 is the oldest because Add always appends and a re-added name is
						// moved to the end.
						m_aName.RemoveAt(0);
						m_aIP.RemoveAt(0);
						m_aLogoffTime.RemoveAt(0);
					}
				}
			}
		} // Trim

		//************************** private methods to manage the list

		/* == RecordID ==
		* Description: Find ID for the item (search by name)
		* Parameters: sName - entry to locate
		* Returns: index -1 for not found, 0+ for valid ID
		* ========================================================= */
		private int RecordID(string sName)
		{
			return RecordID(sName, EvrerixConst.m_cnName);
		} // RecordID

		/* == RecordID ==
		* Description: Find ID for the item (search by key)
		* Parameters: sKey - item key to locate
		*             nTag - column id within the storage
		* Returns: index -1 for not found, 0+ for valid ID
		* ========================================================= */
		private int RecordID(string sKey, int nTag)
		{
			int nIndex = -1;
			if ((sKey.Length > 0) && (UsersCount() > 0))
			{
				lock (this)
				{
					switch (nTag)
					{
						case EvrerixConst.m_cnName:         // name
							nIndex = m_aName.IndexOf(sKey);
							break;
						case EvrerixConst.m_cnIP:           // ip
							// Returns only the first row with this IP, even when AddName's log-off
							// path left several rows sharing an IP.
							nIndex = m_aIP.IndexOf(sKey);   // first entry location - probably a duplicate record...
							break;
					}
				}
			}
			return nIndex;
		} // RecordID

		/* == Add ==
		* Description: Add name to the collection - Timestamped
		*              display names check against our preset limit
		*              to let max users in but not max + 1.
		*              1) new user (return false if none allowed now)
		*              2) existing user (so return true regardless)
		* Parameters:  sName - user we want to add (logging in)
		*              sIP   - remote ip address for the user
		*              sTime - offset ticks for user's persists
		* Returns:     added - bool
		* ========================================================= */
		private bool Add(string sName, string sIP, string sTime)
		{
			bool bOk = false;
			if ((sName != null) && (sName.Length > 0))
			{
				lock (this)
				{
					// An existing name is always accepted because it replaces its own row; a new name
					// is accepted only while the count is below the max.
					if ((HasName(sName)) || (UsersCount() < EvrerixSettings.MaxNoUsers()))
					{ // add as much as allowed by user(s) database
						string sTick = string.Empty;
						// A non-empty sTime is kept only if it is no older than PersistTime minutes
						// before now. A PersistTime of 0 leaves the reference at 0, so any
						// non-negative time is kept. An empty sTime stamps the current ticks.
						if (sTime.Length > 0)
						{
							int nMinutes = EvrerixSettings.PersistTime();
							long nRefTicks = 0L;
							if (nMinutes > 0)
							{
								TimeSpan nHowLong = new TimeSpan(0, nMinutes, 0); // hh,mm,ss
								nRefTicks = (EvrerixUtil.DateTimeNow() - nHowLong).Ticks;
							}
							if (Convert.ToInt64(sTime) >= nRefTicks)
							{
								sTick = sTime;
							}
						}
						else
						{
							sTick = EvrerixUtil.NowTicks().ToString();
						}
						if (sTick.Length > 0)
						{
							// Removing before appending keeps one row per name and moves the user to
							// the end, where Trim treats it as newest. The check, the remove and the
							// append run under one lock, so no other thread can act between them.
							RemoveName(sName); // avoid duplicates
							AddEx(sName, sIP, sTick);
							bOk = true; // variable set on success
						}
					}
				}
			}
			return bOk;
		} // Add

		/* == AddEx ==
		* Description: a protected add (externally synchronized)
		* Parameters:  sName - given user (login)
		*              sIP   - associated remote ip address
		*              sTime - timestamp (ticks)
		* Returns: -
		* ========================================================= */
		private void AddEx(string sName, string sIP, string sTime)
		{
			m_aName.Add(sName);
			m_aIP.Add(sIP);
			m_aLogoffTime.Add(sTime);
		} // AddEx

		/* == Remove ==
		* Description: A protected remove (externally synchronized)
		* Parameters:  nIndex - index of item to delete
		* Returns:     outcome - bool
		* ========================================================= */
		private bool Remove(int nIndex)
		{
			// Returns true once the index passed the first check, even if the row was gone by the
			// time the lock was taken.
			if ((nIndex >= 0) && (nIndex < UsersCount()))
			{
				lock (this)
				{
					if (nIndex < m_aName.Count)
					{
						m_aName.RemoveAt(nIndex);
						m_aIP.RemoveAt(nIndex);
						m_aLogoffTime.RemoveAt(nIndex);
					}
				}
				return true;
			}
			return false;
		} // Remove

		/* == Save ==
		* Description: save data to file
		* Parameters: bClose - close before leaving
		* Returns: outcome - bool
		* ========================================================= */
		public bool Save(bool bClose)
		{
			bool bOk = false;
			EvrerixLog.LogEventUser("saving users info...", "");
			lock (this)
			{
				bOk = SaveData();
			}
			if (bOk)
			{
				EvrerixLog.LogEventUser("users info saved.", "");
			}
			else
			{
				EvrerixLog.LogEventUser("users info not saved.", "");
			}
			return bOk;
		} // Save

		/* == GetStorageFile ==
		* Description: available presence users file path
		* Parameters:  
		* Returns:     file path - string
		* ========================================================= */
		public static string GetStorageFile()
		{
			return Path.Combine(EvrerixConst.CommonAppPNDir, EvrerixConst.m_csEncodedFileUser);
		} // GetStorageFile
		
		/* == LoadData ==
		* Description: load data item from file
		* Parameters:  
		* Returns:     outcome - bool
		* ========================================================= */
		private bool LoadData()
		{
			string sSource = GetStorageFile();
			bool bOk = false;
			// create stream only if file exists
			if (File.Exists(sSource))
			{
				int nRecordLen = EvrerixConst.RecordLenUser();
				Stream aStream = null;
				try
				{
					// The cap counts rows already in memory as well as rows loaded from the file.
					int nMaxUserRecs = (EvrerixSettings.MaxNoUsers() - UsersCount());
					// m_sTableData table
					string sTableName = EvrerixConst.GetTableName(false, true);
					DataTable table = new DataTable(sTableName);
					// m_db data set to load from
					DataSet dataSet = new DataSet(sTableName);
					int nPersistTime = EvrerixSettings.PersistTime();
					long nRefTicks = 0L;
					if (nPersistTime > 0)
					{
						TimeSpan nHowLong = new TimeSpan(0, nPersistTime, 0); // hh,mm,ss
						nRefTicks = (EvrerixUtil.DateTimeNow() - nHowLong).Ticks;
					}
					// Add table columns
					for (int nCol = 0; nCol < nRecordLen; nCol++)
					{
						DataColumn column;
						column = new DataColumn(EvrerixConst.ColumnUser(nCol), System.Type.GetType("System.String"));
						table.Columns.Add(column);
					}
					dataSet.Tables.Add(table);
					dataSet.AcceptChanges();
					aStream = mUserFileStream.CreateReadStream();
					dataSet.ReadXml(aStream);
					aStream.Close(); aStream = null;
					// we don't want duplicates here...so scan to remove it
					for (int nRow = 0; nRow < table.Rows.Count; nRow++)
					{
						DataRow row = table.Rows[nRow];
						// Columns 0 to 2 are assumed; if RecordLenUser is under 3 the lookup
						// throws and is caught below.
						string sKey = row[EvrerixConst.ColumnUser(0)].ToString().Trim();  // name
						string sIP  = row[EvrerixConst.ColumnUser(1)].ToString().Trim();  // ip
						string sTime = row[EvrerixConst.ColumnUser(2)].ToString().Trim(); // time
						// reached the designated display limit?
						if ((nMaxUserRecs <= 0))
						{
							break;
						}
						bool bAdded = false;
						// make sure the time is recent
						if ((sKey.Length > 0) && ((sTime.Length > 0)))
						{
							// A reference of 0 means persistence is off and every row is kept.
							// With PersistTime 60, rows older than one hour are dropped. A
							// non-numeric time throws and stops the load, but rows added before it
							// stay in the list.
							if ((nRefTicks <= 0L) || (Convert.ToInt64(sTime) >= nRefTicks))
							{
								if (!EvrerixConst.IsCaseSensitive())
								{
									// Names are upper-cased on load when the setting is
									// case-insensitive, so later lookups must use upper-case
									// names.
									sKey = sKey.ToUpper();
								}
								AddEx(sKey, sIP, sTime);
								nMaxUserRecs--; // decrement the total # of users by one here...
								bAdded = true;
							}
						}
						if (EvrerixLog.IsLoggingUser())
						{
							if (bAdded)
							{
								EvrerixLog.LogEventUser("loaded successfully", sKey);
							}
							else
							{
								EvrerixLog.LogEventUser("failed to load", sKey);
							}
						}
					} // for

					bOk = true;
				}
				catch (Exception e)
				{
					bOk = false;
					EvrerixLog.LogEventUser("Users data loading failure: " + e.ToString(), "");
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
		* Description: file data save implementation
		* Parameters:  
		* Returns:     outcome - true/false
		* ========================================================= */
		private bool SaveData()
		{
			Stream aStream = null;
			bool bOk = false;
			try
			{
                string sTableName = EvrerixConst.GetTableName(false, true);
				DataTable table = new DataTable(sTableName);
				DataSet dataSet = new DataSet(sTableName);
				// columns
				int nRecordLen = EvrerixConst.RecordLenUser();
				for (int nCol = 0; nCol < nRecordLen; nCol++)
				{
					DataColumn column;
					column = new DataColumn(EvrerixConst.ColumnUser(nCol), System.Type.GetType("System.String"));
					table.Columns.Add(column);
				}
				dataSet.Tables.Add(table);
				// rows
				lock (this)
				{
					// Save already holds the lock, and this inner lock re-enters it, so the
					// snapshot and the file write happen with no concurrent changes.
					int nTotalRecords = m_aName.Count;
					for (int nRow = 0; nRow < nTotalRecords; nRow++)
					{
						DataRow row = table.NewRow();
						row[EvrerixConst.ColumnUser(0)] = m_aName[nRow];     // name
						row[EvrerixConst.ColumnUser(1)] = m_aIP[nRow];       // ip
						row[EvrerixConst.ColumnUser(2)] = m_aLogoffTime[nRow];
						table.Rows.Add(row);
					}
				}

				dataSet.AcceptChanges();
                // The whole file is rewritten from memory; if WriteXml throws, the finally block
                // still closes the stream.
                aStream = mUserFileStream.CreateWriteStream();
				dataSet.WriteXml(aStream); 
                aStream.Close(); aStream = null;

                bOk = true;
			}
			catch (Exception e)
			{
				bOk = false;
				EvrerixLog.LogEventUser("Users data saving failure: " + e.ToString(), "");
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
			int nCount = UsersCount();
			EvrerixLog.TraceMessage("Users database: " + nCount.ToString(), PNConfiguration.LoggerProvider.ILoggerProvider.ELogLevel.Debug);
			if (nCount > 0)
			{
				lock (this)
				{
					for (int nItem = 0; nItem < m_aName.Count; nItem++)
					{
						string sName = m_aName[nItem];
						string sIP = m_aIP[nItem];
						string sTime = m_aLogoffTime[nItem];
						EvrerixLog.TraceUser(sName, sIP, sTime);
					}
				}
			}
		} // Trace
	} // EvrerixUsers
} // CalveDex
