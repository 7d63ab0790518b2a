using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Service;

namespace CpuCoreParking3.Tests
{
    /// <summary>
    /// The one UI thread that every form of the tests lives on.
    /// </summary>
    public static class Ui
    {
        private static readonly Control _marshal = StartUiThread();

        public static T Invoke<T>(Func<T> func)
        {
            return (T)_marshal.Invoke(func);
        }

        public static void Invoke(Action action)
        {
            _marshal.Invoke(action);
        }

        // For a click that opens a modal dialog: the UI thread stays in the dialog's loop.
        public static void Post(Action action)
        {
            _marshal.BeginInvoke(action);
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 30000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Invoke(condition))
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("The condition was not met in time.");
                }
                Thread.Sleep(100);
            }
        }

        public static TForm WaitForForm<TForm>(int timeoutMs = 30000) where TForm : Form
        {
            TForm found = null;
            WaitUntil(() => (found = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible)) != null, timeoutMs);
            return found;
        }

        public static void CloseDialog(Form dialog, DialogResult result = DialogResult.OK)
        {
            Invoke(() => dialog.DialogResult = result);
            WaitUntil(() => !dialog.Visible);
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static Control StartUiThread()
        {
            Control marshal = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                // Under Mono a loading thread's Invoke can fail inside the UI thread; that must not end it.
                Application.ThreadException += (sender, e) => Console.Error.WriteLine(e.Exception);
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return marshal;
        }
    }

    /// <summary>
    /// One run of the real main window with fresh stand-in state, driven as a user drives it.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();

        public string StateDir { get; }
        public formCpuManeger Form { get; private set; }

        public AppSession(string cpu = "intel")
        {
            StateDir = Path.Combine(Path.GetTempPath(), "qc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(StateDir);
            Environment.SetEnvironmentVariable("STUBS_STATE_DIR", StateDir);
            Environment.SetEnvironmentVariable("RING0_CPU", cpu);
            var bin = Path.Combine(RepoRoot, "stubs", "bin");
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin))
            {
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            }
            // Under Mono, Reset restores nothing until a setting has been read.
            var settings = new AppSettingsManager();
            _ = settings.CpuGraphSizeType;
            settings.Reset();
        }

        /// <summary>
        /// Shows the main window and waits until its loading has finished.
        /// </summary>
        public formCpuManeger Start()
        {
            Ui.Post(() =>
            {
                Form = new formCpuManeger();
                // Mono's Show pumps messages, so the loading thread's Invokes could run while Show still
                // walks the controls; the Designer's Load handler therefore runs once Show is done.
                var load = (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Form, "formCpuManeger_Load");
                Form.Load -= load;
                Form.Show();
                load(Form, EventArgs.Empty);
            });
            Ui.WaitUntil(() => Form != null && (Form.IsDisposed || Loaded));
            if (Form.IsDisposed)
            {
                throw new InvalidOperationException("The main window closed while loading.");
            }
            return Form;
        }

        public T Get<T>(string field)
        {
            return Ui.Field<T>(Form, field);
        }

        public string Text(string control)
        {
            return Ui.Invoke(() => Get<Control>(control).Text);
        }

        /// <summary>
        /// Clicks a button or menu item without waiting, so a modal dialog it opens can be handled.
        /// </summary>
        public void Click(string control)
        {
            Ui.Post(() =>
            {
                var target = Get<object>(control);
                target.GetType().GetMethod("PerformClick").Invoke(target, null);
            });
        }

        /// <summary>
        /// Calls a handler the Designer wires, or another private method, without waiting.
        /// </summary>
        public void Post(string method, params object[] arguments)
        {
            Ui.Post(() => Method(method).Invoke(Form, arguments));
        }

        public object Call(string method, params object[] arguments)
        {
            return Ui.Invoke(() => Method(method).Invoke(Form, arguments));
        }

        public void Dispose()
        {
            Ui.Invoke(() =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Close();
                }
            });
            Ui.WaitUntil(() => Application.OpenForms.Count == 0);
        }

        private bool Loaded
        {
            get
            {
                // The menus read as disabled while a modal dialog is open, so they are no sign here.
                return Get<bool>("_queryProcessorRealTimeDataIsRunning") && !Get<PictureBox>("pictureBox1").Visible;
            }
        }

        private static MethodInfo Method(string name)
        {
            return typeof(formCpuManeger).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        private static string FindRepoRoot()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "stubs", "run")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }
    }
}
