/*
 * One attempt of the config poll, together with the exception the retry logic uses for passing
 * failures. The attempt sends the stored access token to the config endpoint and sorts the answer.
 * A 200 is parsed and compared with the last sent config, then passed to the service over IPC, as
 * a disconnected config while NCXAuth.restartedAsDisconnected is set and as an active one
 * otherwise. A 401 requests a token refresh, 5xx and network failures throw
 * TransientErrorException, and other codes raise an error event and throw
 * NonRetryableErrorException. The _tokenRefreshAttempted flag, guarded by _stateLock, tells the
 * first 401 from the second.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using tray.Controls;
using static tray.Commands.TrayCommands;

namespace tray.Services
{
    public partial class ConfigPollingService : IConfigPollingService, IDisposable
    {
        /// <summary>
        /// The JSON of the config last sent to the service, to tell whether a poll changed it.
        /// </summary>
        private string _lastSentConfigJson;

        /// <summary>
        /// One GET of the config endpoint. True when a config was sent to the service; false after
        /// the first 401 in a round, which asks the coordinator for a token refresh. A second 401
        /// logs out and throws NonRetryableErrorException, as final failures do; transient failures
        /// throw TransientErrorException.
        /// </summary>
        private async Task<bool> AttemptConfigPollAsync(int attempt, int maxRetries)
        {
            // attempt is zero-based: attempt 0 with maxRetries 3 logs "attempt 1 of 4".
            trayLogger(LOGLEVEL.NOTICE, $"ConfigPollingService: Config poll attempt {attempt + 1} of {maxRetries + 1}");

            HttpResponseMessage response;
            try
            {
                // With no cancellation source the request cannot be cancelled.
                response = await App.httpClientManager.GetAsync(
                    _configEndpoint,
                    new Dictionary<string, string> { { "Authorization", "Bearer " + App.tokenStore.GetAccessToken() } },
                    30,
                    _cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Network failures and timeouts, once HttpClientManager has used its own retries.
                throw new TransientErrorException($"Config poll request failed: {ex.Message}", ex);
            }

            // using disposes the response on every path below, including the throws.
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    NCXConfig config;
                    try
                    {
                        // Only a JsonException is treated as a terminated config service. Other
                        // exceptions from parsing reach the caller unchanged.
                        config = await ParseConfigJson(body, App.tokenStore.GetNcxToken()).ConfigureAwait(false);
                    }
                    catch (JsonException ex)
                    {
                        string message = $"Config_Service_Terminated: {ex.Message}";
                        trayLogger(LOGLEVEL.ERROR, message);
                        // Both events fire: ConfigPolled carries the failure to its listeners, and
                        // ErrorOccurred marks the config service as terminated.
                        ConfigPolled?.Invoke(this, new ConfigPolledEventArgs(message, ex));
                        ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(message, ex, configServiceTerminated: true));
                        throw new NonRetryableErrorException(message);
                    }

                    string configJson = config.ToJson();
                    // The first poll always counts as changed because the field starts null. An
                    // identical config on a later poll gives changed false, but it is still sent
                    // to the service.
                    bool changed = configJson != _lastSentConfigJson;
                    _lastSentConfigJson = configJson;
                    trayLogger(LOGLEVEL.NOTICE, $"ConfigPollingService: Config received (changed: {changed}): {config}");

                    var ipcClient = ((App)Application.Current).ipcClient;
                    // The flag is read on every poll, so once Connect clears it, later configs go
                    // through setNcxAuthConfig.
                    if (NCXAuth.restartedAsDisconnected)
                    {
                        ipcClient.setConfigDisconnected(configJson);
                    }
                    else
                    {
                        ipcClient.setNcxAuthConfig(configJson);
                    }

                    ConfigPolled?.Invoke(this, new ConfigPolledEventArgs(config, changed));
                    return true;
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    bool refreshAlreadyAttempted;
                    // The read and the set happen under one lock, so of two concurrent 401s only
                    // one takes the refresh path.
                    lock (_stateLock)
                    {
                        refreshAlreadyAttempted = _tokenRefreshAttempted;
                        _tokenRefreshAttempted = true;
                    }

                    // A second 401 after a refresh was already requested ends the session through
                    // TriggerLogout.
                    if (refreshAlreadyAttempted)
                    {
                        TriggerLogout("Config poll unauthorized (401) after token refresh");
                        throw new NonRetryableErrorException("Config poll unauthorized (401) after token refresh");
                    }

                    trayLogger(LOGLEVEL.WARN, "ConfigPollingService: Config poll unauthorized (401), requesting token refresh");
                    ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(
                        "Config poll unauthorized (401), token refresh required", null, requiresTokenRefresh: true));
                    // This case alone returns false: no config was sent, and no exception reaches
                    // the caller.
                    return false;
                }

                // For example, a 503 throws TransientErrorException, while a 403, a 404 or any
                // redirect status falls through to the disconnect error below.
                if ((int)response.StatusCode >= 500)
                {
                    throw new TransientErrorException($"Config poll failed with status code: {response.StatusCode}", null);
                }

                string errorMessage = $"Config poll failed with status code: {response.StatusCode}";
                trayLogger(LOGLEVEL.ERROR, errorMessage);
                // requiresDisconnect tells subscribers that the connection should end;
                // OnWebServiceError in NCXAuth handles this flag with a logout.
                ErrorOccurred?.Invoke(this, new ServiceErrorEventArgs(errorMessage, null, requiresDisconnect: true));
                throw new NonRetryableErrorException(errorMessage);
            }
        }
    }

    /// <summary>
    /// Exception thrown when an error may pass on a retry (network failure, timeout, 5xx).
    /// </summary>
    internal class TransientErrorException : Exception
    {
        public TransientErrorException(string message, Exception innerException) : base(message, innerException) { }
    }
}
