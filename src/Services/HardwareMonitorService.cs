using LibreHardwareMonitor.Hardware;

namespace BradaRo.Services;

// Live hardware sensors via the LibreHardwareMonitorLib NuGet package, which loads its own
// monitoring driver on Computer.Open(). No background sampling - read on demand.
public sealed class HardwareMonitorService : IDisposable
{
    /// <summary>
    /// Owns the opened Computer; only Dispose closes it, so one instance should live for the whole
    /// monitoring session rather than per read.
    /// </summary>
    private readonly Computer _computer;
    private bool _disposed;

    public HardwareMonitorService(bool fullSensorSweep = true)
    {
        // CPU + GPU are always read. Memory, motherboard and storage are opt-in, because enabling
        // every category makes Computer.Open()/Update() walk extra sensor trees and that alone
        // slows the reads down. The full sweep turns them on.
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = fullSensorSweep,
            IsMotherboardEnabled = fullSensorSweep,
            IsStorageEnabled = fullSensorSweep
        };
        // Open() runs in the constructor, so constructing this service has the cost and side
        // effects of loading the driver.
        _computer.Open(); // installs/starts the driver
    }

    // Reads current sensor values. One group per hardware device (and its subdevices, e.g.
    // per-core), flattened so nested groups get their own card.
    public IReadOnlyList<HardwareGroup> ReadAll()
    {
        List<HardwareGroup> groups = new();
        foreach (IHardware hardware in _computer.Hardware)
        {
            // Update() must come before reading Sensors, or values stay at whatever the previous
            // refresh left, or null on the first read.
            hardware.Update();
            AddGroupIfAnySensors(groups, hardware);
            foreach (IHardware sub in hardware.SubHardware)
            {
                // Subhardware is not refreshed by its parent's Update(), so each one is updated
                // separately.
                sub.Update();
                AddGroupIfAnySensors(groups, sub);
            }
        }
        return groups;
    }

    private static void AddGroupIfAnySensors(List<HardwareGroup> groups, IHardware hardware)
    {
        // Sensors with a null or NaN value are dropped here, which is what lets Format and the
        // constructor below dereference Value without checks.
        List<SensorReading> readings = hardware.Sensors
            .Where(s => s.Value is { } value && !float.IsNaN(value))
            .OrderBy(s => SensorOrder(s.SensorType))
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new SensorReading(s.Name, s.Value!.Value, Format(s), ToKind(s.SensorType)))
            .ToList();

        // Devices with no usable sensors produce no group, so the returned list may have fewer
        // entries than the hardware tree, or be empty.
        if (readings.Count > 0)
            groups.Add(new HardwareGroup(hardware.Name, TypeLabel(hardware.HardwareType), readings));
    }

    // Which kind of reading this is: temperature, load, clock, fan, voltage, power or other.
    private static SensorKind ToKind(SensorType type) => type switch
    {
        SensorType.Temperature => SensorKind.Temperature,
        SensorType.Load => SensorKind.Load,
        SensorType.Clock => SensorKind.Clock,
        SensorType.Fan => SensorKind.Fan,
        SensorType.Voltage => SensorKind.Voltage,
        SensorType.Power => SensorKind.Power,
        _ => SensorKind.Other
    };

    // Sort order inside each card: temperatures, load, clocks, fans, power, voltage, then the rest;
    // ties are sorted by name.
    private static int SensorOrder(SensorType type) => type switch
    {
        SensorType.Temperature => 0,
        SensorType.Load => 1,
        SensorType.Clock => 2,
        SensorType.Fan => 3,
        SensorType.Power => 4,
        SensorType.Voltage => 5,
        _ => 6
    };

    private static string Format(ISensor sensor)
    {
        // Only called on sensors already filtered to non-null values.
        double v = sensor.Value!.Value;
        return sensor.SensorType switch
        {
            SensorType.Temperature => $"{v:0.#} °C",
            SensorType.Load => $"{v:0.#}%",
            SensorType.Clock => $"{v:0} MHz",
            SensorType.Fan => v <= 0 ? "0 RPM" : $"{v:0} RPM",
            SensorType.Voltage => $"{v:0.###} V",
            SensorType.Power => $"{v:0.#} W",
            SensorType.Data => $"{v:0.#} GB",
            SensorType.SmallData => v >= 1024 ? $"{v / 1024:0.#} GB" : $"{v:0.#} MB",
            SensorType.Throughput => v >= 1_000_000 ? $"{v / 1_000_000:0.#} MB/s" : $"{v / 1_000:0.#} KB/s",
            SensorType.Factor => $"{v:0.##}x",
            SensorType.Flow => $"{v:0.#} L/h",
            SensorType.Noise => $"{v:0} dBA",
            SensorType.Current => $"{v:0.##} A",
            SensorType.Energy => $"{v:0.#} mWh",
            SensorType.TimeSpan => TimeSpan.FromSeconds(v).ToString(@"hh\:mm\:ss"),
            _ => $"{v:0.##}"
        };
    }

    // Short, readable labels instead of raw enum names.
    private static string TypeLabel(HardwareType type) => type switch
    {
        HardwareType.Cpu => "CPU",
        HardwareType.GpuNvidia => "GPU (NVIDIA)",
        HardwareType.GpuAmd => "GPU (AMD)",
        HardwareType.GpuIntel => "GPU (Intel)",
        HardwareType.Memory => "Memory",
        HardwareType.Motherboard => "Motherboard",
        HardwareType.SuperIO => "Motherboard sensors",
        HardwareType.Storage => "Storage",
        HardwareType.Network => "Network",
        HardwareType.Cooler => "Cooling",
        HardwareType.EmbeddedController => "Embedded controller",
        HardwareType.Psu => "Power supply",
        HardwareType.Battery => "Battery",
        _ => type.ToString()
    };

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops, so Close() runs at most once.
        if (_disposed) return;
        _disposed = true;
        _computer.Close();
    }
}
