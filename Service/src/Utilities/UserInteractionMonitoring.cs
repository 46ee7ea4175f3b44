/*
 * Launches a helper executable in the active console user's session and talks to it over a local
 * named pipe to learn how long that user has been idle. StartUserIneractionMonitoringProcess first
 * kills any earlier helper, then takes the console user's token, duplicates it as a primary token
 * and starts the helper with it. WaitForUserInteraction then connects to the pipe and keeps
 * requesting the idle time through GetUserIdleTicks. It stops once the idle time is below the
 * allowed limit or cancellation is seen. The helper must be serving the pipe first, because
 * Connect waits without a timeout.
 */
using System.Threading;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Logger;
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace Service.Utilities
{
    public static class UserInteractionMonitoring
    {
        /// <summary>
        /// Requests full access rights on the duplicated token.
        /// </summary>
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

        /// <summary>
        /// Called with a null buffer and zero size, this only reports how many bytes are waiting,
        /// so polling never blocks.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(
            SafePipeHandle hNamedPipe,
            byte[] lpBuffer,
            uint nBufferSize,
            out uint lpBytesRead,
            out uint lpTotalBytesAvail,
            out uint lpBytesLeftThisMessage);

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

        /// <summary>
        /// Only cb is set before CreateProcessAsUser; all other fields are left at their defaults.
        /// </summary>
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
        /// Sends one 1024-byte request whose first byte is 1, then polls the pipe every 200 ms.
        /// When data arrives it reads up to 1024 bytes and parses them as UTF-8 decimal text, so a
        /// reply of "5300" gives 5300, and non-numeric text makes Convert.ToUInt32 throw. Returns
        /// null if cancellation is seen while nothing has arrived. Throws if the pipe is
        /// disconnected or unreadable, or if the peek fails.
        /// </summary>
        private static uint? GetUserIdleTicks(NamedPipeClientStream pipeClient, CancellationTokenSource cancellationTokenSource)
        {
            byte[] idleTimeBuffer = new byte[1024];
            idleTimeBuffer[0] = 1; // Start signal for the console app
            // The whole buffer is written, so the helper always receives 1024 bytes, with zeros
            // after the signal byte.
            pipeClient.Write(idleTimeBuffer, 0, idleTimeBuffer.Length);

            while (true)
            {
                if (pipeClient.IsConnected && pipeClient.CanRead)
                {
                    uint bytesRead, totalBytesAvail, bytesLeftThisMessage;
                    bool result = PeekNamedPipe(pipeClient.SafePipeHandle, null, 0, out bytesRead, out totalBytesAvail, out bytesLeftThisMessage);
                    if (!result)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        throw new Exception($"Failed to peek the pipe with status code {lastError}!");
                    }
                    // This is checked before Read because Read would block until the helper
                    // answers, and cancellation would go unseen meanwhile.
                    if (totalBytesAvail > 0)
                    {
                        var bytesRec = pipeClient.Read(idleTimeBuffer, 0, idleTimeBuffer.Length);
                        return Convert.ToUInt32(Encoding.UTF8.GetString(idleTimeBuffer, 0, bytesRec));
                    }
                }
                else
                {
                    throw new Exception("Pipe is broken!");
                }
                // Cancellation is checked only when no reply is waiting, so a reply that has
                // arrived is still returned.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    return null;
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Blocks until the console user has been idle for less than maxAllowedIdleTime
        /// milliseconds. Returns quietly if cancellation is seen while the user is still idle.
        /// Throws if cancellation comes while a reply is awaited, since GetUserIdleTicks then
        /// returns null. Example: with a limit of 60000, a reply of 120000 keeps polling every 200
        /// ms, while a reply of 4500 logs and ends.
        /// </summary>
        public static void WaitForUserInteraction(int maxAllowedIdleTime, CancellationTokenSource cancellationTokenSource)
        {
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "DaldaBexUserIneractionMonitoringPipe", PipeDirection.InOut);

            // Disposed on every way out, a failed reading included.
            using (pipeClient)
            {
                pipeClient.Connect();

                while (true)
                {
                    // Each loop iteration sends a fresh request to the helper.
                    uint? userIdleTicks = GetUserIdleTicks(pipeClient, cancellationTokenSource);
                    if (userIdleTicks == null)
                    {
                        pipeClient?.Close();
                        pipeClient?.Dispose();
                        throw new Exception("Received null value from user interaction monitoring process!");
                    }

                    // The idle value is in milliseconds, as the log line below states.
                    if (userIdleTicks < maxAllowedIdleTime)
                    {
                        Log.Info($"User interaction found. Idle time: {userIdleTicks} milliseconds");
                        break;
                    }
                    else if (cancellationTokenSource.IsCancellationRequested)
                    {
                        pipeClient?.Close();
                        pipeClient?.Dispose();
                        return;
                    }
                    Thread.Sleep(200);
                }

                pipeClient?.Close();
                pipeClient?.Dispose();
            }
        }

        /// <summary>
        /// Kills any earlier helper first, then throws if no console user is found, if getting or
        /// duplicating the token fails, or if the process can't be created. WTSQueryUserToken
        /// succeeds only for a caller holding the TCB privilege, as a service running as
        /// LocalSystem does.
        /// </summary>
        public static void StartUserIneractionMonitoringProcess()
        {
            // Close all already running user interaction monitoring processes (if any).
            try
            {
                // Any error here is ignored so that starting the new helper goes ahead.
                StopAllUserIneractionMonitoringProcesses();
            }
            catch (Exception)
            {
            }

            // Start the user interaction monitoring process.
            string applicationPath = AppDomain.CurrentDomain.BaseDirectory + "\\DaldaBexUserInteractionMonitoring.exe";

            // Session 0 is the services session, which has no user desktop, so it is treated as
            // nobody logged in.
            int sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == 0)
            {
                throw new Exception("Failed to start the User Interaction Monitorign process. Error: No user has logged in!");
            }

            // acquiring the primary token of the logged on user
            IntPtr tokenHandle;
            // This yields the primary token of the user in that session, and this method must
            // close it.
            if (!WTSQueryUserToken(sessionId, out tokenHandle))
            {
                throw new Exception("WTSQueryUserToken failed with error code: " + Marshal.GetLastWin32Error().ToString());
            }

            // Now we need to impersonate token handle we should use "dupToken". For this we need to duplicate the primary
            // token to impersonation one.
            IntPtr dupToken;
            // CreateProcessAsUser needs a primary token, hence token type 1. If duplication fails,
            // the helper is not started and the method throws.
            if (!DuplicateTokenEx(
                tokenHandle,
                TOKEN_ALL_ACCESS,
                IntPtr.Zero,
                SecurityImpersonation, //SecurityImpersonation=2,Impersonate token handle 
                1, //TokenPrimary = 1,
                out dupToken))
            {
                // The last error is read before CloseHandle, which could overwrite it.
                int lastError = Marshal.GetLastWin32Error();
                CloseHandle(tokenHandle);
                throw new Exception("DuplicateTokenEx failed with error code: " + lastError.ToString());
            }

            // Release handle of primary token handle after impersonation.
            CloseHandle(tokenHandle);

            STARTUPINFO si = new STARTUPINFO();
            // CreateProcessAsUser reads cb to learn the structure's size.
            si.cb = (uint)Marshal.SizeOf(typeof(STARTUPINFO));
            PROCESS_INFORMATION pi;
            // Dummy argument to avoid "unrecognized option" message that occurs when no arguments is sent
            string args =  " ";

            // Create process as user.
            if (!CreateProcessAsUser(
                dupToken,
                applicationPath,
                args,
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                16, //CREATE_NEW_CONSOLE = 16,
                IntPtr.Zero,
                null,
                ref si,
                out pi))
            {
                CloseHandle(dupToken);
                throw new Exception("CreateProcessAsUser failed with error code: " + Marshal.GetLastWin32Error().ToString());
            }

            // The token handle is no longer needed once the process has been created, nor are the
            // handles of the new process and its thread.
            CloseHandle(dupToken);
            // Nothing waits on the helper; after this the pipe is the only link to it.
            CloseHandle(pi.hProcess);
            CloseHandle(pi.hThread);
        }

        /// <summary>
        /// Matches by process name without the .exe extension. Kill throws for a process that has
        /// exited or can't be opened; that one is skipped and the others are still killed.
        /// </summary>
        public static void StopAllUserIneractionMonitoringProcesses()
        {
            // This matches every process with that name on the machine, in any session.
            Process[] processes = Process.GetProcessesByName("DaldaBexUserInteractionMonitoring");
            foreach (var process in processes)
            {
                // Each Process object is disposed after its kill attempt, whether or not the kill
                // succeeded.
                using (process)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
