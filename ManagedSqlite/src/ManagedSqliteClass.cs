using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ManagedSqlite;

public class ManagedSqliteClass : IDisposable
{
	public ManagedSqliteClass()
	{
	}

	private void ReleaseResources()
	{
	}

	/// <summary>
	/// Opens or creates the mobility database file with its tables; IntPtr.Zero when it cannot.
	/// </summary>
	public unsafe IntPtr initSqlDB(string path)
	{
		// Native code gets no path mapping from the runtime, so the separators are the platform's.
		return (IntPtr)DBStore.openDatabase(path.Replace('\\', System.IO.Path.DirectorySeparatorChar));
	}

	/// <summary>
	/// Reads the rows of the first count IDs of a comma-separated list such as "5,7,9," into
	/// ndata; returns how many rows were found.
	/// </summary>
	public unsafe int readSqlInfoRange(IntPtr vp, string deviceIDs, int count, List<mobility_param_t> ndata)
	{
		List<long> ids = new List<long>();
		foreach (string id in deviceIDs.Split(','))
		{
			if (ids.Count < count && long.TryParse(id, out long value))
			{
				ids.Add(value);
			}
		}
		return ids.Count == 0 ? 0 : DBStore.readDeviceInfo((void*)vp, ids.ToArray(), ndata);
	}

	public unsafe int readSqlInfoAll(IntPtr vp, List<mobility_param_t> ndata)
	{
		return DBStore.readDeviceInfo((void*)vp, null, ndata);
	}

	public unsafe int updateSqlInfo(IntPtr vp, int deviceID, int system, int systemConfig, uint leDomainIP, int leDomainPort, int siteID, int slotNum, int slotType, int peerID)
	{
		// Each int argument except deviceID and peerID is cast to ushort unchecked, so values
		// outside 0..65535 wrap silently, e.g. 65536 becomes 0.
		int result = DBStore.insertDeviceInfo((void*)vp, deviceID, (ushort)system, (ushort)systemConfig, leDomainIP, (ushort)leDomainPort, (ushort)siteID, (ushort)slotNum, (ushort)slotType, peerID);
		return result;
	}

	/// <summary>
	/// Passes the native store handle through unchanged as a raw pointer; vp must stay valid for
	/// the call.
	/// </summary>
	public unsafe int deleteSqlInfo(IntPtr vp, int deviceID)
	{
		int result = DBStore.deleteDeviceInfo((void*)vp, deviceID);
		return result;
	}

	public unsafe void writeSqlCsbk(IntPtr vp, int deviceID, int csbkData)
	{
		DBStore.writeDeviceCsbk((void*)vp, deviceID, csbkData);
	}

	public unsafe int readSqlCsbk(IntPtr vp, int deviceID)
	{
		int result = DBStore.readDeviceCsbk((void*)vp, deviceID);
		return result;
	}

	public unsafe void deleteSqlCsbk(IntPtr vp, int deviceID)
	{
		DBStore.deleteDeviceCsbk((void*)vp, deviceID);
	}

	/// <summary>
	/// Releases nothing on the finalizer path; cleanup runs only when disposing is true.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseResources();
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
