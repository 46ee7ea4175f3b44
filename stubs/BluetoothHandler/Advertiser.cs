// Stand-in for BluetoothHandler.Advertiser, the BLE radio that advertises this PC's proximity data
// to the phone. There is no radio here: Start only draws fresh random proximity bytes, which the
// service sends along with each request, as it would advertise them.
using System;
using System.Security.Cryptography;

namespace BluetoothHandler
{
    public class Advertiser
    {
        public string advertisingDataHex;

        public void Start(int durationMs)
        {
            byte[] data = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(data);
            }
            advertisingDataHex = BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }
    }
}
