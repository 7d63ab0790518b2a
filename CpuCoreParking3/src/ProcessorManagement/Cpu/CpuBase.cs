/*
 * Base for the vendor-specific sensor readers. The constructor decodes vendor, family, model,
 * stepping and core count from CPUID. Derived classes register sensors through Add, which gives
 * each sensor an index within its type, and then refresh them in Invalidate. MsrCounter keeps the
 * last raw reading, so energy and tick counters become rates over the time that Interval measures
 * between refreshes. Every hardware access goes through the Ring0 Driver, and construction throws
 * if the driver does not answer CPUID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Ring0;

namespace Processor.Management.Cpu
{
    public abstract class CpuBase
    {
        /// <summary>
        /// Pairs each load sensor with the Windows performance counter that feeds it;
        /// AddLoadSensors fills the list and UpdateLoads reads it.
        /// </summary>
        private readonly List<KeyValuePair<Sensor, PerformanceCounter>> _loads = new List<KeyValuePair<Sensor, PerformanceCounter>>();
        private readonly Stopwatch _interval = new Stopwatch();

        protected CpuBase()
        {
            uint signature = Cpuid(1)[0];
            Vendor = ReadVendor();
            Family = ComposeFamily(signature);
            Model = ComposeModel(signature);
            Stepping = signature & 0xF;
            // The vendor is read first because the core count takes its CPUID leaf by vendor.
            CoreCount = ReadCoreCount(Vendor);
        }

        public CpuVendor Vendor { get; }
        public uint Family { get; }
        public uint Model { get; }
        public uint Stepping { get; }
        public IList<ISensor> Sensors { get; } = new List<ISensor>();
        public bool CStateEnabled { get; protected set; }
        public bool CStateSettingsEnabled { get; protected set; }

        /// <summary>
        /// Physical cores from CPUID, which can be fewer than Environment.ProcessorCount when cores
        /// run several threads.
        /// </summary>
        protected int CoreCount { get; }

        public abstract void Invalidate();

        // Registers of a core are read on its first thread.
        protected int CoreThread(int core)
        {
            // Example: with 4 cores and 8 logical processors, core 1 maps to thread 2 and core 3
            // to thread 6.
            return core * Environment.ProcessorCount / CoreCount;
        }

        // The index is the sensor's place among the sensors of its type.
        protected Sensor Add(string name, SensorType sensorType)
        {
            // Example: in IntelCpu the bus clock is the first Clock sensor and gets index 0, so
            // the core clocks start at 1; the order of Add calls therefore fixes each index.
            var sensor = new Sensor(name, Sensors.Count(s => s.SensorType == sensorType), sensorType);
            Sensors.Add(sensor);
            return sensor;
        }

        // Adds the counter's sensor only where its MSR reads.
        protected void AddCounter(IList<MsrCounter> counters, string name, SensorType sensorType, int thread, uint index, bool energy)
        {
            // The trial read probes the MSR; where it fails, neither a sensor nor a counter is
            // created, so the list can hold fewer counters than there were calls.
            if (Driver.Rdmsr(thread, index, out _, out _))
            {
                counters.Add(new MsrCounter(Add(name, sensorType), thread, index, energy));
            }
        }

        protected void AddLoadSensors()
        {
            AddLoad("CPU Total", "_Total");
            // One load sensor per logical processor, named after the Processor counter's instances
            // 0 to n-1, following the _Total instance.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                AddLoad($"CPU Core #{i + 1}", i.ToString(CultureInfo.InvariantCulture));
            }
        }

        protected void UpdateLoads()
        {
            foreach (var load in _loads)
            {
                // NextValue of a rate counter returns 0 on its first call, so loads show 0 after
                // the constructor's Invalidate and real values from the next refresh on.
                load.Key.Value = load.Value.NextValue();
            }
        }

        // Seconds since the previous call; 0 on the first.
        protected double Interval()
        {
            // IsRunning is false only before the first call; Restart then starts the watch, so
            // each later call measures from the previous one.
            double seconds = _interval.IsRunning ? _interval.Elapsed.TotalSeconds : 0;
            _interval.Restart();
            return seconds;
        }

        protected static void UpdatePowers(IEnumerable<MsrCounter> counters, double energyUnit, double seconds)
        {
            foreach (var counter in counters)
            {
                // Delta is taken even when seconds is 0, so the first refresh stores each
                // counter's baseline.
                ulong? energy = counter.Delta();
                // With no delta or no elapsed time, the sensor keeps its previous value and does
                // not go null.
                if (energy.HasValue && seconds > 0)
                {
                    // Example: 65536 counts at 1/65536 J each over 0.5 s give 2 W.
                    counter.Sensor.Value = (float)(energy.Value * energyUnit / seconds);
                }
            }
        }

        private void AddLoad(string name, string instance)
        {
            _loads.Add(new KeyValuePair<Sensor, PerformanceCounter>(Add(name, SensorType.Load),
                new PerformanceCounter("Processor", "% Processor Time", instance)));
        }

        internal static uint[] Cpuid(uint leaf, uint subleaf = 0)
        {
            // A failed call throws instead of returning zeros; the information provider catches it
            // and reports failure.
            if (!Driver.Cpuid(0, leaf, subleaf, out uint eax, out uint ebx, out uint ecx, out uint edx))
            {
                throw new InvalidOperationException($"The driver did not answer CPUID leaf 0x{leaf:X}.");
            }
            return new[] { eax, ebx, ecx, edx };
        }

        internal static bool Rdmsr64(int thread, uint index, out ulong value)
        {
            bool read = Driver.Rdmsr(thread, index, out uint eax, out uint edx);
            // EDX gives the high 32 bits and EAX the low; the value is assembled even when the
            // read fails, so callers must check the result.
            value = (ulong)edx << 32 | eax;
            return read;
        }

        internal static CpuVendor ReadVendor()
        {
            uint[] leaf = Cpuid(0);
            string vendor = Ascii(leaf[1], leaf[3], leaf[2]);
            // The vendor text is the bytes of EBX, EDX and ECX in that order; anything other than
            // the two known strings maps to Unknown.
            return vendor == "GenuineIntel" ? CpuVendor.Intel : vendor == "AuthenticAMD" ? CpuVendor.Amd : CpuVendor.Unknown;
        }

        internal static string ReadBrandString()
        {
            // Leaves 80000002h to 80000004h give 48 bytes of brand text; padding NULs and spaces
            // are trimmed from both ends.
            return Ascii(Cpuid(0x80000002).Concat(Cpuid(0x80000003)).Concat(Cpuid(0x80000004)).ToArray()).Trim('\0', ' ');
        }

        internal static int ReadCoreCount(CpuVendor vendor)
        {
            // Intel uses bits 31:26 of leaf 4 EAX plus one; any other vendor, Unknown included,
            // uses bits 7:0 of leaf 80000008h ECX plus one.
            return vendor == CpuVendor.Intel ? (int)(Cpuid(4)[0] >> 26) + 1 : (int)(Cpuid(0x80000008)[2] & 0xFF) + 1;
        }

        // Leaf 1 EAX: the extended family counts only when the base family is 0Fh.
        internal static uint ComposeFamily(uint signature)
        {
            uint family = (signature >> 8) & 0xF;
            // Example: base family 0Fh with extended family 08h gives 17h, while base family 6
            // stays 6.
            return family == 0xF ? family + ((signature >> 20) & 0xFF) : family;
        }

        // Leaf 1 EAX: the extended model counts only for base family 6 and 0Fh.
        internal static uint ComposeModel(uint signature)
        {
            uint family = (signature >> 8) & 0xF;
            uint model = (signature >> 4) & 0xF;
            // Example: base family 6, extended model 9 and model 0Eh give 9Eh.
            return family == 6 || family == 0xF ? ((signature >> 16) & 0xF) << 4 | model : model;
        }

        // Joules per count: 1/2^[12:8] of the power unit MSR.
        internal static double EnergyUnit(uint powerUnit)
        {
            // Example: a field of 16 gives 1/65536 J, about 15.3 microjoules per count.
            return 1.0 / (1L << (int)((powerUnit >> 8) & 0x1F));
        }

        // Energy counters are 32 bits wide and wrap.
        internal static uint EnergyDelta(uint previous, uint current)
        {
            // Unsigned subtraction gives the right answer across one wrap: previous FFFFFFF0h and
            // current 10h give 20h (32); two or more wraps between reads look the same as one.
            return unchecked(current - previous);
        }

        // AMD's reported temperature, [31:21] in 1/8 degrees.
        internal static float ReportedTemperature(uint value)
        {
            // Example: a field of 400 gives 50.0 degrees.
            return ((value >> 21) & 0x7FF) / 8f;
        }

        private static string Ascii(params uint[] registers)
        {
            // Each register becomes four bytes in the machine's byte order, so on little-endian
            // machines its lowest byte comes first in the text.
            return Encoding.ASCII.GetString(registers.SelectMany(BitConverter.GetBytes).ToArray());
        }

        // A counter MSR; Delta() is its change since the previous read, null on the first read.
        protected sealed class MsrCounter
        {
            private readonly int _thread;
            private readonly uint _index;
            private readonly bool _energy;
            /// <summary>
            /// The raw value from the last successful read; null until the first one.
            /// </summary>
            private ulong? _last;

            public MsrCounter(Sensor sensor, int thread, uint index, bool energy)
            {
                Sensor = sensor;
                _thread = thread;
                _index = index;
                _energy = energy;
            }

            public Sensor Sensor { get; }

            public ulong? Delta()
            {
                // A failed read returns null and keeps the stored baseline, so the next good read
                // is measured against the older value.
                if (!Rdmsr64(_thread, _index, out ulong current))
                {
                    return null;
                }
                if (_energy)
                {
                    // Energy MSRs count only in their low 32 bits, so the high half is dropped
                    // before the value is stored or compared.
                    current &= 0xFFFFFFFF;
                }
                ulong? delta = null;
                if (_last.HasValue)
                {
                    // Non-energy counters such as the TSC use plain 64-bit subtraction.
                    delta = _energy ? EnergyDelta((uint)_last.Value, (uint)current) : current - _last.Value;
                }
                _last = current;
                return delta;
            }
        }
    }
}
