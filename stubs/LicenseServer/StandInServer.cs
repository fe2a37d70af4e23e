// Stand-in for the licence, sign-in and update server that SupabaseLicenseService and
// AppUpdateService call, which cannot be had here. It serves only the routes the app calls, in the
// shapes the app reads, and keeps accounts and tokens in memory. It refuses every licence: no key,
// setting or request gets a product out of it, so premium stays locked.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace BradaRo.LicenseServer;

public static class StandInServer
{
    private sealed record Account(string Password, string UserId);

    private sealed record AuthRequest(
        string? Email,
        string? Password,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken);

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Listens on http://127.0.0.1:5099 unless --urls says otherwise; --UpdateManifestPath names the
    /// manifest file that app-update hands out.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5099");
        var app = builder.Build();

        var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        // Token -> user id.
        var accessTokens = new ConcurrentDictionary<string, string>();
        var refreshTokens = new ConcurrentDictionary<string, string>();

        IResult IssueTokens(string userId)
        {
            var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            accessTokens[access] = userId;
            refreshTokens[refresh] = userId;
            return Results.Json(new { access_token = access, refresh_token = refresh, user = new { id = userId } });
        }

        static IResult Refused(string description) =>
            Results.Json(new { error = "invalid_grant", error_description = description }, statusCode: 400);

        bool IsSignedIn(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var header
            && header.StartsWith("Bearer ", StringComparison.Ordinal)
            && accessTokens.ContainsKey(header["Bearer ".Length..]);

        app.MapPost("/auth/v1/signup", (AuthRequest body) =>
        {
            var account = new Account(body.Password ?? "", Guid.NewGuid().ToString());
            // A registered email gets a user with no identities and no token, which the app reads
            // as "already exists".
            return accounts.TryAdd(body.Email?.Trim() ?? "", account)
                ? IssueTokens(account.UserId)
                : Results.Json(new { user = new { identities = Array.Empty<object>() } });
        });

        app.MapPost("/auth/v1/token", ([FromQuery(Name = "grant_type")] string? grantType, AuthRequest body) =>
        {
            if (grantType == "password")
                return accounts.TryGetValue(body.Email?.Trim() ?? "", out var account) && account.Password == body.Password
                    ? IssueTokens(account.UserId)
                    : Refused("Invalid login credentials");
            // A refresh token is swapped once: the old one stops working.
            if (grantType == "refresh_token")
                return body.RefreshToken is { } old && refreshTokens.TryRemove(old, out var userId)
                    ? IssueTokens(userId)
                    : Refused("Invalid Refresh Token");
            return Refused("Unsupported grant type");
        });

        foreach (var function in new[] { "claim-license", "activate-license", "reset-device" })
            app.MapPost("/functions/v1/" + function, (HttpRequest request) => IsSignedIn(request)
                ? Results.Json(new { error = "invalid_license" }, statusCode: 400)
                : Results.Json(new { error = "unauthorized" }, statusCode: 401));

        app.MapGet("/functions/v1/app-update", (HttpRequest request) =>
        {
            if (!IsSignedIn(request))
                return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var manifestPath = app.Configuration["UpdateManifestPath"];
            return string.IsNullOrWhiteSpace(manifestPath)
                ? Results.NotFound()
                : Results.File(Path.GetFullPath(manifestPath), "application/json");
        });

        return app;
    }
}
