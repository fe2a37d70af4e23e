namespace BradaRo.Audio;

/// <summary>Gains in dB for the bass, mid and treble bands.</summary>
public sealed record EqualizerPreset(string Name, double BassDb, double MidsDb, double TrebleDb)
{
    /// <summary>
    /// All gains are zero, so the equalizer leaves the signal unchanged.
    /// </summary>
    public static EqualizerPreset Flat => new("Flat", 0, 0, 0);
    /// <summary>
    /// Cuts bass by 4 dB and raises mids by 3 dB and treble by 2 dB.
    /// </summary>
    public static EqualizerPreset Footsteps => new("Footsteps", -4, 3, 2);
}
