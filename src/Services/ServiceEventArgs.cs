using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static tray.Commands.TrayCommands;

namespace tray.Services
{
    /// <summary>
    /// Event arguments for service state change events.
    /// </summary>
    public class ServiceStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the previous service state.
        /// </summary>
        public ServiceState PreviousState { get; }

        /// <summary>
        /// Gets the new service state.
        /// </summary>
        public ServiceState NewState { get; }

        /// <summary>
        /// Gets the timestamp when the state change occurred.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Initializes a new instance of ServiceStateChangedEventArgs.
        /// </summary>
        public ServiceStateChangedEventArgs(ServiceState previousState, ServiceState newState)
        {
            // Timestamp records construction time in UTC, not the time the event is raised or
            // handled.
            PreviousState = previousState;
            NewState = newState;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Event arguments for token refresh events.
    /// </summary>
    public class TokenRefreshedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets whether the token refresh was successful.
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Gets the error message if refresh failed.
        /// </summary>
        public string? ErrorMessage { get; }

        /// <summary>
        /// Gets the exception that occurred during refresh, if any.
        /// </summary>
        public Exception? Exception { get; }

        /// <summary>
        /// Gets the new token expiry time (for successful refreshes).
        /// </summary>
        public int? ExpiresIn { get; }

        /// <summary>
        /// Gets the timestamp when the event occurred.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Initializes a new instance of TokenRefreshedEventArgs for successful refresh.
        /// </summary>
        public TokenRefreshedEventArgs(int expiresIn)
        {
            // A successful refresh leaves ErrorMessage and Exception null. Handlers should branch
            // on Success before reading them.
            Success = true;
            ExpiresIn = expiresIn;
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Initializes a new instance of TokenRefreshedEventArgs for failed refresh.
        /// </summary>
        public TokenRefreshedEventArgs(string errorMessage, Exception? exception = null)
        {
            // ExpiresIn stays null on failure, which distinguishes it from a successful refresh
            // with any value, including 0.
            Success = false;
            ErrorMessage = errorMessage;
            Exception = exception;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Event arguments for config polled events.
    /// </summary>
    public class ConfigPolledEventArgs : EventArgs
    {
        /// <summary>
        /// Gets whether the config poll was successful.
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Gets the error message if polling failed.
        /// </summary>
        public string? ErrorMessage { get; }

        /// <summary>
        /// Gets the exception that occurred during polling, if any.
        /// </summary>
        public Exception? Exception { get; }

        /// <summary>
        /// Gets whether the configuration changed since last poll.
        /// </summary>
        public bool ConfigChanged { get; }

        /// <summary>
        /// Gets the updated NCX configuration.
        /// </summary>
        public NCXConfig? Configuration { get; }

        /// <summary>
        /// Gets the timestamp when the event occurred.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Initializes a new instance of ConfigPolledEventArgs for successful poll.
        /// </summary>
        public ConfigPolledEventArgs(NCXConfig configuration, bool configChanged)
        {
            // Configuration is set even when configChanged is false, meaning the poll succeeded
            // and returned the same configuration.
            Success = true;
            Configuration = configuration;
            ConfigChanged = configChanged;
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Initializes a new instance of ConfigPolledEventArgs for failed poll.
        /// </summary>
        public ConfigPolledEventArgs(string errorMessage, Exception? exception = null)
        {
            // A failed poll leaves Configuration null and ConfigChanged false, so a false
            // ConfigChanged alone does not mean the poll succeeded.
            Success = false;
            ErrorMessage = errorMessage;
            Exception = exception;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Event arguments for service error events.
    /// </summary>
    public class ServiceErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Gets the exception that occurred.
        /// </summary>
        public Exception? Exception { get; }

        /// <summary>
        /// Gets the timestamp when the event occurred.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// Gets whether the service will retry the operation.
        /// </summary>
        public bool WillRetry { get; }

        /// <summary>
        /// Gets whether this error requires token refresh (401 detected).
        /// </summary>
        public bool RequiresTokenRefresh { get; }

        /// <summary>
        /// Gets whether this error requires logout action.
        /// </summary>
        public bool RequiresLogout { get; }

        /// <summary>
        /// Gets whether this error requires re-establishing config polling.
        /// </summary>
        public bool RequiresReestablish { get; }

        /// <summary>
        /// Gets whether this error terminates the config service entirely.
        /// Used for fatal errors like invalid config data that cannot be recovered.
        /// </summary>
        public bool ConfigServiceTerminated { get; }

        /// <summary>
        /// Gets whether this error requires immediate UI cleanup and reset to login state.
        /// Used for config polling failures that indicate disconnection.
        /// </summary>
        public bool RequiresDisconnect { get; }

        /// <summary>
        /// Initializes a new instance of ServiceErrorEventArgs.
        /// </summary>
        public ServiceErrorEventArgs(string errorMessage, Exception? exception = null, bool willRetry = false, bool requiresTokenRefresh = false, bool requiresLogout = false, bool requiresReestablish = false, bool configServiceTerminated = false, bool requiresDisconnect = false)
        {
            // Every flag defaults to false and no combination is rejected. With six bool
            // parameters in a row, pass them by name so they are not transposed.
            ErrorMessage = errorMessage;
            Exception = exception;
            WillRetry = willRetry;
            RequiresTokenRefresh = requiresTokenRefresh;
            RequiresLogout = requiresLogout;
            RequiresReestablish = requiresReestablish;
            ConfigServiceTerminated = configServiceTerminated;
            RequiresDisconnect = requiresDisconnect;
            Timestamp = DateTime.UtcNow;
        }
    }
}
