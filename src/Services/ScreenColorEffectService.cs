using System.Runtime.InteropServices;

namespace BradaRo.Services;

/// <summary>
/// Tints the whole screen through the Magnification API's full-screen colour effect. The effect
/// belongs to this process's magnifier run-time, so it lasts while the app runs and Shutdown
/// removes it.
/// </summary>
public static class ScreenColorEffectService
{
    // Rec. 709 luminance weights: the grey that full desaturation lands on.
    private const double LumR = 0.2126;
    private const double LumG = 0.7152;
    private const double LumB = 0.0722;

    private static readonly object Gate = new();
    private static bool _initialized;

    [DllImport("Magnification.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MagInitialize();

    [DllImport("Magnification.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MagUninitialize();

    [DllImport("Magnification.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MagSetFullscreenColorEffect([In] ref MAGCOLOREFFECT pEffect);

    /// <summary>
    /// Saturation is a factor (1 unchanged, 0 grey, 2 doubled); hue turns every colour about the
    /// grey axis by that many degrees. Throws when Windows refuses the effect.
    /// </summary>
    public static void Apply(double saturation, double hueDegrees)
    {
        lock (Gate)
        {
            if (!_initialized)
            {
                if (!MagInitialize())
                    throw new InvalidOperationException("Windows' magnifier could not be started, so the screen colors cannot be changed.");
                _initialized = true;
            }
            SetEffect(BuildMatrix(saturation, hueDegrees),
                "Windows refused the screen color effect (it needs Windows 8 or later and the 64-bit app).");
        }
    }

    /// <summary>
    /// Back to the identity matrix. Never throws (AccessGrantRevoker relies on that); without an
    /// initialised run-time this process has no effect on screen to remove.
    /// </summary>
    public static void Disable()
    {
        lock (Gate)
        {
            if (!_initialized) return;
            try { SetEffect(BuildMatrix(1, 0), "The screen color effect could not be turned off."); }
            catch { }
        }
    }

    /// <summary>App exit: clears the effect and releases the magnifier run-time.</summary>
    public static void Shutdown()
    {
        lock (Gate)
        {
            if (!_initialized) return;
            try { SetEffect(BuildMatrix(1, 0), "The screen color effect could not be turned off."); }
            catch { }
            MagUninitialize();
            _initialized = false;
        }
    }

    private static void SetEffect(float[] matrix, string failureMessage)
    {
        var effect = new MAGCOLOREFFECT { transform = matrix };
        if (!MagSetFullscreenColorEffect(ref effect))
            throw new InvalidOperationException(failureMessage);
    }

    /// <summary>
    /// The 5x5 matrix, row-major, in the Magnification API's layout: row = input channel
    /// (R, G, B, A, constant), column = output channel. Saturation first, then the hue turn.
    /// </summary>
    internal static float[] BuildMatrix(double saturation, double hueDegrees)
    {
        double[] lum = [LumR, LumG, LumB];

        // Saturation (out = S·in): a blend of the luminance grey and the colour itself.
        var s = new double[3, 3];
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
                s[row, col] = (1 - saturation) * lum[col] + (row == col ? saturation : 0);

        // Rotation about the grey axis k = (1,1,1)/√3 (Rodrigues): cos·I + (1−cos)·k·kᵀ + sin·[k]×.
        // At +120° red becomes green, the direction the rainbow track runs.
        double theta = hueDegrees * Math.PI / 180;
        double cos = Math.Cos(theta), sin = Math.Sin(theta);
        double third = (1 - cos) / 3, skew = sin / Math.Sqrt(3);
        double[,] h =
        {
            { cos + third, third - skew, third + skew },
            { third + skew, cos + third, third - skew },
            { third - skew, third + skew, cos + third },
        };

        var matrix = new float[25];
        for (int output = 0; output < 3; output++)
            for (int input = 0; input < 3; input++)
            {
                double sum = 0;
                for (int k = 0; k < 3; k++)
                    sum += h[output, k] * s[k, input];
                // Transposed: the API's rows are inputs.
                matrix[input * 5 + output] = (float)sum;
            }
        matrix[3 * 5 + 3] = 1; // alpha unchanged
        matrix[4 * 5 + 4] = 1;
        return matrix;
    }
}
