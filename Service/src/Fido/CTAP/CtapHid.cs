using System;
using System.Collections.Generic;
using Service.Utilities;

namespace Fido.CTAP
{
    /// <summary>
    /// One CTAPHID message: channel id, command byte and BCNT payload bytes. It is read from and
    /// written as 64-byte reports, an initialization report followed by continuation reports.
    /// </summary>
    public class CtapHid
    {
        private const int REPORT_SIZE = 64;
        private const int INIT_DATA_SIZE = REPORT_SIZE - 7;
        private const int CONT_DATA_SIZE = REPORT_SIZE - 5;

        private int _received;

        public byte[] ChannelId { get; set; }

        internal byte Command { get; }

        /// <summary>
        /// BCNT bytes; until the message is complete only the first ones have been filled in.
        /// </summary>
        internal byte[] Payload { get; }

        internal bool IsComplete => _received == Payload.Length;

        public CtapHid(byte[] report)
        {
            ChannelId = new byte[4];
            Array.Copy(report, 0, ChannelId, 0, 4);
            Command = report[4];
            Payload = new byte[(report[5] << 8) | report[6]];
            _received = Math.Min(Payload.Length, INIT_DATA_SIZE);
            Array.Copy(report, 7, Payload, 0, _received);
        }

        public CtapHid(byte[] channelId, byte cmd, byte bcntHigh, byte bcntLow, byte[] data)
        {
            ChannelId = channelId;
            Command = cmd;
            Payload = new byte[(bcntHigh << 8) | bcntLow];
            _received = Payload.Length;
            Array.Copy(data, Payload, Math.Min(data.Length, Payload.Length));
        }

        /// <summary>
        /// Adds the data of the next continuation report (channel id, sequence number, data).
        /// </summary>
        public void Append(byte[] report)
        {
            int count = Math.Min(Payload.Length - _received, CONT_DATA_SIZE);
            Array.Copy(report, 5, Payload, _received, count);
            _received += count;
        }

        public List<byte[]> ToPackets()
        {
            List<byte[]> packets = new List<byte[]>();
            byte[] init = new byte[REPORT_SIZE];
            Array.Copy(ChannelId, 0, init, 0, 4);
            init[4] = Command;
            init[5] = (byte)(Payload.Length >> 8);
            init[6] = (byte)Payload.Length;
            int offset = Math.Min(Payload.Length, INIT_DATA_SIZE);
            Array.Copy(Payload, 0, init, 7, offset);
            packets.Add(init);

            for (byte sequence = 0; offset < Payload.Length; sequence++)
            {
                byte[] continuation = new byte[REPORT_SIZE];
                Array.Copy(ChannelId, 0, continuation, 0, 4);
                continuation[4] = sequence;
                int count = Math.Min(Payload.Length - offset, CONT_DATA_SIZE);
                Array.Copy(Payload, offset, continuation, 5, count);
                offset += count;
                packets.Add(continuation);
            }
            return packets;
        }

        public CtapBle ToFidoBle()
        {
            return new CtapBle(CtapBle.FromHidCommand(Command), Payload);
        }

        /// <summary>
        /// Channel id, command, BCNT and payload as one lowercase hex string.
        /// </summary>
        public override string ToString()
        {
            return Utils.ByteArrayToString(ChannelId) + Utils.ByteArrayToString(new[] { Command, (byte)(Payload.Length >> 8), (byte)Payload.Length }) + Utils.ByteArrayToString(Payload);
        }
    }
}
