/*
 * Looks up OAuth authorization server metadata for a ZTNA ID by building a well-known URL from the
 * AO domain and the ID, sending a GET through the injected client, and deserializing the JSON body
 * into an AccountsOrigin. Empty inputs, error status codes, missing required fields and exceptions
 * from the request, read or parse are all turned into an AuthServerMetadataResult with Success
 * false and an ErrorMessage rather than thrown. On success the result holds a new AccountsOrigin
 * stamped with the caller's ID and the response's status code.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using tray.Commands;
using tray.Controls;

namespace tray.Services
{
    /// <summary>
    /// Service for retrieving AO for given ZTNID using AO's Domain 
    /// </summary>
    public class AuthServerMetadataService
    {
        /// <summary>
        /// The only state the service keeps; every request goes through this client.
        /// </summary>
        private readonly IHttpClientManager _httpClient;

        public AuthServerMetadataService(IHttpClientManager httpClient)
        {
            // A null client is rejected at construction so GetMetadataAsync never has to check it.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Fetches AO from Accounts Origin Service using the ZTNA ID.
        /// </summary>
        /// <param name="ztnaId">The ZTNA ID (also used as device name)</param>
        /// <param name="accountsOriginDomain">The AO domain from bootstrap file</param>
        /// <returns>AuthServerMetadataResult with success status and data or error message</returns>
        public async Task<AuthServerMetadataResult> GetMetadataAsync(string ztnaId, string accountsOriginDomain)
        {
            // Whitespace-only IDs fail here before any logging or network call, so StatusCode
            // stays null on this result.
            if (string.IsNullOrWhiteSpace(ztnaId))
            {
                return new AuthServerMetadataResult 
                { 
                    Success = false, 
                    ErrorMessage = "ZTNA ID cannot be empty" 
                };
            }

            // Same early check for the domain, which is also inserted into the URL host.
            if (string.IsNullOrWhiteSpace(accountsOriginDomain))
            {
                return new AuthServerMetadataResult 
                { 
                    Success = false, 
                    ErrorMessage = "Accounts origin domain cannot be empty" 
                };
            }

            try
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, 
                    "Attempting to retrieve ZTNA ID: '" + ztnaId + "' from AO service: " + accountsOriginDomain);

                // Construct endpoint URL directly from hardcoded path and device name
                var endpointUrl = $"https://{accountsOriginDomain}/api/v1/ncx/network_aliases/{ztnaId}/.well-known/oauth-authorization-server";
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.DEBUG, $"Making GET request to: {endpointUrl}");

                // Perform the GET request (no auth required for AO metadata)
                var httpResponse = await _httpClient.GetAsync(endpointUrl).ConfigureAwait(false);

                // Check if request was successful
                if (!httpResponse.IsSuccessStatusCode)
                {
                    // Provide specific error message for Forbidden (Access Denied)
                    string errorMessage = httpResponse.StatusCode == HttpStatusCode.Forbidden
                        ? $"ZTNA ID '{ztnaId}' was not found (403 Forbidden)"
                        : $"Server returned error: {httpResponse.StatusCode}";

                    // The body is not read for non-success codes. Only 403 gets an ID-specific
                    // message; any other code, e.g. 404, gives "Server returned error: NotFound"
                    // because the enum formats as its name. StatusCode is kept so callers can tell
                    // the cases apart.
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, errorMessage);

                    return new AuthServerMetadataResult
                    {
                        Success = false,
                        ErrorMessage = errorMessage,
                        StatusCode = httpResponse.StatusCode
                    };
                }

                // Parse the response JSON into AccountsOrigin
                var jsonResponse = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                // This is logged before parsing, so it appears even when the body then fails the
                // checks below.
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Found ZTNA ID: " + ztnaId);

                // Malformed JSON throws JsonException, which is caught below; a body of literal
                // null deserializes to null and is caught by the next check.
                var discoveredAccountsOrigin = JsonConvert.DeserializeObject<AccountsOrigin>(jsonResponse);

                // Only issuer and token_endpoint are required; the other fields may be null and
                // are copied through unchanged. This failure carries no StatusCode even though the
                // HTTP call succeeded.
                if (discoveredAccountsOrigin == null || 
                    string.IsNullOrEmpty(discoveredAccountsOrigin.issuer) || 
                    string.IsNullOrEmpty(discoveredAccountsOrigin.token_endpoint))
                {
                    return new AuthServerMetadataResult
                    {
                        Success = false,
                        ErrorMessage = "Response missing required OAuth endpoints"
                    };
                }

                // Create new AccountsOrigin with the ZTNA ID from bootstrap file
                var accountsOriginWithZtna = new AccountsOrigin
                {
                    ztni = ztnaId,  // Use ZTNA ID from bootstrap file
                    issuer = discoveredAccountsOrigin.issuer,
                    authorization_endpoint = discoveredAccountsOrigin.authorization_endpoint,
                    token_endpoint = discoveredAccountsOrigin.token_endpoint,
                    nca_configs = discoveredAccountsOrigin.nca_configs,
                    logout_endpoint = discoveredAccountsOrigin.logout_endpoint,
                    posture_response_endpoint = ""
                };

                // The returned object takes ztni from the caller's argument rather than the
                // response and always has an empty posture_response_endpoint.
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, accountsOriginWithZtna.ToString());

                return new AuthServerMetadataResult
                {
                    Success = true,
                    AccountsOrigin = accountsOriginWithZtna,
                    StatusCode = httpResponse.StatusCode
                };
            }
            catch (HttpRequestException httpEx)
            {
                // Include inner exception details for better diagnostics
                var innerDetail = httpEx.InnerException?.Message ?? "no additional detail";
                // The inner message is appended because the outer HttpRequestException message
                // alone may not show the underlying cause; without an inner exception the fallback
                // text is used.
                var errorMessage = $"Network error: {httpEx.Message} (Inner: {innerDetail})";
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, errorMessage);
                return new AuthServerMetadataResult
                {
                    Success = false,
                    ErrorMessage = errorMessage
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                // Distinguish timeout from other cancellations (common on slow/captive networks)
                var errorMessage = $"Request timed out: {timeoutEx.Message}";
                // HttpClient reports a timeout as TaskCanceledException, so it needs its own catch
                // apart from HttpRequestException.
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, errorMessage);
                return new AuthServerMetadataResult
                {
                    Success = false,
                    ErrorMessage = errorMessage
                };
            }
            catch (JsonException jsonEx)
            {
                // JsonException here is the Newtonsoft type thrown by DeserializeObject for a
                // malformed body.
                var errorMessage = $"Invalid JSON response: {jsonEx.Message}";
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, errorMessage);
                return new AuthServerMetadataResult
                {
                    Success = false,
                    ErrorMessage = errorMessage
                };
            }
            catch (Exception ex)
            {
                // This general catch has to stay last, since C# rejects a general catch placed
                // before more specific ones; it turns any other exception into a failure result.
                var errorMessage = $"Unexpected error: {ex.Message}";
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, errorMessage);
                return new AuthServerMetadataResult
                {
                    Success = false,
                    ErrorMessage = errorMessage
                };
            }
        }
    }
}
