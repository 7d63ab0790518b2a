/*
 * Holds a vendor and the CPUID family, model, extended model and stepping as text.
 */
namespace Processor.Management.Cpu.Model
{
    public class CpuIdInfo
    {
        public CpuVendor Vendor { get; set; }
        public string Family { get; set; }
        public string Model { get; set; }
        public string ModelEx { get; set; }
        public string Stepping { get; set; }
    }
}
