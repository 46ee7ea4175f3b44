using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DaldaBexVirtualHidAPI;
using GrpcClients;
using PeterO.Cbor;
using ServerApi;
using Service.Configuration;
using Xunit;
using Engine = Service.ServiceManager.Service;
using GrpcDevice = ServiceManagerGRPC.Device;

namespace Tests
{
    /// <summary>
    /// The FIDO relay end to end: the test is the platform on the virtual HID device's port, the
    /// service runs from Service.Init and Service.Start, and the phone is the server stand-in's.
    /// </summary>
    [Collection("server")]
    public class FidoRelayTests : IDisposable
    {
        private static readonly byte[] Broadcast = { 0xff, 0xff, 0xff, 0xff };
        private readonly StandInServer _server;
        /// <summary>
        /// Engine.Start blocks in the service main loop, so it gets its own thread; Dispose ends it
        /// through Engine.Stop.
        /// </summary>
        private readonly Thread _mainLoop = new Thread(Engine.Start);
        private TcpClient _platform;

        public FidoRelayTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Closes the platform socket before stopping the service, and waits at most five seconds
        /// for the main loop so a hung loop cannot stall the run.
        /// </summary>
        public void Dispose()
        {
            _platform?.Close();
            Engine.Stop();
            _mainLoop.Join(5000);
        }

        [Fact]
        public async Task RelaysCtapBetweenThePlatformAndThePairedPhone()
        {
            // Init has to come first: it writes config.xml and registers, which fills in the token
            // and addresses read from GlobalConfig below.
            ServiceTests.Init(_server.Url);
            Config config = Engine.GlobalConfig;
            var api = new Api(config.IdmpServerAddress, config.BaseUrlAddress, config.ServerType, config.Token, null, false);
            (await new HttpClient().GetAsync(api.GetNewQrCode())).EnsureSuccessStatusCode();
            // The GET on the QR link stands in for the phone's scan; the device it pairs is then
            // handed to the service as its paired phone.
            ServerApi.Device phone = api.GetLastPairedDevice().Value;
            ServiceManagerGrpcApi.UpdateDeviceInfo(new GrpcDevice { DeviceID = phone.Id, Model = phone.Model, Name = phone.Name, PairedAt = "" });
            // The main loop starts only after the pairing is set. With the 10-second receive
            // timeout, a missing answer surfaces as an IOException from Read.
            _mainLoop.Start();
            _platform = new TcpClient("127.0.0.1", DriverApi.Port) { NoDelay = true };
            _platform.Client.ReceiveTimeout = 10000;

            byte[] nonce = { 1, 2, 3, 4, 5, 6, 7, 8 };
            (byte cmd, byte[] data) init = Send(Broadcast, 0x86, nonce);
            // The INIT answer echoes the nonce in its first 8 bytes and carries the allocated
            // channel in the next 4.
            Assert.Equal(0x86, init.cmd);
            Assert.Equal(nonce, init.data.Take(8));
            byte[] channel = init.data.Skip(8).Take(4).ToArray();
            Assert.NotEqual(Broadcast, channel);

            (byte cmd, byte[] data) getInfo = Send(channel, 0x90, new byte[] { 0x04 });
            Assert.Equal(0x90, getInfo.cmd);
            // GetInfo's answer is 0x45 bytes long and starts with status 0x00 followed by a CBOR
            // map header.
            Assert.Equal(0x45, getInfo.data.Length);
            Assert.Equal(new byte[] { 0x00, 0xa5 }, getInfo.data.Take(2));

            // A MakeCredential of more than one report: keepalives until the phone's answer.
            byte[] parameters = CBORObject.NewMap()
                .Add(1, new byte[32])
                .Add(2, CBORObject.NewMap().Add("id", "example.com"))
                .Add(3, CBORObject.NewMap().Add("id", new byte[16]).Add("name", "alice"))
                .Add(4, CBORObject.NewArray().Add(CBORObject.NewMap().Add("alg", -7).Add("type", "public-key")))
                .EncodeToBytes();
            // Reply adds the payload of every 0xBB report here before the final answer arrives.
            List<byte[]> keepalives = new List<byte[]>();
            (byte cmd, byte[] data) made = Send(channel, 0x90, new byte[] { 0x01 }.Concat(parameters).ToArray(), keepalives);
            Assert.Equal(0x90, made.cmd);
            Assert.Equal(new byte[] { 0x00 }.Concat(parameters), made.data);
            Assert.NotEmpty(keepalives);
            // The first keepalive carries 0x02, the UPNEEDED status built in FidoCtapTests.
            Assert.Equal(new byte[] { 0x02 }, keepalives[0]);

            // Commands 0xc1 and 0x91 get single-byte answers; 0x2d is the byte FidoCtapTests
            // builds from CTAP2_ERR_KEEPALIVE_CANCEL.
            Assert.Equal(new byte[] { 0x01 }, Send(channel, 0xc1, new byte[0]).data);
            Assert.Equal(new byte[] { 0x2d }, Send(channel, 0x91, new byte[0]).data);

            ServiceManagerGrpcApi.UpdateDeviceInfo(new GrpcDevice { DeviceID = "unknown-phone", Model = "", Name = "", PairedAt = "" });
            Assert.Equal(new byte[] { 0x27 }, Send(channel, 0x90, new byte[] { 0x01 }.Concat(parameters).ToArray()).data);

            // Without a pairing and without OBR the INIT is left unanswered.
            ServiceManagerGrpcApi.UpdateDeviceInfo(new GrpcDevice { DeviceID = "null" });
            // The shorter timeout limits the expected silence to 1.5 seconds. NetworkStream.Read
            // reports the timeout as an IOException, and the assertion waits for exactly that.
            _platform.Client.ReceiveTimeout = 1500;
            Assert.Throws<IOException>(() => Send(Broadcast, 0x86, nonce));
        }

        /// <summary>
        /// Sends one CTAPHID message in 64-byte reports and returns the answer on that channel.
        /// </summary>
        private (byte cmd, byte[] data) Send(byte[] channel, byte cmd, byte[] data, List<byte[]> keepalives = null)
        {
            NetworkStream stream = _platform.GetStream();
            byte[] report = new byte[64];
            channel.CopyTo(report, 0);
            // cmd is written as given, so callers pass it with the high bit already set, as in
            // 0x86 and 0x90.
            report[4] = cmd;
            report[5] = (byte)(data.Length >> 8);
            report[6] = (byte)data.Length;
            // The init report holds at most 57 payload bytes after its 7 header bytes. A 100-byte
            // message, for example, sends 57 here and 43 in one continuation with sequence 0.
            int sent = Math.Min(57, data.Length);
            Array.Copy(data, 0, report, 7, sent);
            stream.Write(report, 0, 64);
            // Continuation reports carry the channel, a sequence number counting from 0, and up to
            // 59 bytes. The loop ends once sent reaches the length, so a payload of 57 bytes or
            // fewer, including an empty one, sends only the init report.
            for (byte sequence = 0; sent < data.Length; sequence++)
            {
                report = new byte[64];
                channel.CopyTo(report, 0);
                report[4] = sequence;
                int part = Math.Min(59, data.Length - sent);
                Array.Copy(data, sent, report, 5, part);
                sent += part;
                stream.Write(report, 0, 64);
            }
            return Reply(channel, keepalives);
        }

        /// <summary>
        /// Reads reports until one is not a keepalive, and returns its command and its payload
        /// reassembled up to BCNT. Only the first report of each message has its channel checked;
        /// continuation reports are taken in arrival order with their 5-byte headers skipped.
        /// Keepalive payloads go into keepalives when a list is given and are dropped otherwise.
        /// </summary>
        private (byte cmd, byte[] data) Reply(byte[] channel, List<byte[]> keepalives = null)
        {
            while (true)
            {
                byte[] report = Read();
                Assert.Equal(channel, report.Take(4));
                int length = report[5] << 8 | report[6];
                List<byte> data = report.Skip(7).Take(length).ToList();
                while (data.Count < length)
                {
                    data.AddRange(Read().Skip(5).Take(length - data.Count));
                }
                if (report[4] != 0xbb)
                {
                    return (report[4], data.ToArray());
                }
                keepalives?.Add(data.ToArray());
            }
        }

        /// <summary>
        /// Fills exactly one 64-byte report, looping because a socket read may return fewer bytes.
        /// A zero-byte read means the device side closed the connection and is thrown as
        /// IOException, the same type a receive timeout produces.
        /// </summary>
        private byte[] Read()
        {
            byte[] report = new byte[64];
            for (int read = 0; read < 64;)
            {
                int n = _platform.GetStream().Read(report, read, 64 - read);
                if (n == 0)
                {
                    throw new IOException("The device closed.");
                }
                read += n;
            }
            return report;
        }
    }
}
