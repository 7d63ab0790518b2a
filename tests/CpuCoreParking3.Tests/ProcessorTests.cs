/*
 * Starts the application with AppSession for a named processor key, such as "intel", "amd0f",
 * "amd10", "zen" or "pentium", and checks what the processor pages show. The checks cover
 * identification labels, the measured base frequency, live clock and sensor lists, and the labels
 * that differ per vendor and family. Readings change over time, so most checks poll with
 * Ui.WaitUntil, some with longer timeouts, until a value changes or takes a unit. Rows turns a
 * ListView into a grid of strings, and Open turns off the update check before each start.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Service;
using Processor.Management.Cpu;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class ProcessorTests
    {
        /// <summary>
        /// Each row gives a processor key and the texts expected in the identification labels in
        /// the order of the shown array. The base frequency is a number checked with a tolerance.
        /// "n/a" marks a missing L3 cache.
        /// </summary>
        [Theory]
        [InlineData("intel", "Intel(R) Core(TM) i7-8700K CPU @ 3.70GHz", "Intel", "BFEBFBFF000906EA", "40458", "6", "E", "9E", "A", 3.7, "256 KB", "4-way", "12 MB", "16-way")]
        [InlineData("amd0f", "AMD Athlon(tm) 64 X2 Dual Core Processor 4800+", "Amd", "178BFBFF00060FB2", "27394", "F", "B", "6B", "2", 2.5, "512 KB", "16-way", "n/a", "n/a")]
        [InlineData("amd10", "AMD Phenom(tm) II X4 955 Processor", "Amd", "178BFBFF00100F43", "1027", "10", "4", "4", "3", 3.2, "512 KB", "16-way", "6 MB", "48-way")]
        [InlineData("zen", "AMD Ryzen 7 1700X Eight-Core Processor", "Amd", "178BFBFF00800F11", "257", "17", "1", "1", "1", 3.4, "512 KB", "8-way", "16 MB", "16-way")]
        public void ProcessorDataAndPerformanceShowTheProcessor(string cpu, string name, string vendor, string id, string revision,
            string family, string modelBase, string model, string stepping, double baseFrequency, string l2, string l2Ways, string l3, string l3Ways)
        {
            using (var s = Open(cpu))
            {
                var shown = new[] { "lblProcessorName", "lblVendorValue", "lblProcessorId", "lblProcessorRevision", "lblFamily", "lblModelBase", "lblModel",
                    "lblStepping", "lblL2Cache", "lblL2CacheWays", "lblL3Cache", "lblL3CacheWays" }.Select(s.Text);
                // The label texts are compared in the same order as the label names listed above.
                Assert.Equal(new[] { name, vendor, id, revision, family, modelBase, model, stepping, l2, l2Ways, l3, l3Ways }, shown);
                // The TSC rate is measured over 100 ms.
                Assert.InRange(double.Parse(s.Text("lblBaseFrequency").Replace(" GHz", "")), baseFrequency - 0.03, baseFrequency + 0.03);
                // Both the core count and the logical processor count are expected to equal the
                // host's processor count.
                Assert.Equal(Environment.ProcessorCount.ToString(), s.Text("lblNumberOfCores"));
                Assert.Equal(Environment.ProcessorCount.ToString(), s.Text("lblNumberOfLogicalProcessors"));
            }
        }

        [Fact]
        public void TheCpuSpeedFollowsTheRealFrequencyEachSecond()
        {
            using (var s = Open("intel"))
            {
                var first = s.Text("lblRealtimeFrequency");
                // Waiting for the realtime label to change makes sure a new sample has been shown
                // before the speed is read.
                Ui.WaitUntil(() => s.Text("lblRealtimeFrequency") != first);
                var speed = double.Parse(s.Text("lblCpuSpeed").Replace(" GHz", ""));
                // The speed must be within 20 % of 3.7 GHz with 0.05 GHz of slack, that is 2.91 to
                // 4.49.
                Assert.InRange(speed, 3.7 * 0.8 - 0.05, 3.7 * 1.2 + 0.05);
            }
        }

        [Fact]
        public void IntelFillsTemperatureLoadPowerBusAndCStates()
        {
            using (var s = Open("intel"))
            {
                var cores = Enumerable.Range(1, Environment.ProcessorCount).Select(i => $"CPU Core #{i}").ToArray();
                // The temperature list holds the cores and then the package. The load list starts
                // with the total, followed by the same cores.
                Assert.Equal(cores.Concat(new[] { "CPU Package" }), Rows(s, "lstTemp").Select(r => r[0]));
                Assert.Equal(new[] { "CPU Total" }.Concat(cores), Rows(s, "lstUtil").Select(r => r[0]));
                var package = Rows(s, "lstTemp").Last()[1];
                // The package temperature is polled for up to 45 seconds until it changes.
                Ui.WaitUntil(() => Rows(s, "lstTemp").Last()[1] != package, 45000);
                // Each power label needs a nonzero leading digit and two decimals, so "0.00 W"
                // fails and "12.34 W" passes.
                Assert.All(new[] { "lblPowerCpuPackage", "lblPowerCpuCores", "lblPowerCpuCores2" }, l => Assert.Matches(@"^[1-9]\d*\.\d\d W$", s.Text(l)));
                Assert.Matches(@"^\d+(\.\d+)? x \d+$", s.Text("lblBusMultiplier"));
                var strip = Ui.Invoke(() => new[] { "C1", "C2", "C3", "C4" }.Select(c => s.Get<ToolStripStatusLabel>($"toolStrip{c}Text").Text).ToArray());
                // The status strip labels named C1 to C4 display the C2, C3, C6 and C7 states.
                Assert.Equal(new[] { "C2: ", "C3: ", "C6: ", "C7: " }, strip);
                Assert.Matches(@"^\d+\.\d %$", Ui.Invoke(() => s.Get<ToolStripStatusLabel>("toolStripC4Value").Text));
            }
        }

        [Fact]
        public void FahrenheitAndCelsiusChangeTheShownTemperatures()
        {
            using (var s = Open("intel"))
            {
                s.Click("temperatureUnitToolStripItemFahrenheit");
                // The unit switch counts as done only when the package label and every temperature
                // row end in °F.
                Ui.WaitUntil(() => s.Text("lblPackageTemperature").EndsWith("°F") && Rows(s, "lstTemp").All(r => r[1].EndsWith("°F")));
                s.Click("celsiusToolStripMenuItem");
                Ui.WaitUntil(() => s.Text("lblPackageTemperature").EndsWith("°C"));
            }
        }

        [Fact]
        public void ResetMinMaxRestartsTheMinAndMaxColumns()
        {
            using (var s = Open("intel"))
            {
                // The temperature sensors are read from the form's private _cpu so their minimum
                // and maximum can be inspected.
                var temperatures = Ui.Invoke(() => s.Get<CpuBase>("_cpu").Sensors.Where(t => t.SensorType == SensorType.Temperature).ToList());
                // A spread of at least 4 degrees is awaited for up to 60 seconds, so that a reset
                // makes a visible difference.
                Ui.WaitUntil(() => temperatures.Any(t => t.Max - t.Min >= 4), 60000);
                s.Click("resetMinmaxToolStripMenuItem");
                // An empty Invoke returns only after the UI thread has run it, so work queued
                // ahead of it has run by then.
                Ui.Invoke(() => { });
                // After the reset each spread may be at most 2.5 degrees, which allows for
                // readings taken since the reset.
                Assert.All(temperatures, t => Assert.InRange(t.Max.Value - t.Min.Value, 0, 2.5f));
            }
        }

        [Fact]
        public void ViewCpuFrequencyOpensAWindowWhoseClocksRefresh()
        {
            using (var s = Open("intel"))
            {
                s.Click("cpuFrequencyToolStripMenuItem");
                var window = Ui.WaitForForm<FormSensor>();
                // Both the list and the timer are private fields of FormSensor, read by
                // reflection.
                var list = (ListView)typeof(FormSensor).GetField("lstSensors", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                Func<string[]> values = () => Ui.Invoke(() => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray());
                Ui.WaitUntil(() => values()[0].EndsWith(" MHz"));
                var first = values();
                // The list has one row plus two rows per logical processor.
                Assert.Equal(1 + 2 * Environment.ProcessorCount, first.Length);
                Ui.WaitUntil(() => !values().SequenceEqual(first));
                var timer = (Timer)typeof(FormSensor).GetField("timerRefresh", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                Ui.Invoke(() => window.Close());
                // Closing the window must also stop its refresh timer.
                Assert.False(Ui.Invoke(() => timer.Enabled));
            }
        }

        [Fact]
        public void Amd0fShowsCoreAndPackageTemperaturesAndLoadsWithoutPower()
        {
            using (var s = Open("amd0f"))
            {
                // Only the first two rows are checked, because this processor key lists two named
                // cores.
                Assert.Equal(new[] { "CPU Core #1", "CPU Core #2" }, Rows(s, "lstTemp").Select(r => r[0]).Take(2));
                Assert.Matches(@"^\d+°C$", s.Text("lblPackageTemperature"));
                Assert.Equal("CPU Total", Rows(s, "lstUtil")[0][0]);
                // This family has no power readings, so both power labels stay hidden.
                Assert.False(Ui.Invoke(() => s.Get<Label>("lblPowerCpuPackage").Visible || s.Get<Label>("lblPowerCpuCores").Visible));
                s.Click("temperatureUnitToolStripItemFahrenheit");
                // Every value column of both core rows must switch to °F, not just the first.
                Ui.WaitUntil(() => Rows(s, "lstTemp").Take(2).All(r => r.Skip(1).All(c => c.EndsWith("°F"))));
            }
        }

        [Fact]
        public void Amd10RetitlesTheTemperatureBoxForCoreClocks()
        {
            using (var s = Open("amd10"))
            {
                // For this family the temperature group shows core clocks instead. Its rows keep
                // the CPU Core names, and at least one row must reach a new MHz value.
                Assert.Equal("Core Frequency", s.Text("groupCpuTemperature"));
                var first = Rows(s, "lstTemp");
                Assert.Equal(Enumerable.Range(1, Environment.ProcessorCount).Select(i => $"CPU Core #{i}"), first.Select(r => r[0]));
                Ui.WaitUntil(() => Rows(s, "lstTemp").Any(r => r[1].EndsWith("MHz") && !first.Any(f => f[1] == r[1])));
                Assert.Matches(@"^\d+(\.\d)?°C$", s.Text("lblPackageTemperature"));
                Assert.Equal("CPU Total", Rows(s, "lstUtil")[0][0]);
            }
        }

        [Fact]
        public void ZenShowsTctlTdieVoltagesAndPower()
        {
            using (var s = Open("zen"))
            {
                // Tdie is the main temperature, and Tctl has its own label, with both polled until
                // they show °C.
                Assert.Equal("Temperature Tdie:", s.Text("lblTemperatureMainText"));
                Ui.WaitUntil(() => s.Text("lblPackageTemperatureTctl").EndsWith("°C") && s.Text("lblPackageTemperature").EndsWith("°C"));
                // The load list is reused for the core VIDs, and the temperature list's first row
                // for package power.
                Assert.Equal(Enumerable.Range(1, Environment.ProcessorCount).Select(i => $"Core #{i} VID"), Rows(s, "lstUtil").Select(r => r[0]));
                Assert.Equal("Package Power", Rows(s, "lstTemp")[0][0]);
                Ui.WaitUntil(() => Rows(s, "lstTemp")[0][1].EndsWith(" W") && s.Text("lblPowerCpuPackage").EndsWith(" W"));
            }
        }

        [Fact]
        public void AnUnknownProcessorStillLoadsTheWindowWithNa()
        {
            using (var s = Open("pentium"))
            {
                var shown = new[] { "lblFamily", "lblModelBase", "lblModel", "lblStepping", "lblNumberOfCores", "lblNumberOfLogicalProcessors" }.Select(s.Text);
                // An unrecognised processor leaves every family, model and count label at "n/a"
                // and the temperature list empty.
                Assert.All(shown, t => Assert.Equal("n/a", t));
                Assert.Empty(Rows(s, "lstTemp"));
            }
        }

        private static AppSession Open(string cpu)
        {
            var session = new AppSession(cpu);
            // The update dialog is another part's; kept out of these runs.
            new AppSettingsManager().CheckForUpdateOnAppStartup = false;
            session.Start();
            return session;
        }

        private static string[][] Rows(AppSession s, string list)
        {
            // The first entry of each row is the item's own text, followed by its subitems.
            return Ui.Invoke(() => s.Get<ListView>(list).Items.Cast<ListViewItem>()
                .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text).ToArray()).ToArray());
        }
    }
}
