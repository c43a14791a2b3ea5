/*
 * Private helpers and disposal for ConfigPollingService: raising a logout-required error event,
 * recording state transitions through StateChanged, and stopping the service before releasing its
 * cancellation source. The file also declares an exception type for errors that are not retryable
 * and the result type returned by AuthServerMetadataService.
 */
using System;
using System.Net;
using tray.Commands;
using tray.Controls;

namespace tray.Services
{
    /// <summary>
    /// Service for polling NCP server for device configuration updates.
    /// Implements IConfigPollingService for dependency injection.
    /// </summary>
    public partial class ConfigPollingService : IConfigPollingService
    {
        #region Private Methods


        /// <summary>
        /// Only logs and raises ErrorOccurred with no exception, willRetry false and requiresLogout
        /// true; any logout itself is left to subscribers.
        /// </summary>
        private void TriggerLogout(string reason)
        {
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Triggering logout: " + reason);
            
            // Notify that a logout is required
            ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                $"Logout required: {reason}",
                null,
                willRetry: false,
                requiresLogout: true));
        }

        /// <summary>
        /// The field is set before the event fires, so handlers that read the state see newState;
        /// the event also fires when old and new are equal.
        /// </summary>
        private void ChangeState(ServiceState newState)
        {
            var oldState = _state;
            _state = newState;
            StateChanged?.Invoke(this, new ServiceStateChangedEventArgs(oldState, newState));
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            if (_disposed)
                return;

            // Blocks until StopAsync finishes before the token source is disposed, so stopping can
            // still use it; _disposed is set only after both steps.
            StopAsync().Wait();
            _cancellationTokenSource?.Dispose();
            _disposed = true;
        }

        #endregion
    }

    /// <summary>
    /// Exception thrown when an error is not retryable.
    /// </summary>
    internal class NonRetryableErrorException : Exception
    {
        public NonRetryableErrorException() : base() { }
        public NonRetryableErrorException(string message) : base(message) { }
    }

    public  class AuthServerMetadataResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public AccountsOrigin AccountsOrigin { get; set; }
        /// <summary>
        /// Null when no HTTP response was involved, such as input checks, caught exceptions or
        /// missing required fields.
        /// </summary>
        public HttpStatusCode? StatusCode { get; set; }
    }
}
