/*
 * Lists connected mice and keyboards by running a WQL query against WMI and turning each returned
 * object into a DetectedInputDevice tagged with the requested kind. Both public methods share one
 * query routine that filters and tidies what WMI returns.
 */
using System.Management;

namespace BradaRo.Services;

// WMI queries for plugged-in mice and keyboards.
public sealed record DetectedInputDevice(string Name, string? Manufacturer, InputDeviceKind Kind);

public static class InputDeviceService
{
    public static IReadOnlyList<DetectedInputDevice> DetectMice() =>
        Query("SELECT Name, Manufacturer FROM Win32_PointingDevice", InputDeviceKind.Mouse);

    public static IReadOnlyList<DetectedInputDevice> DetectKeyboards() =>
        Query("SELECT Name, Manufacturer FROM Win32_Keyboard", InputDeviceKind.Keyboard);

    private static List<DetectedInputDevice> Query(string wql, InputDeviceKind kind)
    {
        List<DetectedInputDevice> results = [];
        try
        {
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql);
            using ManagementObjectCollection found = searcher.Get();
            foreach (ManagementBaseObject obj in found)
            {
                // Each object holds a COM reference until disposed.
                using ManagementBaseObject owned = obj;
                string? name = obj["Name"]?.ToString();
                // Devices with no usable name are skipped, so the list can be shorter than what
                // WMI reports.
                if (string.IsNullOrWhiteSpace(name)) continue;

                string? manufacturer = obj["Manufacturer"]?.ToString();
                // Both the generic placeholder and an empty string become null, so callers only
                // see a real vendor name.
                if (manufacturer is "(Standard system devices)" or "") manufacturer = null;
                results.Add(new DetectedInputDevice(name, manufacturer, kind));
            }
        }
        catch
        {
            // Ignore WMI errors; whatever was found so far is returned.
        }
        // If WMI fails partway through, devices already added are still returned; a failure before
        // the first device gives an empty list.
        return results;
    }
}
