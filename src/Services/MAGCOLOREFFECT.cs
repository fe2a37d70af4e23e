/*
 * Holds 25 floats, marshalled inline as a fixed-length array for native calls.
 */
using System.Runtime.InteropServices;

namespace BradaRo.Services;

internal struct MAGCOLOREFFECT
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
    public float[] transform;
}
