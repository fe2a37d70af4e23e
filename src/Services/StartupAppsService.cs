using System.Buffers.Binary;
using System.Security;
using Microsoft.Win32;

namespace BradaRo.Services;

/// <summary>
/// Lists what Windows starts at sign-in (the Run keys and the Startup folders) and turns entries
/// on and off the way Task Manager's Startup tab does: the entry itself stays in place and
/// Explorer's StartupApproved value decides whether it runs, so re-enabling brings it back as it was.
/// </summary>
internal static class StartupAppsService
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunWowPath = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    public static List<StartupAppEntry> GetAll()
    {
        var entries = new List<StartupAppEntry>();
        AddRunKeyEntries(entries, StartupKind.RunHkcu);
        AddRunKeyEntries(entries, StartupKind.RunHklm);
        AddRunKeyEntries(entries, StartupKind.RunHklmWow);
        AddStartupFolderEntries(entries, StartupKind.StartupFolderUser);
        AddStartupFolderEntries(entries, StartupKind.StartupFolderCommon);
        return entries;
    }

    /// <summary>
    /// Registry errors (e.g. no write access to HKLM) propagate to the caller.
    /// </summary>
    public static void SetEnabled(StartupAppEntry entry, bool enabled)
    {
        var (hive, approvedKey) = ApprovalLocation(entry.Kind);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.CreateSubKey(approvedKey, writable: true)
            ?? throw new IOException($"Could not open {approvedKey}.");

        // 12 bytes: 0x02 = enabled, 0x03 = disabled followed (from byte 4) by the FILETIME it was
        // turned off, which Task Manager shows as "disabled since".
        var data = new byte[12];
        data[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled) BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        key.SetValue(entry.ApprovalName, data, RegistryValueKind.Binary);

        entry.IsEnabled = enabled;
    }

    private static void AddRunKeyEntries(List<StartupAppEntry> entries, StartupKind kind)
    {
        var (hive, path) = kind switch
        {
            StartupKind.RunHkcu => (RegistryHive.CurrentUser, RunPath),
            StartupKind.RunHklm => (RegistryHive.LocalMachine, RunPath),
            _ => (RegistryHive.LocalMachine, RunWowPath),
        };

        // An unreadable source is left out so the others still show.
        try
        {
            // The 64-bit view reaches both HKLM Run and its WOW6432Node twin whatever this process's bitness.
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var run = root.OpenSubKey(path);
            if (run is null) return;
            using var approved = OpenApproved(kind);

            foreach (var name in run.GetValueNames())
            {
                // The unnamed default value is not an autostart entry.
                if (name.Length == 0 || run.GetValue(name) is not string command || string.IsNullOrWhiteSpace(command))
                    continue;

                entries.Add(new StartupAppEntry
                {
                    Name = name,
                    Kind = kind,
                    ApprovalName = name,
                    Command = command,
                    IsEnabled = IsApproved(approved, name),
                });
            }
        }
        catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void AddStartupFolderEntries(List<StartupAppEntry> entries, StartupKind kind)
    {
        var folder = Environment.GetFolderPath(kind == StartupKind.StartupFolderUser
            ? Environment.SpecialFolder.Startup
            : Environment.SpecialFolder.CommonStartup);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

        try
        {
            using var approved = OpenApproved(kind);
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var fileName = Path.GetFileName(path);
                // desktop.ini only holds the folder's display settings.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                entries.Add(new StartupAppEntry
                {
                    Name = Path.GetFileNameWithoutExtension(fileName),
                    Kind = kind,
                    ApprovalName = fileName,
                    Command = path,
                    IsEnabled = IsApproved(approved, fileName),
                });
            }
        }
        catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException)
        {
        }
    }

    private static (RegistryHive Hive, string Key) ApprovalLocation(StartupKind kind) => kind switch
    {
        StartupKind.RunHkcu => (RegistryHive.CurrentUser, ApprovedPath + @"\Run"),
        StartupKind.RunHklm => (RegistryHive.LocalMachine, ApprovedPath + @"\Run"),
        StartupKind.RunHklmWow => (RegistryHive.LocalMachine, ApprovedPath + @"\Run32"),
        StartupKind.StartupFolderUser => (RegistryHive.CurrentUser, ApprovedPath + @"\StartupFolder"),
        _ => (RegistryHive.LocalMachine, ApprovedPath + @"\StartupFolder"),
    };

    private static RegistryKey? OpenApproved(StartupKind kind)
    {
        var (hive, key) = ApprovalLocation(kind);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return root.OpenSubKey(key);
    }

    /// <summary>
    /// No value means Explorer has never switched the entry, so it runs. Otherwise the low bit of
    /// the first byte marks it off (0x03, 0x07 off; 0x02, 0x06 on).
    /// </summary>
    private static bool IsApproved(RegistryKey? approved, string name) =>
        approved?.GetValue(name) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
}
