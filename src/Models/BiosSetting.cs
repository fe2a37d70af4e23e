namespace BradaRo.Models;

/// <summary>
/// One "Setup Question" block of a SCEWIN dump: either a list of options or a value.
/// </summary>
public sealed class BiosSetting
{
    public required string Question { get; init; }
    public string? HelpText { get; init; }
    public required BiosSettingKind Kind { get; init; }
    /// <summary>
    /// Empty for a Value setting.
    /// </summary>
    public List<BiosOption> Options { get; init; } = [];
    /// <summary>
    /// -1 while no option line carries the star.
    /// </summary>
    public int SelectedOptionIndex { get; set; } = -1;
    /// <summary>
    /// The dump line holding "Value =&lt;...&gt;"; -1 for an Options setting.
    /// </summary>
    public int ValueLineIndex { get; init; } = -1;
    public string CurrentValue { get; set; } = "";
}
