/*
 * Runs the tray application's lifetime. On startup it sets up logging and, outside development
 * builds, allows one instance per Windows user through a named mutex. It then creates the HTTP,
 * token-store and web-service coordinator services, connects the IPC client to the local service
 * and loads or creates the JSON config to decide whether a prior session exists. The static
 * current_state and start_state mirror registry values written by the service, and the display
 * properties raise PropertyChanged so bound UI refreshes. Windows session events suspend or resume
 * IPC processing and drive the coordinator, and the exit and restart paths release the
 * single-instance mutex before a new process is launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using System.Threading.Tasks;
using tray.Commands;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using tray.Controls;
using tray.Services;
using static tray.Commands.TrayCommands;
using static tray.Controls.NCXAuth;

namespace tray
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// 0 means no resume startup has been claimed and 1 means it has. The background tasks of
        /// HandleSessionUnlock and HandleConsoleConnect both try to swap 0 to 1, so only the first
        /// of them runs StartAllWithRefreshAsync. Lock and console disconnect set it back to 0 so
        /// the next resume can claim it again.
        /// </summary>
        private int _sessionResumeStartupClaimed = 0;
        /// <summary>
        /// Compared case-insensitively with the registry LogLevel value in
        /// RefreshLogLevelFromRegistry, and passed lowercased to the logger when it changes.
        /// </summary>
        public static string appLogLevel = "ERROR"; // ERROR as default until custom setting is set
        public static string appMtuValue = "1500"; // default value but check for registry override
        /// <summary>
        /// Unnamed, process-local mutex held for the whole of NetworkChangedHandler, so overlapping
        /// network-change callbacks run one after another.
        /// </summary>
        private static System.Threading.Mutex mut = new System.Threading.Mutex();
        /// <summary>
        /// Named per-user mutex created already owned in OnStartup. It stays null in development
        /// builds and after ReleaseSingleInstanceMutex has run.
        /// </summary>
        private static Mutex singleInstanceMutex = null;
        /// <summary>
        /// Default path from ConfigurationService. OnStartup replaces it with a temp-folder path in
        /// development builds before any read or write.
        /// </summary>
        public static string netCloudClientJsonPath = ConfigurationService.GetUserConfigFilePath();
        /// <summary>
        /// Set during OnStartup: true only when the config holds an access token and the start
        /// state is not STANDBY. While false, unlock and console-connect send a logout whenever the
        /// registry states disagree.
        /// </summary>
        public static bool existingSession = false;
        /// <summary>
        /// OnExit launches a new copy of the executable only while this is true. RestartApp sets it
        /// to false before shutting down because it has already started the new process itself.
        /// </summary>
        private static bool restartRequested = false;

        /// <summary>
        /// Both hold service state names read from the registry, such as STANDBY or ACTIVE. A
        /// mismatch between them with no session is treated as a lingering state that a logout
        /// resets.
        /// </summary>
        public static string start_state = "STANDBY";
        public static string current_state = "STANDBY";

        /// <summary>
        /// Created once in OnStartup and used through null-conditional calls everywhere else,
        /// because a second instance shuts down before it is assigned.
        /// </summary>
        public tray_ipc_client_thread ipcClient { get; set; }
        public static tray.Controls.NetCloudClientJson netCloudClientJson;

        /// <summary>
        /// Searched by FindGatewayByIP and emptied by clearServiceGateways, together with the copy
        /// kept in the config.
        /// </summary>
        public static List<ServiceGateway> service_gateways { get; set; } = new List<ServiceGateway>();
        /// <summary>
        /// Starts as, and is reset to, a gateway with empty IP and region rather than null.
        /// RegionLabelText shows that empty pair as "N/A".
        /// </summary>
        public static ServiceGateway connectedServiceGateway { get; set; } = new ServiceGateway(string.Empty, string.Empty);

        public static IHttpClientManager httpClientManager { get; set; }
        public static EncryptedTokenStore tokenStore { get; set; }
        public static IWebServiceStateCoordinator webServiceStateCoordinator { get; set; }

        private static bool _driverErrorOverride = false;
        private static bool _resilienceAlertOverride = false;

        /// <summary>
        /// True when the running assembly's path contains a \bin\ folder. This flag selects
        /// development behavior throughout: no tray wrapper, no log file path, no single-instance
        /// mutex, a temp-folder config and no automatic restart.
        /// </summary>
        public static bool IsVisualStudio = System.Reflection.Assembly.GetExecutingAssembly().Location.Contains(@"\bin\");
        /// <summary>
        /// Chosen by build type at type initialization. ReadAORegistry may later replace it with a
        /// registry value.
        /// </summary>
        public static string AO_domain = IsVisualStudio ? "accounts-qa4.service.example" : "accounts.service.example";
        #region Windows API

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
        /// <summary>
        /// Kept as an int so Interlocked can read and swap it atomically. It starts at 1, so the
        /// first real check only notifies if the session is not the console.
        /// </summary>
        private int _isActiveConsoleSession = 1; // 1 = true, 0 = false

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public bool IsActiveConsoleSession
        {
            // CompareExchange with equal comparand and value never changes the field, so it acts
            // as an atomic read.
            get => System.Threading.Interlocked.CompareExchange(ref _isActiveConsoleSession, 0, 0) != 0;
            private set
            {
                int newVal = value ? 1 : 0;
                // Exchange returns the previous value, so the notification fires only on a real
                // change: old 1 and new 0 raises PropertyChanged, while old 1 and new 1 stays
                // silent.
                if (System.Threading.Interlocked.Exchange(ref _isActiveConsoleSession, newVal) != newVal)
                {
                    OnPropertyChanged(nameof(IsActiveConsoleSession));
                }
            }
        }

        /// <summary>
        /// Returns the Terminal Services session of this process, or 0 when ProcessIdToSessionId
        /// fails, so a failure reads the same as session 0.
        /// </summary>
        public static uint GetCurrentSessionId()
        {
            uint sessionId;
            var pid = (uint)Process.GetCurrentProcess().Id;
            if (ProcessIdToSessionId(pid, out sessionId))
                return sessionId;
            return 0;
        }
        /// <summary>
        /// True only when the physical console is attached to this process's session. A session
        /// reached remotely or switched away from gives false, and so does the case where no
        /// session owns the console.
        /// </summary>
        public static bool CheckIsActiveConsoleSession()
        {
            uint currentConsoleSessionId = WTSGetActiveConsoleSessionId();
            uint currentProcessSessionId = GetCurrentSessionId();
            return currentConsoleSessionId == currentProcessSessionId;
        }

        /// <summary>
        /// OnStartup calls this with -1 to attach to the parent process's console, so output
        /// reaches a launching command prompt. Its result is ignored.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int processId);

        #endregion

        /// <summary>
        /// Plain IP and region holder with no equality override. The ConnectedServiceGateway setter
        /// and FindGatewayByIP therefore compare by reference and by IP string respectively.
        /// </summary>
        public class ServiceGateway
        {
            public ServiceGateway(string ip, string region)
            {
                gateway_ip = ip;
                this.region = region;
            }
            public string gateway_ip { get; set; }
            public string region { get; set; }
            public override string ToString()
            {
                return $"Region: {region}, IP: {gateway_ip}";

            }
        };

        /// <summary>
        /// Polls the service until current_state matches expectedState or timeout expires.
        /// </summary>
        private static async Task<string> WaitForStateMatchAsync(string expectedState, int maxWaitMs = 2000, int pollIntervalMs = 100)
        {
            // Reads the registry once before looping, then polls every pollIntervalMs. With the
            // defaults 2000 and 100 it makes at most 20 delays, about two seconds. It returns the
            // last value read, matched or not, and callers store it in current_state either way.
            int waited = 0;
            string stateFromRegistry = RegistryService.GetCurrentState();
            // The budget is checked before each delay, so the total wait can reach exactly
            // maxWaitMs. With the defaults the loop stops after waited reaches 2000.
            while (stateFromRegistry != expectedState && waited < maxWaitMs)
            {
                await Task.Delay(pollIntervalMs);
                waited += pollIntervalMs;
                stateFromRegistry = RegistryService.GetCurrentState();
            }

            // The match test only chooses the log level and message. The returned value is the
            // same registry read in both cases.
            if (stateFromRegistry == expectedState)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Service updated current_state to {stateFromRegistry} after {waited}ms");

            }
            else
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.WARN, $"Timeout waiting for service to update current_state. Expected {expectedState}, got {stateFromRegistry}");
            }
            return stateFromRegistry;
        }

        // Expose ConnectedServiceGateway with change notification
        public ServiceGateway ConnectedServiceGateway
        {
            get => connectedServiceGateway;
            set
            {
                // Compared by reference, so assigning a new ServiceGateway with identical fields
                // still raises PropertyChanged.
                if (!ReferenceEquals(connectedServiceGateway, value))
                {
                    connectedServiceGateway = value;
                    OnPropertyChanged(nameof(ConnectedServiceGateway));
                }
            }
        }

        /// <summary>
        /// Prefers the region, then the IP, then "N/A". For example, an empty region with a
        /// non-empty IP shows the IP, and both empty gives "N/A".
        /// </summary>
        public string RegionLabelText
        {
            get
            {
                if (connectedServiceGateway == null)
                    return "N/A";

                // A null region counts as length 0 here, so it falls through to the IP check.
                if ((connectedServiceGateway.region?.Length ?? 0) > 0)
                    return connectedServiceGateway.region;

                if ((connectedServiceGateway.gateway_ip?.Length ?? 0) > 0)
                    return connectedServiceGateway.gateway_ip;

                return "N/A";
            }
        }

        /// <summary>
        /// Static, so it notifies through the running App instance. If Application.Current is null
        /// or not an App, the flag still changes but bound text is not refreshed until something
        /// else notifies.
        /// </summary>
        public static void SetDriverErrorOverride(bool value)
        {
            _driverErrorOverride = value;
            (Application.Current as App)?.OnPropertyChanged(nameof(ConnectionHealthText));
        }

        public static void SetResilienceAlertOverride(bool value)
        {
            _resilienceAlertOverride = value;
            (Application.Current as App)?.OnPropertyChanged(nameof(ConnectionHealthText));
        }

        /// <summary>
        /// Converts service state names to UI text. Any name not listed, including null, gives
        /// "Unknown".
        /// </summary>
        private static string MapGatewayStateToDisplayString(string state)
        {
            switch (state)
            {
                case "STANDBY": return "Logged Out";
                case "INACTIVE": return "Initializing...";
                case "ACTIVE": return "Connected";
                case "REPAIRING": return "Repairing...";
                case "IDLED": return "Disconnected";
                case "AWAITING_CONFIG": return "Configuration Requested";
                case "SUSPENDED": return "Suspended";
                case "TERMINATED": return "Terminated";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Driver error outranks the resilience alert, which outranks the mapped state. With both
        /// overrides set, "Service Gateway Error" is shown.
        /// </summary>
        public string ConnectionHealthText
        {
            get
            {
                if (_driverErrorOverride)
                    return "Service Gateway Error";
                if (_resilienceAlertOverride)
                    return "Auth Service Unreachable";
                return MapGatewayStateToDisplayString(current_state);
            }
        }

        /// <summary>
        /// Linear search with an exact, case-sensitive string match on gateway_ip that returns the
        /// first hit. It returns null for blank input or when nothing matches.
        /// </summary>
        public ServiceGateway FindGatewayByIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return null;

            foreach (var sg in service_gateways)
            {
                if (sg.gateway_ip == ip)
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"ServiceGateway match found: {sg.region}, {sg.gateway_ip}");
                    return sg;
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the connected gateway with an empty one and writes the config to disk before
        /// notifying. It needs netCloudClientJson, which is only assigned during OnStartup.
        /// </summary>
        public static void resetConnectedSG()
        {
            connectedServiceGateway = new ServiceGateway(string.Empty, string.Empty);
            netCloudClientJson.connectedServiceGateway = connectedServiceGateway;
            netCloudClientJson.WriteToFile();
            (Application.Current as App)?.OnPropertyChanged(nameof(ConnectedServiceGateway));
            (Application.Current as App)?.OnPropertyChanged(nameof(RegionLabelText));
        }
        /// <summary>
        /// Clears the connected gateway and both gateway lists in memory and in the config, then
        /// saves. The config's list may be null, hence the null-conditional clear.
        /// </summary>
        public static void clearServiceGateways()
        {
            connectedServiceGateway = new ServiceGateway(string.Empty, string.Empty);
            netCloudClientJson.connectedServiceGateway = connectedServiceGateway;
            service_gateways.Clear();
            netCloudClientJson.serviceGateways?.Clear();
            netCloudClientJson.WriteToFile();
            (Application.Current as App)?.OnPropertyChanged(nameof(ConnectedServiceGateway));
            (Application.Current as App)?.OnPropertyChanged(nameof(RegionLabelText));
        }

        /// <summary>
        /// Once the field is null, repeated calls do nothing. This runs on exit and on restart
        /// before a new process is started.
        /// </summary>
        private static void ReleaseSingleInstanceMutex()
        {
            if (singleInstanceMutex != null)
            {
                try
                {
                    // WaitOne(0) tries without blocking, and ReleaseMutex is called only when it
                    // succeeds. Releasing a mutex the calling thread does not own throws
                    // ApplicationException.
                    if (singleInstanceMutex.WaitOne(0, false))
                    {
                        singleInstanceMutex.ReleaseMutex();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    // Dispose runs whether or not the release happened. Clearing the field
                    // afterwards makes later calls skip the whole block.
                    try
                    {
                        singleInstanceMutex.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    singleInstanceMutex = null;
                }
            }
        }

        /// <summary>
        /// Unregisters session events and releases the mutex before an optional relaunch, then
        /// closes IPC, disposes the HTTP manager and, in production, shuts down the tray wrapper.
        /// Each cleanup step catches and logs its own failure so later steps still run.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // SystemEvents is static and would otherwise keep a reference to this App through
                // the handler.
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            }
            catch (Exception ex)
            {
                trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error unregistering session events: {ex.Message}");
            }

            // Must come before the Process.Start below. Otherwise the new process would find the
            // mutex still held and shut itself down.
            ReleaseSingleInstanceMutex();

            if (restartRequested)
            {
                // Only reached when restartRequested is still true. RestartApp clears it after
                // starting its own replacement, so only one new process is launched.
                Process.Start(Process.GetCurrentProcess().MainModule.FileName);
            }

            try
            {
                ipcClient?.Close();
                ipcClient?.Dispose();

            }
            catch (Exception exIpc)
            {
                trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error closing IPC client: {exIpc.Message}");
            }

            try
            {
                (httpClientManager as IDisposable)?.Dispose();
            }
            catch (Exception exHttp)
            {
                trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error disposing HttpClientManager: {exHttp.Message}");
            }

            // Paired with InitializeTrayWrapper in OnStartup, which also runs only outside
            // development builds.
            if (!IsVisualStudio)
            {
                ShutdownTrayWrapper();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// This is async void, so everything before the first await runs synchronously on the UI
        /// thread. base.OnStartup runs last and can be delayed by up to the two-second state wait.
        /// </summary>
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Attaches to the parent process's console so output reaches a launching command
            // prompt. The result is ignored.
            AttachConsole(-1);
            var metadata = new FrameworkPropertyMetadata { DefaultValue = 15 };
            // Lowers the default animation frame rate to 15 frames per second for every Timeline
            // that does not set its own. It runs first in startup, before any animation starts.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), metadata);

            // Register session event handlers for lock/unlock detection
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

            // In production an unhandled exception is logged as fatal and triggers RestartApp.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomainUnhandledException);
            // Address changes trigger the on-site check in NetworkChangedHandler.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChangedHandler);

            if (!IsVisualStudio)
            {
                InitializeTrayWrapper();
            }

            // Set up log directory path
            string logFilePath = null;
            // In development builds logFilePath stays null and that null is passed to startLogger.
            if (!IsVisualStudio)
            {
                // Production: logs go to the per-user local application data folder
                string logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Nordaria", "NetCloudClient", "Logs");
                // CreateDirectory also creates any missing parent folders under the local
                // application data folder.
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                logFilePath = Path.Combine(logDirectory, "tray.log");
            }
            // Started before the first log call in startup, so the session and instance checks
            // below are recorded.
            TrayCommands.startLogger(logFilePath);

            // The first real console check. Because the field starts at 1, this notifies only if
            // the process is not on the console.
            IsActiveConsoleSession = CheckIsActiveConsoleSession();
            trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"pTray starting in session {GetCurrentSessionId()}, " +
                $"active console: {IsActiveConsoleSession}");

            // Check for existing instance (production only)
            if (!IsVisualStudio)
            {
                var identity = WindowsIdentity.GetCurrent();
                var sid = identity.User?.Value ?? "unknown";
                // Derived from the user's SID, so each Windows user on the machine gets their own
                // instance. Processes without a SID all share the "unknown" name.
                var mutexName = $"NetCloudClient_{sid}"; // user-specific
                // Created already owned. createdNew is false when another process of the same user
                // already holds the name.
                singleInstanceMutex = new Mutex(true, mutexName, out bool createdNew);
                // The second instance requests shutdown and returns before any service is created.
                // OnExit then meets a null ipcClient and httpClientManager, which its
                // null-conditional calls allow.
                if (!createdNew)
                {
                    trayLogger(TrayCommands.LOGLEVEL.FATAL, "A new tray instance was terminated as a current process was already running.");
                    Current.Shutdown();
                    return;
                }
            }

            trayLogger(TrayCommands.LOGLEVEL.INFO, $"Starting Tray App.");

            // Initialize services
            httpClientManager = new HttpClientManager(3);
            tokenStore = new EncryptedTokenStore();
            // --------------------------
            // Migrate legacy config to the per-user location
            // --------------------------
            if (IsVisualStudio)
            {
                // For development builds, keep using temp folder
                netCloudClientJsonPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), ".netcloudclient.json");
            }
            else
            {
                // Production: use the per-user config location
                ConfigurationService.EnsureConfigDirectoryExists();
                // Migration runs only after the config directory exists, and only a successful
                // migration is logged.
                if (ConfigurationService.MigrateFromLegacyLocation())
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Migrated legacy config to per-user location.");
                }
            }

            // Initialize WebServiceStateCoordinator for iOB/NCM WebService startup
            webServiceStateCoordinator = new WebServiceStateCoordinator();

            // Connects to the service on a fixed local loopback port. The connection itself is
            // made later, by Connect.
            ipcClient = new tray_ipc_client_thread(webServiceStateCoordinator, "127.0.0.1", 47111);

            // register callback events
            ipcClient.EventHandlers();

            // Sync current_state with actual service state from registry
            current_state = RegistryService.GetCurrentState();
            start_state = RegistryService.GetStartState();

            // The mismatch is only logged here. It is acted on after the config is loaded, once it
            // is known whether a session exists.
            if (current_state != start_state)
            {
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"State mismatch detected: current_state={current_state}, start_state={start_state}");
            }

            try
            {
                // Only exceptions from Connect reach the catch below. The message loop runs on the
                // thread pool without being awaited, so its failures are not observed here.
                ipcClient.Connect();

                Task.Run(() => ipcClient.ProcessMessagesAsync());
            }
            catch (Exception ex)
            {
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, "IPC Client failed to start.");
                trayLogger(TrayCommands.LOGLEVEL.ERROR, ex.StackTrace);

                // In production a failed IPC start triggers RestartApp, which launches a new
                // process and shuts this one down.
                if (!IsVisualStudio)
                {
                    RestartApp(true);
                }
            }

            if (File.Exists(netCloudClientJsonPath))
            {
                // Config file found, load previous session if available
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Config file found.");
                // An empty file or a null JSON value deserializes to null, which starts without a session.
                netCloudClientJson = JsonConvert.DeserializeObject<tray.Controls.NetCloudClientJson>(File.ReadAllText(netCloudClientJsonPath)) ?? new tray.Controls.NetCloudClientJson();

                // Tokens may be null in a loaded file, so a missing tokens object is treated the
                // same as a missing access token.
                if (netCloudClientJson.tokens?.access_token != null)
                {
                    // access token found, check if valid
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Previous session access token found.");

                    // Uses a substring test. A token left from a previous run is treated as stale
                    // whenever the service's start state is STANDBY, so the tokens and accounts
                    // origin are replaced with empty objects and written back.
                    if (start_state.Contains("STANDBY"))
                    {
                        trayLogger(TrayCommands.LOGLEVEL.ERROR, "Access token found but start state is STANDBY, force token clear and reauth.");
                        netCloudClientJson.tokens = new tray.Controls.Tokens();
                        netCloudClientJson.accountsOrigin = new tray.Controls.AccountsOrigin();
                        netCloudClientJson.WriteToFile();
                        existingSession = false;
                    }
                    else
                    {
                        existingSession = true;
                    }
                }
                else
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, "No access token found.");
                    existingSession = false;
                }
            }
            else
            {
                // No config file, create a new one
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"No config found, creating file at: {Directory.GetCurrentDirectory()}");
                // File.Create makes a new file, or empties an existing one, at the config path.
                // Empty AccountsOrigin and Tokens are serialized as indented JSON, and
                // existingSession keeps its default of false.
                using (FileStream fs = File.Create(netCloudClientJsonPath))
                {
                    netCloudClientJson = new tray.Controls.NetCloudClientJson();

                    // Initialize objects
                    netCloudClientJson.accountsOrigin = new tray.Controls.AccountsOrigin();
                    netCloudClientJson.tokens = new tray.Controls.Tokens();


                    string json = JsonConvert.SerializeObject(netCloudClientJson, Newtonsoft.Json.Formatting.Indented);
                    byte[] info = Encoding.ASCII.GetBytes(json);
                    fs.Write(info, 0, info.Length);
                }
            }

            // Handle lingering TUN adapter if no session exists
            if (!existingSession && current_state != start_state)
            {
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"No existing session and state mismatch: current_state={current_state}, start_state={start_state}. Sending logout to service to reset to STANDBY.");
                ipcClient?.logoutUser();
                current_state = await WaitForStateMatchAsync(start_state);
            }

            // Runs after the possible wait, so Startup event subscribers see the reconciled
            // current_state.
            base.OnStartup(e);
        }

        /// <summary>
        /// Returns true only when the registry value is non-empty and differs from AO_domain, which
        /// it then replaces. A missing or empty value keeps the current domain.
        /// </summary>
        public bool ReadAORegistry()
        {
            string AO = RegistryService.GetSystemSetting("AO", null) as string;
            if (!string.IsNullOrEmpty(AO))
            {
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, "AO read from Registry: " + AO);
                if (AO != AO_domain)
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Updating AO domain.");
                    AO_domain = AO;
                    return true; // Changed
                }
            }
            return false; // Unchanged
        }

        /// <summary>
        /// For example, with appLogLevel "ERROR" and registry "debug", the values differ ignoring
        /// case, so appLogLevel becomes "debug", setLogLevel receives "debug" and the method
        /// returns true. A registry value of "error" returns false without any change.
        /// </summary>
        public static bool RefreshLogLevelFromRegistry()
        {
            string registryLevel = RegistryService.GetLogLevel();
            if (string.IsNullOrEmpty(registryLevel))
            {
                trayLogger(TrayCommands.LOGLEVEL.INFO, "No LogLevel registry value found; keeping current log level.");
                return false; // Unchanged
            }

            if (!string.Equals(registryLevel, appLogLevel, StringComparison.OrdinalIgnoreCase))
            {
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Updating log level from registry: {appLogLevel} -> {registryLevel}");
                appLogLevel = registryLevel;
                TrayCommands.setLogLevel(appLogLevel.ToLower());
                return true; // Changed
            }
            return false; // Unchanged
        }

        /// <summary>
        /// Missing values and values that are not strings both come back as an empty string, never
        /// null.
        /// </summary>
        public static string ReadRegistry(string reg_key)
        {
            return RegistryService.GetSystemSetting(reg_key, null) as string ?? string.Empty;
        }

        /// <summary>
        /// Acts only while ncxAuth reports logged in or connected. When CheckOnSite returns true,
        /// the main window navigates to the on-site detection page.
        /// </summary>
        void NetworkChangedHandler(object sender, EventArgs e)
        {
            mut.WaitOne();
            trayLogger(TrayCommands.LOGLEVEL.INFO, $"Network change detected, check for OnSite.");
            if (ncxAuth?.userStatus == UserStatus.LOGGED_IN ||
               ncxAuth?.connectionStatus == ConnectionStatus.CONNECTED)
            {
                if (CheckOnSite())
                {
                    ChangeMainWindowSource("/Pages/OnSiteDetectionPage.xaml");
                }
            }
            else
            {
                trayLogger(TrayCommands.LOGLEVEL.INFO, "Ignoring network change.");
            }
            mut.ReleaseMutex();
        }

        /// <summary>
        /// Logs the full exception text, including the stack, as fatal. Only production builds
        /// restart.
        /// </summary>
        void AppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            trayLogger(TrayCommands.LOGLEVEL.FATAL, e.ExceptionObject.ToString());
            if (!IsVisualStudio)
            {
                RestartApp(true);
            }
        }

        #region Session Event Handlers

        /// <summary>
        /// Handles session switch events (lock, unlock, logoff)
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                $"Session event received: {e.Reason}, current session: {GetCurrentSessionId()}");

            // Each reason maps to one handler. Reasons not listed are logged and otherwise
            // ignored.
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    HandleSessionLock();
                    break;

                case SessionSwitchReason.SessionUnlock:
                    HandleSessionUnlock();
                    break;

                case SessionSwitchReason.ConsoleConnect:
                    HandleConsoleConnect();
                    break;

                case SessionSwitchReason.ConsoleDisconnect:
                    HandleConsoleDisconnect();
                    break;

                case SessionSwitchReason.SessionLogoff:
                    HandleSessionLogoff();
                    break;

                // Remote connect and disconnect change no state. Console status is rechecked on
                // unlock instead.
                case SessionSwitchReason.RemoteConnect:
                case SessionSwitchReason.RemoteDisconnect:
                    // We don't need to do anything for remote sessions
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                        $"Remote session event {e.Reason} - no action required");
                    break;

                default:
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                        $"Unhandled session event: {e.Reason}");
                    break;
            }
        }

        /// <summary>
        /// Handles user locking their account (Win+L, lock screen, RDP disconnect)
        /// Suspends IPC message processing while keeping the connection alive.
        /// Initiates WebService suspension via the coordinator.
        /// </summary>
        private void HandleSessionLock()
        {
            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                "User locked account. Suspending IPC message processing, maintaining connection.");

            // Suspend IPC message processing while locked
            // The service/TUN keeps running, we just don't respond to commands
            ipcClient?.SuspendProcessing();
            // Resets the claim so the next unlock or console connect can run startup again.
            // restartedAsDisconnected is also cleared so the next resume decides it afresh.
            System.Threading.Interlocked.Exchange(ref _sessionResumeStartupClaimed, 0);
            NCXAuth.restartedAsDisconnected = false;

            // Session lock: Trigger WebService suspension
            Task.Run(async () =>
            {
                try
                {
                    // Runs on the thread pool without being awaited, so the session event returns
                    // at once. Failures are only logged.
                    await webServiceStateCoordinator.HandleSuspended();
                }
                catch (Exception ex)
                {
                    trayLogger(TrayCommands.LOGLEVEL.ERROR,
                        $"Coordinator HandleSuspended failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Handles user unlocking their account
        /// Resumes IPC message processing and refreshes TUN state.
        /// Initiates WebService resume via the coordinator when the user is logged in.
        /// </summary>
        private async void HandleSessionUnlock()
        {
            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                "User unlocked account. Resuming IPC message processing and refreshing TUN state.");

            // Read new log level from Registry
            RefreshLogLevelFromRegistry();

            // Resume IPC message processing
            ipcClient?.ResumeProcessing();
            // Called after processing resumes, so that reconnect attempts start from a cleared
            // recovery state.
            ipcClient?.ClearServiceRecoveryState();

            // Store previous state and check current console status
            bool wasActiveConsole = IsActiveConsoleSession;
            // Rechecked from the OS rather than assumed, because an unlock can happen in a session
            // that is not on the console.
            IsActiveConsoleSession = CheckIsActiveConsoleSession();

            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                $"Active console status after unlock: {IsActiveConsoleSession} (was: {wasActiveConsole})");

            // Registry snapshots used for the mismatch test below. current_state is only
            // overwritten when a logout and wait actually happen.
            string current_state_registry = RegistryService.GetCurrentState();
            string start_state_registry = RegistryService.GetStartState();

            if (!existingSession)
            {
                // Logout only - tray does not write to registry; service updates current_state after logout completes.
                if (ncxAuth?.userStatus != UserStatus.LOGGED_IN &&
                    current_state_registry != start_state_registry)
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Session unlock: No session and state mismatch detected. current_state={current_state_registry}, start_state={start_state_registry}. Sending logout to service to reset to STANDBY.");
                    ipcClient?.logoutUser();

                    // The polled value, matched or not, replaces both the local snapshot and the
                    // shared current_state.
                    current_state_registry = await WaitForStateMatchAsync(start_state_registry);
                    current_state = current_state_registry;
                }

            }

            // Refresh TUN state by requesting current status from service
            RefreshTUNStateFromService();

            // Session unlock: Restore user-visible state based on auth
            if (ncxAuth != null)
            {
                // Only LOGGED_OUT and LOGGED_IN are handled. Any other status leaves the window
                // and the web services as they are.
                if (ncxAuth.userStatus == UserStatus.LOGGED_OUT)
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, "User logged out, show login screen");
                    // Show login screen if user is logged out
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The navigation is done through the dispatcher, which blocks until it has
                        // finished on the UI thread.
                        MainWindow main = (MainWindow)Application.Current.MainWindow;
                        main.Visibility = Visibility.Visible;
                        main.WindowState = WindowState.Normal;
                        main.Activate();
                        main.frame.Source = new Uri("pack://application:,,,/Pages/LoginPage.xaml");
                    });
                }
                else if (ncxAuth.userStatus == UserStatus.LOGGED_IN)
                {
                    // Check if start_state was ACTIVE before logout (connection was up)
                    string previousStartState = RegistryService.GetStartState();
                    // Only an exact "ACTIVE" start state triggers auto-reconnect. Any other value
                    // leaves the connection for the user to start.
                    bool shouldAutoReconnect = previousStartState == "ACTIVE";
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                        $"Session unlock: user logged in, start_state={previousStartState}, shouldAutoReconnect={shouldAutoReconnect}");

                    Task.Run(async () =>
                    {
                        try
                        {
                            // Whichever of unlock or console connect swaps the flag from 0 to 1
                            // first runs the startup. The other sees 1 and returns. For example,
                            // lock sets 0, unlock swaps it to 1, and a console connect before the
                            // next lock skips.
                            if (Interlocked.CompareExchange(ref _sessionResumeStartupClaimed, 1, 0) == 1)
                            {
                                trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                                    "Session unlock: startup already claimed by ConsoleConnect, skipping duplicate StartAllWithRefreshAsync");
                                return;
                            }

                            // After unlock, session is still logged in.
                            // Previously-connected sessions are still logged in and should start as disconnected.
                            NCXAuth.restartedAsDisconnected = !shouldAutoReconnect;

                            // Check if user preference requires WebService refresh/startup
                            await webServiceStateCoordinator.StartAllWithRefreshAsync();

                            // Auto-reconnect if the connection was ACTIVE before screen lock/logoff
                            if (shouldAutoReconnect)
                            {
                                trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                                    "Session unlock: start_state was ACTIVE, sending connect command for auto-reconnect");
                                // Small delay to ensure service is fully resumed and ready
                                await Task.Delay(500);
                                // connectClient is called on the UI thread after the web services
                                // have started and after the short delay.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ((App)Application.Current).ipcClient?.connectClient();
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            trayLogger(TrayCommands.LOGLEVEL.ERROR,
                                $"Coordinator StartAllWithRefreshAsync failed: {ex.Message}");
                        }
                    });
                }
            }           

            // Update UI based on active console status
            UpdateUIForActiveConsoleStatus(IsActiveConsoleSession);
        }

        /// <summary>
        /// Handles user switching to this session (Fast User Switching, command line tscon)
        /// </summary>
        private async void HandleConsoleConnect()
        {
            // Unlike unlock, this handler sets console status to true directly and does not
            // refresh the log level.
            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                $"Console connected to this session ({GetCurrentSessionId()}). User can now control TUN.");            

            // Clear cached gateway fail count so reconnect can retry host approval
            ipcClient?.ClearServiceRecoveryState();

            // Store previous state and check current console status
            bool wasActiveConsole = IsActiveConsoleSession;
            IsActiveConsoleSession = true; // We are now the active console

            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                $"Active console status: {IsActiveConsoleSession} (was: {wasActiveConsole})");

            

            // Registry states are read only for a logged-out user with no session. A logged-in
            // user skips the logout path entirely.
            if (!existingSession)
            {
                // Logout only - tray does not write to registry; service updates current_state after logout completes.
                if (ncxAuth?.userStatus != UserStatus.LOGGED_IN)
                {
                    
                    string current_state_registry = RegistryService.GetCurrentState();
                    string start_state_registry = RegistryService.GetStartState();

                    if (current_state_registry != start_state_registry)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Console connect: No session and state mismatch detected. current_state={current_state_registry}, start_state={start_state_registry}. Sending logout to service to reset to STANDBY.");
                        ipcClient?.logoutUser();

                        // Wait for service to update current_state after logout
                        current_state = await WaitForStateMatchAsync(start_state_registry);
                    }
                }
            }            

            // Refresh TUN state by requesting current status from service
            RefreshTUNStateFromService();
            // Passes true directly, matching the status set above, before any logged-in startup
            // work begins.
            UpdateUIForActiveConsoleStatus(true);

            // Console connect: If user is already logged in,
            // connecting the console to this session means we should resume/start WebService
            if (ncxAuth?.userStatus == UserStatus.LOGGED_IN)
            {
                // Check if start_state was ACTIVE before logout (connection was up)
                string previousStartState = RegistryService.GetStartState();
                // Same rule as on unlock: only an exact "ACTIVE" start state auto-reconnects.
                bool shouldAutoReconnect = previousStartState == "ACTIVE";
                trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                    $"Console connect: user logged in, start_state={previousStartState}, shouldAutoReconnect={shouldAutoReconnect}");

                Task.Run(async () =>
                {
                    try
                    {
                        // Shares the claim flag with the unlock handler. If unlock already swapped
                        // it to 1, this startup is skipped until a lock or console disconnect
                        // resets it.
                        if (Interlocked.CompareExchange(ref _sessionResumeStartupClaimed, 1, 0) == 1)
                        {
                            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                                "Console connect: startup already claimed by SessionUnlock, skipping duplicate StartAllWithRefreshAsync");
                            return;
                        }

                        // After console connect (e.g. after forced logout and fresh login),
                        // previously-connected sessions are still logged in and should show
                        // an explicit prompt instead of silently auto-reconnecting.
                        NCXAuth.restartedAsDisconnected = !shouldAutoReconnect;

                        // Check if user preference requires WebService refresh/startup
                        await webServiceStateCoordinator.StartAllWithRefreshAsync();

                        // Auto-reconnect if the connection was ACTIVE before screen lock/logoff
                        if (shouldAutoReconnect)
                        {
                            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                                "Console connect: start_state was ACTIVE, sending connect command for auto-reconnect");
                            // Small delay to ensure service is fully resumed and ready
                            await Task.Delay(500);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ((App)Application.Current).ipcClient?.connectClient();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.ERROR,
                            $"Coordinator StartAllWithRefreshAsync failed on console connect: {ex.Message}");
                    }
                });
            }
        }

        /// <summary>
        /// Handles user switching away from this session
        /// </summary>
        private void HandleConsoleDisconnect()
        {
            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                $"Console disconnected from this session ({GetCurrentSessionId()}). User is now in background.");

            // Store previous state and update console status
            bool wasActiveConsole = IsActiveConsoleSession;
            // Set directly, without querying the OS. The next unlock or console connect sets it
            // again.
            IsActiveConsoleSession = false; // We are no longer the active console

            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                $"Active console status: {IsActiveConsoleSession} (was: {wasActiveConsole})");

            // Resetting the claim here lets the next console connect or unlock run startup again.
            System.Threading.Interlocked.Exchange(ref _sessionResumeStartupClaimed, 0);
            NCXAuth.restartedAsDisconnected = false;
            Task.Run(async () =>
            {
                try
                {
                    // In the background
                    await webServiceStateCoordinator.HandleSuspended();
                }
                catch (Exception ex)
                {
                    trayLogger(TrayCommands.LOGLEVEL.ERROR,
                    $"Coordinator HandleSuspended failed on console disconnect: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Upper bound on how long logoff waits for the coordinator to suspend before shutting down
        /// anyway.
        /// </summary>
        private const int LogoffCleanupTimeoutMs = 5000;

        private void HandleSessionLogoff()
        {
            // The whole logoff sequence runs on the thread pool. The order is: suspend with a time
            // limit, disconnect if connected, close IPC, then shut down.
            Task.Run(async () =>
            {
                trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Session logoff detected for session {GetCurrentSessionId()}. Performing clean shutdown.");

                try
                {
                    var suspendTask = Task.Run(async () =>
                    {
                        try
                        {
                            // In the background
                            await webServiceStateCoordinator.HandleSuspended();
                        }
                        catch (Exception ex)
                        {
                            trayLogger(TrayCommands.LOGLEVEL.ERROR,
                                $"Coordinator HandleSuspended failed on logoff: {ex.Message}");
                        }
                    });
                    // If the delay wins, the suspension keeps running in the background while
                    // shutdown proceeds.
                    Task completedTask = await Task.WhenAny(suspendTask, Task.Delay(LogoffCleanupTimeoutMs));
                    if (completedTask != suspendTask)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.WARN, $"Coordinator cleanup timed out after {LogoffCleanupTimeoutMs}ms, proceeding with shutdown.");
                    }
                    try
                    {
                        // A disconnect is sent only while ncxAuth reports a connection. Failures
                        // are logged and do not stop the remaining steps.
                        if (ncxAuth?.connectionStatus == ConnectionStatus.CONNECTED)
                        {
                            trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Sending disconnect notification to service on logoff.");
                            ipcClient?.disconnectClient();
                        }
                    }
                    catch (Exception ex)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error sending disconnect notification on logoff: {ex.Message}");
                    }

                    try
                    {
                        trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Closing IPC connection on logoff.");
                        ipcClient?.Close();
                    }
                    catch (Exception ex)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error closing IPC connection on logoff: {ex.Message}");
                    }

                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Shutting down pTray on session logoff.");

                    try
                    {
                        // BeginInvoke queues Shutdown on the UI thread, where OnExit then runs its
                        // cleanup.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
                    }
                    catch (Exception ex)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error invoking shutdown on logoff: {ex.Message}");
                        // Ends the process immediately with exit code 0 when shutdown cannot be
                        // queued on the dispatcher.
                        Environment.Exit(0);
                    }
                }
                catch (Exception ex)
                {
                    trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Unexpected error during logoff cleanup: {ex.Message}");
                    // Any failure outside the inner handlers also ends the process with exit code
                    // 0.
                    Environment.Exit(0);
                }
            });
        }
        
        /// <summary>
        /// Refreshes TUN state information from the service
        /// </summary>
        private void RefreshTUNStateFromService()
        {
            try
            {
                // Request current TUN status from service via IPC
                if (ipcClient != null)
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Requesting current TUN status from service.");
                    // Sent only when the IPC client exists. The registry is read either way.
                    ipcClient.RequestStatus();
                }

                // Also read current state from registry
                string registryState = RegistryService.GetCurrentState();
                // An empty registry value is ignored. ConnectionHealthText is notified only when
                // current_state actually changes.
                if (!string.IsNullOrEmpty(registryState) && registryState != current_state)
                {
                    trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"Updating current_state from registry: {registryState}");
                    current_state = registryState;
                    OnPropertyChanged(nameof(ConnectionHealthText));
                }
            }
            catch (Exception ex)
            {
                trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error refreshing TUN state: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates the UI based on whether this session is the active console
        /// </summary>
        private void UpdateUIForActiveConsoleStatus(bool isActiveConsole)
        {
            try
            {
                // Invoke blocks the calling thread until the update finishes on the UI thread.
                // Called from the UI thread, it runs inline.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Update MainWindow tray icon and menu state
                        if (Application.Current.MainWindow is MainWindow mainWindow)
                        {
                            // Update menu state to reflect current TUN status
                            mainWindow.UpdateMenuState(current_state);
                            // Notifies from the field's current value. The isActiveConsole
                            // argument is only used in the log message.
                            OnPropertyChanged(nameof(IsActiveConsoleSession));
                            trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                                $"UI updated for active console status: {isActiveConsole}");
                        }
                    }
                    catch (Exception ex)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.ERROR,
                            $"Error updating UI for active console status: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                trayLogger(TrayCommands.LOGLEVEL.ERROR,
                    $"Error dispatching UI update: {ex.Message}");
            }
        }

        #endregion

        /// <summary>
        /// With doRestart false it only disposes the tray icon, closes IPC and waits. With true it
        /// also releases the mutex, starts a new copy of the executable and shuts this one down.
        /// </summary>
        public void RestartApp(Boolean doRestart)
        {
            try
            {
                trayLogger(TrayCommands.LOGLEVEL.WARN, "Disposing of icon");
                try
                {
                    // Queued with BeginInvoke and not awaited, so the icon may be disposed after
                    // the steps below.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (Application.Current?.MainWindow is MainWindow mw)
                            {
                                mw.tb?.Icon?.Dispose();
                                mw.tb?.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error disposing UI resources: {ex.Message}");
                        }
                    }));
                }
                catch (Exception ex)
                {
                    trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error dispatching UI cleanup: {ex.Message}");
                }

                trayLogger(TrayCommands.LOGLEVEL.WARN, "Closing IPC connection.");
                ipcClient?.Close();

                trayLogger(TrayCommands.LOGLEVEL.WARN, "Restarting application.");
                // Thread.Sleep blocks the calling thread for the full three seconds, including the
                // UI thread when called from there.
                Thread.Sleep(3000); // wait for service to update state

                if (doRestart)
                {
                    // Released before Process.Start so the new instance's createdNew check
                    // succeeds.
                    ReleaseSingleInstanceMutex();

                    try
                    {
                        string appPath = Process.GetCurrentProcess().MainModule.FileName;
                        trayLogger(TrayCommands.LOGLEVEL.WARN, $"Starting new tray process: {appPath}");
                        Process.Start(appPath);
                    }
                    catch (Exception exStart)
                    {
                        trayLogger(TrayCommands.LOGLEVEL.FATAL, $"Failed to start new tray process: {exStart.Message}");
                    }

                    // Cleared so OnExit does not launch a second copy while shutting down.
                    restartRequested = false;
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                }
            }
            catch (Exception exception)
            {
                trayLogger(TrayCommands.LOGLEVEL.FATAL, $"There was an error: {exception}");
                trayLogger(TrayCommands.LOGLEVEL.FATAL, $"Error Stacktrace: {exception.StackTrace}");
                trayLogger(TrayCommands.LOGLEVEL.FATAL, "Forcing Application Restart!");
                // The fallback path repeats the release, start and shutdown sequence no matter
                // which step failed, so a restart is still attempted.
                ReleaseSingleInstanceMutex();
                try
                {
                    Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                }
                catch (Exception exLastResort)
                {
                    trayLogger(TrayCommands.LOGLEVEL.FATAL, $"Last-resort restart also failed: {exLastResort.Message}");
                }
                // Cleared for the same reason as on the normal path, so OnExit does not start
                // another copy.
                restartRequested = false;
                Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
            }
        }
    }
}
