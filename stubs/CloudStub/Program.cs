// Stand-in for the accounts (OAuth) and config cloud, for running the tray by hand.
// Everything lives in memory: restarting the stub forgets every code and token it handed out.
// Settings are in appsettings.json, section "Cloud"; override the listen address with --urls.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
var cloud = builder.Configuration.GetSection("Cloud").Get<CloudSettings>()
    ?? throw new InvalidOperationException("appsettings.json has no \"Cloud\" section");
var app = builder.Build();

var codes = new ConcurrentDictionary<string, AuthCode>();
var accessTokens = new ConcurrentDictionary<string, IssuedToken>();
var refreshTokens = new ConcurrentDictionary<string, IssuedToken>();
var postureReports = new ConcurrentQueue<PostureReport>();

bool IsKnownZtni(string? ztni) =>
    !string.IsNullOrEmpty(ztni) && cloud.Ztnis.Contains(ztni, StringComparer.OrdinalIgnoreCase);

string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";

static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

string? LiveAccessToken(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var token = header["Bearer ".Length..].Trim();
    if (!accessTokens.TryGetValue(token, out var issued)) return null;
    if (issued.ExpiresAt > DateTimeOffset.UtcNow) return token;
    accessTokens.TryRemove(token, out _);
    return null;
}

IResult IssueTokens(string clientId)
{
    var now = DateTimeOffset.UtcNow;
    var access = NewSecret();
    var refresh = NewSecret();
    accessTokens[access] = new IssuedToken(clientId, now.AddSeconds(cloud.AccessTokenLifetimeSeconds));
    refreshTokens[refresh] = new IssuedToken(clientId, now.AddSeconds(cloud.RefreshTokenLifetimeSeconds));
    return Results.Json(new
    {
        access_token = access,
        refresh_token = refresh,
        ncx_token = NewSecret(),
        token_type = "Bearer",
        expires_in = cloud.AccessTokenLifetimeSeconds,
    });
}

static IResult OAuthError(string error, string? description = null) => description is null
    ? Results.BadRequest(new { error })
    : Results.BadRequest(new { error, error_description = description });

app.MapGet("/api/v1/ncx/network_aliases/{ztni}/.well-known/oauth-authorization-server", (string ztni, HttpRequest req) =>
{
    if (!IsKnownZtni(ztni)) return Results.StatusCode(StatusCodes.Status403Forbidden);
    var b = BaseUrl(req);
    return Results.Json(new
    {
        issuer = b,
        authorization_endpoint = $"{b}/authorize",
        token_endpoint = $"{b}/token",
        nca_configs = $"{b}/nca_configs",
        logout_endpoint = $"{b}/logout",
    });
});

// Approves at once: there is no login page.
app.MapGet("/authorize", (HttpRequest req) =>
{
    var q = req.Query;
    string? redirectUri = q["redirect_uri"], state = q["state"], clientId = q["client_id"], challenge = q["code_challenge"];
    if (string.IsNullOrEmpty(redirectUri) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
        return OAuthError("invalid_request", "redirect_uri is missing or not an absolute URI");

    var reply = new Dictionary<string, string?>();
    if (q["response_type"] != "code" || q["code_challenge_method"] != "S256"
        || string.IsNullOrEmpty(challenge) || !IsKnownZtni(clientId))
    {
        reply["error"] = "invalid_request";
    }
    else
    {
        var code = NewSecret();
        codes[code] = new AuthCode(clientId!, redirectUri, challenge,
            DateTimeOffset.UtcNow.AddSeconds(cloud.AuthorizationCodeLifetimeSeconds));
        reply["code"] = code;
    }
    if (!string.IsNullOrEmpty(state)) reply["state"] = state;
    return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, reply));
});

app.MapPost("/token", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return OAuthError("invalid_request", "expected a form body");
    var form = await req.ReadFormAsync();
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
        {
            // A code is spent by the first attempt to redeem it, successful or not.
            if (!codes.TryRemove(form["code"].ToString(), out var code) || code.ExpiresAt <= DateTimeOffset.UtcNow)
                return OAuthError("invalid_grant", "unknown, used or expired code");
            if (code.RedirectUri != form["redirect_uri"] || code.ClientId != form["client_id"])
                return OAuthError("invalid_grant", "redirect_uri or client_id does not match the code");
            var verifier = form["code_verifier"].ToString();
            var expected = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            if (verifier.Length == 0 || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(code.Challenge)))
                return OAuthError("invalid_grant", "code_verifier does not match code_challenge");
            return IssueTokens(code.ClientId);
        }
        case "refresh_token":
        {
            // Rotation: the presented refresh token is removed and a new one issued.
            if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out var old) || old.ExpiresAt <= DateTimeOffset.UtcNow)
                return OAuthError("invalid_grant");
            return IssueTokens(old.ClientId);
        }
        default:
            return OAuthError("unsupported_grant_type");
    }
});

app.MapGet("/nca_configs", (HttpRequest req) =>
{
    if (LiveAccessToken(req) is null) return Results.Unauthorized();
    var c = cloud.Config;
    return Results.Json(new
    {
        data = new
        {
            attributes = new
            {
                c.fpm_public_key,
                c.ncx_ip,
                c.split_routes,
                c.service_gateways,
                c.current_version_info,
                posture_config = new
                {
                    c.posture_config.posture_queries,
                    posture_response_url = $"{BaseUrl(req)}/posture",
                },
            },
        },
    });
});

app.MapPost("/logout", async (HttpRequest req) =>
{
    if (req.HasFormContentType)
    {
        var form = await req.ReadFormAsync();
        refreshTokens.TryRemove(form["refresh_token"].ToString(), out _);
    }
    var header = req.Headers.Authorization.ToString();
    if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        accessTokens.TryRemove(header["Bearer ".Length..].Trim(), out _);
    return Results.Ok();
});

app.MapPost("/posture", async (HttpRequest req) =>
{
    var token = LiveAccessToken(req);
    if (token is null) return Results.Unauthorized();
    if (!req.HasFormContentType) return Results.BadRequest(new { error = "expected a form body" });
    var results = (await req.ReadFormAsync())["osquery_results"].ToString();
    if (results.Length == 0) return Results.BadRequest(new { error = "osquery_results is missing" });
    var report = new PostureReport(accessTokens.TryGetValue(token, out var t) ? t.ClientId : "?", DateTimeOffset.UtcNow, results);
    postureReports.Enqueue(report);
    Console.WriteLine($"[posture] {report.ReceivedAt:O} ztni={report.ClientId} (#{postureReports.Count}): {report.OsqueryResults}");
    return Results.Ok();
});

app.Run();

record AuthCode(string ClientId, string RedirectUri, string Challenge, DateTimeOffset ExpiresAt);
record IssuedToken(string ClientId, DateTimeOffset ExpiresAt);
record PostureReport(string ClientId, DateTimeOffset ReceivedAt, string OsqueryResults);

class CloudSettings
{
    public List<string> Ztnis { get; set; } = [];
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;
    public int RefreshTokenLifetimeSeconds { get; set; } = 30 * 24 * 3600;
    public int AuthorizationCodeLifetimeSeconds { get; set; } = 300;
    public ConfigAttributes Config { get; set; } = new();
}

// Property names match the JSON the tray parses (ConfigPollingService.ParseConfigJson).
class ConfigAttributes
{
    public string fpm_public_key { get; set; } = "";
    public string ncx_ip { get; set; } = "";
    public List<string> split_routes { get; set; } = [];
    public List<ServiceGateway> service_gateways { get; set; } = [];
    public VersionInfo current_version_info { get; set; } = new();
    public PostureConfig posture_config { get; set; } = new();
}

class ServiceGateway
{
    public string gateway_ip { get; set; } = "";
    public string region { get; set; } = "";
}

class VersionInfo
{
    public string latest_version { get; set; } = "";
    public string download_url { get; set; } = "";
}

class PostureConfig
{
    public Dictionary<string, string> posture_queries { get; set; } = [];
}
