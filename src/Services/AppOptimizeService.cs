/*
 * Clears known cache folders of a supported desktop app, starts the app again at above-normal
 * priority, and reports a success flag with a message for the user. Optimize maps an app id to
 * folder and executable path templates. Most ids go through OptimizeApp, which calls
 * ClearCacheDirs, then LaunchFirstExisting, then BuildResult. Two ids need their own folder
 * discovery or launch handling but still end in BuildResult. The running app is not closed first,
 * so any file it holds open is left in place.
 */
using System.Diagnostics;
using System.IO;

namespace BradaRo.Services;

/// <summary>
/// Success is true when at least one cache folder was processed or the app was relaunched; Message
/// carries the full text shown to the user.
/// </summary>
public sealed class AppOptimizeResult
{
    public required bool Success { get; init; }
    public required string Message { get; init; }
}

/// <summary>Optimizes a supported third-party app by clearing its cache folders and relaunching it at above-normal
/// priority.</summary>
public static class AppOptimizeService
{
    /// <summary>
    /// Path templates use %VAR% environment variables that are expanded at call time. Where two
    /// executables are listed, the first one that exists and starts wins. An unrecognized id
    /// returns Success false without touching the disk.
    /// </summary>
    public static AppOptimizeResult Optimize(string appId)
    {
        return appId switch
        {
            "chrome" => OptimizeApp(
                "Chrome",
                ["%LOCALAPPDATA%\\Google\\Chrome\\User Data\\Default\\Cache",
                 "%LOCALAPPDATA%\\Google\\Chrome\\User Data\\Default\\Code Cache"],
                ["%ProgramFiles%\\Google\\Chrome\\Application\\chrome.exe",
                 "%ProgramFiles(x86)%\\Google\\Chrome\\Application\\chrome.exe"]),

            "firefox" => OptimizeFirefox(),

            "edge" => OptimizeApp(
                "Edge",
                ["%LOCALAPPDATA%\\Microsoft\\Edge\\User Data\\Default\\Cache",
                 "%LOCALAPPDATA%\\Microsoft\\Edge\\User Data\\Default\\Code Cache"],
                ["%ProgramFiles(x86)%\\Microsoft\\Edge\\Application\\msedge.exe",
                 "%ProgramFiles%\\Microsoft\\Edge\\Application\\msedge.exe"]),

            "brave" => OptimizeApp(
                "Brave",
                ["%LOCALAPPDATA%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\Cache",
                 "%LOCALAPPDATA%\\BraveSoftware\\Brave-Browser\\User Data\\Default\\Code Cache"],
                ["%ProgramFiles%\\BraveSoftware\\Brave-Browser\\Application\\brave.exe",
                 "%ProgramFiles(x86)%\\BraveSoftware\\Brave-Browser\\Application\\brave.exe"]),

            "discord" => OptimizeDiscord(),

            "spotify" => OptimizeApp(
                "Spotify",
                ["%APPDATA%\\Spotify\\Cache",
                 "%LOCALAPPDATA%\\Spotify\\Storage"],
                ["%APPDATA%\\Spotify\\Spotify.exe"]),

            "obs" => OptimizeApp(
                "OBS",
                ["%APPDATA%\\obs-studio\\shader-cache",
                 "%APPDATA%\\obs-studio\\crashes"],
                ["%ProgramFiles%\\obs-studio\\bin\\64bit\\obs64.exe",
                 "%ProgramFiles(x86)%\\obs-studio\\bin\\64bit\\obs64.exe"]),

            "streamlabs" => OptimizeApp(
                "Streamlabs",
                ["%APPDATA%\\slobs-client\\Cache",
                 "%APPDATA%\\slobs-client\\Code Cache",
                 "%APPDATA%\\slobs-client\\GPUCache"],
                ["%ProgramFiles%\\Streamlabs Desktop\\Streamlabs Desktop.exe",
                 "%LOCALAPPDATA%\\Programs\\streamlabs-desktop\\Streamlabs Desktop.exe"]),

            _ => new AppOptimizeResult
            {
                Success = false,
                Message = $"No optimization script for '{appId}'.",
            },
        };
    }

    private static AppOptimizeResult OptimizeApp(string appLabel, string[] cacheDirs, string[] exeCandidates)
    {
        int cleared = ClearCacheDirs(cacheDirs);
        bool launched = LaunchFirstExisting(exeCandidates);
        return BuildResult(appLabel, cleared, launched);
    }

    /// <summary>
    /// Profile folder names vary per install, so every subfolder of the Profiles root is scanned
    /// and its two cache folders cleared. The combined paths are already expanded, hence
    /// alreadyExpanded: true. The count adds up across profiles, so two profiles that each have
    /// both folders give 4.
    /// </summary>
    private static AppOptimizeResult OptimizeFirefox()
    {
        int cleared = 0;
        string profilesRoot = Environment.ExpandEnvironmentVariables(@"%APPDATA%\Mozilla\Firefox\Profiles");
        if (Directory.Exists(profilesRoot))
        {
            foreach (string profile in Directory.EnumerateDirectories(profilesRoot))
            {
                cleared += ClearCacheDirs([Path.Combine(profile, "cache2"), Path.Combine(profile, "startupCache")], alreadyExpanded: true);
            }
        }

        bool launched = LaunchFirstExisting(
        [
            "%ProgramFiles%\\Mozilla Firefox\\firefox.exe",
            "%ProgramFiles(x86)%\\Mozilla Firefox\\firefox.exe",
        ]);
        return BuildResult("Firefox", cleared, launched);
    }

    private static AppOptimizeResult OptimizeDiscord()
    {
        int cleared = ClearCacheDirs(
        [
            "%APPDATA%\\discord\\Cache",
            "%APPDATA%\\discord\\Code Cache",
            "%APPDATA%\\discord\\GPUCache",
        ]);

        // This app is started through its updater executable, with an argument that names the real
        // exe, rather than from a fixed exe path. A failed start leaves launched false.
        string updateExe = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Discord\\Update.exe");
        bool launched = false;
        if (File.Exists(updateExe))
        {
            try
            {
                StartAtAboveNormalPriority(updateExe, "--processStart Discord.exe");
                launched = true;
            }
            catch
            {
            }
        }
        return BuildResult("Discord", cleared, launched);
    }

    /// <summary>
    /// Returns the number of folders that existed and could be enumerated, not the number of files
    /// removed. Files are deleted recursively but the folder tree is kept, and a file that cannot
    /// be deleted is skipped without changing the count.
    /// </summary>
    private static int ClearCacheDirs(IEnumerable<string> dirTemplates, bool alreadyExpanded = false)
    {
        int total = 0;
        foreach (string template in dirTemplates)
        {
            string dir = alreadyExpanded ? template : Environment.ExpandEnvironmentVariables(template);
            if (!Directory.Exists(dir))
                continue;

            try
            {
                foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // File in use by a still-running instance - skip it.
                    }
                }
                total++;
            }
            catch
            {
            }
        }
        return total;
    }

    /// <summary>
    /// Tries candidates in order and stops at the first one that exists and starts. A candidate
    /// whose start throws is passed over for the next.
    /// </summary>
    private static bool LaunchFirstExisting(IEnumerable<string> exeTemplates)
    {
        foreach (string template in exeTemplates)
        {
            string expanded = Environment.ExpandEnvironmentVariables(template);
            if (!File.Exists(expanded))
                continue;

            try
            {
                StartAtAboveNormalPriority(expanded, "");
                return true;
            }
            catch
            {
            }
        }
        return false;
    }

    /// <summary>
    /// With UseShellExecute false the path is started directly as an executable. Priority is raised
    /// only once the process is running, so it briefly runs at normal priority. If Process.Start
    /// returns null there is nothing to adjust.
    /// </summary>
    private static void StartAtAboveNormalPriority(string exePath, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = arguments,
            UseShellExecute = false,
        };
        using var proc = Process.Start(psi);
        if (proc is null)
            return;
        try
        {
            proc.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch
        {
            // The process may exit before we can set priority - not an error worth surfacing.
        }
    }

    /// <summary>
    /// For example, 1 cleared folder and no launch gives "&lt;label&gt;: cache cleared (1
    /// folder).", then a blank line and the manual-start hint, with Success true because a folder
    /// was cleared.
    /// </summary>
    private static AppOptimizeResult BuildResult(string appLabel, int clearedCount, bool launched)
    {
        string message = clearedCount > 0
            ? $"{appLabel}: cache cleared ({clearedCount} folder{(clearedCount == 1 ? "" : "s")})."
            : $"{appLabel}: no cache folders found to clear - already clean, or {appLabel} isn't installed on this system.";
        message += launched
            ? $"\n\n{appLabel} has been relaunched."
            : $"\n\nCouldn't find {appLabel}'s executable to relaunch it - you may need to start it manually.";

        return new AppOptimizeResult
        {
            Success = clearedCount > 0 || launched,
            Message = message,
        };
    }
}
