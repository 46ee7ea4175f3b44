using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PairingToolGuiClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Must match the name that Service.Utilities.Utils.RestartPairingToolGui sets.
        /// </summary>
        private const string RestartEventName = "Global\\RestartCommandFromDaldaBexPairingToolService457812";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Thread restartCommandWaiter = new Thread(WaitForRestartCommand);
            restartCommandWaiter.IsBackground = true;
            restartCommandWaiter.Start();

            new MainWindow().Show();

            // Loading the configs talks to the service, so it runs off the UI thread. The pages
            // follow it through the Global events.
            Task.Run(() => Global.Init(true));
        }

        /// <summary>
        /// Runs on a background thread for the life of the app. The event is auto-reset, so one
        /// signal from the service restarts one instance.
        /// </summary>
        private void WaitForRestartCommand()
        {
            try
            {
                using (EventWaitHandle restartEvent = new EventWaitHandle(false, EventResetMode.AutoReset, RestartEventName))
                {
                    restartEvent.WaitOne();
                }
                Logger.Log.Info("Restart command received from the service. Restarting Pairing Tool.");

                Process.Start(Assembly.GetExecutingAssembly().Location);
                Dispatcher.Invoke(() => Shutdown());
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to restart Pairing Tool. Error: " + ex.Message);
            }
        }
    }
}
