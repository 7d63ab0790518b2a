/*
 * Fills the About dialog's version label with "Version" followed by the version string from
 * VersionManager.
 */
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Service;

namespace CpuCoreParking3
{
    public partial class FrmAbout : Form
    {
        public FrmAbout()
        {
            InitializeComponent();
            lblVersion.Text = $"Version {new VersionManager().GetApplicationVersionString()}";
        }
    }
}
