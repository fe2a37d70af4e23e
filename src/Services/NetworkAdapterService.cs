using System.Text.Json;
using BradaRo.Models;

namespace BradaRo.Services;

// Finds active physical network adapters by media type. Uses Get-NetAdapter -Physical, which queries the
// underlying NDIS media type rather than the connection name. Connection names are renameable, so matching
// on "Wi-Fi" or "Ethernet" is brittle. The NDIS media types Native 802.11 and 802.3 do not change,
// regardless of what the user renames the connection.
public static class NetworkAdapterService
{
    public sealed record AdapterInfo(string Name, string InterfaceDescription);

    // Returns the first active physical adapter using NDIS media type 'Native 802.11', or null.
    public static AdapterInfo? FindWifiAdapter() => FindAdapter("Native 802.11");

    // Returns the first active physical adapter using NDIS media type '802.3', or null.
    public static AdapterInfo? FindEthernetAdapter() => FindAdapter("802.3");

    /// <summary>
    /// Returns null for every failure path: nonzero exit, empty output, bad JSON, missing
    /// properties or an empty adapter name.
    /// </summary>
    private static AdapterInfo? FindAdapter(string physicalMediaType)
    {
        try
        {
            // Single quotes are doubled for the PowerShell single-quoted literal, and double
            // quotes are removed because the whole script is wrapped in double quotes on the
            // command line.
            string safeMediaType = physicalMediaType.Replace("'", "''").Replace("\"", "");
            string script =
                $"Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object {{ $_.PhysicalMediaType -eq '{safeMediaType}' }} | " +
                "Select-Object -First 1 Name, InterfaceDescription | ConvertTo-Json -Compress";
            CommandResult result = CommandRunner.Run("powershell.exe", $"-NoProfile -Command \"{script}\"");
            if (!result.Success) return null;

            string json = result.StdOut.Trim();
            // No matching adapter gives empty output, which is treated as not found.
            if (string.IsNullOrWhiteSpace(json)) return null;

            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            string name = root.GetProperty("Name").GetString() ?? "";
            string desc = root.GetProperty("InterfaceDescription").GetString() ?? "";
            return string.IsNullOrEmpty(name) ? null : new AdapterInfo(name, desc);
        }
        catch
        {
            return null;
        }
    }
}
