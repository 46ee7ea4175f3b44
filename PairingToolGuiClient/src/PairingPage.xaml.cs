/*
 * Runs a WPF page that shows a pairing QR code and then asks a server whether a new device has
 * been paired. On load, a background task builds an Api client from Global.Config and records the
 * last paired device as a baseline. It then fetches a QR link, renders it to a frozen bitmap,
 * shows it and starts a 120-second timer. When the timer fires, the code is hidden and a reload
 * button appears. Pressing Next fetches the last paired device again, and a PairedTime that
 * differs from the baseline counts as success. That device is then saved over gRPC and copied into
 * the global config. Most failures show a message box and navigate back or to the main page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using ServerApi;
using Service.Configuration;
using Device = ServiceManagerGRPC.Device;
using Service.Utilities;
using System.Timers;
using FontAwesome.WPF;
using System.Windows.Media.Animation;
using System.IO;
using QRCoder;
using Logger;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for PairingPage.xaml
    /// </summary>
    public partial class PairingPage : Page
    {
        /// <summary>
        /// Baseline captured on each load; NextBtnClick compares its PairedTime with the server's
        /// current answer to tell a new pairing from the earlier one. It is null before loading or
        /// when the server reports no device.
        /// </summary>
        private ServerApi.Device? lastDevice = null;
        /// <summary>
        /// 120000 ms is 120 seconds, the time a shown QR code stays on screen before it is hidden.
        /// </summary>
        private const ulong RELOAD_QR_TIMEOUT_MS = 120000;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, which is
        /// why its handler goes through the Dispatcher.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Created anew by every PageLoaded call; UpdateQR and NextBtnClick use it, so both depend
        /// on PageLoaded having run first.
        /// </summary>
        private Api _api;

        public PairingPage()
        {
            // Register to main window page changed event
            MainWindow.PageChangedEventHandler += new EventHandler(OnPageChanged);

            InitializeComponent();

            // The timer is only configured here; ShowQR starts it once a QR image is actually
            // visible.
            _timer = new System.Timers.Timer();
            _timer.Elapsed += OnTimerTimeoutEvent;
            _timer.Interval = RELOAD_QR_TIMEOUT_MS; // 120 seconds
        }

        /// <summary>
        /// Triggered when the timer ends
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnTimerTimeoutEvent(Object source, ElapsedEventArgs e)
        {
            // Stopping first makes each started timer fire once, although a System.Timers.Timer
            // repeats by default.
            _timer.Stop();

            
            // Hides the expired code and disables Next so the user cannot confirm against it;
            // ReloadBtn restarts the whole load sequence.
            this.Dispatcher.Invoke(() =>
            {
                NextBtn.IsEnabled = false;
                QRCodeGif.Visibility = Visibility.Hidden;
                QRCodeImage.Visibility = Visibility.Hidden;
                ScanningStack.Visibility = Visibility.Visible;
                ErrorStack.Visibility = Visibility.Hidden;
                ReloadBtn.Visibility = Visibility.Visible;
            });            
        }

        /// <summary>
        /// Triggered when the main window page changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnPageChanged(object sender, EventArgs args)
        {
        }

        #region Private real implementation methods
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Both status images are decoded at 500 by 500 pixels from application resources.
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri("pack://application:,,,/Resources/Error.png");
            img.DecodePixelWidth = 500;
            img.DecodePixelHeight = 500;
            img.EndInit();
            FailImage.Source = img;

            img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri("pack://application:,,,/Resources/Reload.png");
            img.DecodePixelWidth = 500;
            img.DecodePixelHeight = 500;
            img.EndInit();
            TimeoutImage.Source = img;
            // Disables Next and Cancel until ShowQR enables them again.
            ShowLoading();
            // Network calls run off the UI thread; the helpers below marshal their control updates
            // through the Dispatcher.
            Task.Run(() =>
            {
                try
                {
                    _api = new Api(Global.Config.IdmpServerAddress, Global.Config.BaseUrlAddress, Global.Config.ServerType, Global.Config.Token, Utils.GetProxy(), false);
                    // Read before the QR is shown, so a pairing made by scanning it should carry a
                    // different PairedTime.
                    lastDevice = _api.GetLastPairedDevice();
                    Log.Info($"Last paired device is: {lastDevice}");
                    ReloadQRImage();
                }
                catch (Exception ex)
                {
                    Log.Error("Can't get paired device " + ex.Message);

                    // Reached when building the Api, reading the baseline or an unhandled part of
                    // ReloadQRImage throws; UpdateQR handles its own errors.
                    MessageBox.Show("Something went wrong!" +
                        "\nPlease check your connection and try again.",
                        "DaldaBex Pairing Tool",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                    try
                    {
                        // The next PageLoaded builds the Api from Global.Config, so refreshing it
                        // here lets a retry use updated settings.
                        PairingToolGuiClient.Utilities.Utils.UpdateGlobalConfigs();
                    }
                    catch (Exception exp)
                    {
                        Log.Error("Failed to update the global configurations. Error: " + exp.Message);
                    }

                    MainWindow.GoToPage(MainWindow.PageType.Main);
                }
            });
        }

        /// <summary>
        /// Saves the device through the gRPC service. Only a successful response updates
        /// Global.Config.PairedDevice and moves to the Congrate page. A false success flag or an
        /// exception leaves the config as it was and goes back.
        /// </summary>
        private void PairSuccessed(Device device)
        {
            _timer.Stop();

            try
            {
                var response = GrpcClients.ServiceManagerGrpcApi.UpdateDeviceInfo(device);
                if (!response.success)
                {
                    MessageBox.Show("Failed to save the new device information!",
                        "DaldaBex Pairing Tool",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                    MainWindow.GoBack();
                    return;
                }
                    

                // Replaces any earlier paired device with a new object holding three of the
                // fields; PairedAt is not copied.
                Global.Config.PairedDevice = new Config.Device();
                Global.Config.PairedDevice.DeviceID = device.DeviceID;
                Global.Config.PairedDevice.Name = device.Name;
                Global.Config.PairedDevice.Model = device.Model;

                MainWindow.GoToPage(MainWindow.PageType.Congrate);
            }
            catch (Exception e)
            {
                Log.Error("Failed save the new device information. Error: " + e.Message);
                MessageBox.Show("Failed to save the new device information!",
                        "DaldaBex Pairing Tool",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                MainWindow.GoBack();
            }
        }

        /// <summary>
        /// Puts the page in its waiting state: spinner shown, QR hidden, Next and Cancel disabled.
        /// </summary>
        private void ShowLoading()
        {
            this.Dispatcher.Invoke(() =>
            {
                NextBtn.IsEnabled = false;
                CancelBtn.IsEnabled = false;
                QRCodeGif.Visibility = Visibility.Visible;
                QRCodeImage.Visibility = Visibility.Hidden;
                ScanningStack.Visibility = Visibility.Visible;
                ErrorStack.Visibility = Visibility.Hidden;
                ReloadBtn.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Returns the QR link, or null after warning the user and navigating back; ReloadQRImage
        /// treats null as a signal to stop. All exceptions are caught here without logging.
        /// </summary>
        private string? UpdateQR()
        {
            try
            {
                return _api.GetNewQrCode();
            }
            catch
            {
                MessageBox.Show("Something went wrong. Please check your internet connection and try again.",
                        "DaldaBex Pairing Tool",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                try
                {
                    PairingToolGuiClient.Utilities.Utils.UpdateGlobalConfigs();
                }
                catch (Exception exp)
                {
                    Log.Error("Failed to update the global configurations. Error: " + exp.Message);
                }

                MainWindow.GoBack();
                return null;
            }
        }

        /// <summary>
        /// Renders the link to a System.Drawing bitmap, then converts it into a WPF BitmapImage
        /// through PNG bytes held in memory.
        /// </summary>
        private BitmapImage? MakeQRImage(string qrLink)
        {
            try
            {
                using (var qrGenerator = new QRCodeGenerator())
                {
                    // A null link returns null with no message, so the load chain stops silently.
                    if (qrLink == null)
                        return null;
                    // ECC level Q lets the code still scan when part of it is damaged. GetGraphic(20)
                    // draws each module 20 pixels wide. The code, its data and the bitmap are
                    // disposed once the PNG has been decoded.
                    using (var qrCode = new QRCode(qrGenerator.CreateQrCode(qrLink, QRCodeGenerator.ECCLevel.Q)))
                    using (var qrCodeBitmap = qrCode.GetGraphic(20))
                    using (MemoryStream memory = new MemoryStream())
                    {
                        // Rewinding after Save lets the WPF decoder read the PNG from its first
                        // byte.
                        qrCodeBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                        memory.Position = 0;
                        BitmapImage bitmapimage = new BitmapImage();
                        bitmapimage.BeginInit();
                        bitmapimage.StreamSource = memory;
                        // OnLoad decodes the whole stream during EndInit, so the using block can
                        // dispose the MemoryStream after the image is returned.
                        bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapimage.EndInit();
                        // The image is built on a background task; freezing it lets the UI thread
                        // use it.
                        bitmapimage.Freeze();
                        return bitmapimage;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to make the QR code image. Error: " + e.Message);
                

                MessageBox.Show("Something went wrong. Please try again.",
                        "DaldaBex Pairing Tool",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                MainWindow.GoBack();

                return null;
            }
        }

        /// <summary>
        /// Swaps the page from loading to showing the code, re-enables both buttons and starts the
        /// expiry countdown.
        /// </summary>
        private void ShowQR(BitmapImage image)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    QRCodeImage.Source = image;
                    // Starting here means the 120 seconds count only time the code is visible, not
                    // download or render time.
                    _timer.Start();
                    NextBtn.IsEnabled = true;
                    CancelBtn.IsEnabled = true;
                    QRCodeGif.Visibility = Visibility.Hidden;
                    QRCodeImage.Visibility = Visibility.Visible;
                    ScanningStack.Visibility = Visibility.Visible;
                    ErrorStack.Visibility = Visibility.Hidden;
                    ReloadBtn.Visibility = Visibility.Hidden;
                });
            }
            catch (Exception e)
            {
                Log.Error("Failed to show the QR code image. Error: " + e.Message);

                MessageBox.Show("Something went wrong. Please try again.",
                        "DaldaBex Pairing Tool",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                MainWindow.GoBack();
            }
        }

        /// <summary>
        /// Each step reports its own failure and returns null, so this chain only has to stop at
        /// the first null.
        /// </summary>
        private void ReloadQRImage()
        {
            var qrLink = UpdateQR();
            if (qrLink == null)
                return;
            var image = MakeQRImage(qrLink);
            if (image == null)
                return;
            ShowQR(image);
        }

        #endregion

        #region Interface events
        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            // Navigate to home page manually
            _timer.Stop();
            // The timer is stopped first so a pending timeout cannot update this page after
            // leaving it.
            MainWindow.GoToPage(MainWindow.PageType.Main);
        }

        /// <summary>
        /// Runs on the UI thread and resumes there after the await, so controls are set directly.
        /// Being async void, any exception must be caught here.
        /// </summary>
        private async void NextBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NextButtonLoadingGif.Visibility = Visibility.Visible;
                NextBtn.IsEnabled = false;
                // Stops the countdown so the QR is not hidden while the server check is pending.
                _timer.Stop();

                var pairedDevice = await Task.Run(() => _api.GetLastPairedDevice());

                // Failure when no device is returned or its PairedTime equals the baseline's.
                // Example: baseline T1, server still says T1, so nothing new was paired. If no
                // baseline existed, lastDevice?.PairedTime is null, so any device with a non-null
                // PairedTime counts as new.
                if (pairedDevice == null || pairedDevice?.PairedTime == lastDevice?.PairedTime)
                {
                    QRCodeGif.Visibility = Visibility.Hidden;
                    QRCodeImage.Visibility = Visibility.Hidden;
                    ScanningStack.Visibility = Visibility.Hidden;
                    // Shows the error panel and leaves the timer stopped; its try-again button
                    // reloads the page.
                    ErrorStack.Visibility = Visibility.Visible;
                    ReloadBtn.Visibility = Visibility.Hidden;
                }
                else
                {
                    // PairedAt records the local time of this check, not the server's PairedTime.
                    PairSuccessed(new Device{ DeviceID = pairedDevice?.Id, Model = pairedDevice?.Model, PairedAt = DateTime.Now.ToString(), Name = pairedDevice?.Name});
                }
                
                // Also runs after PairSuccessed, even when that call has already navigated away.
                NextButtonLoadingGif.Visibility = Visibility.Hidden;
                NextBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed finalize the pairing process. Error: " + ex.Message);
                MessageBox.Show("Something went wrong. Please check your internet connection and try again.",
                        "DaldaBex Pairing Tool",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                MainWindow.GoBack();
            }
        }

        private void TryAgainBtnClick(object sender, RoutedEventArgs e)
        {
            // Reruns the full load: a new Api, a fresh baseline and a new QR code.
            PageLoaded(this, null);
        }

        private void ReloadQrBtnClick(object sender, RoutedEventArgs e)
        {
            // Same full reload, so a device paired before this click becomes the new baseline.
            PageLoaded(this, null);
        }
        #endregion
    }
}
