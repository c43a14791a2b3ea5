using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace tray.Services
{
    /// <summary>
    /// Token refresh service that manages automatic background refresh of authentication tokens.
    /// Refreshes access tokens at half their expiration time.
    /// </summary>
    public class TokenRefreshService : ITokenRefreshService, IDisposable
    {
        /// <summary>
        /// Guards _state and its transitions. _refreshLock separately guards _inFlightRefresh, so a
        /// state change never waits on a refresh.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly object _refreshLock = new object();
        private readonly string _tokenEndpoint;
        private ServiceState _state;
        private Timer _refreshTimer;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// UTC time of the next scheduled refresh. It is null after StopAsync, which makes
        /// GetTimeUntilNextRefresh return null.
        /// </summary>
        private DateTime? _nextRefreshTime;
        private bool _disposed;
        /// <summary>
        /// The refresh shared by concurrent callers. It is guarded by _refreshLock and is null when
        /// no refresh is running.
        /// </summary>
        private Task<bool> _inFlightRefresh;

        // Default token expiry time in seconds (2 hours) when ExpiresIn is not available
        private const int DEFAULT_EXPIRY_SECONDS = 7200;

        // Soft Alert Mode: When true, transient errors are silently logged without UI alerts
        private bool _isInSoftAlertMode = false;

        // Reestablish Mode: Aggressive retry to recover from permanent server errors
        private bool _isInReestablishMode = false;
        private Timer _reestablishTimer;
        private DateTime? _reestablishStartTime;
        private TimeSpan _reestablishInterval = TimeSpan.FromMinutes(10);  // Default 10 minutes
        private TimeSpan _reestablishMaxDuration = TimeSpan.FromHours(22);  // Default 22 hours
        private int _reestablishAttemptCount = 0;

        /// <summary>
        /// Gets the current state of the service.
        /// </summary>
        public ServiceState State 
        { 
            get 
            {
                lock (_stateLock)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// Event raised when the service state changes.
        /// </summary>
        public event EventHandler<ServiceStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Event raised when a token refresh succeeds.
        /// </summary>
        public event EventHandler<TokenRefreshedEventArgs> TokenRefreshed;

        /// <summary>
        /// Event raised when an error occurs in the service.
        /// </summary>
        public event EventHandler<ServiceErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Initializes a new instance of the TokenRefreshService class.
        /// </summary>
        /// <param name="tokenEndpoint">The token endpoint URL for refreshing tokens.</param>
        public TokenRefreshService(string tokenEndpoint)
        {
            _tokenEndpoint = tokenEndpoint ?? throw new ArgumentNullException(nameof(tokenEndpoint));
        }

        /// <summary>
        /// Starts the token refresh service asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the start operation.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            lock (_stateLock)
            {
                // Check and set happen under one lock, so two concurrent starts cannot both get
                // past this point.
                if (_state == ServiceState.Running || _state == ServiceState.Starting)
                    return;

                // ChangeState raises StateChanged while _stateLock is held, so handlers run inside
                // the lock.
                ChangeState(ServiceState.Starting);
            }

            try
            {
                // Linked to the caller's token. Cancelling either it or this source through
                // StopAsync ends pending backoff waits and makes later timer ticks return early.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                // Initialize token store if needed
                if (App.tokenStore == null)
                {
                    App.tokenStore = new EncryptedTokenStore();
                }

                // Get current tokens to determine refresh interval
                TokenSet tokens = App.tokenStore.LoadTokens();
                if (tokens == null)
                {
                    throw new InvalidOperationException("No tokens available to refresh");
                }

                // Calculate refresh interval: half the time until token expires
                int expiresIn = tokens.ExpiresIn > 0 ? tokens.ExpiresIn : DEFAULT_EXPIRY_SECONDS;
                // Example: expires_in 3600 gives a refresh interval of 1800 seconds; a token saved
                // 1000 seconds ago is refreshed in 800 seconds.
                int refreshInterval = expiresIn / 2;

                // Calculate the elapsed time since the token was saved
                var elapsedSinceTokenSave = DateTime.UtcNow - tokens.SavedAt;
                // A SavedAt in the future makes the elapsed time negative and pushes the first
                // refresh past the half-life. An unset SavedAt gives an elapsed time far beyond
                // expiresIn, so the branch below runs and replaces this value.
                int remainingSeconds = refreshInterval - (int)elapsedSinceTokenSave.TotalSeconds;

                // Check if token is already expired (fully, not just at half-life)
                // The token lasts expires_in seconds total, so it's expired when elapsed >= expires_in
                // The half-life refresh is just a convenience - we should refresh on startup if token is fully expired
                if (elapsedSinceTokenSave.TotalSeconds >= expiresIn)
                {
                    // Token fully expired - refresh immediately
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                        $"Access token expired ({elapsedSinceTokenSave.TotalSeconds:F0}s since save, expires_in={expiresIn}s) - refreshing immediately on startup");

                    // Attempt immediate refresh
                    var refreshSuccess = await PerformTokenRefreshAsync().ConfigureAwait(false);
                    // Start fails rather than falling back to a schedule: the catch below sets
                    // Stopped, raises ErrorOccurred and rethrows.
                    if (!refreshSuccess)
                    {
                        // Refresh failed - propagate failure to caller
                        throw new InvalidOperationException("Token refresh failed on startup - access token was expired");
                    }
                    
                    // Reload tokens after refresh
                    tokens = App.tokenStore.LoadTokens();
                    expiresIn = tokens.ExpiresIn > 0 ? tokens.ExpiresIn : DEFAULT_EXPIRY_SECONDS;
                    // The token was just saved, so the full half-life applies with nothing elapsed
                    // to subtract.
                    remainingSeconds = expiresIn / 2;
                }
                else if (remainingSeconds <= 0)
                {
                    // Token is at or past refresh window but not fully expired
                    // Use minimum delay
                    remainingSeconds = 1;
                }

                // Example of the floor above: expires_in 3600 with 2000 seconds elapsed gives
                // -200, so the refresh runs after 1 second. The one-shot timer below shares this
                // delay, and its millisecond due time fits in int only while the delay is under
                // 2,147,483 seconds.
                _nextRefreshTime = DateTime.UtcNow.AddSeconds(remainingSeconds);

                // Create timer with the calculated remaining time
                _refreshTimer = new Timer(OnTimerCallback, null, remainingSeconds * 1000, Timeout.Infinite);

                Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                    $"Next token refresh scheduled in {remainingSeconds} seconds at {_nextRefreshTime:yyyy-MM-dd HH:mm:ss} UTC");

                lock (_stateLock)
                {
                    ChangeState(ServiceState.Running);
                }

                await Task.CompletedTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On any failure the service ends Stopped, and the exception reaches the caller
                // after ErrorOccurred.
                lock (_stateLock)
                {
                    ChangeState(ServiceState.Stopped);
                }
                ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                    "Failed to start token refresh service: " + ex.Message, ex));
                throw;
            }
        }

        /// <summary>
        /// Stops the token refresh service asynchronously.
        /// </summary>
        /// <returns>A task representing the asynchronous stop operation.</returns>
        public async Task StopAsync()
        {
            lock (_stateLock)
            {
                // Only the first of several concurrent stops proceeds.
                if (_state == ServiceState.Stopped || _state == ServiceState.Stopping)
                    return;

                ChangeState(ServiceState.Stopping);
            }

            try
            {
                // Cancelled here, disposed only in Dispose. Reestablish Mode is left as it is, but
                // its timer callback sees this cancellation and returns without an attempt.
                _cancellationTokenSource?.Cancel();

                if (_refreshTimer != null)
                {
                    // Disarmed before disposal so no new tick is queued. A callback already
                    // running can still finish its refresh.
                    _refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _refreshTimer.Dispose();
                    _refreshTimer = null;
                }

                _nextRefreshTime = null;

                lock (_stateLock)
                {
                    ChangeState(ServiceState.Stopped);
                }

                await Task.CompletedTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                    "Error stopping token refresh service: " + ex.Message, ex));
                throw;
            }
        }

        /// <summary>
        /// Forces an immediate token refresh.
        /// </summary>
        /// <returns>A task representing the asynchronous refresh operation. Returns true if successful, false otherwise.</returns>
        public async Task<bool> RefreshNowAsync()
        {
            // Read without the lock. Only Stopped is rejected, so calls during Starting or
            // Stopping go through, and a refresh already in flight is joined rather than repeated.
            if (_state == ServiceState.Stopped)
            {
                throw new InvalidOperationException("Service must be started before calling RefreshNowAsync");
            }

            return await PerformTokenRefreshAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the current session by attempting a token refresh with a 30-second timeout.
        /// This is used after system wake to detect stale local tokens - if the server revoked the session
        /// while the laptop was sleeping, this will fail with an auth error.
        /// </summary>
        /// <returns>True if the session is valid (refresh succeeded), false if session was revoked or error occurred</returns>
        public async Task<bool> ValidateSessionAsync()
        {
            if (App.tokenStore == null)
                App.tokenStore = new EncryptedTokenStore();

            // 30-second timeout
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                // The shared source is swapped for this 30-second one, so the request and any
                // backoff waits are cut off after 30 seconds in total. If a refresh is already in
                // flight, this call awaits it instead of starting one.
                _cancellationTokenSource = cts;
                try
                {
                    // A timeout comes back as false, since the core method catches cancellation.
                    return await PerformTokenRefreshAsync().ConfigureAwait(false);
                }
                finally
                {
                    // Cleared in finally, before the using block disposes the source, so later
                    // readers see null rather than a disposed source.
                    _cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Gets the time remaining until the next automatic token refresh.
        /// </summary>
        /// <returns>A TimeSpan representing the time until next refresh, or null if service is not running.</returns>
        public TimeSpan? GetTimeUntilNextRefresh()
        {
            lock (_stateLock)
            {
                if (_nextRefreshTime.HasValue && _state == ServiceState.Running)
                {
                    var timeRemaining = _nextRefreshTime.Value - DateTime.UtcNow;
                    // Clamped at zero when the scheduled time has passed but the timer has not yet
                    // been re-armed.
                    return timeRemaining.TotalSeconds > 0 ? timeRemaining : TimeSpan.Zero;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the service is currently in Soft Alert Mode.
        /// When in Soft Alert Mode, transient errors are silently ignored without UI alerts.
        /// </summary>
        public bool IsInSoftAlertMode => _isInSoftAlertMode;

        /// <summary>
        /// Enters Soft Alert Mode: transient errors will be silently logged without UI alerts.
        /// Used during extended sleep recovery when server errors are expected and non-fatal.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task EnterSoftAlertModeAsync()
        {
            _isInSoftAlertMode = true;
            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                "TokenRefreshService entering Soft Alert Mode: transient errors will be silently ignored");
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Exits Soft Alert Mode: errors will resume normal UI alert behavior.
        /// Called on successful refresh or permanent error detection.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task ExitSoftAlertModeAsync()
        {
            _isInSoftAlertMode = false;
            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                "TokenRefreshService exiting Soft Alert Mode: returning to normal behavior");
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a value indicating whether the service is currently in Reestablish Mode.
        /// When in Reestablish Mode, aggressive timed retries attempt to recover from permanent server errors.
        /// </summary>
        public bool IsInReestablishMode => _isInReestablishMode;

        /// <summary>
        /// Gets or sets the time interval between refresh retry attempts in Reestablish Mode.
        /// Default: 10 minutes. Configurable for testing (e.g., 1-2 minutes for faster test cycles).
        /// </summary>
        public TimeSpan ReestablishInterval
        {
            // Converted to int milliseconds for Timer, so it must be zero or more and under about
            // 24.8 days. Zero fires each tick at once; exactly -1 ms never fires; other negative
            // values make the Timer throw.
            get => _reestablishInterval;
            set => _reestablishInterval = value;
        }

        /// <summary>
        /// Gets or sets the maximum duration for Reestablish Mode before giving up and logging out.
        /// Default: 22 hours. Configurable for testing (e.g., 20 minutes for faster test cycles).
        /// </summary>
        public TimeSpan ReestablishMaxDuration
        {
            // Checked only at the start of each attempt, so logout comes on the first tick after
            // this duration has passed, not exactly when it passes.
            get => _reestablishMaxDuration;
            set => _reestablishMaxDuration = value;
        }

        /// <summary>
        /// Enters Reestablish Mode: aggressive timed refresh retries to recover from permanent server errors.
        /// Called after permanent errors (4xx) when session may still be valid on server.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task EnterReestablishModeAsync()
        {
            // Exit Soft Alert Mode if active
            if (_isInSoftAlertMode)
            {
                await ExitSoftAlertModeAsync().ConfigureAwait(false);
            }

            _isInReestablishMode = true;
            // Reset on every call, so entering again restarts the window and the attempt count.
            _reestablishStartTime = DateTime.UtcNow;
            _reestablishAttemptCount = 0;

            // Pause normal refresh schedule while in reestablish mode
            if (_refreshTimer != null)
            {
                // Paused rather than disposed, so ExitReestablishModeAsync can re-arm the same
                // timer.
                _refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            // Start timer with configured interval (10 minutes default, configurable for testing)
            int intervalMs = (int)_reestablishInterval.TotalMilliseconds;
            // One-shot. The first attempt waits a full interval, and later ticks happen only
            // through ScheduleNextReestablishTick after a transient failure. Entering again
            // replaces the timer of the earlier entry.
            _reestablishTimer?.Dispose();
            _reestablishTimer = new Timer(OnReestablishTimerCallback, null, intervalMs, Timeout.Infinite);

            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                $"TokenRefreshService entering Reestablish Mode: refresh every {_reestablishInterval.TotalMinutes} minutes for up to {_reestablishMaxDuration.TotalHours} hours");

            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Exits Reestablish Mode: either successful refresh or timeout.
        /// Restarts normal refresh timer if the service is still running.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task ExitReestablishModeAsync()
        {
            // Callable when not in the mode; the reason only changes the log text.
            string reason = _isInReestablishMode ? "clean exit" : "already not in reestablish mode";
            _isInReestablishMode = false;
            _reestablishStartTime = null;
            _reestablishAttemptCount = 0;

            // Dispose reestablish timer
            if (_reestablishTimer != null)
            {
                _reestablishTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _reestablishTimer.Dispose();
                _reestablishTimer = null;
            }

            // Restart normal refresh schedule if service is still running
            if (_state == ServiceState.Running && _refreshTimer != null)
            {
                // Re-armed only while Running and while StopAsync has not disposed the timer. The
                // stored token gets a full half-life from now; expires_in 7200 puts the next
                // refresh 3600 seconds out.
                TokenSet tokens = App.tokenStore?.LoadTokens();
                if (tokens != null)
                {
                    int expiresIn = tokens.ExpiresIn > 0 ? tokens.ExpiresIn : DEFAULT_EXPIRY_SECONDS;
                    int refreshInterval = expiresIn / 2;
                    _nextRefreshTime = DateTime.UtcNow.AddSeconds(refreshInterval);
                    _refreshTimer.Change(refreshInterval * 1000, Timeout.Infinite);
                    
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                        $"Normal refresh timer restarted, next refresh in {refreshInterval} seconds");
                }
            }

            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                $"TokenRefreshService exiting Reestablish Mode: {reason}");

            await Task.CompletedTask.ConfigureAwait(false);
        }

        private void OnReestablishTimerCallback(object state)
        {
            // Ignores a tick that was already queued when the mode ended.
            if (!_isInReestablishMode)
                return;

            if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
                return;

            // Run the reestablish attempt
            _ = Task.Run(async () =>
            {
                await PerformTokenRefreshInReestablishModeAsync().ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Performs a single token refresh attempt specifically for Reestablish Mode.
        /// On success, exits reestablish mode and restarts normal refresh timer.
        /// On permanent error, exits reestablish mode and triggers logout.
        /// On transient error, continues to schedule next reestablish tick.
        /// </summary>
        private async Task PerformTokenRefreshInReestablishModeAsync()
        {
            if (!_isInReestablishMode)
                return;

            _reestablishAttemptCount++;

            // With no start time the elapsed time is zero, so the timeout cannot fire.
            var elapsed = DateTime.UtcNow - (_reestablishStartTime ?? DateTime.UtcNow);
            // With the defaults, ticks come every 10 minutes plus request time, so on the order of
            // 130 attempts run before this branch ends the mode.
            if (elapsed > _reestablishMaxDuration)
            {
                Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                    $"Reestablish Mode timeout: elapsed {elapsed.TotalHours:F1} hours exceeds max duration of {_reestablishMaxDuration.TotalHours:F1} hours");

                // Cleared directly rather than through ExitReestablishModeAsync, so the normal
                // refresh timer stays paused. Logout is requested through requiresDisconnect,
                // not the requiresLogout flag that TriggerLogout sets.
                _isInReestablishMode = false;
                _reestablishStartTime = null;
                _reestablishAttemptCount = 0;

                // Dispose reestablish timer
                if (_reestablishTimer != null)
                {
                    _reestablishTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _reestablishTimer.Dispose();
                    _reestablishTimer = null;
                }

                // Maximum duration exceeded - give up and log out
                ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                    $"Reestablish Mode timeout after {elapsed.TotalHours:F1} hours",
                    null, requiresDisconnect: true));

                return;
            }

            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                $"Reestablish Mode refresh attempt #{_reestablishAttemptCount}, elapsed: {elapsed.TotalMinutes:F1} minutes");

            try
            {
                if (App.tokenStore == null)
                {
                    App.tokenStore = new EncryptedTokenStore();
                }

                TokenSet tokens = App.tokenStore.LoadTokens();
                if (tokens == null || string.IsNullOrEmpty(tokens.RefreshToken))
                {
                    string reason = "No refresh token available in Reestablish Mode";
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.ERROR, reason);
                    // Exit Reestablish Mode and log out
                    await ExitReestablishModeAndLogoutAsync("No refresh token available").ConfigureAwait(false);
                    // No request is sent and the mode ends in logout, unlike the normal path,
                    // which only reports the failure.
                    return;
                }

                var parameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", tokens.RefreshToken }
                };

                if (App.httpClientManager == null)
                {
                    App.httpClientManager = new HttpClientManager(3);
                }

                HttpResponseMessage response = await App.httpClientManager.PostFormAsync(
                    _tokenEndpoint,
                    parameters,
                    null,
                    30,
                    _cancellationTokenSource?.Token ?? CancellationToken.None
                ).ConfigureAwait(false);

                // Handle null response case
                if (response == null)
                {
                    // A null response is treated as a transient failure and tried again on the
                    // next interval.
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                        "Null response in Reestablish Mode, treating as transient error");
                    ScheduleNextReestablishTick();
                    return;
                }

                if (response.IsSuccessStatusCode)
                {
                    string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    System.Collections.Generic.Dictionary<string, string> responseData =
                        JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(responseJson);

                    int expiresIn = DEFAULT_EXPIRY_SECONDS;
                    if (responseData.ContainsKey("expires_in"))
                    {
                        if (!int.TryParse(responseData["expires_in"], out expiresIn) || expiresIn <= 0)
                        {
                            expiresIn = DEFAULT_EXPIRY_SECONDS;
                        }
                    }

                    TokenSet newTokens = new TokenSet
                    {
                        AccessToken = responseData.ContainsKey("access_token") ? responseData["access_token"] : null,
                        RefreshToken = responseData.ContainsKey("refresh_token") ? responseData["refresh_token"] : tokens.RefreshToken,
                        NcxToken = responseData.ContainsKey("ncx_token") ? responseData["ncx_token"] : null,
                        TokenType = responseData.ContainsKey("token_type") ? responseData["token_type"] : "Bearer",
                        ExpiresIn = expiresIn,
                        SavedAt = DateTime.UtcNow
                    };

                    App.tokenStore.SaveTokens(newTokens);

                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                        $"Token refresh succeeded in Reestablish Mode after {_reestablishAttemptCount} attempt(s), elapsed: {elapsed.TotalMinutes:F1} minutes");

                    // Exit Reestablish Mode and restart normal refresh timer
                    await ExitReestablishModeAsync().ConfigureAwait(false);

                    // Raised after the exit, so handlers already see the normal schedule restored.
                    TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(expiresIn));
                }
                else
                {
                    // As in the normal path, any non-success code below 500 is permanent: no
                    // further ticks, then logout. 500 and above re-arms the timer for another full
                    // interval, with no backoff.
                    int statusCode = (int)response.StatusCode;

                    // Check if this is a transient (5xx) or permanent (4xx) error
                    if (statusCode < 500)
                    {
                        // Permanent error (4xx) in Reestablish Mode
                        // Exit Reestablish Mode and log out, do NOT continue retrying
                        string reason = $"Non-transient error ({response.StatusCode}) in Reestablish Mode";
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE, reason);
                        await ExitReestablishModeAndLogoutAsync(reason).ConfigureAwait(false);
                        return;
                    }
                    else
                    {
                        // Transient error (5xx) - schedule next attempt in Reestablish Mode
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                            $"Transient error ({response.StatusCode}) ignored in Reestablish Mode, waiting for next interval");
                        ScheduleNextReestablishTick();
                    }
                }
            }
            catch (OperationCanceledException ocEx)
            {
                // A cancellation of the service's own token, such as from StopAsync, re-arms
                // nothing, so attempts stop while the mode flag stays set.
                if (ocEx is TaskCanceledException && (_cancellationTokenSource == null || !_cancellationTokenSource.Token.IsCancellationRequested))
                {
                    // Timeout - always transient in Reestablish Mode
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                        $"Request timeout ignored in Reestablish Mode, waiting for next interval");
                    ScheduleNextReestablishTick();
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Network error - always transient in Reestablish Mode
                string innerMessage = httpEx.InnerException?.Message ?? "no additional detail";
                Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                    $"Network error ignored in Reestablish Mode: {httpEx.Message} (Inner: {innerMessage}), waiting for next interval");
                // Network errors never end the mode. Only the maximum duration, a status below
                // 500, a missing refresh token or an unexpected exception do.
                ScheduleNextReestablishTick();
            }
            catch (Exception ex)
            {
                // Unexpected error - exit Reestablish Mode and log out
                string reason = "Unexpected error in Reestablish Mode: " + ex.Message;
                Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.ERROR, reason);

                // Unexpected errors, including a body that is not a flat string map, end the mode
                // with logout.
                await ExitReestablishModeAndLogoutAsync(reason).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Schedules the next tick in Reestablish Mode and resets the timer.
        /// Used after transient errors to continue aggressive retry schedule.
        /// </summary>
        private void ScheduleNextReestablishTick()
        {
            // Does nothing once the mode has ended or its timer was disposed, so a late result
            // cannot restart the ticks.
            if (_isInReestablishMode && _reestablishTimer != null)
            {
                int intervalMs = (int)_reestablishInterval.TotalMilliseconds;
                _reestablishTimer.Change(intervalMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Exits Reestablish Mode and triggers logout.
        /// </summary>
        private async Task ExitReestablishModeAndLogoutAsync(string reason)
        {
            // Unlike ExitReestablishModeAsync, this leaves the normal refresh timer paused.
            _isInReestablishMode = false;
            _reestablishStartTime = null;
            _reestablishAttemptCount = 0;

            // Dispose reestablish timer
            if (_reestablishTimer != null)
            {
                _reestablishTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _reestablishTimer.Dispose();
                _reestablishTimer = null;
            }

            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                "TokenRefreshService exiting Reestablish Mode due to: " + reason);

            TriggerLogout(reason);
            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Timer callback for automatic token refresh.
        /// </summary>
        /// <param name="state">Not used, but required by Timer delegate.</param>
        private void OnTimerCallback(object state)
        {
            // Ticks after StopAsync cancels the source return without refreshing.
            if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
                return;

            _ = Task.Run(async () =>
            {
                // Joins a refresh already in flight rather than sending a second request.
                var success = await PerformTokenRefreshAsync();

                // Calculate next refresh time and reset the timer, but only if service is still running
                if (_state == ServiceState.Running)
                {
                    // Every refresh re-arms the one-shot timer while the service runs, so a failure
                    // that does not log out is tried again; a logout stops the service.
                    TokenSet tokens = App.tokenStore.LoadTokens();
                    if (tokens != null)
                    {
                        int expiresIn = tokens.ExpiresIn > 0 ? tokens.ExpiresIn : DEFAULT_EXPIRY_SECONDS;
                        int refreshInterval = expiresIn / 2;

                        _nextRefreshTime = DateTime.UtcNow.AddSeconds(refreshInterval);

                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                            $"Next token refresh scheduled in {refreshInterval} seconds at {_nextRefreshTime:yyyy-MM-dd HH:mm:ss} UTC");

                        lock (_stateLock)
                        {
                            // Checked again under the lock, because StopAsync may have run since
                            // the unlocked check above.
                            if (_refreshTimer != null && _state == ServiceState.Running)
                            {
                                _refreshTimer.Change(refreshInterval * 1000, Timeout.Infinite);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Performs the actual token refresh operation with retry logic and exponential backoff.
        /// Only one refresh request may execute at a time — concurrent callers are coalesced
        /// so they all await the same in-flight task. This serializes refresh attempts against
        /// rotating-refresh-token servers and avoids spurious 401s from racing refresh calls.
        /// </summary>
        /// <returns>A task representing the asynchronous operation. Returns true if successful, false if failed after retries.</returns>
        private Task<bool> PerformTokenRefreshAsync()
        {
            Task<bool> taskToAwait;
            lock (_refreshLock)
            {
                // While a refresh is still running, every caller gets the same task and the same
                // result, so only one request reaches the token endpoint. Once it completes, the
                // next call starts a new operation.
                if (_inFlightRefresh != null && !_inFlightRefresh.IsCompleted)
                {
                    taskToAwait = _inFlightRefresh;
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                        "Token refresh already in progress - awaiting existing operation instead of issuing a duplicate request.");
                }
                else
                {
                    // Started inside the lock, so the check and the store happen as one step and
                    // two callers cannot both launch a request.
                    _inFlightRefresh = PerformTokenRefreshCoreAsync();
                    taskToAwait = _inFlightRefresh;
                }
            }

            return AwaitAndClearAsync(taskToAwait);
        }

        /// <summary>
        /// Awaits a coalesced refresh task and clears the shared slot once it completes,
        /// so subsequent refresh requests after this one starts a fresh operation.
        /// </summary>
        private async Task<bool> AwaitAndClearAsync(Task<bool> task)
        {
            try
            {
                return await task.ConfigureAwait(false);
            }
            finally
            {
                lock (_refreshLock)
                {
                    // Clears the slot only if it still holds this task. A caller that joined an
                    // earlier, finished operation must not wipe out a newer one stored since.
                    if (ReferenceEquals(_inFlightRefresh, task))
                    {
                        _inFlightRefresh = null;
                    }
                }
            }
        }

        /// <summary>
        /// The actual refresh implementation: loads the current refresh_token, posts to the
        /// token endpoint, and persists the rotated tokens. Caller is responsible for ensuring
        /// only one instance of this method runs at a time (see PerformTokenRefreshAsync).
        /// </summary>
        /// <returns>True if successful, false if failed.</returns>
        private async Task<bool> PerformTokenRefreshCoreAsync()
        {
            int maxRetries = 3;
            int attempt = 0;
            while (attempt <= maxRetries)
                {
                    try
                {
                if (App.tokenStore == null)
                {
                    App.tokenStore = new EncryptedTokenStore();
                }

                TokenSet tokens = App.tokenStore.LoadTokens();
                // Without a refresh token nothing is sent; this reports failure but does not
                // trigger logout.
                if (tokens == null || string.IsNullOrEmpty(tokens.RefreshToken))
                {
                    string errorMessage = "No refresh token available";
                    TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(errorMessage, null));
                    ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(errorMessage, null));
                    return false;
                }

                if (attempt > 0)
                {
                    string retryMessage = $"Retrying token refresh (attempt {attempt}/{maxRetries})";
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE, retryMessage);
                    // Retry notices carry willRetry, unlike the failure reports, so handlers can
                    // tell them apart.
                    ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(retryMessage, null, willRetry: true));
                }

                var parameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", tokens.RefreshToken }
                };

                if (App.httpClientManager == null)
                {
                    App.httpClientManager = new HttpClientManager(3);
                }

                HttpResponseMessage response = await App.httpClientManager.PostFormAsync(
                    _tokenEndpoint,
                    parameters,
                    null,
                    30,
                    _cancellationTokenSource?.Token ?? CancellationToken.None
                ).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    System.Collections.Generic.Dictionary<string, string> responseData =
                        JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(responseJson);

                    // Get expires_in from response and validate it
                    // If missing or invalid (<= 0), use default of 7200 seconds (2 hours)
                    int expiresIn = DEFAULT_EXPIRY_SECONDS;
                    if (responseData.ContainsKey("expires_in"))
                    {
                        // TryParse leaves expiresIn at 0 when it fails, which the <= 0 test maps
                        // back to the default.
                        if (!int.TryParse(responseData["expires_in"], out expiresIn) || expiresIn <= 0)
                        {
                            expiresIn = DEFAULT_EXPIRY_SECONDS; // Use default if invalid (0 or negative)
                        }
                    }

                    // A missing refresh_token keeps the one just sent, so servers that do not
                    // rotate it keep working. A missing access_token or ncx_token is stored as
                    // null and replaces the old value.
                    TokenSet newTokens = new TokenSet
                    {
                        AccessToken = responseData.ContainsKey("access_token") ? responseData["access_token"] : null,
                        RefreshToken = responseData.ContainsKey("refresh_token") ? responseData["refresh_token"] : tokens.RefreshToken,
                        NcxToken = responseData.ContainsKey("ncx_token") ? responseData["ncx_token"] : null,
                        TokenType = responseData.ContainsKey("token_type") ? responseData["token_type"] : "Bearer",
                        ExpiresIn = expiresIn,
                        SavedAt = DateTime.UtcNow
                    };

                    // Saved before TokenRefreshed is raised, so handlers that reload from the
                    // store see the new tokens.
                    App.tokenStore.SaveTokens(newTokens);

                    if (attempt > 0)
                    {
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                            $"Token refresh succeeded after {attempt} retry attempt(s)");
                    }

                    TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(expiresIn));
                    return true;
                }
                else
                {
                    // Every non-success code under 500 counts as permanent here, with no retry and
                    // a logout. Only 500 and above goes to the backoff path.
                    int statusCode = (int)response.StatusCode;

                    // Check if this is a transient (5xx) or permanent (4xx) error
                    if (statusCode < 500)
                    {
                        // Permanent error (4xx) - server rejected refresh token
                        string errorMessage = $"Token refresh failed with permanent error: {response.StatusCode}";
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.ERROR, errorMessage);
                        TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(errorMessage, null));
                        // This is a significant error that should be reported even in soft alert mode
                        ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(errorMessage, null));

                        // If in Soft Alert Mode, exit soft alert before logout
                        if (_isInSoftAlertMode)
                        {
                            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                                $"Non-transient error ({response.StatusCode}) in Soft Alert Mode: exiting soft alert and triggering logout");
                            // Cleared directly rather than through ExitSoftAlertModeAsync, so that
                            // method's log line is not written; the logout below still runs.
                            _isInSoftAlertMode = false;
                        }

                        // Mid-session rejection of refresh token triggers logout workflow - user must re-authenticate
                        TriggerLogout("Token refresh failed with permanent error");
                        return false;
                    }
                    else
                    {
                        // Transient error (5xx) - retry unless in Soft Alert Mode
                        string errorMessage = $"Token refresh failed with status code: {response.StatusCode}";
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.WARN, errorMessage);

                        // In Soft Alert Mode: silently ignore transient errors
                        if (_isInSoftAlertMode)
                        {
                            // In Soft Alert Mode a 5xx returns false at once, with no backoff, no
                            // retry count, no ErrorOccurred and no logout. Any further attempt
                            // depends on the next caller or timer tick.
                            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                                $"Transient error ({response.StatusCode}) silently ignored in Soft Alert Mode");
                            return false;
                        }

                        // If we've exhausted retries, log out and fail
                        if (attempt >= maxRetries)
                        {
                            string retryFailMessage = $"Token refresh failed after {maxRetries} retry attempts";
                            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.ERROR, retryFailMessage);
                            TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(retryFailMessage, null));
                            ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(retryFailMessage, null));
                            TriggerLogout("Token refresh failed after maximum retry attempts");
                            return false;
                        }

                        // Calculate exponential backoff delay: 2s, 4s, 8s
                        attempt++;
                        // attempt is raised before this, so the waits are 2, 4 and 8 seconds.
                        // With maxRetries 3 the loop sends at most four requests before the
                        // attempt >= maxRetries check triggers logout.
                        int delaySeconds = (int)Math.Pow(2, attempt);

                        // Wait with exponential backoff
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                            $"Waiting {delaySeconds} seconds before retry...");
                        // Not wrapped in its own try. A cancellation here reaches the
                        // OperationCanceledException handler below, which returns false without
                        // logout.
                        await Task.Delay(delaySeconds * 1000, _cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
                    }
                }
                }
                catch (OperationCanceledException ocEx)
                {
                    // Timeout or cancellation - fail without retrying
                    if (ocEx is TaskCanceledException && (_cancellationTokenSource == null || !_cancellationTokenSource.Token.IsCancellationRequested) && _isInSoftAlertMode)
                    {
                        // Both paths return false with no retry and no logout. A
                        // TaskCanceledException while the service's own token is not cancelled is
                        // taken as a request timeout; the soft-alert case only adds a log line.
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                            "Request timeout silently ignored in Soft Alert Mode");
                        return false;
                    }
                    return false;
                }
                catch (HttpRequestException httpEx)
                {
                    // Network error - retry with exponential backoff
                    // In Soft Alert Mode: ignore network errors silently and return failure
                    string innerMessage = httpEx.InnerException?.Message ?? "no additional detail";
                    string networkWarn = "Network error during token refresh: " + httpEx.Message + " (Inner: " + innerMessage + ")";
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.WARN, networkWarn);

                    // If in Soft Alert Mode, don't retry - just fail silently
                    if (_isInSoftAlertMode)
                    {
                        // Network errors in Soft Alert Mode skip both the backoff and the logout
                        // path.
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                            "Network error silently ignored in Soft Alert Mode");
                        return false;
                    }

                    // If we've exhausted retries, log out and fail
                    if (attempt >= maxRetries)
                    {
                        string networkFail = $"Token refresh failed after {maxRetries} retry attempts due to network errors";
                        Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.ERROR, networkFail);
                        TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(networkFail, httpEx));
                        ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(networkFail, httpEx));
                        TriggerLogout("Token refresh failed after maximum retry attempts due to network errors");
                        return false;
                    }

                    // Calculate exponential backoff delay: 2s, 4s, 8s
                    attempt++;
                    // Same 2, 4, 8 second schedule as the 5xx path. Both paths share the attempt
                    // counter, so any mix of 5xx and network errors still stops after four
                    // requests.
                    int delaySeconds = (int)Math.Pow(2, attempt);

                    // Wait with exponential backoff
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.NOTICE,
                        $"Waiting {delaySeconds} seconds before retry...");
                    try
                    {
                        // Cancellation during this wait returns false without logout, the same
                        // outcome as the 5xx wait above.
                        await Task.Delay(delaySeconds * 1000, _cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Service stopping, abort retry
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Other unexpected errors - do not retry, fail immediately
                    string errorMessage = "Token refresh failed: " + ex.Message;
                    // Other exceptions end the attempt with no retry and no logout. This includes
                    // a response body that cannot be read as a flat string-to-string map.
                    Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.ERROR, errorMessage);
                    TokenRefreshed?.Invoke(this, new TokenRefreshedEventArgs(errorMessage, ex));
                    ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(errorMessage, ex));
                    return false;
                }
            }

            // Should not reach here, but return false as fallback
            return false;
        }

        /// <summary>
        /// Triggers logout when token refresh fails.
        /// </summary>
        /// <param name="reason">Reason for logout.</param>
        private void TriggerLogout(string reason)
        {
            // Logout is signalled only through ErrorOccurred with requiresLogout set; this class
            // does not clear the token store itself.
            Commands.TrayCommands.trayLogger(Commands.TrayCommands.LOGLEVEL.ERROR, "Triggering logout: " + reason);

            // Raise ErrorOccurred with RequiresLogout to trigger logout
            ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                "Logout required: " + reason, null, requiresLogout: true));
        }

        /// <summary>
        /// Changes the service state and raises the StateChanged event.
        /// </summary>
        /// <param name="newState">The new state.</param>
        private void ChangeState(ServiceState newState)
        {
            // Callers hold _stateLock, so StateChanged fires inside it.
            ServiceState oldState = _state;
            _state = newState;
            StateChanged?.Invoke(this, new ServiceStateChangedEventArgs(oldState, newState));
        }

        /// <summary>
        /// Releases all resources used by the TokenRefreshService.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // StopAsync completes synchronously, so Wait does not block on a pending continuation.
            StopAsync().Wait();

            _cancellationTokenSource?.Dispose();

            // Clean up reestablish timer if active
            if (_reestablishTimer != null)
            {
                _reestablishTimer.Dispose();
                _reestablishTimer = null;
            }

            // Set only after cleanup; any later call returns at once.
            _disposed = true;
        }
    }
}
