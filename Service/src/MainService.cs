/*
 * Hosts the engine reached through Service.ServiceManager.Service as a Windows service. OnStart
 * reports start-pending, then starts a worker thread that runs the engine's Init, retrying up to
 * ten more times one second apart, and then runs Start. OnStart reports running without waiting
 * for that thread. The status struct built in OnStart is shared with the worker, which reports
 * stopped when initialization gives up or the main loop is aborted or throws. OnStop asks the
 * engine to stop and then aborts the worker. Session and power notifications are passed on to the
 * engine.
 */
using Logger;
using Sentry;
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.ComponentModel;

namespace Service
{
    public class MainService : ServiceBase
    {
        /// <summary>
        /// Counts retries after the first failed Init, so with 10 Init runs at most 11 times, with
        /// about ten seconds of sleeping in all.
        /// </summary>
        private const int maxServiceInitTryCount = 10;
        /// <summary>
        /// Runs initialization and the engine main loop. It is null until OnStart runs and is
        /// aborted by OnStop.
        /// </summary>
        private Thread thread;
        private IContainer components = null;

        /// <summary>
        /// The sequential layout matches the native SERVICE_STATUS record that SetServiceStatus
        /// reads, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        /// <summary>
        /// These values are the native service state codes carried in dwCurrentState.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        };

        /// <summary>
        /// This native call pushes state changes for this service's handle straight to the service
        /// control manager.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        public MainService()
        {
            InitializeComponent();
            // Without these flags ServiceBase does not call OnSessionChange or OnPowerEvent, and
            // the service does not accept stop requests.
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
                // The wait hint is in milliseconds, so the control manager allows 100 seconds
                // before it expects the next update.
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);

                // The closure captures serviceStatus, so the worker's later SERVICE_STOPPED
                // reports reuse the same struct and its other fields.
                thread = new Thread(delegate ()
                {
                    int serviceInitTryCount = 0;
                    // Initialize the service.
                    while (true)
                    {
                        try
                        {
                            Service.ServiceManager.Service.Init();
                            Log.Info("Service initialized.");
                        }
                        catch (Exception exception)
                        {
                            // Example: after the first failure the count goes from 0 to 1 and Init
                            // runs again a second later. Once ten retries have failed the count is
                            // 10 and the else branch gives up.
                            if (serviceInitTryCount < maxServiceInitTryCount)
                            {
                                serviceInitTryCount++;
                                Thread.Sleep(1000);
                                Log.Error("Service initialization failed. Retrying...");
                                continue;
                            }
                            else
                            {
                                Log.Error("Failed to initialize the service. Error: " + exception.Message);
                                // OnStart may already have reported running, so this update is
                                // what marks the service stopped.
                                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                                SetServiceStatus(ServiceHandle, ref serviceStatus);
                                SentrySdk.CaptureException(new Exception("Failed to initialize the service. Error: " + exception.Message));
                                return;
                            }
                        }

                        // This is reached only when Init returned without throwing, and it leaves
                        // the retry loop.
                        break;
                    }

                    // Run the service.
                    try
                    {
                        // The catches below report stopped when this ends by abort or exception. A
                        // normal return reports nothing.
                        Service.ServiceManager.Service.Start();
                    }
                    catch (ThreadAbortException)
                    {
                        Log.Info("Service thread aborted.");
                        serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                        SetServiceStatus(ServiceHandle, ref serviceStatus);
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Failure in service main loop. Error: " + exc.Message);
                        serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                        SetServiceStatus(ServiceHandle, ref serviceStatus);
                        SentrySdk.CaptureException(new Exception("Failure in service main loop. Error: " + exc.Message));
                    }
                });
                thread.Start();

                // This is reported right after the thread starts, before Init has finished, so
                // running does not mean the engine is ready.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            }
            catch (Exception e)
            {
                Log.Error("Failure in service OnStart method. Error: " + e.Message);
                SentrySdk.CaptureException(new Exception("Failure in service OnStart method. Error: " + e.Message));
            }
        }

        protected override void OnStop()
        {
            try
            {
                // The engine is asked to stop before the worker is aborted. If this throws, the
                // abort is skipped and control goes to the catch.
                Service.ServiceManager.Service.Stop();

                if (thread != null)
                {
                    // Abort raises ThreadAbortException in the worker, and the worker's handler
                    // then reports stopped.
                    thread.Abort();
                }

                Log.Info("Service stopped.");
            }
            catch (Exception e)
            {
                Log.Error("Failed to stop the service. Error: " + e.Message);
                SentrySdk.CaptureException(new Exception("Failed to stop the service. Error: " + e.Message));
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Logon and unlock both count as unlock, and logoff and lock both count as lock. Other
            // reasons only reach the base handler.
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                    {
                        Service.ServiceManager.Service.OnSystemUnLock();
                        break;
                    }
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                    {
                        Service.ServiceManager.Service.OnSystemLock();
                        break;
                    }
                default:
                    break;
            }
            base.OnSessionChange(changeDescription);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            try
            {
                // Only suspend and resume reach the engine, as the numeric PowerBroadcastStatus
                // value. Engine exceptions are logged and swallowed so the base result is still
                // returned.
                if (powerStatus == PowerBroadcastStatus.Suspend || powerStatus == PowerBroadcastStatus.ResumeSuspend)
                {
                    Service.ServiceManager.Service.OnPowerEvent((int)powerStatus);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to handle the power event. Error: " + e.Message);
            }
            return base.OnPowerEvent(powerStatus);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "MainService";
        }
    }
}
