namespace BradaRo.Services;

/// <summary>
/// One program Windows launches at sign-in: a Run-key value or a file in a Startup folder.
/// </summary>
internal sealed class StartupAppEntry
{
    public required string Name { get; init; }
    public required StartupKind Kind { get; init; }
    /// <summary>
    /// The Run value's name, or the Startup folder file's name; StartupApproved keys it the same way.
    /// </summary>
    public required string ApprovalName { get; init; }
    /// <summary>
    /// The Run value's command line, or the full path of the Startup folder file.
    /// </summary>
    public required string Command { get; init; }
    public bool IsEnabled { get; set; }

    public string SourceLabel => Kind switch
    {
        StartupKind.RunHkcu => "Registry · current user",
        StartupKind.RunHklm => "Registry · all users",
        StartupKind.RunHklmWow => "Registry · all users (32-bit)",
        StartupKind.StartupFolderUser => "Startup folder · current user",
        StartupKind.StartupFolderCommon => "Startup folder · all users",
        _ => "",
    };
}
