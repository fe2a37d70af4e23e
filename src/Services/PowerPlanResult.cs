/*
 * Result of a power plan call: success, optional error, and the active scheme's name and GUID.
 */
using BradaRo.Models;

namespace BradaRo.Services;

public sealed class PowerPlanResult
{
    public required bool Success { get; init; }
    public string? Error { get; init; }
    public string? ActiveSchemeName { get; init; }
    public string? ActiveSchemeGuid { get; init; }
}
