namespace BradaRo.Services;

/// <summary>
/// How a game is started (an executable, or a launcher protocol URI opened through the shell) and
/// how its process is recognised afterwards: by a name in ProcessNameHints or by running from
/// WatchDirectory.
/// </summary>
internal sealed record GameLaunchTarget(
    string Command,
    string? Arguments = null,
    string? WorkingDirectory = null,
    IReadOnlyList<string>? ProcessNameHints = null)
{
    /// <summary>
    /// Returned when the game has no folder of its own. Windows paths cannot contain '&lt;' or
    /// '&gt;', so no process path starts with it and the prefix match finds nothing.
    /// </summary>
    internal const string NoFolder = "<no folder>";

    /// <summary>
    /// The folder the game's process runs from: the working directory, else the folder of Command
    /// when Command is a full path (a protocol URI has none), else <see cref="NoFolder"/>. Never
    /// empty, and with Windows separators (Steam stores its path with forward slashes), because
    /// callers match the process paths that Windows reports against it by prefix.
    /// </summary>
    public string WatchDirectory
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(WorkingDirectory))
                return WorkingDirectory.Replace('/', '\\');
            if (Path.IsPathFullyQualified(Command) && Path.GetDirectoryName(Command) is { Length: > 0 } commandFolder)
                return commandFolder;
            return NoFolder;
        }
    }

    /// <summary>
    /// WatchDirectory with exactly one trailing separator, for the callers' prefix match: a folder
    /// given with or without one matches the paths inside it, and never a sibling folder whose name
    /// starts the same.
    /// </summary>
    public string WatchPrefix => WatchDirectory.TrimEnd('\\', '/') + '\\';
}
