/*
 * Checks the byte layout of the service's TLV messages by encoding and decoding them without a
 * running service. This covers a plain TLV round trip, an ARS query with its ack, an activity
 * notification and query response, and a watcher subscription whose notify datagram is caught on a
 * loopback UDP listener. Tlvs decodes a run of TLVs into tag and text pairs, so that assertions
 * compare readable values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using CalveDex;
using Xunit;

namespace Tests
{
    public class ServiceProtocolTests
    {
        // tag and text value of each TLV from nIndex on
        static List<KeyValuePair<int, string>> Tlvs(byte[] aData, int nIndex, int nLen)
        {
            var aTlvs = new List<KeyValuePair<int, string>>();
            // Each TLV is a tag byte, a length byte and the value, so the index steps by 2 plus
            // the length. Example: tag 33 with "90" takes 4 bytes.
            for (; nIndex < nLen; nIndex += 2 + aData[nIndex + 1])
                aTlvs.Add(new KeyValuePair<int, string>(aData[nIndex],
                    EvrerixUtil.DecodeString(aData, nIndex + 2, aData[nIndex + 1], EvrerixSettings.EncodingMode())));
            return aTlvs;
        }

        [Fact]
        public void TlvEncodeParseRoundTrip()
        {
            byte[] aData = new byte[64];
            int nLen = FentevexTLVEncoder.EncodeIntTLV(300, EvrerixConst.m_cbExpiresTag, ref aData, 0);
            nLen += FentevexTLVEncoder.WriteDataTLV("10.0.0.5", EvrerixConst.m_cbIpTag, ref aData, nLen);
            Array.Resize(ref aData, nLen + 2); // a tag the parser does not know ends the list
            // The length byte stays 0 from the resize, so the unknown tag occupies exactly the
            // last two bytes.
            aData[nLen] = EvrerixConst.m_cbStateTag;

            List<FentevexTLV> aTlvs = FentevexTLVParser.ParseTLV(aData, 0);
            Assert.Equal(2, aTlvs.Count);
            // The integer 300 parses back as an int under type 1, and the IP parses back as text
            // under type 13.
            Assert.Equal(new object[] { 1, 300, 13, "10.0.0.5" },
                new object[] { aTlvs[0].Type, aTlvs[0].Value, aTlvs[1].Type, aTlvs[1].Value });
        }

        [Fact]
        public void ArsQueryAndAck()
        {
            byte[] aReq = new byte[64];
            // The header is the type, dialog ID 7 and a zero byte, so the TLVs start at offset 3.
            aReq[0] = EvrerixConst.m_cbARSQueryRequest; aReq[1] = 7;
            // nLen adds the three header bytes to the length each writer returns.
            int nLen = 3 + FentevexTLVEncoder.WriteDataTLV("10.0.0.5", EvrerixConst.m_cbIpTag, ref aReq, 3);
            nLen += FentevexTLVEncoder.WriteDataTLV("30", EvrerixConst.m_cbARSQueryTimeout, ref aReq, nLen);
            Array.Resize(ref aReq, nLen);
            ARSQueryMessage oQuery = new ARSQueryMessage("127.0.0.1", 4000, aReq);
            Assert.False(oQuery.InvalidPara);
            Assert.Equal("10.0.0.5", oQuery.DeviceIP);
            Assert.Equal(7, oQuery.DialogID);

            byte[] aAck = new ARSQueryAckPDU(7, EvrerixConst.m_ccARSQueryTimeout).m_aQueryRes;
            Assert.Equal(new byte[] { 24, 7, 0 }, new[] { aAck[0], aAck[1], aAck[2] });
            // The ack repeats dialog 7 in its header and carries a single TLV, tag 32 with the
            // text "1".
            Assert.Equal(new[] { new KeyValuePair<int, string>(32, "1") }, Tlvs(aAck, 3, aAck.Length));
        }

        [Fact]
        public void ActivityNotificationAndQueryResponse()
        {
            ActivityNotificationPDU oPdu = new ActivityNotificationPDU(7, (byte)SubscriptionState.Active, 5,
                EvrerixConst.m_ccDeviceActivity, (byte)ActivityStatus.Inactive, 90, 60);
            byte[] aData = oPdu.Buffer;
            // The first 12 bytes are a fixed header. The TLV scan starts after it and stops at
            // oPdu.Length rather than at the buffer's size.
            Assert.Equal(new byte[] { 4, 7, 0, 3, 1, 2, 1, 4, 60, 0, 0, 0 }, new ArraySegment<byte>(aData, 0, 12));
            // Numeric fields such as the IDs, the status and the value 90 come back as decimal
            // text.
            Assert.Equal(new[] { "10=5", "14=5", "39=2", "33=90" },
                Tlvs(aData, 12, oPdu.Length).ConvertAll(t => t.Key + "=" + t.Value));

            byte[] aRes = new EvrerixQueryActResPDU(7, 90).m_aQueryRes;
            Assert.Equal(27, aRes[0]);
            Assert.Equal(new[] { new KeyValuePair<int, string>(33, "90") }, Tlvs(aRes, 3, aRes.Length));
        }

        [Fact]
        public void WatcherSubscribeAndNotify()
        {
            using (UdpClient oListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int nPort = ((IPEndPoint)oListener.Client.LocalEndPoint).Port;
                byte[] aSub = new byte[64];
                aSub[0] = EvrerixConst.m_cbSubscribe; aSub[1] = 9;
                int nLen = 3 + FentevexTLVEncoder.EncodeIntTLV(60, EvrerixConst.m_cbExpiresTag, ref aSub, 3);
                nLen += FentevexTLVEncoder.WriteDataTLV("5", EvrerixConst.m_cbIdTag, ref aSub, nLen);
                nLen += FentevexTLVEncoder.WriteDataTLV("1", EvrerixConst.m_cbEventsTag, ref aSub, nLen);
                // The subscription is trimmed to its written length, with dialog 9, expiry 60, ID
                // "5" and events "1".
                Array.Resize(ref aSub, nLen);

                EvrerixWatcher oWatcher = new EvrerixWatcher("127.0.0.1", nPort, aSub, false, false);
                Assert.True(oWatcher.Subscribe());
                Assert.True(oWatcher.IsAccepted());

                Assert.True(oWatcher.Notify("5", "5", "10.0.0.5", "", "", 0, "1"));
                // With a timeout, a missing datagram makes Receive throw rather than block the
                // test.
                oListener.Client.ReceiveTimeout = 5000;
                IPEndPoint oFrom = null;
                byte[] aNotify = oListener.Receive(ref oFrom);
                // Only the first 8 header bytes are compared, and bytes 8 to 11 are skipped before
                // the TLVs.
                Assert.Equal(new byte[] { 2, 9, 0, 3, 1, 2, 1, 4 }, new ArraySegment<byte>(aNotify, 0, 8));
                Assert.Equal(new[] { "10=5", "14=2", "10=5", "13=10.0.0.5", "2=2", "29=1" },
                    Tlvs(aNotify, 12, aNotify.Length).ConvertAll(t => t.Key + "=" + t.Value));
            }
        }
    }
}
