/*
 * Signs users in to a remote auth service, refreshes their sessions, claims license keys and binds
 * them to this machine, and resets that binding. Every call posts to the server through one shared
 * HttpClient with the apikey header, reads the reply through ReadJsonAsync and returns a result
 * record rather than throwing on an HTTP error status; network failures and timeouts are not
 * caught here and reach the caller. The access token returned by the auth methods is the bearer
 * token that ClaimAndActivateAsync and ResetDeviceAsync need. Activation claims the key first,
 * then sends a SHA-256 hash of hardware identifiers read through WMI, falling back to the registry
 * MachineGuid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BradaRo.Services;

/// <summary>
/// NextAllowedAt is filled only on failure, and only when the server sends a parseable
/// nextAllowedAt.
/// </summary>
public sealed record DeviceResetResult(
    bool Success,
    DateTimeOffset? NextAllowedAt,
    string? Error);

/// <summary>
/// UserId can be null even on success when the reply has no user object or its id is not a string.
/// </summary>
public sealed record AuthResult(
    bool Success,
    string? AccessToken,
    string? RefreshToken,
    string? UserId,
    string? Error);

/// <summary>
/// Error holds a server error code rather than display text; FriendlyLicenseError turns it into a
/// message.
/// </summary>
public sealed record LicenseResult(
    bool Success,
    string? Product,
    DateTimeOffset? ExpiresAt,
    string? Error);

public static class SupabaseLicenseService
{
    // BRADARO_SERVER_URL points the app at another server, such as the stand-in in stubs/LicenseServer.
    private static string BaseUrl => Environment.GetEnvironmentVariable("BRADARO_SERVER_URL")?.TrimEnd('/') ?? "https://license-backend.example";
    /// <summary>
    /// Sent as the apikey header on every request, including the bearer-authenticated function
    /// calls.
    /// </summary>
    private const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    /// <summary>
    /// One client is shared by all calls; a request running past 20 seconds is cancelled and its
    /// exception reaches the caller.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<AuthResult> CreateOrSignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        var login = await SignInAsync(email, password, cancellationToken);
        // Any unsuccessful sign-in, whatever the reason, falls through to sign-up, so the caller
        // sees the sign-up error rather than the sign-in one.
        return login.Success ? login : await SignUpAsync(email, password, cancellationToken);
    }

    public static async Task<AuthResult> SignUpAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/auth/v1/signup");
        request.Headers.Add("apikey", PublishableKey);
        request.Content = JsonContent.Create(new { email = email.Trim(), password });
        using var response = await Client.SendAsync(request, cancellationToken);
        using var doc = await ReadJsonAsync(response, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return new AuthResult(false, null, null, null, ReadError(doc.RootElement, "Account creation failed."));

        var accessToken = GetString(doc.RootElement, "access_token");
        var refreshToken = GetString(doc.RootElement, "refresh_token");
        // If the reply has no user property, user stays a default element whose ValueKind is
        // Undefined, which makes the identities check below fail.
        var userId = doc.RootElement.TryGetProperty("user", out var user) ? GetString(user, "id") : null;
        if (!string.IsNullOrWhiteSpace(accessToken))
            return new AuthResult(true, accessToken, refreshToken, userId, null);

        // An existing user object with an empty identities array marks an address that is already
        // registered; any other reply without an access token is read as awaiting email
        // confirmation.
        if (user.ValueKind == JsonValueKind.Object &&
            user.TryGetProperty("identities", out var identities) &&
            identities.ValueKind == JsonValueKind.Array &&
            identities.GetArrayLength() == 0)
            return new AuthResult(false, null, null, null, "This account already exists. Switch to Login instead.");

        return new AuthResult(false, null, null, null,
            "Account created. Confirm your email, then press Continue again.");
    }

    public static async Task<AuthResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/auth/v1/token?grant_type=password");
        request.Headers.Add("apikey", PublishableKey);
        request.Content = JsonContent.Create(new { email = email.Trim(), password });
        using var response = await Client.SendAsync(request, cancellationToken);
        using var doc = await ReadJsonAsync(response, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return new AuthResult(false, null, null, null, ReadError(doc.RootElement, "Invalid email or password."));

        var accessToken = GetString(doc.RootElement, "access_token");
        var refreshToken = GetString(doc.RootElement, "refresh_token");
        var userId = doc.RootElement.TryGetProperty("user", out var user)
            ? GetString(user, "id")
            : null;
        // Only the access token is required here; a missing refresh token still counts as success.
        return string.IsNullOrWhiteSpace(accessToken)
            ? new AuthResult(false, null, null, null, "The server returned an invalid login response.")
            : new AuthResult(true, accessToken, refreshToken, userId, null);
    }

    public static async Task<AuthResult> RefreshSessionAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/auth/v1/token?grant_type=refresh_token");
        request.Headers.Add("apikey", PublishableKey);
        request.Content = JsonContent.Create(new { refresh_token = refreshToken });
        using var response = await Client.SendAsync(request, cancellationToken);
        using var doc = await ReadJsonAsync(response, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return new AuthResult(false, null, null, null, ReadError(doc.RootElement, "Session expired."));

        var access = GetString(doc.RootElement, "access_token");
        var refresh = GetString(doc.RootElement, "refresh_token");
        var userId = doc.RootElement.TryGetProperty("user", out var user)
            ? GetString(user, "id")
            : null;
        // Unlike sign-in, both tokens must be present, since the caller needs the new refresh
        // token for its next refresh.
        return string.IsNullOrWhiteSpace(access) || string.IsNullOrWhiteSpace(refresh)
            ? new AuthResult(false, null, null, null, "The server returned an invalid session response.")
            : new AuthResult(true, access, refresh, userId, null);
    }

    public static async Task<LicenseResult> ClaimAndActivateAsync(string accessToken, string licenseKey, CancellationToken cancellationToken = default)
    {
        var claim = await CallFunctionAsync("claim-license", accessToken,
            new { licenseKey = licenseKey.Trim() }, cancellationToken);
        // The device hash is built only after the claim succeeds, so WMI is never queried for a
        // key the server rejects.
        if (!claim.Success)
            return claim;

        var deviceHash = await BuildDeviceHashAsync();
        return await CallFunctionAsync("activate-license", accessToken, new
        {
            licenseKey = licenseKey.Trim(),
            deviceHash
        }, cancellationToken);
    }

    public static async Task<DeviceResetResult> ResetDeviceAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // No request body is sent; the server identifies the account from the bearer token.
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/functions/v1/reset-device");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("apikey", PublishableKey);
        using var response = await Client.SendAsync(request, cancellationToken);
        using var doc = await ReadJsonAsync(response, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A missing nextAllowedAt gives TryParse a null string, which fails, so NextAllowedAt
            // becomes null.
            DateTimeOffset? nextAllowed = DateTimeOffset.TryParse(
                GetString(doc.RootElement, "nextAllowedAt"), out var parsed)
                ? parsed
                : null;
            return new DeviceResetResult(false, nextAllowed,
                GetString(doc.RootElement, "error") ?? "server_error");
        }

        return new DeviceResetResult(true, null, null);
    }

    private static async Task<LicenseResult> CallFunctionAsync(string function, string accessToken, object payload, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/functions/v1/" + function);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("apikey", PublishableKey);
        request.Content = JsonContent.Create(payload);
        using var response = await Client.SendAsync(request, cancellationToken);
        using var doc = await ReadJsonAsync(response, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return new LicenseResult(false, null, null, GetString(doc.RootElement, "error") ?? "server_error");

        var product = GetString(doc.RootElement, "product");
        // Product and expiry are both optional on success; an absent or unparseable expiresAt
        // leaves ExpiresAt null.
        var expiresAt = DateTimeOffset.TryParse(GetString(doc.RootElement, "expiresAt"), out var parsed)
            ? parsed
            : (DateTimeOffset?)null;
        return new LicenseResult(true, product, expiresAt, null);
    }

    private static async Task<string> BuildDeviceHashAsync()
    {
        var identifiers = new List<string>();
        // The three queries run at once on the thread pool; Task.WhenAll keeps the array order, so
        // the identifiers always join in the same order.
        var readers = new[]
        {
            Task.Run(() => GetWmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")),
            Task.Run(() => GetWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")),
            Task.Run(() => GetWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"))
        };
        foreach (var value in await Task.WhenAll(readers))
            if (value != null)
                identifiers.Add(value);

        // MachineGuid is read only when all three WMI reads return null, so it is never mixed with
        // hardware values.
        if (identifiers.Count == 0)
        {
            // Last-resort stable identifier if WMI is partially broken.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string machineGuid)
                identifiers.Add(machineGuid);
        }

        // Values are trimmed and upper-cased before joining, so "abc " and "XYZ" become "ABC|XYZ";
        // the hash changes if any identifier appears, disappears or changes.
        var material = string.Join('|', identifiers.Select(p => p.Trim().ToUpperInvariant()));
        // This exception is not caught here and reaches the caller of ClaimAndActivateAsync, after
        // the claim has already succeeded.
        if (string.IsNullOrWhiteSpace(material)) throw new InvalidOperationException("This device could not be identified.");
        // The result is always 64 lowercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private static string? GetWmiValue(string query, string property)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            // The first item passing the filters below wins; the remaining items are ignored.
            foreach (System.Management.ManagementObject item in searcher.Get())
            {
                var value = item[property]?.ToString();
                // Blank values, the "To be filled by O.E.M." text and values made only of spaces,
                // dashes and zeros, such as "0000-0000", are skipped.
                if (!string.IsNullOrWhiteSpace(value) &&
                    !value.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) &&
                    !value.All(c => c is ' ' or '-' or '0'))
                    return value;
            }
        }
        catch { }
        // Reached when no item qualifies or the WMI query throws for any reason.
        return null;
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        var text = await response.Content.ReadAsStringAsync(token);
        // An empty or non-JSON body becomes an empty object, so GetString returns null and each
        // caller's fallback message or code is used.
        try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text); }
        catch (JsonException) { return JsonDocument.Parse("{}"); }
    }

    private static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string ReadError(JsonElement element, string fallback)
        => GetString(element, "msg") ?? GetString(element, "message") ?? GetString(element, "error_description") ?? fallback;

    /// <summary>
    /// Null matches neither the constant cases nor the guarded prefix case, so it falls to the last
    /// case, which reports "unknown_error".
    /// </summary>
    public static string FriendlyLicenseError(string? code) => code switch
    {
        "invalid_license" => "This license key is invalid.",
        "license_revoked" => "This license has been revoked.",
        "license_expired" => "This license has expired.",
        "license_already_claimed" => "This license belongs to another account.",
        "device_already_bound" => "This license is already active on another computer.",
        "reset_cooldown_active" => "You already changed devices recently. Try again later, or ask on Discord if it's urgent.",
        "invalid_product" => "This license is not valid for BradaRo.",
        "invalid_activation_request" => "This computer could not be identified for activation.",
        "missing_license_key" => "Enter a license key.",
        "activation_failed" or "claim_failed" => "The license server could not complete activation. Try again.",
        "unauthorized" => "Your session expired. Sign in again.",
        "server_error" => "The license function returned an invalid response (server_error).",
        _ when code != null && code.StartsWith("license_database_error") => "The license database rejected the request. Please try again shortly.",
        _ => "The license server returned an error (" + (code ?? "unknown_error") + ")."
    };
}
