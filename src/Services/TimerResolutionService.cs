using System.Globalization;
using System.Runtime.InteropServices;

namespace BradaRo.Services;

/// <summary>
/// Asks Windows for a finer system timer through ntdll. Windows keeps such a request only while
/// the requesting process lives, so the chosen value is saved and requested again at each app
/// start (App.OnStartup calls ReapplySaved).
/// </summary>
public static class TimerResolutionService
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BradaRo", "timer-resolution.txt");

    // Returned by a release when this process holds no request, which is the state Disable wants.
    private const int StatusTimerResolutionNotSet = unchecked((int)0xC0000245);

    /// <summary>The timer's current resolution in milliseconds, or null when Windows does not say.</summary>
    public static double? QueryCurrentResolutionMs()
    {
        // All three values are in units of 100 ns.
        return NtQueryTimerResolution(out _, out _, out uint current) == 0 ? current / 10_000.0 : null;
    }

    /// <summary>Whether the saved setting asks for the finer timer.</summary>
    public static bool IsEnabled() => File.Exists(StatePath);

    public static void Enable(int hundredNanoseconds)
    {
        Request(hundredNanoseconds);
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, hundredNanoseconds.ToString(CultureInfo.InvariantCulture));
    }

    public static void Disable()
    {
        int status = NtSetTimerResolution(0, false, out _);
        if (status != 0 && status != StatusTimerResolutionNotSet)
            throw new InvalidOperationException($"Windows refused to release the timer resolution (NTSTATUS 0x{status:X8}).");
        File.Delete(StatePath);
    }

    /// <summary>Requests the saved resolution again after a restart; does nothing when none is saved.</summary>
    public static void ReapplySaved()
    {
        try
        {
            if (File.Exists(StatePath)
                && int.TryParse(File.ReadAllText(StatePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int saved))
                Request(saved);
        }
        catch
        {
            // Best effort at startup; the Game Boost page still shows the real current value.
        }
    }

    private static void Request(int hundredNanoseconds)
    {
        int status = NtSetTimerResolution((uint)hundredNanoseconds, true, out _);
        if (status != 0)
            throw new InvalidOperationException($"Windows refused the timer resolution (NTSTATUS 0x{status:X8}).");
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint minimumResolution, out uint maximumResolution, out uint currentResolution);

    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desiredResolution, [MarshalAs(UnmanagedType.U1)] bool setResolution, out uint currentResolution);
}
