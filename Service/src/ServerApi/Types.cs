using System;

namespace ServerApi
{
    /// <summary>
    /// The numeric values are persisted in the configuration, so they must not be renumbered.
    /// </summary>
    public enum ServerType
    {
        DefaultDaldaBexServer = 0,
        Develop = 1,
        Stage = 2
    }

    public class ProxyConfig
    {
        public Service.Configuration.Config.ProxySource Source { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class InitResponse
    {
        public string AppID { get; set; }
        public string Token { get; set; }
        public string IdmpServerAddress { get; set; }
        public string SkmServerAddress { get; set; }
    }

    public struct Device
    {
        public string Id { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public DateTime PairedTime { get; set; }

        public override string ToString()
        {
            return $"Id: {Id}, Model: {Model}, Name: {Name}, PairedTime: {PairedTime:o}";
        }
    }

    public class NewestVersion
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }

    public class SocketRequest
    {
        public ushort RequestID { get; set; }
        public string DeviceID { get; set; }
        /// <summary>
        /// The CTAP BLE frame for the phone, in hex.
        /// </summary>
        public string Message { get; set; }
        public string OBRToken { get; set; }
        public string ProximityID { get; set; }
        public string ChannelID { get; set; }
    }

    public struct SocketResponse
    {
        public ushort RequestID { get; set; }
        /// <summary>
        /// The phone's CTAP BLE frame, in hex.
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// The phone's own GetInfo, in hex, or null when it sent none.
        /// </summary>
        public string GetInfo { get; set; }

        public override string ToString()
        {
            return $"RequestID: {RequestID}, Data: {Data}, GetInfo: {GetInfo ?? "none"}";
        }
    }
}
