/*
 * Reads Zen sensors: Tctl through the SMN index and data registers of PCI device 0:0.0, Tdie as
 * Tctl minus a per-model offset taken from the brand string, a VID voltage per core, and package
 * and per-core power from energy-counter MSRs. The constructor reads the energy unit once,
 * registers only the power counters whose MSR reads, and then calls Invalidate once so every
 * counter has a baseline. Power values therefore appear from the second Invalidate on.
 */
using System.Collections.Generic;
using Ring0;

namespace Processor.Management.Cpu
{
    // Family 17h (Zen).
    public sealed class AmdCpu17 : CpuBase
    {
        private const uint SmnAddress = 0x60;
        private const uint SmnData = 0x64;
        private const uint SmnThermal = 0x59800;

        private readonly float _tdieOffset;
        private readonly Sensor _tctl;
        private readonly Sensor _tdie;
        private readonly Sensor[] _coreVids;
        private readonly List<MsrCounter> _powers = new List<MsrCounter>();
        private readonly double _energyUnit;

        public AmdCpu17()
        {
            _tdieOffset = TdieOffset(ReadBrandString());
            _tctl = Add("Core (Tctl)", SensorType.Temperature);
            _tdie = Add("Core (Tdie)", SensorType.Temperature);
            _coreVids = new Sensor[CoreCount];
            for (int i = 0; i < CoreCount; i++)
            {
                _coreVids[i] = Add($"Core #{i + 1} VID", SensorType.Voltage);
            }
            Driver.Rdmsr(0, 0xC0010299, out uint powerUnit, out _);
            _energyUnit = EnergyUnit(powerUnit);
            AddCounter(_powers, "Package Power", SensorType.Power, 0, 0xC001029B, true);
            for (int i = 0; i < CoreCount; i++)
            {
                AddCounter(_powers, $"Core #{i + 1} Power", SensorType.Power, CoreThread(i), 0xC001029A, true);
            }
            Invalidate();
        }

        public override void Invalidate()
        {
            // Taken first so every power value in this pass divides by the same elapsed time.
            double seconds = Interval();
            // The SMN address has to be written before the data register is read; reversed, the
            // read would return whatever address was set before.
            Driver.WritePciConfig(0, 0, 0, SmnAddress, SmnThermal);
            float tctl = ReportedTemperature(Driver.ReadPciConfig(0, 0, 0, SmnData));
            _tctl.Value = tctl;
            // Example: an 1800X reporting a Tctl of 70 shows a Tdie of 50.
            _tdie.Value = tctl - _tdieOffset;
            for (int i = 0; i < CoreCount; i++)
            {
                float? vid = null;
                if (Driver.Rdmsr(CoreThread(i), 0xC0010293, out uint pStateStatus, out _))
                {
                    vid = CoreVid(pStateStatus);
                }
                _coreVids[i].Value = vid;
            }
            UpdatePowers(_powers, _energyUnit, seconds);
        }

        // Tctl runs ahead of the die temperature on these parts.
        internal static float TdieOffset(string brandString)
        {
            // The 20-degree models are checked first; a string naming none of the four models gets
            // 0, so Tdie then equals Tctl.
            if (brandString.Contains("1600X") || brandString.Contains("1700X") || brandString.Contains("1800X"))
            {
                return 20;
            }
            return brandString.Contains("2700X") ? 10 : 0;
        }

        // Volts from the current VID [21:14].
        internal static float CoreVid(uint pStateStatus)
        {
            // Example: a field of 80 gives 1.55 - 0.5 = 1.05 V.
            return 1.55f - 0.00625f * ((pStateStatus >> 14) & 0xFF);
        }
    }
}
