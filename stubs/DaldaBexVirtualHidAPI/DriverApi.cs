// Stand-in for DaldaBexVirtualHidAPI.DriverApi, the virtual HID device driver through which the
// platform (browser, OS) talks CTAPHID to the service. There is no driver here: an enabled device
// is a listener on the loopback port that the appSetting "VirtualHidPort" names, and a platform
// stand-in that connects there exchanges raw 64-byte HID reports with the service.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DaldaBexVirtualHidAPI
{
    public class DriverApi
    {
        private readonly object _lock = new object();
        private TcpListener _listener;
        private TcpClient _platform;

        public static int Port
        {
            get => int.TryParse(ConfigurationManager.AppSettings["VirtualHidPort"], out int port) ? port : 8339;
        }

        public bool IsEnable()
        {
            lock (_lock)
            {
                return _listener != null;
            }
        }

        public void Enable()
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    return;
                }
                var listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                _listener = listener;
            }
        }

        /// <summary>
        /// Removes the device: the platform's link is closed and a blocked read ends with an error.
        /// </summary>
        public void Disable()
        {
            lock (_lock)
            {
                _platform?.Close();
                _platform = null;
                _listener?.Stop();
                _listener = null;
            }
        }

        public void Connect()
        {
            if (!IsEnable())
            {
                throw new InvalidOperationException("The virtual HID device is not enabled.");
            }
        }

        /// <summary>
        /// Drops the platform's link; the next read waits for a platform to connect again.
        /// </summary>
        public void Reconnect()
        {
            lock (_lock)
            {
                _platform?.Close();
                _platform = null;
            }
            Connect();
        }

        /// <summary>
        /// Blocks until one whole report of the given size has come from the platform.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            NetworkStream stream = PlatformStream();
            byte[] report = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(report, read, count - read);
                if (n == 0)
                {
                    throw new IOException("The platform closed the device.");
                }
                read += n;
            }
            return report;
        }

        public void WriteBytes(byte[] report)
        {
            NetworkStream stream;
            lock (_lock)
            {
                if (_platform == null)
                {
                    throw new IOException("No platform is connected to the device.");
                }
                stream = _platform.GetStream();
            }
            stream.Write(report, 0, report.Length);
        }

        private NetworkStream PlatformStream()
        {
            TcpListener listener;
            lock (_lock)
            {
                if (_platform != null)
                {
                    return _platform.GetStream();
                }
                listener = _listener ?? throw new IOException("The virtual HID device is disabled.");
            }
            // Disable stops the listener, which ends this wait with an error.
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            lock (_lock)
            {
                if (_listener != listener)
                {
                    client.Close();
                    throw new IOException("The virtual HID device is disabled.");
                }
                _platform = client;
                return client.GetStream();
            }
        }
    }
}
