using System.Runtime.InteropServices;

namespace BradaRo.Services;

public sealed class DiskCleanupCategory
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string RiskLabel { get; init; }
    public required long SizeBytes { get; init; }
    public required string SizeText { get; init; }
}

public sealed class DiskCleanupResult
{
    public required string FreedText { get; init; }
    public required int ScheduledOnRebootCount { get; init; }
    public required int FailedFileCount { get; init; }
}

/// <summary>
/// Measures and empties the junk folders Windows leaves behind: temp files, the Recycle Bin,
/// downloaded update packages, error reports and the thumbnail cache.
/// </summary>
public static class DiskCleanupService
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, uint dwFlags);

    private const uint SHERB_NOCONFIRMATION = 0x1;
    private const uint SHERB_NOPROGRESSUI = 0x2;
    private const uint SHERB_NOSOUND = 0x4;
    private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;
    private const int ERROR_SHARING_VIOLATION = 32;
    private const int ERROR_LOCK_VIOLATION = 33;

    private sealed record CategoryInfo(string Id, string Name, string Description, string RiskLabel);

    private static readonly CategoryInfo[] Categories =
    [
        new("temp", "Temporary files", "Leftovers apps and Windows write to your Temp folders and never remove.", "Safe"),
        new("recyclebin", "Recycle Bin", "Files you already deleted. Emptying the bin removes them for good.", "Check first"),
        new("updatecache", "Windows Update cache", "Update packages Windows has already downloaded and installed.", "Safe"),
        new("errorreports", "Error reports", "Crash and problem reports queued or archived by Windows Error Reporting.", "Safe"),
        new("thumbnails", "Thumbnail cache", "Explorer's saved previews of pictures and videos; rebuilt when needed.", "Safe"),
    ];

    // Junctions and symlinks are skipped, so a link inside a temp folder never leads the cleanup
    // into the folder it points at. Hidden and system files are junk like the rest here.
    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    private static readonly EnumerationOptions TopOnly = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    public static Task<List<DiskCleanupCategory>> ScanAsync() => Task.Run(() =>
        Categories.Select(c =>
        {
            long size = c.Id == "recyclebin"
                ? QueryRecycleBin().i64Size
                : Roots(c.Id).SelectMany(r => FilesOf(r.Path, r.Pattern, r.Recurse)).Sum(f => f.Length);
            return new DiskCleanupCategory
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                RiskLabel = c.RiskLabel,
                SizeBytes = size,
                SizeText = FormatSize(size),
            };
        }).ToList());

    public static Task<DiskCleanupResult> CleanAsync(List<string> ids) => Task.Run(() =>
    {
        long freed = 0;
        int scheduled = 0;
        int failed = 0;

        foreach (var id in ids)
        {
            if (id == "recyclebin")
            {
                var bin = QueryRecycleBin();
                if (bin.i64NumItems == 0) continue;
                // A negative HRESULT is a failure; the bin's items then all count as skipped.
                if (SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND) >= 0)
                    freed += bin.i64Size;
                else
                    failed += (int)bin.i64NumItems;
                continue;
            }

            foreach (var (root, pattern, recurse) in Roots(id))
            {
                foreach (var file in FilesOf(root, pattern, recurse))
                {
                    switch (DeleteOrSchedule(file.FullName))
                    {
                        case DeleteOutcome.Deleted: freed += file.Length; break;
                        case DeleteOutcome.Scheduled: scheduled++; break;
                        case DeleteOutcome.Failed: failed++; break;
                    }
                }
                if (recurse) RemoveEmptySubdirectories(root);
            }
        }

        return new DiskCleanupResult
        {
            FreedText = FormatSize(freed),
            ScheduledOnRebootCount = scheduled,
            FailedFileCount = failed,
        };
    });

    /// <summary>
    /// Binary units with at most one decimal: "0 B", "512 B", "1.5 KB", "3.2 MB", "1.3 GB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.#} GB",
    };

    private static IEnumerable<(string Path, string Pattern, bool Recurse)> Roots(string id)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        return id switch
        {
            // When %TEMP% already is the Windows Temp folder (e.g. under SYSTEM), it is walked once.
            "temp" => new[] { Path.GetTempPath(), Path.Combine(windows, "Temp") }
                .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p => (p, "*", true)),
            "updatecache" => [(Path.Combine(windows, "SoftwareDistribution", "Download"), "*", true)],
            "errorreports" =>
            [
                (Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"), "*", true),
                (Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue"), "*", true),
            ],
            "thumbnails" => [(Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"), "thumbcache_*.db", false)],
            _ => [],
        };
    }

    private static List<FileInfo> FilesOf(string root, string pattern, bool recurse)
    {
        if (!Directory.Exists(root)) return [];
        try
        {
            return new DirectoryInfo(root).EnumerateFiles(pattern, recurse ? Recursive : TopOnly).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder removed or locked mid-walk leaves this root out rather than failing the scan.
            return [];
        }
    }

    private enum DeleteOutcome { Deleted, Scheduled, Failed, Gone }

    private static DeleteOutcome DeleteOrSchedule(string path)
    {
        try
        {
            File.Delete(path);
            return DeleteOutcome.Deleted;
        }
        catch (DirectoryNotFoundException)
        {
            return DeleteOutcome.Gone;
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION)
        {
            // Still open in some process: Windows removes it during the next boot, before anything
            // can open it again.
            return MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT) ? DeleteOutcome.Scheduled : DeleteOutcome.Failed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DeleteOutcome.Failed;
        }
    }

    private static void RemoveEmptySubdirectories(string root)
    {
        if (!Directory.Exists(root)) return;
        List<string> directories;
        try
        {
            directories = Directory.EnumerateDirectories(root, "*", Recursive).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // Deepest first, so a parent is empty by the time its turn comes. The root itself stays.
        foreach (var directory in directories.OrderByDescending(d => d.Length))
        {
            try { Directory.Delete(directory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* not empty or in use */ }
        }
    }

    private static SHQUERYRBINFO QueryRecycleBin()
    {
        // A null root queries the bins of every drive at once.
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(null, ref info) >= 0 ? info : default;
    }
}
