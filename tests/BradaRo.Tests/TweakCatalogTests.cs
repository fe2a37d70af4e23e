/*
 * Checks TweakCatalog.All against id lists that are copied by hand from the views. The ids must be
 * unique and present, and each must be flagged to match how the views use it: not premium, not
 * hidden, in the right category, and with a warning where one is needed. The ById lookup is built
 * once and shared by every test that needs a tweak's properties. If a view changes its list, the
 * copy here must be updated as well.
 */
using BradaRo.Data;
using BradaRo.Models;

namespace BradaRo.Tests;

/// <summary>
/// The views that name these ids are WPF types, which the tests must not load, so their lists are
/// repeated here.
/// </summary>
public class TweakCatalogTests
{
    // AiAssistantView.PlainExplanations keys.
    private static readonly string[] ExplainedIds =
    [
        "gamedvr", "hags", "hvci", "dwm", "dma-remapping", "background-apps", "background-priorities", "game-mode",
        "notifications", "xbox-services", "uac", "windows-update", "ntfs", "foreground-boost", "isolate-system-services",
        "latency-tolerance", "fault-tolerant-heap", "io-operations-monitoring", "bluetooth", "wifi", "printing", "memory",
        "kernel", "mitigations", "mpo-fso", "bcdedit-core", "bcdedit-timer", "mmcss", "dpc-scheduling", "iommu",
        "transition-latency", "display-power-savings", "hdcp", "node-latency", "preemption", "contiguous-memory",
        "hd-audio-d3cold", "aspm", "p0-state", "nvidia-disable-logging", "nvidia-telemetry", "tdr", "msi-mode",
        "mouse-acceleration", "ctfmon", "keyboard-repeat-rate", "keyboard-repeat-delay", "filter-keys",
        "kernel-input-logging", "mouse-smoothing", "usb-power-savings", "bbr2-congestion-control", "nagle-algorithm",
        "receive-side-scaling", "network-throttling-index", "netbios", "ethernet-advanced", "adapter-priority",
        "network-tracking", "gpu-energy-driver", "autologgers", "core-telemetry", "error-reporting", "energy-logging",
        "menu-show-delay", "show-file-extensions", "transparency-effects", "classic-context-menu", "dark-mode",
        "explorer-gallery-home", "show-hidden-files", "compact-view",
    ];

    // GameBoostView.PowerPresetIds.
    private static readonly string[] PowerPresetIds =
    [
        "game-mode", "gamedvr", "mouse-acceleration", "network-throttling-index", "nagle-algorithm", "notifications",
        "bbr2-congestion-control", "background-apps", "mmcss",
    ];

    // GameBoostView's per-game extras.
    private static readonly string[] PerGameIds = ["valorant-priority-boost", "cs2-priority-boost"];

    // AdvancedView.RecommendedIds.
    private static readonly string[] RecommendedIds =
        ["mouse-acceleration", "mouse-smoothing", "keyboard-repeat-rate", "keyboard-repeat-delay"];

    /// <summary>
    /// ToDictionary throws on a repeated id, so a duplicate in the catalog can break every test
    /// that reads ById. IdsAreUnique checks the catalog without going through it.
    /// </summary>
    private static readonly Dictionary<string, Tweak> ById = TweakCatalog.All.ToDictionary(t => t.Id);

    [Fact]
    public void IdsAreUnique()
    {
        // Grouping by id yields each repeated id once, so the failure message names every
        // duplicate.
        var duplicates = TweakCatalog.All.GroupBy(t => t.Id).Where(g => g.Count() > 1).Select(g => g.Key);
        Assert.Empty(duplicates);
    }

    [Fact]
    public void EveryIdTheViewsNameIsInTheCatalog()
    {
        // The lists overlap, for example on "game-mode" and "mouse-acceleration", so Distinct
        // reports each missing id only once.
        var missing = ExplainedIds.Concat(PowerPresetIds).Concat(PerGameIds).Concat(RecommendedIds)
            .Distinct()
            .Where(id => !ById.ContainsKey(id));
        Assert.Empty(missing);
    }

    [Fact]
    public void TweaksAppliedWithoutALockCheckAreNotPremium()
    {
        // ById[id] throws for an id that is not in the catalog. In that case
        // EveryIdTheViewsNameIsInTheCatalog gives the clearer failure.
        var premium = PowerPresetIds.Concat(RecommendedIds).Concat(PerGameIds).Where(id => ById[id].IsPremium);
        Assert.Empty(premium);
    }

    [Fact]
    public void OnlyThePerGameExtrasAreHiddenFromTheTweakLists()
    {
        // Both sides are sorted, so the sequence comparison ignores catalog order. A hidden tweak
        // missing from PerGameIds, or the reverse, fails the test.
        var hidden = TweakCatalog.All.Where(t => t.HiddenFromTweaksList).Select(t => t.Id).Order();
        Assert.Equal(PerGameIds.Order(), hidden);
    }

    [Fact]
    public void RecommendedIdsAreInputTweaks()
    {
        // AdvancedView lists only Input tweaks, so a recommended id in another category has no row.
        Assert.All(RecommendedIds, id => Assert.Equal(TweakCategory.Input, ById[id].Category));
    }

    [Fact]
    public void AdvancedTweaksCarryAWarning()
    {
        // The views ask for confirmation only when an Advanced tweak has a warning to show.
        var unwarned = TweakCatalog.All.Where(t => t.Risk == TweakRisk.Advanced && string.IsNullOrWhiteSpace(t.Warning));
        // Selecting the ids makes a failure list exactly which Advanced tweaks lack a warning.
        Assert.Empty(unwarned.Select(t => t.Id));
    }
}
