/*
 * Decides, for every tweak in TweakCatalog.All, whether to recommend it on this PC and gives a
 * reason. GetRecommendations first gathers a few facts: whether any selected game is listed with
 * kernel-level anti-cheat, the GPU vendor guessed from SystemInfo.GpuName, whether a battery is
 * present, and total RAM. It then runs each tweak through an ordered chain of checks, and the
 * first check that matches sets the verdict. The result holds exactly one TweakRecommendation per
 * catalog entry, in catalog order, each with a reason string for the user.
 */
using System.Collections.Generic;
using System.Linq;
using BradaRo.Data;
using BradaRo.Models;

namespace BradaRo.Services;

public static class AiRecommendationService
{
    /// <summary>Curated list of commonly-played games, with whether they ship a kernel-level anti-cheat - the one fact in this
    /// list that genuinely depends on which game somebody picked, and which can't be inferred from anything else about them.</summary>
    public static readonly IReadOnlyList<KnownGame> KnownGames =
    [
        new("valorant", "Valorant", HasKernelAntiCheat: true),
        new("fortnite", "Fortnite", HasKernelAntiCheat: true),
        new("league", "League of Legends", HasKernelAntiCheat: true),
        new("apex", "Apex Legends", HasKernelAntiCheat: true),
        new("pubg", "PUBG: Battlegrounds", HasKernelAntiCheat: true),
        new("r6", "Rainbow Six Siege", HasKernelAntiCheat: true),
        new("destiny2", "Destiny 2", HasKernelAntiCheat: true),
        new("cs2", "Counter-Strike 2", HasKernelAntiCheat: false),
        new("other", "Other / none of these", HasKernelAntiCheat: false),
    ];

    /// <summary>
    /// Matches vendor keywords anywhere in the name, ignoring case, in the order NVIDIA, AMD,
    /// Intel. A name that contains keywords for two vendors goes to whichever check comes first,
    /// and a null, blank or unrecognized name yields null.
    /// </summary>
    public static GpuVendor? DetectGpuVendor(string gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName))
            return null;
        if (gpuName.Contains("NVIDIA", System.StringComparison.OrdinalIgnoreCase) || gpuName.Contains("GeForce", System.StringComparison.OrdinalIgnoreCase))
            return GpuVendor.Nvidia;
        if (gpuName.Contains("AMD", System.StringComparison.OrdinalIgnoreCase) || gpuName.Contains("Radeon", System.StringComparison.OrdinalIgnoreCase))
            return GpuVendor.Amd;
        if (gpuName.Contains("Intel", System.StringComparison.OrdinalIgnoreCase))
            return GpuVendor.Intel;
        return null;
    }

    /// <summary>
    /// Queries WMI for Win32_Battery instances and takes the first one found as proof of a battery.
    /// No instances, or any exception from the query, reads as no battery.
    /// </summary>
    public static bool DetectHasBattery()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Battery");
            using var results = searcher.Get();
            foreach (System.Management.ManagementBaseObject _ in results)
                return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    public static IReadOnlyList<TweakRecommendation> GetRecommendations(
        IReadOnlySet<string> selectedGameIds,
        TweakService tweakService)
    {
        // Ids in selectedGameIds that are not in KnownGames are ignored, so picking only unlisted
        // games, or none at all, leaves this false.
        bool hasKernelAntiCheat = KnownGames.Any(g => selectedGameIds.Contains(g.Id) && g.HasKernelAntiCheat);
        var gpuVendor = DetectGpuVendor(SystemInfo.GpuName);
        bool onLaptop = DetectHasBattery();
        double ramGb = SystemInfo.RamTotalGb;

        // The checks below run in a fixed order, and the first that matches decides: already
        // enabled, wrong GPU vendor, anti-cheat conflict, too little RAM, battery, then the
        // risk-based verdicts. Reordering them changes which reason a user sees when several
        // apply.
        var results = new List<TweakRecommendation>();
        foreach (var tweak in TweakCatalog.All)
        {
            if (tweakService.IsEnabled(tweak.Id))
            {
                results.Add(new TweakRecommendation
                {
                    Tweak = tweak,
                    Verdict = RecommendationVerdict.AlreadyOn,
                    Reason = "Already enabled on this PC.",
                });
                continue;
            }

            var compatibility = tweak.Compatibility;

            // A tweak with null Compatibility skips every hardware check. When the vendor could
            // not be detected (null), any vendor requirement counts as a mismatch.
            if (compatibility?.RequiredGpuVendor is { } requiredVendor && gpuVendor != requiredVendor)
            {
                results.Add(new TweakRecommendation
                {
                    Tweak = tweak,
                    Verdict = RecommendationVerdict.NotForYourHardware,
                    Reason = $"Only applies to {requiredVendor} GPUs - your hardware is a different vendor.",
                });
                continue;
            }

            // The caveat is added to anti-cheat-sensitive tweaks only when no listed kernel
            // anti-cheat game was picked, because the list cannot cover every game. When such a
            // game was picked, the next check rules the tweak out instead.
            bool hasCaveat = compatibility?.AntiCheatSensitive == true && !hasKernelAntiCheat;
            if (compatibility?.AntiCheatSensitive == true && hasKernelAntiCheat)
            {
                results.Add(new TweakRecommendation
                {
                    Tweak = tweak,
                    Verdict = RecommendationVerdict.KeepDefaultAntiCheat,
                    Reason = "Leave this on - the game you picked needs this protection just to launch.",
                });
                continue;
            }

            // The comparison is inclusive: with MinRamGb 16 and 16 GB installed the tweak is still
            // rejected, and only more RAM passes. The reason rounds RAM to a whole number, so 15.8
            // GB prints as 16GB.
            if (compatibility?.MinRamGb is { } minRam && ramGb <= minRam)
            {
                results.Add(new TweakRecommendation
                {
                    Tweak = tweak,
                    Verdict = RecommendationVerdict.NotForYourHardware,
                    Reason = $"At {ramGb:0}GB RAM, this would cost more memory than it's worth.",
                });
                continue;
            }

            if (compatibility?.LaptopCaution == true && onLaptop)
            {
                results.Add(new TweakRecommendation
                {
                    Tweak = tweak,
                    Verdict = RecommendationVerdict.NotForYourHardware,
                    Reason = "Battery detected - this noticeably shortens unplugged battery life.",
                });
                continue;
            }

            string caveat = hasCaveat
                ? " Our known-game list isn't exhaustive - if you play anything else with kernel-level anti-cheat (Vanguard, EAC, BattlEye), leave this on."
                : "";

            // Advanced tweaks get their own verdict even after passing every check above. Without
            // an FPS estimate the text falls back to "a real gain".
            if (tweak.Risk == TweakRisk.Advanced)
            {
                string fpsText = tweak.FpsImpactPercent is double advancedFps ? $"~{advancedFps:0.#}% FPS" : "a real gain";
                results.Add(new TweakRecommendation
                {
                    Tweak = tweak,
                    Verdict = RecommendationVerdict.AdvancedCaution,
                    Reason = "Biggest gain in this list: " + fpsText + ". It turns off a real Windows protection, " +
                             "so you'll be asked to confirm the full warning before it applies." + caveat,
                });
            }
            else
            {
                // Any risk level other than Safe or Advanced falls through to
                // ConsiderCaution.
                bool bestPick = tweak.Risk == TweakRisk.Safe;
                // The estimate is printed with at most one decimal, so 12.34 shows as ~12.3% FPS
                // and 5.0 as ~5%.
                string reason = tweak.FpsImpactPercent is double fps
                    ? $"Safe for your hardware. Estimated impact: ~{fps:0.#}% FPS.{caveat}"
                    : "Safe for your hardware and setup." + caveat;
                results.Add(new TweakRecommendation
                {
                    Tweak = tweak,
                    Verdict = bestPick ? RecommendationVerdict.Recommended : RecommendationVerdict.ConsiderCaution,
                    Reason = reason,
                });
            }
        }
        return results;
    }
}
