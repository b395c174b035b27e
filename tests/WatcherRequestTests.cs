/*
 * Tests the watcher request handlers with no running service. Field initializers save the shared
 * configuration folder, mobility database handle and message handlers. The constructor swaps in a
 * fresh folder and database, clears those handlers, then builds the SU, non-ARS and ARS managers,
 * registers radio 7 for user alice and opens a TCP link that EvrerixTcpSV2 takes as a watcher's
 * SV2 link. Each test builds request bytes with Req, wraps them with Msg, handles them as the
 * dispatcher would, and compares the hex of the frame read back from the link with one built by
 * Rsp. Dispose undoes every swap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CalveDex;
using ManagedSqlite;
using Xunit;

namespace Tests
{
    // Watcher requests handed to the handlers the dispatcher calls; replies come back on an SV2 link.
    public class WatcherRequestTests : IDisposable
    {
        const string Radio = "127.0.0.7"; // device 7: the last three bytes of its address
        /// <summary>
        /// Field initializers run before the constructor body, so these three fields capture the
        /// shared values before the constructor replaces them; Dispose writes them back.
        /// </summary>
        readonly string m_sDir = EvrerixConst.CommonAppPNDir;
        readonly IntPtr m_oDb = EvrerixService.mobilityDBstatus;
        readonly MessageBase.MsgHandle[] m_aHandlers = { DeviceUpdateMessage.m_Handler, DeviceDeleteMessage.m_Handler,
            UserLogoutWatcherMessage.m_Handler, ARSQueryMessage.m_Handler, ARSQueryAckMessage.m_Handler };
        readonly EvrerixSU m_oSU;
        readonly EvrerixNonARS m_oNonARS;
        readonly FentevexARSQuery m_oARS;
        /// <summary>
        /// The test's end of the watcher link; every reply checked here is read from it.
        /// </summary>
        readonly TcpClient m_oLink = new TcpClient();
        readonly int m_nPort;

        public WatcherRequestTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own folder and an
            // empty m.db, and rows never carry over between tests.
            EvrerixConst.CommonAppPNDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(EvrerixConst.CommonAppPNDir);
            EvrerixService.mobilityDBstatus = new ManagedSqliteClass().initSqlDB(Path.Combine(EvrerixConst.CommonAppPNDir, "m.db"));
            // the managers the dispatcher makes, alone on the handlers while the test runs
            DeviceUpdateMessage.m_Handler = DeviceDeleteMessage.m_Handler = UserLogoutWatcherMessage.m_Handler = null;
            ARSQueryMessage.m_Handler = ARSQueryAckMessage.m_Handler = null;
            m_oNonARS = new EvrerixNonARS();
            m_oARS = new FentevexARSQuery();
            m_oSU = new EvrerixSU();
            m_oNonARS.SetFentevexSU(m_oSU);
            m_oNonARS.SetSUEv(new ManualResetEvent(false));
            // radio 7 registered from its address, its user alice logged in
            byte[] aRsp = new byte[10];
            // aRsp and sCsbk take what ProcessMsg would send back to the radio; the tests use
            // neither.
            string sCsbk = string.Empty;
            bool bModified = false;
            m_oSU.ProcessMsg(Radio, new byte[] { 0, 5, 0x70, 1, (byte)'7', 0, 0 }, EvrerixUtil.NowTicks(), ref aRsp, ref sCsbk);
            m_oSU.UserLogin(Radio, "alice", ref bModified);
            // the watcher's SV2 link as the listener takes it on
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            m_oLink.Connect(IPAddress.Loopback, ((IPEndPoint)oListener.LocalEndpoint).Port);
            new EvrerixTcpSV2(oListener.AcceptTcpClient());
            oListener.Stop();
            m_nPort = ((IPEndPoint)m_oLink.Client.LocalEndPoint).Port;
            // A read fails after five seconds when no reply comes, so a missing reply fails the
            // test instead of hanging it.
            m_oLink.ReceiveTimeout = 5000;
        }

        public void Dispose()
        {
            // as the SV2 listener ends a link, so a later link on the same port is not mistaken for it
            EvrerixTcpSV2.RemoveConnectionList(IPAddress.Loopback, m_nPort);
            m_oLink.Close();
            // Restored in the same order as the m_aHandlers initializer lists them.
            DeviceUpdateMessage.m_Handler = m_aHandlers[0];
            DeviceDeleteMessage.m_Handler = m_aHandlers[1];
            UserLogoutWatcherMessage.m_Handler = m_aHandlers[2];
            ARSQueryMessage.m_Handler = m_aHandlers[3];
            ARSQueryAckMessage.m_Handler = m_aHandlers[4];
            EvrerixService.mobilityDBstatus = m_oDb;
            EvrerixConst.CommonAppPNDir = m_sDir;
        }

        // request bytes: the type, dialog 0x0105 if bDialog, then text TLVs
        static byte[] Req(byte bType, bool bDialog, params (byte Tag, string Value)[] aTlv)
        {
            byte[] aData = new byte[256];
            aData[0] = bType;
            int nLen = 1;
            if (bDialog)
            {
                // These are the same two bytes that Rsp expects right after the type in a reply.
                aData[1] = 5; aData[2] = 1; nLen = 3;
            }
            foreach (var oTlv in aTlv)
                nLen += FentevexTLVEncoder.WriteDataTLV(oTlv.Value, oTlv.Tag, ref aData, nLen);
            Array.Resize(ref aData, nLen);
            return aData;
        }

        // the SV2 listener's message for a device update (28), delete (30) or user logout (32)
        MessageBase Msg(byte[] aData)
        {
            // Any type other than 28 or 30 becomes a logout message, so RequestRefused gets one
            // for type 32.
            if (aData[0] == EvrerixConst.m_cbDevUpdateReq)
                return new DeviceUpdateMessage("127.0.0.1", m_nPort, aData);
            if (aData[0] == EvrerixConst.m_cbDevDeleteReq)
                return new DeviceDeleteMessage("127.0.0.1", m_nPort, aData);
            return new UserLogoutWatcherMessage("127.0.0.1", m_nPort, aData);
        }

        string Next()
        {
            // One frame as uppercase dashed hex, e.g. "1D-05-01-..." in the form Rsp builds.
            return BitConverter.ToString(WatcherTests.ReadFrame(m_oLink.GetStream()));
        }

        // handled as the dispatcher does; the reply the watcher reads
        string Reply(MessageBase oMsg)
        {
            oMsg.HandleMessage(oMsg.Handler);
            return Next();
        }

        static string Rsp(int nType, int nTag, string sCode)
        {
            // Rsp(0x1d, 34, "0") gives "1D-05-01-" followed by Tlv(34, "0"). X2 gives uppercase
            // hex, which matches BitConverter.ToString.
            return nType.ToString("X2") + "-05-01-" + WatcherTests.Tlv((byte)nTag, sCode);
        }

        [Fact]
        public void DeviceUpdateMarksRadioAbsent()
        {
            // A type 28 request is answered with type 0x1d (the request type plus one) and result
            // tag 34.
            Assert.Equal(Rsp(0x1d, 34, "0"), Reply(Msg(Req(28, true, (13, Radio), (14, "2")))));
            Assert.Equal(EvrerixConst.m_cnAbsent.ToString(), m_oSU.DeviceInfoEx("7", EvrerixConst.m_cnStatus));
        }

        [Theory]
        [InlineData(true, "0", "carol")]
        [InlineData(false, "1", "alice")] // authentication refused
        public void DeviceUpdateNameTakenOnAuthentication(bool bAuthenticated, string sCode, string sName)
        {
            // Called directly as if the authentication had just finished, so the reply arrives on
            // the link unprompted and is read with Next rather than Reply.
            m_oNonARS.HandleAuthResult("127.0.0.1", m_nPort, 0x105, Radio, "carol", bAuthenticated);
            Assert.Equal(Rsp(0x1d, 34, sCode), Next());
            Assert.Equal(sName, m_oSU.DeviceInfoEx("7", EvrerixConst.m_cnName));
        }

        [Fact]
        public void DeviceDeleteRemovesRadio()
        {
            Assert.Equal(Rsp(0x1f, 35, "0"), Reply(Msg(Req(30, true, (13, Radio)))));
            // Once the device is deleted, its address reads back empty.
            Assert.Equal(string.Empty, m_oSU.DeviceInfoEx("7", EvrerixConst.m_cnIP));
        }

        [Fact]
        public void UserLogoutClearsName()
        {
            Assert.Equal(Rsp(0x21, 36, "0"), Reply(Msg(Req(32, true, (13, Radio), (12, "alice")))));
            Assert.Equal(string.Empty, m_oSU.DeviceInfoEx("7", EvrerixConst.m_cnName));
        }

        [Theory]
        [InlineData(28, "1.2.3", 14, "1", "1")]       // device update: no device address
        [InlineData(28, Radio, 14, "7", "1")]         // device update: neither presence nor absence
        [InlineData(28, Radio, 0, null, "1")]         // device update: nothing to change
        [InlineData(30, "x", 0, null, "1")]           // device delete: no device address
        [InlineData(32, Radio, 0, null, "1")]         // user logout: no user name
        [InlineData(32, "300.1.1.1", 12, "alice", "2")] // user logout: no device address
        [InlineData(32, Radio, 12, "bob", "2")]       // user logout: another user on the device
        public void RequestRefused(byte bType, string sIP, byte bTag, string sValue, string sCode)
        {
            // bTag 0 sends only the device address TLV.
            byte[] aReq = bTag == 0 ? Req(bType, true, (13, sIP)) : Req(bType, true, (13, sIP), (bTag, sValue));
            // The reply type and tag follow from the request type: 28 gives 0x1D and tag 34, 30
            // gives 0x1F and 34 + 1 = 35, and 32 gives 0x21 and 34 + 2 = 36.
            Assert.Equal(Rsp(bType + 1, 34 + (bType - 28) / 2, sCode), Reply(Msg(aReq)));
            // Alice is still on device 7, so no refused request changed the device.
            Assert.Equal("alice", m_oSU.DeviceInfoEx("7", EvrerixConst.m_cnName));
        }

        [Fact]
        public void ArsQueryAnsweredByRadio()
        {
            // radios are sent to from the service's SU listener socket
            FieldInfo oSuUdp = typeof(EvrerixService).GetField("suUdpServer", BindingFlags.NonPublic | BindingFlags.Static);
            // The private static listener is swapped through reflection and put back in the
            // finally block, so a failed assertion cannot leave the test's socket in place.
            object oSaved = oSuUdp.GetValue(null);
            // The socket is bound at the address radio 7 registered from, so the query sent to the
            // device arrives here.
            using (UdpClient oRadio = new UdpClient(new IPEndPoint(IPAddress.Parse(Radio), EvrerixSettings.RemotePortSU())))
            using (UdpClient oSuListener = new EvrerixUDP("127.0.0.1", 0))
            {
                oSuUdp.SetValue(null, oSuListener);
                try
                {
                    MessageBase oQuery = new ARSQueryMessage("127.0.0.1", m_nPort, Req(23, true, (13, Radio), (31, "5")));
                    oQuery.HandleMessage(oQuery.Handler);
                    Assert.Equal(new byte[] { 0, 1, 0x74 }, WatcherTests.Receive(oRadio));
                }
                finally
                {
                    oSuUdp.SetValue(null, oSaved);
                }
                // the radio's 0x3f as the SU listener hands it to the dispatcher
                Assert.Equal(Rsp(0x18, 32, "0"), Reply(new ARSQueryAckMessage(Radio, new byte[] { 0, 1, 0x3f })));
            }
        }

        [Fact]
        public void ArsQueryTimesOut()
        {
            // Adds a pending query under dialog 0x105 for the link's port; timeOut must then
            // answer it on the link with code 1.
            m_oARS.addQueryer("127.0.0.1", m_nPort, 0x105, EvrerixUtil.DateTimeNow(), Radio);
            m_oARS.timeOut();
            Assert.Equal(Rsp(0x18, 32, "1"), Next());
        }

        [Fact]
        public void ArsQueryWithBadTimeoutRefused()
        {
            // Timeout value "4" is refused with code 2, while "5" is accepted in
            // ArsQueryAnsweredByRadio.
            Assert.Equal(Rsp(0x18, 32, "2"), Reply(new ARSQueryMessage("127.0.0.1", m_nPort, Req(23, true, (13, Radio), (31, "4")))));
        }

        [Fact]
        public void RadioActivityRecordedNotifiedAndQueried()
        {
            // an activity update carries no dialog ID; device 9 is used by no other test
            MessageBase oUpdate = new EvrerixUpdateRadioActMsg("127.0.0.1", m_nPort, Req(25, false, (13, "127.0.0.9")));
            // The first handling creates the activity record for device 9, which GetRadioActRecord
            // below needs before a watcher can be added to it.
            oUpdate.HandleMessage(oUpdate.Handler);
            // a watcher subscribed to its activity, told nothing yet
            EvrerixRadioActivity.getInstance().GetRadioActRecord(9).AddSubscribedWatcher(new EvrerixSubscribedWatcher(0x105,
                BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes(), 0), (ushort)m_nPort, 60));
            // Handled again once the watcher is subscribed, and this time a notification frame is
            // expected on the link.
            oUpdate.HandleMessage(oUpdate.Handler);
            Assert.Equal("04-05-01-03-01-02-" + string.Join("-", WatcherTests.Tlv(10, "9"), WatcherTests.Tlv(14, "5"),
                WatcherTests.Tlv(39, "1"), WatcherTests.Tlv(33, "0")), Next());
            Assert.Equal(Rsp(0x1b, 33, "0"), Reply(new EvrerixQueryRadioActMsg("127.0.0.1", m_nPort, Req(26, true, (13, "127.0.0.9")))));
        }

        [Fact]
        public void RadioActivityPartialWalkGoesOnFromStart()
        {
            // radios 901 to 903 recorded; a walk of two from 901 takes 901 and the next one
            EvrerixRadioActivity oActivity = EvrerixRadioActivity.getInstance();
            // The activity manager is a single shared instance across tests, so these IDs are kept
            // apart from the others used here.
            foreach (int nID in new[] { 901, 902, 903 })
                oActivity.UpdateRadioActRecord(nID, null);
            List<int> aWalked = new List<int>();
            // The callback records each ID and returns true. The walk starts at 901 and is limited
            // to two, and its returned ID must be the second one walked.
            int nLast = oActivity.PartialRadioActivityWalkThrough((nID, oRecord, oParam) => { aWalked.Add(nID); return true; }, 901, 2);
            Assert.Equal(2, aWalked.Count);
            Assert.Equal(901, aWalked[0]);
            Assert.Equal(aWalked[1], nLast);
        }

        // a mobility request (no dialog ID) as the SV2 listener takes it, then its subscriber told
        static string Mobility(byte[] aReq, bool bUpdate)
        {
            // A loopback socket on a free port stands for the subscribing watcher.
            using (UdpClient oUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                EvrerixWatcherList oList = new EvrerixWatcherList();
                Assert.True(WatcherTests.Subscribe(oList, oUdp, "7", "3,4", new EvrerixSU()));
                // Discards the datagram that the subscription itself causes, so the next Receive
                // gets the notification.
                WatcherTests.Receive(oUdp);
                EvrerixMobility oMobility = new EvrerixMobility(aReq);
                // Either call returns the device ID as text, which Notify then takes.
                string sID = bUpdate ? oMobility.processUpdateMsg() : oMobility.processDeleteMsg();
                Assert.Equal("7", sID);
                oList.Notify(sID, bUpdate, oMobility);
                return BitConverter.ToString(WatcherTests.Receive(oUdp));
            }
        }

        [Fact]
        public void MobilityUpdateStoredAndNotified()
        {
            (byte, string)[] aData = { (21, "1"), (22, "2"), (23, "10.1.2.3"), (24, "5060"), (25, "7"), (26, "2"), (27, "1"), (28, "4242") };
            // Type 22 with device TLV 10 "7" first, then the eight data TLVs.
            string sNotify = Mobility(Req(22, false, new (byte, string)[] { (10, "7") }.Concat(aData).ToArray()), true);
            // the values the notification reads back from the database
            Assert.EndsWith(WatcherTests.Tlv(14, "3") + "-" + string.Join("-", Array.ConvertAll(aData, o => WatcherTests.Tlv(o.Item1, o.Item2))), sNotify);
        }

        [Fact]
        public void MobilitySubscriptionOverRangeReportsStoredData()
        {
            // Stores device 7 with 1 and 2 in the first two fields and zero in the rest.
            new ManagedSqliteClass().updateSqlInfo(EvrerixService.mobilityDBstatus, 7, 1, 2, 0, 0, 0, 0, 0, 0);
            using (UdpClient oUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The range "6-8" covers three devices, so one datagram is read per device.
                Assert.True(WatcherTests.Subscribe(new EvrerixWatcherList(), oUdp, "6-8", "3", new EvrerixSU()));
                WatcherTests.Receive(oUdp); // device 6: nothing stored
                // device 7 with the values stored for it
                Assert.EndsWith(string.Join("-", WatcherTests.Tlv(10, "7"), WatcherTests.Tlv(14, "0"), WatcherTests.Tlv(21, "1"),
                    WatcherTests.Tlv(22, "2"), WatcherTests.Tlv(23, "0.0.0.0"), WatcherTests.Tlv(24, "0"), WatcherTests.Tlv(25, "0"),
                    WatcherTests.Tlv(26, "0"), WatcherTests.Tlv(27, "0"), WatcherTests.Tlv(28, "0")), BitConverter.ToString(WatcherTests.Receive(oUdp)));
            }
        }

        [Fact]
        public void MobilityDeleteRemovedAndNotified()
        {
            // A row is stored first so that the delete has something to remove.
            new ManagedSqliteClass().updateSqlInfo(EvrerixService.mobilityDBstatus, 7, 1, 2, 0, 0, 0, 0, 0, 0);
            // The delete notification carries tag 14 "4".
            Assert.EndsWith(WatcherTests.Tlv(14, "4"), Mobility(Req(21, false, (10, "7")), false));
            // After the delete, no mobility rows remain in the test's database.
            Assert.Equal(0, new ManagedSqliteClass().readSqlInfoAll(EvrerixService.mobilityDBstatus, new List<mobility_param_t>()));
        }
    }
}
