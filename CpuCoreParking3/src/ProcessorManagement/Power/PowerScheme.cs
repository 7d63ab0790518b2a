using System;

namespace Processor.Management.Power
{
    public class PowerScheme
    {
        public Guid SchemeGuid { get; set; }
        public string SchemeName { get; set; }
    }
}
