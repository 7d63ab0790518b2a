/*
 * Chooses how the CPU graph is sized, Default, Custom with a width and height, or Dynamic, stored
 * as an integer setting. The width and height fields are editable only while Custom is selected.
 */
using System;
using System.Windows.Forms;
using CpuCoreParking3.Model;
using Melnezo.Quickcpu.Infrastructure.Service;

namespace CpuCoreParking3
{
    public partial class FormCpuChartOptions : Form
    {
        private readonly AppSettingsManager _settings = new AppSettingsManager();

        public FormCpuChartOptions()
        {
            InitializeComponent();
            // If the stored integer matches none of the three modes, no radio button is checked,
            // and OK then saves Default.
            var sizeType = (CpuGraphSizeOptionType)_settings.CpuGraphSizeType;
            rbDefault.Checked = sizeType == CpuGraphSizeOptionType.Default;
            rbCustom.Checked = sizeType == CpuGraphSizeOptionType.Custom;
            rbDynamic.Checked = sizeType == CpuGraphSizeOptionType.Dynamic;
            // NumericUpDown throws when Value lies outside its 10..1000 range, so the stored sizes
            // must fall within it.
            numWidth.Value = _settings.CpuGraphWidth;
            numHeight.Value = _settings.CpuGraphHeight;
            // When Custom is not loaded its Checked stays false, CheckedChanged never fires, and
            // this direct call is what disables the fields.
            rbCustom_CheckedChanged(rbCustom, EventArgs.Empty);
        }

        private void rbCustom_CheckedChanged(object sender, EventArgs e)
        {
            numWidth.Enabled = rbCustom.Checked;
            numHeight.Enabled = rbCustom.Checked;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            var sizeType = CpuGraphSizeOptionType.Default;
            if (rbCustom.Checked)
            {
                sizeType = CpuGraphSizeOptionType.Custom;
                // Sizes are saved only for Custom; the other modes keep the previously stored
                // width and height.
                _settings.CpuGraphWidth = (int)numWidth.Value;
                _settings.CpuGraphHeight = (int)numHeight.Value;
            }
            else if (rbDynamic.Checked)
            {
                sizeType = CpuGraphSizeOptionType.Dynamic;
            }
            _settings.CpuGraphSizeType = (int)sizeType;
            DialogResult = DialogResult.OK;
        }
    }
}
