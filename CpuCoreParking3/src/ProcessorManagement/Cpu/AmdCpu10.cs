/*
 * Reads sensors for AMD families 10h to 16h: one temperature from PCI device 18h, function 3,
 * register A4h, a clock per core from that core's current P-state MSR, and the shared load
 * sensors. The constructor registers them in that order and calls Invalidate once, so they hold a
 * first reading.
 */
using Ring0;

namespace Processor.Management.Cpu
{
    // Families 10h to 16h.
    public sealed class AmdCpu10 : CpuBase
    {
        private readonly Sensor _temperature;
        private readonly Sensor[] _coreClocks;

        public AmdCpu10()
        {
            _temperature = Add("CPU Cores", SensorType.Temperature);
            _coreClocks = new Sensor[CoreCount];
            for (int i = 0; i < CoreCount; i++)
            {
                _coreClocks[i] = Add($"CPU Core #{i + 1}", SensorType.Clock);
            }
            AddLoadSensors();
            Invalidate();
        }

        public override void Invalidate()
        {
            _temperature.Value = ReportedTemperature(Driver.ReadPciConfig(0, 0x18, 3, 0xA4));
            for (int i = 0; i < CoreCount; i++)
            {
                float? clock = null;
                // A failed MSR read sets the clock to null instead of keeping the old value.
                if (Driver.Rdmsr(CoreThread(i), 0xC0010071, out uint cofVidStatus, out _))
                {
                    clock = CoreClock(cofVidStatus);
                }
                _coreClocks[i].Value = clock;
            }
            UpdateLoads();
        }

        // MHz from the current P-state: 100 * (fid [5:0] + 10h) / 2^did [8:6].
        internal static float CoreClock(uint cofVidStatus)
        {
            uint fid = cofVidStatus & 0x3F;
            int did = (int)((cofVidStatus >> 6) & 0x7);
            // Example: fid 0Ch and did 1 give 100 * (12 + 16) / 2 = 1400 MHz.
            return 100f * (fid + 0x10) / (1 << did);
        }
    }
}
