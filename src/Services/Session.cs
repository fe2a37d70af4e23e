namespace BradaRo.Services;

/// <summary>The signed-in account and its licence for this run; filled by sign-in, the start's
/// restore and licence activation.</summary>
public static class Session
{
    private static string? _username;

    public static string? AccessToken { get; set; }
    public static string? RefreshToken { get; set; }
    public static string? UserId { get; set; }
    public static string? Product { get; set; }
    public static DateTimeOffset? LicenseExpiresAt { get; set; }

    public static string Username
    {
        get => string.IsNullOrWhiteSpace(_username) ? "User" : _username;
        set => _username = value;
    }

    /// <summary>
    /// A product with no expiry never runs out. The debugger check lives here because every
    /// premium lock goes through this gate.
    /// </summary>
    public static bool HasLicense =>
        !string.IsNullOrWhiteSpace(Product)
        && (LicenseExpiresAt is null || LicenseExpiresAt > DateTimeOffset.UtcNow)
        && !AntiTamperService.IsDebuggerPresent();

    /// <summary>The Booster pass: a licence whose product names the booster (HomeView shows it
    /// as "Booster" instead of "Pro").</summary>
    public static bool IsBoosterSession =>
        HasLicense && Product!.Contains("booster", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every valid licence other than the Booster pass is a Pro licence.</summary>
    public static bool HasProLicense => HasLicense && !IsBoosterSession;

    public static void Clear()
    {
        AccessToken = null;
        RefreshToken = null;
        UserId = null;
        _username = null;
        Product = null;
        LicenseExpiresAt = null;
    }
}
