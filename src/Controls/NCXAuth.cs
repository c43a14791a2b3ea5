/*
 * Keeps the tray's sign-in and connection state, plus static flags that other classes read.
 * Authenticate runs a PKCE authorization code sign-in: it fetches and saves the server metadata
 * for the ZTNI, opens the browser, waits up to 5 minutes for the code on a loopback listener, then
 * redeems the code for tokens and stores them. Both a new sign-in and ResumeSession give the
 * coordinator a token refresh service and a config polling service, and OnWebServiceError turns
 * the coordinator's errors into a logout or an alert. Logout signs out at the server first and
 * InternalErrorLogout does not; both then stop the services and call EndSession.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using tray.Commands;
using tray.Pages;
using tray.Services;

namespace tray.Controls
{
    /// <summary>
    /// Signs the user in and out, and runs the web services of a signed-in session.
    /// </summary>
    public class NCXAuth
    {
        /// <summary>
        /// The one instance used across the app, created when the main window loads. Static
        /// handlers reach the current session through this field.
        /// </summary>
        public static NCXAuth ncxAuth;
        /// <summary>
        /// While true, polled configs go to the service as disconnected (IDLED).
        /// </summary>
        public static bool restartedAsDisconnected = false;
        /// <summary>
        /// Set by UpdateCommand.CheckForUpdate after comparing latestReleaseVersion with the
        /// assembly version.
        /// </summary>
        public static bool newerClientAvailable = false;
        public static string latestReleaseVersion;
        public static string downloadUrl;
        /// <summary>
        /// Stops OnWebServiceError from being added to the coordinator more than once.
        /// StartWebServices runs on every sign-in and every resume, and this static flag outlives
        /// each session.
        /// </summary>
        private static bool webServiceErrorsSubscribed = false;

        /// <summary>
        /// Set to AUTHENTICATING while Authenticate runs. Every failing return and the catch set it
        /// back to LOGGED_OUT.
        /// </summary>
        public UserStatus userStatus = UserStatus.LOGGED_OUT;
        public ConnectionStatus connectionStatus = ConnectionStatus.DISCONNECTED;
        public LoginPage authPage;

        /// <summary>
        /// OAuth authorization code sign-in with PKCE: the browser signs the user in and a
        /// loopback listener takes the code.
        /// </summary>
        public async Task<AuthenticationStatus> Authenticate(string ztni)
        {
            userStatus = UserStatus.AUTHENTICATING;
            try
            {
                // Looks up the authorization server metadata for this ZTNI under App.AO_domain.
                // Its endpoints drive every later step.
                AuthServerMetadataResult metadata = await new AuthServerMetadataService(App.httpClientManager).GetMetadataAsync(ztni, App.AO_domain);
                if (!metadata.Success)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Authentication failed: " + metadata.ErrorMessage);
                    userStatus = UserStatus.LOGGED_OUT;
                    return AuthenticationStatus.FAILED;
                }

                AccountsOrigin accountsOrigin = metadata.AccountsOrigin;
                // Saved before the browser step, so the endpoints stay in the config file even if
                // a later step fails. ResumeSession, Logout and the login page all read them from
                // there.
                App.netCloudClientJson.accountsOrigin = accountsOrigin;
                App.netCloudClientJson.WriteToFile();

                // PKCE: the verifier is kept here and later sent to the token endpoint. Only its
                // S256 challenge, the base64url SHA-256 of the verifier's ASCII bytes, goes to the
                // browser.
                string codeVerifier = Base64Url(RandomNumberGenerator.GetBytes(32));
                string codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
                // Random state that is sent to the browser and must come back unchanged in the
                // callback, so an answer this sign-in did not start is refused.
                string state = Base64Url(RandomNumberGenerator.GetBytes(16));
                // HttpListener prefixes must end in '/'. The same string must go unchanged into
                // the token request below.
                string redirectUri = $"http://127.0.0.1:{GetFreePort()}/callback/";

                string code;
                // The using block stops the listener once the callback is handled, and on every
                // early return inside it.
                using (HttpListener listener = new HttpListener())
                {
                    listener.Prefixes.Add(redirectUri);
                    listener.Start();
                    // UseShellExecute opens the URL in the default browser. State and challenge
                    // are base64url and need no escaping; the client id and the redirect URI are
                    // escaped.
                    Process.Start(new ProcessStartInfo(accountsOrigin.authorization_endpoint +
                        "?response_type=code&client_id=" + Uri.EscapeDataString(ztni) +
                        "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                        "&state=" + state +
                        "&code_challenge=" + codeChallenge +
                        "&code_challenge_method=S256") { UseShellExecute = true });

                    Task<HttpListenerContext> callback = listener.GetContextAsync();
                    // On timeout the sign-in counts as cancelled, not failed.
                    if (await Task.WhenAny(callback, Task.Delay(TimeSpan.FromMinutes(5))) != callback)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Sign-in got no answer from the browser within 5 minutes.");
                        userStatus = UserStatus.LOGGED_OUT;
                        return AuthenticationStatus.CANCELLED;
                    }

                    // Result does not block here, because WhenAny has shown that the task is
                    // complete.
                    HttpListenerContext context = callback.Result;
                    // The browser gets this short page whatever the outcome, before the query is
                    // checked.
                    byte[] page = Encoding.UTF8.GetBytes("<html><body>" + CommonStrings.NCA_TRAY_VERSION_TITLE + ": " + CommonStrings.NCA_TRAY_AUTHENTICATING + " " + ztni + "</body></html>");
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();

                    // An error parameter, for example when the user declines, counts as a cancel.
                    // The state is not compared on this path.
                    if (context.Request.QueryString["error"] != null)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "Sign-in ended by the authorization server: " + context.Request.QueryString["error"]);
                        userStatus = UserStatus.LOGGED_OUT;
                        return AuthenticationStatus.CANCELLED;
                    }
                    // A missing state gives null, which never equals the generated state, so it
                    // also fails.
                    if (context.Request.QueryString["state"] != state)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Sign-in answer carries the wrong state.");
                        userStatus = UserStatus.LOGGED_OUT;
                        return AuthenticationStatus.FAILED;
                    }
                    code = context.Request.QueryString["code"];
                }

                // The verifier proves this client started the sign-in. redirect_uri must be the
                // same value that was sent to the browser.
                HttpResponseMessage response = await App.httpClientManager.PostFormAsync(accountsOrigin.token_endpoint, new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "code", code },
                    { "redirect_uri", redirectUri },
                    { "code_verifier", codeVerifier },
                    { "client_id", ztni }
                });
                if (!response.IsSuccessStatusCode)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Token request failed: {response.StatusCode}");
                    userStatus = UserStatus.LOGGED_OUT;
                    return AuthenticationStatus.FAILED;
                }

                // Every value is read as a string, so a numeric expires_in such as 3600 arrives as
                // "3600".
                Dictionary<string, string> tokenData = JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                tokenData.TryGetValue("expires_in", out string expiresInText);
                // For example, an expires_in of "3600" stores 3600, while "0", "-5", "abc" or a
                // missing key all store 7200.
                App.tokenStore.SaveTokens(new TokenSet
                {
                    AccessToken = tokenData.GetValueOrDefault("access_token"),
                    RefreshToken = tokenData.GetValueOrDefault("refresh_token"),
                    NcxToken = tokenData.GetValueOrDefault("ncx_token"),
                    TokenType = tokenData.GetValueOrDefault("token_type", "Bearer"),
                    // A missing or invalid expiry counts as 2 hours, as in TokenRefreshService.
                    ExpiresIn = int.TryParse(expiresInText, out int expiresIn) && expiresIn > 0 ? expiresIn : 7200,
                    SavedAt = DateTime.UtcNow
                });

                // The services start and the menu switches to Logout before the first config poll.
                // That poll is awaited, so the login page gets SUCCESS only after it ends.
                userStatus = UserStatus.LOGGED_IN;
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "User signed in to " + ztni);
                StartWebServices(accountsOrigin);
                ((MainWindow)Application.Current.MainWindow).MenuLoginChange();
                await App.webServiceStateCoordinator.PollConfigOnceAsync();
                return AuthenticationStatus.SUCCESS;
            }
            catch (Exception ex)
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Authentication error: " + ex.Message);
                userStatus = UserStatus.LOGGED_OUT;
                return AuthenticationStatus.ERROR;
            }
        }

        /// <summary>
        /// Continues the session saved in the config file, as the main window loads.
        /// </summary>
        public async Task ResumeSession()
        {
            // Marks the user signed in before any server call. A service that fails later reaches
            // OnWebServiceError, which can sign the user out.
            userStatus = UserStatus.LOGGED_IN;
            // Any saved start state other than ACTIVE, such as IDLED or STANDBY, sends polled
            // configs to the service as disconnected until Connect clears the flag.
            restartedAsDisconnected = App.start_state != "ACTIVE";
            StartWebServices(App.netCloudClientJson.accountsOrigin);
            await App.webServiceStateCoordinator.StartAllWithRefreshAsync();
        }

        /// <summary>
        /// Each call hands Initialize new service objects built from the current endpoints, but the
        /// error handler is attached only once.
        /// </summary>
        private void StartWebServices(AccountsOrigin accountsOrigin)
        {
            App.webServiceStateCoordinator.Initialize(
                new TokenRefreshService(accountsOrigin.token_endpoint),
                new ConfigPollingService(accountsOrigin.nca_configs, accountsOrigin.ztni));

            if (!webServiceErrorsSubscribed)
            {
                App.webServiceStateCoordinator.ErrorOccurred += OnWebServiceError;
                webServiceErrorsSubscribed = true;
            }
        }

        /// <summary>
        /// Logout or disconnect requests end the session through InternalErrorLogout and show the
        /// login page. Reestablish requests and a terminated config service only raise the
        /// resilience alert, with a soft popup for reestablish and a hard one otherwise. Other
        /// errors, such as the poll's token refresh request, take neither branch here.
        /// </summary>
        private static void OnWebServiceError(object sender, ServiceErrorEventArgs e)
        {
            if (e.RequiresLogout || e.RequiresDisconnect)
            {
                // The handler can run on a service thread, but the error window and the menu need
                // the UI thread.
                Application.Current.Dispatcher.Invoke(() => ncxAuth?.InternalErrorLogout(true, CommonStrings.NCA_TRAY_AUTH_REQUIRED));
            }
            else if (e.RequiresReestablish || e.ConfigServiceTerminated)
            {
                App.SetResilienceAlertOverride(true);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                    if (e.RequiresReestablish)
                        mainWindow.ShowPopup(MainWindow.BalloonStatusEnum.INFO, CommonStrings.NCA_TRAY_RESILIENCE_SOFT_ALERT);
                    else
                        mainWindow.ShowPopup(MainWindow.BalloonStatusEnum.ERROR, CommonStrings.NCA_TRAY_RESILIENCE_HARD_ALERT);
                });
            }
        }

        /// <summary>
        /// Signs out at the server, then ends the session here. Runs off the UI thread.
        /// </summary>
        public AuthenticationStatus Logout()
        {
            try
            {
                string logoutEndpoint = App.netCloudClientJson?.accountsOrigin?.logout_endpoint;
                // With no saved logout endpoint the server step is skipped, and the local session
                // still ends.
                if (!string.IsNullOrEmpty(logoutEndpoint))
                {
                    // GetAwaiter().GetResult() blocks the calling thread until the request
                    // finishes, which is why this method must run off the UI thread.
                    HttpResponseMessage response = App.httpClientManager.PostFormAsync(logoutEndpoint,
                        new Dictionary<string, string> { { "refresh_token", App.tokenStore.GetRefreshToken() ?? string.Empty } },
                        new Dictionary<string, string> { { "Authorization", "Bearer " + App.tokenStore.GetAccessToken() } }).GetAwaiter().GetResult();
                    // A refusal returns FAILED before anything local changes, so the tokens stay
                    // and the services keep running.
                    if (!response.IsSuccessStatusCode)
                    {
                        TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Logout refused by the server: {response.StatusCode}");
                        return AuthenticationStatus.FAILED;
                    }
                }

                // Waits for the services to stop before EndSession clears the tokens they send.
                App.webServiceStateCoordinator.StopAllAsync().GetAwaiter().GetResult();
                EndSession();
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, CommonStrings.NCA_TRAY_LOGOUT_SUCCESS);
                return AuthenticationStatus.SUCCESS;
            }
            catch (Exception ex)
            {
                // An exception here returns ERROR. If it came before EndSession, the local session
                // is left in place.
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Logout error: " + ex.Message);
                return AuthenticationStatus.ERROR;
            }
        }

        /// <summary>
        /// Ends the session here without the server, shows why, and sets the tray to logged out.
        /// Runs on the UI thread.
        /// </summary>
        public void InternalErrorLogout(bool showLogin, string message)
        {
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, "Internal error logout: " + message);
            // Not awaited: the coordinator may be the one raising this error under its own lock.
            _ = App.webServiceStateCoordinator.StopAllAsync();
            EndSession();

            ErrorWindow errorWindow = new ErrorWindow();
            errorWindow.SetErrorMessageText(message);
            errorWindow.Show();

            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            // The yellow icon is the logged-out icon (see MainWindow.trayIcon).
            mainWindow.tb.IconSource = (ImageSource)mainWindow.trayIcon["yellowIcon"];
            mainWindow.MenuLogoutChange();
            if (showLogin)
            {
                TrayCommands.ChangeMainWindowSource("/Pages/LoginPage.xaml");
            }
        }

        /// <summary>
        /// Used by both logout paths. It resets restartedAsDisconnected because Authenticate never
        /// sets that flag, so the next sign-in sends polled configs as active.
        /// </summary>
        private void EndSession()
        {
            App.tokenStore.ClearTokens();
            ((App)Application.Current).ipcClient?.logoutUser();
            App.clearServiceGateways();
            userStatus = UserStatus.LOGGED_OUT;
            connectionStatus = ConnectionStatus.DISCONNECTED;
            restartedAsDisconnected = false;
        }

        private static string Base64Url(byte[] bytes)
        {
            // Turns base64 into unpadded base64url. For example, 32 bytes give 44 base64
            // characters ending in one '=', which is trimmed to 43.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static int GetFreePort()
        {
            // Port 0 lets the OS pick a free loopback port. The listener is stopped at once so
            // that HttpListener can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
