/*
 * Shows the result of an update check: either the parameterless constructor runs the check, or the
 * caller passes ready UpdateDetails. The parameterless path reads the install id from the registry
 * and calls UpdateManager with this assembly's version and the autostart setting. It then picks
 * one of three messages. When a newer version exists, both paths end in ShowNewVersion, which
 * reveals the link that opens the download address.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Model;
using Melnezo.Quickcpu.Infrastructure.Service;
using Melnezo.Quickcpu.Infrastructure.Service.Message;
using Processor.Management.Cpu;

namespace CpuCoreParking3
{
    /// <summary>
    /// Tells whether a newer version exists, with a link to it.
    /// </summary>
    public partial class FormUpdate : Form
    {
        // Help -> Check For Update: runs the check itself. It has no CPUID data, so those fields go empty.
        public FormUpdate()
        {
            InitializeComponent();
            // A new response has IsSuccess false, so when the registry holds no install id, or one
            // that is not a GUID, no request is sent and the failure text is shown.
            var response = new IsUpdateAvailableResponse();
            Guid installId;
            if (Guid.TryParse(new RegistryManager().GetApplicationInstallIdFromRegistry(), out installId))
            {
                // The vendor is sent as the int value of CpuVendor.Unknown.
                response = new UpdateManager().IsUpdateAvailable(installId, typeof(FormUpdate).Assembly.GetName().Version,
                    UpdateCheckType.Application, new AppSettingsManager().StartAppOnSystemStartup, (int)CpuVendor.Unknown,
                    null, null, null, null);
            }

            // Failure is checked first. A successful answer that reports an update but carries no
            // Details falls through to the up-to-date message.
            if (!response.IsSuccess)
            {
                lblStatus.Text = "The update check failed. Please try again later.";
            }
            else if (response.IsUpdateAvailable && response.Details != null)
            {
                ShowNewVersion(response.Details);
            }
            else
            {
                lblStatus.Text = "Quick CPU is up to date.";
            }
        }

        /// <summary>
        /// Used when the caller already holds the details, so no request is made here.
        /// </summary>
        public FormUpdate(UpdateDetails details)
        {
            InitializeComponent();
            ShowNewVersion(details);
        }

        private void ShowNewVersion(UpdateDetails details)
        {
            lblStatus.Text = $"A new version is available: {details.ApplicationVersion}";
            // The URL itself becomes the link text, which the click handler later passes to
            // Process.Start.
            lnkUpdate.Text = details.UpdateUrl;
            lnkUpdate.Visible = true;
        }

        private void lnkUpdate_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(lnkUpdate.Text);
        }
    }
}
