using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace BradaRo.Services;

/// <summary>
/// Best-effort extras for the apps a boost stepped back: Windows' efficiency mode (EcoQoS), so
/// the scheduler favours the game's cores and clocks over theirs. While a boost runs its state is
/// kept on disk, so a session that crashed is undone at the next start.
/// </summary>
internal static class BoostSessionExtrasService
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BradaRo", "boost-extras-session.json");

    // Keeps the startup recovery and a boost's Apply/Restore from interleaving on the state file.
    private static readonly object StateLock = new();

    /// <summary>
    /// One process put into efficiency mode; the start time tells it apart from a later process
    /// that reused its pid.
    /// </summary>
    internal sealed record ThrottledProcess(int Pid, DateTime StartTimeUtc);

    /// <summary>
    /// What Apply changed, so that Restore undoes exactly that.
    /// </summary>
    internal sealed record ExtrasState(IReadOnlyList<ThrottledProcess> EfficiencyMode);

    private const uint ProcessSetInformation = 0x0200;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    // PROCESS_INFORMATION_CLASS.ProcessPowerThrottling
    private const int ProcessPowerThrottling = 4;
    private const uint PowerThrottlingCurrentVersion = 1;
    private const uint PowerThrottlingExecutionSpeed = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessInformation(SafeProcessHandle process, int processInformationClass,
        ref PROCESS_POWER_THROTTLING_STATE processInformation, int processInformationSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creationTime, out long exitTime,
        out long kernelTime, out long userTime);

    /// <summary>
    /// Puts every stepped-back process that can be opened into efficiency mode and records them.
    /// Processes that refuse (protected, exited) are skipped.
    /// </summary>
    public static (ExtrasState State, IReadOnlyList<string> Summaries) Apply(IEnumerable<int> steppedBackPids)
    {
        var throttled = new List<ThrottledProcess>();
        lock (StateLock)
        {
            foreach (var pid in steppedBackPids)
            {
                try
                {
                    using var handle = OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, pid);
                    if (handle.IsInvalid || !GetProcessTimes(handle, out var created, out _, out _, out _))
                        continue;
                    // The boost only steps back apps at Normal priority, so none of these is one
                    // that Task Manager's efficiency mode (which also sets Idle priority) already holds.
                    if (SetThrottling(handle, on: true))
                        throttled.Add(new ThrottledProcess(pid, DateTime.FromFileTimeUtc(created)));
                }
                catch
                {
                    // One process failing never stops the rest.
                }
            }

            var state = new ExtrasState(throttled);
            if (throttled.Count > 0)
                TryWriteState(state);

            var summaries = throttled.Count > 0
                ? new[] { $"efficiency mode on {throttled.Count} app(s)" }
                : [];
            return (state, summaries);
        }
    }

    /// <summary>
    /// Hands efficiency mode back to Windows for the recorded processes still running, then
    /// deletes the state file.
    /// </summary>
    public static void Restore(ExtrasState state)
    {
        lock (StateLock)
        {
            foreach (var entry in state.EfficiencyMode)
            {
                try
                {
                    using var handle = OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, entry.Pid);
                    if (handle.IsInvalid || !GetProcessTimes(handle, out var created, out _, out _, out _))
                        continue;
                    // A different start time means the pid now belongs to another process.
                    if (DateTime.FromFileTimeUtc(created) != entry.StartTimeUtc)
                        continue;
                    SetThrottling(handle, on: false);
                }
                catch
                {
                    // Exited or no longer accessible - nothing to restore.
                }
            }

            try
            {
                File.Delete(StatePath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Undoes the extras of a session that ended without Restore (crash, kill, power loss).
    /// Runs at startup; never throws.
    /// </summary>
    public static void RecoverStaleSessionIfAny()
    {
        lock (StateLock)
        {
            ExtrasState? state = null;
            try
            {
                if (!File.Exists(StatePath))
                    return;
                state = JsonSerializer.Deserialize<ExtrasState>(File.ReadAllText(StatePath));
            }
            catch
            {
                // An unreadable file is dropped below, with nothing to restore.
            }

            // Restore deletes the file too, so an unreadable one goes with an empty state.
            Restore(state?.EfficiencyMode is not null ? state : new ExtrasState([]));
        }
    }

    private static bool SetThrottling(SafeProcessHandle handle, bool on)
    {
        // On: EcoQoS for execution speed. Off: clear the control mask, which lets Windows manage
        // the process again instead of forcing it to full speed.
        var throttling = new PROCESS_POWER_THROTTLING_STATE
        {
            Version = PowerThrottlingCurrentVersion,
            ControlMask = on ? PowerThrottlingExecutionSpeed : 0,
            StateMask = on ? PowerThrottlingExecutionSpeed : 0,
        };
        return SetProcessInformation(handle, ProcessPowerThrottling, ref throttling,
            Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
    }

    private static void TryWriteState(ExtrasState state)
    {
        try
        {
            // The folder under CommonApplicationData may not exist on first boost.
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch
        {
            // Without the file only crash recovery is lost; the boost itself still restores.
        }
    }
}
