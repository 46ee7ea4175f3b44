/*
 * Feedback form that binds to itself: Description and Email raise PropertyChanged so the XAML
 * bindings stay current. Send checks connectivity on the UI thread, then runs SendFeedBack on the
 * thread pool. That method rejects an empty description, switches the button into a "Sending"
 * state through the Dispatcher, and blocks until FeedbackSendingManager finishes. It then goes
 * back a page and restores the button; on an exception it restores the button and stays on the
 * page. Each time the page loads it clears the description.
 */
using Logger;
using PairingToolGuiClient.Utilities;
using Service.Utilities;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PairingToolGuiClient.Pages
{
    /// <summary>
    /// Interaction logic for FeedbackPage.xaml
    /// </summary>
    public partial class FeedbackPage : Page, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _description;
        private string _email;
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                OnPropertyChanged("Email");
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool IsBug = false, IsSuggestion, NeedLog = false;

        public FeedbackPage()
        {
            // Set before InitializeComponent so bindings created while the XAML loads resolve
            // against this page.
            DataContext = this;
            InitializeComponent();
        }

        private void SendBtnClick(object sender, RoutedEventArgs e)
        {
            if (Service.Utilities.Utils.IsConnectedToInternet())
            {
                Task.Run(() => SendFeedBack());
                return;
            }
            MessageBox.Show("You are not connected to internet!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void SendFeedBack()
        {
            try
            {
                // Null and "" are both rejected; the button is disabled while the message box is
                // open and enabled again afterwards.
                if (string.IsNullOrEmpty(Description))
                {
                    this.Dispatcher.Invoke(() => SendButton.IsEnabled = false);
                    MessageBox.Show("Description can't be empty!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.Dispatcher.Invoke(() => SendButton.IsEnabled = true);
                    return;
                }
                // Each UI change goes through the Dispatcher because this method runs on a
                // thread-pool thread.
                this.Dispatcher.Invoke(() => SendFeedbackButtonLoadingGif.Visibility = Visibility.Visible);
                this.Dispatcher.Invoke(() => SendButton.IsEnabled = false);
                this.Dispatcher.Invoke(() => SendFeedbackButtonCustomContent.Text = "Sending");
                // Wait blocks the worker thread until sending ends; a failure surfaces as an
                // exception caught below.
                FeedbackSendingManager.SendFeedback(Global.Config.AppID, Email, Description, true, true).Wait();

                // Navigation happens before the button reset and success message below, so those
                // follow on the previous page.
                MainWindow.GoBack();
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to send feedback. Error: {ex.Message}");
                MessageBox.Show("Failed to send feedback. Please check your internet connection and try again.", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.Dispatcher.Invoke(() => SendFeedbackButtonLoadingGif.Visibility = Visibility.Hidden);
                this.Dispatcher.Invoke(() => SendButton.IsEnabled = true);
                this.Dispatcher.Invoke(() => SendFeedbackButtonCustomContent.Text = "Send feedback");
                return;
            }
            this.Dispatcher.Invoke(() => SendFeedbackButtonLoadingGif.Visibility = Visibility.Hidden);
            this.Dispatcher.Invoke(() => SendButton.IsEnabled = true);
            this.Dispatcher.Invoke(() => SendFeedbackButtonCustomContent.Text = "Send feedback");
            Log.Error("Feedback sent successfully.");
            MessageBox.Show("Successfully sent feedback!", "DaldaBex Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Clears only Description, so a revisit starts with an empty message while Email keeps
            // its last value.
            this.Dispatcher.Invoke(() =>
            {
                Description = null;
                return;
            });
        }
    }
}
