/*
 * Wraps the CpuBasicInformation that GetProcessorBasicInformation fills, which has -1 core counts
 * on failure.
 */
using MelneZo.CommonTypes;
using Processor.Management.Cpu.Model;

namespace Processor.Management.Cpu.Service.Message
{
    public class GetProcessorBasicInformationResponse : Response
    {
        public CpuBasicInformation CpuInformation { get; set; }
    }
}
