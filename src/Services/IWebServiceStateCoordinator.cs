using System;
using System.Threading;
using System.Threading.Tasks;

namespace tray.Services
{
    /// <summary>
    /// Interface for coordinating web service lifecycle.
    /// Synchronizes token refresh and config polling services.
    /// </summary>
    public interface IWebServiceStateCoordinator
    {
        /// <summary>
        /// Gets the current composite state of all web services.
        /// </summary>
        ServiceState State { get; }

        /// <summary>
        /// Raised when the web service state changes.
        /// </summary>
        event EventHandler<ServiceStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Raised when an error occurs in any web service.
        /// </summary>
        event EventHandler<ServiceErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Initializes the coordinator with service references.
        /// </summary>
        /// <param name="tokenRefreshService">Token refresh service instance</param>
        /// <param name="configPollingService">Config polling service instance</param>
        void Initialize(
            ITokenRefreshService tokenRefreshService,
            IConfigPollingService configPollingService);

        /// <summary>
        /// Starts all web services.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the async operation</returns>
        Task StartAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stops all web services.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task StopAllAsync();

        /// <summary>
        /// Starts only the token refresh service.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the async operation</returns>
        Task StartTokenRefreshServiceAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stops only the token refresh service.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task StopTokenRefreshServiceAsync();

        /// <summary>
        /// Starts only the config polling service.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task representing the async operation</returns>
        Task StartConfigPollingServiceAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stops only the config polling service.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task StopConfigPollingServiceAsync();

        /// <summary>
        /// Handles GATEWAY_SUSPENDED state.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task HandleSuspended();

        /// <summary>
        /// Starts all web services with a token refresh.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task StartAllWithRefreshAsync();

        /// <summary>
        /// Handles GATEWAY_REPAIRING state.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task HandleGatewayRepairing();

        /// <summary>
        /// Handles transport disconnection.
        /// </summary>
        /// <returns>Task representing the async operation</returns>
        Task HandleDisconnected();

        /// <summary>
        /// Forces immediate config poll.
        /// </summary>
        /// <returns>True if poll was successful</returns>
        Task<bool> PollConfigNowAsync();

        /// <summary>
        /// Executes a single config poll without continuous polling.
        /// </summary>
        /// <returns>True if poll was successful</returns>
        Task<bool> PollConfigOnceAsync();

        /// <summary>
        /// Gets the current state of token refresh service.
        /// </summary>
        /// <returns>Service state</returns>
        ServiceState GetTokenRefreshServiceState();

        /// <summary>
        /// Gets the current state of config polling service.
        /// </summary>
        /// <returns>Service state</returns>
        ServiceState GetConfigPollingServiceState();
    }

    /// <summary>
    /// Composite service state for coordination.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// Starting and Stopping are transitional states, so callers should treat only Running as
        /// active and only Stopped as idle.
        /// </summary>
        Stopped,
        Starting,
        Running,
        Stopping
    }
}
