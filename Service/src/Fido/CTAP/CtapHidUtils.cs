/*
 * Classifies received CtapHid messages by their command byte and, for CTAPHID_CBOR, by the first
 * payload byte. It also builds the replies the service answers itself: INIT responses, one-byte
 * CBOR status replies and keepalives. HasUP decodes the whole payload, so on an incomplete message
 * it would read the zero bytes not yet filled in. MakeInitResponse allocates new channel ids
 * through NewChannelId.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using PeterO.Cbor;

namespace Fido.CTAP
{
    /// <summary>
    /// Checks on received CTAPHID messages and the replies the service builds itself.
    /// </summary>
    public static class CtapHidUtils
    {
        private const int NONCE_SIZE = 8;
        private const byte PROTOCOL_VERSION = 2;
        private const byte CAPABILITY_CBOR = 0x04;
        private const byte CAPABILITY_NMSG = 0x08; // CTAPHID_MSG (CTAP1/U2F) is not implemented
        /// <summary>
        /// These are the integer keys of the options map in the CBOR request maps of makeCredential
        /// and getAssertion.
        /// </summary>
        private const int MAKE_CREDENTIAL_OPTIONS_KEY = 7;
        private const int GET_ASSERTION_OPTIONS_KEY = 5;
        private static readonly byte[] DEVICE_VERSION = { 1, 0, 0 };
        /// <summary>
        /// Channel 0xFFFFFFFF is the broadcast channel, which CTAPHID_INIT uses before a channel is
        /// allocated.
        /// </summary>
        private static readonly byte[] BROADCAST_CHANNEL = { 0xFF, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// One generator is shared by all calls; NewChannelId draws from it.
        /// </summary>
        private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        public static bool IsInitPacket(CtapHid packet)
        {
            return packet.Command == (byte)CtapHidCmd.CTAPHID_INIT;
        }

        public static bool IsCancelCommand(CtapHid packet)
        {
            return packet.Command == (byte)CtapHidCmd.CTAPHID_CANCEL;
        }

        public static bool IsKeepAlivePacket(CtapHid packet)
        {
            return packet.Command == (byte)CtapHidCmd.CTAPHID_KEEPALIVE;
        }

        public static bool IsCborPacket(CtapHid packet)
        {
            return packet.Command == (byte)CtapHidCmd.CTAPHID_CBOR;
        }

        public static bool IsGetInfoPacket(CtapHid packet)
        {
            return IsCborCommand(packet, CborSubCommands.GetInfo);
        }

        public static bool IsMakeCredential(CtapHid packet)
        {
            return IsCborCommand(packet, CborSubCommands.MakeCredential);
        }

        public static bool IsGetAssertion(CtapHid packet)
        {
            return IsCborCommand(packet, CborSubCommands.GetAssertion);
        }

        public static bool IsClientPin(CtapHid packet)
        {
            return IsCborCommand(packet, CborSubCommands.ClientPin);
        }

        /// <summary>
        /// True when a makeCredential or getAssertion request needs user presence: its options
        /// map has "up" set to true or leaves it out.
        /// </summary>
        public static bool HasUP(CtapHid packet)
        {
            int optionsKey;
            if (IsMakeCredential(packet))
            {
                optionsKey = MAKE_CREDENTIAL_OPTIONS_KEY;
            }
            else if (IsGetAssertion(packet))
            {
                optionsKey = GET_ASSERTION_OPTIONS_KEY;
            }
            else
            {
                return false;
            }

            // The first payload byte is the sub-command, and the rest is the CBOR request map.
            // Malformed CBOR makes DecodeFromBytes throw.
            CBORObject request = CBORObject.DecodeFromBytes(packet.Payload.Skip(1).ToArray());
            CBORObject up = request.GetOrDefault(optionsKey, null)?.GetOrDefault("up", null);
            // A missing options map, a missing "up", or any value other than false all count as
            // needing user presence. For example, {7: {"up": false}} gives false, and {7: {"rk":
            // true}} gives true.
            return up == null || !up.IsFalse;
        }

        public static bool IsPacketReceivedCompletely(CtapHid packet)
        {
            return packet.IsComplete;
        }

        /// <summary>
        /// Answers CTAPHID_INIT on the request's channel. A request on the broadcast channel gets
        /// a newly allocated channel id; one on an allocated channel keeps it (resynchronization).
        /// </summary>
        public static CtapHid MakeInitResponse(CtapHid request)
        {
            // The 17 bytes are the 8-byte nonce, the 4-byte channel id, the protocol version,
            // three device version bytes and the capability flags.
            byte[] payload = new byte[17];
            // The request must carry at least the 8-byte nonce, or Array.Copy throws.
            Array.Copy(request.Payload, payload, NONCE_SIZE);
            byte[] channelId = request.ChannelId.SequenceEqual(BROADCAST_CHANNEL) ? NewChannelId() : request.ChannelId;
            Array.Copy(channelId, 0, payload, NONCE_SIZE, 4);
            payload[12] = PROTOCOL_VERSION;
            Array.Copy(DEVICE_VERSION, 0, payload, 13, 3);
            payload[16] = CAPABILITY_CBOR | CAPABILITY_NMSG;
            // The reply goes out on the channel the request came on, broadcast included; the new
            // id travels only inside the payload.
            return new CtapHid(request.ChannelId, (byte)CtapHidCmd.CTAPHID_INIT, 0, (byte)payload.Length, payload);
        }

        public static CtapHid MakeCborResponse(CtapStatusCode status, byte[] channelId)
        {
            // The payload is just the status byte, so BCNT is 0 and 1.
            return new CtapHid(channelId, (byte)CtapHidCmd.CTAPHID_CBOR, 0, 1, new[] { (byte)status });
        }

        public static CtapHid MakeKeepalivePacket(byte[] channelId, KeepaliveType type)
        {
            return new CtapHid(channelId, (byte)CtapHidCmd.CTAPHID_KEEPALIVE, 0, 1, new[] { (byte)type });
        }

        private static bool IsCborCommand(CtapHid packet, CborSubCommands command)
        {
            return IsCborPacket(packet) && packet.Payload.Length > 0 && packet.Payload[0] == (byte)command;
        }

        private static byte[] NewChannelId()
        {
            byte[] channelId = new byte[4];
            do
            {
                _random.GetBytes(channelId);
            }
            while (channelId.All(b => b == 0x00) || channelId.All(b => b == 0xFF));
            return channelId;
        }
    }
}
