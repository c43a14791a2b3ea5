/*
 * Keeps one overall state for a token refresh service and a config polling service and reacts to
 * events from both. Every async public operation, and each event handler that acts on a service,
 * holds the single-slot _opLock, so starts, stops, mode changes and polls run one at a time.
 * Initialize must run before anything else; it stores both services and subscribes the handlers.
 * Service errors choose a reaction: a resilience mode, a full stop, or an immediate token refresh.
 * Later successful refresh or poll events then end the mode, restart polling or retry a poll,
 * using two pending flags shared between the handlers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using tray.Commands;

namespace tray.Services
{
    /// <summary>
    /// Orchestrates TokenRefreshService and ConfigPollingService to enforce a unified 
    /// web service state (Starting, Running, Stopping, Stopped) across the tray application.
    /// </summary>
    public class WebServiceStateCoordinator : IWebServiceStateCoordinator
    {
        /// <summary>
        /// These stay null until Initialize. Each ! use follows EnsureInitialized, or sits in a
        /// handler that only runs after Initialize has subscribed it.
        /// </summary>
        private ITokenRefreshService? _tokenRefreshService;
        private IConfigPollingService? _configPollingService;
        /// <summary>
        /// SemaphoreSlim is not reentrant. Code that already holds _opLock must call the Internal
        /// helpers, never a public locking method, or its WaitAsync would wait on itself forever.
        /// </summary>
        private readonly SemaphoreSlim _opLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// This is the coordinator's own view and changes only through SetState. The single-service
        /// start and stop methods leave it alone, so it can differ from the services' own states.
        /// </summary>
        private ServiceState _state = ServiceState.Stopped;
        private bool _initialized = false;
        /// <summary>
        /// Set when the config service reports termination. The next successful token refresh
        /// clears it and restarts polling. ExitResilienceModesInternalAsync also clears it when it
        /// leaves reestablish mode.
        /// </summary>
        private bool _pendingReestablishRecovery = false;
        /// <summary>
        /// Set when a 401 leads to an immediate refresh. The next successful refresh clears it and
        /// polls once. StopAllInternalAsync also clears it.
        /// </summary>
        private bool _pendingTokenRefreshRetry = false;

        public ServiceState State => _state;

        public event EventHandler<ServiceStateChangedEventArgs>? StateChanged;
        public event EventHandler<ServiceErrorEventArgs>? ErrorOccurred;

        private void SetState(ServiceState newState)
        {
            var previousState = _state;
            // A repeated state is ignored, so StateChanged fires only on a real transition. Most
            // callers hold _opLock while it fires.
            if (previousState == newState)
                return;

            _state = newState;
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"WebServiceStateCoordinator state changed: {previousState} -> {newState}");
            StateChanged?.Invoke(this, new ServiceStateChangedEventArgs(previousState, newState));
        }

        private void EnsureInitialized()
        {
            if (!_initialized)
                throw new InvalidOperationException("WebServiceStateCoordinator has not been initialized. Call Initialize() first.");
        }

        /// <summary>
        /// Logs the error, then passes the same args to ErrorOccurred subscribers. This serves
        /// service errors and the coordinator's own failures.
        /// </summary>
        private void OnErrorOccurred(ServiceErrorEventArgs args)
        {
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"WebServiceStateCoordinator error: {args.ErrorMessage}");
            ErrorOccurred?.Invoke(this, args);
        }

        /// <summary>
        /// Initializes the coordinator and subscribes to events from both underlying services.
        /// </summary>
        public void Initialize(ITokenRefreshService tokenRefreshService, IConfigPollingService configPollingService)
        {
            if (tokenRefreshService == null)
                throw new ArgumentNullException(nameof(tokenRefreshService));
            if (configPollingService == null)
                throw new ArgumentNullException(nameof(configPollingService));

            _tokenRefreshService = tokenRefreshService;
            _configPollingService = configPollingService;

            // Both services share one handler for each event kind; the sender tells them apart.
            _tokenRefreshService.StateChanged += OnServiceStateChanged;
            _configPollingService.StateChanged += OnServiceStateChanged;

            _tokenRefreshService.ErrorOccurred += OnServiceErrorOccurred;
            _configPollingService.ErrorOccurred += OnServiceErrorOccurred;

            _configPollingService.ConfigPolled += OnConfigPolled;
            _tokenRefreshService.TokenRefreshed += OnTokenRefreshed;

            _initialized = true;
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "WebServiceStateCoordinator initialized.");
        }

        private void OnServiceStateChanged(object? sender, ServiceStateChangedEventArgs e)
        {
            // Any sender that is not a token refresh service is logged as the config polling
            // service.
            var serviceName = sender is ITokenRefreshService ? "TokenRefreshService" : "ConfigPollingService";
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, $"{serviceName} state changed: {e.PreviousState} -> {e.NewState}");
        }

        /// <summary>
        /// The method is async void, so an exception cannot reach the service that raised the
        /// event; the outer catch logs it instead. The flags are tested in a fixed order and only
        /// the first true one acts. For example, RequiresReestablish together with RequiresLogout
        /// enters soft alert mode and stops nothing.
        /// </summary>
        private async void OnServiceErrorOccurred(object? sender, ServiceErrorEventArgs e)
        {
            try
            {
                var serviceName = sender is ITokenRefreshService ? "TokenRefreshService" : "ConfigPollingService";
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"{serviceName} error: {e.ErrorMessage}, RequiresLogout={e.RequiresLogout}, RequiresTokenRefresh={e.RequiresTokenRefresh}, RequiresReestablish={e.RequiresReestablish}, ConfigServiceTerminated={e.ConfigServiceTerminated}");

                // 1. Handle resilience modes first as they override normal 'logout' behaviors
                if (e.RequiresReestablish)
                {
                    try
                    {
                        await _opLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // No pending flag is set here. OnConfigPolled ends this mode after the
                            // next successful poll.
                            await _tokenRefreshService!.EnterSoftAlertModeAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            _opLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error entering Soft Alert Mode: {ex.Message}");
                    }
                }
                else if (e.ConfigServiceTerminated)
                {
                    try
                    {
                        await _opLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // The flag is set before the await, so it stays true even if entering
                            // the mode throws. OnTokenRefreshed uses it on the next successful
                            // refresh.
                            _pendingReestablishRecovery = true;
                            await _tokenRefreshService!.EnterReestablishModeAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            _opLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error entering Reestablish Mode: {ex.Message}");
                    }
                }
                // 2. Stop all services if logout required
                else if (e.RequiresLogout)
                {
                    try
                    {
                        await _opLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // This stops both services and clears the retry flag. It does not
                            // leave any resilience mode and does not clear
                            // _pendingReestablishRecovery.
                            await StopAllInternalAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            _opLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error stopping services during RequiresLogout handling: {ex.Message}");
                    }
                }
                // 3. Token refresh triggered by 401 error
                else if (e.RequiresTokenRefresh)
                {
                    try
                    {
                        await _opLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // The flag is set before the refresh. If the refresh's success event
                            // arrives while this branch still holds _opLock, OnTokenRefreshed
                            // waits on the lock, then still finds the flag and polls.
                            _pendingTokenRefreshRetry = true;
                            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Coordinator triggering immediate token refresh due to 401 from ConfigPollingService");
                            await _tokenRefreshService!.RefreshNowAsync().ConfigureAwait(false);
                        }
                        finally
                        {
                            _opLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error performing token refresh: {ex.Message}");
                    }
                }

                // The error is forwarded after whatever handling ran, including when none of the
                // four flags was set.
                OnErrorOccurred(e);
            }
            catch (Exception ex)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Unhandled exception in OnServiceErrorOccurred: {ex.Message}");
            }
        }

        private async void OnConfigPolled(object? sender, ConfigPolledEventArgs e)
        {
            try
            {
                // The unlocked check avoids taking the lock on every poll. The check is repeated
                // under the lock because another handler or a Handle method may have left the mode
                // in between.
                if (e.Success && _tokenRefreshService!.IsInSoftAlertMode)
                {
                    try
                    {
                        await _opLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            if (_tokenRefreshService.IsInSoftAlertMode)
                            {
                                await _tokenRefreshService.ExitSoftAlertModeAsync().ConfigureAwait(false);
                                // Every mode exit in this class resets the app-wide alert override
                                // the same way.
                                App.SetResilienceAlertOverride(false);
                                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Coordinator cleared Soft Alert Mode after successful config poll recovery.");
                            }
                        }
                        finally
                        {
                            _opLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error exiting Soft Alert Mode on config recovery: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Unhandled exception in OnConfigPolled: {ex.Message}");
            }
        }

        private async void OnTokenRefreshed(object? sender, TokenRefreshedEventArgs e)
        {
            try
            {
                // A failed refresh leaves both flags as they are. If both flags are set, only the
                // recovery branch runs, and the retry flag waits for a later successful refresh.
                if (e.Success && _pendingReestablishRecovery)
                {
                    try
                    {
                        await _opLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            if (_pendingReestablishRecovery)
                            {
                                // The flag is cleared before StartAsync, so if the start throws,
                                // the exception is only logged and a later refresh does not try
                                // again.
                                _pendingReestablishRecovery = false;
                                App.SetResilienceAlertOverride(false);
                                await _configPollingService!.StartAsync().ConfigureAwait(false);
                                SetState(ServiceState.Running);
                                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Coordinator restarted ConfigPollingService after reestablish recovery.");
                            }
                        }
                        finally
                        {
                            _opLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error restarting ConfigPollingService after reestablish recovery: {ex.Message}");
                    }
                }
                else if (e.Success && _pendingTokenRefreshRetry)
                {
                    try
                    {
                        await _opLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            if (_pendingTokenRefreshRetry)
                            {
                                _pendingTokenRefreshRetry = false;
                                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Coordinator triggering immediate config poll retry after successful token refresh.");
                                // Exactly one poll runs per 401 that set the flag, however many
                                // refreshes follow.
                                await _configPollingService!.PollNowAsync().ConfigureAwait(false);
                            }
                        }
                        finally
                        {
                            _opLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error retrying config poll after token refresh: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Unhandled exception in OnTokenRefreshed: {ex.Message}");
            }
        }

        public async Task StartAllAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();

            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A return inside try still runs finally, so the lock is released.
                if (_state == ServiceState.Running)
                    return;

                SetState(ServiceState.Starting);

                // The token service starts before config polling. The cancellation token reaches
                // both starts, and a cancellation lands in the catch like any other failure.
                await _tokenRefreshService!.StartAsync(cancellationToken).ConfigureAwait(false);
                await _configPollingService!.StartAsync(cancellationToken).ConfigureAwait(false);
                SetState(ServiceState.Running);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Failed to start all services: {ex.Message}", ex));
                // On failure a service already started is stopped again and the state returns to
                // Stopped.
                await StopAllInternalAsync().ConfigureAwait(false);
            }
            finally
            {
                _opLock.Release();
            }
        }

        /// <summary>
        /// StopAllInternalAsync ends in Stopped even if a service stop throws, because each stop
        /// failure is reported rather than rethrown.
        /// </summary>
        public async Task StopAllAsync()
        {
            EnsureInitialized();

            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopAllInternalAsync().ConfigureAwait(false);
            }
            finally
            {
                _opLock.Release();
            }
        }

        /// <summary>
        /// The caller must hold _opLock. The two modes are checked separately, so both can be
        /// exited in one call. Only leaving reestablish mode clears the pending recovery flag.
        /// </summary>
        private async Task ExitResilienceModesInternalAsync()
        {
            if (_tokenRefreshService!.IsInSoftAlertMode)
            {
                await _tokenRefreshService.ExitSoftAlertModeAsync().ConfigureAwait(false);
                App.SetResilienceAlertOverride(false);
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Coordinator exited Soft Alert Mode during state change handling.");
            }
            if (_tokenRefreshService.IsInReestablishMode)
            {
                await _tokenRefreshService.ExitReestablishModeAsync().ConfigureAwait(false);
                App.SetResilienceAlertOverride(false);
                _pendingReestablishRecovery = false;
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Coordinator exited Reestablish Mode during state change handling.");
            }
        }

        /// <summary>
        /// Caller must hold _opLock. Each service stop is tried separately so one failure does not
        /// leave the other running; the state ends Stopped either way. A service started on its
        /// own is stopped too, though the coordinator state says Stopped.
        /// </summary>
        private async Task StopAllInternalAsync()
        {
            // The early return needs the coordinator and both services all Stopped. If a service
            // is still running on its own, stopping continues.
            if (_state == ServiceState.Stopped && _tokenRefreshService!.State == ServiceState.Stopped && _configPollingService!.State == ServiceState.Stopped)
                return;

            SetState(ServiceState.Stopping);

            // Clearing the flag before the stops keeps a refresh success during shutdown from
            // starting a poll.
            _pendingTokenRefreshRetry = false;

            try
            {
                await _tokenRefreshService!.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Error stopping TokenRefreshService: {ex.Message}", ex));
            }

            try
            {
                await _configPollingService!.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Error stopping ConfigPollingService: {ex.Message}", ex));
            }

            SetState(ServiceState.Stopped);
        }

        /// <summary>
        /// This and the three methods after it act on one service and leave _state unchanged.
        /// Failures go to ErrorOccurred instead of the caller, and a service already in the target
        /// state is skipped.
        /// </summary>
        public async Task StartTokenRefreshServiceAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_tokenRefreshService!.State == ServiceState.Running)
                    return;

                await _tokenRefreshService.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Failed to start TokenRefreshService: {ex.Message}", ex));
            }
            finally
            {
                _opLock.Release();
            }
        }

        public async Task StopTokenRefreshServiceAsync()
        {
            EnsureInitialized();
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_tokenRefreshService!.State == ServiceState.Stopped)
                    return;

                await _tokenRefreshService.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Failed to stop TokenRefreshService: {ex.Message}", ex));
            }
            finally
            {
                _opLock.Release();
            }
        }

        public async Task StartConfigPollingServiceAsync(CancellationToken cancellationToken = default)
        {
            EnsureInitialized();
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_configPollingService!.State == ServiceState.Running)
                    return;

                await _configPollingService.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Failed to start ConfigPollingService: {ex.Message}", ex));
            }
            finally
            {
                _opLock.Release();
            }
        }

        public async Task StopConfigPollingServiceAsync()
        {
            EnsureInitialized();
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_configPollingService!.State == ServiceState.Stopped)
                    return;

                await _configPollingService.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Failed to stop ConfigPollingService: {ex.Message}", ex));
            }
            finally
            {
                _opLock.Release();
            }
        }

        /// <summary>
        /// Handles WSM SUSPENDED state by stopping all services and exiting resilience modes.
        /// </summary>
        public async Task HandleSuspended()
        {
            EnsureInitialized();
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "WebServiceStateCoordinator handling SUSPENDED.");
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Modes are exited before stopping so the pending recovery flag is cleared.
                // Otherwise a later refresh success could restart polling after the stop.
                await ExitResilienceModesInternalAsync().ConfigureAwait(false);
                await StopAllInternalAsync().ConfigureAwait(false);
            }
            finally
            {
                _opLock.Release();
            }
        }

        /// <summary>
        /// Handles WSM GATEWAY_REPAIRING state by stopping all services and exiting resilience modes.
        /// </summary>
        public async Task HandleGatewayRepairing()
        {
            EnsureInitialized();
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "WebServiceStateCoordinator handling GATEWAY_REPAIRING.");
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await ExitResilienceModesInternalAsync().ConfigureAwait(false);
                await StopAllInternalAsync().ConfigureAwait(false);
            }
            finally
            {
                _opLock.Release();
            }
        }

        /// <summary>
        /// Handles WSM DISCONNECTED state by stopping all services and exiting resilience modes.
        /// </summary>
        public async Task HandleDisconnected()
        {
            EnsureInitialized();
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "WebServiceStateCoordinator handling DISCONNECTED.");
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await ExitResilienceModesInternalAsync().ConfigureAwait(false);
                await StopAllInternalAsync().ConfigureAwait(false);
            }
            finally
            {
                _opLock.Release();
            }
        }

        /// <summary>
        /// Starts all web services and forces an immediate token refresh first.
        /// </summary>
        public async Task StartAllWithRefreshAsync()
        {
            EnsureInitialized();
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "WebServiceStateCoordinator starting all services with refresh.");
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // When already running, the refresh is skipped and config is polled once under the
                // lock.
                if (_state == ServiceState.Running)
                {
                    await _configPollingService!.PollNowAsync().ConfigureAwait(false);
                    return;
                }

                SetState(ServiceState.Starting);

                await _tokenRefreshService!.StartAsync().ConfigureAwait(false);
                // Polling starts only after this refresh reports true. On false, only the token
                // service, which is the only one started so far, is stopped and the state returns
                // to Stopped.
                var success = await _tokenRefreshService.RefreshNowAsync().ConfigureAwait(false);
                if (!success)
                {
                    OnErrorOccurred(new ServiceErrorEventArgs("Token refresh failed during startup. Stopping services.", null));
                    try
                    {
                        await _tokenRefreshService.StopAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error stopping TokenRefreshService after failed startup refresh: {ex.Message}");
                    }
                    SetState(ServiceState.Stopped);
                    return;
                }

                await _configPollingService!.StartAsync().ConfigureAwait(false);
                SetState(ServiceState.Running);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"Error during service startup: {ex.Message}", ex));
                // Recovery here stops only the token service and sets the state to Stopped.
                try
                {
                    await _tokenRefreshService!.StopAsync().ConfigureAwait(false);
                }
                catch (Exception stopEx)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Error stopping TokenRefreshService during startup error recovery: {stopEx.Message}");
                }
                SetState(ServiceState.Stopped);
            }
            finally
            {
                _opLock.Release();
            }
        }

        /// <summary>
        /// Reads the service state directly without taking _opLock.
        /// </summary>
        public ServiceState GetTokenRefreshServiceState()
        {
            EnsureInitialized();
            return _tokenRefreshService!.State;
        }

        public async Task<bool> PollConfigNowAsync()
        {
            EnsureInitialized();
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Exceptions become false plus an ErrorOccurred event, so callers only see the
                // bool.
                return await _configPollingService!.PollNowAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"On-demand config poll failed: {ex.Message}", ex));
                return false;
            }
            finally
            {
                _opLock.Release();
            }
        }

        public async Task<bool> PollConfigOnceAsync()
        {
            EnsureInitialized();
            await _opLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Runs under the lock and handles errors the same way as PollConfigNowAsync.
                return await _configPollingService!.PollOnceAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnErrorOccurred(new ServiceErrorEventArgs($"One-shot config poll failed: {ex.Message}", ex));
                return false;
            }
            finally
            {
                _opLock.Release();
            }
        }

        public ServiceState GetConfigPollingServiceState()
        {
            EnsureInitialized();
            // Like GetTokenRefreshServiceState, this reads the state without taking _opLock.
            return _configPollingService!.State;
        }
    }
}
