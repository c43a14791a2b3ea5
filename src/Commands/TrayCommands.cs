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

            CommandManager.InvalidateRequerySuggested();
        }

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
            // The returned task is not awaited, so the requery below can run before sign-out
            // finishes.
            Logout();
            CommandManager.InvalidateRequerySuggested();
        }

        public override bool CanExecute(object parameter)
        {
            if (GetTaskbarWindow(parameter) != null)
                return true;
            return false;
        }

        /// <summary>
        /// Sign-out runs on a worker thread; WPF elements belong to the UI thread, so window
        /// changes go through the dispatcher.
        /// </summary>
        public System.Threading.Tasks.Task Logout()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                NCXAuth ncxAuth = NCXAuth.ncxAuth;

                // A null ncxAuth leaves isSuccess null, which fails the SUCCESS check below, so
                // the window stays as it was.
                AuthenticationStatus? isSuccess = ncxAuth?.Logout();
                
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow mainWindow = (MainWindow)(System.Windows.Application.Current.MainWindow);

                    // Only a successful logout switches to the yellow icon, the login menu and the
                    // login page; any other status changes nothing.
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
}
