using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BradaRo.Services;

/// <summary>
/// CPU, GPU and RAM load from Windows' own counters, for HomeView's live chart. Each read returns
/// null when Windows could not give a value. The constructor does no slow work (HomeView makes the
/// monitor on the UI thread); the GPU counters are opened on the first GPU read.
/// </summary>
public sealed class SystemUsageMonitor : IDisposable
{
    // HomeView's timer can start a read while the previous one is still running; the lock keeps
    // them, and Dispose, from touching the samples and counters at the same time.
    private readonly object _lock = new();
    private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new(StringComparer.Ordinal);
    private PerformanceCounterCategory? _gpuEngineCategory;
    private ulong _lastIdle, _lastKernel, _lastUser;
    private bool _disposed;

    public SystemUsageMonitor()
    {
        // The first CPU read measures from here, so it already has an interval to compare against.
        if (GetSystemTimes(out var idle, out var kernel, out var user))
            (_lastIdle, _lastKernel, _lastUser) = (idle, kernel, user);
    }

    public double? ReadCpuPercent()
    {
        lock (_lock)
        {
            if (_disposed || !GetSystemTimes(out var idle, out var kernel, out var user))
                return null;

            // Kernel time includes idle time, so busy time is kernel + user - idle.
            ulong idleDelta = idle - _lastIdle;
            ulong totalDelta = (kernel - _lastKernel) + (user - _lastUser);
            (_lastIdle, _lastKernel, _lastUser) = (idle, kernel, user);

            if (totalDelta == 0) return null;
            return Math.Clamp((totalDelta - Math.Min(idleDelta, totalDelta)) * 100.0 / totalDelta, 0, 100);
        }
    }

    public double? ReadGpuPercent()
    {
        lock (_lock)
        {
            if (_disposed) return null;
            try
            {
                // Rate counters report 0 on their first sample, so the first read has no value yet.
                bool firstRead = _gpuEngineCategory is null;
                _gpuEngineCategory ??= new PerformanceCounterCategory("GPU Engine");

                // One instance exists per process and engine ("pid_1234_luid_..._engtype_3D"), so
                // the set changes as programs start and stop: new ones are opened, gone ones closed.
                var instances = _gpuEngineCategory.GetInstanceNames()
                    .Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .ToHashSet(StringComparer.Ordinal);

                foreach (var gone in _gpuCounters.Keys.Where(k => !instances.Contains(k)).ToList())
                {
                    _gpuCounters[gone].Dispose();
                    _gpuCounters.Remove(gone);
                }
                foreach (var instance in instances.Where(i => !_gpuCounters.ContainsKey(i)))
                    _gpuCounters[instance] = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, readOnly: true);

                double total = 0;
                foreach (var counter in _gpuCounters.Values)
                {
                    try
                    {
                        total += counter.NextValue();
                    }
                    catch (InvalidOperationException)
                    {
                        // The process exited between listing and reading; it is dropped next read.
                    }
                }
                // Several GPUs' 3D engines can add up to more than 100.
                return firstRead ? null : Math.Clamp(total, 0, 100);
            }
            catch
            {
                return null;
            }
        }
    }

    public double? ReadRamPercent()
    {
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0)
            return null;
        return (status.ullTotalPhys - status.ullAvailPhys) * 100.0 / status.ullTotalPhys;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var counter in _gpuCounters.Values)
                counter.Dispose();
            _gpuCounters.Clear();
        }
    }

    // FILETIME values are read as 64-bit counts of 100 ns.
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
}
