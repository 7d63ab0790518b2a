// STAND-IN for the kernel driver that reads the processor's registers (SKELETON: completed by issue 3).
namespace Ring0
{
    public static class Driver
    {
        public static string ServiceName { get { return "QuickCpuRing0"; } }

        public static bool IsOpen { get; private set; }

        public static bool Open() { return false; }

        public static void Close() { IsOpen = false; }

        public static bool Cpuid(int thread, uint leaf, uint subleaf, out uint eax, out uint ebx, out uint ecx, out uint edx)
        {
            eax = ebx = ecx = edx = 0;
            return false;
        }

        // False for an MSR the processor does not have.
        public static bool Rdmsr(int thread, uint index, out uint eax, out uint edx)
        {
            eax = edx = 0;
            return false;
        }

        // 0xFFFFFFFF where no device answers.
        public static uint ReadPciConfig(uint bus, uint device, uint function, uint register) { return 0xFFFFFFFF; }

        public static void WritePciConfig(uint bus, uint device, uint function, uint register, uint value) { }
    }
}
