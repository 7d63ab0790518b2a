// STAND-IN for the kernel driver (service QuickCpuRing0) that executes CPUID, reads MSRs and PCI configuration
// registers, and for the processor it reads. RING0_CPU (read at Open) picks the processor: intel (Core i7-8700K),
// amd0f (Athlon 64 X2), amd10 (Phenom II X4) or zen (Ryzen 7 1700X); it has one thread per core,
// Environment.ProcessorCount of them. It answers only the leaves and registers the program reads, with counters,
// clocks, temperatures and powers that move with time since the first Open. Every call holds one lock.
using System;
using System.Diagnostics;
using System.Text;

namespace Ring0
{
    public static class Driver
    {
        private enum Profile { Intel, Amd0F, Amd10, Zen }

        // The processor has been running this long when the driver is first opened.
        private const double UptimeAtOpen = 600;
        private const uint IntelTjMax = 100;
        private const uint IntelBaseRatio = 37;
        private const int IntelEnergyUnit = 14;
        private const int ZenEnergyUnit = 16;
        private static readonly uint[] ResidencyMsrs = { 0x60D, 0x3F8, 0x3F9, 0x3FA };
        private static readonly double[] ResidencyShares = { 0.05, 0.10, 0.25, 0.15 };

        private static readonly object _lock = new object();
        private static readonly Stopwatch _clock = new Stopwatch();
        private static Profile _profile;
        private static int _cores;
        private static uint _amd0fSelect;
        private static uint _smnIndex;

        public static string ServiceName { get { return "QuickCpuRing0"; } }

        public static bool IsOpen { get; private set; }

        public static bool Open()
        {
            lock (_lock)
            {
                if (IsOpen)
                {
                    return true;
                }
                string name = Environment.GetEnvironmentVariable("RING0_CPU");
                switch (string.IsNullOrEmpty(name) ? "intel" : name)
                {
                    case "intel": _profile = Profile.Intel; break;
                    case "amd0f": _profile = Profile.Amd0F; break;
                    case "amd10": _profile = Profile.Amd10; break;
                    case "zen": _profile = Profile.Zen; break;
                    default: return false;
                }
                _cores = Environment.ProcessorCount;
                _amd0fSelect = 0;
                _smnIndex = 0;
                _clock.Start();
                IsOpen = true;
                return true;
            }
        }

        public static void Close()
        {
            lock (_lock)
            {
                IsOpen = false;
            }
        }

        public static bool Cpuid(int thread, uint leaf, uint subleaf, out uint eax, out uint ebx, out uint ecx, out uint edx)
        {
            eax = ebx = ecx = edx = 0;
            lock (_lock)
            {
                if (!IsOpen || thread < 0 || thread >= _cores)
                {
                    return false;
                }
                bool intel = _profile == Profile.Intel;
                uint cores = (uint)_cores;
                if (leaf == 0)
                {
                    // The highest leaves are the last ones this processor answers.
                    eax = intel ? 4u : 1u;
                    string vendor = intel ? "GenuineIntel" : "AuthenticAMD";
                    ebx = Chars(vendor, 0);
                    edx = Chars(vendor, 4);
                    ecx = Chars(vendor, 8);
                    return true;
                }
                if (leaf == 1)
                {
                    // EBX: initial APIC id, logical processor count, CLFLUSH line in 8-byte units.
                    ebx = (uint)thread << 24 | cores << 16 | 8 << 8;
                    switch (_profile)
                    {
                        case Profile.Intel: eax = 0x000906EA; ecx = 0x7FFAFBBF; edx = 0xBFEBFBFF; break;
                        case Profile.Amd0F: eax = 0x00060FB2; ecx = 0x00002001; edx = 0x178BFBFF; break;
                        case Profile.Amd10: eax = 0x00100F43; ecx = 0x00802009; edx = 0x178BFBFF; break;
                        default: eax = 0x00800F11; ecx = 0x7ED8320B; edx = 0x178BFBFF; break;
                    }
                    return true;
                }
                if (leaf == 4 && intel)
                {
                    switch (subleaf)
                    {
                        case 0: IntelCache(1, 1, 8, 64, 64, 0, out eax, out ebx, out ecx); break;
                        case 1: IntelCache(2, 1, 8, 64, 64, 0, out eax, out ebx, out ecx); break;
                        case 2: IntelCache(3, 2, 4, 64, 1024, 0, out eax, out ebx, out ecx); break;
                        case 3: IntelCache(3, 3, 16, 64, 12288, cores - 1, out eax, out ebx, out ecx); break;
                        default: return true;
                    }
                    eax |= (cores - 1) << 26;
                    return true;
                }
                if (leaf == 0x80000000)
                {
                    eax = intel ? 0x80000004u : 0x80000008u;
                    return true;
                }
                if (leaf >= 0x80000002 && leaf <= 0x80000004)
                {
                    int offset = (int)(leaf - 0x80000002) * 16;
                    string brand = Brand();
                    eax = Chars(brand, offset);
                    ebx = Chars(brand, offset + 4);
                    ecx = Chars(brand, offset + 8);
                    edx = Chars(brand, offset + 12);
                    return true;
                }
                if (intel)
                {
                    // Other leaves fail here, while the CPUID instruction itself returns register
                    // values for any leaf it is given.
                    return false;
                }
                // AMD cache descriptors: size, ways (or ways code), lines per tag 1, line 64 bytes.
                if (leaf == 0x80000005)
                {
                    ecx = _profile == Profile.Zen ? 0x20080140u : 0x40020140u;
                    edx = _profile == Profile.Zen ? 0x40040140u : 0x40020140u;
                    return true;
                }
                if (leaf == 0x80000006)
                {
                    switch (_profile)
                    {
                        case Profile.Amd0F: ecx = 0x02008140; edx = 0; break;
                        case Profile.Amd10: ecx = 0x02008140; edx = 12u << 18 | 0xB140; break;
                        default: ecx = 0x02006140; edx = 32u << 18 | 0x8140; break;
                    }
                    return true;
                }
                if (leaf == 0x80000008)
                {
                    eax = 0x3030;
                    ecx = cores - 1;
                    return true;
                }
                return false;
            }
        }

        // False for an MSR the processor does not have.
        public static bool Rdmsr(int thread, uint index, out uint eax, out uint edx)
        {
            eax = edx = 0;
            lock (_lock)
            {
                if (!IsOpen || thread < 0 || thread >= _cores)
                {
                    return false;
                }
                ulong value;
                if (!Msr(thread, index, UptimeAtOpen + _clock.Elapsed.TotalSeconds, out value))
                {
                    return false;
                }
                eax = (uint)value;
                edx = (uint)(value >> 32);
                return true;
            }
        }

        // 0xFFFFFFFF where no device answers.
        public static uint ReadPciConfig(uint bus, uint device, uint function, uint register)
        {
            lock (_lock)
            {
                if (!IsOpen || bus != 0)
                {
                    return 0xFFFFFFFF;
                }
                double t = UptimeAtOpen + _clock.Elapsed.TotalSeconds;
                bool northbridge = device == 0x18 && function == 3;
                if (_profile == Profile.Amd0F && northbridge && register == 0xE4)
                {
                    // Thermtrip status: the selected core's temperature + 49 in [23:16].
                    uint core = _amd0fSelect >> 2;
                    return (uint)Math.Round(Temperature(t, (int)core) + 49) << 16 | _amd0fSelect;
                }
                if (_profile == Profile.Amd10 && northbridge && register == 0xA4)
                {
                    return EighthsOfDegree(DieTemperature(t));
                }
                if (_profile == Profile.Zen && device == 0 && function == 0)
                {
                    if (register == 0x60)
                    {
                        return _smnIndex;
                    }
                    if (register == 0x64)
                    {
                        // SMN 0x59800 is Tctl, which runs 20 degrees above the die on a 1700X.
                        return _smnIndex == 0x59800 ? EighthsOfDegree(DieTemperature(t) + 20) : 0xFFFFFFFF;
                    }
                }
                return 0xFFFFFFFF;
            }
        }

        public static void WritePciConfig(uint bus, uint device, uint function, uint register, uint value)
        {
            lock (_lock)
            {
                if (!IsOpen || bus != 0)
                {
                    return;
                }
                if (_profile == Profile.Amd0F && device == 0x18 && function == 3 && register == 0xE4)
                {
                    _amd0fSelect = value & 4;
                }
                else if (_profile == Profile.Zen && device == 0 && function == 0 && register == 0x60)
                {
                    _smnIndex = value;
                }
            }
        }

        private static bool Msr(int core, uint index, double t, out ulong value)
        {
            double hz = TscMhz() * 1e6;
            value = 0;
            switch (index)
            {
                case 0x10:
                case 0xE7:
                    value = (ulong)(hz * t);
                    return true;
                case 0xE8:
                    value = (ulong)(hz * Integral(t, Performance(core)));
                    return true;
            }
            if (_profile == Profile.Intel)
            {
                return IntelMsr(core, index, t, hz, out value);
            }
            if (_profile == Profile.Amd10 && index == 0xC0010071)
            {
                // COFVID status: frequency 100 * (fid + 0x10) / 2^did MHz with did 0.
                double mhz = TscMhz() * Value(t, Performance(core));
                value = (ulong)Math.Round(mhz / 100) - 0x10;
                return true;
            }
            if (_profile != Profile.Zen)
            {
                return false;
            }
            switch (index)
            {
                case 0xC0010293:
                    // Hardware P-state status: VID [21:14] (1.55 V - 6.25 mV steps), divisor [13:8], fid [7:0] (fid * 200 / divisor MHz).
                    double performance = Value(t, Performance(core));
                    double volts = 0.9 + 0.45 * (performance - 0.8) / 0.4;
                    double mhz = TscMhz() * performance;
                    value = (ulong)Math.Round((1.55 - volts) / 0.00625) << 14 | 8 << 8 | (ulong)Math.Round(mhz / 25);
                    return true;
                case 0xC0010299:
                    // Power unit [3:0], energy unit [12:8], time unit [19:16].
                    value = 0x000A0003 | ZenEnergyUnit << 8;
                    return true;
                case 0xC001029A:
                    value = Energy(Integral(t, ZenCorePower(core)), ZenEnergyUnit);
                    return true;
                case 0xC001029B:
                    value = Energy(CoresEnergy(t, ZenCorePower) + Integral(t, new Wave(15, 5, 17, 0)), ZenEnergyUnit);
                    return true;
            }
            return false;
        }

        private static bool IntelMsr(int core, uint index, double t, double hz, out ulong value)
        {
            value = 0;
            switch (index)
            {
                case 0x1A2:
                    value = IntelTjMax << 16;
                    return true;
                case 0x19C:
                    // Reading valid, 1 degree resolution, distance to TjMax in [22:16].
                    value = 0x88000000 | (IntelTjMax - (uint)Math.Round(Temperature(t, core))) << 16;
                    return true;
                case 0x1B1:
                    value = (IntelTjMax - (uint)Math.Round(DieTemperature(t))) << 16;
                    return true;
                case 0x606:
                    // Power unit [3:0], energy unit [12:8], time unit [19:16].
                    value = 0x000A0003 | IntelEnergyUnit << 8;
                    return true;
                case 0x611:
                    value = Energy(CoresEnergy(t, IntelCorePower) + Integral(t, new Wave(6, 2, 17, 0)), IntelEnergyUnit);
                    return true;
                case 0x639:
                    value = Energy(CoresEnergy(t, IntelCorePower), IntelEnergyUnit);
                    return true;
                case 0x619:
                    value = Energy(Integral(t, new Wave(2.5, 1, 23, 0)), IntelEnergyUnit);
                    return true;
                case 0xCE:
                    // Minimum ratio 8 in [47:40], maximum non-turbo ratio in [15:8].
                    value = 8UL << 40 | IntelBaseRatio << 8;
                    return true;
                case 0x198:
                    value = (ulong)Math.Round(IntelBaseRatio * Value(t, Performance(core))) << 8;
                    return true;
                case 0x60D:
                case 0x3F8:
                case 0x3F9:
                case 0x3FA:
                    // Package C2, C3, C6, C7 residency: TSC ticks spent in the state, together at most 88 %.
                    int state = Array.IndexOf(ResidencyMsrs, index);
                    value = (ulong)(hz * Integral(t, new Wave(ResidencyShares[state], ResidencyShares[state] * 0.6, 13, state)));
                    return true;
                case 0xE2:
                    // Package C-state limit 8, demotion enabled, configuration not locked (bit 15 clear).
                    value = 0x1E000008;
                    return true;
            }
            return false;
        }

        // mean + swing * sin(2 pi t / period + phase)
        private struct Wave
        {
            public readonly double Mean, Swing, Period, Phase;

            public Wave(double mean, double swing, double period, double phase)
            {
                Mean = mean;
                Swing = swing;
                Period = period;
                Phase = phase;
            }
        }

        private static double Value(double t, Wave w)
        {
            return w.Mean + w.Swing * Math.Sin(2 * Math.PI * t / w.Period + w.Phase);
        }

        private static double Integral(double t, Wave w)
        {
            double omega = 2 * Math.PI / w.Period;
            return w.Mean * t + w.Swing * (Math.Cos(w.Phase) - Math.Cos(omega * t + w.Phase)) / omega;
        }

        // Clock relative to the nominal one, 0.8 to 1.2.
        private static Wave Performance(int core)
        {
            return new Wave(1, 0.2, 7, 1.1 * core);
        }

        private static Wave IntelCorePower(int core)
        {
            return new Wave(4, 3, 11, core);
        }

        private static Wave ZenCorePower(int core)
        {
            return new Wave(6, 3, 11, core);
        }

        private static double CoresEnergy(double t, Func<int, Wave> power)
        {
            double joules = 0;
            for (int core = 0; core < _cores; core++)
            {
                joules += Integral(t, power(core));
            }
            return joules;
        }

        // A 32-bit counter of 1/2^unit J steps.
        private static ulong Energy(double joules, int unit)
        {
            return (ulong)(joules * (1 << unit)) & 0xFFFFFFFF;
        }

        private static double Temperature(double t, int core)
        {
            return Value(t, new Wave(50, 15, 40, 0.9 * core));
        }

        private static double DieTemperature(double t)
        {
            double hottest = 0;
            for (int core = 0; core < _cores; core++)
            {
                hottest = Math.Max(hottest, Temperature(t, core));
            }
            return hottest;
        }

        private static uint EighthsOfDegree(double celsius)
        {
            return (uint)Math.Round(celsius * 8) << 21;
        }

        private static double TscMhz()
        {
            switch (_profile)
            {
                case Profile.Intel: return IntelBaseRatio * 100;
                case Profile.Amd0F: return 2500;
                case Profile.Amd10: return 3200;
                default: return 3400;
            }
        }

        private static string Brand()
        {
            switch (_profile)
            {
                case Profile.Intel: return "Intel(R) Core(TM) i7-8700K CPU @ 3.70GHz";
                case Profile.Amd0F: return "AMD Athlon(tm) 64 X2 Dual Core Processor 4800+";
                case Profile.Amd10: return "AMD Phenom(tm) II X4 955 Processor";
                default: return "AMD Ryzen 7 1700X Eight-Core Processor";
            }
        }

        // Leaf 4: type, level, self-initializing, threads sharing - 1; ways, partitions, line size; sets (all minus one).
        private static void IntelCache(uint type, uint level, uint ways, uint line, uint sets, uint sharing,
            out uint eax, out uint ebx, out uint ecx)
        {
            eax = type | level << 5 | 1 << 8 | sharing << 14;
            ebx = (ways - 1) << 22 | line - 1;
            ecx = sets - 1;
        }

        // Four bytes of an ASCII string from offset, little-endian, NUL past its end.
        private static uint Chars(string text, int offset)
        {
            return BitConverter.ToUInt32(Encoding.ASCII.GetBytes(text.PadRight(48, '\0')), offset);
        }
    }
}
