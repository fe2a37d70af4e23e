using BradaRo.Models;

namespace BradaRo.Services;

/// <summary>
/// Result of the rule engine for one tweak.
/// </summary>
public sealed class TweakRecommendation
{
    /// <summary>
    /// Tweak, verdict and reason must all be set at creation and cannot change afterwards.
    /// </summary>
    public required Tweak Tweak { get; init; }
    public required RecommendationVerdict Verdict { get; init; }
    /// <summary>
    /// Short user-facing reason shown under the description on the card.
    /// </summary>
    public required string Reason { get; init; }
}
