using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BradaRo.Services;

/// <summary>
/// The machine's hardware and Windows edition, read once through WMI and the registry. Several
/// views call Detect at the same time off the UI thread; the first call does the reading and the
/// others wait for it. Anything that cannot be read stays "" or 0.
/// </summary>
public static class SystemInfo
{
    private static readonly object DetectLock = new();
    private static bool _detected;

    public static string CpuName { get; internal set; } = "";
    public static int CpuCores { get; internal set; }
    public static int CpuThreads { get; internal set; }
    public static string GpuName { get; internal set; } = "";
    public static string GpuDriverVersion { get; internal set; } = "";
    public static double RamTotalGb { get; internal set; }
    public static int RamSpeedMhz { get; internal set; }
    public static string WindowsCaption { get; internal set; } = "";
    public static string WindowsDisplayVersion { get; internal set; } = "";
    public static string ChassisType { get; internal set; } = "";
    public static string MotherboardModel { get; internal set; } = "";
    public static string BiosVersion { get; internal set; } = "";
    public static string DiskModel { get; internal set; } = "";
    public static string DiskInterfaceType { get; internal set; } = "";
    public static double DiskTotalGb { get; internal set; }
    public static string NetworkAdapterType { get; internal set; } = "";
    public static string NetworkAdapterName { get; internal set; } = "";

    private const double BytesPerGb = 1024d * 1024 * 1024;

    public static void Detect()
    {
        lock (DetectLock)
        {
            if (_detected) return;

            // Each query stands alone, so one failing WMI class leaves only its own fields empty.
            Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", cpus =>
            {
                foreach (var cpu in cpus)
                {
                    if (CpuName.Length == 0) CpuName = Text(cpu["Name"]);
                    // Summed so a multi-socket machine reports all its cores.
                    CpuCores += Convert.ToInt32(cpu["NumberOfCores"] ?? 0);
                    CpuThreads += Convert.ToInt32(cpu["NumberOfLogicalProcessors"] ?? 0);
                }
            });
            // WelcomeWindow falls back to showing threads alone, so they should never be 0.
            if (CpuThreads == 0) CpuThreads = Environment.ProcessorCount;

            Query("SELECT Name, DriverVersion FROM Win32_VideoController", gpus =>
            {
                // On hybrid machines the integrated GPU is often listed first; the discrete one is
                // the one games run on.
                var chosen = gpus.FirstOrDefault(g => IsDiscreteGpuName(Text(g["Name"]))) ?? gpus.FirstOrDefault();
                if (chosen is null) return;
                GpuName = Text(chosen["Name"]);
                GpuDriverVersion = Text(chosen["DriverVersion"]);
            });

            Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", systems =>
            {
                foreach (var system in systems)
                    RamTotalGb = Convert.ToDouble(system["TotalPhysicalMemory"] ?? 0) / BytesPerGb;
            });

            Query("SELECT Speed FROM Win32_PhysicalMemory", modules =>
            {
                foreach (var module in modules)
                    RamSpeedMhz = Math.Max(RamSpeedMhz, Convert.ToInt32(module["Speed"] ?? 0));
            });

            Query("SELECT Caption FROM Win32_OperatingSystem", systems =>
            {
                foreach (var os in systems)
                    WindowsCaption = Regex.Replace(Text(os["Caption"]), @"^Microsoft\s+", "");
            });
            try
            {
                WindowsDisplayVersion = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null) as string ?? "";
            }
            catch
            {
                // Left empty; WelcomeWindow then shows the caption alone.
            }

            Query("SELECT ChassisTypes FROM Win32_SystemEnclosure", enclosures =>
            {
                foreach (var enclosure in enclosures)
                {
                    if (enclosure["ChassisTypes"] is ushort[] { Length: > 0 } types)
                        ChassisType = ChassisTypeName(types[0]);
                }
            });

            Query("SELECT Manufacturer, Product FROM Win32_BaseBoard", boards =>
            {
                foreach (var board in boards)
                    MotherboardModel = $"{Text(board["Manufacturer"])} {Text(board["Product"])}".Trim();
            });

            Query("SELECT SMBIOSBIOSVersion FROM Win32_BIOS", bioses =>
            {
                foreach (var bios in bioses)
                    BiosVersion = Text(bios["SMBIOSBIOSVersion"]);
            });

            Query("SELECT Index, Model, InterfaceType, Size FROM Win32_DiskDrive", disks =>
            {
                // Disk 0 is normally the one Windows boots from.
                var disk = disks.OrderBy(d => Convert.ToInt64(d["Index"] ?? long.MaxValue)).FirstOrDefault();
                if (disk is null) return;
                DiskModel = Text(disk["Model"]);
                DiskInterfaceType = Text(disk["InterfaceType"]);
                DiskTotalGb = Convert.ToDouble(disk["Size"] ?? 0) / BytesPerGb;
            });

            // MSFT_NetAdapter reports the NDIS medium, which tells Wi-Fi from Ethernet without
            // relying on connection names the user can rename (see NetworkAdapterService).
            Query("SELECT InterfaceDescription, NdisPhysicalMedium FROM MSFT_NetAdapter WHERE ConnectorPresent = TRUE AND MediaConnectState = 1", adapters =>
            {
                var adapter = adapters.FirstOrDefault();
                if (adapter is null) return;
                NetworkAdapterName = Text(adapter["InterfaceDescription"]);
                NetworkAdapterType = Convert.ToUInt32(adapter["NdisPhysicalMedium"] ?? 0u) switch
                {
                    9 => "Wi-Fi",      // NdisPhysicalMediumNative802_11
                    14 => "Ethernet",  // NdisPhysicalMedium802_3
                    _ => "",
                };
            }, @"root\StandardCimv2");

            _detected = true;
        }
    }

    /// <summary>"Intel(R) Core(TM) i7-9700K CPU @ 3.60GHz" → "Core i7-9700K",
    /// "AMD Ryzen 7 5800X 8-Core Processor" → "Ryzen 7 5800X".</summary>
    public static string ShortenCpuName(string cpuName)
    {
        var name = Regex.Replace(cpuName, @"\((R|TM|C)\)", "", RegexOptions.IgnoreCase);
        // Clock speed, integrated graphics and marketing tails add nothing to a chip label.
        name = Regex.Replace(name, @"\s*(@|\bwith\b|\bw/).*$", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"^\s*\d+(st|nd|rd|th)\s+Gen\b", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"^\s*(Intel|AMD)\b", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\b(CPU|Processor)\b|\S+-Core\b", "", RegexOptions.IgnoreCase);
        return CollapseSpaces(name);
    }

    /// <summary>"NVIDIA GeForce RTX 3080" → "RTX 3080", "AMD Radeon RX 6800 XT" → "RX 6800 XT";
    /// a name without a series keeps its brand, e.g. "Radeon Graphics".</summary>
    public static string ShortenGpuName(string gpuName)
    {
        var name = Regex.Replace(gpuName, @"\((R|TM|C)\)", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"^\s*(NVIDIA|AMD|Intel)\b", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\bGeForce\s+(?=(RTX|GTX|GT)\s)", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\bRadeon\s+(?=RX\s)", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\s+(Series|GPU)\s*$", "", RegexOptions.IgnoreCase);
        return CollapseSpaces(name);
    }

    private static bool IsDiscreteGpuName(string name) =>
        Regex.IsMatch(name, @"NVIDIA|GeForce|Radeon.*\b(RX|Pro)\b|\bArc\b", RegexOptions.IgnoreCase);

    private static void Query(string wql, Action<List<ManagementBaseObject>> read, string scope = @"root\cimv2")
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            using var results = searcher.Get();
            var objects = results.Cast<ManagementBaseObject>().ToList();
            try { read(objects); }
            finally { objects.ForEach(o => o.Dispose()); }
        }
        catch
        {
            // A failed read leaves that query's fields at "" or 0.
        }
    }

    private static string Text(object? value) => (value?.ToString() ?? "").Trim();

    private static string CollapseSpaces(string text) => Regex.Replace(text, @"\s+", " ").Trim();

    // SMBIOS chassis type codes, as Win32_SystemEnclosure.ChassisTypes reports them.
    private static string ChassisTypeName(ushort code) => code switch
    {
        3 or 4 or 5 or 6 or 7 or 15 or 16 or 24 => "Desktop",
        8 or 9 or 10 or 14 => "Laptop",
        11 => "Handheld",
        13 => "All-in-One",
        17 or 23 or 28 => "Server",
        30 => "Tablet",
        31 or 32 => "Convertible",
        35 or 36 => "Mini PC",
        _ => "",
    };
}
