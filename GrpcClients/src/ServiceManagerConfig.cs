/*
 * Holds the settings that ServiceManagerGrpcApi._GetConfig builds from the local service's config
 * reply: token and app ID, server addresses and type, the paired device, OBR data, driver status
 * and idle monitoring settings.
 */
using ServiceManagerGRPC;
using System.Security.Policy;

namespace GrpcClients
{
    /// <summary>
    /// Configs
    /// To initialize ServiceManagerConfig
    /// </summary>
    public class ServiceManagerConfig
    {
        public string Token { get; set; }
        public string AppID { get; set; }
        public string BaseUrl { get; set; }
        public string IdmpServerAddress { get; set; }
        public string SkmServerAddress { get; set; }
        public int ServerType { get; set; }
        public Device PairedDevice { get; set; }
        public OBRData OBR { get; set; }

        public DriverStatusType DriverStatus { get; set; }

        /// <summary>
        /// Disabled is 0 and Enabled is 1; the reader casts parsed integers to this enum and to the
        /// monitoring one, so the order of declaration sets the mapping.
        /// </summary>
        public enum DriverStatusType
		{
            Disabled,
            Enabled
		}

        public UserInteractionMonitoring UserInteractionMonitoringSettings { get; set; }
 
        public class UserInteractionMonitoring
        {
            public UserInteractionMonitoringStastus Status { get; set; }
            public uint MaxAllowedUserIdleTime { get; set; }
        }

        public enum UserInteractionMonitoringStastus
        {
            Disabled,
            Enabled,
        }
    }
}
