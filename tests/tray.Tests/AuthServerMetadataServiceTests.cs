/*
 * Tests AuthServerMetadataService with its HTTP client swapped for a fake that returns one canned
 * status and body, so each case checks how a reply becomes an AuthServerMetadataResult without any
 * network access. The fake also records the URL it was asked for, which lets the tests check both
 * the address the service builds from the ztni and host, and whether a request was sent at all.
 */
using System.Net;
using tray.Services;
using Xunit;

namespace tray.Tests
{
    public class AuthServerMetadataServiceTests
    {
        /// <summary>
        /// Answers every GET with one fixed reply and records the URL asked for.
        /// </summary>
        private sealed class FixedReplyHttpClient : IHttpClientManager
        {
            private readonly HttpStatusCode _status;
            private readonly string _body;
            /// <summary>
            /// Stays null until GetAsync runs; BlankZtniSendsNothing relies on this to prove that
            /// no request went out.
            /// </summary>
            public string RequestedUrl;

            public FixedReplyHttpClient(HttpStatusCode status, string body = "")
            {
                _status = status;
                _body = body;
            }

            public Task<HttpResponseMessage> GetAsync(string url, Dictionary<string, string> headers = null, int timeoutSeconds = 30, CancellationToken cancellationToken = default)
            {
                RequestedUrl = url;
                return Task.FromResult(new HttpResponseMessage(_status) { Content = new StringContent(_body) });
            }

            /// <summary>
            /// Throws so that any test in which the service posts instead of getting fails at once.
            /// </summary>
            public Task<HttpResponseMessage> PostFormAsync(string url, Dictionary<string, string> formData, Dictionary<string, string> headers = null, int timeoutSeconds = 30, CancellationToken cancellationToken = default)
            {
                throw new NotSupportedException();
            }
        }

        [Fact]
        public async Task MetadataBecomesAnAccountsOriginCarryingTheZtni()
        {
            var http = new FixedReplyHttpClient(HttpStatusCode.OK,
                "{\"issuer\":\"https://ao.test\",\"authorization_endpoint\":\"https://ao.test/authorize\",\"token_endpoint\":\"https://ao.test/token\",\"nca_configs\":\"https://ao.test/nca_configs\",\"logout_endpoint\":\"https://ao.test/logout\"}");

            AuthServerMetadataResult result = await new AuthServerMetadataService(http).GetMetadataAsync("net-1", "ao.test:7443");

            Assert.True(result.Success);
            // The URL puts https in front of the host argument, keeping its port, then the network
            // alias path with the ztni: "net-1" and "ao.test:7443" give the address below, ending
            // in the well-known OAuth authorization server document.
            Assert.Equal("https://ao.test:7443/api/v1/ncx/network_aliases/net-1/.well-known/oauth-authorization-server", http.RequestedUrl);
            // The ztni in the result comes from the argument, since the reply body has no such
            // field.
            Assert.Equal("net-1", result.AccountsOrigin.ztni);
            Assert.Equal("https://ao.test/token", result.AccountsOrigin.token_endpoint);
            Assert.Equal("https://ao.test/authorize", result.AccountsOrigin.authorization_endpoint);
            Assert.Equal("https://ao.test/nca_configs", result.AccountsOrigin.nca_configs);
            Assert.Equal("https://ao.test/logout", result.AccountsOrigin.logout_endpoint);
        }

        [Fact]
        public async Task ForbiddenMeansTheZtniIsUnknown()
        {
            AuthServerMetadataResult result = await new AuthServerMetadataService(new FixedReplyHttpClient(HttpStatusCode.Forbidden))
                .GetMetadataAsync("net-1", "ao.test");

            Assert.False(result.Success);
            Assert.Equal(HttpStatusCode.Forbidden, result.StatusCode);
            // On a 403 the result carries the status, and the error message has to name the
            // refused ztni.
            Assert.Contains("net-1", result.ErrorMessage);
        }

        [Fact]
        public async Task ReplyWithoutIssuerFails()
        {
            // The reply is well-formed JSON with a token endpoint but no issuer, and that must
            // still count as a failure with no AccountsOrigin.
            AuthServerMetadataResult result = await new AuthServerMetadataService(
                new FixedReplyHttpClient(HttpStatusCode.OK, "{\"token_endpoint\":\"https://ao.test/token\"}"))
                .GetMetadataAsync("net-1", "ao.test");

            Assert.False(result.Success);
            Assert.Null(result.AccountsOrigin);
        }

        [Fact]
        public async Task BlankZtniSendsNothing()
        {
            var http = new FixedReplyHttpClient(HttpStatusCode.OK);

            // A ztni of only spaces must fail before any HTTP call, so whitespace counts as blank.
            AuthServerMetadataResult result = await new AuthServerMetadataService(http).GetMetadataAsync("  ", "ao.test");

            Assert.False(result.Success);
            Assert.Null(http.RequestedUrl);
        }
    }
}
