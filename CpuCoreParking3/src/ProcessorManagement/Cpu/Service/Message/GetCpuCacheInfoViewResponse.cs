/*
 * Cache sizes such as "32 KB" or "1.5 MB" and associativity such as "8-way" for each level; a
 * field stays "n/a" where the processor reports nothing, and all fields are null when reading
 * threw.
 */
using MelneZo.CommonTypes;

namespace Processor.Management.Cpu.Service.Message
{
    public class GetCpuCacheInfoViewResponse : Response
    {
        public string CpuCacheL1Data { get; set; }
        public string CpuCacheL1Instruction { get; set; }
        public string CpuCacheL2 { get; set; }
        public string CpuCacheL3 { get; set; }
        public string CpuCacheL1DataWays { get; set; }
        public string CpuCacheL1InstructionWays { get; set; }
        public string CpuCacheL2Ways { get; set; }
        public string CpuCacheL3Ways { get; set; }
    }
}
