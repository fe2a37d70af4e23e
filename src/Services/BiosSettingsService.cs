/*
 * Runs the bundled SCEWIN_64.exe to dump BIOS settings into nvram.txt under the shared
 * program-data folder, then parses that text into BiosSetting objects. Each setting keeps indexes
 * into the exported list of lines rather than copies of them. Callers edit settings through
 * SetOptionSelected, SetValue or ApplyRecommended, which rewrite those same lines in place. Import
 * then writes the edited lines back to nvram.txt and runs the tool again. So the Lines and
 * Settings returned by one Export must stay paired: edits made against another list would land on
 * the wrong lines.
 */
using System.Text.RegularExpressions;
using BradaRo.Models;

namespace BradaRo.Services;

public sealed class BiosExportResult
{
    public required bool Success { get; init; }
    public string? Log { get; init; }
    public List<string>? Lines { get; init; }
    public List<BiosSetting>? Settings { get; init; }
}

public sealed class BiosOperationResult
{
    public required bool Success { get; init; }
    public string? Log { get; init; }
}

public sealed class BiosRecommendedResult
{
    public required int AppliedCount { get; init; }
    public required List<string> AlreadySet { get; init; }
    public required List<string> NotFoundOnThisBoard { get; init; }
}

/// <summary>
/// Driven by AMI's SCEWIN_64.exe: /O /S dumps NVRAM to a plain-text file
/// ("Setup Question = X" / "Help String = Y" / "Options = ..." / "Value = ..."
/// blocks) which this service parses into typed settings, then /I /S writes a
/// (possibly edited) copy of that same format back.
/// </summary>
public sealed class BiosSettingsService
{
    /// <summary>
    /// The log file is looked for in this folder, which is also the third argument passed to
    /// CommandRunner.Run for both the export and the import.
    /// </summary>
    private static readonly string ToolDirectory = BundledToolsService.DirectoryPath;
    private static readonly string ScewinPath = Path.Combine(ToolDirectory, "SCEWIN_64.exe");

    /// <summary>
    /// Export and Import share this folder and the same nvram.txt inside it; Import overwrites
    /// whatever Export left there.
    /// </summary>
    private static readonly string WorkDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BradaRo", "Bios");
    private static string ExportFilePath => Path.Combine(WorkDir, "nvram.txt");
    private static string LogFilePath => Path.Combine(ToolDirectory, "log-file.txt");

    // Settings switched by ApplyRecommended, matched by question and option
    // label. Not every board has all of them.
    private static readonly (string Question, string OptionLabel)[] RecommendedTweaks =
    [
        ("TSME", "Disabled"),
        ("SMEE", "Disabled"),
        ("Data Scramble", "Disabled"),
        ("ACP Power Gating", "Disabled"),
        ("ACP CLock Gating", "Disabled"),
        ("FCH Spread Spectrum", "Disabled"),
        ("Spread Spectrum Control", "Disabled"),
        ("L1 Burst Prefetch Mode", "Enable"),
        ("L1 Region Prefetcher", "Enable"),
        ("L1 Stream HW Prefetcher", "Enable"),
        ("L1 Stride Prefetcher", "Enable"),
        ("L2 Stream HW Prefetcher", "Enable"),
        ("L2 Up/Down Prefetcher", "Enable"),
        ("Ln2 Mode", "Disabled"),
        ("Memory P-state", "Disabled"),
    ];

    /// <summary>
    /// Tool presence is checked after extraction, so a missing exe yields a diagnostic listing of
    /// the bundled files instead of a launch exception.
    /// </summary>
    public BiosExportResult Export()
    {
        BundledToolsService.EnsureExtracted();
        if (!File.Exists(ScewinPath))
        {
            var contents = DescribeToolDirectoryContents();
            return new BiosExportResult
            {
                Success = false,
                Log = $"SCEWIN_64.exe not found at:\n{ScewinPath}\n\n" +
                      $"Bundled tool files:\n{contents}\n\n" +
                      "If SCEWIN_64.exe shows MISSING above, the build didn't " +
                      "copy it there - try a full Rebuild (not just Build). " +
                      "If it shows present but still fails, something else is " +
                      "blocking access to it (permissions, a lock, or AV " +
                      "silently denying execution without quarantining it)."
            };
        }

        Directory.CreateDirectory(WorkDir);
        // Stale output from an earlier run is removed first, so the File.Exists check and the log
        // read below only see what this run produced.
        DeleteIfPresent(LogFilePath);
        DeleteIfPresent(ExportFilePath);

        CommandResult result;
        try
        {
            result = CommandRunner.Run(ScewinPath, $"/O /S \"{ExportFilePath}\"", ToolDirectory);
        }
        catch (Exception ex)
        {
            return new BiosExportResult { Success = false, Log = $"Could not launch SCEWIN_64.exe: {ex.Message}" };
        }

        var log = ReadLogIfPresent();

        // A run that exits successfully but writes no dump still counts as a failure; the tool's
        // own log is preferred over stderr because it is usually the more specific of the two.
        if (!result.Success || !File.Exists(ExportFilePath))
            return new BiosExportResult { Success = false, Log = string.IsNullOrWhiteSpace(log) ? result.StdErr : log };

        var lines = File.ReadAllLines(ExportFilePath).ToList();
        var settings = ParseLines(lines);

        return new BiosExportResult { Success = true, Log = log, Lines = lines, Settings = settings };
    }

    /// <summary>
    /// The lines are written out verbatim, so the structure ParseLines relied on must still be
    /// intact; only the stale log is deleted beforehand, since nvram.txt is overwritten anyway.
    /// </summary>
    public BiosOperationResult Import(List<string> lines)
    {
        BundledToolsService.EnsureExtracted();
        if (!File.Exists(ScewinPath))
            return new BiosOperationResult { Success = false, Log = "SCEWIN_64.exe is missing from the app folder - see the same note as the Export failure." };
        Directory.CreateDirectory(WorkDir);
        DeleteIfPresent(LogFilePath);
        File.WriteAllLines(ExportFilePath, lines);

        CommandResult result;
        try
        {
            result = CommandRunner.Run(ScewinPath, $"/I /S \"{ExportFilePath}\"", ToolDirectory);
        }
        catch (Exception ex)
        {
            return new BiosOperationResult { Success = false, Log = $"Could not launch SCEWIN_64.exe: {ex.Message}" };
        }

        var log = ReadLogIfPresent();
        // Success comes only from the process result; the log is returned for display, not
        // inspected.
        return new BiosOperationResult { Success = result.Success, Log = string.IsNullOrWhiteSpace(log) ? result.StdErr : log };
    }

    /// <summary>
    /// An absent or unreadable log becomes an empty string, which makes the callers fall back to
    /// stderr.
    /// </summary>
    private static string ReadLogIfPresent()
    {
        try { return File.Exists(LogFilePath) ? File.ReadAllText(LogFilePath) : ""; }
        catch { return ""; }
    }

    private static void DeleteIfPresent(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private static string DescribeToolDirectoryContents()
    {
        // Best-effort only - never let a failure here mask the real error.
        try
        {
            // These names are only reported as present or MISSING; nothing here checks whether
            // they work.
            var names = new[] { "SCEWIN_64.exe", "amifldrv64.sys", "amigendrv64.sys", "MinSudo.exe" };
            var lines = names.Select(name =>
                $"  {name}: {(File.Exists(Path.Combine(ToolDirectory, name)) ? "present" : "MISSING")}");
            return string.Join("\n", lines);
        }
        catch (Exception ex) { return $"(couldn't check folder: {ex.Message})"; }
    }

    // --- parsing & writing the dump format -------------------------------

    internal static List<BiosSetting> ParseLines(List<string> lines)
    {
        var settings = new List<BiosSetting>();

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (!line.TrimStart().StartsWith("Setup Question", StringComparison.Ordinal))
                continue;

            var question = ValueAfterEquals(line);
            string? helpText = null;
            var options = new List<BiosOption>();
            int valueLineIndex = -1;
            string currentValue = "";
            int selectedOptionIndex = -1;

            int j = i + 1;
            for (; j < lines.Count; j++)
            {
                var inner = lines[j];
                var trimmed = inner.TrimStart();
                if (trimmed.StartsWith("Setup Question", StringComparison.Ordinal))
                    break;

                if (trimmed.StartsWith("Help String", StringComparison.Ordinal))
                {
                    helpText = ValueAfterEquals(inner);
                }
                else if (trimmed.StartsWith("Options", StringComparison.Ordinal) || IsOptionContinuationLine(inner))
                {
                    // Lines that fail to parse, such as an "Options" line without '=', are skipped
                    // and do not shift the option indexes.
                    if (TryParseOptionLine(inner, out bool isSelected, out var optCode, out var optLabel))
                    {
                        options.Add(new BiosOption { Code = optCode, Label = optLabel, LineIndex = j });
                        // If several lines are starred, the last one wins; if none are, the index
                        // stays -1.
                        if (isSelected) selectedOptionIndex = options.Count - 1;
                    }
                }
                else if (trimmed.StartsWith("Value", StringComparison.Ordinal))
                {
                    // If a block has more than one Value line, the last one is the line that
                    // SetValue will edit.
                    valueLineIndex = j;
                    currentValue = ValueBetweenAngleBrackets(inner);
                }
            }

            if (options.Count > 0)
            {
                settings.Add(new BiosSetting
                {
                    Question = question,
                    HelpText = helpText,
                    Kind = BiosSettingKind.Options,
                    Options = options,
                    SelectedOptionIndex = selectedOptionIndex,
                });
            }
            else if (valueLineIndex >= 0)
            {
                settings.Add(new BiosSetting
                {
                    Question = question,
                    HelpText = helpText,
                    Kind = BiosSettingKind.Value,
                    ValueLineIndex = valueLineIndex,
                    CurrentValue = currentValue,
                });
            }

            // Setting i to j - 1 makes the outer i++ land on the Setup Question line that ended
            // the inner scan, so no block is skipped or parsed twice.
            i = j - 1;
        }

        return settings;
    }

    /// <summary>
    /// Each tweak is matched case-insensitively and with trimming, first against the question of
    /// the first Options setting and then against one of its option labels. A tweak lands in
    /// exactly one of three outcomes: applied, already set or not found. Only the lines and
    /// settings in memory change, so Import must still be called with the same lines.
    /// </summary>
    public static BiosRecommendedResult ApplyRecommended(List<string> lines, List<BiosSetting> settings)
    {
        int applied = 0;
        var alreadySet = new List<string>();
        var notFound = new List<string>();

        foreach (var (question, targetLabel) in RecommendedTweaks)
        {
            var setting = settings.FirstOrDefault(s =>
                s.Kind == BiosSettingKind.Options &&
                string.Equals(s.Question.Trim(), question, StringComparison.OrdinalIgnoreCase));

            // With no matching setting, the null-conditional call makes targetIndex -1, which
            // shares the not-found branch.
            var targetIndex = setting?.Options.FindIndex(o =>
                string.Equals(o.Label.Trim(), targetLabel, StringComparison.OrdinalIgnoreCase)) ?? -1;

            if (setting is null || targetIndex < 0)
            {
                notFound.Add(question);
                continue;
            }

            if (setting.SelectedOptionIndex == targetIndex)
            {
                alreadySet.Add(question);
                continue;
            }

            SetOptionSelected(lines, setting, targetIndex);
            applied++;
        }

        return new BiosRecommendedResult { AppliedCount = applied, AlreadySet = alreadySet, NotFoundOnThisBoard = notFound };
    }

    /// <summary>
    /// Bad input returns silently. The star moves from the old option's line to the new one: with
    /// option 0 on "*[00]Disabled" and a new index of 1, that line loses its star and "[01]Enabled"
    /// becomes "*[01]Enabled".
    /// </summary>
    public static void SetOptionSelected(List<string> lines, BiosSetting setting, int newOptionIndex)
    {
        if (setting.Kind != BiosSettingKind.Options ||
            newOptionIndex < 0 || newOptionIndex >= setting.Options.Count)
            return;

        if (setting.SelectedOptionIndex >= 0)
        {
            var previous = setting.Options[setting.SelectedOptionIndex];
            lines[previous.LineIndex] = SetLineStarred(lines[previous.LineIndex], false);
        }

        var next = setting.Options[newOptionIndex];
        lines[next.LineIndex] = SetLineStarred(lines[next.LineIndex], true);
        setting.SelectedOptionIndex = newOptionIndex;
    }

    public static void SetValue(List<string> lines, BiosSetting setting, string newValue)
    {
        if (setting.Kind != BiosSettingKind.Value || setting.ValueLineIndex < 0)
            return;

        // Only 0x-prefixed hex, optionally signed decimal or bare hex digits are accepted, such as
        // "0x1F", "-5" or "FF"; "1.5" or blank input is ignored with no error.
        if (string.IsNullOrWhiteSpace(newValue) || !Regex.IsMatch(newValue, @"^(?:0[xX][0-9A-Fa-f]+|[+-]?[0-9]+|[0-9A-Fa-f]+)$", RegexOptions.CultureInvariant))
            return;

        var line = lines[setting.ValueLineIndex];
        var open = line.IndexOf('<');
        var close = open >= 0 ? line.IndexOf('>', open + 1) : -1;
        if (open < 0 || close < 0) return;

        // Only the text between the first '<' and the next '>' is replaced, so "Value =<5>  // x"
        // becomes "Value =<10>  // x" for "10".
        lines[setting.ValueLineIndex] = line[..(open + 1)] + newValue + line[close..];
        setting.CurrentValue = newValue;
    }

    /// <summary>
    /// Only the first '[' on the line matters, and a star counts only when it sits directly before
    /// it. Calling this twice with the same flag changes nothing, and lines without '[' come back
    /// unchanged.
    /// </summary>
    private static string SetLineStarred(string line, bool starred)
    {
        var bracket = line.IndexOf('[');
        if (bracket < 0) return line;
        bool currentlyStarred = bracket > 0 && line[bracket - 1] == '*';

        if (starred && !currentlyStarred)
            return line[..bracket] + "*" + line[bracket..];
        if (!starred && currentlyStarred)
            return line[..(bracket - 1)] + line[bracket..];
        return line;
    }

    // A line counts as part of an option set if, once any leading star
    // (the current selection) is peeled off, it starts with '[' - this
    // deliberately doesn't require the word "Options" itself, since that
    // shows up on the FIRST line of a set but not on continuation lines.
    private static bool IsOptionContinuationLine(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.StartsWith("*", StringComparison.Ordinal)) trimmed = trimmed[1..];
        return trimmed.StartsWith("[", StringComparison.Ordinal);
    }

    // Handles both "Options\t=[00]Disabled" (first line of a set) and
    // "         *[01]Enabled" (every other line of the same set).
    private static bool TryParseOptionLine(string line, out bool isSelected, out string code, out string label)
    {
        isSelected = false;
        code = ""; label = "";
        var trimmed = line.TrimStart();

        if (trimmed.StartsWith("Options", StringComparison.Ordinal))
        {
            var eq = trimmed.IndexOf('=');
            if (eq < 0) return false;
            trimmed = trimmed[(eq + 1)..].TrimStart();
        }

        // On an "Options" line the star is found after the text following '=' is trimmed, matching
        // lines such as "Options =*[00]Disabled".
        if (trimmed.StartsWith("*", StringComparison.Ordinal)) { isSelected = true; trimmed = trimmed[1..]; }
        if (!trimmed.StartsWith("[", StringComparison.Ordinal)) return false;

        var close = trimmed.IndexOf(']');
        if (close < 0) return false;
        // The code is everything between '[' and the first ']', e.g. "[00]Disabled" gives code
        // "00" and label "Disabled".
        code = trimmed[1..close];

        var rest = trimmed[(close + 1)..];
        // SCEWIN appends an inline comment, "// Move "*" to the desired Option", to the first option line.
        var comment = rest.IndexOf("//", StringComparison.Ordinal);
        // If a line has several "//" sequences, the label is cut at the first one.
        label = (comment >= 0 ? rest[..comment] : rest).Trim();
        return true;
    }

    private static string ValueAfterEquals(string line)
    {
        // A line without '=' yields its whole trimmed text, so a bare "Setup Question" line would
        // become a question named "Setup Question".
        var idx = line.IndexOf('=');
        return idx >= 0 ? line[(idx + 1)..].Trim() : line.Trim();
    }

    private static string ValueBetweenAngleBrackets(string line)
    {
        // Missing brackets, or '>' occurring only before '<', give an empty value rather than an
        // exception.
        var open = line.IndexOf('<');
        var close = open >= 0 ? line.IndexOf('>', open + 1) : -1;
        return open >= 0 && close > open ? line[(open + 1)..close] : "";
    }
}
