/*
 * Imports a bundled NVIDIA driver profile by running nvidiaProfileInspector.exe with -silentImport
 * on a .nip file in the bundled tools directory, and reports the outcome as a result object
 * instead of throwing. Each public method only picks the profile file name. The shared routine
 * extracts the tools first, checks that both files exist, launches the tool, and turns each
 * failing stage into its own error message.
 */
using System.IO;
using BradaRo.Models;

namespace BradaRo.Services;

public sealed class NvidiaProfileImportResult
{
    public required bool Success { get; init; }
    public string? Error { get; init; }
}

// Imports BradaRo's NVIDIA driver profiles via the bundled nvidiaProfileInspector.exe. Two
// profiles ship: Performance and Basic.
public static class NvidiaProfileService
{
    // Marks that the premium NVIDIA profile was imported.
    public const string PremiumProfileFlagId = "nvidia-premium-profile-imported";

    private static readonly string ToolDirectory = BundledToolsService.DirectoryPath;
    private static readonly string InspectorPath = Path.Combine(ToolDirectory, "nvidiaProfileInspector.exe");

    public static NvidiaProfileImportResult ImportPremium() => Import("Performance_v1_00.nip");

    public static NvidiaProfileImportResult ImportBasic() => Import("Basic_v1_00.nip");

    private static NvidiaProfileImportResult Import(string profileFileName)
    {
        // Make sure the bundled tools and profiles are extracted first.
        BundledToolsService.EnsureExtracted();

        string profilePath = Path.Combine(ToolDirectory, profileFileName);

        // Both files are checked before anything is returned, so one message names everything
        // missing, e.g. "nvidiaProfileInspector.exe, Basic_v1_00.nip" when neither is present.
        List<string> missing = new List<string>();
        if (!File.Exists(InspectorPath)) missing.Add("nvidiaProfileInspector.exe");
        if (!File.Exists(profilePath)) missing.Add(profileFileName);
        if (missing.Count > 0)
        {
            return new NvidiaProfileImportResult
            {
                Success = false,
                Error = "Missing from the Tools folder: " + string.Join(", ", missing) + ".\n\n" +
                        "Add nvidiaProfileInspector.exe and the .nip profile to the app's Tools folder, then try again."
            };
        }

        // An exception while launching becomes a failure result here; a run that completes but
        // reports failure is handled separately below.
        CommandResult result;
        try
        {
            result = CommandRunner.Run(InspectorPath, $"-silentImport \"{profilePath}\"", ToolDirectory);
        }
        catch (Exception ex)
        {
            return new NvidiaProfileImportResult
            {
                Success = false,
                Error = "Could not launch nvidiaProfileInspector.exe: " + ex.Message
            };
        }

        if (!result.Success)
        {
            // The tool's own error output is preferred; when it is blank, a generic message is
            // used instead.
            return new NvidiaProfileImportResult
            {
                Success = false,
                Error = string.IsNullOrWhiteSpace(result.StdErr)
                    ? "nvidiaProfileInspector.exe reported an error."
                    : result.StdErr.Trim()
            };
        }

        return new NvidiaProfileImportResult { Success = true };
    }
}
