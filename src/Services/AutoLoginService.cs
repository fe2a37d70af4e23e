using System.Collections.Generic;

namespace BradaRo.Services;

/// <summary>Restores a saved session on app launch. Refreshes the access token, then - only if one
/// was stored at last login - redeems and re-activates the stored license key, so the user skips
/// both the sign-in prompt and the license-key prompt on subsequent launches.</summary>
public static class AutoLoginService
{
    public sealed record Result(bool Success, string? FailureReason);

    /// <summary>
    /// Only these codes wipe the stored session; any other activation error, such as a network
    /// failure, keeps it for a retry on the next launch.
    /// </summary>
    private static readonly HashSet<string> PermanentLicenseFailureCodes = new(StringComparer.Ordinal)
    {
        "invalid_license",
        "license_revoked",
        "license_expired",
        "license_already_claimed",
        "device_already_bound",
        "invalid_product",
        "invalid_activation_request",
        "missing_license_key",
    };

    public static async Task<Result> TryRestoreAsync(CancellationToken cancellationToken = default)
    {
        var stored = SessionStore.TryLoad();
        // A null reason tells the caller there was nothing saved to restore, as opposed to a
        // failed restore.
        if (stored is null)
            return new Result(false, null);

        var refreshed = await SupabaseLicenseService.RefreshSessionAsync(stored.RefreshToken, cancellationToken);
        // A refresh that fails or returns incomplete tokens clears storage, because the stored
        // refresh token can't be trusted anymore.
        if (!refreshed.Success || refreshed.AccessToken is null || refreshed.RefreshToken is null)
        {
            SessionStore.Clear();
            return new Result(false, refreshed.Error);
        }

        // The session is filled in before license activation, so a failed activation still leaves
        // the user signed in for this run.
        Session.AccessToken = refreshed.AccessToken;
        Session.RefreshToken = refreshed.RefreshToken;
        Session.UserId = refreshed.UserId;
        Session.Username = string.IsNullOrWhiteSpace(stored.Username) ? "User" : stored.Username;

        if (string.IsNullOrWhiteSpace(stored.LicenseKey))
        {
            Session.Product = null;
            Session.LicenseExpiresAt = null;
            // Still save the rotated refresh token even without a license on file, so the next
            // launch doesn't start from a refresh token that has since been replaced.
            SessionStore.Save(new SessionStore.StoredSession(refreshed.RefreshToken, null, Session.Username));
            return new Result(true, null);
        }

        var activation = await SupabaseLicenseService.ClaimAndActivateAsync(refreshed.AccessToken, stored.LicenseKey, cancellationToken);
        if (!activation.Success)
        {
            if (activation.Error is { } code && PermanentLicenseFailureCodes.Contains(code))
            {
                SessionStore.Clear();
                // A confirmed permanent license failure means this user's access is gone, so any
                // extra access granted during the session is reverted as well.
                AccessGrantRevoker.RevertAll();
            }

            // On a permanent failure storage is already cleared; on a transient one the stored key
            // stays for the next launch.
            return new Result(false, SupabaseLicenseService.FriendlyLicenseError(activation.Error));
        }

        Session.Product = activation.Product;
        Session.LicenseExpiresAt = activation.ExpiresAt;
        // Save the rotated refresh token together with the license key for the next launch.
        SessionStore.Save(new SessionStore.StoredSession(refreshed.RefreshToken, stored.LicenseKey, Session.Username));
        return new Result(true, null);
    }
}
