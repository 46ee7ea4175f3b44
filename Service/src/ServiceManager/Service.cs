/*
 * Runs the service's lifecycle. Init loads or re-requests the configuration, creates the
 * smartphone security key, restores the driver's last state, starts a registry watcher and a gRPC
 * service. Start then blocks in MainLoop until Stop clears _running. Every 250 ms the loop either
 * retries a deferred driver enable or reads one CTAP HID message from the driver and hands it to
 * the security key; replies go back through WriteToDriver. DriverStatus in GlobalConfig is the
 * shared state that the registry watcher, power events and the enable, disable and suspend methods
 * change and persist. Background tasks set _needToEnableTheDriverInsideMainLoop so that the loop
 * performs the enable.
 */
using Fido.CTAP;
using DaldaBexVirtualHidAPI;
using Sentry;
using Service.Configuration;
using Service.SecurityKeys;
using Service.Utilities;
using System;
using System.ServiceProcess;
using System.Management;
using System.Threading;
using ServerApi;
using Service;
using System.Threading.Tasks;

namespace Service.ServiceManager
{
    public static class Service
    {
        /// <summary>
        /// Started at the end of Init and stopped in Stop.
        /// </summary>
        private static GrpcService _rpcService;
        /// <summary>
        /// Shared configuration, read and changed by the main loop, registry watcher tasks and
        /// power event tasks; most changes are followed by Save so the state survives a restart.
        /// </summary>
        public static Config GlobalConfig;

        private static DriverApi _driver;           // handles driver communincations 
        /// <summary>
        /// Gates error handling: while false, read and write failures are swallowed without
        /// reconnecting, and ReadDriver does not read at all. Disable and suspend clear it first,
        /// so failures caused by a disabled driver do not start a reconnect.
        /// </summary>
        private static bool _driverReconnectingAllowed = true;

        /// <summary>
        /// Set by background tasks and by a failed EnableDriver. MainLoop only acts on it while
        /// DriverStatus is Enabled, and clears it once an enable succeeds.
        /// </summary>
        private static bool _needToEnableTheDriverInsideMainLoop = false;
        private static SmartphoneFidoSecurityKey _smartphoneSecurityKey;    // handles CTAP responses 
        private static bool _running = false;    // secures main loop
        /// <summary>
        /// Serializes the registry change handlers, so two reader checks never decide to suspend or
        /// resume at the same time.
        /// </summary>
        private static readonly object _readerStatusCheckingLock = new object();
        private static readonly object _driverEnablingLock = new object();
        private static readonly object _powerEventHandlingLock = new object();
        /// <summary>
        /// Serializes writes and reconnects. ReconnectPipe takes it again while WriteToDriver
        /// already holds it; C# locks are reentrant on the same thread, so this does not deadlock.
        /// </summary>
        private static readonly object _driverIOLock = new object();
        private static ManagementEventWatcher _cardReaderStatusRegistryWatcher;

        private static CancellationTokenSource _userInteractionMonitoringCancellationTokenSource;

        /// <summary>
        /// Updated on every read and write; the registry handler waits until this is at least 3
        /// seconds old before suspending, so an exchange in progress is not cut off.
        /// </summary>
        private static DateTime _lastDriverDataPacketExchange;

        public static DriverApi Driver { get => _driver; }

        /// <summary>
        /// Must run before Start. Failures of the configuration, security key or gRPC steps throw
        /// and abort startup, while a watcher failure is only logged.
        /// </summary>
        public static void Init()
        {
            // Initializing protected members and disbling driver
            // ==============================================================
            _driver = new DriverApi();
            // The driver stays off until the stored status is checked further down.
            _driver.Disable();
            _driverReconnectingAllowed = true;

            // Initializing configuration
            // ==============================================================
            Logger.Log.Info("Loading configs...");
            try
            {
                GlobalConfig = Config.Load();

                //##########################
                //                          Deprecated Settings
                //                        ************************
                if (GlobalConfig != null)
                {
                    if (GlobalConfig.BaseUrlAddress != null)
                    {
                        // A stored address equal to this value is dropped, and the default server
                        // type is used and saved instead.
                        if (GlobalConfig.BaseUrlAddress == "https://default-server.example")
                        {
                            GlobalConfig.BaseUrlAddress = null;
                            GlobalConfig.IdmpServerAddress = null;
                            GlobalConfig.ServerType = ServerType.DefaultDaldaBexServer;
                            GlobalConfig.Save();
                        }
                    }
                }
                //##########################

                if (!Utils.IsConfigValid(GlobalConfig))
                {
                    Logger.Log.Info("Reinitializing the configuration due to empty data...");
                    InitConfig();
                }
                else if(GlobalConfig.AppVersion != null && new Version(GlobalConfig.AppVersion) < new Version("3.1.0.11"))
                {
                    Logger.Log.Info("Reinitializing the configuration due to old configuration in version less than 3.1.0.11");
                    InitConfig();
                }
                else
                {
                    Logger.Log.Info("Configs loaded successfully.");
                }
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to load the configs. Error: {0}", e.Message));
            }

            // Files written without this element load it as null; the defaults are set and saved
            // once.
            if (GlobalConfig.UserInteractionMonitoringSettings == null)
            {
                GlobalConfig.UserInteractionMonitoringSettings = new Config.UserInteractionMonitoring
                {
                    Status = Config.UserInteractionMonitoringStastus.Disabled,
                    MaxAllowedUserIdleTime = 30000
                };
                GlobalConfig.Save();
            }

            // Initializing the smartphone fido security key
            // ==============================================================
            try {
                _smartphoneSecurityKey = new SmartphoneFidoSecurityKey();
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Failed to initialize the security key. Error: {0}", e.Message)); 
            }

            // Enabling the driver if the user had it enabled before closing the service
            // ==============================================================
            if (GlobalConfig.DriverStatus == Config.DriverStatusType.Enabled)
            {
                try
                {
                    // With no working access key the driver is enabled without a GUI restart.
                    // Otherwise the enabled mode is recorded as suspended and the driver stays
                    // off, so the registry watcher can resume it once the key stops working.
                    if (!Utils.IsAccesskeyAvailableAndFunctioning())
                    {
                        EnableDriver(false);
                    }
                    else
                    {
                        if (GlobalConfig.DriverStatus == Config.DriverStatusType.Disabled)
                        {
                            GlobalConfig.DriverStatus = Config.DriverStatusType.SuspendedInDisableMode;
                        }
                        else if (GlobalConfig.DriverStatus == Config.DriverStatusType.Enabled)
                        {
                            GlobalConfig.DriverStatus = Config.DriverStatusType.SuspendedInEnableMode;
                        }
                        GlobalConfig.Save();
                    }
                }
                catch (Exception e)
                {
                    Logger.Log.Warn(String.Format("Failed to check the Accesskey functionality. Error: {0}", e.Message));
                    // If this enable also fails, its exception leaves Init, because it is raised
                    // inside the catch block; EnableDriver has already set the main loop flag by
                    // then.
                    EnableDriver(false);
                }
            }

            // Initialize card reader status registry watcher
            // ==============================================================
            try {
                // Watches every change under HKLM\Software, so the handler may run often. Each
                // event re-checks the reader and may suspend or resume the device. The registry
                // event classes live in the root\default namespace.
                _cardReaderStatusRegistryWatcher = new ManagementEventWatcher("root\\default", "SELECT * FROM RegistryTreeChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND RootPath='Software'");
                _cardReaderStatusRegistryWatcher.EventArrived += OnCardReaderStatusRegistryChangeEvent;
                _cardReaderStatusRegistryWatcher.Start();
            }
            catch(Exception e)
            {
                Logger.Log.Error(String.Format("Failed to initialize the card reader status registry watcher. Error: {0}", e.Message));
            }

            // Initialize Fido rpc service
            // ==============================================================
            try
            {
                // The service listens on the fixed Constants.GrpcPort; a failure to bind or start
                // is fatal to Init.
                _rpcService = new GrpcService(Constants.GrpcPort);
                _rpcService.Start();
            }catch(Exception e)
            {
                throw new Exception(String.Format("Failed to initialize the gRPC service. Error: {0}", e.Message));
            }
        }

        /// <summary>
        /// Blocks the calling thread in MainLoop until Stop clears _running, or until MainLoop
        /// throws after repeated enable failures.
        /// </summary>
        public static void Start()
        {
            _running = true;
            Logger.Log.Info("Service started.");

            try
            {
                // Failure is logged only and does not stop the service.
                Utils.CreateServiceRunningEvidenceFile();
            }
            catch (Exception e)
            {
                Logger.Log.Error(String.Format("Failed to create service running evidence file. Error: {0}", e.Message));
            }

            MainLoop();
        }

        /// <summary>
        /// Each step swallows its own exceptions, so one failure does not skip the later steps.
        /// MainLoop ends the next time it checks _running.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            _userInteractionMonitoringCancellationTokenSource?.Cancel();
            try
            {
                UserInteractionMonitoring.StopAllUserIneractionMonitoringProcesses();
            }catch(Exception)
            {
            }

            try
            {
                Utils.CloseAllGuiInstances();
            }
            catch(Exception)
            {
            }


            try
            {
                _cardReaderStatusRegistryWatcher?.Dispose();
            }
            catch(Exception)
            {
            }

            try
            {
                // Reconnecting is turned off before Disable, so read or write errors caused by the
                // disable are not answered with ReconnectPipe.
                _driverReconnectingAllowed = false;
                _driver?.Disable();
            }
            catch(Exception)
            {
            }

            try
            {
                _rpcService?.Stop();
            }
            catch(Exception)
            {
            }
        }

        public static void OnSystemLock()
        {

        }

        /// <summary>
        /// Cancels a wait for user interaction started on resume. Whether that wait then returns or
        /// throws, the resume task sets the enable flag, so unlocking lets the driver be enabled.
        /// </summary>
        public static void OnSystemUnLock()
        {
            Task.Run(() =>
            {
                try
                {
                    _userInteractionMonitoringCancellationTokenSource?.Cancel();
                }
                catch(Exception)
                {
                }
                try
                {
                    UserInteractionMonitoring.StopAllUserIneractionMonitoringProcesses();
                }catch(Exception)
                {
                }
            });
        }

        /// <summary>
        /// The work runs on a task so the WMI event thread returns at once; the lock makes
        /// overlapping events run one after another.
        /// </summary>
        static void OnCardReaderStatusRegistryChangeEvent(object sender, EventArrivedEventArgs e)
        {
            Task.Run(() =>
            {
                lock (_readerStatusCheckingLock)
                {
                    // With no working access key, a suspended driver is put back into its earlier
                    // mode: SuspendedInDisableMode becomes Disabled and the driver stays off,
                    // while SuspendedInEnableMode enables the driver again.
                    if (!Utils.IsAccesskeyAvailableAndFunctioning())
                    {
                        if (GlobalConfig.DriverStatus == Config.DriverStatusType.SuspendedInDisableMode)
                        {
                            Logger.Log.Info("Changing the status from suspend to disable...");
                            GlobalConfig.DriverStatus = Config.DriverStatusType.Disabled;
                            GlobalConfig.Save();
                            try
                            {
                                if (Utils.IsPairingToolGuiOpen())
                                {
                                    Utils.RestartPairingToolGui();
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Error(string.Format("Failed to restart the GUI. Error: {0}", ex.Message));
                            }
                        }
                        else if (GlobalConfig.DriverStatus == Config.DriverStatusType.SuspendedInEnableMode)
                        {
                            Logger.Log.Info("Resuming from suspend on card reader status change...");

                            try
                            {
                                Service.EnableDriver(needToRestartGui: true);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Error(String.Format("Failed to enable the driver. Error: {0}", ex.Message));
                                // The failed resume is recorded as Disabled, so a restart does not
                                // try to enable the driver.
                                GlobalConfig.DriverStatus = Config.DriverStatusType.Disabled;
                                GlobalConfig.Save();
                                _needToEnableTheDriverInsideMainLoop = true;
                            }
                        }
                    }
                    else
                    {
                        // if the driver is not suspended we have to either suspend it or do nothing.
                        if (GlobalConfig.DriverStatus != Config.DriverStatusType.SuspendedInEnableMode)
                        {
                            if(GlobalConfig.DriverStatus != Config.DriverStatusType.SuspendedInDisableMode)
                            {
                                // Polls in 250 ms steps until 3 seconds have passed since the last
                                // packet; e.g. with the last exchange 1.2 s ago, it sleeps about 8
                                // times before suspending.
                                while ((DateTime.Now - _lastDriverDataPacketExchange).TotalSeconds < 3)
                                {
                                    Thread.Sleep(250);
                                }
                                Logger.Log.Info("Suspending the driver on card reader status change...");
                                Service.SuspendDriver();
                                Logger.Log.Info("Driver suspended.");
                                try
                                {
                                    if (Utils.IsPairingToolGuiOpen())
                                    {
                                        Utils.RestartPairingToolGui();
                                    }
                                 }catch(Exception ex)
                                 {
                                    Logger.Log.Error(string.Format("Failed to restart the GUI. Error: {0}", ex.Message));
                                 }

                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Builds the API client from a stored custom base address, or resets the address fields to
        /// the default server. It then asks the server for a new identity and saves it with the
        /// machine name and the application version. Exceptions from the request propagate to the
        /// caller.
        /// </summary>
        private static void InitConfig()
        {
            Logger.Log.Info("Requesting new Token and AppID");

            if(GlobalConfig == null)
            {
                GlobalConfig = new Config();
            }

            ServerApi.Api api;
            if(!String.IsNullOrEmpty(GlobalConfig.BaseUrlAddress))
            {
                api = new ServerApi.Api(GlobalConfig.IdmpServerAddress, GlobalConfig.BaseUrlAddress, GlobalConfig.ServerType, null, Utils.GetProxy(), false, null, false);
            }
            else
            {
                GlobalConfig.BaseUrlAddress = null;
                GlobalConfig.IdmpServerAddress = null;
                GlobalConfig.ServerType = ServerType.DefaultDaldaBexServer;
                api = new ServerApi.Api(null, null, ServerType.DefaultDaldaBexServer, null, Utils.GetProxy(), false, null, false);
            }

            ServerApi.InitResponse newConfig = api.InitRequest(Utils.GetApplicationVersion());
            Logger.Log.Debug("Received new token.");

            GlobalConfig.AppID = newConfig.AppID;
            GlobalConfig.Token = newConfig.Token;
            GlobalConfig.IdmpServerAddress = newConfig.IdmpServerAddress;
            GlobalConfig.SkmServerAddress = newConfig.SkmServerAddress;
            GlobalConfig.PCName = Environment.MachineName;
            GlobalConfig.AppVersion = Utils.GetApplicationVersion();
            GlobalConfig.Save();
            Logger.Log.Info("New configs saved.");
        }

        public static void ReinitializeSecuritykeyApi()
        {
            // Uses the key created in Init, so it needs Init to have run first.
            _smartphoneSecurityKey.ReinitializeApi();
        }

        /// <summary>
        /// Both branches clear reconnecting and persist Disabled; Disable is only called when the
        /// driver reports itself enabled.
        /// </summary>
        public static void DisableDriver()
        {
            // Shares the enabling lock, so an enable and a disable or suspend never interleave.
            lock (_driverEnablingLock)
            {
                if (!_driver.IsEnable())
                {
                    _driverReconnectingAllowed = false;
                    GlobalConfig.DriverStatus = Config.DriverStatusType.Disabled;
                    GlobalConfig.Save();
                }
                else
                {
                    _driverReconnectingAllowed = false;
                    _driver.Disable();
                    GlobalConfig.DriverStatus = Config.DriverStatusType.Disabled;
                    GlobalConfig.Save();
                }
           }
        }

        /// <summary>
        /// Remembers the earlier mode as a suspended status, so the reader watcher can restore it.
        /// This method takes the enabling lock. On failure the in-memory status and the reconnect
        /// flag are rolled back.
        /// </summary>
        public static void SuspendDriver()
        {
            lock (_driverEnablingLock)
            {
                // Old values are kept so the catch below can restore them.
                bool oldReconnectingAllowed = _driverReconnectingAllowed;
                _driverReconnectingAllowed = false;
                Config.DriverStatusType? oldStatus = GlobalConfig.DriverStatus;
                try
                {
                    // Any status other than Enabled, including an already suspended one, becomes
                    // SuspendedInDisableMode; the registry handler only calls this when the status
                    // is neither suspended value.
                    if (GlobalConfig.DriverStatus == Config.DriverStatusType.Enabled)
                    {
                        GlobalConfig.DriverStatus = Config.DriverStatusType.SuspendedInEnableMode;
                    }
                    else
                    {
                        GlobalConfig.DriverStatus = Config.DriverStatusType.SuspendedInDisableMode;
                    }
                    // The driver is disabled before the status is saved, so a failed Disable
                    // leaves the file unchanged and the in-memory values are rolled back.
                    _driver.Disable();
                    GlobalConfig.Save();
                }
                catch(Exception e)
                {
                    Logger.Log.Error(String.Format("Failed to suspend the driver. Error: {0}", e.Message));
                    GlobalConfig.DriverStatus= oldStatus;
                    _driverReconnectingAllowed = oldReconnectingAllowed;
                }
            }
        }

        /// <summary>
        /// Takes the same lock as disable and suspend. The socket check runs first and its failure
        /// is only logged.
        /// </summary>
        public static void EnableDriver(bool needToRestartGui = true)
        {
            lock (_driverEnablingLock)
            {
                try
                {
                    _smartphoneSecurityKey?.CheckSocket();
                }
                catch(Exception e)
                {
                    Logger.Log.Warn(String.Format("Failed to check the socket on driver enabling. Error: {0}", e.Message));
                }

                // An already enabled driver only gets its flag and stored status restored, with no
                // reconnect and no GUI restart.
                if (_driver.IsEnable())
                {
                    _driverReconnectingAllowed = true;
                    GlobalConfig.DriverStatus = Config.DriverStatusType.Enabled;
                    GlobalConfig.Save();
                }
                else
                {
                    try
                    {
                        _driver.Enable();
                        _driver.Connect();
                        _driverReconnectingAllowed = true;
                        GlobalConfig.DriverStatus = Config.DriverStatusType.Enabled;
                        GlobalConfig.Save();

                        if (needToRestartGui)
                        {
                            try
                            {
                                if (Utils.IsPairingToolGuiOpen())
                                {
                                    Utils.RestartPairingToolGui();
                                }
                            }
                            catch(Exception ex)
                            {
                                Logger.Log.Error(String.Format("Failed to restart the GUI. Error: {0}", ex.Message));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The flag lets MainLoop retry while the status is Enabled; the exception
                        // still reaches the caller.
                        _needToEnableTheDriverInsideMainLoop = true;
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// The lock keeps the HID packets of one message together, so two replies are never
        /// interleaved on the driver.
        /// </summary>
        public static void WriteToDriver(CtapHid response)
        {
            lock (_driverIOLock)
            {
                try
                {
                    // Keep-alive packets are not logged, to keep the log readable during long
                    // operations.
                    if (!CtapHidUtils.IsKeepAlivePacket(response))
                    {
                        Logger.Log.Info(String.Format("Packet to driver: {0}", response));
                    }
                    try
                    {
                        // Set before writing, so the registry handler's 3 second wait also covers
                        // this transfer.
                        _lastDriverDataPacketExchange = DateTime.Now;
                    }
                    catch(Exception e)
                    {
                        Logger.Log.Error(string.Format("Failed to update last driver data packet exchange time. Error: {0}", e.Message));
                    }
                    foreach (var packet in response.ToPackets())
                    {
                        _driver.WriteBytes(packet);
                    }
                }
                catch (Exception e)
                {
                    // The message is dropped, not retried; only the pipe is reconnected, and only
                    // while reconnecting is allowed.
                    if (_driverReconnectingAllowed)
                    {
                        Logger.Log.Error(String.Format("Failed to write to the driver. Error: {0}", e.ToString()));
                        ReconnectPipe();
                    }
                }
            }
        }

        private static void ReadDriver()
        {
            // When the driver is not meant to be active, this 500 ms sleep plus MainLoop's 250 ms
            // makes the loop idle about every 750 ms.
            if (!_driverReconnectingAllowed || GlobalConfig.DriverStatus != Config.DriverStatusType.Enabled)
            {
                Thread.Sleep(500);
                return;
            }

            try
            {

                // Reads one 64-byte HID report, then keeps appending further reports until
                // CtapHidUtils reports the message complete.
                byte[] packet = _driver.ReadBytes(64);

                CtapHid driverResponse = new CtapHid(packet);

                while (!CtapHidUtils.IsPacketReceivedCompletely(driverResponse))
                {
                    packet = _driver.ReadBytes(64);
                    driverResponse.Append(packet);
                }

                Logger.Log.Info(String.Format("Packet from driver: {0}", driverResponse));

                // The timestamp is updated on a separate task, so the request is handed on without
                // waiting for it.
                Task.Run(() => {
                    try
                    {
                        _lastDriverDataPacketExchange = DateTime.Now;
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error(string.Format("Failed to update last driver data packet exchange time. Error: {0}", e.Message));
                    }
                });

                // The assembled request goes to the smartphone security key on the main loop
                // thread.
                _smartphoneSecurityKey.OnFidoRequestReceived(driverResponse);
            }
            catch(ThreadAbortException  ex)
            {
                // A thread abort is rethrown so it is not handled as an ordinary read error and
                // answered with a reconnect.
                throw ex;
            }
            catch (Exception e)
            {
                if (_driverReconnectingAllowed)
                {
                    Logger.Log.Error(String.Format("Failed to read the driver. Error: {0}", e.Message));
                    ReconnectPipe();
                }
            }
        }

        /// <summary>
        /// Runs under the IO lock so no write is in progress during the reconnect. A failure is
        /// logged and sent to Sentry but not retried here; the next read or write failure tries
        /// again.
        /// </summary>
        private static void ReconnectPipe()
        {
            lock (_driverIOLock)
            {
                try
                {
                    Logger.Log.Info("Reconnecting to the driver...");
                    _driver.Reconnect();
                }
                catch (Exception e)
                {
                    Logger.Log.Error(String.Format("Failed reconnect to the driver. Error {0}", e.Message));
                    SentrySdk.CaptureException(new Exception(String.Format("Failed reconnect to the driver. Error {0}", e.Message)));
                }
            }
        }

        /// <summary>
        /// Ignored unless the stored status is Enabled. Suspend is handled as sleep and
        /// ResumeSuspend as resume. Both run in the background, so the power callback returns at
        /// once.
        /// </summary>
        public static void OnPowerEvent(int eventType)
        {
            // DriverStatus stays Enabled through the sleep, which is what lets the resume path
            // enable the driver again.
            if(GlobalConfig.DriverStatus != Config.DriverStatusType.Enabled)
            {
                return;
            }

            if (eventType == (int)PowerBroadcastStatus.Suspend)
            {
                Task.Run(() =>
                    {
                        try
                        {
                            try
                            {
                                _smartphoneSecurityKey.DisconnectSocket();

                            }catch(Exception e)
                            {
                                Logger.Log.Error(String.Format("Failed to disconnect the socket on sleep power event. Error: {0}", e.Message));
                            }

                            // Any pending enable is cleared so MainLoop does not turn the driver
                            // back on while the system goes to sleep.
                            _needToEnableTheDriverInsideMainLoop = false;
                            Logger.Log.Info("Disabling the driver on power event...");
                            _driverReconnectingAllowed = false;
                            _driver.Disable();
                            Logger.Log.Info("Driver disabled.");
                        }
                        catch (Exception e)
                        {
                            Logger.Log.Error(String.Format("Failure in driver disabling task on power event. Error: {0}", e.Message));
                            // On failure both flags are restored, so MainLoop retries the enable.
                            _driverReconnectingAllowed = true;
                            _needToEnableTheDriverInsideMainLoop = true;
                        }
                    }
                );
            }
            else if (eventType == (int)PowerBroadcastStatus.ResumeSuspend)
            {
                Task.Run(() =>
                {
                    // With monitoring enabled, the driver is only re-enabled after the wait ends;
                    // the flag is set on both the success and the failure path.
                    if (GlobalConfig.UserInteractionMonitoringSettings.Status == Config.UserInteractionMonitoringStastus.Enabled)
                    {
                        try
                        {
                            // The token source is created before the monitor starts, so a Stop or
                            // unlock from here on cancels the wait.
                            _userInteractionMonitoringCancellationTokenSource = new CancellationTokenSource();
                            Logger.Log.Info("Starting the user interaction monitoring process...");
                            UserInteractionMonitoring.StartUserIneractionMonitoringProcess();
                            Logger.Log.Info("Waiting for user interaction...");
                            UserInteractionMonitoring.WaitForUserInteraction(1000, _userInteractionMonitoringCancellationTokenSource);
                            Logger.Log.Info("Setting driver enable flag...");
                            _needToEnableTheDriverInsideMainLoop = true;
                        }
                        catch (Exception e)
                        {
                            Logger.Log.Error(String.Format("Failure in user interaction monitoring task. Driver will be enabled. Error: {0}", e.Message));
                            Logger.Log.Info("Setting driver enable flag...");
                            _needToEnableTheDriverInsideMainLoop = true;
                        }
                    }
                    else
                    {
                        Logger.Log.Info("Setting driver enable flag on power event...");
                        // MainLoop performs the actual enable on its next pass, because the status
                        // is still Enabled.
                        _needToEnableTheDriverInsideMainLoop = true;
                    }
                }
                );
            }
        }

        private static void MainLoop()
        {
            // Counts consecutive failed enables and is reset on success.
            int driverEnablingTrialCounter = 0;
            while (_running)
            {
                Thread.Sleep(250);

                if (_needToEnableTheDriverInsideMainLoop)
                {
                    if (GlobalConfig.DriverStatus == Config.DriverStatusType.Enabled)
                    {
                        try
                        {
                            Service.EnableDriver();
                            _needToEnableTheDriverInsideMainLoop = false;
                            driverEnablingTrialCounter = 0;
                        }
                        catch (Exception e)
                        {
                            // The check runs before the increment, so failures 1 to 11 raise the
                            // counter to 11 and the 12th in a row throws, about 3 seconds of 250
                            // ms ticks; the exception leaves MainLoop and Start.
                            if(driverEnablingTrialCounter > 10)
                            {
                                throw new Exception(string.Format("Failed to enable the driver inside the main loop. The service will be stopped. Error: {0}", e.Message));
                            }
                            driverEnablingTrialCounter += 1;
                        }
                        // Reading is skipped while an enable is pending. If the status is not
                        // Enabled, the flag stays set and ReadDriver only sleeps.
                        continue;
                    }
                }

                ReadDriver();
            }
        }
    }
}
