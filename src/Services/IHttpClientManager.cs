using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace tray.Services
{
    /// <summary>
    /// Interface for HTTP client management.
    /// Provides centralized HTTP request handling for all services.
    /// </summary>
    public interface IHttpClientManager
    {
        /// <summary>
        /// Sends a GET request.
        /// </summary>
        /// <param name="url">Target URL</param>
        /// <param name="headers">Optional headers</param>
        /// <param name="timeoutSeconds">Request timeout in seconds</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>HTTP response message</returns>
        Task<HttpResponseMessage> GetAsync(
            string url,
            Dictionary<string, string> headers = null,
            int timeoutSeconds = 30,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends a POST request with form data.
        /// </summary>
        /// <param name="url">Target URL</param>
        /// <param name="formData">Form data key-value pairs</param>
        /// <param name="headers">Optional headers</param>
        /// <param name="timeoutSeconds">Request timeout in seconds</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>HTTP response message</returns>
        Task<HttpResponseMessage> PostFormAsync(
            string url,
            Dictionary<string, string> formData,
            Dictionary<string, string> headers = null,
            int timeoutSeconds = 30,
            CancellationToken cancellationToken = default);
    }
}
