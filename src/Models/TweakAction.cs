using Microsoft.Win32;

namespace BradaRo.Models;

/// <summary>
/// One change a tweak makes.
/// </summary>
public abstract record TweakAction;

/// <summary>
/// A registry value, Key given with its hive (e.g. HKEY_LOCAL_MACHINE\SOFTWARE\...). A null
/// Default means Windows has no such value, so revert deletes it.
/// </summary>
public sealed record RegistryTweak(string Key, string Name, object Value, RegistryValueKind Kind, object? Default = null)
    : TweakAction;

/// <summary>
/// A service's start type (2 automatic, 3 manual, 4 disabled); a disabled service is also stopped.
/// </summary>
public sealed record ServiceTweak(string ServiceName, int StartType, int DefaultStartType) : TweakAction;

/// <summary>
/// A program run with one argument line to apply and another to revert (bcdedit, netsh, powercfg).
/// </summary>
public sealed record CommandTweak(string FileName, string ApplyArguments, string RevertArguments) : TweakAction;

/// <summary>
/// A PowerShell script for the first active Wi-Fi (or Ethernet) adapter; "{adapter}" in the scripts
/// is replaced by the adapter's name.
/// </summary>
public sealed record AdapterTweak(bool Wifi, string ApplyScript, string RevertScript) : TweakAction;
