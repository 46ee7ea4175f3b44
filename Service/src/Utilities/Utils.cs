/*
 * Collects static helpers used around the service. They cover hex conversion of byte arrays,
 * version lookup, and connectivity checks that follow the stored proxy settings. Others check the
 * loaded configuration and the engine's global state, read a registry status value, and control
 * the separate GUI processes by name or through a named global event. The connectivity and proxy
 * helpers call Config.Load on every call rather than caching a result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Service.Configuration;

namespace Service.Utilities
{
    public class Utils
    {
        private const int TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(
            IntPtr hExistingToken, int dwDesiredAccess,
            IntPtr lpTokenAttributes, int ImpersonationLevel, int TokenType,
            out IntPtr phNewToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Parses hex text two characters per byte, and an odd-length string gets a trailing 0, so
        /// "abc" becomes "abc0" and gives {0xAB, 0xC0}. Null or empty input gives an empty array,
        /// and any non-hex pair makes Convert.ToByte throw.
        /// </summary>
        public static byte[] StringToByteArray(string strByteArray)
        {
            if (string.IsNullOrEmpty(strByteArray))
            {
                return new byte[0];
            }
            byte[] byteArray = new byte[strByteArray.Length / 2];
            if ((strByteArray.Length % 2 != 0))
            {
                // The array is enlarged before the padding so the last pair has a slot.
                byteArray = new byte[(strByteArray.Length / 2) + 1];
                strByteArray = strByteArray + "0";
            }
            for (int i = 0; i < strByteArray.Length; i += 2)
            {
                byteArray[i / 2] = Convert.ToByte(strByteArray.Substring(i, 2), 16);
            }
            return byteArray;
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, so {0x0A, 0xFF} gives "0aff" and the
        /// output is always twice the input length. A null array throws.
        /// </summary>
        public static string ByteArrayToString(byte[] byteArray)
        {
            StringBuilder strByteArray = new StringBuilder(byteArray.Length * 2);
            foreach (byte b in byteArray)
            {
                strByteArray.AppendFormat("{0:x2}", b);
            }
            return strByteArray.ToString();
        }

        /// <summary>
        /// Converts only the first size bytes and strips BitConverter's dashes, giving uppercase
        /// digits, so {0x0A, 0xFF} with size 1 gives "0A". A size larger than the array makes
        /// BitConverter throw.
        /// </summary>
        public static string ByteArrayToHexStringWithSize(byte[] byteArray, int size)
        {
            return BitConverter.ToString(byteArray, 0, size).Replace("-", "");
        }

        public static string GetApplicationVersion()
        {
            // Returns the version of the assembly holding this code, which IsAppUpdated compares
            // with the stored version.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// With no stored proxy settings, this pings a fixed public host with 32 bytes and a 3.5 s
        /// timeout. With proxy settings, it makes a plain HTTP request with a 10 s timeout. Any
        /// exception from the ping or the request yields false.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            var config = Config.Load();
            Config.ProxyConfig proxyConfig = config?.Proxy;
            IWebProxy proxy = null;
            if (proxyConfig != null)
            {
                proxy = ServerApi.Utilities.Utils.GetProxy(new ServerApi.ProxyConfig
                {
                    Source = proxyConfig.Source,
                    Host = proxyConfig.Host,
                    Port = proxyConfig.Port,
                    Username = proxyConfig.Username,
                    Password = proxyConfig.Password
                });
            }
            try
            {
                if (proxyConfig == null)
                {
                    using (Ping myPing = new Ping())
                    {
                        String host = "8.8.8.8";
                        byte[] buffer = new byte[32];
                        int timeout = 3500;
                        PingOptions pingOptions = new PingOptions();
                        PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                        // Any reply status other than Success, such as TimedOut, reports offline
                        // without an exception.
                        return (reply.Status == IPStatus.Success);
                    }
                }
                else
                {
                    // Any response counts as connected. Error status codes make GetResponse throw,
                    // which lands in the catch.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://daldabex.com");
                    // If no proxy object was built, the request keeps its default proxy setting.
                    if (proxy != null)
                    {
                        request.Proxy = proxy;
                    }
                    request.KeepAlive = false;
                    request.Timeout = 10000;
                    using (var response = request.GetResponse())
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the stored proxy settings into the ServerApi form. Returns null when there is no
        /// config or no proxy section.
        /// </summary>
        public static ServerApi.ProxyConfig GetProxy()
        {
            Config config = Config.Load();
            if (config != null && config.Proxy != null)
            {
                return new ServerApi.ProxyConfig
                {
                    Source = config.Proxy.Source,
                    Host = config.Proxy.Host,
                    Port = config.Proxy.Port,
                    Username = config.Proxy.Username,
                    Password = config.Proxy.Password
                };
            }
            return null;
        }

        /// <summary>
        /// A config counts as valid when it exists and holds a non-empty token; no other field is
        /// checked.
        /// </summary>
        public static bool IsConfigValid(Config config)
        {
            if (config == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(config.Token))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the OBR entry of the engine's global config is set; it tests only for
        /// null.
        /// </summary>
        public static bool IsObrActive()
        {
            return ServiceManager.Service.GlobalConfig.OBR != null;
        }

        public static bool HasPairedDevice()
        {
            return ServiceManager.Service.GlobalConfig.PairedDevice != null;
        }

        /// <summary>
        /// Writes a fixed marker file next to the executable, replacing any earlier one.
        /// </summary>
        public static void CreateServiceRunningEvidenceFile()
        {
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\ServiceRunningEvidence.tmp", "PairingToolServiceIsRunning");
        }

        /// <summary>
        /// Compares the stored PC name with the current machine name, case-sensitively. A null
        /// config throws.
        /// </summary>
        public static bool IsPcNameChanged(Config config)
        {
            if (config.PCName == Environment.MachineName)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true whenever the stored version string differs from the running assembly's
        /// version, including after a downgrade.
        /// </summary>
        public static bool IsAppUpdated(Config config)
        {
            if (config.AppVersion == GetApplicationVersion())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the registry value ReaderStatus is the integer 1. A missing
        /// value, another type or any error gives false. CreateSubKey opens the key and creates it
        /// if it is absent.
        /// </summary>
        public static bool IsAccesskeyAvailableAndFunctioning()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\DaldaBex\\Accesskey"))
                {
                    if (key != null)
                    {
                        object reader = key.GetValue("ReaderStatus");
                        if (reader != null && (int)reader == 1)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Matches processes by name without the extension, in any session.
        /// </summary>
        public static bool IsPairingToolGuiOpen()
        {
            return Process.GetProcessesByName("Pairing Tool").Any();
        }

        /// <summary>
        /// Signals a machine-wide named auto-reset event, releasing one waiter on that name. If
        /// nothing else holds the event, it is created, set and closed again at once, so the signal
        /// is lost.
        /// </summary>
        public static void RestartPairingToolGui()
        {
            using (EventWaitHandle wh = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RestartCommandFromDaldaBexPairingToolService457812", out bool createdNew))
            {
                wh.Set();
            }
        }

        /// <summary>
        /// Kills every matching process. An exception from Kill stops the loop and reaches the
        /// caller.
        /// </summary>
        public static void CloseAllGuiInstances()
        {
            Process[] processes = Process.GetProcessesByName("Pairing Tool");
            foreach (var process in processes)
            {
                process.Kill();
            }
        }
    }
}
