/*
 * Unit tests for the CTAPHID framing helpers in Fido.CTAP. They cover splitting and joining
 * 64-byte reports, converting between the BLE hex form and a CTAPHID CBOR message, reading the
 * user-presence option from a CBOR request, and building INIT, status and keepalive replies.
 * Report builds expected reports by zero-padding concatenated byte parts. Cbor wraps a payload as
 * a command-0x90 message on the fixed channel Cid, so expected and actual bytes can be compared
 * whole.
 */
using System.Linq;
using Fido.CTAP;
using PeterO.Cbor;
using Xunit;
using static Fido.CTAP.CtapHidUtils;

namespace Tests
{
    public class FidoCtapTests
    {
        private const string GETINFO = "83004500a50181684649444f5f325f3002816b686d61632d736563726574035039a5647e1853446ca1f6a79bae9f5bc704a462726bf5627570f5627576f564706c6174f405190800";
        private static readonly byte[] Cid = { 0x11, 0x22, 0x33, 0x44 };

        /// <summary>
        /// Concatenates the parts into the front of a zeroed 64-byte report; parts longer than 64
        /// bytes together make CopyTo throw, so each expected report must fit.
        /// </summary>
        private static byte[] Report(params byte[][] parts)
        {
            byte[] report = new byte[64];
            parts.SelectMany(p => p).ToArray().CopyTo(report, 0);
            return report;
        }

        private static CtapHid Cbor(params byte[] payload)
        {
            // BCNT is split big-endian into two bytes, so a 2-byte payload gives 0x00, 0x02;
            // lengths above 65535 lose their high bits.
            return new CtapHid(Cid, 0x90, (byte)(payload.Length >> 8), (byte)payload.Length, payload);
        }

        [Fact]
        public void ReportsAreJoinedUpToBcntAndSplitAgainIdentically()
        {
            // 150 bytes need three reports: the first carries 57 (64 minus 4 channel, 1 command
            // and 2 length bytes), the second 59 (64 minus channel and sequence), which leaves 34
            // for the third with sequence 1.
            byte[] payload = Enumerable.Range(1, 150).Select(i => (byte)i).ToArray();
            byte[][] expected =
            {
                Report(Cid, new byte[] { 0x90, 0x00, 150 }, payload.Take(57).ToArray()),
                Report(Cid, new byte[] { 0 }, payload.Skip(57).Take(59).ToArray()),
                Report(Cid, new byte[] { 1 }, payload.Skip(116).ToArray())
            };
            // In the copy, every byte after the 34 payload bytes of the last report, offset 5 + 34
            // = 39 onward, becomes 0xEE. Joining must stop at BCNT and ToPackets must rebuild zero
            // padding, which is why the final comparison is against the clean expected reports.
            byte[] lastWithJunk = (byte[])expected[2].Clone();
            for (int i = 5 + 34; i < 64; i++)
            {
                lastWithJunk[i] = 0xEE;
            }

            CtapHid message = new CtapHid(expected[0]);
            Assert.False(IsPacketReceivedCompletely(message));
            message.Append(expected[1]);
            Assert.False(IsPacketReceivedCompletely(message));
            message.Append(lastWithJunk);
            Assert.True(IsPacketReceivedCompletely(message));

            Assert.Equal(expected, message.ToPackets());
        }

        [Fact]
        public void BleMessageBecomesCtapHidCborAndBack()
        {
            CtapHid hid = new CtapBle(GETINFO).ToFidoCtapHid(Cid);

            // The CTAPHID string is the channel, the 0x90 command and the BLE message minus its
            // first byte, so the length field and payload carry over unchanged.
            Assert.Equal("11223344" + "90" + GETINFO.Substring(2), hid.ToString());
            // Two reports means the payload is longer than the 57 bytes an init report holds but
            // no longer than 116.
            Assert.Equal(2, hid.ToPackets().Count);
            Assert.Equal(GETINFO, hid.ToFidoBle().ToString());
            // A two-byte payload 04 01 becomes 83, the big-endian length 0002 and then the
            // payload.
            Assert.Equal("8300020401", Cbor(0x04, 0x01).ToFidoBle().ToString());
        }

        /// <summary>
        /// The expected results show "up" read from map key 5 when the command byte is 0x02 and
        /// from key 7 when it is 0x01. A missing options map, a missing "up", or a false stored
        /// under the other key all leave the result true.
        /// </summary>
        [Theory]
        [InlineData(0x02, 5, true, true)]
        [InlineData(0x02, 5, false, false)]
        [InlineData(0x02, 5, null, true)]
        [InlineData(0x02, 0, null, true)]
        [InlineData(0x01, 7, false, false)]
        [InlineData(0x01, 5, false, true)]
        public void HasUpUnlessOptionsSayUpFalse(byte command, int optionsKey, bool? up, bool expected)
        {
            CBORObject request = CBORObject.NewMap().Add(1, "example.com");
            // An optionsKey of 0 means the request gets no options map at all.
            if (optionsKey != 0)
            {
                CBORObject options = CBORObject.NewMap().Add("rk", false);
                if (up.HasValue)
                {
                    options.Add("up", up.Value);
                }
                request.Add(optionsKey, options);
            }

            // The command byte is put in front of the encoded CBOR map to form the CBOR payload
            // that HasUP inspects.
            Assert.Equal(expected, HasUP(Cbor(new[] { command }.Concat(request.EncodeToBytes()).ToArray())));
        }

        [Fact]
        public void InitOnBroadcastEchoesNonceAndAllocatesFreshChannel()
        {
            byte[] broadcast = { 0xFF, 0xFF, 0xFF, 0xFF };
            byte[] nonce = { 1, 2, 3, 4, 5, 6, 7, 8 };
            CtapHid request = new CtapHid(Report(broadcast, new byte[] { 0x86, 0x00, 0x08 }, nonce));

            // Two calls on the same request must each allocate a channel of their own.
            byte[] first = MakeInitResponse(request).ToPackets().Single();
            byte[] second = MakeInitResponse(request).ToPackets().Single();

            // The first 15 bytes are the broadcast channel, command 0x86, length 17 and the echoed
            // 8-byte nonce. Here 17 is the nonce (8) plus the channel (4) plus five one-byte
            // fields. The remaining 49 bytes are compared as zeros so the whole report can match
            // Report.
            Assert.Equal(Report(broadcast, new byte[] { 0x86, 0x00, 17 }, nonce), first.Take(15).Concat(new byte[49]));
            byte[] channel = first.Skip(15).Take(4).ToArray();
            Assert.NotEqual(broadcast, channel);
            Assert.NotEqual(new byte[4], channel);
            Assert.NotEqual(channel, second.Skip(15).Take(4));
            // In the CTAPHID INIT response layout, offset 19 is the protocol version and offset 23
            // the capability flags, whose 0x04 bit advertises CBOR.
            Assert.Equal(2, first[19]);
            Assert.Equal(0x04, first[23] & 0x04);
        }

        [Fact]
        public void InitOnAllocatedChannelKeepsIt()
        {
            CtapHid request = new CtapHid(Report(Cid, new byte[] { 0x86, 0x00, 0x08 }, new byte[8]));

            // An INIT on a non-broadcast channel answers with that same channel at offsets 15 to
            // 18.
            Assert.Equal(Cid, MakeInitResponse(request).ToPackets()[0].Skip(15).Take(4));
        }

        [Fact]
        public void StatusAndKeepaliveRepliesAreOneByteMessages()
        {
            // The status code alone forms a one-byte CBOR reply; CTAP2_ERR_KEEPALIVE_CANCEL
            // encodes as 0x2D.
            Assert.Equal(Report(Cid, new byte[] { 0x90, 0x00, 0x01, 0x2D }), MakeCborResponse(CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, Cid).ToPackets().Single());
            CtapHid keepalive = MakeKeepalivePacket(Cid, KeepaliveType.UPNEEDED);
            // Keepalives use command 0xBB with one status byte, 0x02 for UPNEEDED.
            Assert.Equal(Report(Cid, new byte[] { 0xBB, 0x00, 0x01, 0x02 }), keepalive.ToPackets().Single());
            Assert.True(IsKeepAlivePacket(keepalive));
        }
    }
}
