namespace BradaRo.Services;

/// <summary>
/// One detected game: SteamAppId is set only for Steam titles, and LaunchTarget is null when the
/// launcher gave no way to start it from here.
/// </summary>
internal sealed record InstalledGame(string Name, string Source, string? SteamAppId, GameLaunchTarget? LaunchTarget);
