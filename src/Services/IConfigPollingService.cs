using System;
using System.Threading;
using System.Threading.Tasks;

namespace tray.Services
{
    /// <summary>
    /// Service for polling configuration.
    /// Provides periodic config refresh.
    /// </summary>
    public interface IConfigPollingService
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
        /// Raised when config is successfully polled and updated.
        /// </summary>
        event EventHandler<ConfigPolledEventArgs> ConfigPolled;

        /// <summary>
        /// Raised when a service error occurs.
        /// </summary>
        event EventHandler<ServiceErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Starts the polling service.
        /// </summary>
        Task StartAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stops the polling service.
        /// </summary>
        Task StopAsync();

        /// <summary>
        /// Forces an immediate config poll.
        /// </summary>
        Task<bool> PollNowAsync();

        /// <summary>
        /// Executes a single config poll without continuous polling.
        /// </summary>
        Task<bool> PollOnceAsync();

        /// <summary>
        /// Gets the time until the next poll.
        /// </summary>
        TimeSpan? GetTimeUntilNextPoll();

        /// <summary>
        /// Updates the polling interval.
        /// </summary>
        void SetPollingInterval(TimeSpan interval);

        /// <summary>
        /// Gets whether the service is in extended backoff mode.
        /// </summary>
        bool IsInExtendedBackoff { get; }

        /// <summary>
        /// Gets or sets the maximum duration for extended backoff polling.
        /// </summary>
        TimeSpan ExtendedBackoffMaxDuration { get; set; }
    }
}
