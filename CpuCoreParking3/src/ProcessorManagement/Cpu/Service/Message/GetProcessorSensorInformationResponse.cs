/*
 * Carries the sensor reader built for this processor; Processor stays null when no reader fits or
 * building one failed.
 */
using MelneZo.CommonTypes;

namespace Processor.Management.Cpu.Service.Message
{
    public class GetProcessorSensorInformationResponse : Response
    {
        public CpuBase Processor { get; set; }
    }
}
