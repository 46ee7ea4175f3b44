/*
 * Exercises the ServiceManagerGrpcApi client from the command line against a running service. With
 * exactly one argument it only registers that id as a newly paired device and exits. Otherwise it
 * prints the config, then runs each call through Call, which prints the reply or the exception
 * text and then the config again. Each change is followed by its reverse: disable then enable,
 * pair then unpair, enable then disable.
 */
using System;
using GrpcClients;
using ServiceManagerGRPC;

namespace Example
{
    /// <summary>
    /// Calls each ServiceManagerGrpcApi method against the running service and prints what comes
    /// back, with the config read back after each change.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Init runs before any other API call, on both paths.
            ServiceManagerGrpcApi.Init();
            if (args.Length == 1)
            {
                // Hands a phone paired through the server to the service, as the GUI's pairing page does.
                Call("UpdateDeviceInfo", () => ServiceManagerGrpcApi.UpdateDeviceInfo(new Device { DeviceID = args[0], Model = "", Name = "", PairedAt = DateTime.Now.ToString() }));
                // The one-argument path stops here without printing any config.
                return;
            }
            PrintConfig();
            Call("DisableDriver", () => ServiceManagerGrpcApi.DisableDriver());
            Call("EnableDriver", () => ServiceManagerGrpcApi.EnableDriver());
            Call("UpdateDeviceInfo (pair)", () => ServiceManagerGrpcApi.UpdateDeviceInfo(new Device { DeviceID = "example-phone", Model = "Example model", Name = "Example phone", PairedAt = DateTime.Now.ToString() }));
            // Only the device id is sent, as the literal text "null", under the unpair label;
            // Model, Name and PairedAt stay unset.
            Call("UpdateDeviceInfo (unpair)", () => ServiceManagerGrpcApi.UpdateDeviceInfo(new Device { DeviceID = "null" }));
            Call("EnableOBR", () => ServiceManagerGrpcApi.EnableOBR("example-obr-token", "alice"));
            Call("DisableOBR", () => ServiceManagerGrpcApi.DisableOBR());
            // The idle time is passed as text, 30000 here.
            Call("EnableUserInteractionMonitoring", () => ServiceManagerGrpcApi.EnableUserInteractionMonitoring("30000"));
            Call("DisableUserInteractionMonitoring", () => ServiceManagerGrpcApi.DisableUserInteractionMonitoring());
            Call("CheckPcName", () => ServiceManagerGrpcApi.CheckPcName());
            // The service refuses a server configuration that is already in force.
            ServiceManagerConfig config = ServiceManagerGrpcApi.GetConfig();
            // An absent BaseUrl is sent as the text "null", so the call still goes out with the
            // current server type.
            Call("ConfigServer (the settings already in force)", () => ServiceManagerGrpcApi.ConfigServer(config.BaseUrl ?? "null", config.ServerType));
        }

        /// <summary>
        /// Any exception from the call is caught and its message printed, so one failing call
        /// doesn't stop the ones after it. The config is printed after either outcome.
        /// </summary>
        private static void Call(string name, Func<GRPCResponse> call)
        {
            try
            {
                GRPCResponse response = call();
                Console.WriteLine($"{name}: success={response.success} message={response.message}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{name}: failed: {e.Message}");
            }
            PrintConfig();
        }

        private static void PrintConfig()
        {
            ServiceManagerConfig config = ServiceManagerGrpcApi.GetConfig();
            // PairedDevice and OBR may be absent and print as none, while
            // UserInteractionMonitoringSettings is read without a null check.
            Console.WriteLine($"  config: AppID={config.AppID} Driver={config.DriverStatus} BaseUrl={config.BaseUrl} ServerType={config.ServerType}"
                + $" Paired={config.PairedDevice?.Name ?? "none"} OBR={config.OBR?.UserName ?? "none"}"
                + $" Monitoring={config.UserInteractionMonitoringSettings.Status}/{config.UserInteractionMonitoringSettings.MaxAllowedUserIdleTime}");
        }
    }
}
