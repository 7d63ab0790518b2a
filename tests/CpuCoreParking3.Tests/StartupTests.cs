/*
 * Drives the running main window through its menus and tray icon, then checks what the application
 * leaves behind: a task file under the session's state directory, the HKCU Run key, the WMI
 * service state file, the TopMost flag and the tray behaviour. Each UI test opens an AppSession,
 * starts the form, clicks named menu items and waits with Ui.WaitUntil for the result before
 * asserting. Saved settings are read back through a fresh AppSettingsManager, and Restart closes
 * the form and starts it again in the same session so persisted values can be checked. The last
 * three tests call SystemService and ApplicationDependencyService directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Service;
using Microsoft.Win32;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartOnSystemStartupCreatesTheTaskKeepsItOverARestartAndRemovesIt()
        {
            using (var s = new AppSession())
            {
                s.Start();
                // The task shows up as a file whose text is the command line the application
                // registered.
                var task = Path.Combine(s.StateDir, "schtasks", "QuickCPU");
                s.Click("startOnSystemStartupToolStripMenuItem");
                Ui.WaitUntil(() => File.Exists(task));
                // The executable path is quoted, so a path with spaces stays one argument, and
                // /background is appended after it.
                Assert.Equal($"\"{Ui.Invoke(() => Application.ExecutablePath)}\" /background", File.ReadAllText(task).TrimEnd());
                // Tray startup is turned on only after system startup. Turning system startup off
                // later must also untick and disable this item, as checked below.
                s.Click("startupOnSystemTrayToolStripMenuItem");
                Ui.WaitUntil(() => Item(s, "startupOnSystemTrayToolStripMenuItem").Checked);

                // Both ticks surviving a restart shows that they come from saved settings, not
                // from the closed form.
                Restart(s);
                Assert.True(Ui.Invoke(() => Item(s, "startOnSystemStartupToolStripMenuItem").Checked));
                Assert.True(Ui.Invoke(() => Item(s, "startupOnSystemTrayToolStripMenuItem").Checked));

                s.Click("startOnSystemStartupToolStripMenuItem");
                Ui.WaitUntil(() => !File.Exists(task));
                var tray = Ui.Invoke(() => Item(s, "startupOnSystemTrayToolStripMenuItem"));
                Assert.False(Ui.Invoke(() => tray.Checked || tray.Enabled));
                // A new manager reads the stored values, so both options must have been saved as
                // off, not just unticked in the menu.
                var settings = new AppSettingsManager();
                Assert.False(settings.StartAppOnSystemStartup || settings.StartupOnSystemTray);
            }
        }

        [Fact]
        public void ARunKeyTurnsStartOnSystemStartupOn()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (var s = new AppSession())
            {
                // The Run value is written before Start, so the application finds it while
                // loading, ticks the item and saves the setting.
                using (var key = Registry.CurrentUser.CreateSubKey(run))
                {
                    key.SetValue("QuickCPU", "\"QuickCPU.exe\"");
                }
                try
                {
                    s.Start();
                    Assert.True(Ui.Invoke(() => Item(s, "startOnSystemStartupToolStripMenuItem").Checked));
                    Assert.True(new AppSettingsManager().StartAppOnSystemStartup);
                }
                finally
                {
                    // The value is removed in finally, so a failed assertion does not leave it in
                    // the current user's Run key for later tests.
                    using (var key = Registry.CurrentUser.CreateSubKey(run))
                    {
                        key.DeleteValue("QuickCPU");
                    }
                }
            }
        }

        // Xvfb has no window manager, so Mono cannot minimize a window here and the form's Resize never sees
        // Minimized; the tray is reached the way a minimize or a /background start leaves it, then through the
        // tray's own handlers (double-click, Open, Exit).
        [Fact]
        public void TheTrayIconBringsTheWindowBackAndItsMenuExits()
        {
            using (var s = new AppSession())
            {
                var form = s.Start();
                var icon = s.Get<NotifyIcon>("notifyToolTipIcon");
                s.Click("minimizeToSystemTrayToolStripMenuItem");
                Ui.WaitUntil(() => Item(s, "minimizeToSystemTrayToolStripMenuItem").Checked);
                Assert.True(new AppSettingsManager().MinimizeToSystemTray);

                // This is the state the double-click handler must undo. The wait below checks that
                // the window state, the taskbar flag and the icon all flip back.
                Ui.Invoke(() =>
                {
                    form.ShowInTaskbar = false;
                    icon.Visible = true;
                });
                s.Post("notifyToolTipIcon_MouseDoubleClick", icon, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
                Ui.WaitUntil(() => form.WindowState == FormWindowState.Normal && form.ShowInTaskbar && !icon.Visible);

                s.Click("openToolStripMenuItem");
                Ui.WaitUntil(() => form.WindowState == FormWindowState.Normal);
                // Exit must end with the form disposed, which is what the wait checks.
                s.Click("exitToolStripMenuItem");
                Ui.WaitUntil(() => form.IsDisposed);
            }
        }

        [Fact]
        public void AlwaysOnTopSetsTopMostAndPersists()
        {
            using (var s = new AppSession())
            {
                var form = s.Start();
                s.Click("alwaysOnTopToolStripMenuItem");
                Ui.WaitUntil(() => form.TopMost);
                Assert.True(new AppSettingsManager().AlwaysOnTop);

                // Restart returns the new form, so the reference is replaced before TopMost is
                // checked on it.
                form = Restart(s);
                Assert.True(Ui.Invoke(() => form.TopMost && Item(s, "alwaysOnTopToolStripMenuItem").Checked));
            }
        }

        [Theory]
        [InlineData(true, "RUNNING")]
        [InlineData(false, "STOPPED")]
        public void AStoppedWmiServiceIsStartedOnYesAndClosesTheWindowOnNo(bool yes, string stateAfter)
        {
            using (var s = new AppSession())
            {
                // The Winmgmt file under the state directory's sc folder holds the service state.
                // Writing STOPPED before Start makes the start-up check find WMI not running.
                var winmgmt = Path.Combine(s.StateDir, "sc", "Winmgmt");
                Directory.CreateDirectory(Path.GetDirectoryName(winmgmt));
                File.WriteAllText(winmgmt, "STOPPED\n");
                // Start runs on a worker task because it does not return while the message box is
                // open, and on No it throws.
                var start = Task.Run(() => s.Start());

                // Mono's MessageBox is a form of its own; the tests run as root, which takes the administrator branch.
                Form box = null;
                // Polls the open forms until a visible one of that type name appears.
                Ui.WaitUntil(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null);
                Assert.Equal("WMI service is not running", Ui.Invoke(() => box.Text));
                var answer = yes ? "Yes" : "No";
                // Button captions carry & mnemonics, so these are stripped before matching Yes or
                // No. Single throws if there is no such button or more than one.
                Ui.Invoke(() => box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == answer).PerformClick());

                if (yes)
                {
                    start.Wait();
                    Assert.True(Ui.Invoke(() => s.Form.Visible));
                }
                else
                {
                    // On No the start-up throws InvalidOperationException, which Task.Wait wraps
                    // in an AggregateException.
                    var error = Assert.Throws<AggregateException>(() => start.Wait());
                    Assert.IsType<InvalidOperationException>(error.InnerException);
                    ForgetClosedForm(s.Form);
                }
                // Yes must have started the service (RUNNING); No must leave it STOPPED.
                Assert.Equal(stateAfter, File.ReadAllText(winmgmt).Trim());
            }
        }

        [Fact]
        public void RemovingATaskThatIsNotThereShowsTheErrorDialog()
        {
            using (var s = new AppSession())
            {
                // Setting the option before Start leaves the item ticked, so the click below turns
                // it off and tries to remove the task.
                new AppSettingsManager().StartAppOnSystemStartup = true;
                s.Start();
                // With the task file gone the removal fails. File.Delete does not throw if the
                // file is already absent.
                File.Delete(Path.Combine(s.StateDir, "schtasks", "QuickCPU"));
                s.Click("startOnSystemStartupToolStripMenuItem");
                var dialog = Ui.WaitForForm<FormApplicationError>();
                var texts = Ui.Invoke(() => string.Join("\n", dialog.Controls.Cast<Control>().Select(c => c.Text)));
                Assert.Contains("Error removing application from task startup", texts);
                // The dialog must show both the application's own message and the tool's error
                // text.
                Assert.Contains("ERROR: The system cannot find the file specified.", texts);
                Ui.CloseDialog(dialog);
            }
        }

        [Fact]
        public void SystemServiceCreatesAndRemovesTheTaskAndReportsSchtasksErrors()
        {
            using (var s = new AppSession())
            {
                var service = new SystemService();
                // A path with a space checks that the whole path is quoted as one argument.
                var created = service.StartApplicationTaskOnSystemStartup("/opt/Quick CPU/app.exe", "/background", "QuickCPU");
                Assert.True(created.Success, created.Message);
                Assert.Equal("\"/opt/Quick CPU/app.exe\" /background",
                    File.ReadAllText(Path.Combine(s.StateDir, "schtasks", "QuickCPU")).TrimEnd());

                Assert.True(service.StartApplicationTaskOnSystemStartupRemove("QuickCPU").Success);
                // The second removal reports failure, with the tool's output as its message,
                // instead of throwing.
                var again = service.StartApplicationTaskOnSystemStartupRemove("QuickCPU");
                Assert.False(again.Success);
                Assert.Equal("ERROR: The system cannot find the file specified.", again.Message);
            }
        }

        /// <summary>
        /// With RUNNING, the start call fails with FAILED 1056; with STOPPED, it succeeds with
        /// START_PENDING. In both cases WMI reads as running afterwards, and the application
        /// service reads as running.
        /// </summary>
        [Theory]
        [InlineData("RUNNING", true, false, "FAILED 1056")]
        [InlineData("STOPPED", false, true, "START_PENDING")]
        public void DependencyServiceReadsTheWmiStateAndStartsIt(string state, bool running, bool started, string startOutput)
        {
            using (var s = new AppSession())
            {
                Directory.CreateDirectory(Path.Combine(s.StateDir, "sc"));
                File.WriteAllText(Path.Combine(s.StateDir, "sc", "Winmgmt"), state + "\n");
                var service = new ApplicationDependencyService();

                var status = service.IsWmiServiceRunning();
                Assert.True(status.Success);
                Assert.Equal(running, status.IsServiceRunning);
                Assert.True(service.IsApplicationServiceRunning().IsServiceRunning);
                var start = service.StartWmiService();
                Assert.Equal(started, start.Success);
                Assert.Contains(startOutput, start.Message);
                Assert.True(service.IsWmiServiceRunning().IsServiceRunning);
            }
        }

        [Fact]
        public void ServicesReportAToolThatCannotBeRunAsAFailure()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // A PATH with no tools in it makes starting the command-line tools fail. Both services
            // must turn that into failed results that carry a stack trace.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                var query = new ApplicationDependencyService().IsWmiServiceRunning();
                var task = new SystemService().StartApplicationTaskOnSystemStartupRemove("QuickCPU");
                Assert.False(query.Success || query.IsServiceRunning || task.Success);
                Assert.NotNull(query.StackTrace);
                Assert.NotNull(task.StackTrace);
            }
            finally
            {
                // The variable is process-wide, so it is restored in finally for the tests that
                // follow.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        private static ToolStripMenuItem Item(AppSession s, string name)
        {
            return s.Get<ToolStripMenuItem>(name);
        }

        // Mono leaves a form closed inside its own Load in Application.OpenForms, where the session's end waits for it.
        private static void ForgetClosedForm(Form form)
        {
            // RemoveForm is non-public, so it is found by reflection and invoked through
            // Ui.Invoke.
            var remove = typeof(Application).GetMethod("RemoveForm", BindingFlags.Static | BindingFlags.NonPublic);
            Ui.Invoke(() => remove.Invoke(null, new object[] { form }));
        }

        private static formCpuManeger Restart(AppSession s)
        {
            // The old form is closed and awaited until disposed before Start builds a new one. The
            // new form can then only show state that was saved.
            var old = s.Form;
            Ui.Invoke(() => old.Close());
            Ui.WaitUntil(() => old.IsDisposed);
            return s.Start();
        }
    }
}
