/*
 * GPU vendors, numbered 0 to 2: Nvidia, AMD and Intel.
 */
namespace BradaRo.Models;

public enum GpuVendor
{
    Nvidia = 0,
    Amd = 1,
    Intel = 2
}
