/*
 * Feeds raw CPU and GPU names to SystemInfo's shorteners and expects only family and model to
 * remain, with vendor names, trademark marks, generation prefixes, clock speeds, core counts and
 * padding removed.
 */
using BradaRo.Services;

namespace BradaRo.Tests;

public class SystemInfoTests
{
    /// <summary>
    /// The padded Ryzen 9 name checks that trailing spaces are trimmed. The empty case checks that
    /// empty input comes back empty instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("Intel(R) Core(TM) i7-9700K CPU @ 3.60GHz", "Core i7-9700K")]
    [InlineData("12th Gen Intel(R) Core(TM) i5-12600K", "Core i5-12600K")]
    [InlineData("Intel(R) Core(TM) Ultra 7 155H", "Core Ultra 7 155H")]
    [InlineData("Intel(R) Xeon(R) CPU E5-2680 v4 @ 2.40GHz", "Xeon E5-2680 v4")]
    [InlineData("AMD Ryzen 7 5800X 8-Core Processor", "Ryzen 7 5800X")]
    [InlineData("AMD Ryzen 9 7950X3D 16-Core Processor           ", "Ryzen 9 7950X3D")]
    [InlineData("AMD Ryzen 7 5800H with Radeon Graphics", "Ryzen 7 5800H")]
    [InlineData("AMD FX(tm)-8350 Eight-Core Processor", "FX-8350")]
    [InlineData("", "")]
    public void ShortenCpuName_KeepsFamilyAndModelOnly(string cpuName, string expected)
    {
        Assert.Equal(expected, SystemInfo.ShortenCpuName(cpuName));
    }

    /// <summary>
    /// Model suffixes such as SUPER, XT, XTX and Laptop survive. A trailing GPU or Series is
    /// dropped, so "RTX 4070 Laptop GPU" becomes "RTX 4070 Laptop".
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce RTX 3080", "RTX 3080")]
    [InlineData("NVIDIA GeForce GTX 1660 SUPER", "GTX 1660 SUPER")]
    [InlineData("NVIDIA GeForce RTX 4070 Laptop GPU", "RTX 4070 Laptop")]
    [InlineData("NVIDIA RTX A4000", "RTX A4000")]
    [InlineData("AMD Radeon RX 6800 XT", "RX 6800 XT")]
    [InlineData("AMD Radeon(TM) RX 7900 XTX", "RX 7900 XTX")]
    [InlineData("Radeon RX 580 Series", "RX 580")]
    // With no series name left the brand stays, so the chip never reads just "Graphics".
    [InlineData("AMD Radeon(TM) Graphics", "Radeon Graphics")]
    [InlineData("Intel(R) UHD Graphics 630", "UHD Graphics 630")]
    public void ShortenGpuName_DropsVendorAndBrandBeforeTheSeries(string gpuName, string expected)
    {
        Assert.Equal(expected, SystemInfo.ShortenGpuName(gpuName));
    }
}
