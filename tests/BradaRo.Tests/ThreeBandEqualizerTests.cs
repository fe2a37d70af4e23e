/*
 * Runs synthetic interleaved stereo sine tones at 48 kHz through ThreeBandEqualizer. Output is
 * compared with the input either sample by sample or by settled left-channel RMS. Every test
 * builds its own equalizer, so no filter state carries over between tests.
 */
using BradaRo.Audio;

namespace BradaRo.Tests;

public class ThreeBandEqualizerTests
{
    private const int SampleRate = 48_000;

    private static float[] StereoTone(double leftHz, double rightHz, double amplitude, int frames)
    {
        // Frame i is stored with left at index 2i and right at 2i+1, the layout that Process
        // expects.
        var buffer = new float[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            buffer[2 * i] = (float)(amplitude * Math.Sin(2 * Math.PI * leftHz * i / SampleRate));
            buffer[2 * i + 1] = (float)(amplitude * Math.Sin(2 * Math.PI * rightHz * i / SampleRate));
        }
        return buffer;
    }

    // Left channel only, skipping the first quarter second while the filters settle.
    private static double SettledRms(float[] interleaved)
    {
        // The skip is 12 000 frames. For the one-second Footsteps tones that leaves 36 000 frames
        // to measure.
        int skip = SampleRate / 4;
        double sum = 0;
        int count = 0;
        for (int i = skip; i < interleaved.Length / 2; i++)
        {
            sum += interleaved[2 * i] * (double)interleaved[2 * i];
            count++;
        }
        return Math.Sqrt(sum / count);
    }

    [Fact]
    public void Flat_LeavesAStereoSignalUnchanged()
    {
        var eq = new ThreeBandEqualizer(SampleRate);
        eq.SetPreset(EqualizerPreset.Flat);
        // Using different frequencies on the two channels means a swapped or mixed channel shows
        // up as a sample mismatch.
        var input = StereoTone(100, 3000, 0.8, SampleRate / 10);
        var output = (float[])input.Clone();

        eq.Process(output);

        for (int i = 0; i < input.Length; i++)
            Assert.Equal(input[i], output[i], 1e-5f);
    }

    // Footsteps cuts the bass shelf and lifts the 1800 Hz peak.
    [Theory]
    [InlineData(1800.0, true)]
    [InlineData(100.0, false)]
    public void Footsteps_LiftsStepsAndCutsRumble(double frequency, bool louder)
    {
        var eq = new ThreeBandEqualizer(SampleRate);
        eq.SetPreset(EqualizerPreset.Footsteps);
        // Amplitude low enough that the boost never reaches the clamp.
        var input = StereoTone(frequency, frequency, 0.25, SampleRate);
        var output = (float[])input.Clone();

        eq.Process(output);

        // The bounds are about +1.6 dB for 1.2 and -0.9 dB for 0.9. Both channels carry the same
        // tone, so the left channel stands for both.
        double ratio = SettledRms(output) / SettledRms(input);
        if (louder) Assert.True(ratio > 1.2, $"gain ratio {ratio}");
        else Assert.True(ratio < 0.9, $"gain ratio {ratio}");
    }

    [Fact]
    public void Process_RefusesAnOddNumberOfSamples()
    {
        var eq = new ThreeBandEqualizer(SampleRate);

        // Three samples cannot be split into left and right pairs.
        Assert.Throws<ArgumentException>(() => eq.Process(new float[3]));
    }
}
