/*
 * Names AMD families by the composed CPUID family number that CreateProcessor switches on; K11,
 * K12, K15 and K16 take the values that follow, and 13h has no member.
 */
namespace Processor.Management.Cpu
{
    public enum AmdCpuFamily : uint
    {
        OpteronFamilyFh = 0x0F,
        K10 = 0x10,
        K11,
        K12,
        K14 = 0x14,
        K15,
        K16,
        Zen = 0x17
    }
}
