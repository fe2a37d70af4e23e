namespace BradaRo.Models;

/// <summary>
/// One app card on the Apps page; Id is what AppOptimizeService.Optimize takes.
/// </summary>
public sealed class AppOptimizeEntry
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string LogoKey { get; init; }
    public required string Description { get; init; }
}
