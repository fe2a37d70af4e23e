using BradaRo.Models;
using BradaRo.Services;

namespace BradaRo.Tests;

public sealed class BiosSettingsServiceTests : IDisposable
{
    // SCEWIN_64 /O output: one block per question, the current option starred, a value between
    // angle brackets. Line numbers are noted for the index checks below.
    private static readonly string[] Dump =
    [
        "HIICrc32= 1A2B3C4D",                                         // 0
        "",                                                            // 1
        "Setup Question\t= TSME",                                      // 2
        "Help String\t= Transparent Secure Memory Encryption",         // 3
        "Token\t=0A\t// Do NOT change this line",                      // 4
        "Offset\t=10",                                                 // 5
        "Width\t=01",                                                  // 6
        "BIOS Default =[01]Enabled",                                   // 7
        "Options\t=[00]Disabled\t// Move \"*\" to the desired Option", // 8
        "         *[01]Enabled",                                       // 9
        "",                                                            // 10
        "Setup Question\t= SMEE",                                      // 11
        "Help String\t= Secure Memory Encryption",                     // 12
        "Options\t=*[00]Disabled\t// Move \"*\" to the desired Option",// 13
        "         [01]Enabled",                                        // 14
        "",                                                            // 15
        "Setup Question\t= Data Scramble",                             // 16
        "Options\t=*[00]Auto\t// Move \"*\" to the desired Option",    // 17
        "         [01]Enabled",                                        // 18
        "",                                                            // 19
        "Setup Question\t= Fan Target Temperature",                    // 20
        "Help String\t= Target in degrees",                            // 21
        "BIOS Default =<3C>",                                          // 22
        "Value\t=<3C>",                                                // 23
    ];

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "BradaRo.Tests." + Guid.NewGuid().ToString("N"));

    public BiosSettingsServiceTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // Read back from a file as Export reads SCEWIN's output.
    private List<string> WriteAndReadDump()
    {
        var path = Path.Combine(_dir, "nvram.txt");
        File.WriteAllLines(path, Dump);
        return File.ReadAllLines(path).ToList();
    }

    [Fact]
    public void ParseLines_ReadsOptionsSelectionAndValues()
    {
        var settings = BiosSettingsService.ParseLines(WriteAndReadDump());

        Assert.Equal(new[] { "TSME", "SMEE", "Data Scramble", "Fan Target Temperature" }, settings.Select(s => s.Question));

        var tsme = settings[0];
        Assert.Equal(BiosSettingKind.Options, tsme.Kind);
        Assert.Equal("Transparent Secure Memory Encryption", tsme.HelpText);
        Assert.Equal(new[] { "00", "01" }, tsme.Options.Select(o => o.Code));
        Assert.Equal(new[] { "Disabled", "Enabled" }, tsme.Options.Select(o => o.Label));
        Assert.Equal(new[] { 8, 9 }, tsme.Options.Select(o => o.LineIndex));
        Assert.Equal(1, tsme.SelectedOptionIndex);
        Assert.Equal(0, settings[1].SelectedOptionIndex);

        var fan = settings[3];
        Assert.Equal(BiosSettingKind.Value, fan.Kind);
        Assert.Equal("3C", fan.CurrentValue);
        Assert.Equal(23, fan.ValueLineIndex);
        Assert.Empty(fan.Options);
    }

    [Fact]
    public void ApplyRecommended_MovesTheStarAndReportsTheRest()
    {
        var lines = WriteAndReadDump();
        var settings = BiosSettingsService.ParseLines(lines);

        var result = BiosSettingsService.ApplyRecommended(lines, settings);

        // TSME moves from Enabled to Disabled.
        Assert.Equal(1, result.AppliedCount);
        Assert.Equal("Options\t=*[00]Disabled\t// Move \"*\" to the desired Option", lines[8]);
        Assert.Equal("         [01]Enabled", lines[9]);
        Assert.Equal(0, settings[0].SelectedOptionIndex);
        Assert.Equal(new[] { "SMEE" }, result.AlreadySet);
        // Data Scramble exists but has no "Disabled" option, so it counts as missing too.
        Assert.Contains("Data Scramble", result.NotFoundOnThisBoard);
        Assert.Contains("Memory P-state", result.NotFoundOnThisBoard);
        Assert.DoesNotContain("TSME", result.NotFoundOnThisBoard);
        Assert.Equal("Options\t=*[00]Auto\t// Move \"*\" to the desired Option", lines[17]);
        Assert.Equal(Dump.Length, lines.Count);
    }

    [Theory]
    [InlineData("0x50", "Value\t=<0x50>")]
    [InlineData("1F", "Value\t=<1F>")]
    [InlineData("warm", "Value\t=<3C>")]
    [InlineData("0x", "Value\t=<3C>")]
    [InlineData("5 0", "Value\t=<3C>")]
    public void SetValue_WritesOnlyNumbersBetweenTheBrackets(string input, string expectedLine)
    {
        var lines = WriteAndReadDump();
        var fan = BiosSettingsService.ParseLines(lines).Single(s => s.Kind == BiosSettingKind.Value);

        BiosSettingsService.SetValue(lines, fan, input);

        Assert.Equal(expectedLine, lines[23]);
        Assert.Equal(expectedLine == "Value\t=<3C>" ? "3C" : input, fan.CurrentValue);
    }
}
