/*
 * Exercises the watcher side of the service: UDP subscriptions and their acknowledgements,
 * notifications after a radio registers, persistence of accepted watchers, equality of confirmed
 * watchers, SV2 TCP framing and the reuse of TCP links. The constructor points the static
 * CommonAppPNDir and the mobility database handle at a fresh temporary directory, and Dispose puts
 * back the values captured in the fields. Helpers build SUBSCRIBE datagrams, render TLVs in
 * BitConverter hex for comparison, and receive with a timeout. The SV2 tests drive the private
 * connection handler on a background thread over a real loopback socket pair.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CalveDex;
using ManagedSqlite;
using Xunit;

namespace Tests
{
    // Shares the redirected CommonAppPNDir with SUStoreTests, so the two never run at once.
    public class WatcherTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// the test redirected them.
        /// </summary>
        readonly string m_sDir = EvrerixConst.CommonAppPNDir;
        readonly IntPtr m_oDb = EvrerixService.mobilityDBstatus;

        public WatcherTests()
        {
            // A GUID-named directory keeps each test's saved watchers and database apart from
            // every other run.
            EvrerixConst.CommonAppPNDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(EvrerixConst.CommonAppPNDir);
            EvrerixService.mobilityDBstatus = new ManagedSqliteClass().initSqlDB(Path.Combine(EvrerixConst.CommonAppPNDir, "m.db"));
        }

        public void Dispose()
        {
            EvrerixService.mobilityDBstatus = m_oDb;
            EvrerixConst.CommonAppPNDir = m_sDir;
        }

        // UDP SUBSCRIBE (code 1) of dialog 9 for the device ids sObjects and events sEvents
        static byte[] Sub(string sObjects, string sEvents)
        {
            // The buffer is oversized and then trimmed to the bytes actually written.
            byte[] aSub = new byte[128];
            // Byte 2 stays zero; the TLVs start at offset 3.
            aSub[0] = EvrerixConst.m_cbSubscribe; aSub[1] = 9;
            // nLen is the running write offset, built from the byte count each encoder returns.
            // The SUBSCRIBE-EX test copies 9 bytes as header and expires, so this TLV fills
            // offsets 3 to 8.
            int nLen = 3 + FentevexTLVEncoder.EncodeIntTLV(60, EvrerixConst.m_cbExpiresTag, ref aSub, 3);
            nLen += FentevexTLVEncoder.WriteDataTLV(sObjects, EvrerixConst.m_cbIdTag, ref aSub, nLen);
            nLen += FentevexTLVEncoder.WriteDataTLV(sEvents, EvrerixConst.m_cbEventsTag, ref aSub, nLen);
            Array.Resize(ref aSub, nLen);
            return aSub;
        }

        // a text TLV as BitConverter shows it
        internal static string Tlv(byte bTag, string s)
        {
            // Uses the service's configured encoding, so the expected hex matches what the service
            // sends.
            byte[] a = EvrerixUtil.EncodeString(s, EvrerixSettings.EncodingMode());
            // Gives the tag, one length byte and the payload. The cast keeps only the low 8 bits
            // of the length.
            return BitConverter.ToString(new[] { bTag, (byte)a.Length }) + "-" + BitConverter.ToString(a);
        }

        // the service's watcher listener hands a datagram from oUdp to the list
        internal static bool Subscribe(EvrerixWatcherList oList, UdpClient oUdp, string sObjects, string sEvents, EvrerixSU oSU)
        {
            // The watcher's address and port are those of oUdp, so every reply to this
            // subscription arrives there.
            EvrerixWatcher oWatcher = new EvrerixWatcher("127.0.0.1", ((IPEndPoint)oUdp.Client.LocalEndPoint).Port,
                Sub(sObjects, sEvents), false, false);
            return oList.Subscribe(ref oWatcher, ref oSU, EvrerixUtil.NowTicks());
        }

        internal static byte[] Receive(UdpClient oClient)
        {
            IPEndPoint oFrom = null;
            // A missing reply makes Receive throw after 5 s instead of blocking the test forever.
            oClient.Client.ReceiveTimeout = 5000;
            return oClient.Receive(ref oFrom);
        }

        [Fact]
        public void PresenceChangeReachesSubscribedWatcher()
        {
            // Port 0 lets the OS pick a free loopback port.
            using (UdpClient oWatcherUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                EvrerixSU oSU = new EvrerixSU();
                EvrerixWatcherList oList = new EvrerixWatcherList();
                // The range 100-102 covers three ids, hence the three acknowledgements below. Only
                // their first 6 bytes are compared.
                Assert.True(Subscribe(oList, oWatcherUdp, "100-102", "1,2", oSU));
                for (int i = 0; i < 3; i++) // accepted, one acknowledge per device id
                    Assert.Equal(new byte[] { 2, 9, 0, 3, 1, 2 }, new ArraySegment<byte>(Receive(oWatcherUdp), 0, 6));

                // the radio 101 registers from 127.0.0.2 (the service's SU listener hands it on)
                byte[] aReg = { 0, 7, 0x70, 3, (byte)'1', (byte)'0', (byte)'1', 0, 0 };
                // Receives the response; this test checks only the return value.
                byte[] aRsp = new byte[10];
                string sCsbk = string.Empty;
                // The registration must be processed before Notify, which reports the change to
                // the subscribed watchers.
                Assert.True(oSU.ProcessMsg("127.0.0.2", aReg, EvrerixUtil.NowTicks(), ref aRsp, ref sCsbk) >= 0);
                oList.Notify(ref oSU, EvrerixUtil.NowTicks());

                string sNotify = BitConverter.ToString(Receive(oWatcherUdp));
                // The prefix matches the acknowledgement bytes, followed by further header bytes.
                Assert.StartsWith("02-09-00-03-01-02-01-04-", sNotify);
                // The tag 13 value is the address the registration came from, 127.0.0.2.
                Assert.EndsWith(string.Join("-", Tlv(10, "101"), Tlv(14, "1"), Tlv(10, "101"), Tlv(13, "127.0.0.2"),
                    Tlv(2, "1"), Tlv(29, "2")), sNotify);
            }
        }

        [Fact]
        public void RejectedSubscriptionAnswered()
        {
            using (UdpClient oWatcherUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                EvrerixWatcherList oList = new EvrerixWatcherList();
                // event 5 (activity) is only for SubscribeV2
                Assert.False(Subscribe(oList, oWatcherUdp, "101", "5", new EvrerixSU()));
                // A rejection is the same 6-byte frame, ending in 1 where an acceptance ends in 2.
                Assert.Equal(new byte[] { 2, 9, 0, 3, 1, 1 }, Receive(oWatcherUdp));
                // A rejected watcher is not kept in the list.
                Assert.Equal(0, oList.GetCount());
            }
        }

        [Fact]
        public void AcceptedSubscriptionReloaded()
        {
            using (UdpClient oWatcherUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // EvrerixWatchers is passed where an EvrerixWatcherList is expected.
                EvrerixWatchers oWatchers = new EvrerixWatchers();
                Assert.True(Subscribe(oWatchers, oWatcherUdp, "101,105", "2", new EvrerixSU()));
                // Saves into the redirected directory from the constructor.
                Assert.True(oWatchers.Save(false));

                // A new instance finds the saved watcher, so construction reloads the stored
                // state.
                oWatchers = new EvrerixWatchers();
                Assert.Equal(1, oWatchers.GetCount());
                EvrerixWatcher oLoaded = oWatchers.GetWatcher(0);
                Assert.True(oLoaded.IsAccepted());
                // The events text "2" comes back as "02", and the dialog id 9 from byte 1 comes
                // back as a short.
                Assert.Equal(new object[] { ((IPEndPoint)oWatcherUdp.Client.LocalEndPoint).Port, (short)9, "101,105", "02" },
                    new object[] { oLoaded.PortUDP(), oLoaded.DlgID(), oLoaded.WatcherInfo(EvrerixConst.m_cnObjects),
                        oLoaded.WatcherInfo(EvrerixConst.m_cnEvent) });
            }
        }

        [Fact]
        public void ConfirmedWatchersEqualHashAlike()
        {
            // advanced watcher mode: confirmed watchers (SUBSCRIBE-EX) are told apart by their TCP port
            MethodInfo oSet = typeof(EvrerixSettings).GetMethod("SetParamValue", BindingFlags.NonPublic | BindingFlags.Static);
            // Keeps the current mode so that the finally block can restore it.
            string sMode = EvrerixSettings.WatcherMode() ? "1" : "0";
            // SetParamValue is private and static, so it is called through reflection.
            oSet.Invoke(null, new object[] { "WatcherMode", "1" });
            try
            {
                byte[] aSub = Sub("101", "1");
                // A port TLV of 6 bytes is inserted after offset 9. For example, an N-byte
                // SUBSCRIBE becomes N+6 bytes, with the port at 9..14 and the id and events TLVs
                // moved to start at 15.
                byte[] aSubEx = new byte[aSub.Length + 6];
                Array.Copy(aSub, aSubEx, 9); // header and expires
                FentevexTLVEncoder.EncodeIntTLV(4000, EvrerixConst.m_cbPortTag, ref aSubEx, 9);
                Array.Copy(aSub, 9, aSubEx, 15, aSub.Length - 9);
                aSubEx[0] = EvrerixConst.m_cbSubscribeEx;
                // Both watchers get the same datagram from different UDP ports, 5001 and 5002.
                EvrerixWatcher oFirst = new EvrerixWatcher("127.0.0.1", 5001, aSubEx, false, false);
                EvrerixWatcher oSecond = new EvrerixWatcher("127.0.0.1", 5002, aSubEx, false, false);
                Assert.True(oFirst.Subscribe() && oSecond.Subscribe() && oFirst.IsConfirmed());
                // They still compare equal with equal hashes, because both carry TCP port 4000.
                Assert.True(oFirst.Equals(oSecond));
                Assert.Equal(oFirst.GetHashCode(), oSecond.GetHashCode());
            }
            finally
            {
                // Restored in finally so that later tests see the original mode even if an assert
                // fails.
                oSet.Invoke(null, new object[] { "WatcherMode", sMode });
            }
        }

        // An SV2 link as the service's listener hands it to HandleIncomingSV2Connection
        static TcpClient Sv2Link()
        {
            // The service is never started, so the flags the handler runs under are set to true
            // directly.
            EvrerixService oService = new EvrerixService();
            foreach (string sField in new[] { "m_bRun", "m_bListen" })
                typeof(EvrerixService).GetField(sField, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(oService, true);
            // Builds a connected pair on loopback. The listener is stopped once its single
            // connection is accepted, and the accepted socket stays open.
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            TcpClient oClient = new TcpClient();
            oClient.Connect(IPAddress.Loopback, ((IPEndPoint)oListener.LocalEndpoint).Port);
            TcpClient oAccepted = oListener.AcceptTcpClient();
            oListener.Stop();
            MethodInfo oHandle = typeof(EvrerixService).GetMethod("HandleIncomingSV2Connection", BindingFlags.NonPublic | BindingFlags.Instance);
            // A background thread cannot keep the test process alive if the handler keeps running.
            new Thread(() => oHandle.Invoke(oService, new object[] { oAccepted })) { IsBackground = true }.Start();
            oClient.ReceiveTimeout = 5000;
            return oClient;
        }

        internal static byte[] ReadFrame(NetworkStream oStream)
        {
            byte[] aLen = new byte[2];
            // The frame length is a 2-byte prefix read in machine byte order. It counts the
            // payload only, so {3,0,x,y,z} carries three bytes.
            oStream.Read(aLen, 0, 2);
            byte[] aData = new byte[BitConverter.ToUInt16(aLen, 0)];
            // A stream read can return fewer bytes than asked for, so this loops until the whole
            // payload is in.
            for (int n = 0; n < aData.Length; )
                n += oStream.Read(aData, n, aData.Length - n);
            return aData;
        }

        [Fact]
        public void Sv2KeepAliveSplitAcrossReads()
        {
            using (TcpClient oClient = Sv2Link())
            {
                NetworkStream oStream = oClient.GetStream();
                // The first write carries the prefix and the code only. The sleep makes the
                // remaining two bytes likely to reach the handler in a separate read.
                oStream.Write(new byte[] { 3, 0, EvrerixConst.m_cbKeepAlive }, 0, 3);
                Thread.Sleep(200);
                oStream.Write(new byte[] { 0x34, 0x12 }, 0, 2);
                // The acknowledgement echoes the two bytes 0x34,0x12 after its own code.
                Assert.Equal(new byte[] { EvrerixConst.m_cbKeepAliveAck, 0x34, 0x12 }, ReadFrame(oStream));
            }
        }

        [Fact]
        public void Sv2VersionQueryAnswered()
        {
            using (TcpClient oClient = Sv2Link())
            {
                NetworkStream oStream = oClient.GetStream();
                // Length 3 counts the query code plus the bytes 5,0, which the reply echoes after
                // its code.
                oStream.Write(new byte[] { 3, 0, EvrerixConst.m_cbDDMSVersionQuery, 5, 0 }, 0, 5);
                byte[] aRsp = ReadFrame(oStream);
                // TLV 37 carries the service assembly's version and TLV 38 carries "2".
                Assert.Equal("23-05-00-" + Tlv(37, typeof(EvrerixService).Assembly.GetName().Version.ToString())
                    + "-" + Tlv(38, "2"), BitConverter.ToString(aRsp));
            }
        }

        [Fact]
        public void Sv2ListenerOnLoopbackTakesNoOtherAddress()
        {
            // Reserves a free port and releases it so that the server can bind to a known number.
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int nPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            EvrerixTcpSV2 oServer = new EvrerixTcpSV2("127.0.0.1", nPort);
            try
            {
                using (TcpClient oWatcher = new TcpClient())
                    Assert.Throws<SocketException>(() => oWatcher.Connect(IPAddress.Parse("127.0.0.2"), nPort));
            }
            finally
            {
                // Closing in finally releases the port even when the assert fails.
                oServer.CloseConnection(true);
            }
        }

        [Fact]
        public void Sv2LinkDroppedWhenItsWriteBufferIsFull()
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            using (TcpClient oWatcher = new TcpClient())
            {
                oWatcher.Connect(IPAddress.Loopback, ((IPEndPoint)oListener.LocalEndpoint).Port);
                EvrerixTcpSV2 oLink = new EvrerixTcpSV2(oListener.AcceptTcpClient());
                oListener.Stop();
                // the watcher reads nothing, so sends queue behind the write in flight until one fails
                byte[] aData = new byte[60000];
                // Up to 1000 sends of 60000 bytes are tried, and the loop stops at the first one
                // that returns false.
                for (int i = 0; i < 1000 && oLink.SendData(aData, aData.Length); i++) ;
                // Nothing listens on the watcher's own port, so null shows the failed link was not
                // handed out again.
                Assert.Null(EvrerixTcpSV2.OpenConnection("127.0.0.1", ((IPEndPoint)oWatcher.Client.LocalEndPoint).Port));
            }
        }

        [Fact]
        public void TcpLinkReusedAfterItsDeadPredecessorIsClosed()
        {
            TcpListener oWatcher = new TcpListener(IPAddress.Loopback, 0);
            oWatcher.Start();
            int nPort = ((IPEndPoint)oWatcher.LocalEndpoint).Port;
            try
            {
                // The old link to the watcher's listener is opened first.
                EvrerixTCP oOld = EvrerixTCP.OpenConnection("127.0.0.1", nPort);
                oWatcher.AcceptTcpClient().Close(); // the watcher drops the link, so sends on it fail
                // Sends are retried every 100 ms, up to about 5 s, until one fails on the dropped
                // link.
                for (int i = 0; i < 50 && oOld.SendData(new byte[] { 1 }, 1); i++)
                    Thread.Sleep(100);
                // While the dead link is still open, another open yields a separate link.
                EvrerixTCP oNew = EvrerixTCP.OpenConnection("127.0.0.1", nPort);
                oOld.CloseConnection(false); // as the watcher releases its dead link
                // Once the old link is closed, the same endpoint gives back the existing live
                // link.
                Assert.Same(oNew, EvrerixTCP.OpenConnection("127.0.0.1", nPort));
                oNew.CloseConnection(true);
                // The repeated close shows that closing an already closed link does not throw.
                oNew.CloseConnection(true);
            }
            finally
            {
                oWatcher.Stop();
            }
        }
    }
}
