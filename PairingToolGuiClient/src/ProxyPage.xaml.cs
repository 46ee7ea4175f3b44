/*
 * Edits the proxy settings kept in the local Config file rather than in the service. On load it
 * copies any saved proxy into the radio buttons, text boxes and password box. Save checks that a
 * manual proxy has a host and a numeric port, writes a new ProxyConfig into a freshly loaded
 * Config and returns to the previous page. Back leaves without saving.
 */
using Service.Configuration;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for ProxyPage.xaml
    /// </summary>
    public partial class ProxyPage : Page
    {
        public ProxyPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The proxy lives in config.xml beside the executable, where Service.Utilities.Utils.GetProxy
        /// reads it, not in the config the service sends.
        /// </summary>
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Config.ProxyConfig proxy = Config.Load().Proxy;
                if (proxy == null)
                {
                    // With no proxy saved, the controls keep the defaults the page markup gives
                    // them.
                    return;
                }
                // Each radio button is set on its own, so a Source other than System or Manual
                // leaves both unchecked.
                SystemProxyRadioButton.IsChecked = proxy.Source == Config.ProxySource.System;
                ManualProxyRadioButton.IsChecked = proxy.Source == Config.ProxySource.Manual;
                HostTextBox.Text = proxy.Host;
                PortTextBox.Text = proxy.Port;
                UsernameTextBox.Text = proxy.Username;
                ProxyPasswordBox.Password = proxy.Password;
            }
            catch (Exception ex)
            {
                // A load failure is only logged, and the page stays usable with its defaults.
                Logger.Log.Error("Failed to load the proxy settings. Error: " + ex.Message);
            }
        }

        private void SaveBtnClick(object sender, RoutedEventArgs e)
        {
            bool isManual = ManualProxyRadioButton.IsChecked == true;
            int port;
            // Only a manual proxy is checked. It needs a non-empty host and a port that
            // int.TryParse accepts, such as "8080". The parsed number itself is not kept.
            if (isManual && (string.IsNullOrEmpty(HostTextBox.Text) || !int.TryParse(PortTextBox.Text, out port)))
            {
                MessageBox.Show("A manual proxy needs a host and a numeric port!", "Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            try
            {
                // The file is loaded again first so its other settings are written back unchanged;
                // only Proxy is replaced.
                Config config = Config.Load();
                // Host, port and credentials are stored whatever the source, so PageLoaded shows
                // them again even after System is chosen.
                config.Proxy = new Config.ProxyConfig
                {
                    Source = isManual ? Config.ProxySource.Manual : Config.ProxySource.System,
                    Host = HostTextBox.Text,
                    Port = PortTextBox.Text,
                    Username = UsernameTextBox.Text,
                    Password = ProxyPasswordBox.Password
                };
                config.Save();
                Logger.Log.Info("Proxy settings saved.");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to save the proxy settings. Error: " + ex.Message);
                MessageBox.Show("Failed to save the proxy settings!", "Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                // On failure the page stays open, so the user's entries are not lost.
                return;
            }
            MainWindow.GoBack();
        }

        private void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }
    }
}
