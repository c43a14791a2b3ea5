using System;
using System.Threading;
using System.Threading.Tasks;

namespace tray.Services
{
    /// <summary>
    /// Service for automatic token refresh.
    /// </summary>
    public interface ITokenRefreshService
    {
        /// <summary>
        /// Gets the current service state.
        /// </summary>
        ServiceState State { get; }

        /// <summary>
        /// Raised when the service state changes.
        /// </summary>
        event EventHandler<ServiceStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Raised when a token is successfully refreshed.
        /// </summary>
        event EventHandler<TokenRefreshedEventArgs> TokenRefreshed;

        /// <summary>
        /// Raised when a service error occurs.
        /// </summary>
        event EventHandler<ServiceErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Starts the token refresh service.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the async operation</returns>
        Task StartAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stops the token refresh service.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task StopAsync();

        /// <summary>
        /// Forces an immediate token refresh.
        /// </summary>
        /// <returns>True if refresh was successful</returns>
        Task<bool> RefreshNowAsync();

        /// <summary>
        /// Validates the current session and tokens.
        /// </summary>
        /// <returns>True if session is valid</returns>
        Task<bool> ValidateSessionAsync();

        /// <summary>
        /// Gets the time remaining until the next refresh.
        /// </summary>
        TimeSpan? GetTimeUntilNextRefresh();

        /// <summary>
        /// Enters soft alert mode.
        /// </summary>
        Task EnterSoftAlertModeAsync();

        /// <summary>
        /// Exits soft alert mode.
        /// </summary>
        Task ExitSoftAlertModeAsync();

        /// <summary>
        /// Gets whether the service is in soft alert mode.
        /// </summary>
        bool IsInSoftAlertMode { get; }

        /// <summary>
        /// Enters re-establish mode.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task EnterReestablishModeAsync();

        /// <summary>
        /// Exits re-establish mode.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task ExitReestablishModeAsync();

        /// <summary>
        /// Gets whether the service is in re-establish mode.
        /// </summary>
        bool IsInReestablishMode { get; }

        /// <summary>
        /// Gets or sets the re-establish retry interval.
        /// </summary>
        TimeSpan ReestablishInterval { get; set; }

        /// <summary>
        /// Gets or sets the maximum re-establish duration.
        /// </summary>
        TimeSpan ReestablishMaxDuration { get; set; }
    }
}
