/*
 * Context-menu commands that switch the gateway connection on or off. Each Execute logs the
 * choice, calls its routine with both the service call and the popup turned on, and then asks WPF
 * to requery CanExecute. The routines tell the service over IPC when asked to, set NCXAuth's
 * connection status, and update the tray menu and icon on the UI thread through the dispatcher.
 * Connect runs on the caller's thread, while Disconnect does its work on a thread-pool task.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using tray.Controls;

namespace tray.Commands
{
    public class ConnectCommand : CommandBase<ConnectCommand>
    {
        public override void Execute(object parameter)
        {
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Context menu connect selected.");
            Connect(true, true);
            // Makes WPF re-evaluate CanExecute. The menu items' enabled state is set separately,
            // in UpdateMenuState.
            CommandManager.InvalidateRequerySuggested();
        }

        public override bool CanExecute(object parameter)
        {
            // True whenever a window is found for the parameter, so the result does not depend on
            // the connection state.
            return GetTaskbarWindow(parameter) != null;
        }

        /// <summary>
        /// sendToService is false when the service itself reported the connection.
        /// </summary>
        public static void Connect(bool sendToService, bool showPopup)
        {
            // The ?. skips the IPC call when there is no client, but the local status and the menu
            // still change.
            if (sendToService)
            {
                ((App)Application.Current).ipcClient?.connectClient();
            }
            NCXAuth.ncxAuth.connectionStatus = ConnectionStatus.CONNECTED;
            // Clearing this flag makes later polled configs go to the service as active configs
            // rather than as disconnected (IDLED) ones.
            NCXAuth.restartedAsDisconnected = false;

            // Invoke blocks until the UI work has run. The menu items and the tray icon belong to
            // the UI thread, and Connect can be reached from other threads.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                mainWindow.UpdateMenuState("ACTIVE");
                if (showPopup)
                {
                    mainWindow.ShowPopup(MainWindow.BalloonStatusEnum.INFO, CommonStrings.NCA_TRAY_GATEWAY_CONNECTING);
                }
            });
        }
    }

    public class DisconnectCommand : CommandBase<DisconnectCommand>
    {
        public override void Execute(object parameter)
        {
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Context menu disconnect selected.");
            // The returned Task is not awaited, so Execute returns, and the requery below runs,
            // before the service is told and before the menu changes.
            Disconnect(true, true);
            CommandManager.InvalidateRequerySuggested();
        }

        public override bool CanExecute(object parameter)
        {
            return GetTaskbarWindow(parameter) != null;
        }

        /// <summary>
        /// sendToService is false when the service itself reported the disconnection.
        /// </summary>
        public Task Disconnect(bool sendToService, bool showPopup)
        {
            return Task.Run(() =>
            {
                if (sendToService)
                {
                    ((App)Application.Current).ipcClient?.disconnectClient();
                }
                // Unlike Connect, this leaves restartedAsDisconnected unchanged.
                NCXAuth.ncxAuth.connectionStatus = ConnectionStatus.DISCONNECTED;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                    mainWindow.UpdateMenuState("IDLED");
                    if (showPopup)
                    {
                        mainWindow.ShowPopup(MainWindow.BalloonStatusEnum.INFO, CommonStrings.NCA_TRAY_GATEWAY_DISCONNECTED);
                    }
                });
            });
        }
    }
}
