namespace BradaRo.Models;

/// <summary>
/// One "[code] label" line of a setting's option set.
/// </summary>
public sealed class BiosOption
{
    public required string Code { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Index of the option's line in the dump the setting was parsed from.
    /// </summary>
    public required int LineIndex { get; init; }
}
