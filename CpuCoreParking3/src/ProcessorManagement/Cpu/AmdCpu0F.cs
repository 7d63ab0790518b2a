/*
 * Creates a temperature sensor for each of up to two cores, plus load sensors, and reads them once
 * so values exist before the first refresh. Invalidate selects each core in turn with a PCI
 * configuration write, then reads the same register back.
 */
using System;
using Ring0;

namespace Processor.Management.Cpu
{
    // Family 0Fh: the thermal register of the miscellaneous device 0:18.3 shows one of two cores at a time.
    public sealed class AmdCpu0F : CpuBase
    {
        private readonly Sensor[] _coreTemperatures;

        public AmdCpu0F()
        {
            // Cores beyond the second get no temperature sensor.
            _coreTemperatures = new Sensor[Math.Min(CoreCount, 2)];
            for (int i = 0; i < _coreTemperatures.Length; i++)
            {
                _coreTemperatures[i] = Add($"CPU Core #{i + 1}", SensorType.Temperature);
            }
            AddLoadSensors();
            Invalidate();
        }

        public override void Invalidate()
        {
            for (int i = 0; i < _coreTemperatures.Length; i++)
            {
                // Bit 2 selects the core.
                Driver.WritePciConfig(0, 0x18, 3, 0xE4, (uint)i << 2);
                // The write must come before the read so the register reports the selected core.
                // Example: a read whose bits 16–23 hold 0x5A (90) gives 90 − 49 = 41.
                _coreTemperatures[i].Value = CoreTemperature(Driver.ReadPciConfig(0, 0x18, 3, 0xE4));
            }
            UpdateLoads();
        }

        internal static float CoreTemperature(uint thermtrip)
        {
            // Only bits 16–23 are used, so the result ranges from −49 to 206.
            return (float)((thermtrip >> 16) & 0xFF) - 49;
        }
    }
}
