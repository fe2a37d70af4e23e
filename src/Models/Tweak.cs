namespace BradaRo.Models;

/// <summary>
/// One setting the app can apply and revert. Actions run in order on apply and back to Windows'
/// defaults on revert.
/// </summary>
public sealed class Tweak
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required TweakCategory Category { get; init; }
    public TweakRisk Risk { get; init; }
    /// <summary>
    /// Shown for confirmation before an Advanced tweak applies.
    /// </summary>
    public string? Warning { get; init; }
    public bool IsPremium { get; init; }
    public TweakCompatibility? Compatibility { get; init; }
    public double? FpsImpactPercent { get; init; }
    /// <summary>
    /// Applied only by Game Boost, never listed on a tweaks page.
    /// </summary>
    public bool HiddenFromTweaksList { get; init; }
    public bool RequiresRestart { get; init; }
    /// <summary>
    /// Ids turned off before this one applies, because both change the same setting.
    /// </summary>
    public IReadOnlyList<string> ConflictsWith { get; init; } = [];
    public required IReadOnlyList<TweakAction> Actions { get; init; }
}

/// <summary>
/// Hardware and game facts that decide whether a tweak suits this machine.
/// </summary>
public sealed class TweakCompatibility
{
    public GpuVendor? RequiredGpuVendor { get; init; }
    /// <summary>
    /// Kernel anti-cheats refuse to start while this tweak is on.
    /// </summary>
    public bool AntiCheatSensitive { get; init; }
    /// <summary>
    /// At or below this much RAM the tweak costs more than it gains.
    /// </summary>
    public double? MinRamGb { get; init; }
    public bool LaptopCaution { get; init; }
}
