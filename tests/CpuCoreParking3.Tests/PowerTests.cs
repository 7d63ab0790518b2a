using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Service;
using Melnezo.Win32.Core;
using Processor.Management.Power;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class PowerTests
    {
        /// <summary>
        /// The GUID expected for the first, active scheme in List.
        /// </summary>
        private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";

        [Fact]
        public void ApplyWritesTheTrackBarsAndTheCurrentLabelsFollow()
        {
            using (var s = new AppSession())
            {
                Start(s);
                Ui.Invoke(() =>
                {
                    // The three track bars map in order to the three settings Indices reads:
                    // parking to CPMINCORES, frequency scaling to PROCTHROTTLEMIN, and turbo to
                    // PERFBOOSTPOL.
                    s.Get<TrackBar>("trackCpuCoreParking").Value = 40;
                    s.Get<TrackBar>("trackFrequencyScaling").Value = 30;
                    s.Get<TrackBar>("trackCpuTurboBoost").Value = 70;
                });
                s.Click("btnApply");
                var info = Ui.WaitForForm<FormInformation>();
                Assert.Equal("Changes successfully applied !", Ui.Invoke(() => Ui.Field<Label>(info, "lblMessage").Text));
                // The information dialog is closed before powercfg is queried.
                Ui.CloseDialog(info);

                Assert.Equal(new[] { 40, 30, 70 }, Indices("AC"));
                // Apply wrote only the AC values while the state is AC, so the DC values stay at
                // their starting 5, 5, 40.
                Assert.Equal(new[] { 5, 5, 40 }, Indices("DC"));
                Assert.Equal("40%", s.Text("lblCurrentCpuParkingIndex"));
                Assert.Equal("30%", s.Text("lblCurrentFrequencyScalingIndex"));
                Assert.Equal("70%", s.Text("lblCurrentTurboBoostIndex"));
            }
        }

        [Fact]
        public void RefreshReloadsAChangeMadeOutside()
        {
            using (var s = new AppSession())
            {
                Start(s);
                Assert.Equal("10%", s.Text("lblCoreParkingIndex"));
                // The AC parking minimum is changed outside the application. Refresh must then
                // bring it into the track bar and into both labels.
                PowerCfg("/setacvalueindex SCHEME_CURRENT SUB_PROCESSOR CPMINCORES 35");
                s.Click("btnRefresh");
                // The track bar is polled, since Refresh updates it only after the click has been
                // handled.
                Ui.WaitUntil(() => s.Get<TrackBar>("trackCpuCoreParking").Value == 35);
                Assert.Equal("35%", s.Text("lblCoreParkingIndex"));
                Assert.Equal("35%", s.Text("lblCurrentCpuParkingIndex"));
            }
        }

        [Fact]
        public void ChoosingAnotherPlanOffersSetAsActiveWhichActivatesItAndLoadsItsIndices()
        {
            using (var s = new AppSession())
            {
                Start(s);
                var combo = s.Get<ComboBox>("comboActivePowerPlan");
                var link = s.Get<LinkLabel>("linkActivatePowerPlan");
                // The plans must be listed in this order, with the active one selected and its
                // link reading Active.
                Assert.Equal(new[] { "Balanced", "High performance", "Power saver" }, Ui.Invoke(() => combo.Items.Cast<string>().ToArray()));
                Assert.Equal("Balanced", Ui.Invoke(() => combo.SelectedItem));
                Assert.Equal("Active", s.Text("linkActivatePowerPlan"));

                Ui.Invoke(() => combo.SelectedItem = "Power saver");
                // Setting SelectedItem from code does not raise SelectionChangeCommitted in
                // WinForms, so the handler is invoked directly, as if the user had chosen the
                // plan.
                s.Call("comboActivePowerPlan_SelectionChangeCommitted", combo, EventArgs.Empty);
                Assert.Equal("Set as active", s.Text("linkActivatePowerPlan"));
                Assert.True(Ui.Invoke(() => link.Enabled));

                // The link handler is queued on the UI thread instead of being called, and the
                // test then waits for the link to read Active again.
                s.Post("linkActivatePowerPlan_LinkClicked", link, new LinkLabelLinkClickedEventArgs(null));
                Ui.WaitUntil(() => link.Text == "Active");
                Assert.Contains("(Power saver)", PowerCfg("/getactivescheme"));
                // These are the Power saver scheme's indices: 5 % parking and 0 % turbo.
                Assert.Equal("5%", s.Text("lblCurrentCpuParkingIndex"));
                Assert.Equal("0%", s.Text("lblCurrentTurboBoostIndex"));
            }
        }

        [Fact]
        public void OptionsAndTrayItemsWriteTheSettingsMaximumAndMinimum()
        {
            using (var s = new AppSession())
            {
                Start(s);
                // The manager is discarded once its setters have run. The menu handlers below must
                // pick up the stored maximum and minimum.
                Ui.Invoke(() => new AppSettingsManager
                {
                    CpuCoreParkingIndexMax = 90, CpuFrequencyScalingIndexMax = 80, CpuTurboBoostIndexMax = 70,
                    CpuCoreParkingIndexMin = 20, CpuFrequencyScalingIndexMin = 10, CpuTurboBoostIndexMin = 5
                });
                s.Click("setCPUPowerIndicesToMaximumToolStripMenuItem");
                Ui.CloseDialog(Ui.WaitForForm<FormInformation>());
                // Both menu items write the current AC state, and each is confirmed by an
                // information dialog.
                Assert.Equal(new[] { 90, 80, 70 }, Indices("AC"));
                Assert.Equal("80%", s.Text("lblCurrentFrequencyScalingIndex"));

                s.Click("setCPUPowerIndicesToMinimumToolStripMenuItem");
                Ui.CloseDialog(Ui.WaitForForm<FormInformation>());
                Assert.Equal(new[] { 20, 10, 5 }, Indices("AC"));

                // The tray item shows no dialog here, so the test waits on the turbo track bar
                // instead. DC must still be untouched.
                s.Click("SetToMaxToolStripMenuItem");
                Ui.WaitUntil(() => s.Get<TrackBar>("trackCpuTurboBoost").Value == 70);
                Assert.Equal(new[] { 90, 80, 70 }, Indices("AC"));
                Assert.Equal(new[] { 5, 5, 40 }, Indices("DC"));
            }
        }

        [Fact]
        public void OnMainsTheStateIsFixedAtAcAndTheDcHandlerLoadsAndAppliesDcIndices()
        {
            using (var s = new AppSession())
            {
                Start(s);
                var state = s.Get<ComboBox>("comboActivePowerState");
                Assert.Equal("Plugged In (AC)", Ui.Invoke(() => state.SelectedItem));
                // On mains the power-state combo shows AC and is disabled. The DC handler is still
                // called directly to reach the DC path.
                Assert.False(Ui.Invoke(() => state.Enabled));

                Ui.Invoke(() => state.SelectedItem = "On Battery (DC)");
                s.Call("comboActivePowerState_SelectionChangeCommitted", state, EventArgs.Empty);
                // Choosing DC loads the DC indices, so the labels show 5 % and 40 %.
                Assert.Equal("5%", s.Text("lblCurrentCpuParkingIndex"));
                Assert.Equal("40%", s.Text("lblCurrentTurboBoostIndex"));

                Ui.Invoke(() => s.Get<TrackBar>("trackCpuTurboBoost").Value = 25);
                s.Click("btnApply");
                Ui.CloseDialog(Ui.WaitForForm<FormInformation>());
                // Apply now writes DC only, so the DC turbo becomes 25 and AC keeps 10, 5, 60.
                Assert.Equal(new[] { 5, 5, 25 }, Indices("DC"));
                Assert.Equal(new[] { 10, 5, 60 }, Indices("AC"));
            }
        }

        [Fact]
        public void TheCStateDialogReadsAndWritesIdleDisableAndCancelKeepsIt()
        {
            using (var s = new AppSession())
            {
                Start(s);
                // Only the DC value is set to 1, so the two check boxes start in opposite states.
                PowerCfg("/setdcvalueindex SCHEME_CURRENT SUB_PROCESSOR IDLEDISABLE 1");

                var dialog = OpenCStateDialog(s);
                // A checked box stands for IDLEDISABLE 0. AC is still 0 and shows checked, while
                // DC is 1 and shows unchecked.
                Assert.True(Ui.Invoke(() => Ui.Field<CheckBox>(dialog, "chkIdleStatesAc").Checked));
                Assert.False(Ui.Invoke(() => Ui.Field<CheckBox>(dialog, "chkIdleStatesDc").Checked));
                Ui.Invoke(() => Ui.Field<CheckBox>(dialog, "chkIdleStatesAc").Checked = false);
                Ui.CloseDialog(dialog, DialogResult.Cancel);
                // After Cancel the stored pair is still AC 0 and DC 1.
                Assert.Equal("0 1", IdleDisable());

                dialog = OpenCStateDialog(s);
                Ui.Invoke(() =>
                {
                    Ui.Field<CheckBox>(dialog, "chkIdleStatesAc").Checked = false;
                    Ui.Field<CheckBox>(dialog, "chkIdleStatesDc").Checked = true;
                });
                // The OK click is queued on the UI thread, and the test then waits for the dialog
                // to hide before checking its result.
                Ui.Post(() => Ui.Field<Button>(dialog, "btnOk").PerformClick());
                Ui.WaitUntil(() => !dialog.Visible);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // Inverting both boxes stores AC 1 and DC 0.
                Assert.Equal("1 0", IdleDisable());
            }
        }

        [Fact]
        public void AValuePowercfgRefusesEndsInTheErrorDialog()
        {
            using (var s = new AppSession())
            {
                Start(s);
                // A turbo maximum of 150 makes powercfg refuse the write, which has to reach the
                // error dialog.
                Ui.Invoke(() => new AppSettingsManager { CpuTurboBoostIndexMax = 150 });
                s.Click("setCPUPowerIndicesToMaximumToolStripMenuItem");
                var error = Ui.WaitForForm<FormApplicationError>();
                Assert.Contains("Invalid Parameters", Ui.Invoke(() => Ui.Field<TextBox>(error, "txtErrorDetails").Text));
                Ui.CloseDialog(error);
                // The main window must survive the error, and the AC turbo index must keep its
                // starting 60.
                Assert.False(Ui.Invoke(() => s.Form.IsDisposed));
                Assert.Equal(60, Indices("AC")[2]);
            }
        }

        // Output as Windows prints it: CRLF, a name with parentheses, the active mark.
        private const string List = "\r\nExisting Power Schemes (* Active)\r\n-----------------------------------\r\n"
            + "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced) *\r\n"
            + "Power Scheme GUID: 0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0  (Gaming (copy))\r\n";
        /// <summary>
        /// One /query answer for the boost setting. Its AC and DC indices are hexadecimal, 0x64 and
        /// 0x1e.
        /// </summary>
        private const string Query = "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced)\r\n"
            + "  GUID Alias: SCHEME_BALANCED\r\n    Power Setting GUID: 45bcc044-d885-43e2-8605-ee0ec6e96b59  (Processor performance boost policy)\r\n"
            + "      Maximum Possible Setting: 0x00000064\r\n"
            + "    Current AC Power Setting Index: 0x00000064\r\n    Current DC Power Setting Index: 0x0000001e\r\n";

        [Fact]
        public void PowercfgOutputIsParsed()
        {
            var manager = new ProcessorPowerManager();
            using (new FakePowerCfg(List, 0))
            {
                var schemes = manager.GetAllPowerSchemes();
                Assert.True(schemes.Success);
                // The scheme name is taken whole from the outer parentheses, so "Gaming (copy)"
                // keeps its inner pair and the trailing active mark is dropped.
                Assert.Equal(new[] { "Balanced", "Gaming (copy)" }, schemes.PowerSchemes.Select(p => p.SchemeName));
                Assert.Equal(new Guid(Balanced), schemes.PowerSchemes[0].SchemeGuid);
                // The active name is picked out by the * mark in the same listing.
                Assert.Equal("Balanced", manager.GetActivePowerSchemeName());
            }
            using (new FakePowerCfg(Query, 0))
            {
                // The hexadecimal indices are read as 100 for AC and 30 for DC.
                Assert.Equal(100, manager.GetCpuTurboBoostIndex(PowerStateType.AC));
                Assert.Equal(30, manager.GetCpuTurboBoostIndex(PowerStateType.DC));
                // The fake answers every command with the same text, so the idle-state query also
                // sees DC index 0x1e and reports idle states as not enabled.
                Assert.False(manager.IsCpuIdleStateEnabled(PowerStateType.DC));
            }
        }

        [Fact]
        public void PowercfgRefusalsAndAMissingToolAreReported()
        {
            var manager = new ProcessorPowerManager();
            const string refusal = "The power scheme, subgroup or setting specified does not exist.";
            // Exit code 1 with a refusal line makes the call fail.
            using (new FakePowerCfg(refusal + "\r\n", 1))
            {
                var save = manager.SavePowerSettings(new Processor.Management.Power.Message.SavePowerSettingsRequest());
                Assert.False(save.Success);
                // The message is the refusal text without its trailing CRLF. No stack trace is
                // attached, because the refusal is reported as a result and not as an exception.
                Assert.Equal(refusal, save.Message);
                Assert.Null(save.StackTrace);
                Assert.False(manager.GetAllPowerSchemes().Success);
                Assert.Null(manager.GetActivePowerSchemeName());
                // The index getters throw instead of returning a result, and carry the refusal as
                // the exception message.
                Assert.Equal(refusal, Assert.Throws<InvalidOperationException>(() => manager.GetCpuCoreParkingIndex(PowerStateType.AC)).Message);
                Assert.Throws<InvalidOperationException>(() => manager.SetActiveScheme(Guid.NewGuid()));
            }
            using (new FakePowerCfg("Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced)\r\n", 0))
            {
                // The exit code is 0, but the output has no index line, so parsing the index
                // raises FormatException.
                Assert.Throws<FormatException>(() => manager.GetCpuFrequencyScalingIndex(PowerStateType.AC));
            }
            using (new FakePowerCfg(null, 0))
            {
                // With no powercfg on PATH, the idle save fails with both a message and a stack
                // trace. The active-name lookup gives null.
                var idle = manager.SaveCpuIdleStateSettings(true, true);
                Assert.False(idle.Success);
                Assert.NotNull(idle.Message);
                Assert.NotNull(idle.StackTrace);
                Assert.Null(manager.GetActivePowerSchemeName());
            }
        }

        // Without the startup update check: it would reach any update stand-in listening on its port
        // and open its dialog over the ones these tests close.
        private static void Start(AppSession s)
        {
            new AppSettingsManager { CheckForUpdateOnAppStartup = false };
            s.Start();
        }

        private static FormCStateConfiguration OpenCStateDialog(AppSession s)
        {
            // The menu handler is queued with a null sender, because it shows the dialog, and the
            // form is then awaited.
            s.Post("configureCStateToolStripMenuItem_Click", null, EventArgs.Empty);
            return Ui.WaitForForm<FormCStateConfiguration>();
        }

        private static string PowerCfg(string arguments)
        {
            string output;
            // Every direct powercfg call in these tests must exit 0; the captured output is
            // returned.
            Assert.Equal(0, ToolRunner.Run("powercfg", arguments, out output));
            return output;
        }

        private static int Index(string setting, string state)
        {
            var output = PowerCfg("/query SCHEME_CURRENT SUB_PROCESSOR " + setting);
            // The number after "Current AC Power Setting Index:" or its DC form is parsed as base
            // 16, so 0x00000028 gives 40.
            return Convert.ToInt32(Regex.Match(output, $"Current {state} Power Setting Index: (0x[0-9a-f]+)").Groups[1].Value, 16);
        }

        private static int[] Indices(string state)
        {
            // The order is fixed, and the expected arrays in the tests use this order.
            return new[] { "CPMINCORES", "PROCTHROTTLEMIN", "PERFBOOSTPOL" }.Select(x => Index(x, state)).ToArray();
        }

        private static string IdleDisable()
        {
            // The result is the AC and DC values joined by a space, for example "0 1" for AC 0 and
            // DC 1.
            return Index("IDLEDISABLE", "AC") + " " + Index("IDLEDISABLE", "DC");
        }

        /// <summary>
        /// Puts first on PATH a powercfg that prints the given text and exits with the given code;
        /// with no text, PATH holds no powercfg at all.
        /// </summary>
        private sealed class FakePowerCfg : IDisposable
        {
            /// <summary>
            /// PATH is captured when the object is created, so Dispose can restore it.
            /// </summary>
            private readonly string _path = Environment.GetEnvironmentVariable("PATH");
            /// <summary>
            /// A new directory per instance keeps the canned texts of successive fakes apart.
            /// </summary>
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "qc-fake-" + Guid.NewGuid().ToString("N"));

            public FakePowerCfg(string output, int exitCode)
            {
                Directory.CreateDirectory(_dir);
                if (output == null)
                {
                    // With a null text, PATH is replaced by the empty directory alone, so no
                    // powercfg can be found at all.
                    Environment.SetEnvironmentVariable("PATH", _dir);
                    return;
                }
                File.WriteAllText(Path.Combine(_dir, "out"), output);
                var tool = Path.Combine(_dir, "powercfg");
                // The script prints the text from a separate file, so the text's quotes and CRLFs
                // reach the caller unchanged by the shell.
                File.WriteAllText(tool, $"#!/bin/sh\ncat '{_dir}/out'\nexit {exitCode}\n");
                // The script must be executable to run as a command. The output variable is reused
                // only as the out argument.
                ToolRunner.Run("chmod", "+x " + tool, out output);
                // Prepending the directory makes this powercfg win over any other on the saved
                // PATH.
                Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + _path);
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("PATH", _path);
                // The directory is removed with its script and text after PATH has been restored.
                Directory.Delete(_dir, true);
            }
        }
    }
}
