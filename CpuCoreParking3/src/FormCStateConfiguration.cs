/*
 * Reads the AC and DC idle-state flags into two check boxes once the dialog is shown. Any read or
 * save failure opens a FormApplicationError owned by this form and leaves the dialog open.
 */
using System;
using System.Windows.Forms;
using Processor.Management.Power;

namespace CpuCoreParking3
{
    /// <summary>
    /// Turns the processor idle states (C-states) on or off for AC and DC through IDLEDISABLE of the
    /// active plan; OK writes both and applies the plan, Cancel changes nothing.
    /// </summary>
    public partial class FormCStateConfiguration : Form
    {
        /// <summary>
        /// One manager serves both the read on Shown and the save on OK.
        /// </summary>
        private readonly ProcessorPowerManager _processorPowerManager = new ProcessorPowerManager();

        public FormCStateConfiguration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// By Shown the form is visible, so an error dialog can centre on it.
        /// </summary>
        private void FormCStateConfiguration_Shown(object sender, EventArgs e)
        {
            try
            {
                chkIdleStatesAc.Checked = _processorPowerManager.IsCpuIdleStateEnabled(PowerStateType.AC);
                chkIdleStatesDc.Checked = _processorPowerManager.IsCpuIdleStateEnabled(PowerStateType.DC);
            }
            catch (Exception ex)
            {
                // After a failed read the boxes hold no real state, so OK is disabled and they
                // cannot be written back.
                btnOk.Enabled = false;
                ShowError(ex.Message, ex.StackTrace, "Unable to read the C-state settings");
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                var response = _processorPowerManager.SaveCpuIdleStateSettings(chkIdleStatesAc.Checked, chkIdleStatesDc.Checked);
                // A failed save is reported without an exception; the plan is then not applied and
                // the dialog stays open.
                if (!response.Success)
                {
                    ShowError(response.Message, response.StackTrace, "Unable to save the C-state settings");
                    return;
                }
                // The plan is applied only after both values were saved.
                _processorPowerManager.UpdateScheme();
                // Setting DialogResult closes the modal dialog with OK.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Exceptions from either the save or the plan update land here and keep the dialog
                // open.
                ShowError(ex.Message, ex.StackTrace, "Unable to save the C-state settings");
            }
        }

        private void ShowError(string message, string stackTrace, string customError)
        {
            var dlgApplicationError = new FormApplicationError(message, stackTrace, customError)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlgApplicationError.ShowDialog(this);
        }
    }
}
