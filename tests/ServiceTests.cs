using System;
using System.IO;
using System.Threading;
using Grpc.Core;
using GrpcClients;
using Microsoft.Win32;
using ServerApi;
using Service.Configuration;
using Xunit;
using Engine = Service.ServiceManager.Service;
using GrpcDevice = ServiceManagerGRPC.Device;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The service's jobs as the program joins them: Service.Init with a config.xml that points at
    /// the server stand-in, the gRPC API through ServiceManagerGrpcApi, and the FIDO relay through
    /// the virtual HID device with the test as the platform.
    /// </summary>
    [Collection("server")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Registry key under LocalMachine that holds the ReaderStatus value; Dispose deletes that
        /// value after every test.
        /// </summary>
        private const string ReaderKey = "SOFTWARE\\DaldaBex\\Accesskey";
        private readonly StandInServer _server;
        private Thread _mainLoop;

        public ServiceTests(StandInServer server)
        {
            _server = server;
        }

        public void Dispose()
        {
            Engine.Stop();
            _mainLoop?.Join(5000);
            // CreateSubKey opens the key or creates it, and passing false lets DeleteValue succeed
            // when the value is absent, as it is after most tests.
            Registry.LocalMachine.CreateSubKey(ReaderKey).DeleteValue("ReaderStatus", false);
        }

        private void Init()
        {
            Init(_server.Url);
        }

        /// <summary>
        /// Starts the service with a config.xml that only points it at the server, as the README does.
        /// </summary>
        internal static void Init(string baseUrl)
        {
            // The file holds only the base URL and an enabled driver. Engine.Init fills in the
            // rest, which is why the tests then find AppID and Token through Config.Load.
            // FidoRelayTests calls this method as well.
            File.WriteAllText(Config.GetConfigFileLocation(), "<?xml version=\"1.0\"?><Config><BaseUrlAddress>" + baseUrl
                + "</BaseUrlAddress><DriverStatus>Enabled</DriverStatus></Config>");
            Engine.Init();
            ServiceManagerGrpcApi.Init();
        }

        private void Start()
        {
            // A new Thread is made on each start, because a Thread object cannot be started twice.
            _mainLoop = new Thread(Engine.Start);
            _mainLoop.Start();
        }

        [Fact]
        public void StartRegistersThePcAndStopEndsTheMainLoop()
        {
            Init();
            Config saved = Config.Load();
            Assert.False(string.IsNullOrEmpty(saved.AppID));
            Assert.False(string.IsNullOrEmpty(saved.Token));
            // After a fresh registration, user interaction monitoring is disabled and the driver
            // is enabled.
            Assert.Equal(Config.UserInteractionMonitoringStastus.Disabled, saved.UserInteractionMonitoringSettings.Status);
            Assert.True(Engine.Driver.IsEnable());
            // An earlier test's file would let Stop run before the main loop has started.
            string evidence = AppDomain.CurrentDomain.BaseDirectory + "/ServiceRunningEvidence.tmp";
            File.Delete(evidence);
            Start();
            // Polls for up to 40 × 100 ms = 4 seconds for the main loop's evidence file.
            for (int i = 0; i < 40 && !File.Exists(evidence); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(evidence));

            // Stop must end the main loop within five seconds and turn the driver off.
            Engine.Stop();
            Assert.True(_mainLoop.Join(5000));
            Assert.False(Engine.Driver.IsEnable());

            // A later start reuses the registration.
            Engine.Init();
            Assert.Equal(saved.Token, Config.Load().Token);
        }

        [Fact]
        public void StartSuspendsTheDriverWhileACardReaderKeyWorks()
        {
            // ReaderStatus 1 is written before Init, so the service sees it at startup; the saved
            // status must then be SuspendedInEnableMode with the driver off.
            Registry.LocalMachine.CreateSubKey(ReaderKey).SetValue("ReaderStatus", 1, RegistryValueKind.DWord);
            Init();
            Assert.Equal(Config.DriverStatusType.SuspendedInEnableMode, Config.Load().DriverStatus);
            Assert.False(Engine.Driver.IsEnable());
        }

        [Fact]
        public void BrokenConfigFileIsReplacedByANewOne()
        {
            // A truncated XML file makes Load fall back to an empty token and an enabled driver,
            // and the file no longer exists afterwards.
            File.WriteAllText(Config.GetConfigFileLocation(), "<Config><AppID>");
            Config config = Config.Load();
            Assert.Equal("", config.Token);
            Assert.Equal(Config.DriverStatusType.Enabled, config.DriverStatus);
            Assert.False(File.Exists(Config.GetConfigFileLocation()));
        }

        [Fact]
        public void GetConfigReturnsTheSavedSettings()
        {
            Init();
            ServiceManagerConfig config = ServiceManagerGrpcApi.GetConfig();
            Assert.Equal(Config.Load().AppID, config.AppID);
            Assert.Equal(_server.Url, config.BaseUrl);
            Assert.Equal(ServiceManagerConfig.DriverStatusType.Enabled, config.DriverStatus);
            // No phone is paired after a fresh Init.
            Assert.Null(config.PairedDevice);

            // A caller without the key that the service wrote at its start is refused.
            var stranger = new ServiceManagerGRPC.ServiceManager.ServiceManagerClient(new Channel("127.0.0.1:8338", ChannelCredentials.Insecure));
            // The stranger calls port 8338 directly with insecure credentials and no key, and the
            // call must fail with Unauthenticated.
            Assert.Equal(StatusCode.Unauthenticated, Assert.Throws<RpcException>(() => stranger.GetConfig(new ServiceManagerGRPC.EmptyRequest())).StatusCode);
        }

        [Fact]
        public void DisableAndEnableDriver()
        {
            Init();
            // Each switch is checked both in the saved config and on the live driver.
            ServiceManagerGrpcApi.DisableDriver();
            Assert.Equal(Config.DriverStatusType.Disabled, Config.Load().DriverStatus);
            Assert.False(Engine.Driver.IsEnable());
            ServiceManagerGrpcApi.EnableDriver();
            Assert.Equal(Config.DriverStatusType.Enabled, Config.Load().DriverStatus);
            Assert.True(Engine.Driver.IsEnable());
        }

        [Fact]
        public void UpdateDeviceInfoPairsAndUnpairs()
        {
            Init();
            // PairedAt is sent empty; the name is read back through GetConfig from the saved
            // pairing.
            ServiceManagerGrpcApi.UpdateDeviceInfo(new GrpcDevice { DeviceID = "phone-1", Model = "Model", Name = "Phone", PairedAt = "" });
            Assert.Equal("phone-1", Config.Load().PairedDevice.DeviceID);
            Assert.Equal("Phone", ServiceManagerGrpcApi.GetConfig().PairedDevice.Name);
            // The DeviceID string "null" unpairs, which leaves the saved PairedDevice null.
            ServiceManagerGrpcApi.UpdateDeviceInfo(new GrpcDevice { DeviceID = "null" });
            Assert.Null(Config.Load().PairedDevice);
        }

        [Fact]
        public void EnableAndDisableObr()
        {
            Init();
            // OBR settings are saved with token and user name, and DisableOBR removes them,
            // leaving OBR null.
            ServiceManagerGrpcApi.EnableOBR("obr-token", "alice");
            Assert.Equal("obr-token", Config.Load().OBR.AccessToken);
            Assert.Equal("alice", ServiceManagerGrpcApi.GetConfig().OBR.UserName);
            ServiceManagerGrpcApi.DisableOBR();
            Assert.Null(Config.Load().OBR);
        }

        [Fact]
        public void EnableAndDisableUserInteractionMonitoring()
        {
            Init();
            // The idle time arrives as a string and is saved as the unsigned 12000; "-1" is
            // refused with a plain Exception.
            ServiceManagerGrpcApi.EnableUserInteractionMonitoring("12000");
            Config.UserInteractionMonitoring saved = Config.Load().UserInteractionMonitoringSettings;
            Assert.Equal(Config.UserInteractionMonitoringStastus.Enabled, saved.Status);
            Assert.Equal(12000u, saved.MaxAllowedUserIdleTime);
            ServiceManagerGrpcApi.DisableUserInteractionMonitoring();
            Assert.Equal(Config.UserInteractionMonitoringStastus.Disabled, Config.Load().UserInteractionMonitoringSettings.Status);
            Assert.Throws<Exception>(() => ServiceManagerGrpcApi.EnableUserInteractionMonitoring("-1"));
        }

        [Fact]
        public void ConfigServerRegistersAgainAndRefusesTheSettingsInForce()
        {
            Init();
            string oldToken = Config.Load().Token;
            // Configuring the server registers again, so the token changes; repeating the same URL
            // and type is refused with a message containing "already configured".
            ServiceManagerGrpcApi.ConfigServer(_server.Url, (int)ServerType.Develop);
            Config saved = Config.Load();
            Assert.Equal(ServerType.Develop, saved.ServerType);
            Assert.NotEqual(oldToken, saved.Token);
            Exception refused = Assert.Throws<Exception>(() => ServiceManagerGrpcApi.ConfigServer(_server.Url, (int)ServerType.Develop));
            Assert.Contains("already configured", refused.Message);
        }

        [Fact]
        public void CheckPcName()
        {
            Init();
            // CheckPcName reports success and saves Environment.MachineName as PCName.
            Assert.True(ServiceManagerGrpcApi.CheckPcName().success);
            Assert.Equal(Environment.MachineName, Config.Load().PCName);
        }
    }
}
