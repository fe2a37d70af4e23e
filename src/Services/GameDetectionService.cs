/*
 * Detects games installed through Steam, Epic Games and the Riot Client by reading the Steam
 * registry key and library manifests, Epic's manifest files and Riot's install JSON. Each source
 * returns names plus an optional launch target, which GetAllInstalledGames merges into one list
 * keyed by name, with Steam taking priority over Epic and Epic over Riot. GetSupportedGameStatus
 * rescans that list to flag a fixed set of titles, using Steam AppIDs, name substrings or a data
 * folder. Unreadable files, missing keys and parse errors are swallowed, so a broken source yields
 * fewer games rather than an exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BradaRo.Services;

internal static class GameDetectionService
{
    /// <summary>
    /// One client is shared by every header-image request; the six-second timeout surfaces as an
    /// exception, which the catch in TryGetSteamHeaderImageAsync turns into null.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    // Curated static process-name hints for games whose executable doesn't follow the
    // installed folder name.
    private static readonly Dictionary<string, string[]> StaticProcessNameHints = new()
    {
        ["730"] = ["cs2"],               // Counter-Strike 2
    };

    // Steam AppIDs that aren't games themselves,
    // filtered out so they don't pollute the detected games list.
    private static readonly HashSet<string> NonGameSteamAppIds = new()
    {
        "228980",
        "250820",
        "1070560",
        "1391110",
        "1493710",
        "1826330",
    };

    // Riot product IDs and the process names each product runs under, keyed by install folder name.
    private static readonly Dictionary<string, (string ProductId, string[] ProcessNames)> RiotProducts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["VALORANT"] = ("valorant", ["VALORANT-Win64-Shipping", "VALORANT"]),
            ["League of Legends"] = ("league_of_legends", ["League of Legends", "LeagueClientUx", "LeagueClient"]),
            ["Legends of Runeterra"] = ("bacon", ["LoR"]),
        };

    /// <summary>
    /// Fetches the game's official Steam header image as a JPEG byte array.
    /// Returns null on network or HTTP failure so the caller can keep its
    /// placeholder rather than crashing.
    /// </summary>
    public static async Task<byte[]?> TryGetSteamHeaderImageAsync(string appId)
    {
        try
        {
            // GetByteArrayAsync throws on a non-success status code such as 404, so an AppID with
            // no header image also ends in the catch below.
            return await Http.GetByteArrayAsync($"https://cdn.akamai.steamstatic.com/steam/apps/{appId}/header.jpg");
        }
        catch
        {
            return null;
        }
    }

    public static List<InstalledGame> GetAllInstalledGames()
    {
        // Keyed by display name ignoring case, and filled with TryAdd, so the first source to
        // report a name wins: if Steam and Epic both list "Rust", the Steam entry with its AppID
        // is kept.
        var games = new Dictionary<string, InstalledGame>(StringComparer.OrdinalIgnoreCase);

        foreach (var (appId, name, installDir) in GetInstalledSteamGames())
        {
            // When the AppID has no entry, hints is null and the launch target gets no
            // process-name hints.
            StaticProcessNameHints.TryGetValue(appId, out var hints);
            var launch = new GameLaunchTarget($"steam://rungameid/{appId}", WorkingDirectory: installDir, ProcessNameHints: hints);
            games.TryAdd(name, new InstalledGame(name, "Steam", appId, launch));
        }

        foreach (var (name, launch) in GetInstalledEpicGames())
            games.TryAdd(name, new InstalledGame(name, "Epic Games", null, launch));

        foreach (var (name, launch) in GetInstalledRiotGames())
            games.TryAdd(name, new InstalledGame(name, "Riot Client", null, launch));

        return games.Values.ToList();
    }

    public static Dictionary<SupportedGame, bool> GetSupportedGameStatus()
    {
        // Every call rescans all launchers; nothing is cached between calls.
        var installed = GetAllInstalledGames();

        // Substring match ignoring case, so any installed title whose name contains the text
        // counts, whichever launcher reported it.
        bool Has(string nameContains) =>
            installed.Exists(g => g.Name.Contains(nameContains, StringComparison.OrdinalIgnoreCase));

        // Titles keyed by AppID are detected only through Steam, so the same game installed from
        // another launcher reports false.
        return new Dictionary<SupportedGame, bool>
        {
            [SupportedGame.CounterStrike2]     = installed.Exists(g => g.SteamAppId == "730"),
            [SupportedGame.Valorant]           = Has("VALORANT"),
            [SupportedGame.LeagueOfLegends]    = Has("League of Legends"),
            [SupportedGame.Fortnite]           = Has("Fortnite"),
            // Minecraft is matched off its launcher data directory rather than the crowded installed-game list.
            [SupportedGame.Minecraft]          = Directory.Exists(Path.Combine(
                                                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft")),
            [SupportedGame.Rust]               = installed.Exists(g => g.SteamAppId == "252490"),
            [SupportedGame.ApexLegends]        = installed.Exists(g => g.SteamAppId == "1172470"),
            [SupportedGame.GrandTheftAutoV]    = installed.Exists(g => g.SteamAppId == "271590"),
        };
    }

    // Steam: appid + install location from appmanifest files across all library folders.
    // Skips Steam "entries" that aren't actually games (Proton runtimes, redistributables, VR components).
    private static List<(string AppId, string Name, string InstallDir)> GetInstalledSteamGames()
    {
        var results = new List<(string, string, string)>();
        string? steamPath = GetSteamPath();
        // Without a Steam registry entry or with a stale path, Steam contributes no games at all.
        if (steamPath == null || !Directory.Exists(steamPath))
            return results;

        foreach (string folder in GetSteamLibraryFolders(steamPath))
        {
            string steamAppsPath = Path.Combine(folder, "steamapps");
            if (!Directory.Exists(steamAppsPath))
                continue;

            foreach (string manifestPath in Directory.EnumerateFiles(steamAppsPath, "appmanifest_*.acf"))
            {
                // The try is per manifest, so one unreadable or locked file skips only that app.
                try
                {
                    string content = File.ReadAllText(manifestPath);
                    // These patterns pull the first quoted value after each key from the text
                    // manifest; the appid must be all digits and name or installdir must be
                    // non-empty.
                    var appIdMatch = Regex.Match(content, @"""appid""\s*""(\d+)""", RegexOptions.IgnoreCase);
                    var nameMatch = Regex.Match(content, @"""name""\s*""([^""]+)""", RegexOptions.IgnoreCase);
                    var dirMatch = Regex.Match(content, @"""installdir""\s*""([^""]+)""", RegexOptions.IgnoreCase);

                    // A manifest missing any of the three keys is ignored rather than reported
                    // with partial data.
                    if (appIdMatch.Success && nameMatch.Success && dirMatch.Success)
                    {
                        string appId = appIdMatch.Groups[1].Value;
                        string name = nameMatch.Groups[1].Value;

                        if (IsNonGameSteamEntry(appId, name))
                            continue;

                        // The install folder is derived as library/steamapps/common/installdir and
                        // is not checked for existence.
                        string installDir = Path.Combine(steamAppsPath, "common", dirMatch.Groups[1].Value);
                        results.Add((appId, name, installDir));
                    }
                }
                catch { }
            }
        }
        return results;
    }

    // Heuristics to drop Proton compatibility entries and redistributable packages from the
    // detected games list, since they aren't games.
    private static bool IsNonGameSteamEntry(string appId, string name)
    {
        // The explicit ID list is checked first, then the name rules below.
        if (NonGameSteamAppIds.Contains(appId))
            return true;

        // Proton is dropped only when the name also contains Experimental: "Proton Experimental"
        // is filtered, "Proton 8.0" is kept.
        return name.Contains("Steamworks Common Redistributables", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)
            || name.Contains("SteamVR", StringComparison.OrdinalIgnoreCase)
            || (name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase)
                && name.Contains("Experimental", StringComparison.OrdinalIgnoreCase));
    }

    private static string? GetSteamPath()
    {
        try
        {
            // A missing key gives a null key and so a null path; registry errors also end as null.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            return key?.GetValue("SteamPath") as string;
        }
        catch { return null; }
    }

    private static List<string> GetSteamLibraryFolders(string steamPath)
    {
        // The main Steam folder is always first, so its games are found even when the VDF file is
        // absent or unreadable.
        var folders = new List<string> { steamPath };
        string vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdfPath))
            return folders;

        try
        {
            string content = File.ReadAllText(vdfPath);
            var matches = Regex.Matches(content, @"""path""\s*""([^""]+)""", RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                // The VDF file writes backslashes doubled, so D:\\SteamLibrary in the file becomes
                // D:\SteamLibrary here.
                string path = match.Groups[1].Value.Replace(@"\\", @"\");
                // Skips a path already in the list ignoring case, which stops the main Steam
                // folder being scanned twice when the VDF lists it too.
                if (!folders.Contains(path, StringComparer.OrdinalIgnoreCase))
                    folders.Add(path);
            }
        }
        catch { }
        return folders;
    }

    // Riot: ProgramData/Riot Games/RiotClientInstalls.json -> associated_client keys are install paths (trailing slash).
    private static List<(string Name, GameLaunchTarget? Launch)> GetInstalledRiotGames()
    {
        var results = new List<(string, GameLaunchTarget?)>();
        string installsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Riot Games", "RiotClientInstalls.json");

        if (!File.Exists(installsFile))
            return results;

        try
        {
            // Malformed JSON throws into the outer catch, returning whatever was collected so far.
            using var doc = JsonDocument.Parse(File.ReadAllText(installsFile));

            // Riot Client's own executable launches any installed Riot product by product ID —
            // VALORANT, League of Legends, Legends of Runeterra share it, only the ID differs.
            string? riotClientPath = new[] { "rc_default", "rc_live", "rc_beta" }
                .Select(key => doc.RootElement.TryGetProperty(key, out var el) ? el.GetString() : null)
                .FirstOrDefault(v => v is not null);

            // riotClientPath is the first of rc_default, rc_live and rc_beta present with a
            // non-null value. Without an associated_client object no Riot game is listed.
            if (!doc.RootElement.TryGetProperty("associated_client", out var clients))
                return results;

            foreach (var prop in clients.EnumerateObject())
            {
                // Captures the folder directly under Riot Games and requires a separator after it:
                // "C:/Riot Games/VALORANT/live/" yields "VALORANT"; keys without that shape are
                // skipped.
                var match = Regex.Match(prop.Name, @"Riot Games[\\/]+([^\\/]+)[\\/]", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string name = match.Groups[1].Value;
                    // Launch stays null when the client executable is missing or the folder name
                    // is not in RiotProducts, but the game is still listed.
                    GameLaunchTarget? launch = null;

                    if (riotClientPath is not null && File.Exists(riotClientPath)
                        && RiotProducts.TryGetValue(name, out var product))
                    {
                        // With the trailing separator, GetDirectoryName returns the install path
                        // itself minus that separator; the Program Files (x86) fallback applies
                        // only when it returns null.
                        string installPath = Path.GetDirectoryName(prop.Name)
                            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Riot Games", name);
                        // The shared client executable is launched with the product ID and always
                        // the live patchline, with the product's process names as hints.
                        launch = new GameLaunchTarget(riotClientPath,
                            $"--launch-product={product.ProductId} --launch-patchline=live",
                            installPath, product.ProcessNames);
                    }

                    results.Add((name, launch));
                }
            }
        }
        catch { }
        return results;
    }

    // Epic: %ProgramData%/Epic/EpicGamesLauncher/Data/Manifests/*.item -> DisplayName + InstallLocation
    private static List<(string Name, GameLaunchTarget? Launch)> GetInstalledEpicGames()
    {
        var results = new List<(string, GameLaunchTarget?)>();
        string manifestsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");

        if (!Directory.Exists(manifestsDir))
            return results;

        try
        {
            // The outer try covers failures enumerating the directory; the inner one isolates each
            // manifest file.
            foreach (string itemFile in Directory.EnumerateFiles(manifestsDir, "*.item"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(itemFile));
                    if (doc.RootElement.TryGetProperty("DisplayName", out var displayNameElement))
                    {
                        // A null DisplayName becomes empty and the entry is skipped, since the
                        // name is the merge key.
                        string name = displayNameElement.GetString() ?? "";
                        if (name.Length == 0) continue;

                        // Epic can launch a title via protocol handler: com.epicgames.launcher://apps/<AppName>?action=launch&silent=true
                        GameLaunchTarget? launch = null;
                        // A launch target is built only when AppName is non-empty and
                        // InstallLocation names an existing folder; otherwise the game is listed
                        // without one.
                        if (doc.RootElement.TryGetProperty("AppName", out var appNameElement))
                        {
                            string? appName = appNameElement.GetString();
                            if (appName is { Length: > 0 }
                                && doc.RootElement.TryGetProperty("InstallLocation", out var installLocationElement)
                                && installLocationElement.GetString() is { Length: > 0 } installDir
                                && Directory.Exists(installDir))
                            {
                                launch = new GameLaunchTarget(
                                    $"com.epicgames.launcher://apps/{appName}?action=launch&silent=true",
                                    WorkingDirectory: installDir);
                            }
                        }

                        results.Add((name, launch));
                    }
                }
                catch { }
            }
        }
        catch { }
        return results;
    }
}
