using PairingToolGuiClient.Pages;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PairingToolGuiClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public enum PageType
        {
            Main,
            Pairing,
            Congrate,
            Settings,
            About,
            Feedback,
            Proxy
        }

        /// <summary>
        /// Raised after each navigation of the frame, on the UI thread.
        /// </summary>
        public static event EventHandler PageChangedEventHandler;

        /// <summary>
        /// The pages reach the frame through the static methods below, so the one window is kept
        /// here.
        /// </summary>
        private static MainWindow _instance;

        public MainWindow()
        {
            _instance = this;
            InitializeComponent();

            PageFrame.Navigate(new MainPage());
        }

        /// <summary>
        /// Each call builds a new page. The pages are also called from worker threads, so the
        /// frame is reached through the Dispatcher.
        /// </summary>
        public static void GoToPage(PageType pageType)
        {
            _instance.Dispatcher.Invoke(() =>
            {
                _instance.PageFrame.Navigate(CreatePage(pageType));
            });
        }

        /// <summary>
        /// With no page to go back to, the main page is shown instead.
        /// </summary>
        public static void GoBack()
        {
            _instance.Dispatcher.Invoke(() =>
            {
                if (_instance.PageFrame.CanGoBack)
                {
                    _instance.PageFrame.GoBack();
                }
                else
                {
                    _instance.PageFrame.Navigate(new MainPage());
                }
            });
        }

        public static void ClearBackHistory()
        {
            _instance.Dispatcher.Invoke(() =>
            {
                while (_instance.PageFrame.RemoveBackEntry() != null)
                {
                }
            });
        }

        private static Page CreatePage(PageType pageType)
        {
            switch (pageType)
            {
                case PageType.Pairing:
                    return new PairingPage();
                case PageType.Congrate:
                    return new Congrate();
                case PageType.Settings:
                    return new SettingsPage();
                case PageType.About:
                    return new About();
                case PageType.Feedback:
                    return new FeedbackPage();
                case PageType.Proxy:
                    return new ProxyPage();
                default:
                    return new MainPage();
            }
        }

        private void PageFrameNavigated(object sender, NavigationEventArgs e)
        {
            PageChangedEventHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
