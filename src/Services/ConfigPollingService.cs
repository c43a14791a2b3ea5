using System;
using System.Threading;
using System.Threading.Tasks;
using static tray.Commands.TrayCommands;

namespace tray.Services
{
    /// <summary>
    /// Service responsible for periodically polling the config server endpoint
    /// to retrieve tunnel configuration.
    /// </summary>
    public partial class ConfigPollingService : IConfigPollingService, IDisposable
    {
        private readonly string _configEndpoint;
        private readonly string _clientId;
        private readonly object _stateLock = new object();
        
        private ServiceState _state;
        private TimeSpan _pollingInterval = TimeSpan.FromMinutes(5);
        private System.Threading.Timer _pollingTimer;
        private CancellationTokenSource _cancellationTokenSource;
        private DateTime? _nextPollTime;
        private bool _disposed = false;
        
        // Extended backoff state
        private bool _isInExtendedBackoff = false;
        private DateTime? _firstTransientErrorTime;
        private TimeSpan _extendedBackoffMaxDuration = TimeSpan.FromHours(2);
        private TimeSpan _currentBackoffDelay = TimeSpan.FromSeconds(8);
        private bool _alertRaised = false;
        private bool _tokenRefreshAttempted = false;
        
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
        public event EventHandler<ServiceStateChangedEventArgs>? StateChanged;
        
        /// <summary>
        /// Event raised when a config poll is completed, providing the config data.
        /// </summary>
        public event EventHandler<ConfigPolledEventArgs>? ConfigPolled;
        
        /// <summary>
        /// Event raised when a configuration polling error occurs.
        /// </summary>
        public event EventHandler<ServiceErrorEventArgs>? ErrorOccurred;
        
        /// <summary>
        /// Gets whether the service is currently in extended backoff mode.
        /// </summary>
        public bool IsInExtendedBackoff
        {
            get
            {
                lock (_stateLock)
                {
                    return _isInExtendedBackoff;
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the maximum duration for extended backoff before termination.
        /// Default is 2 hours.
        /// </summary>
        public TimeSpan ExtendedBackoffMaxDuration
        {
            get
            {
                lock (_stateLock)
                {
                    return _extendedBackoffMaxDuration;
                }
            }
            set
            {
                lock (_stateLock)
                {
                    _extendedBackoffMaxDuration = value;
                }
            }
        }
        
        /// <summary>
        /// Initializes a new instance of the ConfigPollingService class.
        /// </summary>
        /// <param name="configEndpoint">The URL of the config server endpoint.</param>
        /// <param name="clientId">The client identifier for authentication and polling.</param>
        public ConfigPollingService(string configEndpoint, string clientId)
        {
            _configEndpoint = configEndpoint ?? throw new ArgumentNullException(nameof(configEndpoint));
            _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
        }
        
        /// <summary>
        /// Starts the config polling service and performs an immediate poll.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the start operation.</param>
        /// <returns>A task representing the asynchronous start operation.</returns>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            lock (_stateLock)
            {
                // The state is checked and changed under the lock, so when StartAsync is called
                // concurrently only one call runs the poll and creates the timer.
                if (_state == ServiceState.Running || _state == ServiceState.Starting)
                {
                    return;
                }
                
                ChangeState(ServiceState.Starting);
            }
            
            try
            {
                // Create linked cancellation token source, releasing the one of an earlier start
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                
                trayLogger(LOGLEVEL.NOTICE, "ConfigPollingService: Performing immediate poll on startup");
                // The token source already exists at this point, so StopAsync can cancel the waits
                // inside this poll. The poll's result is not checked.
                await PerformConfigPollAsync().ConfigureAwait(false);
                
                lock (_stateLock)
                {
                    // The startup poll can end in StopAsync when extended backoff reaches its
                    // limit. Returning here leaves the service Stopped with no timer. Apart from
                    // that case, a failed startup poll still goes on to Running.
                    if (_state == ServiceState.Stopped)
                    {
                        return;
                    }
                }
                
                // Calculate next poll time
                _nextPollTime = DateTime.UtcNow.Add(_pollingInterval);
                
                // Start periodic polling timer with self-rescheduling
                _pollingTimer = new System.Threading.Timer(
                    OnTimerCallback,
                    null,
                    (int)_pollingInterval.TotalMilliseconds,
                    Timeout.Infinite); // One-shot timer, callback will reschedule
                
                lock (_stateLock)
                {
                    ChangeState(ServiceState.Running);
                }
                
                await Task.CompletedTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                lock (_stateLock)
                {
                    // Any failure during start returns the service to Stopped before the exception
                    // is rethrown.
                    ChangeState(ServiceState.Stopped);
                }
                
                ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                    $"Failed to start config polling service: {ex.Message}", ex));
                throw;
            }
        }
        
        /// <summary>
        /// Stops the config polling service gracefully.
        /// </summary>
        /// <returns>A task representing the asynchronous stop operation.</returns>
        public async Task StopAsync()
        {
            lock (_stateLock)
            {
                if (_state == ServiceState.Stopped || _state == ServiceState.Stopping)
                {
                    return;
                }
                
                ChangeState(ServiceState.Stopping);
            }
            
            // Cancelling first ends any Task.Delay inside a running poll, retry round or extended
            // backoff wait, and that wait then returns false.
            try
            {
                // Cancel any ongoing operations
                _cancellationTokenSource?.Cancel();
                
                // Stop the timer
                if (_pollingTimer != null)
                {
                    // The timer is disarmed before it is disposed. A callback that is already
                    // running can still finish its poll, but once _pollingTimer is null its
                    // finally block does not rearm.
                    _pollingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _pollingTimer.Dispose();
                    _pollingTimer = null;
                }
                
                _nextPollTime = null;
                
                // Reset extended backoff state
                ResetExtendedBackoffState();
                
                lock (_stateLock)
                {
                    ChangeState(ServiceState.Stopped);
                }
                
                await Task.CompletedTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                    $"Error stopping config polling service: {ex.Message}", ex));
                throw;
            }
        }
        
        /// <summary>
        /// Performs an immediate configuration poll, bypassing the scheduled interval.
        /// </summary>
        /// <returns>A task representing the asynchronous poll operation.</returns>
        public async Task<bool> PollNowAsync()
        {
            // The state is read without the lock. Only Stopped is rejected, so a poll can still
            // run while the service is Starting or Stopping.
            if (_state == ServiceState.Stopped)
            {
                throw new InvalidOperationException("Service must be started before calling PollNowAsync");
            }
            
            return await PerformConfigPollAsync().ConfigureAwait(false);
        }
        
        /// <summary>
        /// Performs a one-shot configuration poll with retry logic but WITHOUT scheduling periodic polling.
        /// This is intended for startup use when the user needs immediate configuration.
        /// Logs out after 3 failed retries.
        /// </summary>
        /// <returns>A task that returns true if the poll succeeded, false otherwise.</returns>
        public async Task<bool> PollOnceAsync()
        {
            trayLogger(LOGLEVEL.NOTICE, "ConfigPollingService: Performing one-shot config poll");
            
            int attempt = 0;
            
            // Reset token refresh flag for this operation
            lock (_stateLock)
            {
                _tokenRefreshAttempted = false;
            }
            
            // This follows the normal retry round, with waits of 2, 4 and 8 s, but never enters
            // extended backoff or records the first error time. The fourth transient failure
            // reports through ConfigPolled with a null exception and then logs out. Cancellation
            // and non-retryable errors return false without logging out.
            while (attempt <= 3)
            {
                try
                {
                    var success = await AttemptConfigPollAsync(attempt, 3).ConfigureAwait(false);
                    if (success)
                    {
                        return true;
                    }
                    
                    // False without an exception is a 401 that awaits the coordinator's token
                    // refresh, which polls again: the round ends here.
                    break;
                }
                catch (TransientErrorException)
                {
                    // Exponential backoff before retry
                    if (attempt >= 3)
                    {
                        var errorMessage = "One-shot config poll failed after 3 retry attempts";
                        trayLogger(LOGLEVEL.ERROR, errorMessage);
                        ConfigPolled?.Invoke(this, new ConfigPolledEventArgs(errorMessage, null));
                        
                        // Trigger logout after max retries
                        TriggerLogout(errorMessage);
                        return false;
                    }

                    attempt++;
                    int delaySeconds = (int)Math.Pow(2, attempt);
                    trayLogger(LOGLEVEL.NOTICE, $"One-shot poll: waiting {delaySeconds} seconds before retry...");

                    try
                    {
                        // If this runs before StartAsync, the token source is null and these waits
                        // cannot be cancelled.
                        await Task.Delay(delaySeconds * 1000, _cancellationTokenSource?.Token ?? CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (NonRetryableErrorException)
                {
                    return false;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Gets the time until the next scheduled configuration poll.
        /// </summary>
        /// <returns>The time span until the next poll, or null if the service is not running.</returns>
        public TimeSpan? GetTimeUntilNextPoll()
        {
            lock (_stateLock)
            {
                if (_nextPollTime.HasValue && _state == ServiceState.Running)
                {
                    var timeUntil = _nextPollTime.Value - DateTime.UtcNow;
                    // The result is clamped to zero while the timer has fired and its poll is
                    // still running, because _nextPollTime advances only after the poll completes.
                    return timeUntil.TotalSeconds > 0 ? timeUntil : TimeSpan.Zero;
                }
                
                return null;
            }
        }
        
        /// <summary>
        /// Sets the polling interval for future polls.
        /// </summary>
        /// <param name="interval">The new polling interval.</param>
        public void SetPollingInterval(TimeSpan interval)
        {
            if (interval.TotalSeconds < 1)
            {
                throw new ArgumentException("Polling interval must be at least 1 second", nameof(interval));
            }
            
            lock (_stateLock)
            {
                _pollingInterval = interval;
                
                // Reschedule next poll if currently running
                if (_state == ServiceState.Running && _pollingTimer != null)
                {
                    _nextPollTime = DateTime.UtcNow.Add(_pollingInterval);
                    // The countdown restarts from now instead of keeping the time already elapsed.
                    // With 1 min left of a 5 min interval, setting 10 min puts the next poll 10
                    // min away. A poll already in flight rearms with the new interval when it
                    // finishes.
                    _pollingTimer.Change((int)_pollingInterval.TotalMilliseconds, Timeout.Infinite);
                }
            }
        }
        
        #region Private Methods
        
        private void OnTimerCallback(object? state)
        {
            trayLogger(LOGLEVEL.NOTICE, "ConfigPollingService: Timer callback fired");
            
            // A timer that fires after cancellation neither polls nor rearms itself.
            if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
            {
                trayLogger(LOGLEVEL.WARN, "ConfigPollingService: Cancellation requested, skipping poll");
                return;
            }
            
            // Fire-and-forget async poll
            _ = Task.Run(async () =>
            {
                try
                {
                    await PerformConfigPollAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    trayLogger(LOGLEVEL.ERROR, $"ConfigPollingService: Unhandled error in timer callback: {ex.Message}");
                }
                finally
                {
                    // Schedule next poll by resetting start time (self-rescheduling timer)
                    lock (_stateLock)
                    {
                        // The timer is one-shot and is rearmed only after the poll task ends.
                        // Timer-driven polls therefore never overlap, and the interval counts from
                        // the end of the previous poll. With a 5 min interval and a poll that
                        // spends 14 s in retries, polls start about 5 min 14 s apart. Rearming is
                        // skipped once StopAsync has nulled the timer or the state is no longer
                        // Running.
                        if (_pollingTimer != null && _state == ServiceState.Running)
                        {
                            _nextPollTime = DateTime.UtcNow.Add(_pollingInterval);
                            // The millisecond cast requires the interval to stay below
                            // int.MaxValue ms, about 24.8 days.
                            _pollingTimer.Change((int)_pollingInterval.TotalMilliseconds, Timeout.Infinite);
                            trayLogger(LOGLEVEL.NOTICE, $"ConfigPollingService: Next poll scheduled at {_nextPollTime:yyyy-MM-dd HH:mm:ss} UTC");
                        }
                    }
                }
            });
        }
        
        private async Task<bool> PerformConfigPollAsync()
        {
            int attempt = 0;
            
            // Reset token refresh flag for normal polling
            lock (_stateLock)
            {
                // Each round starts with the flag cleared, so a value set by an earlier round does
                // not carry over.
                _tokenRefreshAttempted = false;
            }
            
            while (attempt <= 3)
            {
                try
                {
                    var success = await AttemptConfigPollAsync(attempt, 3).ConfigureAwait(false);
                    if (success)
                    {
                        // If we were in extended backoff, reset to normal operation
                        if (_isInExtendedBackoff)
                        {
                            trayLogger(LOGLEVEL.NOTICE, "ConfigPollingService: Config poll succeeded during extended backoff, resuming normal polling");
                            ResetExtendedBackoffState();
                        }
                        return true;
                    }
                    
                    // False without an exception is a 401 that awaits the coordinator's token
                    // refresh, which polls again: the round ends here.
                    break;
                }
                catch (TransientErrorException ex)
                {
                    // Track first transient error time
                    if (!_firstTransientErrorTime.HasValue)
                    {
                        // Only the first transient error sets this. Later rounds keep the value
                        // until ResetExtendedBackoffState clears it, and the extended backoff
                        // limit is measured from it.
                        _firstTransientErrorTime = DateTime.UtcNow;
                    }

                    // The fourth failure (attempt 3) ends the round after waits of 2, 4 and 8 s,
                    // 14 s in all plus the time the attempts take. Outside the ACTIVE state,
                    // compared case-insensitively, the round simply fails and reports through both
                    // events, with no alert and no extended backoff.
                    if (attempt >= 3)
                    {
                        // Max retries reached - check app state before entering extended backoff
                        if (!string.Equals(App.current_state, "ACTIVE", StringComparison.OrdinalIgnoreCase))
                        {
                            // Not in ACTIVE state - do not enter extended backoff or raise alert
                            var warnMessage = $"Config poll failed after 3 retry attempts (state: {App.current_state})";
                            trayLogger(LOGLEVEL.ERROR, warnMessage);
                            ConfigPolled?.Invoke(this, new ConfigPolledEventArgs(warnMessage, ex.InnerException));
                            ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(warnMessage, ex.InnerException));
                            return false;
                        }
                        else if (!_alertRaised)
                        {
                            // ACTIVE state - enter extended backoff and raise alert
                            _alertRaised = true;
                            // The alert is raised once per extended backoff episode, because
                            // ResetExtendedBackoffState clears both flags together. A round that
                            // exhausts its retries while _alertRaised is still set raises no
                            // second alert. Its break falls through to the extended backoff check
                            // below.
                            _isInExtendedBackoff = true;
                            
                            var elapsed = DateTime.UtcNow - _firstTransientErrorTime.Value;
                            var alertMessage = "Config_Service_Alert: Config poll failed after 3 retry attempts. " +
                                               $"Elapsed time: {elapsed.TotalSeconds:F0}s. Entering extended backoff.";
                            
                            trayLogger(LOGLEVEL.WARN, alertMessage);
                            // Only requiresReestablish is set here, while the termination events
                            // set only configServiceTerminated. That difference is what lets
                            // handlers tell the alert from termination.
                            ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                                alertMessage, 
                                ex.InnerException, 
                                requiresReestablish: true));
                        }
                        // else: alert already raised, stay in protected extended backoff loop
                        break;
                    }
                    
                    // Exponential backoff before retry
                    attempt++;
                    // attempt is 1, 2 or 3 here, which gives waits of 2, 4 and 8 s.
                    int delaySeconds = (int)Math.Pow(2, attempt);
                    trayLogger(LOGLEVEL.NOTICE, $"Waiting {delaySeconds} seconds before retry...");
                    
                    try
                    {
                        // Before StartAsync the token source is null and this wait cannot be
                        // cancelled. After StopAsync the token stays cancelled, so the round
                        // returns false.
                        await Task.Delay(delaySeconds * 1000, _cancellationTokenSource?.Token ?? CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (NonRetryableErrorException)
                {
                    return false;
                }
            }
            
            // If we're in extended backoff mode, continue the extended backoff loop
            if (_isInExtendedBackoff)
            {
                // This is reached only when the retry loop broke out with the extended backoff
                // flag set. The caller, either the timer task or StartAsync, is held here until
                // the episode ends, which can take hours.
                return await PerformExtendedBackoffAsync().ConfigureAwait(false);
            }
            
            return false;
        }
        
        /// <summary>
        /// Performs extended backoff retries with doubling delays until the maximum duration is exceeded.
        /// Preserves current state during backoff and restarts normal operation on success.
        /// </summary>
        private async Task<bool> PerformExtendedBackoffAsync()
        {
            // Reset token refresh flag when starting extended backoff
            lock (_stateLock)
            {
                _tokenRefreshAttempted = false;
            }
            
            // The delay doubles before every wait, starting from the 8 s reset value, so the waits
            // run 16, 32, 64 s and so on. With the default 2 h limit and attempts that take no
            // time, eight waits add up to 4080 s, or about 4094 s once the 14 s of normal retries
            // are counted. The ninth wait of 4096 s still starts, and the check after it ends the
            // loop without another attempt. Termination can therefore land well past the limit,
            // here at about 8190 s against 7200 s.
            while (_isInExtendedBackoff)
            {
                // Calculate next backoff delay (exponential)
                _currentBackoffDelay = TimeSpan.FromTicks(_currentBackoffDelay.Ticks * 2);
                
                // Check if we've exceeded the maximum extended backoff duration
                var totalElapsed = DateTime.UtcNow - _firstTransientErrorTime.Value;
                // Elapsed time counts from the first transient error of the normal retry round,
                // not from entry into extended backoff, so the waits before the alert count
                // against the limit. The limit is read on every pass, so a change made through
                // ExtendedBackoffMaxDuration applies at the next check.
                if (totalElapsed > _extendedBackoffMaxDuration)
                {
                    var terminateMessage = $"Config_Service_Terminated: Extended backoff exceeded maximum duration " +
                                          $"({_extendedBackoffMaxDuration.TotalMinutes:F0} minutes). " +
                                          $"Total elapsed: {totalElapsed.TotalMinutes:F1} minutes.";
                    trayLogger(LOGLEVEL.ERROR, terminateMessage);
                    
                    ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                        terminateMessage, 
                        null,
                        configServiceTerminated: true));
                    
                    // StopAsync cancels the token source and resets the backoff state. If this is
                    // the startup poll, StartAsync then finds the state Stopped and does not
                    // create the timer.
                    await StopAsync().ConfigureAwait(false);
                    return false;
                }
                
                var nextRetryTime = DateTime.UtcNow.Add(_currentBackoffDelay);
                trayLogger(LOGLEVEL.NOTICE, $"ConfigPollingService: Extended backoff retry in {_currentBackoffDelay.TotalSeconds:F0}s " +
                    $"(next attempt at {nextRetryTime:HH:mm:ss} UTC, " +
                    $"cumulative elapsed: {totalElapsed.TotalSeconds:F0}s)");
                
                // Wait for the backoff delay
                try
                {
                    await Task.Delay(_currentBackoffDelay, _cancellationTokenSource?.Token ?? CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                
                // Check max duration again after the delay
                totalElapsed = DateTime.UtcNow - _firstTransientErrorTime.Value;
                // This second check after waking keeps a long final wait from being followed by
                // one more attempt after the limit has passed.
                if (totalElapsed > _extendedBackoffMaxDuration)
                {
                    var terminateMessage = $"Config_Service_Terminated: Extended backoff exceeded maximum duration " +
                                          $"({_extendedBackoffMaxDuration.TotalMinutes:F0} minutes). " +
                                          $"Total elapsed: {totalElapsed.TotalMinutes:F1} minutes.";
                    trayLogger(LOGLEVEL.ERROR, terminateMessage);
                    
                    ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                        terminateMessage, 
                        null,
                        configServiceTerminated: true));
                    
                    await StopAsync().ConfigureAwait(false);
                    return false;
                }
                
                // Retry the config poll
                try
                {
                    // Each pass makes a single attempt. The doubling wait above takes the place of
                    // the 2, 4, 8 s retry series.
                    var success = await AttemptConfigPollAsync(0, 0).ConfigureAwait(false); // No retries for this attempt
                    if (success)
                    {
                        // Success! Reset everything and resume normal operation
                        trayLogger(LOGLEVEL.NOTICE, "ConfigPollingService: Config poll succeeded during extended backoff, resuming normal polling");
                        ResetExtendedBackoffState();
                        return true;
                    }
                    
                    // A false result without an exception leaves extended backoff entirely and
                    // returns false. Recovery then depends on a later poll, not on this loop.
                    trayLogger(LOGLEVEL.NOTICE, "ConfigPollingService: 401 during extended backoff - awaiting coordinator-driven retry after token refresh");
                    // Exit extended backoff
                    ResetExtendedBackoffState();
                    return false;
                }
                catch (TransientErrorException)
                {
                    // Continue the extended backoff loop
                    continue;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (NonRetryableErrorException)
                {
                    // Reset extended backoff
                    ResetExtendedBackoffState();
                    return false;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Resets extended backoff state back to normal operation.
        /// </summary>
        private void ResetExtendedBackoffState()
        {
            lock (_stateLock)
            {
                _isInExtendedBackoff = false;
                _firstTransientErrorTime = null;
                _alertRaised = false;
                // Extended backoff doubles this base before its first wait, so the first extended
                // wait is 16 s.
                _currentBackoffDelay = TimeSpan.FromSeconds(8);
                _tokenRefreshAttempted = false;
            }
        }
        
        #endregion
    }
}
