using System;
using System.Net.Http;
using System.Threading.Tasks;
using ServerApi;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class ServerApiTests
    {
        private readonly StandInServer _server;

        public ServerApiTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>
        /// deviceId and useSocket matter only for the socket test, which takes its SocketIO from an
        /// Api built with them.
        /// </summary>
        private Api NewApi(string token, string deviceId = null, bool useSocket = false)
        {
            return new Api(_server.Url, _server.Url, ServerType.Develop, token, null, false, deviceId, useSocket);
        }

        private string Register()
        {
            return NewApi(null).InitRequest("3.1.10.1").Token;
        }

        private static async Task<HttpResponseMessage> Scan(string link)
        {
            using (var phone = new HttpClient())
            {
                return await phone.GetAsync(link);
            }
        }

        [Fact]
        public void Registration_GivesNewCredentialsAndServerAddresses()
        {
            InitResponse first = NewApi(null).InitRequest("3.1.10.1");
            InitResponse second = NewApi(null).InitRequest("3.1.10.1");

            Assert.NotEqual(first.AppID, second.AppID);
            Assert.NotEqual(first.Token, second.Token);
            Assert.Equal(_server.Url, first.IdmpServerAddress);
            Assert.Equal(_server.Url, first.SkmServerAddress);
        }

        [Fact]
        public void ApplicationInfo_NeedsAKnownToken()
        {
            NewApi(Register()).SendApplicationInfo("3.1.10.1");

            // A missing token must fail with a message containing 401; an unknown token only has
            // to fail in some way.
            Exception error = Assert.ThrowsAny<Exception>(() => NewApi(null).SendApplicationInfo("3.1.10.1"));
            Assert.Contains("401", error.Message);
            Assert.ThrowsAny<Exception>(() => NewApi("unknown").SendApplicationInfo("3.1.10.1"));
        }

        [Fact]
        public async Task QrPairing_PairsThePhoneOnce()
        {
            Api api = NewApi(Register());
            Assert.Null(api.GetLastPairedDevice());

            string link = api.GetNewQrCode();
            // Each call produces a new link, and only the first one is scanned.
            Assert.NotEqual(link, api.GetNewQrCode());
            Assert.True((await Scan(link)).IsSuccessStatusCode);

            Device? device = api.GetLastPairedDevice();
            Assert.NotNull(device);
            Assert.False(string.IsNullOrEmpty(device.Value.Id));
            // The pairing time, converted to UTC, must lie within one minute of now.
            Assert.True((DateTime.UtcNow - device.Value.PairedTime.ToUniversalTime()).TotalMinutes < 1);

            // A second scan of the used link must fail and leave the paired device unchanged.
            Assert.False((await Scan(link)).IsSuccessStatusCode);
            Assert.Equal(device.Value.Id, api.GetLastPairedDevice().Value.Id);
        }

        /// <summary>
        /// Runs once with the phone's real device ID and once with an ID the server never paired;
        /// only the first may reach the phone.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Socket_RelaysOnlyToAPairedPhone(bool paired)
        {
            string token = Register();
            Api api = NewApi(token);
            await Scan(api.GetNewQrCode());
            string deviceId = paired ? api.GetLastPairedDevice().Value.Id : "unknown-device";

            SocketIO socket = NewApi(token, deviceId, useSocket: true).SocketIO;
            var delivery = new TaskCompletionSource<bool>();
            var response = new TaskCompletionSource<SocketResponse?>();
            // Both handlers are attached before Send so that neither event is missed; TrySetResult
            // keeps a repeated event from throwing.
            socket.RequestDeliveryEventHandler += (s, delivered) => delivery.TrySetResult(delivered);
            socket.SocketResponseReadyEventHandler += (s, r) => response.TrySetResult(r);

            // authenticatorGetAssertion (0x02) with the CBOR map {1: "a"}.
            socket.Send(new SocketRequest { RequestID = 7, DeviceID = deviceId, Message = "83000502A1016161" });

            // The delivery report must arrive within five seconds and must say whether the phone
            // was reached. When paired, a response is awaited for up to five seconds. For an
            // unpaired ID, a 500 ms wait must pass with no response.
            Assert.Same(delivery.Task, await Task.WhenAny(delivery.Task, Task.Delay(5000)));
            Assert.Equal(paired, await delivery.Task);
            Task first = await Task.WhenAny(response.Task, Task.Delay(paired ? 5000 : 500));
            Assert.Equal(paired, first == response.Task);
            if (paired)
            {
                SocketResponse answer = (await response.Task).Value;
                Assert.Equal(7, answer.RequestID);
                // The expected answer is the request frame with its first payload byte, 0x02,
                // changed to 0x00.
                Assert.Equal("83000500A1016161", answer.Data.ToUpperInvariant());
            }
            socket.Disconnect(false);
        }
    }
}
