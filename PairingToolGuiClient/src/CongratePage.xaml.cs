/*
 * Final page of the flow: shows a tick image, and its Done button opens the configured server's
 * delegated-authentication address in the default browser, then clears the navigation history and
 * shuts down the application.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for CongratePage.xaml
    /// </summary>
    public partial class Congrate : Page
    {
        public Congrate()
        {
            InitializeComponent();
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Draw tick image
            BitmapImage TickIcon = new BitmapImage();
            // Properties set between BeginInit and EndInit take effect together, so the image is
            // decoded straight to 500 by 500 pixels.
            TickIcon.BeginInit();
            TickIcon.UriSource = new Uri("pack://application:,,,/Resources/Tick.png");
            TickIcon.DecodePixelWidth = 500;
            TickIcon.DecodePixelHeight = 500;
            TickIcon.EndInit();
            TickImage.Source = TickIcon;
        }

        private void DoneBtnClick(object sender, RoutedEventArgs e)
        {
            // Uses Global.Config without a null check, so the config must be loaded before this
            // page is reached.
            Process.Start(new ProcessStartInfo(Global.Config.SkmServerAddress + "/auth/adminiStrator/delegatedAuthenticate"));

            // Delete history and close this app
            MainWindow.ClearBackHistory();
            Application.Current.Shutdown();
        }
    }
}
