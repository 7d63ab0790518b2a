/*
 * Loads the whole log file once, when the form is built; a missing file leaves the box empty, and
 * later log lines show only after reopening.
 */
using System.IO;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Logging;

namespace CpuCoreParking3
{
    /// <summary>
    /// Shows the application log file, read-only.
    /// </summary>
    public partial class FormApplicationLogs : Form
    {
        public FormApplicationLogs()
        {
            InitializeComponent();
            txtLog.Text = File.Exists(Logger.LogFilePath) ? File.ReadAllText(Logger.LogFilePath) : string.Empty;
        }
    }
}
