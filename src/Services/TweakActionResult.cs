using BradaRo.Models;

namespace BradaRo.Services;

public sealed class TweakActionResult
{
    public required bool Success { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// What ApplyWithConflicts did: the apply's own outcome and the conflicting tweaks it turned off first.
/// </summary>
public sealed class TweakApplyResult
{
    public required TweakActionResult Outcome { get; init; }
    public required IReadOnlyList<Tweak> AutoRevertedConflicts { get; init; }
}
