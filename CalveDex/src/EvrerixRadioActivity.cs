/*
 * Keeps one process-wide table of activity records keyed by device ID, each holding a last-active
 * time and its subscribed watchers. Update and query messages reach it through handlers hooked up
 * in the constructor: updates refresh a record or ask the watcher list to build one and then
 * notify its watchers, while queries send the device's inactivity duration back to the asking
 * watcher. Timeout is polled, and once the checking interval has passed it runs a pass over every
 * record, either on the thread pool or inline. Every access to the table locks the dictionary
 * itself; C# locks are re-entrant, so helpers that lock again can run inside a held lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;

namespace CalveDex
{
	[CLSCompliant(false)]
	public class EvrerixRadioActivity
	{
		/// <summary>
		/// Guards only the creation of the singleton, not the record table.
		/// </summary>
		private static object m_oSingletonLock = new Object();
		/// <summary>
		/// Volatile so the unlocked first check in getInstance sees a fully built instance.
		/// </summary>
		private static volatile EvrerixRadioActivity m_oRadioActivity = null;
		
		/// <summary>
		/// Both walk-through methods ignore the bool this returns.
		/// </summary>
		public delegate bool RadioActivityCallBack(int nDeviceID, EvrerixRadioActivityRecord record, object oParam);
		/// <summary>
		/// Once this many devices are stored, new IDs are logged and dropped; known IDs are still
		/// refreshed.
		/// </summary>
		private const int m_cnMaxRecordNum = 100000;
		/// <summary>
		/// Also serves as the lock object for every method in this class.
		/// </summary>
		private Dictionary<int, EvrerixRadioActivityRecord> m_oRadioActivityMap = null;
		private EvrerixWatchers m_oWatcherList = null;
		private TimeSpan m_tsActivityCheckingRate;
		/// <summary>
		/// Starts at MinValue so the first Timeout call runs a check at once.
		/// </summary>
		private DateTime m_dtNextCheckingTime;

		/// <summary>
		/// Takes the map lock even when the caller already holds it, which works because the same
		/// thread may re-enter a lock.
		/// </summary>
		private bool isRadioExisted(int nDeviceID)
		{
			bool bRet = false;
			lock (m_oRadioActivityMap)
			{
				bRet = m_oRadioActivityMap.ContainsKey(nDeviceID);
			}
			return bRet;
		}

		private EvrerixRadioActivity()
		{
			m_oRadioActivityMap = new Dictionary<int, EvrerixRadioActivityRecord>();
			m_oWatcherList = EvrerixWatchers.getInstance();

			// Handlers go onto static events; since only one instance is ever built, each is added
			// once.
			EvrerixUpdateRadioActMsg.m_Handler += ProcessUpdateActivity;
			EvrerixQueryRadioActMsg.m_Handler += ProcessQueryActivity;
			// The setting is read as a number of seconds.
			m_tsActivityCheckingRate = new TimeSpan(0, 0, EvrerixSettings.ActivityCheckingRate());
			m_dtNextCheckingTime = DateTime.MinValue;
		}

		public static EvrerixRadioActivity getInstance()
		{
			if (m_oRadioActivity == null)
			{
				lock (m_oSingletonLock)
				{
					if (m_oRadioActivity == null)
					{
						m_oRadioActivity = new EvrerixRadioActivity();
					}
				}
			}
			return m_oRadioActivity;
		}

		public int GetRecordCount()
		{
			int nReturn = 0;

			lock (m_oRadioActivityMap)
			{
				nReturn = m_oRadioActivityMap.Count;
			}
			return nReturn;
		}

		/// <summary>
		/// The next time is set before the check runs, so a slow pass does not retrigger; e.g. with
		/// a 30 s rate, a call at 12:00:00 sets 12:00:30 and calls before then do nothing.
		/// </summary>
		public void Timeout()
		{
			if (m_dtNextCheckingTime <= EvrerixUtil.DateTimeNow())
			{
				m_dtNextCheckingTime = EvrerixUtil.DateTimeNow() + m_tsActivityCheckingRate;
				RadioActivityCheckingProc();
			}
		}

		/// <summary>
		/// Returns true when the pass was queued or run inline, false when the pool refused it or
		/// threw; Timeout ignores the result.
		/// </summary>
		private bool RadioActivityCheckingProc()
		{
			bool bAccept = false;

			if (EvrerixSettings.IsThreadPoolMode())
			{
				try
				{
					if (ThreadPool.QueueUserWorkItem(new WaitCallback(RadioActivityChecking)))
					{
						bAccept = true;
					}
				}
				catch (Exception e)
				{
					EvrerixLog.LogEventService(e.ToString());
				}
			}
			else
			{
				RadioActivityChecking(null);
				bAccept = true;
			}

			return bAccept;
		}

		/// <summary>
		/// oParam is unused; the parameter exists so the method fits WaitCallback.
		/// </summary>
		private void RadioActivityChecking(Object oParam)
		{
			if (EvrerixLog.IsLoggingFlow())
			{
				EvrerixLog.Info(String.Format("Check if any device go to inactive"));
			}

			RadioActivityWalkThrough(EvrerixRadioActivityRecord.NotifyAllSubscribedWatcher, null);
		}

		/// <summary>
		/// The map stays locked for the whole pass, so slow callbacks block every other method
		/// here, and a callback that adds or removes entries would make the enumerator throw. An
		/// exception stops the walk, is logged only under flow logging, and the count of completed
		/// callbacks is returned.
		/// </summary>
		public int RadioActivityWalkThrough(RadioActivityCallBack CallBack, Object oParam = null)
		{
			int count = 0;

			try
			{
				lock (m_oRadioActivityMap)
				{
					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("RadioActivityWalkThrough_CallBack[{0}]: m_oRadioActivityMap lock start", CallBack.Method.ToString()));
					}
					
					foreach (KeyValuePair<int, EvrerixRadioActivityRecord> kv in m_oRadioActivityMap)
					{
						CallBack(kv.Key, kv.Value, oParam);
						count++;
					}

					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("RadioActivityWalkThrough_CallBack[{0}]: m_oRadioActivityMap lock end", CallBack.Method.ToString()));
					}
				}
			}
			catch (Exception e)
			{
				if (EvrerixLog.IsLoggingFlow())
				{
					EvrerixLog.Info(String.Format("RadioActivityWalkThrough for function[{0}] failed because of {1}", CallBack.ToString(), e.ToString()));
				}
			}

			return count;
		}

		/// <summary>
		/// With nMaxIterateNum 0 this walks everything and returns 0. Otherwise it skips to
		/// nStartFromID (0 means from the first entry) and visits at most nMaxIterateNum records,
		/// returning the key of the last one when the limit is hit, else 0. E.g. keys 5, 9, 12, 20
		/// with start 9 and max 2 visit 9 and 12 and return 12; an absent start key visits nothing
		/// and returns 0.
		/// </summary>
		public int PartialRadioActivityWalkThrough(RadioActivityCallBack CallBack, int nStartFromID, uint nMaxIterateNum = 0, Object oParam = null)
		{
			uint count = 0;
			int nLastIteratedKey = 0;
			
			if (nMaxIterateNum == 0)
			{
				RadioActivityWalkThrough(CallBack, oParam);
				return nLastIteratedKey;
			}

			try
			{
				lock (m_oRadioActivityMap)
				{
					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("PartialRadioActivityWalkThrough_CallBack: m_oRadioActivityMap lock start"));
					}

					Dictionary<int, EvrerixRadioActivityRecord>.Enumerator iter = m_oRadioActivityMap.GetEnumerator();
					while(iter.MoveNext())
					{
						//엑세스된 element가 i)startkey랑 같거나 ii)startkey가 없으면 or 수행
						// Once the start key is reached it is cleared, so the records after it
						// are walked too.
						if(nStartFromID != 0)
						{
							if (nStartFromID != iter.Current.Key) { continue; }
							nStartFromID = 0;
						}

						CallBack(iter.Current.Key, iter.Current.Value, oParam);
						count++;

						// Passing the returned key back as nStartFromID starts the next call at
						// that same record, so it is visited again.
						if (count >= nMaxIterateNum)
						{
							nLastIteratedKey = iter.Current.Key;
							break;
						}
					}

					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("PartialRadioActivityWalkThrough_CallBack: m_oRadioActivityMap lock end"));
					}
				}
			}
			catch (Exception e)
			{
				if (EvrerixLog.IsLoggingFlow())
				{
					EvrerixLog.Info(String.Format("PartialRadioActivityWalkThrough for function[{0}] failed because of {1}", CallBack.ToString(), e.ToString()));
				}
			}

			return nLastIteratedKey;
		}
		
		// called when new Radio is generated.
		// 다른 device가 broadcast한 valid msg를 받아서 Record 생성
		// called when a packet is received from other devices
		public void UpdateRadioActRecord(int nDeviceID, ArrayList oWatcherList)
		{
			// The same lock is taken again by isRadioExisted and GetRadioActRecord below, which is
			// allowed on the same thread.
			lock (m_oRadioActivityMap)
			{
				if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
				{
					EvrerixLog.Info(string.Format("UpdateRadioActRecord[{0}]: m_oRadioActivityMap lock start", nDeviceID));
				}

				// A known device only has its timestamp refreshed; oWatcherList is used only when
				// a record is created.
				if (isRadioExisted(nDeviceID))
				{	
					EvrerixRadioActivityRecord record = GetRadioActRecord(nDeviceID);
					record.LastActiveTimeStamp = EvrerixUtil.DateTimeNow();
				}
				else
				{
					if (m_oRadioActivityMap.Count < m_cnMaxRecordNum)
					{
						EvrerixRadioActivityRecord record = new EvrerixRadioActivityRecord(nDeviceID, oWatcherList);
						m_oRadioActivityMap.Add(nDeviceID, record);
					}
					else
					{
						EvrerixLog.LogEventFlow("UpdateRadioActivityRecord is over over m_cnMaxRecordNum(100000)");
					}
				}

				if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
				{
					EvrerixLog.Info(string.Format("UpdateRadioActRecord[{0}]: m_oRadioActivityMap lock end", nDeviceID));
				}
			}
		}
		
		/// <summary>
		/// For an unknown device, building the relationship is left to the watcher list, outside
		/// the map lock; a known device is refreshed through the other overload. Afterwards, if a
		/// record now exists, all its watchers are notified. Any exception is logged and swallowed.
		/// </summary>
		public void UpdateRadioActRecord(int nDeviceID)
		{
			if (EvrerixLog.IsLoggingFlow()) { EvrerixLog.Info(string.Format("Radio[{0}] activity update from watcher", nDeviceID)); }
			
			try
			{
				if(isRadioExisted(nDeviceID) == false)
				{
					m_oWatcherList.BuildActivityRelationShip(nDeviceID);
				}
				else
				{
					UpdateRadioActRecord(nDeviceID, null);
				}

				lock (m_oRadioActivityMap)
				{
					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("UpdateRadioActRecord[{0}]: m_oRadioActivityMap lock before notifying watcher start", nDeviceID));
					}

					// Checked again because the branch above may or may not have produced a
					// record.
					if (isRadioExisted(nDeviceID))
					{
						EvrerixRadioActivityRecord record = GetRadioActRecord(nDeviceID);
						record.NotifyAllWatchers();
					}

					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("UpdateRadioActRecord[{0}]: m_oRadioActivityMap lock before notifying watcher end", nDeviceID));
					}
				}
			}
			catch (Exception e)
			{
				EvrerixLog.LogEventFlow("UpdateRadioActivityRecord failed" + e.ToString());
			}
		}

		/// <summary>
		/// Returns null for an unknown ID.
		/// </summary>
		public EvrerixRadioActivityRecord GetRadioActRecord(int nDeviceID)
		{
			EvrerixRadioActivityRecord record = null;
			lock (m_oRadioActivityMap)
			{
				if (EvrerixSettings.isDebugLock())
				{
					EvrerixLog.Info(string.Format("GetRadioActRecord[{0}]: m_oRadioActivityMap lock start", nDeviceID));
				}
				m_oRadioActivityMap.TryGetValue(nDeviceID, out record);
				if (EvrerixSettings.isDebugLock())
				{
					EvrerixLog.Info(string.Format("GetRadioActRecord[{0}]: m_oRadioActivityMap lock end", nDeviceID));
				}
			}
			return record;
		}

		/// <summary>
		/// Returns -1 for an unknown ID, otherwise the record's own InactiveDuration value.
		/// </summary>
		public int GetInactivityDuration(int nDeviceID)
		{
			EvrerixRadioActivityRecord record = null;
			int nInactivityDuration = -1; // error

			lock (m_oRadioActivityMap)
			{
				if (EvrerixSettings.isDebugLock())
				{
					EvrerixLog.Info(string.Format("GetInactivityDuration[{0}]: m_oRadioActivityMap lock start", nDeviceID));
				}
				
				m_oRadioActivityMap.TryGetValue(nDeviceID, out record);
				if(record != null)
				{
					nInactivityDuration = record.InactiveDuration();
				}

				if (EvrerixSettings.isDebugLock())
				{
					EvrerixLog.Info(string.Format("GetInactivityDuration[{0}]: m_oRadioActivityMap lock end", nDeviceID));
				}
			}

			return nInactivityDuration;
		}

		private Object ProcessUpdateActivity(MessageBase oMsg)
		{
			int nDeviceID = 0;
			string strReturn = string.Empty;
			EvrerixUpdateRadioActMsg oUpdateMsg = (EvrerixUpdateRadioActMsg)oMsg;
			
			nDeviceID = oUpdateMsg.DeviceID;
			// IDs outside this open range are ignored and an empty string is returned; in range,
			// the message's DeviceIP is returned after the update.
			if (16776416 > nDeviceID && nDeviceID > 0)
			{
				strReturn = oUpdateMsg.DeviceIP;
				UpdateRadioActRecord(nDeviceID);
			}
			return strReturn;
		}

		/// <summary>
		/// A reply is always sent to the watcher's IP and port, carrying the dialog ID; for an
		/// out-of-range or unknown ID the duration sent is -1.
		/// </summary>
		private Object ProcessQueryActivity(MessageBase oMsg)
		{	
			int nDeviceID = 0;
			string strReturn = string.Empty;
			int nDeviceInactiveTime = -1;
			EvrerixQueryRadioActMsg oQueryMsg = (EvrerixQueryRadioActMsg)oMsg;

			nDeviceID = oQueryMsg.DeviceID;
			if (16776416 > nDeviceID && nDeviceID > 0)
			{
				strReturn = oQueryMsg.DeviceIP;
				nDeviceInactiveTime = GetInactivityDuration(nDeviceID);
			}
			
			EvrerixQueryActResPDU pdu = new EvrerixQueryActResPDU(oQueryMsg.DialogID, nDeviceInactiveTime);
			if (pdu != null)
			{
				EvrerixTcpSV2.SendData2Watcher(oQueryMsg.WatcherIP, oQueryMsg.Port, pdu.m_aQueryRes, 0);
			}

			return strReturn;
		}

		/// <summary>
		/// Adds the watcher to every stored record through a full walk.
		/// </summary>
		internal void AddWatcher(EvrerixSubscribedWatcher oWatcher)
		{
			RadioActivityWalkThrough(EvrerixRadioActivityRecord.AddSubscribedWatcher, oWatcher);
		}

		/// <summary>
		/// Adds the watcher to one record only; an unknown ID is silently skipped.
		/// </summary>
		internal void AddWatcher(int nDeviceID, EvrerixSubscribedWatcher oWatcher)
		{
			try
			{
				lock (m_oRadioActivityMap)
				{
					if (EvrerixSettings.isDebugLock())
					{
						EvrerixLog.Info(string.Format("AddWatcher_ID_Key: m_oRadioActivityMap lock start"));
					}
					if (isRadioExisted(nDeviceID))
					{
						EvrerixRadioActivityRecord record = GetRadioActRecord(nDeviceID);
						record.AddSubscribedWatcher(oWatcher);
					}
					if (EvrerixSettings.isDebugLock())
					{
						EvrerixLog.Info(string.Format("AddWatcher_ID_Key: m_oRadioActivityMap lock end"));
					}
				}
			}
			catch (Exception e)
			{
				if (EvrerixLog.IsLoggingFlow())
				{
					EvrerixLog.Info(String.Format("AddWatcher for radio[{0}] fail because of{1}", nDeviceID, e.ToString()));
				}
			}
		}

		/// <summary>
		/// Removes the watcher key from every stored record through a full walk.
		/// </summary>
		internal void RemoveWatcher(WatcherKey oWatcher)
		{
			RadioActivityWalkThrough(EvrerixRadioActivityRecord.RemoveSubscribedWatcher, oWatcher);
		}

		internal void RemoveWatcher(int nDeviceID, WatcherKey oWatcherKey)
		{
			try
			{
				lock (m_oRadioActivityMap)
				{
					if (EvrerixSettings.isDebugLock())
					{
						EvrerixLog.Info(string.Format("RemoveWatcher_ID_Key: m_oRadioActivityMap lock start"));
					}
					if (isRadioExisted(nDeviceID))
					{
						EvrerixRadioActivityRecord record = GetRadioActRecord(nDeviceID);
						// The key is wrapped in a new EvrerixSubscribedWatcher with 0 as its
						// second argument because RemoveSubscribedWatcher takes that type.
						record.RemoveSubscribedWatcher(new EvrerixSubscribedWatcher(oWatcherKey, 0));
					}
					if (EvrerixSettings.isDebugLock())
					{
						EvrerixLog.Info(string.Format("RemoveWatcher_ID_Key: m_oRadioActivityMap lock end"));
					}
				}
			}
			catch (Exception e)
			{
				if (EvrerixLog.IsLoggingFlow())
				{
					EvrerixLog.Info(String.Format("RemoveWatcher for radio[{0}] fail because of{1}", nDeviceID, e.ToString()));
				}
			}
		}

		/// <summary>
		/// Returns the record's own result, or false when the ID is unknown or an exception was
		/// caught and logged.
		/// </summary>
		internal bool NotifyActivity(int nDeviceID, ActivityNotificationParam oWatcherParam)
		{
			bool bAccept = false;
			
			try
			{
				lock (m_oRadioActivityMap)
				{
					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("NotifyActivity_ID_Key[{0}]: m_oRadioActivityMap lock start", nDeviceID));
					}
					if (isRadioExisted(nDeviceID))
					{
						EvrerixRadioActivityRecord record = GetRadioActRecord(nDeviceID);
						bAccept = record.NotifyRadioActivityToOneWatcher(nDeviceID, oWatcherParam);
					}
					if (EvrerixSettings.isDebugLock() || EvrerixLog.IsLoggingFlow())
					{
						EvrerixLog.Info(string.Format("NotifyActivity_ID_Key[{0}]: m_oRadioActivityMap lock end", nDeviceID));
					}
				}
			}
			catch (Exception e)
			{
				if (EvrerixLog.IsLoggingFlow())
				{
					EvrerixLog.Info(String.Format("NotifyActivity for radio[{0}] fail because of{1}", nDeviceID, e.ToString()));
				}
			}

			return bAccept;
		}

		/// <summary>
		/// Sends the notification through every stored record via a full walk, under the map lock.
		/// </summary>
		internal void NotifyActivity(ActivityNotificationParam oWatcherParam)
		{
			RadioActivityWalkThrough(EvrerixRadioActivityRecord.NotifySubscribedWatcher, oWatcherParam);
		}
	}
}
