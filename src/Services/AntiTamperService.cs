/*
 * Reports whether a debugger is attached to the current process, checking the managed
 * Debugger.IsAttached flag first and then the Win32 CheckRemoteDebuggerPresent call.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BradaRo.Services;

internal static class AntiTamperService
{
    [DllImport("kernel32.dll", EntryPoint = "CheckRemoteDebuggerPresent")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CheckRemoteDebuggerPresent(
        nint hProcess,
        [MarshalAs(UnmanagedType.Bool)] ref bool isDebuggerPresent);

    public static bool IsDebuggerPresent()
    {
        if (Debugger.IsAttached)
            return true;

        try
        {
            bool remotePresent = false;
            // The out flag is used only when the call itself succeeds; a failed call or an
            // exception falls through to false.
            if (CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref remotePresent))
                return remotePresent;
        }
        catch
        {
            // Fail open: a broken anti-tamper check must not lock a legitimate user out of the app.
        }

        return false;
    }
}
