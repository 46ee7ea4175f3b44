using GrpcClients;
using Service.Configuration;
using System;
using System.ServiceProcess;

namespace PairingToolGuiClient.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// The name of the Windows service that runs the pairing tool service.
        /// </summary>
        private const string ServiceName = "MainService";

        /// <summary>
        /// Reads the service's config through gRPC into a new Global.Config. Throws when the
        /// service can't be reached.
        /// </summary>
        public static void UpdateGlobalConfigs()
        {
            ServiceManagerConfig serviceConfig = ServiceManagerGrpcApi.GetConfig();

            Config config = new Config
            {
                AppID = serviceConfig.AppID,
                Token = serviceConfig.Token,
                BaseUrlAddress = serviceConfig.BaseUrl,
                IdmpServerAddress = serviceConfig.IdmpServerAddress,
                SkmServerAddress = serviceConfig.SkmServerAddress,
                ServerType = (ServerApi.ServerType)serviceConfig.ServerType,
                DriverStatus = (Config.DriverStatusType)serviceConfig.DriverStatus,
                UserInteractionMonitoringSettings = new Config.UserInteractionMonitoring
                {
                    Status = (Config.UserInteractionMonitoringStastus)serviceConfig.UserInteractionMonitoringSettings.Status,
                    MaxAllowedUserIdleTime = serviceConfig.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime
                }
            };

            // The service leaves the device and the OBR data out when there are none.
            if (serviceConfig.PairedDevice != null)
            {
                config.PairedDevice = new Config.Device
                {
                    DeviceID = serviceConfig.PairedDevice.DeviceID,
                    Model = serviceConfig.PairedDevice.Model,
                    Name = serviceConfig.PairedDevice.Name,
                    PairedAt = ParseDateTime(serviceConfig.PairedDevice.PairedAt)
                };
            }
            if (serviceConfig.OBR != null)
            {
                config.OBR = new Config.OnBehalfeRegisteration
                {
                    AccessToken = serviceConfig.OBR.OBRToken,
                    UserName = serviceConfig.OBR.UserName,
                    ActivatedAt = ParseDateTime(serviceConfig.OBR.ActivatedAt)
                };
            }

            Global.Config = config;
        }

        /// <summary>
        /// Stopping and starting a Windows service needs administrator rights. A failure is only
        /// logged.
        /// </summary>
        public static void RestartService()
        {
            try
            {
                using (ServiceController service = new ServiceController(ServiceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                Logger.Log.Info("Service restarted.");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to restart the service. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The service sends dates in its own DateTime.ToString() form. Text that doesn't parse
        /// gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDateTime(string text)
        {
            DateTime value;
            if (DateTime.TryParse(text, out value))
            {
                return value;
            }
            return DateTime.MinValue;
        }
    }
}
