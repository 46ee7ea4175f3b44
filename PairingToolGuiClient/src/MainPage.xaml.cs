/*
 * Shows the tool's main page: a status line, a switch that turns the card-reader driver on or off,
 * and buttons for pairing, leaving OBR mode, settings, help and about. Everything it shows comes
 * from the static Global state: Downloading, Status and Config, with its driver status, OBR
 * settings and paired device. UpdateApplicationStatusText and UpdateToggleButton turn that state
 * into control text, visibility and enabled flags, and they run when the page loads and on each
 * Global status-change event. Each write to a control goes through Dispatcher.Invoke, so these two
 * methods can be called from any thread. The handlers are joined on load and left on unload. The
 * click handlers check Global.Status and Global.Downloading, then navigate through MainWindow,
 * call the service, or run the driver-toggle sequence.
 */
using CSharpControls.Wpf;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Service.Configuration;
using Service.Utilities;
using Logger;
using PairingToolGuiClient.Properties;
using System.Diagnostics;

namespace PairingToolGuiClient.Pages
{
    public partial class MainPage : Page
    {
        public MainPage()
        {
            // The Global events are not joined here but in PageLoaded, so that a page that is
            // built but never shown receives no updates.
            InitializeComponent();

        }

        /// <summary>
        /// This handler may be raised off the UI thread. That works because both update methods
        /// marshal their control writes, and Dispatcher.Invoke blocks the raising thread until the
        /// UI thread has run each write.
        /// </summary>
        private void OnApplicationStatusChanged(object sender, EventArgs e)
        {
            UpdateApplicationStatusText();
            UpdateToggleButton();
        }

        private void UpdateApplicationStatusText()
        {
            // The Downloading flag is checked before Status and overrides it. While it is set,
            // only the text changes, and the settings button and the other controls keep the state
            // they last had.
            if (Global.Downloading)
            {
                SetStatusText("Downloading the new version . . .", "#FFCCCCCC");
            }
            else
            {
                // The settings button is shown for every state that isn't a download. Only the
                // suspended-driver case below hides it again.
                this.Dispatcher.Invoke(() =>
                {
                    SettingButton.Visibility = Visibility.Visible;
                });
                if (Global.Status == ApplicationStatus.Deactive)
                {
                    // Either suspended driver state shows the suspension text in place of the
                    // disabled text, and the settings page can't be reached while the driver is
                    // suspended.
                    if (Global.Config.DriverStatus == Config.DriverStatusType.SuspendedInEnableMode ||
                        Global.Config.DriverStatus == Config.DriverStatusType.SuspendedInDisableMode)
                    {
                        SetStatusText("Suspended by Card Reader Driver", "#FFCCCCCC");
                        this.Dispatcher.Invoke(() =>
                        {
                            SettingButton.Visibility = Visibility.Hidden;
                        });
                    }
                    else
                    {
                        SetStatusText(Properties.Resources.DisabledStatus, "#FFCCCCCC");
                    }
                    // In Deactive, the pair and back-to-normal buttons are both disabled and
                    // hidden, whatever the driver status is, and the OBR user label is hidden too.
                    this.Dispatcher.Invoke(() =>
                    {
                        PairBtn.IsEnabled = false;

                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                        BackToNormalModeBtn.IsEnabled = false;
                        BackToNormalModeBtn.Visibility = Visibility.Hidden;
                        PairBtn.Visibility = Visibility.Hidden;
                    });
                }
                else if (Global.Status == ApplicationStatus.ObrReady)
                {
                    // The pair button is hidden but enabled here. The driver check below either
                    // disables both buttons or shows the back-to-normal button as the only action.
                    this.Dispatcher.Invoke(() =>
                    {
                        PairBtn.Visibility = Visibility.Hidden;

                        BackToNormalModeBtn.IsEnabled = true;
                        PairBtn.IsEnabled = true;
                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                    });
                    // In ObrReady, any driver status other than Enabled shows the page as
                    // disabled, with both buttons inactive.
                    if (Global.Config.DriverStatus != Config.DriverStatusType.Enabled)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            BackToNormalModeBtn.Visibility = Visibility.Hidden;
                        });
                        SetStatusText(Properties.Resources.DisabledStatus, "#FFCCCCCC");
                        this.Dispatcher.Invoke(() =>
                        {
                            PairBtn.IsEnabled = false;
                        });
                        this.Dispatcher.Invoke(() =>
                        {
                            BackToNormalModeBtn.IsEnabled = false;
                        });
                    }
                    else
                    {
                        // With the driver enabled, the label depends on the OBR user name. A
                        // non-empty name shows the label as "User: " followed by the name. A null
                        // or empty name shows the text for several users and leaves the label
                        // hidden.
                        this.Dispatcher.Invoke(() =>
                        {
                            BackToNormalModeBtn.Visibility = Visibility.Visible;
                            if (!string.IsNullOrEmpty(Global.Config.OBR.UserName))
                            {
                                ObrUserInfoLable.Visibility = Visibility.Visible;
                                // This call is already on the UI thread, and Dispatcher.Invoke
                                // from the dispatcher's own thread runs its callback at once, so
                                // the nesting doesn't deadlock.
                                SetStatusText("On behalf passkey registration mode", "#FFCCCCCC");
                                ObrUserInfoLable.Text = "User: " + Global.Config.OBR.UserName;
                                ObrUserInfoLable.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFCCCCCC");
                            }
                            else
                            {
                                SetStatusText("Users on behalf passkey registration mode", "#FFCCCCCC");
                            }
                        });
                    }
                }
                else if (Global.Status == ApplicationStatus.Downloading)
                {
                    // The transitional states below only hide the user label and change the text.
                    // The buttons keep the enabled and visible state set by the last full branch.
                    this.Dispatcher.Invoke(() =>
                    {
                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                    });
                    SetStatusText("Downloading the new version . . .", "#FFCCCCCC");
                }
                else if (Global.Status == ApplicationStatus.CheckingThePairedDevice)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                    });
                    SetStatusText("Checking the paired device . . .", "#FFCCCCCC");
                }
                else if (Global.Status == ApplicationStatus.Enabling)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                    });
                    SetStatusText("Enabling . . .", "#FFCCCCCC");
                }
                else if (Global.Status == ApplicationStatus.Disabling)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                    });
                    SetStatusText("Disabling . . .", "#FFCCCCCC");
                }
                else if (Global.Status == ApplicationStatus.Loading)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                    });
                    SetStatusText("Loading . . .", "#FFCCCCCC");
                }
                else
                {
                    // Every status not matched above, Active among them, falls through to here.
                    // The pair button becomes the visible action, and the back-to-normal button is
                    // hidden but left enabled.
                    this.Dispatcher.Invoke(() =>
                    {
                        PairBtn.IsEnabled = true;
                        BackToNormalModeBtn.IsEnabled = true;
                        BackToNormalModeBtn.Visibility = Visibility.Hidden;
                        PairBtn.Visibility = Visibility.Visible;

                        ObrUserInfoLable.Visibility = Visibility.Hidden;
                    });
                    // Only a null device counts as unpaired here. A device with an empty model
                    // still gets the "Paired with " text, which OnPairedDeviceChanged doesn't do.
                    if (Global.Config.PairedDevice == null)
                    {
                        SetStatusText(Properties.Resources.NoSmartphoneStatus, "#FFCCCCCC");
                    }
                    else
                    {
                        // The green used here differs from OnPairedDeviceChanged, which colours
                        // the same text with the resource red, so the colour depends on which path
                        // wrote it last.
                        SetStatusText("Paired with " + Global.Config.PairedDevice.Model, "#00BE4D");
                    }
                }
            }
        }

        /// <summary>
        /// Static, so one semaphore serialises toggle clicks across all MainPage instances. Unlike a
        /// Mutex, it doesn't let the UI thread, which already holds it, in a second time.
        /// </summary>
        private static readonly SemaphoreSlim toggleSemaphore = new SemaphoreSlim(1, 1);

        private void SettingsBtnClick(object sender, RoutedEventArgs args)
        {
            // The same Enabling and Disabling guard is found at the start of each navigation and
            // action handler. It stops the user from leaving the page or starting another call
            // while the toggle sequence runs.
            if (Global.Status == ApplicationStatus.Disabling ||
                Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\n" +
                                "Please wait for the current status change operation to complete before initiating another action.",
                                "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            MainWindow.GoToPage(MainWindow.PageType.Settings);
        }

        private void SettingsBtnMouseEnter(object sender, RoutedEventArgs args)
        {
            // The hover colour comes from the resources, so it must be a string that
            // BrushConverter can parse, or the conversion throws.
            SettingsIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void SettingsBtnMouseLeave(object sender, RoutedEventArgs args)
        {
            SettingsIcon.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("Black");
        }

        private void OnPairedDeviceChanged(object sender, EventArgs args)
        {
            // Only the Active state shows the device. In any other state the status text belongs
            // to UpdateApplicationStatusText, and a device change leaves it alone.
            if (Global.Status == ApplicationStatus.Active)
            {
                // The null-conditional treats a missing device and a device with a null or empty
                // model alike. Both show the no-smartphone text.
                if (string.IsNullOrEmpty(Global.Config.PairedDevice?.Model))
                {
                    SetStatusText(Properties.Resources.NoSmartphoneStatus, "#FFCCCCCC");
                }
                else
                {
                    SetStatusText("Paired with " + Global.Config.PairedDevice.Model, Properties.Resources.DaldaBexNormalRedColor);
                }
            }
        }

        /// <summary>
        /// Every status write goes through here, so the text and its colour change together in one
        /// UI-thread call. BrushConverter parses ARGB strings such as "#FFCCCCCC" and RGB ones such
        /// as "#00BE4D", and it throws on any string it can't parse.
        /// </summary>
        private void SetStatusText(string statusText, string statusColor)
        {
            this.Dispatcher.Invoke(() =>
            {
                StatusLabel.Text = statusText;
                StatusLabel.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(statusColor);
            });
        }

        private void PairBtnClick(object sender, RoutedEventArgs e)
        {
            if (Global.Status == ApplicationStatus.Disabling ||
                Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\n" +
                                "Please wait for the current status change operation to complete before initiating another action.",
                                "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            // The checks run in a fixed order: a status change in progress, then a download, then
            // OBR mode, then internet access. Only the first failing check reports its message.
            if (Global.Downloading)
            {
                MessageBox.Show("Can't pair a device while download is in progress!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            else if (Global.Status == ApplicationStatus.ObrReady)
            {
                MessageBox.Show("Can't pair a device while Pairing Tool is in OBR mode!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            else if (Utils.IsConnectedToInternet())
            {
                // An existing pairing needs confirmation, because going on to the pairing page
                // replaces it. Answering No leaves the page and the current pairing as they are.
                if (Global.Config.PairedDevice != null)
                {
                    if (MessageBox.Show("The earlier-paired smartphone will be unpaired.\nDo you want to continue?",
                                        "DaldaBex Pairing Tool", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                MainWindow.GoToPage(MainWindow.PageType.Pairing);
            }
            else
            {
                MessageBox.Show("You are not connected to internet!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// Leaves OBR mode through the service, then reloads the configs in the background so the
        /// status follows the service.
        /// </summary>
        private void BackToNormalModeBtnClick(object sender, RoutedEventArgs e)
        {
            if (Global.Status == ApplicationStatus.Disabling ||
                Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\n" +
                                "Please wait for the current status change operation to complete before initiating another action.",
                                "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            try
            {
                // DisableOBR runs on the UI thread. If it throws, the reload below isn't scheduled
                // and the catch reports the error. The reload task isn't awaited, so any error
                // that Init throws doesn't reach this catch.
                GrpcClients.ServiceManagerGrpcApi.DisableOBR();
                Task.Run(() => Global.Init(false));
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Failed to leave OBR mode. Error: {0}", ex));
                MessageBox.Show("Failed to leave OBR mode!\nPlease make sure DaldaBex Pairing Tool service is running.\n" +
                    "Error: " + ex.Message, "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// On load the page joins the static Global events, then the toggle is set, then the status
        /// text, the same pair of calls made on every status change but in the opposite order.
        /// </summary>
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            Global.PairedDeviceChangedEventHandler += OnPairedDeviceChanged;
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;
            // The toggle is set up before the status text. The text branches can then override
            // control visibility without the toggle update running afterwards.
            UpdateToggleButton();
            UpdateApplicationStatusText();
        }

        /// <summary>
        /// Leaves the static Global events while the page isn't shown, so they don't keep it alive.
        /// </summary>
        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
            Global.PairedDeviceChangedEventHandler -= OnPairedDeviceChanged;
        }

        /// <summary>
        /// The toggle follows one of three cases, tried in order: a suspended driver, a present OBR
        /// config, and no OBR config. Errors are only logged, so a failure leaves the switch as it
        /// was.
        /// </summary>
        private void UpdateToggleButton()
        {
            try
            {
                // While suspended, the switch is hidden and unchecked, and both text lines carry
                // the instruction. Status isn't consulted at all.
                if (Global.Config.DriverStatus == Config.DriverStatusType.SuspendedInEnableMode ||
                    Global.Config.DriverStatus == Config.DriverStatusType.SuspendedInDisableMode)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ToggleButton.Visibility = Visibility.Hidden;
                        ToggleButton.IsChecked = false;
                        ToggleTxtLine2.Visibility = Visibility.Visible;
                        ToggleTxtLine1.Text = "Unplug the card reader or stop/uninstall Accesskey";
                        ToggleTxtLine2.Text = "to activate Pairing Tool";
                    });
                }
                else if (Global.Config.OBR != null)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ToggleButton.Visibility = Visibility.Visible;
                        ToggleTxtLine2.Visibility = Visibility.Hidden;

                        // With OBR settings present, only Deactive counts as off. Every other
                        // status, transitional ones included, shows the switch as on.
                        if (Global.Status == ApplicationStatus.Deactive)
                        {
                            ToggleButton.IsChecked = false;
                            ToggleTxtLine1.Text = "Enable Pairing Tool";
                        }
                        else
                        {
                            ToggleButton.IsChecked = true;
                            ToggleTxtLine1.Text = "Disable Pairing Tool";
                        }
                    });
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ToggleButton.Visibility = Visibility.Visible;
                        ToggleTxtLine2.Visibility = Visibility.Visible;

                        // Without OBR settings, only Deactive, Active and CheckingThePairedDevice
                        // set the switch. Other statuses, such as Enabling or Loading, keep its
                        // last checked state and text.
                        if (Global.Status == ApplicationStatus.Deactive)
                        {
                            ToggleButton.IsChecked = false;
                            ToggleTxtLine1.Text = Properties.Resources.ToggleTxtDisabledLine1;
                        }
                        else if (Global.Status == ApplicationStatus.Active ||
                                 Global.Status == ApplicationStatus.CheckingThePairedDevice)
                        {
                            ToggleButton.IsChecked = true;
                            ToggleTxtLine1.Text = Properties.Resources.ToggleTxtLine1;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Failed to update the Toggle Button. Error: {0}", ex));
            }
        }

        private void PairBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            PairBtn.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#fff8f8f8");
            PairBtn.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void PairBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            PairBtn.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("White");
            PairBtn.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("Black");
        }

        private void BackToNormalModeBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            BackToNormalModeBtn.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#fff8f8f8");
            BackToNormalModeBtn.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexNormalRedColor);
        }

        private void BackToNormalModeBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            BackToNormalModeBtn.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("White");
            BackToNormalModeBtn.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("Black");
        }

        /// <summary>
        /// When Click fires, the ToggleButton has already flipped IsChecked, so a checked state
        /// here means the user asked to enable the driver.
        /// </summary>
        private async void ToggleBtnClick(object sender, RoutedEventArgs e)
        {
            // The static semaphore is shared by every MainPage instance, so only one toggle
            // sequence runs at a time.
            await toggleSemaphore.WaitAsync();
            try
            {
                // The switch stays disabled with the loading animation shown until the sequence
                // ends, which keeps repeat clicks out in addition to the semaphore.
                ToggleButton.IsEnabled = false;
                ToggleButtonLoadingGif.Visibility = Visibility.Visible;

                if (ToggleButton.IsChecked == true)
                {
                    // The status is set on the UI thread before the driver call. The other
                    // handlers' Enabling guard then takes effect for the whole sequence.
                    Global.Status = ApplicationStatus.Enabling;
                    await Task.Run(() =>
                    {
                        Global.EnableDriver();
                    });

                    // After EnableDriver returns, a fixed 3000 ms wait passes before the switch is
                    // usable again and the status moves to CheckingThePairedDevice. The status it
                    // ends with is left to Global.Init.
                    await Task.Delay(3000);
                    ToggleButtonLoadingGif.Visibility = Visibility.Hidden;
                    ToggleButton.IsEnabled = true;
                    Global.Status = ApplicationStatus.CheckingThePairedDevice;
                    await Task.Run(() =>
                    {
                        Global.Init(false);
                    });
                }
                else
                {
                    // The disable path doesn't reload the configs. After DisableDriver and the
                    // same 3000 ms wait, it sets Deactive itself.
                    Global.Status = ApplicationStatus.Disabling;
                    await Task.Run(() =>
                    {
                        Global.DisableDriver();
                    });

                    await Task.Delay(3000);
                    Global.Status = ApplicationStatus.Deactive;
                    ToggleButtonLoadingGif.Visibility = Visibility.Hidden;
                    ToggleButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the driver calls, the waits or Init comes here. Status may
                // still read Enabling or Disabling at that point, so the reload below is what sets
                // it from the service again.
                Log.Error(string.Format("Error while toggling driver state: {0}", ex));
                MessageBox.Show("Failed to change the application status!\nPlease make sure DaldaBex Pairing Tool service is running.\n" +
                    "Error: " + ex.Message, "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
                // The switch is usable again, and the status follows the service again.
                ToggleButtonLoadingGif.Visibility = Visibility.Hidden;
                ToggleButton.IsEnabled = true;
                await Task.Run(() => Global.Init(false));
            }
            finally
            {
                // The release runs on success and on failure alike. Without it, the next click
                // would wait forever on WaitAsync.
                toggleSemaphore.Release();
            }
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Global.Status == ApplicationStatus.Disabling ||
                Global.Status == ApplicationStatus.Enabling) 
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\n" +
                                "Please wait for the current status change operation to complete before initiating another action.",
                                "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
                return; 
            }
            try
            {
                // The help address comes from the resources. e.Handled is set only when
                // Process.Start succeeds, and a failure is logged without telling the user.
                Process.Start(new ProcessStartInfo(Properties.Resources.HelpUrl));

                e.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to open the help URL. Error: " + ex.Message);
            }
            
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Global.Status == ApplicationStatus.Disabling ||
                Global.Status == ApplicationStatus.Enabling)
            {
                MessageBox.Show("Operation failed!\nApplication status change is in progress.\n" +
                                "Please wait for the current status change operation to complete before initiating another action.",
                                "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }
            // The About page is reached only when no status change is in progress, the same as the
            // settings page.
            MainWindow.GoToPage(MainWindow.PageType.About);
        }

        /// <summary>
        /// The finalizer unsubscribes this page from the static Global events it joined on load.
        /// </summary>
        ~MainPage()
        {
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
            Global.PairedDeviceChangedEventHandler -= OnPairedDeviceChanged;
        }
    }
}
