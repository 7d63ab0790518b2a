/*
 * Result of GetCpuIdResponse: the vendor, plus the composed family and model, the base model and
 * the stepping as uppercase hex without a prefix.
 */
using MelneZo.CommonTypes;

namespace Processor.Management.Cpu.Service.Message
{
    public class CpuIdResponse : Response
    {
        public CpuVendor Vendor { get; set; }
        public string FamilyHex { get; set; }
        public string ModelBaseHex { get; set; }
        public string ModelHex { get; set; }
        public string SteppingHex { get; set; }
    }
}
