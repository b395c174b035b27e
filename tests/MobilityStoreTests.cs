/*
 * Runs the mobility database through a round trip on a fresh file in the temp folder. It inserts
 * three devices, reads them by an ID list and in full, and deletes one. It then writes, reads and
 * clears a CSBK value for one device. The handle returned by initSqlDB is passed to every later
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ManagedSqlite;
using Xunit;

namespace Tests
{
    public class MobilityStoreTests
    {
        [Fact]
        public void InsertReadDeleteAndCsbk()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            ManagedSqliteClass db = new ManagedSqliteClass();
            IntPtr vp = db.initSqlDB(path);
            Assert.NotEqual(IntPtr.Zero, vp);
            Assert.True(File.Exists(path));

            // Each insert returns the device ID it stored.
            Assert.Equal(5, db.updateSqlInfo(vp, 5, 1, 2, 0x0A000001, 4002, 3, 1, 2, 77));
            Assert.Equal(7, db.updateSqlInfo(vp, 7, 1, 2, 0x0A000002, 4002, 3, 2, 2, 78));
            Assert.Equal(9, db.updateSqlInfo(vp, 9, 1, 2, 0x0A000003, 4002, 3, 1, 2, 79));

            List<mobility_param_t> rows = new List<mobility_param_t>();
            // The callers pass "id,id," with the count of IDs.
            Assert.Equal(2, db.readSqlInfoRange(vp, "9,5,", 2, rows));
            // The rows come back as 5 then 9 although the list names 9 first, so the order follows
            // the device IDs and not the list.
            Assert.Equal(new[] { 5, 9 }, rows.ConvertAll(r => r.deviceID));
            Assert.Equal(0x0A000003u, rows[1].leDomainIP);
            Assert.Equal(79, rows[1].peerId);

            rows.Clear();
            Assert.Equal(3, db.readSqlInfoAll(vp, rows));

            Assert.Equal(7, db.deleteSqlInfo(vp, 7));
            // A second delete of the same ID must not report it again.
            Assert.NotEqual(7, db.deleteSqlInfo(vp, 7));
            rows.Clear();
            Assert.Equal(0, db.readSqlInfoRange(vp, "7,", 1, rows));

            // A device with no CSBK entry reads as 0, and it reads 0 again after deleteSqlCsbk.
            Assert.Equal(0, db.readSqlCsbk(vp, 5));
            db.writeSqlCsbk(vp, 5, 1);
            Assert.Equal(1, db.readSqlCsbk(vp, 5));
            db.deleteSqlCsbk(vp, 5);
            Assert.Equal(0, db.readSqlCsbk(vp, 5));
        }
    }
}
