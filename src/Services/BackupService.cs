using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using BradaRo.Models;

namespace BradaRo.Services;

public sealed record RestorePointInfo(int SequenceNumber, string Description, DateTime CreationTime);

public sealed class BackupOperationResult
{
    public required bool Success { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Creates, lists, restores and deletes System Restore points, using
/// PowerShell's restore-point cmdlets and Srclient.dll.
/// </summary>
public sealed class BackupService
{
    // Deletes a restore point by its sequence number.
    [DllImport("Srclient.dll", CharSet = CharSet.Auto)]
    private static extern int SRRemoveRestorePoint(int sequenceNumber);

    /// <summary>
    /// Sets SystemRestorePointCreationFrequency (in minutes) to 0, so Windows
    /// doesn't skip a new restore point because another one was created within
    /// its default 24-hour window. Writing to HKLM\SOFTWARE requires admin
    /// rights. Best-effort: if the write fails, it is ignored.
    /// </summary>
    private static void RemoveCreationFrequencyThrottle()
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", writable: true);
            key.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);
        }
        catch
        {
            // Best-effort - if we can't write it, Checkpoint-Computer may
            // still be throttled to once/24h.
        }
    }

    public BackupOperationResult CreateRestorePoint(string description)
    {
        // Clears the creation-frequency throttle first, so this works
        // on demand and not just once a day.
        RemoveCreationFrequencyThrottle();

        // The script is passed Base64-encoded as UTF-16LE, as -EncodedCommand requires, so the
        // outer command line needs no quote escaping; only the single-quoted description needs
        // escaping.
        var script = $"Enable-ComputerRestore -Drive 'C:\\'; Checkpoint-Computer -Description '{EscapeSingleQuotes(description)}' -RestorePointType MODIFY_SETTINGS";
        var result = CommandRunner.Run(
            "powershell.exe",
            $"-NoProfile -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(script))}");

        if (!result.Success)
            return new BackupOperationResult { Success = false, Error = FirstUsefulLine(result.StdErr, result.StdOut) };

        return new BackupOperationResult { Success = true };
    }

    public (bool Success, List<RestorePointInfo> Points, string? Error) ListRestorePoints()
    {
        var result = CommandRunner.Run(
            "powershell.exe",
            "-NoProfile -Command \"Get-ComputerRestorePoint | ForEach-Object { [PSCustomObject]@{ SequenceNumber = $_.SequenceNumber; Description = $_.Description; CreationTime = ([Management.ManagementDateTimeConverter]::ToDateTime($_.CreationTime)).ToString('o') } } | ConvertTo-Json -Compress\"");

        if (!result.Success)
            return (false, [], FirstUsefulLine(result.StdErr, result.StdOut));

        var json = result.StdOut.Trim();
        if (string.IsNullOrWhiteSpace(json))
            return (true, [], null);   // Zero restore points (System Restore off, or just empty).

        try
        {
            var list = new List<RestorePointInfo>();
            using var doc = JsonDocument.Parse(json);
            // ConvertTo-Json returns a bare object (not an array) when only one
            // restore point exists - handle both shapes.
            IEnumerable<JsonElement> items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray()
                : new[] { doc.RootElement };

            foreach (var item in items)
            {
                list.Add(new RestorePointInfo(
                    SequenceNumber: item.GetProperty("SequenceNumber").GetInt32(),
                    Description: item.GetProperty("Description").GetString() ?? "(unnamed)",
                    CreationTime: DateTime.TryParse(item.GetProperty("CreationTime").GetString(), out var dt) ? dt : DateTime.MinValue));
            }

            return (true, list.OrderByDescending(p => p.CreationTime).ToList(), null);
        }
        catch (Exception ex)
        {
            // Any shape mismatch, such as a missing property or a non-integer sequence number,
            // ends up here as one failure for the whole list, not a partial one.
            return (false, [], $"Couldn't read restore point list: {ex.Message}");
        }
    }

    public BackupOperationResult RestoreToPoint(int sequenceNumber)
    {
        var result = CommandRunner.Run(
            "powershell.exe",
            $"-NoProfile -Command \"Restore-Computer -RestorePoint {sequenceNumber} -Confirm:$false\"");

        if (!result.Success)
            return new BackupOperationResult { Success = false, Error = FirstUsefulLine(result.StdErr, result.StdOut) };

        return new BackupOperationResult { Success = true };
    }

    public BackupOperationResult DeleteRestorePoint(int sequenceNumber)
    {
        // Srclient.dll's SRRemoveRestorePoint returns 0 on success.
        try
        {
            // The return code is passed through unchanged in the error text.
            var returnCode = SRRemoveRestorePoint(sequenceNumber);
            return returnCode == 0
                ? new BackupOperationResult { Success = true }
                : new BackupOperationResult { Success = false, Error = $"Windows couldn't delete that restore point (error {returnCode})." };
        }
        catch (Exception ex)
        {
            return new BackupOperationResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// PowerShell also treats curly and low single quotes as quote marks inside single-quoted
    /// strings, so each one is doubled too.
    /// </summary>
    internal static string EscapeSingleQuotes(string text) => text
        .Replace("'", "''")
        .Replace("\u2018", "\u2018\u2018")
        .Replace("\u2019", "\u2019\u2019")
        .Replace("\u201A", "\u201A\u201A")
        .Replace("\u201B", "\u201B\u201B");

    internal static string FirstUsefulLine(string stderr, string stdout)
    {
        // Use stderr when there is one; otherwise fall back to the first
        // non-empty stdout line, and if even that is empty, return a terse
        // placeholder.
        var source = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
        // Splits on '\n' and trims, so the "\r" of CRLF output is dropped.
        var firstLine = source.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
        // Falls back to "Unknown error." when both streams are empty or whitespace.
        return firstLine?.Trim() ?? "Unknown error.";
    }
}
