using MelneZo.CommonTypes;

namespace Processor.Management.Power.Message
{
    public class SavePowerSettingsResponse : Response
    {
    }
}
