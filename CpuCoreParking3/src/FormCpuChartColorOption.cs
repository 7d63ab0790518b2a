/*
 * Edits two sets of chart colours, one for enabled cores and one for parked cores. Each set has a
 * custom-colour switch and five colours stored in AppSettingsManager as packed ARGB integers. The
 * constructor loads each colour into its button's BackColor, and while the dialog is open those
 * buttons hold the working colours. OK copies every switch and colour back to the settings and
 * closes. Cancel writes nothing, because settings change only in the OK handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Service;

namespace CpuCoreParking3
{
    public partial class FormCpuChartColorOption : Form
    {
        private readonly AppSettingsManager _settings = new AppSettingsManager();

        public FormCpuChartColorOption()
        {
            InitializeComponent();
            chkCustomEnabled.Checked = _settings.UseCustomColorForEnabledCoreGraph;
            // Color.FromArgb(int) unpacks the stored ARGB value, alpha included, and ToArgb at OK
            // packs it back the same way.
            btnBackgroundBottomEnabled.BackColor = Color.FromArgb(_settings.ChartBackgroundColorBottomEnabled);
            btnBackgroundTopEnabled.BackColor = Color.FromArgb(_settings.ChartBackgroundColorTopEnabled);
            btnAvgLineEnabled.BackColor = Color.FromArgb(_settings.ChartAvgLinePenColorEnabled);
            btnHorizontalGridEnabled.BackColor = Color.FromArgb(_settings.ChartHorizontalGridPenColorEnabled);
            btnVerticalGridEnabled.BackColor = Color.FromArgb(_settings.ChartVerticalGridPenColorEnabled);

            chkCustomParked.Checked = _settings.UseCustomColorForParkedCoreGraph;
            btnBackgroundBottomParked.BackColor = Color.FromArgb(_settings.ChartBackgroundColorBottomParked);
            btnBackgroundTopParked.BackColor = Color.FromArgb(_settings.ChartBackgroundColorTopParked);
            btnAvgLineParked.BackColor = Color.FromArgb(_settings.ChartAvgLinePenColorParked);
            btnHorizontalGridParked.BackColor = Color.FromArgb(_settings.ChartHorizontalGridPenColorParked);
            btnVerticalGridParked.BackColor = Color.FromArgb(_settings.ChartVerticalGridPenColorParked);
        }

        // Each colour button shows its colour and opens the colour dialog on it.
        private void colorButton_Click(object sender, EventArgs e)
        {
            // The handler is wired only to the ten colour buttons, so the sender is always a
            // Button.
            var button = (Button)sender;
            // The dialog opens on the button's current colour.
            colorDialog.Color = button.BackColor;
            // Cancelling the colour dialog leaves the button's colour unchanged.
            if (colorDialog.ShowDialog(this) == DialogResult.OK)
            {
                button.BackColor = colorDialog.Color;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            _settings.UseCustomColorForEnabledCoreGraph = chkCustomEnabled.Checked;
            // Each button's colour is saved as one 32-bit ARGB integer, matching how the
            // constructor read it.
            _settings.ChartBackgroundColorBottomEnabled = btnBackgroundBottomEnabled.BackColor.ToArgb();
            _settings.ChartBackgroundColorTopEnabled = btnBackgroundTopEnabled.BackColor.ToArgb();
            _settings.ChartAvgLinePenColorEnabled = btnAvgLineEnabled.BackColor.ToArgb();
            _settings.ChartHorizontalGridPenColorEnabled = btnHorizontalGridEnabled.BackColor.ToArgb();
            _settings.ChartVerticalGridPenColorEnabled = btnVerticalGridEnabled.BackColor.ToArgb();

            _settings.UseCustomColorForParkedCoreGraph = chkCustomParked.Checked;
            _settings.ChartBackgroundColorBottomParked = btnBackgroundBottomParked.BackColor.ToArgb();
            _settings.ChartBackgroundColorTopParked = btnBackgroundTopParked.BackColor.ToArgb();
            _settings.ChartAvgLinePenColorParked = btnAvgLineParked.BackColor.ToArgb();
            _settings.ChartHorizontalGridPenColorParked = btnHorizontalGridParked.BackColor.ToArgb();
            _settings.ChartVerticalGridPenColorParked = btnVerticalGridParked.BackColor.ToArgb();
            // Closes the modal dialog with OK after all twelve values are set.
            DialogResult = DialogResult.OK;
        }
    }
}
