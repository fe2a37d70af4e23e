using BradaRo.Services;

namespace BradaRo.Tests;

public class GameLaunchTargetTests
{
    // Callers trim trailing separators and prefix-match process paths, so a missing, blank,
    // bare-separator or drive-root folder must come back as the value that matches nothing.
    [Theory]
    [InlineData("steam://rungameid/730", @"D:\Steam\steamapps\common\Counter-Strike Global Offensive", @"D:\Steam\steamapps\common\Counter-Strike Global Offensive")]
    [InlineData("com.epicgames.launcher://apps/Fortnite?action=launch&silent=true", null, GameLaunchTarget.NoFolder)]
    [InlineData("steam://rungameid/730", "   ", GameLaunchTarget.NoFolder)]
    [InlineData("steam://rungameid/730", @"\", GameLaunchTarget.NoFolder)]
    [InlineData("steam://rungameid/730", @"C:\", GameLaunchTarget.NoFolder)]
    public void WatchDirectory_FallsBackToAFolderThatMatchesNoProcess(string command, string? workingDirectory, string expected)
    {
        var watch = new GameLaunchTarget(command, WorkingDirectory: workingDirectory).WatchDirectory;

        Assert.Equal(expected, watch);
        Assert.NotEmpty(watch.TrimEnd('\\', '/'));
    }
}
