using GrpcClients;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace PairingToolGuiClient
{
    /// <summary>
    /// State shared by all pages. The status and update events may be raised on worker threads,
    /// so listeners go through their Dispatcher.
    /// </summary>
    public static class Global
    {
        public static event EventHandler ApplicationStatusChangedEventHandler;
        public static event EventHandler UpdateCheckingStatusEventHandler;
        public static event EventHandler PairedDeviceChangedEventHandler;

        /// <summary>
        /// The service's config as last read through gRPC. Null until Init first succeeds.
        /// </summary>
        public static Service.Configuration.Config Config { get; set; }

        public static bool Downloading { get; set; }

        /// <summary>
        /// Loading until Init has read the config, since the other statuses need it.
        /// </summary>
        private static ApplicationStatus _status = ApplicationStatus.Loading;
        public static ApplicationStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                ApplicationStatusChangedEventHandler?.Invoke(null, EventArgs.Empty);
            }
        }

        private static bool _checkingForUpdate;
        public static bool CheckingForUpdate
        {
            get { return _checkingForUpdate; }
            set
            {
                _checkingForUpdate = value;
                UpdateCheckingStatusEventHandler?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads the config from the service and sets the status from it. This blocks, so callers
        /// run it off the UI thread.
        /// </summary>
        public static void Init(bool checkForUpdates)
        {
            try
            {
                Service.Configuration.Config.Device previousDevice = Config?.PairedDevice;
                Utilities.Utils.UpdateGlobalConfigs();

                if (Config.DriverStatus != Service.Configuration.Config.DriverStatusType.Enabled)
                {
                    Status = ApplicationStatus.Deactive;
                }
                else if (Config.OBR != null)
                {
                    Status = ApplicationStatus.ObrReady;
                }
                else
                {
                    Status = ApplicationStatus.CheckingThePairedDevice;
                    if (IsPairedDeviceChanged(previousDevice, Config.PairedDevice))
                    {
                        Logger.Log.Info("The paired device has changed.");
                        PairedDeviceChangedEventHandler?.Invoke(null, EventArgs.Empty);
                    }
                    Status = ApplicationStatus.Active;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to load the configs from the service. Error: " + ex.Message);
                // The pages read Config for every status but Loading, so without a config the
                // status stays Loading.
                Status = Config != null ? ApplicationStatus.Deactive : ApplicationStatus.Loading;
            }

            if (checkForUpdates)
            {
                CheckForUpdates(true);
            }
        }

        /// <summary>
        /// Throws when the service refuses, so callers can tell the user.
        /// </summary>
        public static void EnableDriver()
        {
            ServiceManagerGrpcApi.EnableDriver();
            Logger.Log.Info("Driver enabled.");
        }

        public static void DisableDriver()
        {
            ServiceManagerGrpcApi.DisableDriver();
            Logger.Log.Info("Driver disabled.");
        }

        /// <summary>
        /// A newer version is downloaded to the temp folder and its installer started. Silent
        /// checks tell the user nothing; the others report the result in a message box.
        /// </summary>
        public static void CheckForUpdates(bool silent)
        {
            if (Config == null)
            {
                Logger.Log.Error("Can't check for updates before the configs are loaded.");
                if (!silent)
                {
                    MessageBox.Show("Configs are not loaded yet. Please make sure Pairing Tool service is running and try again.", "Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return;
            }

            ServerApi.Api api;
            ServerApi.NewestVersion newestVersion;
            bool isNewer;
            CheckingForUpdate = true;
            try
            {
                api = new ServerApi.Api(Config.IdmpServerAddress, Config.BaseUrlAddress, Config.ServerType, Config.Token, Service.Utilities.Utils.GetProxy(), false);
                newestVersion = api.GetNewestVersion();
                isNewer = Version.Parse(newestVersion.Version) > Assembly.GetExecutingAssembly().GetName().Version;
            }
            catch (Exception ex)
            {
                CheckingForUpdate = false;
                Logger.Log.Error("Failed to check for updates. Error: " + ex.Message);
                if (!silent)
                {
                    MessageBox.Show("Failed to check for updates. Please check your internet connection and try again.", "Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return;
            }
            CheckingForUpdate = false;

            if (!isNewer)
            {
                Logger.Log.Info("Pairing Tool is up to date.");
                if (!silent)
                {
                    MessageBox.Show("Pairing Tool is up to date.", "Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                return;
            }

            // The status is put back once the installer has started or the download has failed.
            ApplicationStatus previousStatus = Status;
            bool started = false;
            Downloading = true;
            Status = ApplicationStatus.Downloading;
            try
            {
                string fileName = Path.GetFileName(new Uri(newestVersion.DownloadUrl).LocalPath);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "PairingToolSetup.exe";
                }
                string installerPath = Path.Combine(Path.GetTempPath(), fileName);

                api.DownloadFile(newestVersion.DownloadUrl, installerPath);
                Process.Start(installerPath);
                started = true;
                Logger.Log.Info("Started the installer of version " + newestVersion.Version + ".");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to download the new version. Error: " + ex.Message);
            }
            Downloading = false;
            Status = previousStatus;

            if (!started && !silent)
            {
                MessageBox.Show("Failed to download the new version. Please check your internet connection and try again.", "Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private static bool IsPairedDeviceChanged(Service.Configuration.Config.Device previousDevice, Service.Configuration.Config.Device device)
        {
            if (previousDevice == null || device == null)
            {
                return previousDevice != device;
            }
            return previousDevice.DeviceID != device.DeviceID || previousDevice.PairedAt != device.PairedAt;
        }
    }
}
