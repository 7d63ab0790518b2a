/*
 * Reads Intel sensors: per-core and package temperatures below TjMax, loads, package, core and
 * DRAM power, a bus clock derived from the TSC rate and the non-turbo ratio, a multiplier and
 * clock per core, and C-state residencies as a share of TSC ticks. The constructor reads the fixed
 * values (TjMax per core, the energy unit and the non-turbo ratio), registers sensors in an order
 * that sets their indexes, and probes the optional MSRs through AddCounter. It ends with one
 * Invalidate, so every counter has a baseline.
 */
using System.Collections.Generic;
using Ring0;

namespace Processor.Management.Cpu
{
    public sealed class IntelCpu : CpuBase
    {
        /// <summary>
        /// The raw temperature-target MSR of each core, read once at construction.
        /// </summary>
        private readonly uint[] _temperatureTargets;
        private readonly Sensor[] _coreTemperatures;
        private readonly Sensor _packageTemperature;
        private readonly List<MsrCounter> _powers = new List<MsrCounter>();
        private readonly double _energyUnit;
        private readonly uint _nonTurboRatio;
        private readonly Sensor _busClock;
        private readonly Sensor[] _coreClocks;
        private readonly Sensor[] _multipliers;
        private readonly List<MsrCounter> _residencies = new List<MsrCounter>();
        /// <summary>
        /// Tracks the TSC on thread 0. It has no sensor and serves only as the time base for the
        /// bus clock and the residencies.
        /// </summary>
        private readonly MsrCounter _tsc = new MsrCounter(null, 0, 0x10, false);

        public IntelCpu()
        {
            _temperatureTargets = new uint[CoreCount];
            _coreTemperatures = new Sensor[CoreCount];
            for (int i = 0; i < CoreCount; i++)
            {
                // Each core's target is read on that core's own first thread and kept for
                // converting its later readings.
                Driver.Rdmsr(CoreThread(i), 0x1A2, out _temperatureTargets[i], out _);
                _coreTemperatures[i] = Add($"CPU Core #{i + 1}", SensorType.Temperature);
            }
            _packageTemperature = Add("CPU Package", SensorType.Temperature);

            AddLoadSensors();

            Driver.Rdmsr(0, 0x606, out uint powerUnit, out _);
            _energyUnit = EnergyUnit(powerUnit);
            AddCounter(_powers, "CPU Package", SensorType.Power, 0, 0x611, true);
            AddCounter(_powers, "CPU Cores", SensorType.Power, 0, 0x639, true);
            AddCounter(_powers, "CPU DRAM", SensorType.Power, 0, 0x619, true);

            // The bus clock comes first: the form takes the first clock sensor as the bus.
            Driver.Rdmsr(0, 0xCE, out uint platformInfo, out _);
            // Bits 15:8 of the platform info MSR; a ratio of 0 makes Invalidate leave the bus
            // clock null.
            _nonTurboRatio = (platformInfo >> 8) & 0xFF;
            _busClock = Add("Bus Speed", SensorType.Clock);
            _coreClocks = new Sensor[CoreCount];
            _multipliers = new Sensor[CoreCount];
            for (int i = 0; i < CoreCount; i++)
            {
                _coreClocks[i] = Add($"CPU Core #{i + 1}", SensorType.Clock);
            }
            for (int i = 0; i < CoreCount; i++)
            {
                _multipliers[i] = Add($"CPU Core #{i + 1}", SensorType.Multiplier);
            }

            AddCounter(_residencies, "C2", SensorType.Residency, 0, 0x60D, false);
            AddCounter(_residencies, "C3", SensorType.Residency, 0, 0x3F8, false);
            AddCounter(_residencies, "C6", SensorType.Residency, 0, 0x3F9, false);
            AddCounter(_residencies, "C7", SensorType.Residency, 0, 0x3FA, false);
            // C-states count as enabled when at least one residency MSR reads.
            CStateEnabled = _residencies.Count > 0;
            // Bit 15 of the C-state configuration locks it.
            CStateSettingsEnabled = Driver.Rdmsr(0, 0xE2, out uint cStateConfig, out _) && (cStateConfig & 0x8000) == 0;

            Invalidate();
        }

        public override void Invalidate()
        {
            // Taken first so the power values and the bus clock in this pass share one elapsed
            // time.
            double seconds = Interval();
            for (int i = 0; i < CoreCount; i++)
            {
                _coreTemperatures[i].Value = ReadTemperature(CoreThread(i), 0x19C, _temperatureTargets[i]);
            }
            // The package temperature is measured against core 0's TjMax.
            _packageTemperature.Value = ReadTemperature(0, 0x1B1, _temperatureTargets[0]);

            UpdateLoads();
            UpdatePowers(_powers, _energyUnit, seconds);

            // Read before the residency loop, which divides by these ticks; it is null on the
            // first refresh, which leaves the bus and the core clocks null.
            ulong? tscTicks = _tsc.Delta();
            float? bus = null;
            if (tscTicks.HasValue && seconds > 0 && _nonTurboRatio > 0)
            {
                // MHz as ticks per second divided by the non-turbo ratio; example: 3.6e9 ticks in
                // 1 s at ratio 36 give 100 MHz.
                bus = (float)(tscTicks.Value / seconds / 1e6 / _nonTurboRatio);
            }
            _busClock.Value = bus;
            for (int i = 0; i < CoreCount; i++)
            {
                float? multiplier = null;
                if (Driver.Rdmsr(CoreThread(i), 0x198, out uint perfStatus, out _))
                {
                    // The current ratio, from bits 15:8 of the performance status MSR.
                    multiplier = (perfStatus >> 8) & 0xFF;
                }
                _multipliers[i].Value = multiplier;
                // Lifted multiplication: a null bus or a null multiplier makes the clock null.
                // Example: 100 MHz times 42 gives 4200 MHz.
                _coreClocks[i].Value = bus * multiplier;
            }

            foreach (var residency in _residencies)
            {
                ulong? ticks = residency.Delta();
                // The lifted comparison is false when tscTicks is null or 0, which keeps the
                // division below from running on those cases.
                if (ticks.HasValue && tscTicks > 0)
                {
                    // Example: 720e6 C6 ticks against 3.6e9 TSC ticks give 20 percent.
                    residency.Sensor.Value = (float)(100.0 * ticks.Value / tscTicks.Value);
                }
            }
        }

        // TjMax is [23:16] of the temperature target; the thermal status gives [22:16] degrees below it.
        internal static float CoreTemperature(uint temperatureTarget, uint thermalStatus)
        {
            // Example: a TjMax field of 100 and a status field of 35 give 65 degrees.
            return (float)((temperatureTarget >> 16) & 0xFF) - ((thermalStatus >> 16) & 0x7F);
        }

        private static float? ReadTemperature(int thread, uint index, uint temperatureTarget)
        {
            // A failed read makes the sensor null for this refresh.
            if (!Driver.Rdmsr(thread, index, out uint thermalStatus, out _))
            {
                return null;
            }
            return CoreTemperature(temperatureTarget, thermalStatus);
        }
    }
}
