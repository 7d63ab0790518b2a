using System.Collections.Generic;

namespace Processor.Management.Cpu
{
    // SKELETON: completed by issue 3.
    public abstract class CpuBase
    {
        public CpuVendor Vendor { get; protected set; }
        public uint Family { get; protected set; }
        public uint Model { get; protected set; }
        public uint Stepping { get; protected set; }
        public IList<ISensor> Sensors { get; } = new List<ISensor>();
        public bool CStateEnabled { get; protected set; }
        public bool CStateSettingsEnabled { get; protected set; }

        public abstract void Invalidate();
    }
}
