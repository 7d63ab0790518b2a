/*
 * Processor details that GetProcessorBasicInformation fills; BaseFrequency is in GHz, and both
 * core counts are -1 when reading failed.
 */
namespace Processor.Management.Cpu.Model
{
    public class CpuBasicInformation
    {
        public string ProcessorName { get; set; }
        public string ProcessorRevision { get; set; }
        public string ProcessorId { get; set; }
        public double BaseFrequency { get; set; }
        public int NumberOfCores { get; set; }
        public int NumberOfLogicalCores { get; set; }
    }
}
