using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ManagedSqlite;

/// <summary>
/// The mobility store on the SQLite C library: one row per device in MOBILITY and its CSBK
/// capability in CSBK. Every call works on the raw sqlite3* handle that initSqlDB opened.
/// </summary>
internal static unsafe class DBStore
{
	private const string Lib = "sqlite3";
	private const int SQLITE_OK = 0;
	private const int SQLITE_ROW = 100;
	private const int SQLITE_DONE = 101;
	private static readonly IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

	[DllImport(Lib)] private static extern int sqlite3_open(byte[] filename, out IntPtr db);
	[DllImport(Lib)] private static extern int sqlite3_exec(void* db, byte[] sql, IntPtr callback, IntPtr arg, IntPtr errmsg);
	[DllImport(Lib)] private static extern int sqlite3_prepare_v2(void* db, byte[] sql, int nByte, out IntPtr stmt, IntPtr tail);
	[DllImport(Lib)] private static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
	[DllImport(Lib)] private static extern int sqlite3_step(IntPtr stmt);
	[DllImport(Lib)] private static extern long sqlite3_column_int64(IntPtr stmt, int col);
	[DllImport(Lib)] private static extern int sqlite3_changes(void* db);
	[DllImport(Lib)] private static extern int sqlite3_finalize(IntPtr stmt);

	private const string ColumnsMobility = "DEVICEID, SYSTEM, SYSTEMCONFIG, LEDOMAINIP, LEDOMAINPORT, SITEID, SLOTNUM, SLOTTYPE, PEERID";

	private static byte[] Utf8(string s)
	{
		return Encoding.UTF8.GetBytes(s + "\0");
	}

	/// <summary>
	/// Opens or creates the database file with its tables; returns null when it cannot.
	/// </summary>
	public static void* openDatabase(string path)
	{
		if (sqlite3_open(Utf8(path), out IntPtr db) != SQLITE_OK)
		{
			return null;
		}
		string sql = "CREATE TABLE IF NOT EXISTS MOBILITY (DEVICEID INTEGER PRIMARY KEY, SYSTEM INTEGER, SYSTEMCONFIG INTEGER, LEDOMAINIP INTEGER, LEDOMAINPORT INTEGER, SITEID INTEGER, SLOTNUM INTEGER, SLOTTYPE INTEGER, PEERID INTEGER);"
			+ "CREATE TABLE IF NOT EXISTS CSBK (DEVICEID INTEGER PRIMARY KEY, CSBK INTEGER);";
		sqlite3_exec((void*)db, Utf8(sql), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		return (void*)db;
	}

	/// <summary>
	/// Runs one statement with its values bound as parameters; rows, when wanted, go to onRow.
	/// Returns the rows changed, or -1 on an error.
	/// </summary>
	private static int run(void* db, string sql, long[] values, Action<IntPtr> onRow = null)
	{
		if (db == null || sqlite3_prepare_v2(db, Utf8(sql), -1, out IntPtr stmt, IntPtr.Zero) != SQLITE_OK)
		{
			return -1;
		}
		try
		{
			for (int i = 0; i < values.Length; i++)
			{
				sqlite3_bind_int64(stmt, i + 1, values[i]);
			}
			int rc;
			while ((rc = sqlite3_step(stmt)) == SQLITE_ROW)
			{
				onRow?.Invoke(stmt);
			}
			return rc == SQLITE_DONE ? sqlite3_changes(db) : -1;
		}
		finally
		{
			sqlite3_finalize(stmt);
		}
	}

	/// <summary>
	/// Adds or replaces the device's row; returns the device ID, or -1 on an error.
	/// </summary>
	public static int insertDeviceInfo(void* db, int deviceID, ushort system, ushort systemConfig, uint leDomainIP, ushort leDomainPort, ushort siteID, ushort slotNum, ushort slotType, int peerID)
	{
		int rc = run(db, "INSERT OR REPLACE INTO MOBILITY (" + ColumnsMobility + ") VALUES (?,?,?,?,?,?,?,?,?)",
			new long[] { deviceID, system, systemConfig, leDomainIP, leDomainPort, siteID, slotNum, slotType, peerID });
		return rc > 0 ? deviceID : -1;
	}

	/// <summary>
	/// Removes the device's row; returns the device ID when a row went, else -1.
	/// </summary>
	public static int deleteDeviceInfo(void* db, int deviceID)
	{
		return run(db, "DELETE FROM MOBILITY WHERE DEVICEID = ?", new long[] { deviceID }) > 0 ? deviceID : -1;
	}

	public static void writeDeviceCsbk(void* db, int deviceID, int csbkData)
	{
		run(db, "INSERT OR REPLACE INTO CSBK (DEVICEID, CSBK) VALUES (?,?)", new long[] { deviceID, csbkData });
	}

	/// <summary>
	/// The device's CSBK value, or 0 when none is stored.
	/// </summary>
	public static int readDeviceCsbk(void* db, int deviceID)
	{
		int result = 0;
		run(db, "SELECT CSBK FROM CSBK WHERE DEVICEID = ?", new long[] { deviceID }, stmt => result = (int)sqlite3_column_int64(stmt, 0));
		return result;
	}

	public static void deleteDeviceCsbk(void* db, int deviceID)
	{
		run(db, "DELETE FROM CSBK WHERE DEVICEID = ?", new long[] { deviceID });
	}

	/// <summary>
	/// Appends the rows of the given devices (all when deviceIDs is null) to rows; returns how many.
	/// </summary>
	public static int readDeviceInfo(void* db, long[] deviceIDs, List<mobility_param_t> rows)
	{
		int before = rows.Count;
		string where = deviceIDs == null ? "" : " WHERE DEVICEID IN (" + string.Join(",", Array.ConvertAll(deviceIDs, id => "?")) + ")";
		run(db, "SELECT " + ColumnsMobility + " FROM MOBILITY" + where + " ORDER BY DEVICEID", deviceIDs ?? new long[0], stmt => rows.Add(new mobility_param_t
		{
			deviceID = (int)sqlite3_column_int64(stmt, 0),
			system = (ushort)sqlite3_column_int64(stmt, 1),
			systemConfig = (ushort)sqlite3_column_int64(stmt, 2),
			leDomainIP = (uint)sqlite3_column_int64(stmt, 3),
			leDomainPort = (ushort)sqlite3_column_int64(stmt, 4),
			siteId = (ushort)sqlite3_column_int64(stmt, 5),
			slotNum = (ushort)sqlite3_column_int64(stmt, 6),
			slotType = (ushort)sqlite3_column_int64(stmt, 7),
			peerId = (int)sqlite3_column_int64(stmt, 8),
		}));
		return rows.Count - before;
	}
}
