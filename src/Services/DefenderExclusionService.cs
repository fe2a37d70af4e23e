namespace BradaRo.Services;

/// <summary>
/// Adds the app's own folder, which holds the bundled Tools, to Windows Defender's exclusions so
/// the BIOS tool and its drivers are not quarantined.
/// </summary>
public static class DefenderExclusionService
{
    public static (bool Success, string Message) AddAppFolderExclusion()
    {
        var folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        // Windows paths cannot contain double quotes, so the script can be wrapped in them on the
        // command line; single quotes, which PowerShell also reads in their curly and low forms,
        // are doubled for the PowerShell literal.
        var script = $"Add-MpPreference -ExclusionPath '{BackupService.EscapeSingleQuotes(folder)}' -ErrorAction Stop";
        CommandResult result;
        try
        {
            result = CommandRunner.Run(
                "powershell.exe",
                $"-NoProfile -NonInteractive -Command \"{script}\"");
        }
        catch (Exception ex)
        {
            return (false, $"Could not start PowerShell: {ex.Message}");
        }

        if (!result.Success)
        {
            // Fails e.g. when Defender is turned off or another antivirus has replaced it.
            var detail = result.StdErr.Trim();
            return (false, detail.Length > 0
                ? $"Windows Defender refused the exclusion:\n{detail}"
                : "Windows Defender refused the exclusion.");
        }

        return (true, $"Windows Defender will no longer scan:\n{folder}");
    }
}
