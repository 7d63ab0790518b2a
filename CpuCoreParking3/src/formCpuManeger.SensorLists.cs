/*
 * Fills the form's two sensor list views and their group boxes from the sensors on _cpu, and
 * handles the menu actions, shutdown and verbose logging. Vendor-checking entry methods decide
 * what gets built: a group method sets a group box's icon and caption, then a list method filters
 * _cpu.Sensors by one SensorType and adds one row per sensor holding its current, minimum and
 * maximum readings. Temperature, clock and power rows go into lstTemp, while voltage and load rows
 * go into lstUtil, so groupCpuTemperature and groupCpuLoad are relabeled to match whichever list
 * fills them. On close, polling is flagged off and cancelled before the driver is unloaded.
 */
using Melnezo.Quickcpu.Infrastructure.Logging;
using Melnezo.Quickcpu.Infrastructure.Service;
using CpuCoreParking3.Controls;
using CpuCoreParking3.Properties;
using Processor.Management.Cpu;
using Processor.Management.Cpu.Service;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CpuCoreParking3
{
    public partial class formCpuManeger : Form
    {
        /// <summary>
        /// Builds clock rows only when the vendor is Amd; for any other vendor neither the group
        /// box nor the list changes.
        /// </summary>
        private void CreateProcessorClockControlsForAmdKCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                CreateClockGroup();
                CreateCpuClockList();
            }
        }

        private void CreateTemperatureGroup()
        {
            groupCpuTemperature.Icon = Resources.temperatureinfo16;
        }

        private void CreateClockGroup()
        {
            // The clock list is written into lstTemp, so the temperature group box takes the
            // frequency icon and caption.
            groupCpuTemperature.Icon = Resources.frequency16;
            groupCpuTemperature.Text = @"Core Frequency";
        }

        private void CreateVoltageGroup()
        {
            // Voltage rows go into lstUtil, which sits under groupCpuLoad, so this caption
            // replaces the load header.
            groupCpuLoad.Icon = Resources.voltage16;
            groupCpuLoad.Text = @"Core Voltages";
        }

        private void CreatePowerGroupForAmd()
        {
            // Power rows are written into lstTemp, so the temperature group box carries the power
            // caption.
            groupCpuTemperature.Icon = Resources.powerinfo16;
            groupCpuTemperature.Text = @"Core Power";
        }

        private void CreateCommonTopTemperatureControlsForAmdZen()
        {
            // Shows the Tctl label pair and renames the main label to Tdie, so the two package
            // temperature readings are labeled apart.
            lblTemperatureMainTctlText.Enabled = true;
            lblTemperatureMainTctlText.Visible = true;
            lblPackageTemperatureTctl.Enabled = true;
            lblPackageTemperatureTctl.Visible = true;
            lblTemperatureMainText.Text = @"Temperature Tdie:";
        }

        private void CreateCpuTemperatureList()
        {
            // One font per call is shared by every subitem this list adds.
            var font = new Font("Microsoft Sans Serif", 8, FontStyle.Regular, GraphicsUnit.Point, 0);
            // Where/ToList yields an empty list, not null, when no sensor matches, so the Count
            // test returns before any rows are added.
            var tempSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Temperature).ToList();
            if (tempSensors == null || tempSensors.Count < 1) return;
            for (int i = 0; i < tempSensors.Count; i++)
            {
                var sensor = tempSensors[i];
                // Setting Name makes the sensor name the item's key for ListView's keyed lookups;
                // with duplicate names a keyed lookup finds the first match.
                var item = new ListViewItem(sensor.Name)
                {
                    Name = sensor.Name
                };
                // Columns follow the order value, min, max; a sensor at 45 with min 38 and max 62
                // shows "45°C", "38°C", "62°C".
                item.SubItems.Add($"{sensor.Value}°C", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Min}°C", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Max}°C", Color.DarkBlue, Color.Transparent, font);
                // Without this, the list view ignores the subitem colors and font and draws every
                // column in the item's own style.
                item.UseItemStyleForSubItems = false;
                lstTemp.Items.Add(item);
            }
        }


        private void CreateCpuClockList()
        {
            var font = new Font("Microsoft Sans Serif", 8, FontStyle.Regular, GraphicsUnit.Point, 0);
            // Clock rows use the MHz suffix and land in lstTemp next to any temperature rows.
            var clockSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Clock).ToList();
            if (clockSensors == null || clockSensors.Count < 1) return;
            for (int i = 0; i < clockSensors.Count; i++)
            {
                var sensor = clockSensors[i];
                var item = new ListViewItem(sensor.Name)
                {
                    Name = sensor.Name
                };
                item.SubItems.Add($"{sensor.Value}MHz", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Min}MHz", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Max}MHz", Color.DarkBlue, Color.Transparent, font);
                item.UseItemStyleForSubItems = false;
                lstTemp.Items.Add(item);
            }
        }

        private void CreateAmdCpuVoltagesList()
        {
            var font = new Font("Microsoft Sans Serif", 8, FontStyle.Regular, GraphicsUnit.Point, 0);
            // Voltage rows use " V" with a space and go into lstUtil.
            var voltageSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Voltage).ToList();
            if (voltageSensors == null || voltageSensors.Count < 1) return;
            for (int i = 0; i < voltageSensors.Count; i++)
            {
                var sensor = voltageSensors[i];
                var item = new ListViewItem(sensor.Name)
                {
                    Name = sensor.Name
                };
                item.SubItems.Add($"{sensor.Value} V", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Min} V", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Max} V", Color.DarkBlue, Color.Transparent, font);
                item.UseItemStyleForSubItems = false;
                lstUtil.Items.Add(item);
            }
        }

        private void CreateAmdCpuPowerList()
        {
            var font = new Font("Microsoft Sans Serif", 8, FontStyle.Regular, GraphicsUnit.Point, 0);
            // Power rows use " W" and are added to lstTemp.
            var powerSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Power).ToList();
            if (powerSensors == null || powerSensors.Count < 1) return;
            for (int i = 0; i < powerSensors.Count; i++)
            {
                var sensor = powerSensors[i];
                var item = new ListViewItem(sensor.Name)
                {
                    Name = sensor.Name
                };
                item.SubItems.Add($"{sensor.Value} W", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Min} W", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Max} W", Color.DarkBlue, Color.Transparent, font);
                item.UseItemStyleForSubItems = false;
                lstTemp.Items.Add(item);
            }
        }

        private void CreateProcessorUtilizationSensorControlsForIntelCpu()
        {
            // Builds the load group and list only for Intel.
            if (_cpu.Vendor == CpuVendor.Intel)
            {
                CreateLoadGroup();
                CreateCpuLoadList();
            }
        }

        private void CreateProcessorUtilizationSensorControlsForAmdTCpu()
        {
            // Same body as the AmdK variant below; both run only for Amd.
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                CreateLoadGroup();
                CreateCpuLoadList();
            }
        }

        private void CreateProcessorUtilizationSensorControlsForAmdKCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                CreateLoadGroup();
                CreateCpuLoadList();
            }
        }

        private void CreateLoadGroup()
        {
            // Sets only the icon and leaves the group's caption as it is.
            groupCpuLoad.Icon = Resources.cpuloadinfo16;
        }

        private void CreateCpuLoadList()
        {
            var font = new Font("Microsoft Sans Serif", 8, FontStyle.Regular, GraphicsUnit.Point, 0);
            // Load rows use the % suffix and go into lstUtil along with any voltage rows.
            var loadSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Load).ToList();
            if (loadSensors == null || loadSensors.Count < 1) return;
            for (int i = 0; i < loadSensors.Count; i++)
            {
                var sensor = loadSensors[i];
                var item = new ListViewItem(sensor.Name)
                {
                    Name = sensor.Name
                };
                item.SubItems.Add($"{sensor.Value}%", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Min}%", Color.DarkBlue, Color.Transparent, font);
                item.SubItems.Add($"{sensor.Max}%", Color.DarkBlue, Color.Transparent, font);
                item.UseItemStyleForSubItems = false;
                lstUtil.Items.Add(item);
            }
        }

        private void formCpuManeger_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Cleared before the cancellations, so the running flag already reads false when
            // shutdown starts.
            _queryProcessorRealTimeDataIsRunning = false;

            try
            {
                // Each source is checked for null because it may never have been created; any
                // exception from Cancel or the sleep is swallowed so the driver unload below still
                // runs.
                if (_queryCpuDataTaskCancellations != null) { _queryCpuDataTaskCancellations.Cancel(); }
                if (_queryCpuSensorsCancellation != null) { _queryCpuSensorsCancellation.Cancel(); }
                // Blocks the UI thread for half a second during close.
                Thread.Sleep(500);
            }
            catch (Exception)
            {
            }
            // Unloaded only after the pause, so no poll that is still running reads through it.
            _processorInformationProvider.UnloadDriver();
        }
        /// <summary>
        /// Unit selection is handled in temperatureUnitToolStripItem_Click.
        /// </summary>
        private void temperatureUnitToolStripItem_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void resetMinmaxToolStripMenuItem_Click(object sender, EventArgs e) => ResetSensorMinMax();

        /// <summary>
        /// A failure on one sensor is logged and ends the loop, so sensors after it keep their old
        /// min and max.
        /// </summary>
        private void ResetSensorMinMax()
        {
            try
            {
                if (_cpu != null && _cpu.Sensors != null)
                {
                    foreach (var item in _cpu.Sensors)
                    {
                        item.ResetMinAndMax();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to reset min/max sensor counters", ex);
            }
        }

        private void applicationLogsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The using disposes the dialog once the modal ShowDialog returns.
            using var formLogger = new FormApplicationLogs()
            {
                StartPosition = FormStartPosition.CenterParent
            };
            formLogger.ShowDialog(this);
        }

        private void temperatureUnitToolStripItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Every entry of the owning drop-down is cast to ToolStripMenuItem; an entry of
                // another type throws, the catch logs it, and entries after it keep their checked
                // state.
                var ddItem = (ToolStripMenuItem)sender;
                var ownerDropDown = ddItem.GetCurrentParent();
                foreach (ToolStripMenuItem item in ownerDropDown.Items)
                {
                    if (item == sender)
                    {
                        item.Checked = true;
                        // Only the exact text "Fahrenheit" turns the setting on; any other clicked
                        // item turns it off.
                        if (item.Text == @"Fahrenheit")
                        {
                            _appSettingManager.TemperatureUnitFahrenheit = true;
                        }
                        else
                        {
                            _appSettingManager.TemperatureUnitFahrenheit = false;
                        }
                    }
                    // Unchecks every other entry so only the clicked unit stays checked.
                    if (item != null && item != sender)
                    {
                        item.Checked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to switch temperature units", ex);
            }
        }

        /// <summary>
        /// Writes only when verbose logging is enabled, with a "[V] - " prefix; exceptions are
        /// swallowed so logging never breaks the caller.
        /// </summary>
        private void VerboseLog(string message)
        {
            try
            {
                if (_logger != null && _appSettingManager != null && _appSettingManager.VerboseLoggingEnabled)
                {
                    _logger.Information($"[V] - {message}");
                }
            }
            catch (Exception)
            {
            }
        }

        private void ApplicationServiceStatusLogVerbose()
        {
            try
            {
                if (_logger != null && _appSettingManager != null && _appSettingManager.VerboseLoggingEnabled)
                {
                    // A new service is created for each call; when the check fails, its message
                    // and stack trace are logged as an error instead of the run status.
                    var applicationDependencyService = new ApplicationDependencyService();
                    var status = applicationDependencyService.IsApplicationServiceRunning();
                    if (status.Success)
                    {
                        _logger.Information($"[V] - App service run status: {status.IsServiceRunning.ToString()}");
                    }
                    else
                    {
                        _logger.Error("[V] - Check service status failed", status.Message, status.StackTrace);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void configureCStateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using var cStateConfigDialog = new FormCStateConfiguration
            {
                StartPosition = FormStartPosition.CenterParent
            };
            // Shown modally, owned by this form, and disposed by the using when closed.
            cStateConfigDialog.ShowDialog(this);
        }

        private void cPUFrequencyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Shown modeless and not disposed here; passing this as owner makes it close with this
            // form.
            var frm = new FormSensor
            {
                StartPosition = FormStartPosition.CenterParent,
            };
            frm.Show(this);
        }

        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components and is disposed only on an explicit
            // dispose, not from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
