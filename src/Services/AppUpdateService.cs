/*
 * Checks a server manifest for a newer build, downloads it and verifies its hash in a per-user
 * staging folder, then swaps it in for the running executable and restarts. The calls go in order:
 * CheckForUpdateAsync with a signed-in session, DownloadUpdateAsync with the returned URL and
 * hash, then ApplyUpdateAndRestart, which only needs the staged file to exist.
 * CleanUpPreviousUpdate removes the renamed old exe on a later launch. The public methods catch
 * their own failures and report them through return values.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace BradaRo.Services;

/// <summary>
/// Properties default to empty strings, so a manifest missing version, url or sha256 fails the
/// checks in CheckForUpdateAsync instead of producing nulls.
/// </summary>
public sealed class UpdateManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// Error is set only on failure paths, and each of those also sets UpdateAvailable to false. A
/// successful check leaves Error null even when no update is available.
/// </summary>
public sealed class UpdateCheckResult
{
    public required bool UpdateAvailable { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    public string? Notes { get; init; }
    public string? Error { get; init; }
}

public static class AppUpdateService
{
    // BRADARO_SERVER_URL replaces the host, as in SupabaseLicenseService.
    private static string ManifestUrl => (Environment.GetEnvironmentVariable("BRADARO_SERVER_URL")?.TrimEnd('/') ?? "https://updates.example") + "/functions/v1/app-update";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    // The update download gets its own client with a much longer timeout than the manifest check.
    private static readonly HttpClient DownloadHttp = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly string StagingDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BradaRo", "Update");

    /// <summary>
    /// Falls back to 1.0.0 when the assembly has no version. Version comparison ranks unset parts
    /// below zero, so a manifest version "1.2.0" is not newer than an assembly version 1.2.0.0.
    /// </summary>
    public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    private static string StagedExePath => Path.Combine(StagingDirectory, "BradaRo.new.exe");

    /// <summary>Best-effort and silent on failure: removes the "&lt;exe&gt;.old" file left behind
    /// by the rename-based swap of a previous update.</summary>
    public static void CleanUpPreviousUpdate()
    {
        try
        {
            string oldPath = (Environment.ProcessPath ?? "") + ".old";
            if (File.Exists(oldPath))
                File.Delete(oldPath);
        }
        catch
        {
        }
    }

    public static async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        // The manifest endpoint needs the session's bearer token, so without one no request is
        // sent.
        if (string.IsNullOrWhiteSpace(Session.AccessToken))
            return new UpdateCheckResult { UpdateAvailable = false, Error = "Not signed in." };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.AccessToken);

            using var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return new UpdateCheckResult { UpdateAvailable = false, Error = $"Update check failed ({(int)response.StatusCode})." };

            var manifest = JsonSerializer.Deserialize<UpdateManifest>(body);

            // A missing/malformed/non-https manifest means "don't offer an update",
            // never "crash", and never anything silently installed.
            if (manifest is null
                || string.IsNullOrWhiteSpace(manifest.Version)
                || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || manifest.Sha256.Length != 64
                || !manifest.Sha256.All(Uri.IsHexDigit))
            {
                return new UpdateCheckResult { UpdateAvailable = false, Error = "Manifest was empty or malformed." };
            }

            // Version.TryParse needs at least major and minor parts, so a manifest version of "2"
            // is rejected here even though it passed the non-empty check.
            if (!Version.TryParse(manifest.Version, out var latest))
                return new UpdateCheckResult { UpdateAvailable = false, Error = $"Couldn't parse version '{manifest.Version}'." };

            bool available = latest > CurrentVersion;
            return new UpdateCheckResult
            {
                UpdateAvailable = available,
                LatestVersion = manifest.Version,
                DownloadUrl = manifest.Url,
                Sha256 = manifest.Sha256,
                Notes = manifest.Notes,
            };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { UpdateAvailable = false, Error = ex.Message };
        }
    }

    /// <summary>Downloads the update exe into a per-user staging folder and verifies its SHA-256.
    /// Does not touch the currently running exe.</summary>
    public static async Task<bool> DownloadUpdateAsync(string downloadUrl, string expectedSha256)
    {
        try
        {
            Directory.CreateDirectory(StagingDirectory);
            // Any staged file left from an earlier attempt is removed first, so a failed download
            // cannot leave it behind for IsUpdateStaged to find.
            File.Delete(StagedExePath);

            byte[] bytes = await DownloadHttp.GetByteArrayAsync(downloadUrl);
            // The whole file is hashed in memory and written to disk only after the hash matches.
            // Convert.ToHexString returns uppercase hex, hence the case-insensitive comparison.
            string actualSha256 = Convert.ToHexString(SHA256.HashData(bytes));
            if (!actualSha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                return false;

            await File.WriteAllBytesAsync(StagedExePath, bytes);
            return true;
        }
        catch
        {
            try
            {
                File.Delete(StagedExePath);
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Only checks that the staged file exists; its hash was verified before it was written.
    /// </summary>
    public static bool IsUpdateStaged() => File.Exists(StagedExePath);

    /// <summary>Swaps the staged exe into place and restarts. Returns false (and leaves a running app
    /// untouched) if nothing's staged or the swap fails partway.</summary>
    public static bool ApplyUpdateAndRestart()
    {
        if (!IsUpdateStaged())
            return false;
        string stagedPath = StagedExePath;

        try
        {
            string currentExe = Environment.ProcessPath ?? throw new InvalidOperationException("Couldn't determine the running executable's path.");
            string oldBackupPath = currentExe + ".old";
            if (File.Exists(oldBackupPath))
                File.Delete(oldBackupPath);

            // The running exe is renamed aside rather than overwritten, because Windows lets an
            // executing image be renamed but not replaced. The staged file then takes the original
            // path, and the new process starts before this one shuts down.
            File.Move(currentExe, oldBackupPath);
            File.Move(stagedPath, currentExe);

            Process.Start(currentExe);
            Application.Current.Shutdown();
            return true;
        }
        catch
        {
            try
            {
                string? currentExe = Environment.ProcessPath;
                // Rollback happens only when the swap stopped between the two moves, leaving the
                // original path empty and the backup present. If both moves succeeded and a later
                // step failed, the new exe stays in place.
                if (currentExe is not null && !File.Exists(currentExe) && File.Exists(currentExe + ".old"))
                    File.Move(currentExe + ".old", currentExe);
            }
            catch
            {
            }
            return false;
        }
    }
}
