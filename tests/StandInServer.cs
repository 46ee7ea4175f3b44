using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built server stand-in (stubs/ServerStandIn) on a free loopback port.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Collects stdout and stderr lines for the failure message; the output events fire on
        /// other threads, so every append takes the lock.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public string Url { get; }

        public StandInServer()
        {
            string dll = FindDll();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";

            _process = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            using (var http = new HttpClient())
            {
                // Up to 100 tries, 200 ms apart, for about 20 seconds in all. Any HTTP reply
                // counts as ready, even an error status, because GetAsync throws only when no
                // response arrives. A process that has exited ends the wait early.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        http.GetAsync(Url + "/").GetAwaiter().GetResult().Dispose();
                        return;
                    }
                    catch (Exception)
                    {
                        if (_process.HasExited)
                        {
                            break;
                        }
                        Thread.Sleep(200);
                    }
                }
            }
            // Stops a still-running process before throwing, and the exception carries the
            // captured output.
            Dispose();
            throw new Exception($"The server stand-in did not answer at {Url}. Output:\n{_output}");
        }

        public void Dispose()
        {
            // Kill is skipped for a process that has already exited; the handle is released in
            // either case.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
            _process.Dispose();
        }

        /// <summary>
        /// The stand-in's dll in the newest of its build configurations, found from the repository
        /// root above the test assembly.
        /// </summary>
        private static string FindDll()
        {
            // Each folder under bin counts as a build configuration with a
            // net10.0/ServerStandIn.dll inside, and the one written most recently is chosen. No
            // repository root, no bin folder and no built dll all end in the same exception.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "ServerStandIn")))
            {
                dir = dir.Parent;
            }
            string bin = dir == null ? null : Path.Combine(dir.FullName, "stubs", "ServerStandIn", "bin");
            FileInfo dll = bin == null || !Directory.Exists(bin) ? null : new DirectoryInfo(bin).GetDirectories()
                .Select(c => new FileInfo(Path.Combine(c.FullName, "net10.0", "ServerStandIn.dll")))
                .Where(f => f.Exists)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (dll == null)
            {
                throw new Exception("The server stand-in is not built. Run: dotnet build stubs/ServerStandIn");
            }
            return dll.FullName;
        }
    }

    /// <summary>
    /// xUnit creates one StandInServer for all classes tagged [Collection("server")], passes it to
    /// their constructors, and disposes it after the last of them has run.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServer>
    {
    }
}
