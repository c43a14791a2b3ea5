/*
 * Tray context-menu commands that send the main window to the login page or log the user out, plus
 * shared helpers for logging, page navigation, on-site detection and tray lifetime. Login shows
 * the window and navigates through ChangeMainWindowSource. Logout calls NCXAuth on a worker task,
 * then goes back to the UI dispatcher to swap the icon and menu and navigate to the login page.
 * The logger's level and file path are static state guarded by one lock, so startLogger and
 * setLogLevel may run before or between trayLogger calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using tray.Controls;
using System.Windows.Media.Animation;

namespace tray.Commands
{
    public class LoginWindowCommand : CommandBase<LoginWindowCommand>
    {
        public override void Execute(object parameter)
        {
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Context menu login selected.");
            //Grab the taskbar instance to call the change screen function;
            MainWindow mainWindow = GetTaskbarWindow(parameter) as MainWindow;
            mainWindow.ShowInTaskbar = true;
            mainWindow.Visibility = Visibility.Visible;
            TrayCommands.ChangeMainWindowSource("/Pages/LoginPage.xaml");

            // Makes WPF re-query CanExecute on bound commands, so menu item states refresh after
            // the switch.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Enabled only when GetTaskbarWindow returns a window for the given parameter.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            if ( GetTaskbarWindow(parameter) != null)
                return true;
            return false;
        }
    }

    public class LogoutWindowCommand : CommandBase<LogoutWindowCommand>
    {
        public override void Execute(object parameter)
        {
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Context menu logout selected.");
            // The returned task is not awaited, so Execute returns before the logout finishes, and
            // the UI change happens later on the dispatcher.
            Logout();
            CommandManager.InvalidateRequerySuggested();
        }

        public override bool CanExecute(object parameter)
        {
            if (GetTaskbarWindow(parameter) != null)
                return true;
            return false;
        }

        public System.Threading.Tasks.Task Logout()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // When ncxAuth is null the status is null, which fails the SUCCESS check below, so
                // nothing changes on screen.
                AuthenticationStatus? isSuccess = NCXAuth.ncxAuth?.Logout();
                
                // The logout runs on a thread-pool thread, and WPF elements may only be touched
                // from the UI thread, hence the dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow mainWindow = (MainWindow)(System.Windows.Application.Current.MainWindow);

                    // Any other status, including null, leaves the icon, menu and page as they
                    // were.
                    if (isSuccess == AuthenticationStatus.SUCCESS)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Logout was a success, switching menu items \"Logout -> Login\".");
                        mainWindow.tb.IconSource = (System.Windows.Media.ImageSource)mainWindow.trayIcon["yellowIcon"];
                        mainWindow.MenuLogoutChange();
                        mainWindow.Visibility = Visibility.Visible;
                        TrayCommands.ChangeMainWindowSource("/Pages/LoginPage.xaml");
                    }
                });
            });
        }
    }

    public static class TrayCommands
    {
        /// <summary>
        /// Most to least severe; a line is written when its level is at or above the logger's.
        /// </summary>
        public enum LOGLEVEL { FATAL, ERROR, WARN, NOTICE, INFO, DEBUG }

        /// <summary>
        /// A single lock covers both configuration changes and writes, so lines from different
        /// threads never interleave in the file.
        /// </summary>
        private static readonly object logLock = new object();
        // ERROR until a custom level is set, like App.appLogLevel.
        private static LOGLEVEL logLevel = LOGLEVEL.ERROR;
        private static string logFile;

        /// <summary>
        /// A null path logs to the console only.
        /// </summary>
        public static void startLogger(string logFilePath)
        {
            lock (logLock)
            {
                logFile = logFilePath;
            }
        }

        /// <summary>
        /// An unknown level name leaves the current level as it is.
        /// </summary>
        public static void setLogLevel(string level)
        {
            // Matching ignores case, so "debug" works; TryParse also accepts numeric strings,
            // which can yield values outside the enum, and IsDefined rejects those.
            if (Enum.TryParse(level, true, out LOGLEVEL newLevel) && Enum.IsDefined(newLevel))
            {
                lock (logLock)
                {
                    logLevel = newLevel;
                }
            }
        }

        public static void trayLogger(LOGLEVEL level, string message, int code = 0)
        {
            lock (logLock)
            {
                // Larger values are less severe: at level ERROR (1), a NOTICE (3) line has 3 > 1
                // and is dropped, while FATAL (0) is written.
                if (level > logLevel)
                    return;

                // Produces a line such as "2000-01-01 12:00:00.000 NOTICE [0] message".
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{code}] {message}";
                Console.WriteLine(line);
                if (logFile != null)
                {
                    // The file is opened, appended and closed on every call while the lock is
                    // held.
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
            }
        }

        public static void ChangeMainWindowSource(string page)
        {
            // Invoke blocks until the UI thread has run the action, so this may be called from any
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                mainWindow.Visibility = Visibility.Visible;
                // The pack prefix makes a path like "/Pages/LoginPage.xaml" resolve to a resource
                // built into the application.
                mainWindow.frame.Source = new Uri("pack://application:,,," + page);
            });
        }

        /// <summary>
        /// On-site means behind a service gateway: an up interface holds an IPv4 address in the
        /// same subnet, by that interface's mask, as a known gateway.
        /// </summary>
        public static bool CheckOnSite()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    byte[] address = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                    foreach (App.ServiceGateway gateway in App.service_gateways)
                    {
                        // Gateway entries whose gateway_ip is not a valid IPv4 address are skipped
                        // rather than throwing.
                        if (!IPAddress.TryParse(gateway.gateway_ip, out IPAddress gatewayAddress) ||
                            gatewayAddress.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        byte[] gatewayBytes = gatewayAddress.GetAddressBytes();
                        if (Enumerable.Range(0, 4).All(i => (address[i] & mask[i]) == (gatewayBytes[i] & mask[i])))
                        {
                            trayLogger(LOGLEVEL.NOTICE, $"On-site: {unicast.Address} shares a subnet with gateway {gateway}");
                            return true;
                        }
                    }
                }
            }
            // Also reached when no interface is up or App.service_gateways is empty.
            return false;
        }

        /// <summary>
        /// The app lives in the notification area: closing the main window hides it instead of
        /// ending the app.
        /// </summary>
        public static void InitializeTrayWrapper()
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        /// <summary>
        /// Disposes the tray icon so no dead icon stays in the notification area.
        /// </summary>
        public static void ShutdownTrayWrapper()
        {
            (Application.Current.MainWindow as MainWindow)?.tb?.Dispose();
        }
    }
}
