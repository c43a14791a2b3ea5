/*
 * Login page code-behind. It prefills the ZTNI saved in the config file, registers itself with
 * NCXAuth, and on the button runs Authenticate and shows the outcome. It can also reveal an update
 * notice and opens the download link in the browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using tray.Commands;
using tray.Controls;

namespace tray.Pages
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml: asks for the Zero Trust Network Identifier and signs
    /// the user in.
    /// </summary>
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
            // Left empty when no config or accounts origin has been saved yet.
            ztniTextBox.Text = App.netCloudClientJson?.accountsOrigin?.ztni ?? string.Empty;
            // Needs NCXAuth.ncxAuth, which MainWindow creates when it loads.
            NCXAuth.ncxAuth.authPage = this;
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces are dropped, so an entry of only spaces counts as empty.
            string ztni = ztniTextBox.Text.Trim();
            if (string.IsNullOrEmpty(ztni))
            {
                statusText.Text = CommonStrings.NCA_TRAY_ZTNA_ID_INVALID;
                return;
            }

            // The button stays disabled while the browser sign-in runs, which can take up to 5
            // minutes, so a second sign-in cannot start meanwhile.
            loginButton.IsEnabled = false;
            statusText.Text = CommonStrings.NCA_TRAY_AUTHENTICATING + " " + ztni;
            AuthenticationStatus status = await NCXAuth.ncxAuth.Authenticate(ztni);
            loginButton.IsEnabled = true;

            switch (status)
            {
                case AuthenticationStatus.SUCCESS:
                    statusText.Text = CommonStrings.NCA_TRAY_AUTH_SUCCESS;
                    // After a successful sign-in only the tray icon remains visible.
                    Application.Current.MainWindow.Hide();
                    break;
                case AuthenticationStatus.CANCELLED:
                    statusText.Text = CommonStrings.NCA_TRAY_AUTH_CANCELLED;
                    break;
                // FAILED and ERROR both end up here.
                default:
                    statusText.Text = CommonStrings.NCA_TRAY_AUTH_FAILED + " " + CommonStrings.NCA_TRAY_TRY_AGAIN;
                    break;
            }
        }

        /// <summary>
        /// Reached from the config poll's thread, so the change goes through the dispatcher.
        /// </summary>
        public void DisplayUpdate()
        {
            Dispatcher.Invoke(() => updateText.Visibility = Visibility.Visible);
        }

        private void DownloadLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(NCXAuth.downloadUrl) { UseShellExecute = true });
        }
    }
}
