/*
 * Runs each interleaved stereo frame through three chained biquad filters: a low shelf at 180 Hz,
 * a peak at 1800 Hz and a high shelf at 5000 Hz. It then clamps the result to [-1, 1]. SetPreset
 * copies a preset's three gains into the filters, which recompute their coefficients at once but
 * keep their per-channel history, so presets can change between buffers without a reset.
 */
using System;

namespace BradaRo.Audio;

/// <summary>Processes interleaved float stereo frames through low shelf, peaking and high shelf bands.</summary>
public sealed class ThreeBandEqualizer
{
    private readonly Biquad _low;
    private readonly Biquad _mid;
    private readonly Biquad _high;

    public ThreeBandEqualizer(int sampleRate = 48_000)
    {
        // Rates below 8000 are rejected. Every band starts at 0 dB, which leaves audio unchanged
        // until a preset is set.
        if (sampleRate < 8000) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _low = Biquad.LowShelf(sampleRate, 180, 0, 0);
        _mid = Biquad.Peaking(sampleRate, 1800, 0, 1.0);
        _high = Biquad.HighShelf(sampleRate, 5000, 0, 0);
    }

    public void SetPreset(EqualizerPreset preset)
    {
        _low.GainDb = preset.BassDb;
        _mid.GainDb = preset.MidsDb;
        _high.GainDb = preset.TrebleDb;
    }

    public void Process(Span<float> interleavedStereo)
    {
        // An odd length would leave a left sample with no right partner.
        if ((interleavedStereo.Length & 1) != 0) throw new ArgumentException("Stereo buffer must contain pairs of samples.");
        for (var offset = 0; offset < interleavedStereo.Length; offset += 2)
        {
            // Channel index 0 or 1 selects a separate history inside each filter, so left and
            // right never share state.
            var left = _high.Process(_mid.Process(_low.Process(interleavedStereo[offset], 0), 0), 0);
            var right = _high.Process(_mid.Process(_low.Process(interleavedStereo[offset + 1], 1), 1), 1);
            // Boosts can push samples past full scale, so they are limited to the range [-1, 1].
            interleavedStereo[offset] = Math.Clamp(left, -1, 1);
            interleavedStereo[offset + 1] = Math.Clamp(right, -1, 1);
        }
    }

    private sealed class Biquad
    {
        private readonly double _sampleRate;
        private readonly double _frequency;
        private readonly double _slope;
        /// <summary>
        /// 0 is the low shelf, 1 peaking and 2 the high shelf; Recalculate branches on this value.
        /// </summary>
        private readonly int _kind;
        private double _b0, _b1, _b2, _a1, _a2, _gainDb;
        /// <summary>
        /// These hold the two previous inputs and outputs for each channel, indexed 0 for left and
        /// 1 for right.
        /// </summary>
        private readonly double[] _x1 = new double[2], _x2 = new double[2], _y1 = new double[2], _y2 = new double[2];

        private Biquad(double sampleRate, double frequency, int kind, double slope)
        {
            _sampleRate = sampleRate; _frequency = frequency; _kind = kind; _slope = slope; Recalculate();
        }

        public double GainDb
        {
            get => _gainDb;
            // Coefficients are rebuilt on every assignment, while the stored history is left as it
            // is.
            set { _gainDb = value; Recalculate(); }
        }

        /// <summary>
        /// The initializer assigns GainDb, so coefficients are computed once in the constructor and
        /// again for the given gain.
        /// </summary>
        public static Biquad LowShelf(double sr, double f, double gain, double slope) => new(sr, f, 0, slope) { GainDb = gain };
        public static Biquad Peaking(double sr, double f, double gain, double q) => new(sr, f, 1, q) { GainDb = gain };
        public static Biquad HighShelf(double sr, double f, double gain, double slope) => new(sr, f, 2, slope) { GainDb = gain };

        public float Process(float sample, int channel)
        {
            var y = _b0 * sample + _b1 * _x1[channel] + _b2 * _x2[channel] - _a1 * _y1[channel] - _a2 * _y2[channel];
            _x2[channel] = _x1[channel]; _x1[channel] = sample;
            _y2[channel] = _y1[channel]; _y1[channel] = y;
            return (float)y;
        }

        private void Recalculate()
        {
            // Converts gain to an amplitude factor: +6 dB gives A ≈ 1.41, and 0 dB gives exactly
            // 1.
            var A = Math.Pow(10, _gainDb / 40);
            var w0 = 2 * Math.PI * _frequency / _sampleRate;
            var cos = Math.Cos(w0); var sin = Math.Sin(w0);
            // Shelf slopes below 0.01, including the 0 the constructor passes, are raised to 0.01
            // before the division.
            var alpha = _kind == 1 ? sin / (2 * _slope) : sin / 2 * Math.Sqrt((A + 1 / A) * (1 / Math.Max(_slope, 0.01) - 1) + 2);
            var twoSqrtAAlpha = 2 * Math.Sqrt(A) * alpha;
            double b0, b1, b2, a0, a1, a2;
            if (_kind == 1) // Peaking EQ (Audio EQ Cookbook): +gainDb at w0, bandwidth set by Q
            {
                b0 = 1 + alpha * A; b1 = -2 * cos; b2 = 1 - alpha * A;
                a0 = 1 + alpha / A; a1 = -2 * cos; a2 = 1 - alpha / A;
            }
            else
            {
                // Sign 1 gives the low shelf and -1 the high shelf. At 0 dB, A = 1 makes the
                // numerator and denominator terms equal (for example b1 = a1 = -4·cos), so the
                // band is flat.
                var sign = _kind == 0 ? 1 : -1;
                b0 = A * (A + 1 - sign * (A - 1) * cos + twoSqrtAAlpha);
                b1 = sign * 2 * A * (A - 1 - sign * (A + 1) * cos);
                b2 = A * (A + 1 - sign * (A - 1) * cos - twoSqrtAAlpha);
                a0 = A + 1 + sign * (A - 1) * cos + twoSqrtAAlpha;
                a1 = -sign * 2 * (A - 1 + sign * (A + 1) * cos);
                a2 = A + 1 + sign * (A - 1) * cos - twoSqrtAAlpha;
            }
            // Dividing by a0 means Process never needs the a0 term.
            _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
        }
    }
}
