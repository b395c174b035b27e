/*
 * Saves a two-record device store in a temp folder and reloads it through a fresh instance. It
 * checks counts, lookups by IP, ID and index, an update, and removal. CommonAppPNDir is swapped
 * for the test and restored in finally because the store file lives under it.
 */
using System;
using System.IO;
using CalveDex;
using Xunit;

namespace Tests
{
    public class SUStoreTests
    {
        [Fact]
        public void SaveAndReload()
        {
            string sDir = EvrerixConst.CommonAppPNDir;
            EvrerixConst.CommonAppPNDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(EvrerixConst.CommonAppPNDir);
            try
            {
                EvrerixEncSU oStore = new EvrerixEncSU();
                Assert.False(oStore.Add("1001", "10.0.0.1", "01", "ann", "", "10", "20", "0", true));
                Assert.True(oStore.Add("1002", "10.0.0.2", "01", "", "", "10", "20", "0", false));
                Assert.True(oStore.SetDeviceInfo(0, EvrerixConst.m_cnTG, "77"));
                // Writing the same value again returns false, so the result reports a change and
                // not just success.
                Assert.False(oStore.SetDeviceInfo(0, EvrerixConst.m_cnTG, "77"));
                Assert.True(oStore.Save());

                oStore = new EvrerixEncSU();
                Assert.Equal(2, oStore.DeviceCount());
                // Only one of the two records counts as pending after the reload.
                Assert.Equal(1, oStore.DeviceCount(EvrerixConst.m_cnPending));
                // RecordID returns a zero-based index, so the second record, found by its IP, is
                // 1.
                Assert.Equal(1, oStore.RecordID("10.0.0.2", EvrerixConst.m_cnIP));
                Assert.Equal("77", oStore.DeviceInfo("1001", EvrerixConst.m_cnTG));
                Assert.Equal("ann", oStore.DeviceInfo(0, EvrerixConst.m_cnName));
                oStore.Remove(0);
                // After Remove(0) the ID 1001 is no longer found and -1 is returned.
                Assert.Equal(-1, oStore.RecordID("1001", EvrerixConst.m_cnL2ID));
            }
            finally
            {
                Directory.Delete(EvrerixConst.CommonAppPNDir, true);
                EvrerixConst.CommonAppPNDir = sDir;
            }
        }
    }
}
