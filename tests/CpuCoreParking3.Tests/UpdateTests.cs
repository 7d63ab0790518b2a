using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Logging;
using Melnezo.Quickcpu.Infrastructure.Model;
using Melnezo.Quickcpu.Infrastructure.Service;
using Melnezo.Quickcpu.Infrastructure.Service.Message;
using Processor.Management.Cpu.Model;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The application's assembly version, which both the update request and the About box must
        /// carry.
        /// </summary>
        private static readonly string ProgramVersion = typeof(formCpuManeger).Assembly.GetName().Version.ToString();

        [Fact]
        public void AtStartANewerVersionOpensTheDialogAndTheStatusBarLink()
        {
            // The server is up before the session starts, so the check run at start-up reaches it.
            using (var session = new AppSession())
            using (new UpdateServer("3.1.0.0"))
            {
                // The modal dialog can open before Start sees the window loaded (a modal dialog disables its menus).
                var started = Task.Run(() => session.Start());
                var dialog = Ui.WaitForForm<FormUpdate>();
                Assert.Equal("A new version is available: 3.1.0.0", ControlText(dialog, "lblStatus"));
                // The download link points at the same local server.
                Assert.Equal("http://127.0.0.1:5080/download", ControlText(dialog, "lnkUpdate"));
                Ui.CloseDialog(dialog);
                started.Wait();

                // Apart from the dialog, the status bar must also show the new version.
                var newVersion = session.Get<ToolStripStatusLabel>("toolLblNewVersion");
                Ui.WaitUntil(() => newVersion.Visible);
                Assert.Equal("New version: 3.1.0.0", Ui.Invoke(() => newVersion.Text));

                var id = new RegistryManager().GetApplicationInstallIdFromRegistry();
                // The install id stored in the registry selects this run's request. Single throws
                // unless exactly one logged request has that id.
                var sent = File.ReadAllLines(Path.Combine(session.StateDir, "update-requests.log")).Select(Values).Single(v => v["id"] == id);
                var cpu = session.Get<CpuIdInfo>("_cpuIdInformation");
                Assert.Equal(ProgramVersion, sent["version"]);
                Assert.Equal("Application", sent["type"]);
                Assert.Equal(((int)cpu.Vendor).ToString(), sent["vendor"]);
                // CPUID fields that are null are expected to be sent as empty strings.
                Assert.Equal(new[] { cpu.Family, cpu.Model, cpu.ModelEx, cpu.Stepping }.Select(v => v ?? string.Empty),
                    new[] { sent["family"], sent["model"], sent["modelEx"], sent["stepping"] });
            }
        }

        [Fact]
        public void AtStartAFailedCheckShowsNothing()
        {
            using (var session = new AppSession())
            {
                // No update server is started here, so the start-up check must fail and show
                // nothing.
                session.Start();
                // Waits until the form has stored the response, so the assertions below run only
                // after the check has finished.
                Ui.WaitUntil(() => session.Get<IsUpdateAvailableResponse>("_updateAvailableResponse") != null);
                Assert.False(session.Get<IsUpdateAvailableResponse>("_updateAvailableResponse").IsSuccess);
                Assert.False(Ui.Invoke(() => Application.OpenForms.OfType<FormUpdate>().Any()));
                Assert.False(Ui.Invoke(() => session.Get<ToolStripStatusLabel>("toolLblNewVersion").Visible));
            }
        }

        [Theory]
        [InlineData("3.1.0.0", "A new version is available: 3.1.0.0", true)]
        [InlineData("3.0.0.0", "Quick CPU is up to date.", false)]
        [InlineData(null, "The update check failed. Please try again later.", false)]
        public void CheckForUpdateTellsNewVersionUpToDateOrFailure(string latest, string status, bool link)
        {
            using (var session = new AppSession())
            {
                session.Start();
                // A null resource in using is allowed and skipped on disposal, so the null case
                // runs with no server.
                using (latest == null ? null : new UpdateServer(latest))
                {
                    session.Click("checkForUpdateToolStripMenuItem");
                    var dialog = Ui.WaitForForm<FormUpdate>();
                    Assert.Equal(status, ControlText(dialog, "lblStatus"));
                    Assert.Equal(link, Ui.Invoke(() => Ui.Field<Control>(dialog, "lnkUpdate").Visible));
                    Ui.CloseDialog(dialog);
                }
            }
        }

        [Theory]
        [InlineData("3.0.0.9", "3.0.0.10", true)]
        [InlineData("3.10.0.0", "3.9", false)]
        [InlineData("3.0", "3.0.0.0", false)]
        public void TheAnswerComparesVersionsNotStrings(string sent, string latest, bool available)
        {
            using (new AppSession())
            using (new UpdateServer(latest))
            {
                var response = new UpdateManager().IsUpdateAvailable(Guid.NewGuid(), new Version(sent), UpdateCheckType.Application,
                    false, 1, "6", "E", "9E", "A");
                Assert.True(response.IsSuccess);
                Assert.Equal(available, response.IsUpdateAvailable);
                // The latest version comes back exactly as the server sent it.
                Assert.Equal(latest, response.Details.ApplicationVersion);
            }
        }

        [Fact]
        public void AboutShowsTheNameAndVersion()
        {
            using (var session = new AppSession())
            {
                session.Start();
                session.Click("aboutToolStripMenuItem");
                var dialog = Ui.WaitForForm<FrmAbout>();
                Assert.Equal("Quick CPU", ControlText(dialog, "lblName"));
                Assert.Equal("Version " + ProgramVersion, ControlText(dialog, "lblVersion"));
                Ui.CloseDialog(dialog);
            }
        }

        [Fact]
        public void ApplicationLogsShowTheLinesOfThisRun()
        {
            using (var session = new AppSession())
            {
                // Verbose logging is switched on before Start so that the init line is written.
                new AppSettingsManager().VerboseLoggingEnabled = true;
                // This is the log length before the run. Only text after it counts, so lines from
                // earlier runs cannot satisfy the checks.
                var before = File.Exists(Logger.LogFilePath) ? File.ReadAllText(Logger.LogFilePath).Length : 0;
                session.Start();
                Ui.WaitUntil(() => File.ReadAllText(Logger.LogFilePath).Substring(before).Contains("[V] - App init complete"));

                session.Click("applicationLogsToolStripMenuItem");
                var dialog = Ui.WaitForForm<FormApplicationLogs>();
                var log = Ui.Field<TextBox>(dialog, "txtLog");
                // The dialog's text is cut at the same offset, which relies on it showing the log
                // file from its start.
                Assert.Contains("[V] - App init complete", Ui.Invoke(() => log.Text).Substring(before));
                Assert.True(Ui.Invoke(() => log.ReadOnly && log.Multiline));
                Ui.CloseDialog(dialog);
            }
        }

        private static string ControlText(Form form, string name)
        {
            // Reads the Text of a dialog's private control field through Ui.Invoke.
            return Ui.Invoke(() => Ui.Field<Control>(form, name).Text);
        }

        // The stand-in writes one JSON object of strings a line.
        private static Dictionary<string, string> Values(string line)
        {
            // Captures each "key": "value" pair with a word-character key. Values containing a
            // quote do not match, and a repeated key makes ToDictionary throw.
            return Regex.Matches(line, "\"(\\w+)\": \"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        }

        /// <summary>
        /// The update stand-in on 127.0.0.1:5080, with the test's STUBS_STATE_DIR.
        /// </summary>
        private sealed class UpdateServer : IDisposable
        {
            private readonly Process _process;

            public UpdateServer(string latest)
            {
                // Refuses to start if something already answers on port 5080, since the tests
                // would otherwise talk to it.
                if (Listening())
                {
                    throw new InvalidOperationException("Port 5080 is already in use.");
                }
                var script = Path.Combine(AppSession.RepoRoot, "stubs", "update-server.py");
                // The port and the latest version are passed as script arguments; the version is
                // not quoted.
                _process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" 5080 {latest}")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                });
                // Standard error is redirected and read asynchronously into an empty handler, so
                // its pipe keeps draining and the child cannot block on it.
                _process.ErrorDataReceived += (s, e) => { };
                _process.BeginErrorReadLine();
                // Polls every 100 ms until the port accepts a connection. It fails after 10
                // seconds, or at once if the process has exited.
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (!Listening())
                {
                    if (_process.HasExited || DateTime.UtcNow > deadline)
                    {
                        throw new InvalidOperationException("The update stand-in did not start.");
                    }
                    Thread.Sleep(100);
                }
            }

            public void Dispose()
            {
                // Kill, then WaitForExit, so the process is gone before the next test checks the
                // port.
                _process.Kill();
                _process.WaitForExit();
            }

            private static bool Listening()
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 5080))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }
}
