/*
 * Code-behind of the window that holds the pages and the tray icon with its menu. On load it
 * creates the shared NCXAuth, then either resumes a saved session hidden in the tray or shows the
 * login page. Other classes drive the tray from here: ShowPopup for notifications, UpdateMenuState
 * for connection changes, and MenuLoginChange and MenuLogoutChange for the sign-in state. When the
 * app shuts down only explicitly, closing the window only hides it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using H.NotifyIcon.Core;
using tray.Commands;
using tray.Controls;

namespace tray
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the tray icon with its menu, and the window that
    /// shows the pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        public enum BalloonStatusEnum
        {
            INFO,
            UPDATE,
            ERROR
        }

        /// <summary>
        /// The tray icons, keyed "yellowIcon" (logged out), "disconnected" and "connected".
        /// </summary>
        public ResourceDictionary trayIcon => Resources;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Created here, so anything that uses NCXAuth.ncxAuth, such as LoginPage's
            // constructor, must run after this window has loaded.
            NCXAuth.ncxAuth = new NCXAuth();
            if (App.existingSession)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Resuming the previous session.");
                // Only the tray icon stays visible while the session resumes.
                Hide();
                MenuLoginChange();
                // Not awaited, so Loaded returns while the services start.
                _ = NCXAuth.ncxAuth.ResumeSession();
            }
            else
            {
                TrayCommands.ChangeMainWindowSource("/Pages/LoginPage.xaml");
            }
        }

        /// <summary>
        /// With the tray wrapper on, closing only hides the window; the app stays in the tray.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // With any other ShutdownMode the close goes ahead.
            if (Application.Current.ShutdownMode == ShutdownMode.OnExplicitShutdown)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        public void ShowPopup(BalloonStatusEnum status, string message)
        {
            // Invoke lets callers on any thread use this method; on the UI thread it runs the
            // lambda directly.
            Dispatcher.Invoke(() =>
            {
                switch (status)
                {
                    // UPDATE ignores the message argument and always shows the fixed update title
                    // and text.
                    case BalloonStatusEnum.UPDATE:
                        tb.ShowNotification(CommonStrings.NCA_TRAY_UPDATE_AVAILABLE, CommonStrings.NCA_TRAY_UPDATE_MESSAGE, NotificationIcon.Info);
                        break;
                    case BalloonStatusEnum.ERROR:
                        tb.ShowNotification(CommonStrings.NCA_TRAY_NORDARIA_TITLE, message, NotificationIcon.Error);
                        break;
                    default:
                        tb.ShowNotification(CommonStrings.NCA_TRAY_NORDARIA_TITLE, message, NotificationIcon.Info);
                        break;
                }
            });
        }

        /// <summary>
        /// STANDBY is logged out; ACTIVE is connected; IDLED and any other state is disconnected.
        /// </summary>
        public void UpdateMenuState(string state)
        {
            // For example, STANDBY disables both Connect and Disconnect through MenuLogoutChange
            // and shows Login instead of Logout, and ACTIVE enables only Disconnect.
            switch (state)
            {
                case "STANDBY":
                    MenuLogoutChange();
                    tb.IconSource = (ImageSource)trayIcon["yellowIcon"];
                    break;
                case "ACTIVE":
                    menuConnect.IsEnabled = false;
                    menuDisconnect.IsEnabled = true;
                    tb.IconSource = (ImageSource)trayIcon["connected"];
                    break;
                default:
                    menuConnect.IsEnabled = true;
                    menuDisconnect.IsEnabled = false;
                    tb.IconSource = (ImageSource)trayIcon["disconnected"];
                    break;
            }
        }

        /// <summary>
        /// Neither this method nor MenuLoginChange changes the icon; callers such as
        /// UpdateMenuState and InternalErrorLogout set it.
        /// </summary>
        public void MenuLogoutChange()
        {
            menuLogin.Visibility = Visibility.Visible;
            menuLogout.Visibility = Visibility.Collapsed;
            menuConnect.IsEnabled = false;
            menuDisconnect.IsEnabled = false;
        }

        /// <summary>
        /// Leaves Connect and Disconnect as they are; UpdateMenuState enables one of them later.
        /// </summary>
        public void MenuLoginChange()
        {
            menuLogin.Visibility = Visibility.Collapsed;
            menuLogout.Visibility = Visibility.Visible;
        }
    }
}
