using BradaRo.Data;
using BradaRo.Models;
using BradaRo.Services;

namespace BradaRo.Tests;

/// <summary>
/// All in one class because they share SystemInfo's static GPU name and RAM; xunit runs one class's
/// tests one after another. Off Windows the registry is absent, so no tweak reads as already on, and
/// no battery is found.
/// </summary>
public class AiRecommendationServiceTests
{
    private const string Nvidia = "NVIDIA GeForce RTX 4070";

    private static IReadOnlyList<TweakRecommendation> Recommend(string gpuName, double ramGb, params string[] gameIds)
    {
        SystemInfo.GpuName = gpuName;
        SystemInfo.RamTotalGb = ramGb;
        return AiRecommendationService.GetRecommendations(gameIds.ToHashSet(), new TweakService());
    }

    [Fact]
    public void EveryCatalogTweakGetsTheVerdictOfItsRisk()
    {
        var recs = Recommend(Nvidia, 64);

        Assert.Equal(TweakCatalog.All.Select(t => t.Id), recs.Select(r => r.Tweak.Id));
        foreach (var rec in recs)
        {
            var expected = rec.Tweak.Risk switch
            {
                TweakRisk.Advanced => RecommendationVerdict.AdvancedCaution,
                TweakRisk.Caution => RecommendationVerdict.ConsiderCaution,
                _ => RecommendationVerdict.Recommended,
            };
            Assert.True(expected == rec.Verdict, $"{rec.Tweak.Id}: expected {expected}, got {rec.Verdict}");
        }
    }

    [Theory]
    [InlineData("AMD Radeon RX 7800 XT", true)]
    // No GPU name read: the vendor is unknown, which never matches a required vendor.
    [InlineData("", true)]
    [InlineData(Nvidia, false)]
    public void NvidiaOnlyTweaksAreSkippedOnOtherGpus(string gpuName, bool skipped)
    {
        var nvidiaOnly = Recommend(gpuName, 64)
            .Where(r => r.Tweak.Compatibility?.RequiredGpuVendor == GpuVendor.Nvidia)
            .ToList();

        Assert.NotEmpty(nvidiaOnly);
        Assert.All(nvidiaOnly, r => Assert.Equal(skipped, r.Verdict == RecommendationVerdict.NotForYourHardware));
    }

    [Theory]
    [InlineData("valorant", true)]
    // Counter-Strike 2 has no kernel anti-cheat.
    [InlineData("cs2", false)]
    [InlineData(null, false)]
    public void AntiCheatSensitiveTweaksStayOffOnlyForKernelAntiCheatGames(string? gameId, bool keptDefault)
    {
        var sensitive = Recommend(Nvidia, 64, gameId is null ? [] : [gameId])
            .Where(r => r.Tweak.Compatibility?.AntiCheatSensitive == true)
            .ToList();

        Assert.NotEmpty(sensitive);
        foreach (var rec in sensitive)
        {
            Assert.Equal(keptDefault, rec.Verdict == RecommendationVerdict.KeepDefaultAntiCheat);
            // Without a known kernel anti-cheat game the tweak is offered, with the caveat that the
            // known-game list can miss titles.
            Assert.Equal(!keptDefault, rec.Reason.Contains("Our known-game list isn't exhaustive"));
        }
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(0.5, false)]
    public void RamAtOrBelowTheMinimumRefusesTheTweak(double ramAboveMinimum, bool refused)
    {
        var tweak = TweakCatalog.All.First(t => t.Compatibility?.MinRamGb is not null);
        var minRam = tweak.Compatibility!.MinRamGb!.Value;

        var rec = Recommend(Nvidia, minRam + ramAboveMinimum).Single(r => r.Tweak.Id == tweak.Id);

        Assert.Equal(refused, rec.Verdict == RecommendationVerdict.NotForYourHardware);
        if (refused)
            Assert.Contains("cost more memory", rec.Reason);
    }
}
