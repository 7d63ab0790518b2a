/*
 * Checks the static helpers that turn raw CPU register values into readings: Intel core
 * temperature, energy counter deltas and units, CPUID family and model, AMD cache associativity
 * codes, cache size text, AMD family 17h Tdie and the AMD K10 core clock. Each theory passes a raw
 * value to one helper and compares the result, so its cases also serve as worked examples of the
 * bit layouts.
 */
using Processor.Management.Cpu;
using Processor.Management.Cpu.Service;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class SensorRuleTests
    {
        /// <summary>
        /// The readout counts down from TjMax. 0x00640000 gives TjMax 0x64 = 100 from bits [23:16],
        /// and 0x88280000 gives a readout of 0x28 = 40 from bits [22:16], so the result is 100 - 40
        /// = 60 °C. A readout of 0 leaves TjMax itself, 105.
        /// </summary>
        [Theory]
        [InlineData(0x00640000u, 0x88280000u, 60f)]
        [InlineData(0x0F640000u, 0x88A80000u, 60f)] // bits above [23:16] and [22:16] are not part of the values
        [InlineData(0x00690000u, 0x00000000u, 105f)]
        public void TemperatureIsTjMaxLessTheReadout(uint temperatureTarget, uint thermalStatus, float celsius)
        {
            Assert.Equal(celsius, IntelCpu.CoreTemperature(temperatureTarget, thermalStatus));
        }

        /// <summary>
        /// The delta is unsigned subtraction modulo 2^32, so a counter that passes 0xFFFFFFFF still
        /// yields a small positive step. 0xFFFFFF00 to 0x10 is 0x100 + 0x10 = 0x110, and 0xFFFFFFFF
        /// to 0 is 1.
        /// </summary>
        [Theory]
        [InlineData(100u, 250u, 150u)]
        [InlineData(0xFFFFFF00u, 0x10u, 0x110u)]
        [InlineData(0xFFFFFFFFu, 0u, 1u)]
        public void EnergyCountersWrapAt32Bits(uint previous, uint current, uint delta)
        {
            Assert.Equal(delta, CpuBase.EnergyDelta(previous, current));
        }

        /// <summary>
        /// The exponent sits in bits [12:8] of the unit register. 0x0E03 gives 14, so one count is
        /// 1/2^14 = 1/16384 J; 0x1003 gives 16, so one count is 1/65536 J.
        /// </summary>
        [Theory]
        [InlineData(0x000A0E03u, 1.0 / 16384)]
        [InlineData(0x000A1003u, 1.0 / 65536)]
        public void EnergyUnitIsAPowerOfAHalf(uint powerUnit, double joules)
        {
            Assert.Equal(joules, CpuBase.EnergyUnit(powerUnit));
        }

        /// <summary>
        /// Family is the base family in bits [11:8], plus the extended family in bits [27:20] when
        /// the base is 0Fh. Model is the extended model in bits [19:16] placed above the base model
        /// in bits [7:4], when the base family is 6 or 0Fh. So 0x000906EA gives family 6 and model
        /// 9Eh, and 0x00800F11 gives family 0Fh + 8 = 17h and model 1.
        /// </summary>
        [Theory]
        [InlineData(0x000906EAu, 0x6u, 0x9Eu)]
        [InlineData(0x00060FB2u, 0xFu, 0x6Bu)]
        [InlineData(0x00100F43u, 0x10u, 0x4u)]
        [InlineData(0x00800F11u, 0x17u, 0x1u)]
        [InlineData(0x0FF10543u, 0x5u, 0x4u)] // extended fields only count for families 6 and 0Fh
        public void FamilyAndModelComposeWithTheExtendedFields(uint signature, uint family, uint model)
        {
            Assert.Equal(family, CpuBase.ComposeFamily(signature));
            Assert.Equal(model, CpuBase.ComposeModel(signature));
        }

        /// <summary>
        /// Above 4 a code is not the way count itself: 6 means 8-way and 0Ah means 32-way. Code 0
        /// means no cache and 0Fh means full associativity.
        /// </summary>
        [Theory]
        [InlineData(0x0u, "n/a")]
        [InlineData(0x1u, "1-way")]
        [InlineData(0x4u, "4-way")]
        [InlineData(0x6u, "8-way")]
        [InlineData(0x8u, "16-way")]
        [InlineData(0xAu, "32-way")]
        [InlineData(0xBu, "48-way")]
        [InlineData(0xDu, "96-way")]
        [InlineData(0xEu, "128-way")]
        [InlineData(0xFu, "Fully associative")]
        public void AmdWaysCodesMapToWays(uint code, string text)
        {
            Assert.Equal(text, ProcessorInformationProvider.AmdWaysText(code));
        }

        /// <summary>
        /// Sizes under 1024 KB, including 1023, stay in kilobytes. From 1024 on they are divided
        /// into megabytes, so 12288 KB reads 12 MB, and 0 reads n/a.
        /// </summary>
        [Theory]
        [InlineData(0u, "n/a")]
        [InlineData(32u, "32 KB")]
        [InlineData(1023u, "1023 KB")]
        [InlineData(1024u, "1 MB")]
        [InlineData(12288u, "12 MB")]
        public void CacheSizesAreKilobytesBelowOneMegabyte(uint kilobytes, string text)
        {
            Assert.Equal(text, ProcessorInformationProvider.CacheSizeText(kilobytes));
        }

        /// <summary>
        /// The reported temperature is bits [31:21] in eighths of a degree: 0x54000000 &gt;&gt; 21
        /// = 672, and 672 / 8 = 84. 0x54300000 gives 673, so 84.125. The brand string picks the
        /// offset subtracted for Tdie: 20 for the 1600X, 1700X and 1800X, 10 for the 2700X, and
        /// none for the 1700 and 2700.
        /// </summary>
        [Theory]
        [InlineData(0x54000000u, "AMD Ryzen 7 1700X Eight-Core Processor", 84f, 64f)]
        [InlineData(0x54000000u, "AMD Ryzen 5 1600X Six-Core Processor", 84f, 64f)]
        [InlineData(0x54000000u, "AMD Ryzen 7 2700X Eight-Core Processor", 84f, 74f)]
        [InlineData(0x54000000u, "AMD Ryzen 7 1700 Eight-Core Processor", 84f, 84f)]
        [InlineData(0x541FFFFFu, "AMD Ryzen 7 1800X Eight-Core Processor", 84f, 64f)] // [20:0] is not the temperature
        [InlineData(0x54300000u, "AMD Ryzen 7 2700 Eight-Core Processor", 84.125f, 84.125f)]
        public void TdieIsTctlLessTheBrandsOffset(uint reported, string brand, float tctl, float tdie)
        {
            Assert.Equal(tctl, CpuBase.ReportedTemperature(reported));
            Assert.Equal(tdie, CpuBase.ReportedTemperature(reported) - AmdCpu17.TdieOffset(brand));
        }

        /// <summary>
        /// The expected values fit 100 MHz × (fid + 10h) / 2^did, with fid in bits [5:0] and did in
        /// bits [8:6]. 0x15 gives 100 × 37 / 1 = 3700, and 0x50 gives 100 × 32 / 2 = 1600.
        /// </summary>
        [Theory]
        [InlineData(0x00000015u, 3700f)]
        [InlineData(0x00000050u, 1600f)] // fid 10h, did 1
        public void AmdK10ClockIsFidOverTwoToTheDid(uint cofVidStatus, float megahertz)
        {
            Assert.Equal(megahertz, AmdCpu10.CoreClock(cofVidStatus));
        }
    }
}
