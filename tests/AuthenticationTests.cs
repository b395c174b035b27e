/*
 * Drives radio and watcher logins through the dispatcher's authentication manager against UDP
 * sockets that act as the authentication server and as radio 101. The fixture swaps several
 * statics (data folder, database handle, SU UDP server, watcher list and dispatcher singleton) for
 * per-test ones and puts the saved originals back in Dispose. The authentication listener runs on
 * its own thread. Queued messages, however, are run on the test thread by Pump, so each step is
 * handled before the next one is sent. Answer and Request read what the manager sends to the
 * server; RadioReply and WatcherReply read what comes back to the login's source.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CalveDex;
using ManagedSqlite;
using Xunit;

namespace Tests
{
    // A user login from radio 101 (127.0.0.8) or a watcher goes through the dispatcher's
    // EvrerixAuthentication to the authentication server, played by a socket at
    // AuthenticationServerIP:AuthenticationServerPort; the dispatcher's queue is run by hand.
    public class AuthenticationTests : IDisposable
    {
        /// <summary>
        /// Bound below at the SU port so replies meant for radio 101 reach the test.
        /// </summary>
        const string m_csRadio = "127.0.0.8";
        /// <summary>
        /// These originals are captured by field initializers, which run before the constructor
        /// replaces them; Dispose writes them back.
        /// </summary>
        readonly string m_sDir = EvrerixConst.CommonAppPNDir;
        readonly IntPtr m_oDb = EvrerixService.mobilityDBstatus;
        static readonly FieldInfo m_oSuUdp = typeof(EvrerixService).GetField("suUdpServer", BindingFlags.NonPublic | BindingFlags.Static);
        readonly object m_oUdp = m_oSuUdp.GetValue(null);
        // the dispatcher's watcher list opens its store file in the folder of its first use
        static readonly FieldInfo m_oWatchersField = typeof(EvrerixWatchers).GetField("m_oWatchers", BindingFlags.NonPublic | BindingFlags.Static);
        readonly object m_oWatchers = m_oWatchersField.GetValue(null);
        /// <summary>
        /// Bound at the configured server address and port, so that address must be local to the
        /// test machine.
        /// </summary>
        readonly UdpClient m_oServer = new UdpClient(new IPEndPoint(IPAddress.Parse(EvrerixSettings.AuthenticationServerIP()), EvrerixSettings.AuthenticationServerPort()));
        readonly UdpClient m_oRadio = new UdpClient(new IPEndPoint(IPAddress.Parse(m_csRadio), EvrerixSettings.RemotePortSU()));
        readonly EvrerixSU m_oSU;
        readonly FentevexMessageDispatcher m_oDisp;

        public AuthenticationTests()
        {
            // A fresh folder for each test, so stores and the database from other runs are not
            // reused.
            EvrerixConst.CommonAppPNDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(EvrerixConst.CommonAppPNDir);
            EvrerixService.mobilityDBstatus = new ManagedSqliteClass().initSqlDB(Path.Combine(EvrerixConst.CommonAppPNDir, "m.db"));
            // Port 0 lets the system pick a free port for the SU UDP server.
            m_oSuUdp.SetValue(null, new EvrerixUDP("127.0.0.1", 0));
            // Five-second receive timeouts make a missing request or reply fail with a
            // SocketException instead of hanging.
            m_oServer.Client.ReceiveTimeout = m_oRadio.Client.ReceiveTimeout = 5000;
            // Cleared first so getInstance below builds a new dispatcher rather than reusing one
            // from another test.
            NewDispatcher();
            // as the service's dispatcher and authentication listener threads join them
            m_oDisp = FentevexMessageDispatcher.getInstance();
            m_oSU = new EvrerixSU();
            // Both managers share the same SU object, so a name accepted by either is read back
            // through m_oSU.DeviceInfo.
            m_oDisp.GetAuthManager().SetFentevexSU(m_oSU);
            m_oDisp.GetAuthManager().SetSUEv(new ManualResetEvent(false));
            m_oDisp.GetNonARSManager().SetFentevexSU(m_oSU);
            m_oDisp.GetNonARSManager().SetSUEv(new ManualResetEvent(false));
            // Background, so a listener left blocked does not keep the test process alive.
            new Thread(m_oDisp.GetAuthManager().AuthListener) { IsBackground = true }.Start();
            FieldInfo oConn = typeof(EvrerixAuthentication).GetField("m_authConn", BindingFlags.NonPublic | BindingFlags.Instance);
            // Waits up to 50 × 100 ms = 5 s for the listener to open its connection before
            // anything is sent.
            for (int i = 0; i < 50 && oConn.GetValue(m_oDisp.GetAuthManager()) == null; i++)
                Thread.Sleep(100);
            // Radio 101 must be registered before its login messages are processed.
            Send(0x70, ""); // radio 101 registers
        }

        public void Dispose()
        {
            // The listener is shut down before the sockets it may use are closed and the statics
            // are restored.
            m_oDisp.GetAuthManager().Shutdown();
            ((UdpClient)m_oSuUdp.GetValue(null)).Close();
            m_oSuUdp.SetValue(null, m_oUdp);
            m_oWatchersField.SetValue(null, m_oWatchers);
            // Cleared again so the next test does not get a dispatcher wired to this test's
            // sockets.
            NewDispatcher();
            m_oServer.Close();
            m_oRadio.Close();
            EvrerixService.mobilityDBstatus = m_oDb;
            EvrerixConst.CommonAppPNDir = m_sDir;
        }

        // the next getInstance builds a dispatcher whose managers are the only handlers
        static void NewDispatcher()
        {
            UserLoginMessage.m_Handler = null;
            AuthRespMessage.m_Handler = null;
            DeviceUpdateMessage.m_Handler = null;
            // Handlers and the singleton are cleared together; clearing one without the other
            // would mix managers from two dispatchers.
            typeof(FentevexMessageDispatcher).GetField("m_oMessageDispatcher", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        // the dispatcher thread's work: each queued message to its handler
        void Pump()
        {
            // The count is checked on every pass, so messages queued while a handler runs are also
            // handled.
            while ((int)m_oDisp.GetMessageCount() > 0)
            {
                MessageBase oMsg = m_oDisp.GetFirstMessage();
                oMsg.HandleMessage(oMsg.Handler);
            }
        }

        // an ARS message of radio 101 as the SU listener hands it on
        void Send(byte bOp, string sName)
        {
            // Layout: 0, length, op, 3, "101", name length, name, then the trailing zero added by
            // the resize; for "alice" byte 1 is 12, the number of bytes after the two-byte header
            // (14 in all).
            byte[] aMsg = new byte[] { 0, (byte)(7 + sName.Length), bOp, 3, (byte)'1', (byte)'0', (byte)'1', (byte)sName.Length };
            Array.Resize(ref aMsg, aMsg.Length + sName.Length + 1);
            Encoding.ASCII.GetBytes(sName, 0, sName.Length, aMsg, 8);
            // Response buffer and CSBK text are required ref arguments; the test ignores them.
            byte[] aRsp = new byte[10];
            string sCsbk = string.Empty;
            m_oSU.ProcessMsg(m_csRadio, aMsg, EvrerixUtil.NowTicks(), ref aRsp, ref sCsbk);
            // Runs whatever ProcessMsg queued, such as the authentication request.
            Pump();
        }

        byte[] Request()
        {
            IPEndPoint oFrom = null;
            // Throws SocketException when nothing arrives within the receive timeout.
            return m_oServer.Receive(ref oFrom);
        }

        // answers the next request as the authentication server: 0 accepted, 1 refused; without
        // bStatus a full-info response has no status item
        byte[] Answer(byte bResult, bool bStatus = true)
        {
            IPEndPoint oFrom = null;
            byte[] aReq = m_oServer.Receive(ref oFrom);
            // The plain response is type 2, echoing request bytes 1 and 2 and then the result.
            byte[] aRsp = { 2, aReq[1], aReq[2], bResult };
            // Type 45 is the full-info request form; its answer is type 46 with four zero bytes at
            // index 3 for the status TLV (tag 44, result as text: "0" or "1").
            if (aReq[0] == 45)
            {
                aRsp = new byte[] { 46, aReq[1], aReq[2], 0, 0, 0, 0 };
                if (bStatus)
                    FentevexTLVEncoder.WriteDataTLV(bResult.ToString(), 44, ref aRsp, 3);
                else
                    Array.Resize(ref aRsp, 3);
            }
            m_oServer.Send(aRsp, aRsp.Length, oFrom);
            // Waits up to 5 s for the listener thread to queue the response, then handles it here.
            for (int i = 0; i < 50 && (int)m_oDisp.GetMessageCount() == 0; i++)
                Thread.Sleep(100);
            Pump();
            return aReq;
        }

        byte[] RadioReply()
        {
            IPEndPoint oFrom = null;
            return m_oRadio.Receive(ref oFrom);
        }

        // a device update naming sName for the radio's address, from a watcher on an SV2 link;
        // returns the watcher's end of the link
        TcpClient WatcherUpdate(string sName)
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            TcpClient oClient = new TcpClient();
            oClient.Connect(IPAddress.Loopback, ((IPEndPoint)oListener.LocalEndpoint).Port);
            // The server end of the link is wrapped as an SV2 connection; the test keeps the
            // client end to read the reply, and the listener is stopped after this single accept.
            new EvrerixTcpSV2(oListener.AcceptTcpClient());
            oListener.Stop();
            byte[] aMsg = new byte[128];
            // Byte 1 is the dialog number 7 that the expected reply echoes; byte 2 stays 0.
            aMsg[0] = EvrerixConst.m_cbDevUpdateReq; aMsg[1] = 7;
            // WriteDataTLV returns the bytes it wrote, so nLen ends as the message length: radio
            // address under tag 13, then the name under tag 12.
            int nLen = 3 + FentevexTLVEncoder.WriteDataTLV(m_csRadio, 13, ref aMsg, 3);
            nLen += FentevexTLVEncoder.WriteDataTLV(sName, 12, ref aMsg, nLen);
            Array.Resize(ref aMsg, nLen);
            // The update names the client end's local port as the watcher's port.
            m_oDisp.SendMessage(new DeviceUpdateMessage("127.0.0.1", ((IPEndPoint)oClient.Client.LocalEndPoint).Port, aMsg));
            Pump();
            oClient.ReceiveTimeout = 5000;
            return oClient;
        }

        // an SV2 frame: little-endian length, then the reply
        static string WatcherReply(TcpClient oClient)
        {
            byte[] aRsp = new byte[64];
            int nLen = 0;
            // Reads until the two length bytes are in, then until 2 + length bytes are; for
            // "07-00-…" that is 9 bytes, well within the 64-byte buffer.
            while (nLen < 2 || nLen < 2 + BitConverter.ToUInt16(aRsp, 0))
                nLen += oClient.GetStream().Read(aRsp, nLen, aRsp.Length - nLen);
            return BitConverter.ToString(aRsp, 0, nLen);
        }

        [Fact]
        public void RadioLoginAcceptedInFullInfoForm()
        {
            // With AuthenticationWithFullInfo at 1, a login goes out as a type 45 request.
            Send(0x75, "alice");
            byte[] aReq = Answer(0);
            Assert.Equal(45, aReq[0]);
            // 0xb7 with result 0 is the accepted reply sent back to the radio's socket.
            Assert.Equal(new byte[] { 0, 2, 0xb7, 0 }, RadioReply());
            Assert.Equal("alice", m_oSU.DeviceInfo("101", EvrerixConst.m_cnName));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // a full-info response without its status item
        public void RadioLoginRefused(bool bStatus)
        {
            Send(0x75, "bob");
            Answer(1, bStatus);
            // A refusal gives 0xf7 with result 1, whether or not the response has its status item.
            Assert.Equal(new byte[] { 0, 2, 0xf7, 1 }, RadioReply());
            Assert.Equal("", m_oSU.DeviceInfo("101", EvrerixConst.m_cnName));
        }

        [Fact]
        public void WatcherLoginAcceptedInOldForm()
        {
            MethodInfo oSet = typeof(EvrerixSettings).GetMethod("SetParamValue", BindingFlags.NonPublic | BindingFlags.Static);
            // Switched to the old form through the private setter; finally restores 1 so other
            // tests keep the full-info form.
            oSet.Invoke(null, new object[] { "AuthenticationWithFullInfo", "0" });
            try
            {
                using (TcpClient oWatcher = WatcherUpdate("carol"))
                {
                    byte[] aReq = Answer(0);
                    // The old-form request carries the name in UTF-16 from offset 4, its byte
                    // length at index 3: 10 for "carol".
                    Assert.Equal("carol", Encoding.Unicode.GetString(aReq, 4, aReq[3]));
                    // length, device update response, dialog 7, result TLV "0"
                    Assert.Equal("07-00-1D-07-00-22-02-30-00", WatcherReply(oWatcher));
                }
                Assert.Equal("carol", m_oSU.DeviceInfo("101", EvrerixConst.m_cnName));
            }
            finally
            {
                oSet.Invoke(null, new object[] { "AuthenticationWithFullInfo", "1" });
            }
        }

        [Fact]
        public void UnansweredWatcherLoginResentThenRefused()
        {
            using (TcpClient oWatcher = WatcherUpdate("carol"))
            {
                // The first request is read and left unanswered.
                Request();
                // the dispatcher's timer: a re-send each time until the retry limit
                for (int i = 0; i < 15; i++)
                {
                    m_oDisp.GetAuthManager().TimeOut();
                    // Each of the first 14 timeouts re-sends the request; the 15th gives up
                    // instead.
                    if (i < 14)
                        Request();
                }
                // The watcher is told the login was refused: result TLV "1" (0x31).
                Assert.Equal("07-00-1D-07-00-22-02-31-00", WatcherReply(oWatcher));
                m_oServer.Client.ReceiveTimeout = 200;
                // After giving up, nothing more is sent, so the short receive times out.
                Assert.Throws<SocketException>(() => Request());
            }
            Assert.Equal("", m_oSU.DeviceInfo("101", EvrerixConst.m_cnName));
        }
    }
}
