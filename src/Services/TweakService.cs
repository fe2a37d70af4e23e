using Microsoft.Win32;
using BradaRo.Models;

namespace BradaRo.Services;

/// <summary>
/// Applies and reverts tweaks, and keeps which ones are on in the app's own registry key (one DWORD
/// per id, 1 = on). Ids outside the catalog are stored there too as plain flags.
/// </summary>
public sealed class TweakService
{
    private const string StateKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\BradaRo\Tweaks";
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    /// <summary>
    /// Never throws: a missing or unreadable value (or no registry at all) counts as off.
    /// </summary>
    public bool IsEnabled(string id)
    {
        try
        {
            return Registry.GetValue(StateKey, id, null) is 1;
        }
        catch
        {
            return false;
        }
    }

    public void SetFlag(string id, bool on) =>
        Registry.SetValue(StateKey, id, on ? 1 : 0, RegistryValueKind.DWord);

    /// <summary>
    /// Runs every action even after one fails; the id is recorded as on only when all of them succeed.
    /// </summary>
    public TweakActionResult Apply(Tweak tweak) => Run(tweak, apply: true);

    /// <summary>
    /// Puts every action back to Windows' default; the id is recorded as off only when all succeed.
    /// </summary>
    public TweakActionResult Revert(Tweak tweak) => Run(tweak, apply: false);

    /// <summary>
    /// Turns off the enabled tweaks this one conflicts with, then applies it. If a conflict cannot be
    /// turned off, this tweak is not applied, so the two never end up on together.
    /// </summary>
    public TweakApplyResult ApplyWithConflicts(Tweak tweak, Dictionary<string, Tweak> tweaksById)
    {
        var reverted = new List<Tweak>();
        foreach (var id in tweak.ConflictsWith)
        {
            if (!tweaksById.TryGetValue(id, out var conflict) || !IsEnabled(id))
                continue;

            var revert = Revert(conflict);
            if (!revert.Success)
            {
                return new TweakApplyResult
                {
                    Outcome = new TweakActionResult
                    {
                        Success = false,
                        Error = $"Couldn't turn off the conflicting tweak \"{conflict.Title}\" first:\n{revert.Error}",
                    },
                    AutoRevertedConflicts = reverted,
                };
            }
            reverted.Add(conflict);
        }

        return new TweakApplyResult { Outcome = Apply(tweak), AutoRevertedConflicts = reverted };
    }

    private TweakActionResult Run(Tweak tweak, bool apply)
    {
        var failures = new List<string>();
        foreach (var action in tweak.Actions)
        {
            try
            {
                var error = action switch
                {
                    RegistryTweak r => RunRegistry(r, apply),
                    ServiceTweak s => RunService(s, apply),
                    CommandTweak c => RunCommand(c.FileName, apply ? c.ApplyArguments : c.RevertArguments),
                    AdapterTweak a => RunAdapter(a, apply),
                    _ => $"unknown action {action.GetType().Name}",
                };
                if (error is not null)
                    failures.Add(error);
            }
            catch (Exception ex)
            {
                failures.Add($"{Describe(action)}: {ex.Message}");
            }
        }

        if (failures.Count == 0)
        {
            try
            {
                SetFlag(tweak.Id, apply);
            }
            catch (Exception ex)
            {
                failures.Add($"Couldn't record the tweak's state: {ex.Message}");
            }
        }

        return failures.Count == 0
            ? new TweakActionResult { Success = true }
            : new TweakActionResult { Success = false, Error = string.Join("\n", failures) };
    }

    private static string? RunRegistry(RegistryTweak tweak, bool apply)
    {
        if (apply)
        {
            Registry.SetValue(tweak.Key, tweak.Name, tweak.Value, tweak.Kind);
        }
        else if (tweak.Default is not null)
        {
            Registry.SetValue(tweak.Key, tweak.Name, tweak.Default, tweak.Kind);
        }
        else
        {
            // Windows has no such value by default. Registry.SetValue takes the hive in the path, but
            // deleting needs the base key opened first; a missing key means nothing to delete.
            var (root, subKey) = SplitHive(tweak.Key);
            using var key = root.OpenSubKey(subKey, writable: true);
            key?.DeleteValue(tweak.Name, throwOnMissingValue: false);
        }
        return null;
    }

    private static (RegistryKey Root, string SubKey) SplitHive(string keyPath)
    {
        var slash = keyPath.IndexOf('\\');
        var hive = slash < 0 ? keyPath : keyPath[..slash];
        var subKey = slash < 0 ? "" : keyPath[(slash + 1)..];
        RegistryKey root = hive.ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
            "HKEY_CURRENT_USER" => Registry.CurrentUser,
            "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
            "HKEY_USERS" => Registry.Users,
            "HKEY_CURRENT_CONFIG" => Registry.CurrentConfig,
            _ => throw new ArgumentException($"unknown registry hive \"{hive}\""),
        };
        return (root, subKey);
    }

    private static string? RunService(ServiceTweak tweak, bool apply)
    {
        // Opened rather than created: a service this Windows edition doesn't have is left alone
        // instead of getting a stray key.
        using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + tweak.ServiceName, writable: true))
        {
            if (key is null)
                return null;
            key.SetValue("Start", apply ? tweak.StartType : tweak.DefaultStartType, RegistryValueKind.DWord);
        }

        // The start type only takes effect at the next start, so a service being disabled is also
        // stopped now. Stop-Service succeeds on a service that is already stopped; -Force also stops
        // the services that depend on it.
        var name = tweak.ServiceName.Replace("'", "''");
        if (apply && tweak.StartType == 4)
        {
            return RunCommand(
                "powershell.exe",
                $"-NoProfile -Command \"Stop-Service -Name '{name}' -Force -ErrorAction Stop\"",
                $"Stopping service {tweak.ServiceName}");
        }

        // Likewise an automatic service put back is started now, or Wi-Fi or printing would stay off
        // until the next reboot. Start-Service succeeds on a service that is already running.
        if (!apply && tweak.DefaultStartType == 2)
        {
            return RunCommand(
                "powershell.exe",
                $"-NoProfile -Command \"Start-Service -Name '{name}' -ErrorAction Stop\"",
                $"Starting service {tweak.ServiceName}");
        }
        return null;
    }

    private static string? RunAdapter(AdapterTweak tweak, bool apply)
    {
        var adapter = tweak.Wifi ? NetworkAdapterService.FindWifiAdapter() : NetworkAdapterService.FindEthernetAdapter();
        if (adapter is null)
            return $"No active {(tweak.Wifi ? "Wi-Fi" : "Ethernet")} adapter was found.";

        // The name is placed inside a single-quoted PowerShell literal, and the whole script is
        // wrapped in double quotes on the command line, so both kinds of quote are escaped.
        var script = (apply ? tweak.ApplyScript : tweak.RevertScript)
            .Replace("{adapter}", adapter.Name.Replace("'", "''"))
            .Replace("\"", "\\\"");
        return RunCommand(
            "powershell.exe",
            $"-NoProfile -Command \"{script}\"",
            $"Adapter {adapter.Name}");
    }

    private static string? RunCommand(string fileName, string arguments, string? label = null)
    {
        var result = CommandRunner.Run(fileName, arguments);
        if (result.Success)
            return null;

        // Tools such as bcdedit report their errors on stdout, which FirstUsefulLine falls back to.
        return $"{label ?? $"{fileName} {arguments}"}: {BackupService.FirstUsefulLine(result.StdErr, result.StdOut)}";
    }

    private static string Describe(TweakAction action) => action switch
    {
        RegistryTweak r => $@"{r.Key}\{r.Name}",
        ServiceTweak s => $"Service {s.ServiceName}",
        CommandTweak c => c.FileName,
        AdapterTweak a => a.Wifi ? "Wi-Fi adapter" : "Ethernet adapter",
        _ => action.GetType().Name,
    };
}
