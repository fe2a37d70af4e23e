using BradaRo.Services;

namespace BradaRo.Tests;

public class GameLaunchTargetTests
{
    // Callers prefix-match process paths against it, so a game with no folder must come back as the
    // value that matches nothing, never as an empty prefix, and Steam's forward slashes as backslashes.
    [Theory]
    [InlineData("steam://rungameid/730", @"D:\Steam\steamapps\common\Counter-Strike Global Offensive", @"D:\Steam\steamapps\common\Counter-Strike Global Offensive")]
    [InlineData("steam://rungameid/730", "c:/program files (x86)/steam/steamapps/common/Counter-Strike Global Offensive", @"c:\program files (x86)\steam\steamapps\common\Counter-Strike Global Offensive")]
    [InlineData("com.epicgames.launcher://apps/Fortnite?action=launch&silent=true", null, GameLaunchTarget.NoFolder)]
    public void WatchDirectory_FallsBackToAFolderThatMatchesNoProcess(string command, string? workingDirectory, string expected)
    {
        var watch = new GameLaunchTarget(command, WorkingDirectory: workingDirectory).WatchDirectory;

        Assert.Equal(expected, watch);
    }

    // A process in a sibling folder whose name starts like the game's must not be taken for the game.
    [Fact]
    public void WatchPrefix_MatchesPathsInsideTheFolderOnly()
    {
        var prefix = new GameLaunchTarget("steam://rungameid/1", WorkingDirectory: @"D:\Games\Valorant\").WatchPrefix;

        Assert.True(@"D:\Games\Valorant\live\VALORANT.exe".StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        Assert.False(@"D:\Games\Valorant Tools\helper.exe".StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
