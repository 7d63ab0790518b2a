/*
 * Lists the power schemes found; the list starts empty, so it is null only if a caller assigns
 * null.
 */
using System.Collections.Generic;
using MelneZo.CommonTypes;

namespace Processor.Management.Power.Message
{
    public class GetAllPowerSchemesResponse : Response
    {
        public List<PowerScheme> PowerSchemes { get; set; } = new List<PowerScheme>();
    }
}
