/*
 * Result of LoadDriver; the flag is true when the driver was already open.
 */
using MelneZo.CommonTypes;

namespace Processor.Management.Cpu.Service.Message
{
    public class LoadDriverResponse : Response
    {
        public bool DriverServiceWasAlreadyInitialized { get; set; }
    }
}
