/*
 * Sends requests to a service on the local machine over one shared gRPC channel and turns its
 * replies into plain results. A static instance, channel and client are built when the type loads;
 * Init swaps in a new set and closes the old channel. Every call passes through an interceptor
 * that attaches the caller key as read from disk at that moment. Each action method makes one
 * blocking call and throws when the reply's Success is false, while GetConfig converts the reply's
 * string fields into a ServiceManagerConfig.
 */
using ServiceManagerGRPC;
using System;
using System.Configuration;
using System.IO;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace GrpcClients
{
    /// <summary>
    /// GRPC API class for request to local Service Manager on Windows
    /// Supporting separate actions: Init, GetConfig, EnableDriver, DisableDriver,  ...
    /// </summary>
    public class GRPCResponse
	{
        /// <summary>
        /// The methods below throw when Success is false, so every GRPCResponse they return carries
        /// true here, with message holding the service's text.
        /// </summary>
        public bool success;
        public string message;

        public GRPCResponse(bool success, string message) {
            this.success = success;
            this.message = message;
        }
	}

    public class ServiceManagerGrpcApi
    {
        // GRPC parameters
        private const string GRPC_SERVER_ADDRESS = "127.0.0.1";
        /// <summary>
        /// The service takes a call only with the key that it writes to this file in its folder at
        /// each start. The library reads it from its own folder, or from the folder that the
        /// appSetting ServiceFolder names (relative to its own).
        /// </summary>
        public const string CALLER_KEY_FILE = "ServiceManager.key";
        public const string CALLER_KEY_HEADER = "caller-key";
        /// <summary>
        /// Created by the static initializer, so the first channel and client exist before any
        /// static method runs; the constructor overwrites those statics as well.
        /// </summary>
        private static ServiceManagerGrpcApi s_instance = new ServiceManagerGrpcApi();
        private static ServiceManager.ServiceManagerClient _rpcClient;
        private static Channel _channel;

        //singleton
        private ServiceManagerGrpcApi()
        {
            // Fixed to port 8338 on the loopback address with insecure credentials. The key is read
            // at each call, so calls go on working after the service restarts.
            _channel = new Channel(GRPC_SERVER_ADDRESS + ":8338", ChannelCredentials.Insecure);
            _rpcClient = new ServiceManager.ServiceManagerClient(_channel.Intercept(metadata =>
            {
                // Runs on each call. With BaseDirectory C:\App\ and ServiceFolder ..\Svc the key
                // path is C:\App\..\Svc\ServiceManager.key; with no setting the empty part drops
                // out and the file is read from C:\App\. A missing file makes File.ReadAllText
                // throw, so the call fails before reaching the service.
                metadata.Add(CALLER_KEY_HEADER, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ServiceFolder"] ?? "", CALLER_KEY_FILE)));
                return metadata;
            }));
        }

        // Config all ServiceManagerConfig.Config member variables
        private ServiceManagerConfig _GetConfig()
        {
            // Blocking unary call; transport failures surface as RpcException from Grpc.Core.
            ConfigResponse res = _rpcClient.GetConfig(new EmptyRequest());

            ServiceManagerConfig config = new ServiceManagerConfig()
            {
                // Logged in user
                AppID = res.AppID,
                Token = res.Token,
                PairedDevice = res.PairedDevice,
                OBR = res.OBR,
                ServerType = Int32.Parse(res.ServerType),
                DriverStatus = (ServiceManagerConfig.DriverStatusType)(Int32.Parse(res.DriverStatus)),
                // User Interaction Monitoring
                UserInteractionMonitoringSettings = new ServiceManagerConfig.UserInteractionMonitoring()
                {
                    Status = (ServiceManagerConfig.UserInteractionMonitoringStastus)Int32.Parse(res.UserInteractionmonitoringSettings.Status),
                    MaxAllowedUserIdleTime = UInt32.Parse(res.UserInteractionmonitoringSettings.MaxAllowedUserIdleTime)
                }
            };

            // The service marks an unset address with the literal text "null", which leaves the
            // property null here; any other text is copied as is.
            if(res.BaseUrl != "null") { config.BaseUrl = res.BaseUrl; }
            if(res.IdmpServerAddress != "null") { config.IdmpServerAddress = res.IdmpServerAddress; }
            if(res.SkmServerAddress != "null") { config.SkmServerAddress = res.SkmServerAddress; }
           
            return config;
        }

        public static void Init()
        {
            // Builds a new channel and client, and shuts the previous channel down.
            Channel previousChannel = _channel;
            // The old channel must be captured first because the constructor overwrites _channel
            // and _rpcClient; calls made after this line use the new client.
            s_instance = new ServiceManagerGrpcApi();
            // The shutdown task is not awaited, so Init returns while the old channel may still be
            // closing.
            previousChannel.ShutdownAsync();
        }

        public static ServiceManagerConfig GetConfig()
        {
            // The only method that goes through s_instance; the others use the static client
            // directly.
            return s_instance._GetConfig();
        }       

        public static GRPCResponse EnableDriver()
        {
            DriverStatusResponse res = _rpcClient.EnableDriver(new EmptyRequest());
            if (!res.Success)
            {
                // Each failing action throws a plain Exception tagged with the method name and the
                // service's message.
                throw new Exception("[ServiceManagerGrpcApi.EnableDriver] " + res.Message);
            }
            return new GRPCResponse(res.Success, res.Message);
        }

        public static GRPCResponse DisableDriver()
        {
            DriverStatusResponse res = _rpcClient.DisableDriver(new EmptyRequest());
            if (!res.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.DisableDriver] " + res.Message);
            }
            return new GRPCResponse(res.Success, res.Message);
        }


        public static GRPCResponse UpdateDeviceInfo(Device device)
        {
            UpdateDeviceInfoResponse res = _rpcClient.UpdateDeviceInfo(device);
            if (!res.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.UpdateDeviceInfo] " + res.Message);
            }
            return new GRPCResponse(res.Success, res.Message);
        }

        public static GRPCResponse EnableOBR(string accessToken, string username)
        {
            // Don't allow nullptr argument
            if (accessToken == null) { accessToken = ""; }
            if (username == null) { username = ""; }

            // Generated protobuf setters throw on null, which is why both arguments are replaced
            // above before this request is built.
            EnableOBRResponse res = _rpcClient.EnableOBR(new EnableOBRRequest
            {
                AccessToken = accessToken,
                Username = username
            });
            if (!res.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.EnableOBR] " + res.Message);
            }
            return new GRPCResponse(res.Success, res.Message);
        }

        public static GRPCResponse DisableOBR()
        {
            DisableOBRResponse res = _rpcClient.DisableOBR(new EmptyRequest());
            if (!res.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.DisableOBR] " + res.Message);
            }
            return new GRPCResponse(res.Success, res.Message);
        }

        public static GRPCResponse ConfigServer(string baseUrl, int serverType)
        {
            ServerConfigResponse res = _rpcClient.ConfigServer(new ServerConfigRequest
            {
                BaseUrl = baseUrl,
                ServerType = serverType.ToString()
            });
            if (!res.Success)
            {
                // Unlike the other actions, the message carries no method tag, and a null message
                // gives an empty one.
                throw new Exception(res.Message ?? "");
            }
            return new GRPCResponse(res.Success, res.Message);
        }

        public static GRPCResponse EnableUserInteractionMonitoring(string maxAllowedUserIdleTime)
        {
            // The idle time goes over as the caller's string without parsing; _GetConfig reads
            // this setting back with UInt32.Parse.
            EnableUserInteractionMonitoringResponse res = _rpcClient.EnableUserInteractionMonitoring(new EnableUserInteractionMonitoringRequest()
            {
                MaxAllowedUserIdleTime = maxAllowedUserIdleTime
            }
            );
            if (!res.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.EnableUserInteractionMonitoring] " + res.Message);
            }

            return new GRPCResponse(res.Success, res.Message);
        }
        public static GRPCResponse DisableUserInteractionMonitoring()
        {
            DisableUserInteractionMonitoringResponse res = _rpcClient.DisableUserInteractionMonitoring(new DisableUserInteractionMonitoringRequest()
            {
            }
            );
            if (!res.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.DisableUserInteractionMonitoring] " + res.Message);
            }

            return new GRPCResponse(res.Success, res.Message);
        }

        public static GRPCResponse CheckPcName()
        {
            // Same pattern as the other actions: one empty request, and a failure reply becomes an
            // exception.
            CheckPcNameResponse res = _rpcClient.CheckPcName(new EmptyRequest{});
            if(!res.Success)
            {
                throw new Exception("[ServiceManagerGrpcApi.CheckPcName] " + res.Message);
            }

            return new GRPCResponse(res.Success, res.Message);
        }
    }
}
