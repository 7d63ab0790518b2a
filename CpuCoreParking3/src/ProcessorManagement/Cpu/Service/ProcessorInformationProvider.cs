/*
 * Answers processor queries and wraps each result in a Response with Success, Message and, on
 * exceptions, the stack trace. It opens and closes the Ring0 driver, decodes CPUID for identity,
 * core counts and caches, picks a sensor reader by vendor and family, and measures frequency from
 * the TSC and the APERF/MPERF pair. An instance keeps state across calls: the measured base
 * frequency is cached after its first success, and the current frequency compares against the
 * counters from the previous call, so repeated calls must go to the same instance.
 */
using System;
using System.Diagnostics;
using System.Threading;
using MelneZo.CommonTypes;
using Processor.Management.Cpu.Model;
using Processor.Management.Cpu.Service.Message;
using Ring0;

namespace Processor.Management.Cpu.Service
{
    public class ProcessorInformationProvider
    {
        /// <summary>
        /// MSR indexes of the time-stamp counter and of the two counters used to scale the
        /// frequency.
        /// </summary>
        private const uint Tsc = 0x10;
        private const uint Mperf = 0xE7;
        private const uint Aperf = 0xE8;

        // Ways of AMD's L2/L3 associativity codes; -1 is fully associative, 0 none.
        private static readonly int[] AmdWays = { 0, 1, 2, 0, 4, 0, 8, 0, 16, 0, 32, 48, 64, 96, 128, -1 };

        /// <summary>
        /// GHz, set once the first TSC measurement succeeds.
        /// </summary>
        private double? _maxCpuFrequency;
        /// <summary>
        /// True when _lastAperf and _lastMperf hold a valid previous sample.
        /// </summary>
        private bool _hasPerformanceSample;
        private ulong _lastAperf;
        private ulong _lastMperf;

        public LoadDriverResponse LoadDriver()
        {
            // A second open is skipped when the driver is already open, and the flag reports that
            // case.
            if (Driver.IsOpen)
            {
                return new LoadDriverResponse { Success = true, DriverServiceWasAlreadyInitialized = true };
            }
            var response = new LoadDriverResponse { Success = Driver.Open() };
            if (!response.Success)
            {
                response.Message = $"Unable to open the driver {Driver.ServiceName}.";
            }
            return response;
        }

        public void UnloadDriver()
        {
            // Closes the driver even if this instance was not the one that opened it.
            Driver.Close();
        }

        public GetProcessorBasicInformationResponse GetProcessorBasicInformation()
        {
            try
            {
                uint[] leaf1 = CpuBase.Cpuid(1);
                uint signature = leaf1[0];
                // The revision is the model shifted left 8 bits with the stepping in the low bits,
                // as a decimal string: model 9Eh and stepping 0Ah give 9E0Ah, shown as 40458. The
                // id is leaf 1 EDX followed by EAX as 16 hex digits. The base frequency call can
                // block for about 100 ms the first time.
                var information = new CpuBasicInformation
                {
                    ProcessorName = CpuBase.ReadBrandString(),
                    ProcessorRevision = (CpuBase.ComposeModel(signature) << 8 | signature & 0xF).ToString(),
                    ProcessorId = $"{leaf1[3]:X8}{signature:X8}",
                    BaseFrequency = GetMaxCpuFrequency(),
                    NumberOfCores = CpuBase.ReadCoreCount(CpuBase.ReadVendor()),
                    NumberOfLogicalCores = Environment.ProcessorCount
                };
                return new GetProcessorBasicInformationResponse { Success = true, CpuInformation = information };
            }
            catch (Exception ex)
            {
                // Core counts of -1 mark the failure for callers that read the numbers without
                // checking Success.
                var information = new CpuBasicInformation { NumberOfCores = -1, NumberOfLogicalCores = -1 };
                return Failed(new GetProcessorBasicInformationResponse { CpuInformation = information }, ex);
            }
        }

        public CpuIdResponse GetCpuIdResponse()
        {
            try
            {
                uint signature = CpuBase.Cpuid(1)[0];
                // Family and model are composed as in CpuBase, while ModelBaseHex holds the four
                // base bits alone.
                return new CpuIdResponse
                {
                    Success = true,
                    Vendor = CpuBase.ReadVendor(),
                    FamilyHex = CpuBase.ComposeFamily(signature).ToString("X"),
                    ModelBaseHex = ((signature >> 4) & 0xF).ToString("X"),
                    ModelHex = CpuBase.ComposeModel(signature).ToString("X"),
                    SteppingHex = (signature & 0xF).ToString("X")
                };
            }
            catch (Exception ex)
            {
                return Failed(new CpuIdResponse(), ex);
            }
        }

        public GetCpuCacheInfoViewResponse GetCpuCacheInfoView()
        {
            try
            {
                // Every field starts as "n/a", so a level the reader does not report keeps that
                // text.
                var response = new GetCpuCacheInfoViewResponse
                {
                    Success = true,
                    CpuCacheL1Data = "n/a", CpuCacheL1DataWays = "n/a",
                    CpuCacheL1Instruction = "n/a", CpuCacheL1InstructionWays = "n/a",
                    CpuCacheL2 = "n/a", CpuCacheL2Ways = "n/a",
                    CpuCacheL3 = "n/a", CpuCacheL3Ways = "n/a"
                };
                // Any vendor other than Intel, Unknown included, is read the AMD way.
                if (CpuBase.ReadVendor() == CpuVendor.Intel)
                {
                    ReadIntelCaches(response);
                }
                else
                {
                    ReadAmdCaches(response);
                }
                return response;
            }
            catch (Exception ex)
            {
                // On failure the fields stay null rather than "n/a".
                return Failed(new GetCpuCacheInfoViewResponse(), ex);
            }
        }

        // GHz: the TSC rate, measured once over about 100 ms; 0 when the TSC does not read.
        public double GetMaxCpuFrequency()
        {
            // Only a successful measurement is cached; a failed read returns 0, and the next call
            // tries again.
            if (!_maxCpuFrequency.HasValue)
            {
                if (!CpuBase.Rdmsr64(0, Tsc, out ulong first))
                {
                    return 0;
                }
                var watch = Stopwatch.StartNew();
                // Blocks the calling thread for about 100 ms, and only while no measurement is
                // cached.
                Thread.Sleep(100);
                if (!CpuBase.Rdmsr64(0, Tsc, out ulong second))
                {
                    return 0;
                }
                // The elapsed time is measured rather than taken as 100 ms, because Sleep can run
                // long. Example: 360e6 ticks over 0.1 s give 3.6 GHz.
                _maxCpuFrequency = (second - first) / watch.Elapsed.TotalSeconds / 1e9;
            }
            return _maxCpuFrequency.Value;
        }

        // GHz: the base frequency scaled by APERF/MPERF since the previous call; 0 on the first call or a failed read.
        public double GetCurrentCpuFrequency()
        {
            if (!CpuBase.Rdmsr64(0, Aperf, out ulong aperf) || !CpuBase.Rdmsr64(0, Mperf, out ulong mperf))
            {
                // A failed read drops the stored sample, so the next success starts a new
                // baseline.
                _hasPerformanceSample = false;
                return 0;
            }
            double frequency = 0;
            // Equal MPERF readings would divide by zero, so they yield 0 while still replacing the
            // sample.
            if (_hasPerformanceSample && mperf != _lastMperf)
            {
                // Example: a base of 3.6 GHz, with APERF up 1.2e9 and MPERF up 1e9, gives 4.32
                // GHz.
                frequency = GetMaxCpuFrequency() * (aperf - _lastAperf) / (mperf - _lastMperf);
            }
            _hasPerformanceSample = true;
            _lastAperf = aperf;
            _lastMperf = mperf;
            return frequency;
        }

        public GetProcessorSensorInformationResponse GetProcessorSensorInformation()
        {
            try
            {
                CpuVendor vendor = CpuBase.ReadVendor();
                uint family = CpuBase.ComposeFamily(CpuBase.Cpuid(1)[0]);
                // Builds a new reader on each call; its constructor registers sensors and takes a
                // first reading.
                CpuBase processor = CreateProcessor(vendor, family);
                if (processor == null)
                {
                    // An unsupported vendor or family gives Success false with this message rather
                    // than an exception.
                    return new GetProcessorSensorInformationResponse { Message = $"No sensors are known for {vendor} family {family:X}h." };
                }
                return new GetProcessorSensorInformationResponse { Success = true, Processor = processor };
            }
            catch (Exception ex)
            {
                return Failed(new GetProcessorSensorInformationResponse(), ex);
            }
        }

        internal static string CacheSizeText(uint kilobytes)
        {
            // Zero means the level is absent or not reported.
            if (kilobytes == 0)
            {
                return "n/a";
            }
            // Example: 512 gives "512 KB" and 1536 gives "1.5 MB"; the decimal separator follows
            // the current culture.
            return kilobytes < 1024 ? $"{kilobytes} KB" : $"{kilobytes / 1024.0:0.##} MB";
        }

        internal static string AmdWaysText(uint code)
        {
            // Only the low four bits index the table. Example: code 6 gives "8-way", 0Fh gives
            // "Fully associative", and codes that map to 0 give "n/a".
            int ways = AmdWays[code & 0xF];
            return ways > 0 ? $"{ways}-way" : ways < 0 ? "Fully associative" : "n/a";
        }

        private static CpuBase CreateProcessor(CpuVendor vendor, uint family)
        {
            if (vendor == CpuVendor.Intel)
            {
                // Every Intel processor gets IntelCpu, whatever its family.
                return new IntelCpu();
            }
            if (vendor != CpuVendor.Amd)
            {
                return null;
            }
            // The composed family is cast to the enum, so a value with no member falls to default.
            switch ((AmdCpuFamily)family)
            {
                case AmdCpuFamily.OpteronFamilyFh:
                    return new AmdCpu0F();
                case AmdCpuFamily.K10:
                case AmdCpuFamily.K11:
                case AmdCpuFamily.K12:
                case AmdCpuFamily.K14:
                case AmdCpuFamily.K15:
                case AmdCpuFamily.K16:
                    return new AmdCpu10();
                case AmdCpuFamily.Zen:
                    return new AmdCpu17();
                default:
                    return null;
            }
        }

        // Leaf 4, one subleaf per cache until type 0.
        private static void ReadIntelCaches(GetCpuCacheInfoViewResponse response)
        {
            // No upper bound: the loop ends only on a subleaf whose type is 0.
            for (uint subleaf = 0; ; subleaf++)
            {
                uint[] cache = CpuBase.Cpuid(4, subleaf);
                uint type = cache[0] & 0x1F;
                if (type == 0)
                {
                    return;
                }
                uint level = (cache[0] >> 5) & 0x7;
                uint ways = (cache[1] >> 22) + 1;
                // The size is ways times partitions times line size times sets, each field stored
                // as one less. Example: 8 ways, 1 partition, 64-byte lines and 64 sets give 32768
                // bytes, or 32 KB.
                uint bytes = ways * (((cache[1] >> 12) & 0x3FF) + 1) * ((cache[1] & 0xFFF) + 1) * (cache[2] + 1);
                string size = CacheSizeText(bytes / 1024);
                string waysText = $"{ways}-way";
                // Level 1 requires type 1 (data) or 2 (instruction), so a unified level-1 cache is
                // not shown; levels 2 and 3 accept any type, and a later subleaf at the same level
                // overwrites an earlier one.
                if (level == 1 && type == 1)
                {
                    response.CpuCacheL1Data = size;
                    response.CpuCacheL1DataWays = waysText;
                }
                else if (level == 1 && type == 2)
                {
                    response.CpuCacheL1Instruction = size;
                    response.CpuCacheL1InstructionWays = waysText;
                }
                else if (level == 2)
                {
                    response.CpuCacheL2 = size;
                    response.CpuCacheL2Ways = waysText;
                }
                else if (level == 3)
                {
                    response.CpuCacheL3 = size;
                    response.CpuCacheL3Ways = waysText;
                }
            }
        }

        private static void ReadAmdCaches(GetCpuCacheInfoViewResponse response)
        {
            uint[] level1 = CpuBase.Cpuid(0x80000005);
            // In leaf 80000005h, ECX describes the L1 data cache and EDX the instruction cache:
            // the size in KB is in bits 31:24 and the ways as a plain number in bits 23:16.
            response.CpuCacheL1Data = CacheSizeText(level1[2] >> 24);
            response.CpuCacheL1DataWays = $"{(level1[2] >> 16) & 0xFF}-way";
            response.CpuCacheL1Instruction = CacheSizeText(level1[3] >> 24);
            response.CpuCacheL1InstructionWays = $"{(level1[3] >> 16) & 0xFF}-way";

            uint[] level23 = CpuBase.Cpuid(0x80000006);
            // The L2 size in KB is ECX bits 31:16, and its ways are a code in bits 15:12, decoded
            // through AmdWays.
            response.CpuCacheL2 = CacheSizeText(level23[2] >> 16);
            response.CpuCacheL2Ways = AmdWaysText((level23[2] >> 12) & 0xF);
            // The L3 size is counted in 512 KB units in EDX bits 31:18. Example: a field of 32
            // gives 16384 KB, shown as "16 MB".
            response.CpuCacheL3 = CacheSizeText((level23[3] >> 18) * 512);
            response.CpuCacheL3Ways = AmdWaysText((level23[3] >> 12) & 0xF);
        }

        private static T Failed<T>(T response, Exception ex) where T : Response
        {
            // Returns the same object, so a caller can build and fail a response in one
            // expression.
            response.Success = false;
            response.Message = ex.Message;
            response.StackTrace = ex.StackTrace;
            return response;
        }
    }
}
