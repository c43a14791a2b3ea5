using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net.Sockets;
using static tray.Commands.TrayCommands;

namespace tray.Services
{
    /// <summary>
    /// Manages creation and configuration of HttpClient instances.
    /// Provides retry logic for transient failures.
    /// </summary>
    public class HttpClientManager : IHttpClientManager
    {
        /// <summary>
        /// This counts retries, not attempts: the default of 3 allows up to 4 attempts. A negative
        /// value makes no attempt and throws immediately.
        /// </summary>
        private readonly int _maxRetries;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of HttpClientManager.
        /// </summary>
        /// <param name="maxRetries">Maximum number of retry attempts. Default is 3.</param>
        public HttpClientManager(int maxRetries = 3)
        {
            _maxRetries = maxRetries;
            trayLogger(LOGLEVEL.NOTICE, "HttpClientManager initialized.");
        }

        /// <summary>
        /// Creates a new HttpClient instance that closes the connection after each request.
        /// Avoids reusing HttpClient instances to prevent TLS caching issues.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            // A new client is built for every attempt and disposed with it. ConnectionClose sends
            // "Connection: close", so no connection is reused between attempts or requests.
            return new HttpClient(new HttpClientHandler()) { DefaultRequestHeaders = { ConnectionClose = true } };
        }

        /// <summary>
        /// Performs an HTTP GET request with retry logic.
        /// </summary>
        /// <param name="url">The URL to request.</param>
        /// <param name="headers">Optional headers to include.</param>
        /// <param name="timeoutSeconds">Request timeout in seconds. Default is 30.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>HTTP response message.</returns>
        public async Task<HttpResponseMessage> GetAsync(string url, Dictionary<string, string>? headers = null, int timeoutSeconds = 30, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));

            // With no headers, the plain GetAsync path is used and no request message is built.
            if (headers == null || headers.Count == 0)
            {
                return await ExecuteWithRetryAsync(async (client, cts) =>
                {
                    return await client.GetAsync(url, cts.Token).ConfigureAwait(false);
                }, timeoutSeconds, cancellationToken).ConfigureAwait(false);
            }

            return await ExecuteWithRetryAsync(async (client, cts) =>
            {
                // The request message is created inside the delegate so each retry sends a new
                // HttpRequestMessage, because one message cannot be sent twice.
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // Add headers
                    if (headers != null)
                    {
                        foreach (var header in headers)
                        {
                            // Content-Type is a content header and cannot go into request.Headers.
                            // An empty UTF-8 body is attached only to carry it on the GET, and
                            // setting ContentType afterwards replaces the charset the
                            // StringContent added.
                            if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Content = new StringContent("", System.Text.Encoding.UTF8);
                                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(header.Value);
                            }
                            else
                            {
                                // Failures are ignored. A header that TryAddWithoutValidation
                                // rejects is silently left off the request.
                                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            }
                        }
                    }

                    return await client.SendAsync(request, cts.Token).ConfigureAwait(false);
                }
            }, timeoutSeconds, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs an HTTP POST request with form data and retry logic.
        /// </summary>
        /// <param name="url">The URL to request.</param>
        /// <param name="formData">Form data to send.</param>
        /// <param name="headers">Optional headers to include.</param>
        /// <param name="timeoutSeconds">Request timeout in seconds. Default is 30.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>HTTP response message.</returns>
        public async Task<HttpResponseMessage> PostFormAsync(string url, Dictionary<string, string> formData, Dictionary<string, string>? headers = null, int timeoutSeconds = 30, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));
            if (formData == null)
                throw new ArgumentNullException(nameof(formData));

            return await ExecuteWithRetryAsync(async (client, cts) =>
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new FormUrlEncodedContent(formData);
                    // A Content-Type entry in headers is not applied here. It is a content header,
                    // and FormUrlEncodedContent already sets application/x-www-form-urlencoded.
                    AddHeaders(request, headers);

                    return await client.SendAsync(request, cts.Token).ConfigureAwait(false);
                }
            }, timeoutSeconds, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes an HTTP request with retry logic for transient failures.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteWithRetryAsync(Func<HttpClient, CancellationTokenSource, Task<HttpResponseMessage>> requestFunc, int timeoutSeconds, CancellationToken cancellationToken)
        {
            int attempt = 0;
            Exception? lastException = null;

            while (attempt <= _maxRetries)
            {
                try
                {
                    // The timeout restarts on every attempt. With the defaults, the worst case is
                    // 4 × 30 s plus 2 + 4 + 8 s of backoff, or 134 s.
                    using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                    using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken))
                    using (var client = CreateHttpClient())
                    {
                        var response = await requestFunc(client, linkedCts).ConfigureAwait(false);

                        if (!response.IsSuccessStatusCode)
                        {
                            string body = string.Empty;
                            // A failure to read the body is swallowed so that logging never
                            // replaces the real response.
                            try { body = await response.Content.ReadAsStringAsync().ConfigureAwait(false); } catch {}
                            trayLogger(LOGLEVEL.WARN, $"HttpClientManager: HTTP {(int)response.StatusCode} ({response.StatusCode}) — body: {body}");
                        }

                        // Check if we should retry based on status code
                        if (ShouldRetry(response.StatusCode, attempt))
                        {
                            attempt++;
                            if (attempt <= _maxRetries)
                            {
                                // Wait with exponential backoff
                                await Task.Delay(CalculateBackoffDelay(attempt), cancellationToken).ConfigureAwait(false);
                                continue;
                            }
                        }

                        // Return the response
                        return response;
                    }
                }
                catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // Timeout - not user cancellation
                    lastException = new TimeoutException($"Request timed out after {timeoutSeconds} seconds.", ex);
                    // The when filter means only the per-attempt timeout is retried; cancellation
                    // by the caller propagates at once. Cancelling during the backoff wait throws
                    // out of this handler.
                    if (attempt < _maxRetries)
                    {
                        attempt++;
                        await Task.Delay(CalculateBackoffDelay(attempt), cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    // Leaving the loop here ends in an HttpRequestException whose inner exception
                    // is the TimeoutException above.
                    break;
                }
                catch (HttpRequestException ex)
                {
                    lastException = ex;

                    // Check if this is a transient error we should retry
                    if (IsTransientError(ex))
                    {
                        // A non-transient error, or a transient one on the final attempt, rethrows
                        // the original HttpRequestException unwrapped.
                        if (attempt < _maxRetries)
                        {
                            attempt++;
                            await Task.Delay(CalculateBackoffDelay(attempt), cancellationToken).ConfigureAwait(false);
                            continue;
                        }
                    }

                    // Non-transient error, rethrow
                    throw;
                }
                catch (Exception)
                {
                    // Don't retry on other exceptions
                    throw;
                }
            }

            // If we exhausted all retries, throw the last exception
            throw new HttpRequestException($"Request failed after {_maxRetries + 1} attempts.", lastException);
        }

        /// <summary>
        /// Determines if a request should be retried based on the response status code.
        /// </summary>
        private bool ShouldRetry(HttpStatusCode statusCode, int attempt)
        {
            // On the final attempt a 5xx is returned to the caller as a response, not thrown.
            if (attempt >= _maxRetries)
                return false;

            return statusCode == HttpStatusCode.ServiceUnavailable ||
                   statusCode == HttpStatusCode.GatewayTimeout ||
                   statusCode == HttpStatusCode.BadGateway ||
                   statusCode == HttpStatusCode.InternalServerError;
        }

        /// <summary>
        /// Determines if an HttpRequestException is transient and should be retried.
        /// </summary>
        private bool IsTransientError(HttpRequestException ex)
        {
            // Check inner exceptions for socket/IO errors
            if (ex.InnerException is SocketException)
                return true;

            // Only socket and I/O failures count as transient. Any other HttpRequestException is
            // rethrown without retry.
            if (ex.InnerException is IOException)
                return true;

            return false;
        }

        /// <summary>
        /// Calculates exponential backoff delay: 2^attempt seconds, max 30 seconds.
        /// </summary>
        private TimeSpan CalculateBackoffDelay(int attempt)
        {
            // attempt is incremented before this is called, so the delays are 1 → 2 s, 2 → 4 s, 3
            // → 8 s. The 30 s cap first applies at attempt 5, where 32 becomes 30.
            double delaySeconds = Math.Min(Math.Pow(2, attempt), 30);
            return TimeSpan.FromSeconds(delaySeconds);
        }

        /// <summary>
        /// Adds headers to an HTTP request message.
        /// </summary>
        private void AddHeaders(HttpRequestMessage request, Dictionary<string, string>? headers)
        {
            if (headers == null || !headers.Any())
                return;

            foreach (var header in headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Disposes resources owned by the HttpClient manager.
        /// </summary>
        public void Dispose()
        {
            // Nothing is held between calls, so this only sets the flag. No other method checks
            // it.
            if (!_disposed)
            {
                // HttpClient instances are disposed locally in the using block

                _disposed = true;
            }
        }
    }
}
