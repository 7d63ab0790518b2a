// STAND-IN for the kernel driver that reads the processor's registers (SKELETON: completed by issue 3).
namespace Ring0
{
    public static class Driver
    {
        public static string ServiceName { get { return "QuickCpuRing0"; } }
        public static bool IsOpen { get; private set; }
        public static bool Open() { return false; }
        public static void Close() { IsOpen = false; }
    }
}
