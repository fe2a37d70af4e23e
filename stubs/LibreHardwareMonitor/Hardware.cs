// Stand-in for LibreHardwareMonitorLib, which no package registry here serves. It holds only the
// members HardwareMonitorService uses; it loads no driver, reads no device and reports no hardware,
// so the Hardware page shows that no sensors were reported.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler,
    EmbeddedController, Psu, Battery
}

public enum SensorType
{
    Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level,
    Factor, Data, SmallData, Throughput, TimeSpan, Energy, Noise
}

public interface ISensor
{
    string Name { get; }
    float? Value { get; }
    SensorType SensorType { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }

    public void Close() { }
}
