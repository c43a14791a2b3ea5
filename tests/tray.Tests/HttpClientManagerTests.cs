/*
 * Tests HttpClientManager against a real HttpListener on a loopback port, so headers, form
 * encoding and retries are checked on the wire. LoopbackServer answers one request for each status
 * code it is given, in the given order, and records each request's method, Authorization header
 * and body. The retry test builds the manager with 1 and the others with 0.
 */
using System.Net;
using System.Net.Sockets;
using tray.Services;
using Xunit;

namespace tray.Tests
{
    public class HttpClientManagerTests
    {
        /// <summary>
        /// Serves each request in turn with the next status code, recording what came in.
        /// </summary>
        private sealed class LoopbackServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<(string Method, string Authorization, string Body)> Requests = new();
            public readonly string Url;

            public LoopbackServer(params HttpStatusCode[] statuses)
            {
                // Binding to port 0 makes the OS pick a free port; the probe is stopped at once so
                // the HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Runs in the background and stops after the last status, so any request beyond
                // the given count gets no reply from this loop.
                _ = Task.Run(async () =>
                {
                    foreach (HttpStatusCode status in statuses)
                    {
                        HttpListenerContext context = await _listener.GetContextAsync();
                        using var reader = new StreamReader(context.Request.InputStream);
                        // The Authorization entry is null when the header is absent, which the
                        // POST test expects.
                        Requests.Add((context.Request.HttpMethod, context.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
                        context.Response.StatusCode = (int)status;
                        // The body numbers the reply ("reply 1", "reply 2"), so the retry test can
                        // tell which answer reached the caller.
                        byte[] body = System.Text.Encoding.UTF8.GetBytes("reply " + Requests.Count);
                        context.Response.OutputStream.Write(body);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        [Fact]
        public async Task GetSendsTheHeaders()
        {
            using var server = new LoopbackServer(HttpStatusCode.OK);

            HttpResponseMessage response = await new HttpClientManager(0).GetAsync(server.Url,
                new Dictionary<string, string> { { "Authorization", "Bearer abc" } });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(("GET", "Bearer abc", ""), server.Requests.Single());
        }

        [Fact]
        public async Task PostSendsTheFormUrlEncoded()
        {
            using var server = new LoopbackServer(HttpStatusCode.OK);

            await new HttpClientManager(0).PostFormAsync(server.Url,
                new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", "a b&c" } });

            // Spaces are encoded as + and & as %26, and the pairs stay in the order they were
            // added.
            Assert.Equal(("POST", null, "grant_type=refresh_token&refresh_token=a+b%26c"), server.Requests.Single());
        }

        [Fact]
        public async Task ServiceUnavailableIsRetriedUntilAnswered()
        {
            using var server = new LoopbackServer(HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK);

            // The server answers 503 and then 200; getting "reply 2" proves the second answer is
            // returned, not the first.
            HttpResponseMessage response = await new HttpClientManager(1).GetAsync(server.Url);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("reply 2", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task EmptyUrlIsRefused()
        {
            var manager = new HttpClientManager(0);

            // A whitespace-only URL is refused just like an empty one, with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => manager.GetAsync(" "));
            await Assert.ThrowsAsync<ArgumentException>(() => manager.PostFormAsync("", new Dictionary<string, string>()));
        }
    }
}
