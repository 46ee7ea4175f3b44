/*
 * Turns a proxy configuration into an IWebProxy: none, the system proxy, or a manual host and port
 * with optional credentials.
 */
using System;
using System.Net;
using Service.Configuration;

namespace ServerApi.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// A null config gives null, which leaves the default proxy handling in place.
        /// </summary>
        public static IWebProxy GetProxy(ProxyConfig config)
        {
            if (config == null)
            {
                return null;
            }

            if (config.Source == Config.ProxySource.System)
            {
                return WebRequest.GetSystemWebProxy();
            }

            // A manual proxy needs a non-empty host and a port that parses as an integer, so
            // "8080" passes while "" or "abc" throws.
            if (string.IsNullOrEmpty(config.Host) || !int.TryParse(config.Port, out int port))
            {
                throw new Exception($"Invalid manual proxy address: '{config.Host}:{config.Port}'.");
            }
            var proxy = new WebProxy(config.Host, port);
            // Credentials are attached only when a username is set.
            if (!string.IsNullOrEmpty(config.Username))
            {
                proxy.Credentials = new NetworkCredential(config.Username, config.Password);
            }
            return proxy;
        }
    }
}
