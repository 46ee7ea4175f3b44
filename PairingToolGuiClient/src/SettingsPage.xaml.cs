/*
 * Drives the settings page: navigation buttons to the About, Feedback, Proxy and Main pages, a
 * help link, and a toggle that turns user interaction monitoring on or off in the background
 * service. PageLoaded subscribes to Global's status event and sets the toggle from the shared
 * Global.Config, and PageUnloaded removes that subscription. The toggle's click handler sends the
 * request over gRPC. It writes the new status into Global.Config only when the service reports
 * success, and otherwise puts the toggle back. The mouse enter and leave pairs give each button a
 * light-grey, red-accented hover look and restore the white and black look afterwards.
 */
#region The namespaces that are used in this page
using PairingToolGuiClient.Properties;
using PairingToolGuiClient.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GrpcClients;
using Sentry;
using Application = System.Windows.Application;
using Image = System.Drawing.Image;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
#endregion

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Page
    {
        #region Class contractor
        /// <summary>
        /// The page contractor
        /// </summary>
        public SettingsPage()
        {
            //initializeing the page
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Runs for each status change raised through Global while the page is loaded, between
        /// PageLoaded and PageUnloaded; it does nothing with the event.
        /// </summary>
        private void OnApplicationStatusChanged(object sender, EventArgs e)
        {
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Joined only while the page is shown, so Global doesn't keep every page built.
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;
            // Without a config the toggle has no state to show, so the page reports the problem
            // and navigates back, and the return skips the toggle setup below.
            if (Global.Config == null)
            {
                MessageBox.Show("Configs are not loaded yet. Please make sure DaldaBex Pairing Tool service is running and try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                MainWindow.GoBack();
                return;
            }

            try
            {
                // Only Disabled maps to unchecked; every other status value, Enabled included,
                // shows the toggle as checked.
                if (Global.Config.UserInteractionMonitoringSettings.Status == Service.Configuration.Config.UserInteractionMonitoringStastus.Disabled)
                {
                    UserInteractionMonitoringToggleButton.IsChecked = false;
                }
                else
                {
                    UserInteractionMonitoringToggleButton.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so the toggle keeps whatever state it had before.
                Logger.Log.Error("Failed to update the User Interaction Monitoring toggle button status. Error: " + ex.Message);
            }
        }

        private void ProxyBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // Hover look: light-grey background with the resource red on text and icon;
            // ProxyBtnMouseLeave sets these same properties back to white and black.
            ProxyBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            ProxyBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void ProxyBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            // Undoes ProxyBtnMouseEnter, returning the button to the plain white background and
            // black text and icon.
            ProxyBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            ProxyBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void AboutBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoToPage(MainWindow.PageType.About);
        }

        private void AboutBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // Same hover scheme as the Proxy button, applied to the About button and its icon.
            AboutBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            AboutBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            AboutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void AboutBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            AboutBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            AboutBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            AboutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void HelpBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the help address stored in resources by starting a separate process; if
                // that throws, the error is only logged.
                Process.Start(new ProcessStartInfo(Properties.Resources.HelpUrl));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to the open help URL. Error: " + ex.Message);
            }

            // Runs whether or not the help address opened, so every click ends on the Main page.
            MainWindow.GoToPage(MainWindow.PageType.Main);
        }

        private void HelpBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // Same hover scheme as the other buttons, applied to Help.
            HelpBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            HelpBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            HelpIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void HelpBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            HelpBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            HelpBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            HelpIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void SendFeedbackClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoToPage(MainWindow.PageType.Feedback);
        }

        private void ProxyBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoToPage(MainWindow.PageType.Proxy);
        }

        private void SendFeedBackBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // Same hover scheme, applied to the Feedback button and its icon.
            FeedbackBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            FeedbackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            FeedbackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void SendFeedBackBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            FeedbackBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            FeedbackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            FeedbackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }

        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            // Pairs with the subscription in PageLoaded, so Global stops holding a reference to
            // this page once it is unloaded.
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
        }

        private void BackBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // The Back button changes only its foreground on hover, not its background.
            BackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
            BackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void BackBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            BackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            BackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void UserInteractionMonitoringToggleButtonMouseEnter(object sender, RoutedEventArgs e)
        {
            // Only the text colour changes on hover; the toggle's background is left alone.
            UserInteractionMonitoringToggleButton.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void UserInteractionMonitoringToggleButtonMouseLeave(object sender, RoutedEventArgs e)
        {
            UserInteractionMonitoringToggleButton.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// By the time Click fires, WPF's ToggleButton has already flipped IsChecked, so the value
        /// read below is the state the user is asking for.
        /// </summary>
        private void UserInteractionMonitoringToggleButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checking the toggle button value & updating the service
                if (UserInteractionMonitoringToggleButton.IsChecked.GetValueOrDefault())
                {
                    // Global.Config is updated only after the service confirms the change, so the
                    // shared config keeps matching what the service actually has.
                    if (ServiceManagerGrpcApi.EnableUserInteractionMonitoring("30000").success)
                    {
                        Global.Config.UserInteractionMonitoringSettings.Status = Service.Configuration.Config.UserInteractionMonitoringStastus.Enabled;
                        Logger.Log.Info("User interaction monitoring enabled.");
                    }
                    else
                    {
                        // The toggle goes back to the state the service and the config still have.
                        UserInteractionMonitoringToggleButton.IsChecked = false;
                        MessageBox.Show("Failed to enable user interaction monitoring.\nTry again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                        // After a gRPC failure the service is restarted, and the message tells the
                        // user to retry after a few seconds so the restart can finish.
                        Logger.Log.Error("gRPC failed. Restarting the service.");

                        // Restarting the service
                        Task.Run(Utils.RestartService);
                    }
                }
                else
                {
                    // Mirrors the enable branch: the config is marked Disabled only after the
                    // service confirms.
                    if (ServiceManagerGrpcApi.DisableUserInteractionMonitoring().success)
                    {
                        Global.Config.UserInteractionMonitoringSettings.Status = Service.Configuration.Config.UserInteractionMonitoringStastus.Disabled;
                        Logger.Log.Info("User interaction monitoring disabled.");
                    }
                    else
                    {
                        // The service and config are still enabled, so the toggle returns to
                        // checked before the error is shown.
                        UserInteractionMonitoringToggleButton.IsChecked = true;
                        MessageBox.Show("Failed to disable user interaction monitoring.\nTry again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                        Logger.Log.Error("gRPC failed. Restarting the service.");

                        // Restarting the service
                        Task.Run(Utils.RestartService);
                    }
                }
            }
            catch (Exception ex)
            {
                // This path covers exceptions, for example one thrown by a gRPC call, as opposed
                // to a call that returns success false.
                Logger.Log.Error("Failed to change the user interaction monitoring state. Error: " + ex.Message);
                // Inverts the already-flipped value to undo the click; for example, a user checks
                // the box (true), the call throws, and the box goes back to false. IsChecked is a
                // bool?, so a null value stays null.
                UserInteractionMonitoringToggleButton.IsChecked = !UserInteractionMonitoringToggleButton.IsChecked;

                MessageBox.Show("Failed to change the user interaction monitoring status.\nMake sure DaldaBex Pairing Tool service is running and try again in a few seconds.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
