/*
 * Shows the running file version and which server the loaded config points at, and keeps the
 * check-for-updates button in step with shared update state in Global. The constructor sets the
 * button's first state from Global.Status and Global.CheckingForUpdate. PageLoaded attaches two
 * static event handlers, and PageUnloaded and the finalizer detach them. Each handler reads both
 * flags, so the button returns to "Check for updates" only when neither a download nor an update
 * check is active. All button changes go through UpdateButtonStatus, which runs them on the UI
 * thread.
 */
using Logger;
using PairingToolGuiClient.Utilities;
using Service.Utilities;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for AboutPage.xaml
    /// </summary>
    public partial class About : Page
    {
        public About()
        {
            InitializeComponent();

            // FileVersion of the executing assembly's file; the splitting below needs at least one
            // '.' in it.
            string appVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            string versionWithoutBuildRevision = appVersion.Substring(0, appVersion.LastIndexOfAny(".".ToCharArray()));
            string currentBuildNumber = appVersion.Substring(appVersion.LastIndexOfAny(".".ToCharArray()) + 1);
            appVersionText.Text = "Version " + versionWithoutBuildRevision + "." + currentBuildNumber;

            // Downloading is tested first, so it wins when a check is also running; with neither
            // active the XAML's default button state stays.
            if (Global.Status == ApplicationStatus.Downloading)
            {
                CheckForUpdatesButtonCustomContent.Text = "Downloading";
                CheckForUpdatesButtonLoadingGif.Visibility = Visibility.Visible;
                CheckForUpdateBtn.IsEnabled = false;
                return;
            }
            else if (Global.CheckingForUpdate)
            {
                CheckForUpdatesButtonCustomContent.Text = "Checking";
                CheckForUpdatesButtonLoadingGif.Visibility = Visibility.Visible;
                CheckForUpdateBtn.IsEnabled = false;
                return;
            }
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // These static events keep the page reachable, so they are joined only while it is
            // shown.
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;
            Global.UpdateCheckingStatusEventHandler += OnUpdateCheckingStatusChanged;
            // The handlers are already attached at this point, so going back still relies on
            // PageUnloaded to detach them.
            if (Global.Config == null)
            {
                MessageBox.Show("Configs are not loaded yet. Please make sure DaldaBex Pairing Tool service is running and try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                MainWindow.GoBack();
                return;
            }
            // A custom base URL takes precedence over ServerType; the fall-through case covers
            // every other server type.
            if (Global.Config.BaseUrlAddress != null)
            {
                ServerAddressLable.Text = "Connected to a custom server. Base API URL: (" + Global.Config.BaseUrlAddress + ")";
                return;
            }
            if (Global.Config.ServerType == ServerApi.ServerType.Develop)
            {
                ServerAddressLable.Text = "Connected to DaldaBex develop server";
                return;
            }
            if (Global.Config.ServerType == ServerApi.ServerType.Stage)
            {
                ServerAddressLable.Text = "Connected to DaldaBex stage server";
                return;
            }
            ServerAddressLable.Text = "Connected to the main DaldaBex server";
        }

        /// <summary>
        /// Marshals through the Dispatcher so it can be called from any thread; a visible loading
        /// image always means the button is disabled.
        /// </summary>
        private void UpdateButtonStatus(string btnText, bool isLoadingVisible)
        {
            this.Dispatcher.Invoke(() =>
            {
                CheckForUpdatesButtonCustomContent.Text = btnText;
                CheckForUpdatesButtonLoadingGif.Visibility = isLoadingVisible ? Visibility.Visible : Visibility.Collapsed;
                if (isLoadingVisible)
                    CheckForUpdateBtn.IsEnabled = false;
                else
                    CheckForUpdateBtn.IsEnabled = true;
            });
        }

        private void OnApplicationStatusChanged(object sender, EventArgs args)
        {
            if (Global.Status == ApplicationStatus.Downloading)
            {
                UpdateButtonStatus("Downloading", true);
                return;
            }
            // While a check is still running, the check handler keeps the button in "Checking", so
            // it is left alone here.
            if (Global.CheckingForUpdate == false)
                UpdateButtonStatus("Check for updates", false);
        }

        private void OnUpdateCheckingStatusChanged(object sender, EventArgs args)
        {
            if (Global.CheckingForUpdate)
            {
                UpdateButtonStatus("Checking", true);
                return;
            }
            // Mirror of the status handler: a running download keeps its "Downloading" state.
            if (Global.Status != ApplicationStatus.Downloading)
                UpdateButtonStatus("Check for updates", false);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the system's default handler; on failure the error is logged and
            // the event is left unhandled.
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Error($"Error navigating to url: {ex} ");
            }
        }

        private void CheckForUpdateBtnClick(object sender, RoutedEventArgs e)
        {
            if (Service.Utilities.Utils.IsConnectedToInternet())
            {
                // Runs the check on the thread pool so the UI stays responsive; its progress comes
                // back through the two handlers above.
                Task.Run(() => Global.CheckForUpdates(false));
                return;
            }
            MessageBox.Show("You are not connected to internet!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        public void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }

        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
            Global.UpdateCheckingStatusEventHandler -= OnUpdateCheckingStatusChanged;
        }

        /// <summary>
        /// Detaches the same two handlers as PageUnloaded if the page is finalized.
        /// </summary>
        ~About()
        {
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
            Global.UpdateCheckingStatusEventHandler -= OnUpdateCheckingStatusChanged;
        }
    }
}
