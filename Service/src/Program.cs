/*
 * Sets up logging and Sentry error reporting, then runs MainService under the service control
 * manager. If Run throws, it retries up to three times, three seconds apart, before reporting the
 * failure and exiting.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Logger;
using Sentry;

namespace Service
{
    static class Program
    {
        private const int maxServiceThreadCreatingAttemptCount = 3;
        static void Main(string[] args)
        {
            Log.SetConfig("ServiceLog.config");
            Log.Info($"DaldaBex Pairing tool service v{Assembly.GetEntryAssembly().GetName().Version}");

            // Initialize Sentry
            try
            {
                // If Sentry fails to initialize, the error is only logged and the service still
                // runs without error reporting.
                SentrySdk.Init(o =>
                {
                    o.Dsn = "https://YOUR_SENTRY_KEY@sentry.example/YOUR_PROJECT_ID";
                    // A rate of 1.0 samples every transaction for tracing.
                    o.TracesSampleRate = 1.0;
                });
            }
            catch (Exception e)
            {
                Log.Error("Failed to initialize Sentry. Error: " + e.Message);
            }

            int serviceThreadCreatingAttemptCount = 0;

            while (true)
            {
                try
                {
                    ServiceBase.Run(new MainService());
                }
                catch (Exception e)
                {
                    // The count is checked before it is incremented, so with a limit of 3 Run is
                    // called up to four times before giving up.
                    if (serviceThreadCreatingAttemptCount >= maxServiceThreadCreatingAttemptCount)
                    {
                        Log.Error("Failed to create the service thread. Error: " + e.Message);
                        SentrySdk.CaptureException(new Exception("Failed to create the service thread. Error: " + e.Message));
                        return;
                    }

                    serviceThreadCreatingAttemptCount++;
                    Thread.Sleep(3000);
                    continue;
                }

                break;
            }
        }
    }
}
