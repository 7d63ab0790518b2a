/*
 * Vendor decoded from the CPUID vendor string; Unknown, the default value, covers everything else.
 */
namespace Processor.Management.Cpu
{
    public enum CpuVendor
    {
        Unknown,
        Intel,
        Amd
    }
}
