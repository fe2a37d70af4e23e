using System.Security.Cryptography;
using System.Text.Json;

namespace BradaRo.Services;

/// <summary>Keeps the sign-in between launches: one file per Windows user, encrypted with DPAPI
/// so only that user's logon can read the refresh token and licence key.</summary>
public static class SessionStore
{
    public sealed record StoredSession(string RefreshToken, string? LicenseKey, string? Username);

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BradaRo", "session.dat");

    /// <summary>Null when nothing readable is stored: no file, a file another user or machine
    /// encrypted, damaged data, or no DPAPI on this platform.</summary>
    public static StoredSession? TryLoad()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<StoredSession>(json);
            return string.IsNullOrWhiteSpace(stored?.RefreshToken) ? null : stored;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Best effort: the session is already live for this run, so a failed write only means
    /// signing in again at the next launch, and must not turn a finished sign-in into an error.
    /// </summary>
    public static void Save(StoredSession session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(session);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
        catch
        {
        }
    }

    /// <summary>Throws when the file cannot be deleted, so a sign-out never silently leaves a
    /// session that would sign the user back in at the next launch.</summary>
    public static void Clear()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
