using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace BradaRo.Services;

/// <summary>
/// Launches an installed game (optionally through its launcher protocol), waits for it
/// to actually start, then switches the Windows power plan to Ultimate Performance
/// and restores Balanced the moment that game process exits or the timeout elapses -
/// see <see cref="PowerPlanService.IsUltimatePerformanceActive"/>.
/// </summary>
internal static class GameOptimizationService
{
    /// <summary>
    /// Budget for a normal launch; a Riot game launched into an already-open client gets
    /// ManualAssistTimeout instead, since the user still has to press Play.
    /// </summary>
    private static readonly TimeSpan WatchTimeout = TimeSpan.FromMinutes(3);

    // Used to tell whether Riot Client is already open when a Riot game is launched.
    private static readonly string[] RiotClientProcessNames =
        ["RiotClientServices", "Riot Client", "RiotClientCrashHandler"];

    // Serializes every mutation of _activeBoost and everything it implies - the process
    // priority changes, the bloat close, the audio mutes and the boost extras.
    private static readonly SemaphoreSlim BoostGate = new(1, 1);
    /// <summary>
    /// Non-null only between a successful BeginProcessBoostAsync and the next End or exit restore;
    /// read and written only while BoostGate is held.
    /// </summary>
    private static BoostState? _activeBoost;

    // Processes whose priority is never lowered during a boost: system processes,
    // launchers, security software, anti-cheat helpers, capture and voice tools.
    private static readonly HashSet<string> NeverDeprioritize = new(StringComparer.OrdinalIgnoreCase)
    {
        "BradaRo", "explorer", "dwm", "csrss", "wininit", "winlogon", "services",
        "lsass", "svchost", "smss", "audiodg", "system", "registry", "fontdrvhost",
        "sihost", "ctfmon", "steam", "steamwebhelper", "steamservice",
        "epicgameslauncher", "epicwebhelper", "riotclientservices", "riotclientux",
        "riotclientcrashhandler", "msmpeng", "nissrv", "securityhealthservice",
        "securityhealthsystray", "avastui", "avastsvc", "avast", "avgui", "avgsvc",
        "mbamservice", "mbamtray", "ekrn", "egui", "mcshield", "mcuimgr",
        "windefend", "vgc", "vgtray", "easyanticheat", "easyanticheat_eos",
        "beservice", "battleye", "faceitclient", "faceitservice", "obs64", "obs32",
        "streamlabs obs", "nvidia share", "nvsphelper64", "discord", "discordptb",
        "discordcanary",
    };

    // Specific known-bloat processes with no game-side dependency - closed outright
    // (only this exact list, never a heuristic).
    private static readonly HashSet<string> KnownBloatProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OneDrive", "Dropbox", "Box", "GoogleDriveFS", "GoogleUpdate",
        "MicrosoftEdgeUpdate", "jusched", "AdobeARM", "AdobeUpdateService", "CCXProcess",
        "CCLibrary", "CoreSync", "AdobeIPCBroker", "OfficeC2RClient", "iTunesHelper",
        "SkypeBackgroundHost", "Widgets", "WidgetService", "PhoneExperienceHost",
        "YourPhone",
    };

    // Browsers whose audio sessions get muted during a boost.
    private static readonly HashSet<string> MutableAppProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi",
    };

    /// <summary>
    /// Undocumented native call; its NTSTATUS return value is ignored, so a refused I/O priority
    /// change fails silently.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtSetInformationProcess(IntPtr processHandle, int processInformationClass, ref int processInformation, int processInformationLength);

    /// <summary>
    /// Information class for process I/O priority, passed with a 4-byte int as the value.
    /// </summary>
    private const int ProcessInformationClassIoPriority = 0x21;

    // I/O priority applied to the game process itself.
    private const int IoPriorityHigh = 3;

    public static async Task RunAsync(InstalledGame game, IProgress<GameOptimizationStatus> progress,
        CancellationToken cancellationToken = default)
    {
        var target = game.LaunchTarget;
        if (target is null)
        {
            progress.Report(new GameOptimizationStatus(GameOptimizationPhase.Failed,
                $"{game.Name} can't be launched from here yet."));
            return;
        }

        // Captured before anything is changed so the restore can tell whether Ultimate Performance
        // was already the user's own plan.
        var priorPlan = PowerPlanService.GetActiveScheme();

        // When Riot Client is already running, launching a Riot game just brings it forward.
        var riotAlreadyRunning = game.Source == "Riot Client"
            && RiotClientProcessNames.Any(n => Process.GetProcessesByName(n).Length > 0);

        progress.Report(new GameOptimizationStatus(GameOptimizationPhase.Launching,
            riotAlreadyRunning ? "Riot Client is already open - bringing it to the front..." : $"Launching {game.Name}..."));

        // Snapshot pre-existing PIDs before LaunchTarget.Command fires, so that whichever new
        // process matches the launch target is what gets boosted, not whatever the shell
        // returned - see WaitForGameProcessAsync.
        var beforePids = new HashSet<int>();
        // Each Process from GetProcesses holds native resources, so only the PID is kept and the
        // object is disposed at once.
        foreach (var existing in Process.GetProcesses())
        {
            beforePids.Add(existing.Id);
            existing.Dispose();
        }

        try
        {
            // UseShellExecute is required so Command can be a launcher protocol URI or a document
            // path, not only an executable.
            Process.Start(new ProcessStartInfo(target.Command)
            {
                Arguments = target.Arguments ?? string.Empty,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            progress.Report(new GameOptimizationStatus(GameOptimizationPhase.Failed, $"Couldn't launch {game.Name}: {ex.Message}"));
            return;
        }

        // Applied only after Process.Start succeeded, so a failed launch returns without touching
        // the power plan.
        PowerPlanService.ApplyUltimatePerformance();

        // With Riot Client already open the user still has to press Play there, so the
        // watch gets the longer manual-assist timeout.
        var watchTimeout = riotAlreadyRunning ? ManualAssistTimeout : WatchTimeout;
        progress.Report(new GameOptimizationStatus(GameOptimizationPhase.WaitingForGame,
            riotAlreadyRunning
                ? $"Click Play on {game.Name} in Riot Client - it'll be optimized as soon as it starts."
                : $"Waiting for {game.Name} to start..."));

        // The returned Process is owned here and disposed by this using when RunAsync ends,
        // including on the cancel path.
        using var gameProcess = await WaitForGameProcessAsync(target, beforePids, watchTimeout, cancellationToken);

        if (gameProcess is null)
        {
            var timeoutHint = game.Source == "Riot Client" && !riotAlreadyRunning
                ? " - if the Riot Client window opened instead, sign in there once and try Launch again."
                : string.Empty;
            progress.Report(new GameOptimizationStatus(GameOptimizationPhase.Failed,
                $"{game.Name} didn't start within {watchTimeout.TotalMinutes:0} minutes - power plan restored{timeoutHint}"));
            // A timeout or cancellation in the wait both end up here, so either case puts the
            // power plan back.
            RestorePowerPlan(priorPlan);
            return;
        }

        // Null when a boost was already active - the message then just doesn't claim any
        // specific extras, and that boost is left to the run that began it.
        var extrasSummary = await BeginProcessBoostAsync(gameProcess);
        var ownsBoost = extrasSummary is not null;
        progress.Report(new GameOptimizationStatus(GameOptimizationPhase.Optimized,
            $"{game.Name} is running - optimizations active{extrasSummary}."));

        var cancelled = false;
        try
        {
            // Awaits exit of the exact process that was matched, not of the launcher, so the boost
            // lasts as long as the game runs.
            await gameProcess.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Still falls through to the boost cleanup below.
            cancelled = true;
        }

        // On cancellation the boost is undone but the power plan is left as it is and no Exited
        // status is reported.
        if (cancelled)
        {
            if (ownsBoost) await EndProcessBoostAsync();
            return;
        }

        // The boost is undone before the power plan is restored, and only then is the Exited
        // status reported.
        if (ownsBoost) await EndProcessBoostAsync();
        RestorePowerPlan(priorPlan);
        progress.Report(new GameOptimizationStatus(GameOptimizationPhase.Exited, $"{game.Name} closed - power plan and background apps restored."));
    }

    /// <summary>
    /// What an active boost changed, kept so that exactly those changes can be undone.
    /// </summary>
    private sealed record BoostState(
        Dictionary<int, ProcessPriorityClass> Deprioritized,
        List<string> MutedSessionIds,
        DateTime MuteSnapshotUtc,
        BoostSessionExtrasService.ExtrasState Extras);

    /// <summary>
    /// Applies the boost for a running game process and returns a short summary of what
    /// was changed. Does nothing and returns null when a boost is already active.
    /// </summary>
    internal static async Task<string?> BeginProcessBoostAsync(Process gameProcess)
    {
        // The gate is held for the whole apply, so a concurrent End can't observe or clear a
        // half-built BoostState.
        await BoostGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_activeBoost is not null)
                return null;

            // Process enumeration, killing and COM audio calls are blocking, so they run off the
            // caller's thread.
            return await Task.Run(() =>
            {
                ApplyProcessOptimizations(gameProcess);
                var deprioritized = DeprioritizeBackgroundProcesses(gameProcess);
                var closedBloat = CloseBackgroundBloat();
                var muteSnapshotUtc = DateTime.UtcNow;
                var mutedSessionIds = MuteBackgroundApps();
                // Optional per-boost extras - see BoostSessionExtrasService.
                var (extrasState, extraSummaries) = BoostSessionExtrasService.Apply(deprioritized.Keys);
                // Recorded only after every step ran; if any step throws, no state is kept and the
                // changes already made are not undone.
                _activeBoost = new BoostState(deprioritized, mutedSessionIds, muteSnapshotUtc, extrasState);
                var parts = new List<string>();
                if (deprioritized.Count > 0) parts.Add($"{deprioritized.Count} app(s) stepped back");
                if (closedBloat.Count > 0) parts.Add($"{closedBloat.Count} background app(s) closed");
                if (mutedSessionIds.Count > 0) parts.Add($"{mutedSessionIds.Count} audio session(s) muted");
                parts.AddRange(extraSummaries);
                return parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : string.Empty;
            }).ConfigureAwait(false);
        }
        finally
        {
            BoostGate.Release();
        }
    }

    /// <summary>
    /// Undoes the active boost, if any. Closed bloat stays closed.
    /// </summary>
    internal static async Task EndProcessBoostAsync()
    {
        await BoostGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var state = _activeBoost;
            // Cleared before the restore runs, so a restore that throws is never retried and a
            // second End is a no-op.
            _activeBoost = null;
            if (state is null)
                return;

            await Task.Run(() =>
            {
                RestoreBackgroundProcesses(state.Deprioritized);
                UnmuteBackgroundApps(state.MutedSessionIds, state.MuteSnapshotUtc);
                BoostSessionExtrasService.Restore(state.Extras);
            }).ConfigureAwait(false);
        }
        finally
        {
            BoostGate.Release();
        }
    }

    /// <summary>
    /// Synchronous reset for application exit. Waits at most five seconds for the gate so
    /// exit can't stall behind a boost still being applied.
    /// </summary>
    internal static void RestoreProcessBoostOnExit()
    {
        // On timeout the boost is left in place, and Release is skipped because the gate was never
        // taken.
        if (!BoostGate.Wait(TimeSpan.FromSeconds(5)))
            return;
        try
        {
            var state = _activeBoost;
            _activeBoost = null;
            if (state is null)
                return;
            RestoreBackgroundProcesses(state.Deprioritized);
            UnmuteBackgroundApps(state.MutedSessionIds, state.MuteSnapshotUtc);
            BoostSessionExtrasService.Restore(state.Extras);
        }
        finally
        {
            BoostGate.Release();
        }
    }

    internal static Dictionary<int, ProcessPriorityClass> DeprioritizeBackgroundProcesses(Process gameProcess)
    {
        var saved = new Dictionary<int, ProcessPriorityClass>();
        var all = Process.GetProcesses();
        try
        {
            foreach (var other in all)
            {
                try
                {
                    if (other.Id == gameProcess.Id) continue;
                    if (NeverDeprioritize.Contains(other.ProcessName)) continue;
                    // Only processes with a main window are touched, which leaves windowless
                    // background services at their priority.
                    if (other.MainWindowHandle == IntPtr.Zero) continue;
                    // Only ever lowers something already at Normal - a process someone had
                    // already given a non-default priority is left alone, so exit-restore
                    // never resets it to Normal.
                    if (other.PriorityClass != ProcessPriorityClass.Normal) continue;
                    other.PriorityClass = ProcessPriorityClass.BelowNormal;
                    // Keyed by PID; a PID reused by another process after exit would be raised
                    // back to Normal on restore.
                    saved[other.Id] = ProcessPriorityClass.Normal;
                }
                catch
                {
                    // Protected/elevated processes can't be opened - skip, don't fail the whole launch.
                }
            }
        }
        finally
        {
            foreach (var p in all)
                p.Dispose();
        }
        return saved;
    }

    internal static void RestoreBackgroundProcesses(Dictionary<int, ProcessPriorityClass> saved)
    {
        foreach (var (pid, priority) in saved)
        {
            try
            {
                // Exited processes throw here and are skipped by the catch.
                using var proc = Process.GetProcessById(pid);
                proc.PriorityClass = priority;
            }
            catch
            {
                // Process already exited - nothing to restore.
            }
        }
    }

    private static void RestorePowerPlan(PowerPlanResult priorPlan)
    {
        // Balanced is restored only when the plan captured before launch wasn't already Ultimate
        // Performance.
        if (!PowerPlanService.IsUltimatePerformanceActive(priorPlan))
            PowerPlanService.RevertToBalanced();
    }

    // Kills every running process on the known-bloat list and returns their names.
    internal static List<string> CloseBackgroundBloat()
    {
        var closed = new List<string>();
        var all = Process.GetProcesses();
        try
        {
            foreach (var process in all)
            {
                try
                {
                    if (!KnownBloatProcessNames.Contains(process.ProcessName)) continue;
                    // The name is recorded before Kill, so a process whose Kill throws is still
                    // counted as closed.
                    closed.Add(process.ProcessName);
                    process.Kill();
                }
                catch
                {
                    // Same as DeprioritizeBackgroundProcesses - don't fail the whole launch on a single process.
                }
            }
        }
        finally
        {
            foreach (var p in all)
                p.Dispose();
        }
        return closed;
    }

    private static IEnumerable<AudioSessionControl> EnumerateRenderSessions(MMDeviceEnumerator enumerator)
    {
        // Only active render endpoints are walked, so sessions on disabled or unplugged outputs
        // are never muted.
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            SessionCollection? sessions = null;
            try
            {
                sessions = device.AudioSessionManager.Sessions;
            }
            catch
            {
                // Endpoint without a usable session manager - skipped.
            }

            try
            {
                if (sessions is not null)
                {
                    // The yield sits inside the try so the finally disposes the device even when
                    // the caller stops enumerating early.
                    for (var i = 0; i < sessions.Count; i++)
                    {
                        // Each wrapper holds COM references, released once the caller moves on.
                        using var session = sessions[i];
                        yield return session;
                    }
                }
            }
            finally
            {
                // Each device is disposed once its sessions have been yielded, so session objects
                // are only valid while their device is being iterated.
                device.Dispose();
            }
        }
    }

    private static string? TrySessionId(AudioSessionControl session)
    {
        try
        {
            // Session instance identifiers stay stable across enumerations, unlike the COM
            // wrappers, so they key the mute list; null means the session can't be tracked and is
            // skipped.
            return session.GetSessionInstanceIdentifier;
        }
        catch
        {
            return null;
        }
    }

    // Mutes browser audio sessions and records which ones this snapshot muted - never
    // touches anything already muted before this point.
    internal static List<string> MuteBackgroundApps()
    {
        var mutedSessionIds = new List<string>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var session in EnumerateRenderSessions(enumerator))
            {
                var pid = session.GetProcessID;
                // PID 0 is the system sounds session, which is never muted.
                if (pid == 0)
                    continue;

                string appName;
                try
                {
                    using var proc = Process.GetProcessById((int)pid);
                    appName = proc.ProcessName;
                }
                catch
                {
                    continue;
                }

                if (!MutableAppProcessNames.Contains(appName))
                    continue;
                // A session the user already muted isn't recorded, so restore won't unmute it.
                if (session.SimpleAudioVolume.Mute)
                    continue;

                var sessionId = TrySessionId(session);
                if (sessionId is null)
                    continue;

                session.SimpleAudioVolume.Mute = true;
                mutedSessionIds.Add(sessionId);
            }
        }
        catch
        {
            // Audio endpoint unavailable - nothing to mute.
        }

        return mutedSessionIds;
    }

    internal static void UnmuteBackgroundApps(List<string> mutedSessionIds, DateTime muteSnapshotUtc)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var session in EnumerateRenderSessions(enumerator))
            {
                var pid = session.GetProcessID;
                if (pid == 0)
                    continue;

                var sessionId = TrySessionId(session);
                if (sessionId is not null && mutedSessionIds.Contains(sessionId))
                {
                    session.SimpleAudioVolume.Mute = false;
                    continue;
                }

                // A mute this snapshot didn't record. Limited to the same browser allowlist,
                // and only undone for processes started after the snapshot was taken.
                if (!session.SimpleAudioVolume.Mute)
                    continue;
                try
                {
                    using var proc = Process.GetProcessById((int)pid);
                    if (!MutableAppProcessNames.Contains(proc.ProcessName))
                        continue;
                    if (proc.StartTime.ToUniversalTime() > muteSnapshotUtc)
                        session.SimpleAudioVolume.Mute = false;
                }
                catch
                {
                    // Process already exited or can't be opened - left as it is.
                }
            }
        }
        catch
        {
            // Audio endpoint unavailable on this restore - nothing to unmute, same as snapshot.
        }
    }

    /// <summary>
    /// Polls for a process that didn't exist before launch and either matches one of the
    /// target's process name hints or runs from its watch directory. Returns null on
    /// timeout or cancellation.
    /// </summary>
    private static async Task<Process?> WaitForGameProcessAsync(GameLaunchTarget target,
        HashSet<int> beforePids, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var normalizedWatchDir = target.WatchPrefix;

        var deadline = DateTime.UtcNow.Add(timeout);
        while (DateTime.UtcNow < deadline)
        {
            var all = Process.GetProcesses();
            Process? match = null;
            try
            {
                foreach (var candidate in all)
                {
                    if (beforePids.Contains(candidate.Id))
                        continue;

                    // A name hint match is tried first, since reading MainModule is slower and
                    // throws for protected or 32/64-bit-mismatched processes.
                    var nameMatches = target.ProcessNameHints is { } hints
                        && hints.Any(hint => string.Equals(candidate.ProcessName, hint, StringComparison.OrdinalIgnoreCase));

                    if (!nameMatches)
                    {
                        string? filePath;
                        try
                        {
                            filePath = candidate.MainModule?.FileName;
                        }
                        catch
                        {
                            continue;
                        }

                        // A plain string prefix test; the trailing separator keeps sibling
                        // directories whose names begin with the watch directory's name out.
                        if (filePath is null || !filePath.StartsWith(normalizedWatchDir, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    match = candidate;
                    break;
                }
            }
            finally
            {
                foreach (var p in all)
                {
                    // The matched process is kept undisposed and ownership passes to the caller.
                    if (!ReferenceEquals(p, match))
                        p.Dispose();
                }
            }

            if (match is not null)
                return match;

            try
            {
                await Task.Delay(PollInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        return null;
    }

    // Raises the game's CPU priority class to High and its I/O priority via
    // NtSetInformationProcess.
    internal static void ApplyProcessOptimizations(Process process)
    {
        try
        {
            // A failure to raise the CPU priority is ignored, and the I/O priority is still
            // attempted.
            process.PriorityClass = ProcessPriorityClass.High;
        }
        catch
        {
        }
        TrySetIoPriority(process, IoPriorityHigh);
    }

    private static void TrySetIoPriority(Process process, int priority)
    {
        try
        {
            var value = priority;
            // process.Handle needs access to the process and throws if it has exited or is
            // protected, which the catch absorbs.
            NtSetInformationProcess(process.Handle, ProcessInformationClassIoPriority, ref value, sizeof(int));
        }
        catch
        {
            // Process already exited between Find/Start and this call.
        }
    }

    /// <summary>
    /// With the 3-minute WatchTimeout this is about 180 process scans, or about 600 under
    /// ManualAssistTimeout.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private static readonly TimeSpan ManualAssistTimeout = TimeSpan.FromMinutes(10);
}
