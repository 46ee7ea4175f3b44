/*
 * Converts CTAP frames between the phone's BLE form, carried as hex text, and CtapHid messages.
 * ToFidoCtapHid and CtapHid.ToFidoBle translate the command byte through ToHidCommand and
 * FromHidCommand. ToString writes the frame back as hex. Only the message, cancel and error
 * commands have a counterpart; any other throws NotSupportedException.
 */
using System;
using Service.Utilities;

namespace Fido.CTAP
{
    /// <summary>
    /// One CTAP BLE frame: command byte, two-byte big-endian length, then the data. The phone
    /// sends and receives it as a hex string.
    /// </summary>
    public class CtapBle
    {
        private const byte BLE_MSG = 0x83;
        private const byte BLE_CANCEL = 0xBE;
        private const byte BLE_ERROR = 0xBF;

        private readonly byte _command;
        private readonly byte[] _data;

        public CtapBle(string frame)
        {
            byte[] bytes = Utils.StringToByteArray(frame);
            _command = bytes[0];
            // The length is read big-endian from bytes 1 and 2. For "830003aabbcc" it is 3 and the
            // data is aabbcc. Extra bytes are ignored, and fewer bytes make Array.Copy throw.
            _data = new byte[(bytes[1] << 8) | bytes[2]];
            Array.Copy(bytes, 3, _data, 0, _data.Length);
        }

        internal CtapBle(byte command, byte[] data)
        {
            _command = command;
            // The array is stored as given, not copied.
            _data = data;
        }

        public CtapHid ToFidoCtapHid(byte[] channelId)
        {
            // The data length is split into the BCNT high and low bytes.
            return new CtapHid(channelId, (byte)ToHidCommand(_command), (byte)(_data.Length >> 8), (byte)_data.Length, _data);
        }

        /// <summary>
        /// The whole frame as lowercase hex.
        /// </summary>
        public override string ToString()
        {
            return Utils.ByteArrayToString(new[] { _command, (byte)(_data.Length >> 8), (byte)_data.Length }) + Utils.ByteArrayToString(_data);
        }

        internal static byte FromHidCommand(byte command)
        {
            switch ((CtapHidCmd)command)
            {
                case CtapHidCmd.CTAPHID_CBOR:
                    // A BLE message carries a CBOR request, so it maps to CTAPHID_CBOR, not
                    // CTAPHID_MSG.
                    return BLE_MSG;
                case CtapHidCmd.CTAPHID_CANCEL:
                    return BLE_CANCEL;
                case CtapHidCmd.CTAPHID_ERROR:
                    return BLE_ERROR;
                default:
                    throw new NotSupportedException($"CTAPHID command 0x{command:x2} has no BLE counterpart.");
            }
        }

        private static CtapHidCmd ToHidCommand(byte command)
        {
            switch (command)
            {
                case BLE_MSG:
                    return CtapHidCmd.CTAPHID_CBOR;
                case BLE_CANCEL:
                    return CtapHidCmd.CTAPHID_CANCEL;
                case BLE_ERROR:
                    return CtapHidCmd.CTAPHID_ERROR;
                default:
                    throw new NotSupportedException($"BLE command 0x{command:x2} has no CTAPHID counterpart.");
            }
        }
    }
}
