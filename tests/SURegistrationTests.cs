/*
 * Feeds hand-built ARS datagrams, as sent from one loopback radio address, to a fresh EvrerixSU
 * and checks the reply bytes, the return length and the stored device fields. The constructor
 * points CommonAppPNDir at a new temp folder before the instance is built, and Dispose deletes
 * that folder and restores the path. Every Send shares the m_aRsp buffer and the m_sCsbk string
 * through ref, and Reply and State read the results back. Queued dispatcher messages are run on
 * the test thread by Dispatch.
 */
using System;
using System.Collections.Generic;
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
    // ARS datagrams from a radio at 127.0.0.1 through EvrerixSU.ProcessMsg (which validates them with
    // EvrerixARS.ValidateMsg), as EvrerixUDP.ProcessRNI hands them on.
    public class SURegistrationTests : IDisposable
    {
        const string csIP = "127.0.0.1";
        /// <summary>
        /// Captured at construction so that Dispose can restore the shared static path.
        /// </summary>
        readonly string m_sDir = EvrerixConst.CommonAppPNDir;
        readonly EvrerixSU m_oSU;
        /// <summary>
        /// The reply buffer reused by every Send. Reply copies only its first n bytes, so bytes
        /// left over from an earlier reply are never compared.
        /// </summary>
        byte[] m_aRsp = new byte[10];
        string m_sCsbk = string.Empty;

        public SURegistrationTests()
        {
            // This must run before EvrerixSU is constructed so that its stores are created in the
            // empty test folder.
            EvrerixConst.CommonAppPNDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(EvrerixConst.CommonAppPNDir);
            m_oSU = new EvrerixSU();
        }

        public void Dispose()
        {
            m_oSU.Dispose();
            Directory.Delete(EvrerixConst.CommonAppPNDir, true);
            EvrerixConst.CommonAppPNDir = m_sDir;
        }

        // two-byte length of what follows, the type, the extension octet if any, the length-prefixed fields
        static byte[] Ars(byte bType, int nExt, params string[] aFields)
        {
            // The first two bytes hold the length and are filled in at the end. With nExt of -1 no
            // extension octet is written.
            var aMsg = new List<byte> { 0, 0, bType };
            if (nExt >= 0)
                aMsg.Add((byte)nExt);
            foreach (string sField in aFields)
            {
                aMsg.Add((byte)sField.Length);
                aMsg.AddRange(System.Text.Encoding.ASCII.GetBytes(sField));
            }
            // Only the low length byte is set, which holds for the short messages built here.
            // Example: type 0x70 with "1001", "" and "" gives 10 bytes, so the length byte is 8.
            aMsg[1] = (byte)(aMsg.Count - 2);
            return aMsg.ToArray();
        }

        int Send(byte[] aMsg, long nTime = 0)
        {
            // An nTime of 0 stands for the current time in ticks. The return value is the length
            // of the reply written into m_aRsp, or 0 or -1 when there is no reply.
            return m_oSU.ProcessMsg(csIP, aMsg, nTime > 0 ? nTime : EvrerixUtil.NowTicks(), ref m_aRsp, ref m_sCsbk);
        }

        byte[] Reply(int nLen)
        {
            byte[] aReply = new byte[nLen];
            Array.Copy(m_aRsp, aReply, nLen);
            return aReply;
        }

        byte State(string sID)
        {
            bool bChanged = false;
            string s1 = "", s2 = "", s3 = "", s4 = "";
            // Only the returned status byte is used; the ref outputs are thrown away.
            return m_oSU.StatusInfo(sID, 10, 0, long.MaxValue, ref bChanged, ref s1, ref s2, ref s3, ref s4);
        }

        // what the dispatcher thread does with each queued message
        static void Dispatch()
        {
            FentevexMessageDispatcher oDispatcher = FentevexMessageDispatcher.getInstance();
            // Drains the shared queue on the calling thread, so each handler's effects are in
            // place when the next assert runs.
            while ((int)oDispatcher.GetMessageCount() > 0)
            {
                MessageBase oMsg = oDispatcher.GetFirstMessage();
                oMsg.HandleMessage(oMsg.Handler);
            }
        }

        static void SetField(Type oType, object oObj, string sName, object oValue)
        {
            // The flags cover both static and instance fields, so the same helper sets statics by
            // passing null for oObj.
            oType.GetField(sName, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).SetValue(oObj, oValue);
        }

        [Fact]
        public void DeviceRegistration()
        {
            Assert.Equal(4, Send(Ars(0x70, -1, "1001", "", "")));
            // The reply is a two-byte length of 2 followed by two bytes.
            Assert.Equal(new byte[] { 0, 2, 0xBF, 0x80 }, Reply(4));
            Assert.Equal(1, State("1001"));
            // The registered device takes the sender's address as its IP field.
            Assert.Equal(csIP, m_oSU.DeviceInfoEx("1001", EvrerixConst.m_cnIP));
        }

        [Theory]
        [InlineData("UNIT7", 4)] // an ID that is no number: registered and answered
        [InlineData(" ", 0)]     // a blank ID: nothing registered, no reply
        public void RegistrationIdNotNumeric(string sID, int nLen)
        {
            Assert.Equal(nLen, Send(Ars(0x70, -1, sID, "", "")));
            // A reply of 4 bytes goes with one stored device and no reply goes with none, so nLen
            // / 4 gives the expected count.
            Assert.Equal(nLen / 4, m_oSU.DeviceCountEx());
        }

        [Fact]
        public void CsbkNotCapableRegistration()
        {
            // the optional CSBK TLV with its capable bit clear: alone, then after a capable radio
            // through the same ref value
            IntPtr oDb = EvrerixService.mobilityDBstatus;
            ManagedSqliteClass oSql = new ManagedSqliteClass();
            // The service's static database handle is swapped for a new file in the test folder
            // and restored in finally.
            EvrerixService.mobilityDBstatus = oSql.initSqlDB(Path.Combine(EvrerixConst.CommonAppPNDir, "m.db"));
            try
            {
                foreach (string sCapable in new[] { null, "2002" })
                {
                    if (sCapable != null)
                    {
                        Assert.Equal(4, Send(Csbk(sCapable, 0x80)));
                        // The capable radio's reply carries a length byte of 4 rather than 2; only
                        // the first four bytes are compared.
                        Assert.Equal(new byte[] { 0, 4, 0xBF, 0x80 }, Reply(4));
                        Assert.Equal(1, oSql.readSqlCsbk(EvrerixService.mobilityDBstatus, 2002));
                    }
                    Assert.Equal(4, Send(Csbk("2001", 0x00)));
                    Assert.Equal(new byte[] { 0, 2, 0xBF, 0x80 }, Reply(4));
                    // readSqlCsbk gives 2 for the radio with the bit clear and 1 for the capable
                    // one. On the second pass this must still be 2 after a capable registration
                    // has gone through the same ref string.
                    Assert.Equal(2, oSql.readSqlCsbk(EvrerixService.mobilityDBstatus, 2001));
                }
            }
            finally
            {
                EvrerixService.mobilityDBstatus = oDb;
            }
        }

        static byte[] Csbk(string sID, byte bCapable)
        {
            List<byte> aMsg = new List<byte>(Ars(0x70, -1, sID, "", "")) { 0x10, bCapable };
            // Adds the two TLV bytes to the length byte, so for "2001" it goes from 8 to 10.
            aMsg[1] += 2;
            return aMsg.ToArray();
        }

        [Fact]
        public void ExtendedRegistrationEvents()
        {
            // initial event with a name: a new record, the name bound, the long ack
            Assert.Equal(5, Send(Ars(0xF0, 0x20, "1002", "ann", "pw")));
            // With an extension octet the ack is five bytes and its length byte is 3.
            Assert.Equal(new byte[] { 0, 3, 0xBF, 0x80, 0 }, Reply(5));
            Assert.Equal("ann", m_oSU.DeviceInfoEx("1002", EvrerixConst.m_cnName));
            Assert.Equal(1, State("1002"));
            // initial again on the present device: power-up
            Assert.Equal(5, Send(Ars(0xF0, 0x20, "1002", "ann", "pw")));
            // Repeating the initial event on a device that is already stored changes State from 1
            // to 17.
            Assert.Equal(17, State("1002"));
            // refresh: power-up cleared
            Assert.Equal(5, Send(Ars(0xF0, 0x40, "1002", "ann", "pw")));
            Assert.Equal(1, State("1002"));
            // legacy: the short ack
            Assert.Equal(4, Send(Ars(0xF0, 0x00, "1002", "ann", "pw")));
            Assert.Equal(new byte[] { 0, 2, 0xBF, 0x80 }, Reply(4));
        }

        [Fact]
        public void DeviceDeregistration()
        {
            Send(Ars(0xF0, 0x20, "1003", "bob", "pw"));
            // The deregistration holds no ID field; only the sender address ties it to 1003. It
            // returns 0, so no reply is written.
            Assert.Equal(0, Send(Ars(0x31, -1)));
            Assert.Equal(2, State("1003"));
            Assert.Equal("", m_oSU.DeviceInfoEx("1003", EvrerixConst.m_cnName));
        }

        [Fact]
        public void KeepAliveAndQueryAck()
        {
            // A keep-alive gets a three-byte reply whose length byte is 1.
            Assert.Equal(3, Send(Ars(0x78, -1)));
            Assert.Equal(new byte[] { 0, 1, 0x3F }, Reply(3));

            // a device loaded query pending turns present on the radio's query ack
            m_oSU.Dispose();
            // The running instance is disposed, and a record for 1004 at the test address is saved
            // through the store. The new EvrerixSU can only know the device by loading it from
            // that file.
            EvrerixEncSU oStore = new EvrerixEncSU();
            oStore.Add("1004", csIP, "00", "", "", "0", DateTime.MaxValue.Ticks.ToString(), "0", false);
            oStore.Save();
            EvrerixSU oSU = new EvrerixSU();
            // The query ack returns -1, so no reply is written, but it turns the device's status
            // to "3".
            Assert.Equal(-1, oSU.ProcessMsg(csIP, Ars(0x3F, -1), EvrerixUtil.NowTicks(), ref m_aRsp, ref m_sCsbk));
            Assert.Equal("3", oSU.DeviceInfoEx("1004", EvrerixConst.m_cnStatus));
            // Runs whatever the ack queued on the shared dispatcher before the instance is
            // disposed.
            Dispatch();
            oSU.Dispose();
        }

        [Fact]
        public void UserRegistrationAndDeregistration()
        {
            EvrerixAuthentication oAuth = FentevexMessageDispatcher.getInstance().GetAuthManager();
            using (UdpClient oServer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient oRadio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                oServer.Client.ReceiveTimeout = oRadio.Client.ReceiveTimeout = 5000;
                IPEndPoint oFrom = null;
                // The private port fields are pointed at the two loopback clients. Authentication
                // requests then reach oServer and replies to the radio reach oRadio, both on free
                // ports.
                SetField(typeof(EvrerixAuthentication), oAuth, "m_nPort", ((IPEndPoint)oServer.Client.LocalEndPoint).Port);
                SetField(typeof(EvrerixSettings), null, "m_nRemotePortSU", ((IPEndPoint)oRadio.Client.LocalEndPoint).Port);
                EvrerixUDP oUdp = new EvrerixUDP(0);
                SetField(typeof(EvrerixService), null, "suUdpServer", oUdp);
                oAuth.SetFentevexSU(m_oSU);
                oAuth.SetSUEv(new ManualResetEvent(false));
                oAuth.CreateConnection();
                try
                {
                    Send(Ars(0x70, -1, "1005", "", ""));
                    foreach (string sName in new[] { "bob", "ann" })
                    {
                        Assert.Equal(-1, Send(Ars(0x75, -1, "1005", sName, "pw")));
                        // The user registration returns no direct reply. Dispatching sends the
                        // authentication request, which is read next from oServer.
                        Dispatch();
                        byte[] aReq = oServer.Receive(ref oFrom);
                        // The request starts with type byte 45. Byte 4 holds the name's length and
                        // the name starts at byte 5.
                        Assert.Equal(new object[] { (byte)45, sName }, new object[] { aReq[0],
                            EvrerixUtil.DecodeString(aReq, 5, aReq[4], EvrerixSettings.EncodingMode()) });
                        // The authentication result is injected through the dispatcher: a failure
                        // for bob and a success for ann.
                        FentevexMessageDispatcher.getInstance().SendMessage(new AuthRespMessage(EvrerixAuthentication.m_authID,
                            sName == "ann" ? AuthRespMessage.m_cbAuthSuccess : AuthRespMessage.m_cbAuthFail));
                        Dispatch();
                    }
                    Assert.Equal(new byte[] { 0, 2, 0xF7, 1 }, oRadio.Receive(ref oFrom));
                    // The radio first gets the failure reply for bob and then the success reply
                    // for ann, in that order.
                    Assert.Equal(new byte[] { 0, 2, 0xB7, 0 }, oRadio.Receive(ref oFrom));
                    Assert.Equal("ann", m_oSU.DeviceInfoEx("1005", EvrerixConst.m_cnName));

                    Assert.Equal(-1, Send(Ars(0x76, -1)));
                    Dispatch();
                    Assert.Equal(new byte[] { 0, 1, 0x37 }, oRadio.Receive(ref oFrom));
                    // The user deregistration is answered through the UDP server with a one-byte
                    // reply, and it clears the bound name.
                    Assert.Equal("", m_oSU.DeviceInfoEx("1005", EvrerixConst.m_cnName));
                }
                finally
                {
                    oAuth.CloseConnection();
                    oUdp.Close();
                    SetField(typeof(EvrerixService), null, "suUdpServer", null);
                    // Sets the remote SU port to 4005, since the field is static and outlives the
                    // test.
                    SetField(typeof(EvrerixSettings), null, "m_nRemotePortSU", 4005);
                }
            }
        }

        [Fact]
        public void MalformedRefused()
        {
            Send(Ars(0x70, -1, "1006", "", ""));
            Assert.Equal(-1, Send(new byte[] { 0, 1, 0x55 }));                 // unknown type
            // The length byte claims 2 bytes, but only one byte follows it.
            Assert.Equal(-1, Send(new byte[] { 0, 2, 0x31 }));                 // size not the buffer's
            Assert.Equal(-1, Send(Ars(0x70, -1, "10\u00017", "", "")));        // control char in a field
            // None of the refused messages added a device or changed the state of 1006.
            Assert.Equal(1, m_oSU.DeviceCountEx());
            Assert.Equal(1, State("1006"));
        }

        [Fact]
        public void RegistrationExpires()
        {
            long nNow = EvrerixUtil.NowTicks();
            Send(Ars(0x70, -1, "1007", "", ""));
            long nExpire = Convert.ToInt64(m_oSU.DeviceInfoEx("1007", EvrerixConst.m_cnExpire));
            // 128 refresh intervals of 30 minutes (DeviceRefreshTime) plus DeregistrationTO seconds
            Assert.InRange(nExpire - nNow, new TimeSpan(0, 3840, 120).Ticks, new TimeSpan(0, 3840, 130).Ticks);

            Send(Ars(0x78, -1), nExpire - 1);
            m_oSU.Update(null);
            Assert.Equal("3", m_oSU.DeviceInfoEx("1007", EvrerixConst.m_cnStatus));
            // A keep-alive stamped one tick before expiry leaves status "3" after Update, and one
            // stamped at the expiry time itself leaves "1".
            Send(Ars(0x78, -1), nExpire);
            m_oSU.Update(null);
            Assert.Equal("1", m_oSU.DeviceInfoEx("1007", EvrerixConst.m_cnStatus));
        }
    }
}
