/*
 * Keeps a TCP link to a local service and runs a framed read loop. Each frame is a 12-byte header
 * (marker, message type, payload size) followed by a payload, which HandleMessage decodes into
 * typed events. EventHandlers wires those events to tray actions: App state and menu updates,
 * service start and stop through the coordinator, and replies sent back through SendMessage. When
 * the link drops, ReconnectAsync sets the awaiting-recovery flag, arms a two-minute logout timer,
 * retries with backoff and then launches a status probe; a get_config command, a qualifying probe
 * answer or ClearServiceRecoveryState clears the flag, and gateway-state UI updates are deferred
 * while it is set. Connect must run before ProcessMessagesAsync because the loop reads _stream
 * without opening it, and EventHandlers must run once or the events reach only the probe's
 * temporary handler.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using tray.Controls;
using tray.Services;
using posture_lib;

namespace tray.Commands
{
    public class tray_ipc_client_thread : IDisposable
    {
        /// <summary>
        /// Replaced on every Connect. ReconnectAsync closes the old client and stream before
        /// calling Connect, and Close shuts both down.
        /// </summary>
        private TcpClient _client;
        private NetworkStream _stream;
        private readonly string _server;
        private readonly int _port;
        /// <summary>
        /// Set true by ProcessMessagesAsync and false by Close. Both the read loop and the
        /// reconnect retry loop stop once it is false.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Guards the suspend and resume transitions and the public getter. HandleMessage reads the
        /// volatile field directly, without this lock.
        /// </summary>
        private readonly object _suspendLock = new object();
        /// <summary>
        /// Serialises stream writes from the handler tasks, the probe task and callers of the
        /// public send methods.
        /// </summary>
        private readonly object _writeLock = new object();
        private readonly IWebServiceStateCoordinator _coordinator;
        /// <summary>
        /// True from the start of ReconnectAsync until one of these happens: get_config arrives, a
        /// probe gets an established state, ClearServiceRecoveryState runs, or the two-minute
        /// timeout fires. While it is true, gateway-state events are only logged and App state and
        /// the menu stay unchanged.
        /// </summary>
        private volatile bool _awaitingServiceRecovery = false;
        /// <summary>
        /// Cancels the pending two-minute logout task. A new source is made each reconnect cycle,
        /// and the field is set to null when recovery clears.
        /// </summary>
        private System.Threading.CancellationTokenSource _recoveryTimeoutCts;
        /// <summary>
        /// Holds the most recent probe task started after a successful reconnect.
        /// </summary>
        private Task _recoveryProbeTask;
        /// <summary>
        /// When true, HandleMessage drops every incoming message after the session check.
        /// </summary>
        private volatile bool _isProcessingSuspended = false;

        /// <summary>
        /// Raised by HandleMessage for CONNECT_CLIENT and GATEWAY_STATE frames.
        /// ProbeServiceRecoveryAsync also attaches a temporary handler here while it waits for its
        /// status answer.
        /// </summary>
        public event Action<int> OnGatewayStateChanged;
        /// <summary>
        /// Raised with the UTF-8 command text decoded from a length-prefixed TRAY_COMMAND payload.
        /// </summary>
        public event Action<string> OnTrayCommand;
        public event Action<string> OnDiagnosticData;
        public event Action<string> OnOSQueryResponse;
        public event Action<string> OnConnectedIP;
        public event Action<string, string, int, int> OnDisplayMessage;  // title, body, type, timeout

        /// <summary>
        /// Reads the flag under the same lock that SuspendProcessing and ResumeProcessing use.
        /// </summary>
        public bool IsProcessingSuspended
        {
            get
            {
                lock (_suspendLock)
                {
                    return _isProcessingSuspended;
                }
            }
        }

        /// <summary>
        /// Only stores settings and fails fast on a null coordinator. No socket is opened until
        /// Connect is called.
        /// </summary>
        public tray_ipc_client_thread(IWebServiceStateCoordinator coordinator, string server = "127.0.0.1", int port = 47111)
        {
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
            _server = server;
            _port = port;
            _isRunning = false;
            _isProcessingSuspended = false;
        }

        /// <summary>
        /// Suspends IPC message processing. Called when session is locked or in background.
        /// </summary>
        public void SuspendProcessing()
        {
            lock (_suspendLock)
            {
                // The check makes repeated calls harmless, and only the actual transition is
                // logged.
                if (!_isProcessingSuspended)
                {
                    _isProcessingSuspended = true;
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "IPC message processing suspended (session locked or in background)");
                }
            }
        }

        /// <summary>
        /// Resumes IPC message processing. Called when session is unlocked or becomes active console session.
        /// </summary>
        public void ResumeProcessing()
        {
            lock (_suspendLock)
            {
                // Mirrors SuspendProcessing: a resume while already running does nothing and logs
                // nothing.
                if (_isProcessingSuspended)
                {
                    _isProcessingSuspended = false;
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "IPC message processing resumed (session unlocked or became active console)");
                }
            }
        }

        /// <summary>
        /// Public entry for the console-connect path. It has no effect unless a reconnect has set
        /// the awaiting flag.
        /// </summary>
        public void ClearServiceRecoveryState()
        {
            ClearAwaitingServiceRecovery("Clearing service recovery state on console connect");
        }

        /// <summary>
        /// Does nothing when the flag is already clear. Otherwise it cancels the timeout source, so
        /// the pending Task.Delay throws TaskCanceledException and the forced logout never runs.
        /// </summary>
        private void ClearAwaitingServiceRecovery(string logMessage)
        {
            if (_awaitingServiceRecovery)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, logMessage);
                _awaitingServiceRecovery = false;
                _recoveryTimeoutCts?.Cancel();
                _recoveryTimeoutCts = null;
            }
        }

        /// <summary>
        /// Gates every message type in HandleMessage, not only state updates. It prefers the
        /// running App instance's flag, falls back to the static console check when the current
        /// Application is not an App, and returns true if either check throws.
        /// </summary>
        internal bool ShouldProcessTUNStateUpdate()
        {
            try
            {
                // Check if this is the active console session
                var app = System.Windows.Application.Current as App;
                if (app != null)
                {
                    return app.IsActiveConsoleSession;
                }

                // Fallback: Check console session status directly
                return App.CheckIsActiveConsoleSession();
            }
            catch (Exception ex)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.WARN, "Could not determine active console status, defaulting to process: " + ex.Message);
                return true; // Err on the side of processing during error conditions
            }
        }

        /// <summary>
        /// Maps gateway state numbers to the names used in logs and stored in App.current_state.
        /// Any value outside the eight cases becomes UNKNOWN, and that text is what the state
        /// handler then stores.
        /// </summary>
        private string GatewayStateString(int state)
        {
            switch (state)
            {
                case (int)GatewayState.GATEWAY_STANDBY:
                    { return "STANDBY"; }

                case (int)GatewayState.GATEWAY_INACTIVE:
                    { return "INACTIVE"; }

                case (int)GatewayState.GATEWAY_ACTIVE:
                    { return "ACTIVE"; }

                case (int)GatewayState.GATEWAY_REPAIRING:
                    { return "REPAIRING"; }

                case (int)GatewayState.GATEWAY_IDLED:
                    { return "IDLED"; }

                case (int)GatewayState.GATEWAY_AWAITING_CONFIG:
                    { return "AWAITING_CONFIG"; }

                case (int)GatewayState.GATEWAY_SUSPENDED:
                    { return "SUSPENDED"; }

                case (int)GatewayState.GATEWAY_TERMINATED:
                    { return "TERMINATED"; }

                default:
                    { return "UNKNOWN"; }
            }
        }

        /// <summary>
        /// Each call attaches another full set of handlers, so a second call would make every event
        /// run twice. It is meant to be called once, before the read loop starts.
        /// </summary>
        public void EventHandlers()
        {
            // Runs on the read-loop thread, because HandleMessage invokes the event synchronously.
            OnGatewayStateChanged += (state) =>
            {
                var stateString = GatewayStateString(state);
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "OnGatewayStateChanged: " + stateString);

                // Defer UI changes while awaiting service recovery (get_config).
                if (_awaitingServiceRecovery)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Deferring UI update for " + stateString + " - awaiting service recovery (get_config)");
                    return;
                }

                // App.current_state is set before the property-change notification and the menu
                // update, because UpdateMenuState reads it back from App.current_state.
                App.current_state = stateString;
                // The service has spoken again - any driver error suppression is stale.
                App.SetDriverErrorOverride(false);
                // ACTIVE, IDLED and STANDBY drop any resilience override.
                if (state == (int)GatewayState.GATEWAY_ACTIVE || state == (int)GatewayState.GATEWAY_IDLED ||
                    state == (int)GatewayState.GATEWAY_STANDBY)
                {
                    App.SetResilienceAlertOverride(false);
                }
                ((App)Application.Current)?.OnPropertyChanged("ConnectionHealthText");
                // Only these three states persist the start state and refresh the menu. REPAIRING,
                // SUSPENDED and the other states update only current_state and the health text.
                if (state == (int)GatewayState.GATEWAY_ACTIVE || state == (int)GatewayState.GATEWAY_IDLED ||
                    state == (int)GatewayState.GATEWAY_STANDBY)
                {
                    RegistryService.SetStartState(stateString);
                    // Invoke blocks the read loop until the UI thread has applied the menu change,
                    // so the next frame is not read until then.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ((MainWindow)Application.Current.MainWindow).UpdateMenuState(App.current_state);
                    });
                }

                // Delegate gateway repairing to coordinator (graceful service stop with timeout)
                if (state == (int)GatewayState.GATEWAY_REPAIRING)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "GATEWAY_REPAIRING: Coordinator handling gateway repairing event.");
                    // Fire-and-forget: the read loop does not wait for the coordinator. Failures
                    // are caught and logged here so the task's exception does not go unobserved.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _coordinator.HandleGatewayRepairing();
                        }
                        catch (Exception ex)
                        {
                            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Coordinator HandleGatewayRepairing failed: " + ex.Message);
                        }
                    });
                }
            };

            // Each branch sets trayCommandResponse, and a non-null value is sent back to the
            // service at the end. A null value means a background task sends the reply itself.
            OnTrayCommand += (command) =>
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Received tray command: " + command);
                // Every branch of the switch overwrites this initial value before the response is
                // sent.
                string trayCommandResponse = "Default Response";

                switch (command)
                {
                    // Runs the recovery-clear step before the login check, so a logged-out user
                    // also leaves the awaiting state.
                    case "get_config":
                        {
                            // Config arriving is the definitive signal the service is back - clear recovery state regardless of login.
                            ClearAwaitingServiceRecovery("get_config received - service recovery complete, resuming normal operation");

                            // When the user is logged in, work moves to the thread pool. For
                            // example, with services stopped it runs StartAllAsync, then
                            // PollConfigNowAsync, then replies with the OK text, or with the FAIL
                            // text if either call throws.
                            if (NCXAuth.ncxAuth?.userStatus == UserStatus.LOGGED_IN)
                            {
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Ensure services are running before polling
                                        if (_coordinator.State != ServiceState.Running)
                                        {
                                            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "get_config: Services not running, starting them before config poll");
                                            await _coordinator.StartAllAsync();
                                        }
                                        await _coordinator.PollConfigNowAsync();
                                        SendTrayCommandResponse("OK - Get Config one-shot poll");
                                    }
                                    catch (Exception ex)
                                    {
                                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "On-demand config poll failed: " + ex.Message);
                                        SendTrayCommandResponse("FAIL - Get Config poll error");
                                    }
                                });
                                // Null suppresses the immediate reply, so the service gets exactly
                                // one answer, the one sent from the task.
                                trayCommandResponse = null;
                            }
                            else
                            {
                                trayCommandResponse = "Not signed in, no ncx_config to send down.";
                            }
                            break;
                        }

                    case "get_config_on_wake":
                        // Logged-in wake: if the coordinator already reports Running, it replies
                        // at once and starts nothing.
                        if (NCXAuth.ncxAuth?.userStatus == UserStatus.LOGGED_IN)
                        {
                            // Services still running - no need to do anything on wake.
                            if (_coordinator.State == ServiceState.Running)
                            {
                                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "GET_CONFIG_ON_WAKE::Services already running, skipping wake.");
                                trayCommandResponse = "OK - Services already running.";
                                // This break leaves the whole switch and skips the delegation
                                // below.
                                break;
                            }

                            // Services not running - delegate to coordinator
                            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "GET_CONFIG_ON_WAKE::Delegating to coordinator StartAllWithRefreshAsync.");
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await _coordinator.StartAllWithRefreshAsync();
                                }
                                catch (Exception ex)
                                {
                                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Coordinator StartAllWithRefreshAsync failed: " + ex.Message);
                                }
                            });
                            // The OK reply goes out right away, before StartAllWithRefreshAsync
                            // finishes. Its outcome is only logged.
                            trayCommandResponse = "OK - " + command;
                        }
                        else
                        {
                            trayCommandResponse = "User not logged in, no config to send down.";
                        }

                        break;

                    case "connected":
                        // If the tray still believes it is disconnected it starts a connect.
                        // Otherwise it restarts services and checks for a client update.
                        if (NCXAuth.ncxAuth?.connectionStatus == ConnectionStatus.DISCONNECTED)
                        {
                            ConnectCommand.Connect(false, false);
                            trayCommandResponse = "OK - " + command;
                        }
                        else
                        {
                            // Start services via coordinator (resilient startup)
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await _coordinator.StartAllAsync();
                                }
                                catch (Exception ex)
                                {
                                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Coordinator StartAllAsync failed: " + ex.Message);
                                }
                            });
                            UpdateCommand up = new UpdateCommand();
                            // The async lambda is wrapped as Task<Task> and unwrapped, so Wait
                            // blocks until CheckForUpdate itself completes. Only then is
                            // newerClientAvailable read below.
                            var upt = new Task<Task>(async () =>
                            {
                                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Checking for update on reconnect.");
                                await up.CheckForUpdate();
                            });
                            upt.Start();
                            upt.Unwrap().Wait();
                            if (NCXAuth.newerClientAvailable)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ((MainWindow)Application.Current.MainWindow).ShowPopup(MainWindow.BalloonStatusEnum.UPDATE, "");
                                });
                            }

                            trayCommandResponse = "Already connected via context menu.";
                        }

                        break;

                    case "disconnected":
                        // The coordinator stop and the disconnect command both start without being
                        // awaited, so the OK reply precedes their completion.
                        if (NCXAuth.ncxAuth?.connectionStatus == ConnectionStatus.CONNECTED)
                        {
                            // Stop config polling and token refresh (disconnect sets gateway to standby)
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await _coordinator.HandleDisconnected();
                                }
                                catch (Exception ex)
                                {
                                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Coordinator HandleDisconnected failed: " + ex.Message);
                                }
                            });
                            DisconnectCommand dc = new DisconnectCommand();
                            var dt = new Task(async () => { await dc.Disconnect(false, true); });
                            dt.Start();
                            trayCommandResponse = "OK - " + command;
                        }
                        else
                        {
                            trayCommandResponse = "Already disconnected via context menu.";
                            // When the tray already shows disconnected, only the tray icon is
                            // switched to the disconnected image.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                var nw = (MainWindow)Application.Current.MainWindow;
                                nw.tb.IconSource = (System.Windows.Media.ImageSource)nw.trayIcon["disconnected"];
                            });
                        }
                        // The connected gateway is reset in both branches.
                        App.resetConnectedSG();
                        break;

                    case "suspended":
                        {
                            // Delegate suspended state to coordinator with timeout
                            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.WARN, "System suspended, delegating to coordinator to stop services.");
                            // The OK reply does not depend on HandleSuspended succeeding. Its
                            // failures only reach the log.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await _coordinator.HandleSuspended();
                                }
                                catch (Exception ex)
                                {
                                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Coordinator HandleSuspended failed: " + ex.Message);
                                }
                            });
                            trayCommandResponse = "OK - Suspended";
                            break;
                        }

                    case "driver_error":
                        // The service reported that the drivers are unusable.
                        App.SetDriverErrorOverride(true);

                        if (NCXAuth.ncxAuth?.userStatus == UserStatus.LOGGED_IN)
                        {
                            LogoutWindowCommand lb = new LogoutWindowCommand();
                            var lt = new Task(async () => { await lb.Logout(); });
                            lt.Start();
                        }
                        // The error window is shown whether or not a logout was started.
                        DisplayErrorBox("The Nordaria driver was not fully initialized or conflicts with another installed driver. Please reboot your machine. If necessary re-run the Nordaria NetCloud Exchange installer after rebooting. For additional help, please visit Nordaria Support at www.nordaria.example/support");
                        trayCommandResponse = "OK - " + command;
                        break;

                    case "ncx":
                        // Logout happens only when ReadAORegistry returns true and the user is
                        // logged in. The reply is OK in every case.
                        App app = (App)Application.Current;
                        if (app.ReadAORegistry())
                        {
                            if (NCXAuth.ncxAuth?.userStatus == UserStatus.LOGGED_IN)
                            {
                                LogoutWindowCommand lb = new LogoutWindowCommand();
                                var lt = new Task(async () => { await lb.Logout(); });
                                lt.Start();
                            }
                        }
                        trayCommandResponse = "OK - " + command;
                        break;

                    // Acknowledged without any further action in this handler.
                    case "diagnostics":
                        trayCommandResponse = "OK - " + command;
                        break;

                    case "osquery_response":
                        trayCommandResponse = "OK - " + command;
                        break;

                    case "ncxsg_ip":
                        // Replies with fixed text followed directly by the command name, with no
                        // separator.
                        trayCommandResponse = "Depricated! Need to track down sscenario that sent this!" + command;
                        break;

                    case "ncsxg_unreachable":
                        // The service sends this when the chosen SG is unreachable.
                        // Only tear down the connection when one is actually held.
                        if (NCXAuth.ncxAuth?.connectionStatus == ConnectionStatus.CONNECTED)
                        {
                            DisconnectCommand dc = new DisconnectCommand();
                            var dt = new Task(async () => { await dc.Disconnect(false, false); });
                            dt.Start();
                            trayCommandResponse = "OK - " + command;
                        }
                        else
                        {
                            trayCommandResponse = "Already disconnected via context menu.";
                        }

                        // The unreachable popup is shown in both branches, after any disconnect
                        // has been started.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ((MainWindow)Application.Current.MainWindow).ShowPopup(MainWindow.BalloonStatusEnum.ERROR, "Service Gateway unreachable,\nplease check your network connection.");
                        });
                        break;

                    case "repairing":
                        // Deprecated - now using TRAY_COMMAND_REPAIRING (state 4) directly
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "TRAY_COMMAND_REPAIRING Deprecated.");
                        trayCommandResponse = "OK - " + command;
                        break;

                    case "clear_logs_complete":
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Clear logs operation completed.");
                        trayCommandResponse = "OK - " + command;
                        break;

                    // Unrecognised commands still get a reply naming the command.
                    default:
                        trayCommandResponse = "Unknown command: " + command;
                        break;
                }

                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Command response = " + trayCommandResponse);

                // Only the logged-in get_config branch leaves this null.
                if (trayCommandResponse != null)
                {
                    SendTrayCommandResponse(trayCommandResponse);
                }
            };
            // The received text is treated as a log level: it is stored in App.appLogLevel and
            // then applied to the tray logger.
            OnDiagnosticData += (logLevel) =>
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Diagnostic data received: " + logLevel);
                App.appLogLevel = logLevel;
                TrayCommands.setLogLevel(App.appLogLevel);
            };

            OnOSQueryResponse += (osQueryData) =>
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "OSQuery response: " + osQueryData);
                try
                {
                    // Parsing happens inside the try, so malformed JSON is logged instead of
                    // escaping into the read loop. Input such as the JSON literal null yields null
                    // and takes the error branch.
                    dynamic osQueryResults = Newtonsoft.Json.JsonConvert.DeserializeObject(osQueryData);
                    if (osQueryResults != null)
                    {
                        DevicePosture dp = new DevicePosture(osQueryResults);
                        // The posting runs in the background, so the read loop does not wait on
                        // it.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await dp.PostOSQueryResponseData();
                            }
                            catch (Exception ex)
                            {
                                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Error posting OSQuery data: " + ex.Message);
                            }
                        });
                    }
                    else
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Failed to deserialize OSQuery response data");
                    }
                }
                catch (Exception ex)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Error handling OSQuery response: " + ex.Message);
                }
            };

            // The gateway lookup and the file write run on the UI thread. An IP with no matching
            // gateway leaves the stored gateway unchanged, but the services below are still
            // ensured.
            OnConnectedIP += (ipAddress) =>
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Connected to IP: " + ipAddress);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    var app = (App)Application.Current;
                    var gateway = app.FindGatewayByIP(ipAddress);
                    if (gateway != null)
                    {
                        App.connectedServiceGateway = gateway;
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"connectedServiceGateway -> {App.connectedServiceGateway}");
                        App.netCloudClientJson.connectedServiceGateway = gateway;
                        // Persists the gateway selection so it is kept across restarts.
                        App.netCloudClientJson.WriteToFile();
                        ((App)Application.Current)?.OnPropertyChanged("ConnectedServiceGateway");
                        ((App)Application.Current)?.OnPropertyChanged("RegionLabelText");
                    }
                });

                // Ensure token refresh and config polling services are running
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Each service is checked on its own, so only the ones not Running are
                        // started, token refresh first.
                        if (_coordinator.GetTokenRefreshServiceState() != ServiceState.Running)
                        {
                            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "OnConnectedIP: TokenRefreshService not running, starting.");
                            await _coordinator.StartTokenRefreshServiceAsync();
                        }
                        if (_coordinator.GetConfigPollingServiceState() != ServiceState.Running)
                        {
                            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "OnConnectedIP: ConfigPollingService not running, starting.");
                            await _coordinator.StartConfigPollingServiceAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "OnConnectedIP: Failed to start services: " + ex.Message);
                    }
                });
            };

            // msgType and timeout arrive with the message but are not used by this handler.
            OnDisplayMessage += (title, body, msgType, timeout) =>
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"OnDisplayMessage: {title}");
                Application.Current.Dispatcher.Invoke(() => ((MainWindow)Application.Current.MainWindow).tb.ShowNotification(title, body));
            };
        }

        /// <summary>
        /// Synchronous, and it throws if the service is not listening. ReconnectAsync catches that
        /// and backs off.
        /// </summary>
        public void Connect()
        {
            _client = new TcpClient();
            _client.Connect(_server, _port);
            _stream = _client.GetStream();
        }

        /// <summary>
        /// Clearing _isRunning first lets the read loop and the retry loop exit after closing the
        /// stream interrupts a pending read.
        /// </summary>
        public void Close()
        {
            _isRunning = false;
            _stream?.Close();
            _client?.Close();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Loops until Close. Any failure, including a clean close by the peer, goes through
        /// ReconnectAsync, and the loop then carries on with the new stream.
        /// </summary>
        public async Task ProcessMessagesAsync()
        {
            // A single header buffer is reused for every frame.
            byte[] header = new byte[12];
            _isRunning = true;
            while (_isRunning)
            {
                try
                {
                    _stream.ReadTimeout = 10000;
                    int headerBytesRead = await _stream.ReadAsync(header, 0, 12);
                    // A zero-byte read means the peer closed the connection.
                    if (headerBytesRead == 0)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Connection closed by server, reconnecting...");
                        await ReconnectAsync();
                        continue;
                    }
                    // A header split across reads is completed before it is parsed.
                    await _stream.ReadExactlyAsync(header, headerBytesRead, 12 - headerBytesRead);

                    // The fields are decoded in host byte order, the same order CreateMessage uses
                    // when writing.
                    uint magic = BitConverter.ToUInt32(header, 0);
                    int messageType = BitConverter.ToInt32(header, 4);
                    uint dataSize = BitConverter.ToUInt32(header, 8);

                    // Frames whose first four bytes differ from the shared marker are skipped
                    // without resynchronising, and the payload they announce stays in the stream,
                    // so the next header is read from wherever the stream stands. CreateMessage
                    // writes the same marker.
                    if (magic != IpcProtocol.SIGNATURE)
                    {
                        continue;
                    }

                    // A size such as 0x80000000 cannot be cast to int. The exception is caught by
                    // the general handler below and leads to a reconnect.
                    if (dataSize > int.MaxValue)
                    {
                        throw new System.IO.InvalidDataException("Message payload size " + dataSize + " exceeds the supported size.");
                    }

                    byte[] data = null;
                    // Zero-size frames pass null data, which every HandleMessage case checks for
                    // before decoding.
                    if (dataSize > 0)
                    {
                        data = await ReadPayloadAsync((int)dataSize);
                    }

                    HandleMessage(messageType, data);
                }
                catch (System.IO.IOException ex) when (ex.InnerException is SocketException)
                {
                    // Socket-level I/O failures are logged as notices. Anything else, such as end
                    // of stream or an oversized payload, is logged as an error, and both paths
                    // reconnect.
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Socket exception: {ex.Message} (Inner Exception: {ex.InnerException.Message}), reconnecting...");
                    await ReconnectAsync();
                }
                catch (Exception ex)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Connection error: " + ex.Message);
                    await ReconnectAsync();
                }
            }
        }

        /// <summary>
        /// Reads in chunks of at most 81920 bytes until exactly size bytes have been collected. For
        /// size 200000 the buffer is 81920 bytes and the loop runs until the memory stream holds
        /// 200000 bytes.
        /// </summary>
        private async Task<byte[]> ReadPayloadAsync(int size)
        {
            byte[] buffer = new byte[Math.Min(size, 81920)];
            using (var payload = new System.IO.MemoryStream())
            {
                while (payload.Length < size)
                {
                    // The remaining count is a long because payload.Length is a long. Capping it
                    // at the buffer length keeps the read from running past this frame into the
                    // next header.
                    int toRead = (int)Math.Min(buffer.Length, size - payload.Length);
                    int read = await _stream.ReadAsync(buffer, 0, toRead);
                    // A stream that closes mid-payload throws, and the caller treats that as a
                    // reason to reconnect.
                    if (read == 0)
                    {
                        throw new System.IO.EndOfStreamException("Connection closed while reading message payload.");
                    }
                    payload.Write(buffer, 0, read);
                }
                return payload.ToArray();
            }
        }

        private async Task ReconnectAsync()
        {
            // The delay doubles after each failed attempt, capped at 30000 ms: 5 s, 10 s, 20 s, 30
            // s, 30 s and so on.
            int delayMs = 5000;
            
            // Mark as awaiting service recovery - do NOT change state here.
            // The state will be updated when the service actually responds.
            _awaitingServiceRecovery = true;

            // Cancellation token for timeout - reset each reconnect cycle so stale tokens don't bleed across crashes
            _recoveryTimeoutCts?.Cancel();
            // The previous cycle's timer is cancelled, so only one logout countdown is live at a
            // time.
            _recoveryTimeoutCts = new System.Threading.CancellationTokenSource();
            var timeoutToken = _recoveryTimeoutCts.Token;

            // 2 minute timeout: if the service never recovers, force logout.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(2), timeoutToken);
                    // The flag is checked again when the delay ends, because a probe or get_config
                    // may already have ended recovery.
                    if (_awaitingServiceRecovery)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Service recovery timeout (2 min) - forcing logout");
                        _awaitingServiceRecovery = false;
                        // The forced logout runs on the UI thread, and this clears the flag so
                        // later state events update the UI again.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            NCXAuth.ncxAuth?.InternalErrorLogout(true, "Service connection lost.\nPlease sign-in again.");
                        });
                    }
                }
                catch (TaskCanceledException)
                {
                    // Service recovered before timeout - this is normal
                }
            });

            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "IPC connection lost - awaiting service recovery (get_config)");

            while (_isRunning)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Attempting to reconnect...");
                // The wait comes before the first attempt too, so the first reconnect try happens
                // five seconds after the loss.
                await Task.Delay(delayMs);

                // A Close during the wait ends the loop without opening a new socket.
                if (!_isRunning)
                {
                    break;
                }

                try
                {
                    _stream?.Close();
                    _client?.Close();

                    Connect();
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Reconnected successfully");

                    // Poke the service for fresh status. If the state query gets an established
                    // answer, the service survived and normal operation resumes. Otherwise
                    // get_config will arrive once the service is fully initialized.
                    _recoveryProbeTask?.Wait(0);
                    // The probe is started but not awaited, so ReconnectAsync returns and the read
                    // loop can read the status reply that the probe is waiting for.
                    _recoveryProbeTask = Task.Run(() => ProbeServiceRecoveryAsync());
                    break;
                }
                catch (Exception ex)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Reconnect failed: " + ex.Message);
                    // Failed attempts stay in the loop with a longer delay. Success is the only
                    // exit other than Close.
                    delayMs = Math.Min(delayMs * 2, 30000);
                }
            }
        }

        /// <summary>
        /// Asks for status after a reconnect to tell a brief link drop from a service restart. Only
        /// an established state ends recovery here; otherwise get_config remains the signal.
        /// </summary>
        private async Task ProbeServiceRecoveryAsync()
        {
            try
            {
                if (!_awaitingServiceRecovery)
                {
                    return;
                }

                // Capture the probe's own answer.
                var statusReceived = new TaskCompletionSource<bool>();
                // Any state other than STANDBY or AWAITING_CONFIG completes the wait. For example,
                // ACTIVE means the service kept its configuration. The regular state handler still
                // runs alongside this one and defers the UI, because the flag is still set.
                Action<int> onState = state =>
                {
                    // STANDBY and AWAITING_CONFIG mean the service lost its config - keep awaiting get_config.
                    if (state == (int)GatewayState.GATEWAY_STANDBY || state == (int)GatewayState.GATEWAY_AWAITING_CONFIG)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Status probe reported {GatewayStateString(state)} - service actually lost its config (real restart), continuing to await get_config.");
                    }
                    else
                    {
                        statusReceived.TrySetResult(true);
                    }
                };
                // The handler is attached before RequestStatus, so a fast reply cannot arrive
                // unobserved.
                OnGatewayStateChanged += onState;
                try
                {
                    // Recheck after registering the handler: recovery may have landed in between.
                    if (!_awaitingServiceRecovery)
                    {
                        return;
                    }
                    // If the request cannot be written, the probe ends and recovery keeps waiting
                    // for get_config or the timeout.
                    if (!RequestStatus())
                    {
                        return;
                    }
                    // The wait lasts five seconds. A late reply after that does not complete the
                    // probe.
                    var completed = await Task.WhenAny(statusReceived.Task, Task.Delay(5000));
                    if (completed == statusReceived.Task)
                    {
                        ClearAwaitingServiceRecovery("Service responded to status probe after reconnect with an established state - transient IPC blip, not a service crash. Resuming normal operation.");
                    }
                    else
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "No qualifying status response after reconnect within timeout - service may still be restarting, continuing to await get_config.");
                    }
                }
                finally
                {
                    // Detaching in finally keeps probe handlers from piling up across reconnects.
                    OnGatewayStateChanged -= onState;
                }
            }
            catch (Exception ex)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Service recovery probe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies two gates in order, the console session and then suspension, before decoding.
        /// Message types not listed in the switch are ignored.
        /// </summary>
        internal void HandleMessage(int messageType, byte[] data)
        {
            // Skip TUN state updates from inactive sessions
            if (!ShouldProcessTUNStateUpdate())
            {
                return;
            }

            // Drop IPC messages while processing is suspended (session locked or tray in background)
            if (_isProcessingSuspended)
            {
                // Log dropped state updates
                if (messageType == (int)MessageType.CONNECT_CLIENT || messageType == (int)MessageType.GATEWAY_STATE)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.DEBUG, $"IPC message type {messageType} ignored (processing suspended - session locked)");
                }
                return;
            }

            switch (messageType)
            {
                case (int)MessageType.CONNECT_CLIENT:
                case (int)MessageType.GATEWAY_STATE:
                    // The first four bytes are the state, and any extra bytes are ignored.
                    // Payloads shorter than four bytes are dropped.
                    if (data != null && data.Length >= 4)
                    {
                        int state = BitConverter.ToInt32(data, 0);
                        OnGatewayStateChanged?.Invoke(state);
                    }
                    break;

                case (int)MessageType.TRAY_COMMAND:
                    if (data != null && data.Length >= 4)
                    {
                        // String payloads carry a four-byte length followed by UTF-8 bytes. With
                        // 10 bytes of data, a prefix of 6 decodes and a prefix of 7 is dropped.
                        uint commandLength = BitConverter.ToUInt32(data, 0);
                        if (commandLength <= data.Length - 4)
                        {
                            string command = Encoding.UTF8.GetString(data, 4, (int)commandLength);
                            OnTrayCommand?.Invoke(command);
                        }
                    }
                    break;

                case (int)MessageType.DIAGNOSTIC_DATA:
                    if (data != null && data.Length >= 4)
                    {
                        // Same length-prefix check: a declared length larger than the remaining
                        // bytes drops the message silently.
                        uint diagnosticDataLength = BitConverter.ToUInt32(data, 0);
                        if (diagnosticDataLength <= data.Length - 4)
                        {
                            string diagnosticData = Encoding.UTF8.GetString(data, 4, (int)diagnosticDataLength);
                            OnDiagnosticData?.Invoke(diagnosticData);
                        }
                    }
                    break;

                case (int)MessageType.GET_OSQUERY_RESULTS:
                    if (data != null && data.Length >= 4)
                    {
                        uint osQueryDataLength = BitConverter.ToUInt32(data, 0);
                        if (osQueryDataLength <= data.Length - 4)
                        {
                            string osQueryData = Encoding.UTF8.GetString(data, 4, (int)osQueryDataLength);
                            OnOSQueryResponse?.Invoke(osQueryData);
                        }
                    }
                    break;

                case (int)MessageType.SET_CONNECTED_IP:
                    if (data != null && data.Length >= 4)
                    {
                        // Same layout again. The decoded text is passed through as the IP string.
                        uint ipLength = BitConverter.ToUInt32(data, 0);
                        if (ipLength <= data.Length - 4)
                        {
                            string ipAddress = Encoding.UTF8.GetString(data, 4, (int)ipLength);
                            OnConnectedIP?.Invoke(ipAddress);
                        }
                    }
                    break;

                case (int)MessageType.DISPLAY_BALLOON_MESSAGE:
                    // Layout: title length, body length, message type, timeout, then the title
                    // bytes followed by the body bytes.
                    if (data != null && data.Length >= 16)
                    {
                        uint titleLength = BitConverter.ToUInt32(data, 0);
                        uint bodyLength = BitConverter.ToUInt32(data, 4);
                        int msgType = BitConverter.ToInt32(data, 8);
                        int timeout = BitConverter.ToInt32(data, 12);

                        // Summing in long avoids overflow of the two unsigned lengths. For a
                        // 30-byte payload, a title of 5 and a body of 9 fill exactly the 14 bytes
                        // available.
                        if ((long)titleLength + (long)bodyLength > (long)data.Length - 16)
                        {
                            break;
                        }

                        int offset = 16;  // Start of title string
                        string title = Encoding.UTF8.GetString(data, offset, (int)titleLength);

                        offset += (int)titleLength;  // Start of body string
                        string body = Encoding.UTF8.GetString(data, offset, (int)bodyLength);
                        
                        OnDisplayMessage?.Invoke(title, body, msgType, timeout);
                    }
                    break;

                // The reconnect runs synchronously on the read-loop thread, and the
                // awaiting-recovery state applies as with any other link loss.
                case (int)MessageType.SERVER_CLOSED_SOCKET:
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Server closed socket, attempting reconnect");
                    // The read loop waits for the reconnect, so it reads the new stream next and
                    // starts no second reconnect on the closed one.
                    ReconnectAsync().Wait();
                    break;
            }
        }

        /// <summary>
        /// Builds the same 12-byte header the read loop parses. A 10-byte payload gives a 22-byte
        /// message, and no payload gives a header-only frame with size zero.
        /// </summary>
        private byte[] CreateMessage(ClientMessage messageType, byte[] payload = null)
        {
            uint payloadLength = (uint)(payload != null ? payload.Length : 0);
            byte[] message = new byte[12 + payloadLength];

            BitConverter.GetBytes(IpcProtocol.SIGNATURE).CopyTo(message, 0);
            BitConverter.GetBytes((int)messageType).CopyTo(message, 4);
            BitConverter.GetBytes(payloadLength).CopyTo(message, 8);

            if (payload != null && payloadLength > 0)
            {
                payload.CopyTo(message, 12);
            }

            return message;
        }

        /// <summary>
        /// Produces a four-byte length followed by UTF-8 bytes, so "abc" becomes 7 bytes. A null or
        /// empty string gives four zero bytes, meaning length zero.
        /// </summary>
        private byte[] CreateStringPayload(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new byte[4];
            }

            byte[] stringBytes = Encoding.UTF8.GetBytes(data);
            byte[] payload = new byte[4 + stringBytes.Length];

            BitConverter.GetBytes((uint)stringBytes.Length).CopyTo(payload, 0);
            stringBytes.CopyTo(payload, 4);

            return payload;
        }

        /// <summary>
        /// TcpClient.Connected reflects the socket state as of its last operation, so a dropped
        /// peer may only show up when a write fails.
        /// </summary>
        private bool IsConnected()
        {
            return _client?.Connected == true && _stream != null;
        }

        /// <summary>
        /// Returns false without logging when there is no connection. Write failures are logged and
        /// also return false, so no exception reaches the callers.
        /// </summary>
        private bool SendMessage(ClientMessage messageType, string payload = null)
        {
            try
            {
                if (!IsConnected())
                {
                    return false;
                }

                // A null or empty payload sends a header-only frame rather than a zero-length
                // string payload.
                byte[] payloadData = string.IsNullOrEmpty(payload) ? null : CreateStringPayload(payload);
                byte[] message = CreateMessage(messageType, payloadData);

                // Handler threads and the probe thread send at the same time; the lock keeps each
                // frame whole on the stream. Writes do not wait on the async read loop.
                lock (_writeLock)
                {
                    _stream.Write(message, 0, message.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"{messageType} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each of these wrappers only picks the outgoing message type. Their bool results come
        /// straight from SendMessage.
        /// </summary>
        public bool setNcxAuthConfig(string config)
        {
            return SendMessage(ClientMessage.NCX_AUTH_CONFIG_IN_JSON, config);
        }

        public bool setConfigDisconnected(string config)
        {
            return SendMessage(ClientMessage.NCX_AUTH_CONFIG_DISCONNECTED, config);
        }

        public bool setDiagnosticData(string config)
        {
            return SendMessage(ClientMessage.SET_DIAGNOSTIC_DATA, config);
        }

        public bool connectClient()
        {
            return SendMessage(ClientMessage.CONNECT_CLIENT, null);
        }

        public bool disconnectClient()
        {
            return SendMessage(ClientMessage.DISCONNECT_CLIENT, null);
        }

        public bool logoutUser()
        {
            return SendMessage(ClientMessage.LOGOUT_USER, null);
        }

        public bool clearLogs(string path)
        {
            return SendMessage(ClientMessage.DELETE_LOGS, path);
        }

        public bool SendTrayCommandResponse(string response)
        {
            return SendMessage(ClientMessage.TRAY_COMMAND_RESPONSE, response);
        }

        /// <summary>
        /// Used by the recovery probe. The service's answer comes back through the read loop as a
        /// gateway-state frame.
        /// </summary>
        public bool RequestStatus()
        {
            return SendMessage(ClientMessage.GET_STATUS, null);
        }

        /// <summary>
        /// Creates and shows the window on the UI thread. Show is non-modal, so Invoke returns once
        /// the window is open.
        /// </summary>
        private void DisplayErrorBox(string errorMessage)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorWindow errorWindow = new ErrorWindow();
                errorWindow.SetErrorMessageText(errorMessage);
                errorWindow.Show();
            });
        }
    }
}
