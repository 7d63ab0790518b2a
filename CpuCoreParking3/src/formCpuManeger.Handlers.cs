/*
 * Event handlers and helpers for the main CPU manager form. They colour the per-core charts by
 * parking state and keep the power plan and the AC/DC index track bars in step with what
 * _processorPowerManager reports. They also save menu options into _appSettingManager, run
 * minimize-to-tray behaviour, and poll CPU sensors on a background task whose readings are
 * marshalled back to the UI thread. Shared state ties these together: the sensor and chart-data
 * cancellation sources are cancelled before charts are rebuilt or the form closes,
 * _applicationSettingsInitialized gates every settings write, and _selectedPowerSchemeName is set
 * by the plan combo and read when the plan is activated.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Model;
using CpuCoreParking3.Controls;
using CpuCoreParking3.Model;
using Processor.Management.Cpu;
using Processor.Management.Power;
using Processor.Management.Power.Message;
using System.Linq.Expressions;
using System.Reflection;
using Processor.Management;
using Melnezo.Quickcpu.Infrastructure.Service.Message;
using Melnezo.Quickcpu.Infrastructure.Service;

namespace CpuCoreParking3
{
    public partial class formCpuManeger : Form
    {
        /// <summary>
        /// Sets a core chart's caption and colours from its parking status. The caption is
        /// one-based, so coreNumber 0 with ParkingStatus.Disabled reads "Core 1: Disabled". There
        /// are two palettes: the built-in defaults and the user's custom colours. Background top
        /// and bottom and all four pens are assigned together in every branch, so no colour from an
        /// earlier state is left behind.
        /// </summary>
        private void InvalidateChartControl(ChartControl ctrlCpuCoreChart, ParkingStatus parkingStatus, int coreNumber)
        {
            // With neither custom scheme turned on, the default palette is used: parked defaults
            // for Disabled, and core defaults for Enabled and for any other status.
            if (!_useCustomColorSchemeForEnabledCoreChart && !_useCustomColorSchemeForParkedCoreChart)
            {
                ctrlCpuCoreChart.NotificationTextValueTop = string.Format("Core {0}: {1}", (coreNumber + 1).ToString(), parkingStatus);

                if (parkingStatus == ParkingStatus.Enabled)
                {
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorBottom = _colorDefaultCoreBackgroundColorBottom;
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorTop = _colorDefaultCoreBackgroundColorTop;

                    ctrlCpuCoreChart.PerfChartStyle.AvgLinePen.Color = _colorDefaultCoreAvgLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.ChartLinePen.Color = _colorDefaultCoreLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.HorizontalGridPen.Color = _colorDefaultCoreHorizontalGridPen;
                    ctrlCpuCoreChart.PerfChartStyle.VerticalGridPen.Color = _colorDefaultCoreVerticalGridPen;
                }
                else if (parkingStatus == ParkingStatus.Disabled)
                {
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorBottom = _colorDefaultParkedCoreBackgroundColorBottom;
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorTop = _colorDefaultParkedCoreBackgroundColorTop;

                    ctrlCpuCoreChart.PerfChartStyle.AvgLinePen.Color = _colorDefaultParkedCoreAvgLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.ChartLinePen.Color = _colorDefaultParkedCoreLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.HorizontalGridPen.Color = _colorDefaultParkedCoreHorizontalGridPen;
                    ctrlCpuCoreChart.PerfChartStyle.VerticalGridPen.Color = _colorDefaultParkedCoreVerticalGridPen;
                }
                else
                {
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorBottom = _colorDefaultCoreBackgroundColorBottom;
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorTop = _colorDefaultCoreBackgroundColorTop;

                    ctrlCpuCoreChart.PerfChartStyle.AvgLinePen.Color = _colorDefaultCoreAvgLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.ChartLinePen.Color = _colorDefaultCoreLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.HorizontalGridPen.Color = _colorDefaultCoreHorizontalGridPen;
                    ctrlCpuCoreChart.PerfChartStyle.VerticalGridPen.Color = _colorDefaultCoreVerticalGridPen;
                }
            }
            else
            {
                ctrlCpuCoreChart.NotificationTextValueTop = string.Format("Core {0}: {1}", (coreNumber + 1).ToString(), parkingStatus);

                // With at least one custom scheme on, a custom palette applies only when its own
                // flag is set for this status. For example, Disabled with only the enabled-core
                // scheme on falls through to the default core colours below, not the default
                // parked colours.
                if (parkingStatus == ParkingStatus.Disabled && _useCustomColorSchemeForParkedCoreChart)
                {
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorBottom = _colorParkedCoreBackgroundColorBottom;
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorTop = _colorParkedCoreBackgroundColorTop;

                    ctrlCpuCoreChart.PerfChartStyle.AvgLinePen.Color = _colorParkedCoreAvgLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.ChartLinePen.Color = _colorParkedCoreLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.HorizontalGridPen.Color = _colorParkedCoreHorizontalGridPen;
                    ctrlCpuCoreChart.PerfChartStyle.VerticalGridPen.Color = _colorParkedCoreVerticalGridPen;
                }
                else if (parkingStatus == ParkingStatus.Enabled && _useCustomColorSchemeForEnabledCoreChart)
                {
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorBottom = _colorEnabledCoreBackgroundColorBottom;
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorTop = _colorEnabledCoreBackgroundColorTop;

                    ctrlCpuCoreChart.PerfChartStyle.AvgLinePen.Color = _colorEnabledCoreAvgLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.ChartLinePen.Color = _colorEnabledCoreLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.HorizontalGridPen.Color = _colorEnabledCoreHorizontalGridPen;
                    ctrlCpuCoreChart.PerfChartStyle.VerticalGridPen.Color = _colorEnabledCoreVerticalGridPen;
                }
                else
                {
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorBottom = _colorDefaultCoreBackgroundColorBottom;
                    ctrlCpuCoreChart.PerfChartStyle.BackgroundColorTop = _colorDefaultCoreBackgroundColorTop;

                    ctrlCpuCoreChart.PerfChartStyle.AvgLinePen.Color = _colorDefaultCoreAvgLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.ChartLinePen.Color = _colorDefaultCoreLinePen;
                    ctrlCpuCoreChart.PerfChartStyle.HorizontalGridPen.Color = _colorDefaultCoreHorizontalGridPen;
                    ctrlCpuCoreChart.PerfChartStyle.VerticalGridPen.Color = _colorDefaultCoreVerticalGridPen;
                }
            }
        }

        /// <summary>
        /// Stops the background work before unloading the driver. The sensor loop stops reading,
        /// the chart data tasks are cancelled, and the one-second wait covers the sensor loop's 750
        /// ms sleep, so that loop has a chance to see the cancellation first.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            _queryProcessorRealTimeDataIsRunning = false;
            _queryCpuSensorsCancellation.Cancel();
            _queryCpuDataTaskCancellations.Cancel();
            Thread.Sleep(1000);
            // The driver is unloaded only after the pause, so that loops still running read less
            // from it once it is gone.
            _processorInformationProvider.UnloadDriver();

            Close();
        }

        private void trackCpuSpeed_ValueChanged(object sender, EventArgs e)
        {
            lblCoreParkingIndex.Text = string.Format("{0}%", ((TrackBar)sender).Value.ToString());
        }

        private void trackFrequencyScaling_ValueChanged(object sender, EventArgs e)
        {
            lblFrequencyScalingIndex.Text = string.Format("{0}%", ((TrackBar)sender).Value.ToString());
        }

        private void trackCpuTurboBoost_ValueChanged(object sender, EventArgs e)
        {
            lblTurboBoostIndex.Text = string.Format("{0}%", ((TrackBar)sender).Value.ToString());
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var dlg = new FrmAbout
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlg.ShowDialog(this);
        }

        private void checkForUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var dlg = new FormUpdate
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlg.ShowDialog(this);
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void comboActivePowerPlan_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns true only when both the scheme chosen in the combo and the active scheme are
        /// known and their names differ. If either name is null, the result is false, so the
        /// activate link is not offered.
        /// </summary>
        private bool IsPowerSchemaChanged()
        {
            string dbPowerSchemeName = _processorPowerManager.GetActivePowerSchemeName();

            if (_selectedPowerSchemeName != null && dbPowerSchemeName != null)
            {
                if (_selectedPowerSchemeName == dbPowerSchemeName)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the track bar with the stored core parking index for the power state picked in
        /// the combo (AC or DC), not for the machine's actual power line. The two frequency-scaling
        /// and turbo-boost checks below work the same way.
        /// </summary>
        private bool IsCpuCoreParkingIndexChanged()
        {
            var powerState = GetUserSelectedPowerState();
            var dbIndex = _processorPowerManager.GetCpuCoreParkingIndex(powerState);

            if (trackCpuCoreParking.Value == dbIndex)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private bool IsFrequencyScalingIndexChanged()
        {
            var powerState = GetUserSelectedPowerState();
            var dbIndex = _processorPowerManager.GetCpuFrequencyScalingIndex(powerState);

            if (trackFrequencyScaling.Value == dbIndex)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private bool IsTurboBoostIndexChanged()
        {
            var powerState = GetUserSelectedPowerState();
            var dbIndex = _processorPowerManager.GetCpuTurboBoostIndex(powerState);

            if (trackCpuTurboBoost.Value == dbIndex)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Looks up the scheme whose name matches the combo selection and makes it active by its
        /// GUID. If the query fails or no scheme has that name, nothing changes.
        /// </summary>
        private void SetPowerSchema()
        {
            var allPowerSchemaResponse = _processorPowerManager.GetAllPowerSchemes();

            if (allPowerSchemaResponse.Success)
            {
                // SingleOrDefault throws if two schemes share a name. The only caller here,
                // linkActivatePowerPlan_LinkClicked, catches that and reports it as a plan error.
                var selectedPowerScheme = allPowerSchemaResponse.PowerSchemes.Where(p => p.SchemeName == _selectedPowerSchemeName).SingleOrDefault();

                if (selectedPowerScheme != null)
                {
                    _processorPowerManager.SetActiveScheme(selectedPowerScheme.SchemeGuid);
                }
            }
        }

        /// <summary>
        /// Reads the stored core parking index for the given power state into both the track bar
        /// and the "current" label. Assigning TrackBar.Value throws ArgumentOutOfRangeException if
        /// the stored value lies outside the bar's Minimum..Maximum. The two update methods that
        /// follow do the same for frequency scaling and turbo boost.
        /// </summary>
        private void UpdateCoreParkingIndexControl(PowerStateType powerState)
        {
            var cpuIndexValue = _processorPowerManager.GetCpuCoreParkingIndex(powerState);
            trackCpuCoreParking.Value = cpuIndexValue;
            lblCurrentCpuParkingIndex.Text = string.Format("{0}%", cpuIndexValue.ToString());
        }

        private void UpdateFrequencyScalingIndexControl(PowerStateType powerState)
        {
            var cpuIndexValue = _processorPowerManager.GetCpuFrequencyScalingIndex(powerState);
            trackFrequencyScaling.Value = cpuIndexValue;
            lblCurrentFrequencyScalingIndex.Text = string.Format("{0}%", cpuIndexValue.ToString());
        }

        private void UpdateTurboBoostIndexControl(PowerStateType powerState)
        {
            var cpuIndexValue = _processorPowerManager.GetCpuTurboBoostIndex(powerState);
            trackCpuTurboBoost.Value = cpuIndexValue;
            lblCurrentTurboBoostIndex.Text = string.Format("{0}%", cpuIndexValue.ToString());
        }

        private void comboActivePowerPlan_SelectionChangeCommitted(object sender, EventArgs e)
        {
            //Control the user selection with the current active power plan.
            _selectedPowerSchemeName = ((ComboBox)sender).SelectedItem.ToString();
            // The selection is kept in _selectedPowerSchemeName for SetPowerSchema to use later.
            // If either name is null, the link keeps its previous state.
            string dbPowerSchemeName = _processorPowerManager.GetActivePowerSchemeName();

            if (_selectedPowerSchemeName != null && dbPowerSchemeName != null)
            {
                if (_selectedPowerSchemeName == dbPowerSchemeName)
                {
                    linkActivatePowerPlan.Enabled = false;
                    linkActivatePowerPlan.Text = "Active";
                }
                else
                {
                    linkActivatePowerPlan.Enabled = true;
                    linkActivatePowerPlan.Text = "Set as active";
                }
            }
        }

        /// <summary>
        /// Activates the chosen plan and then reloads the three track bars. Each plan holds its own
        /// index values, so after switching plans the bars would otherwise still show the old
        /// plan's numbers.
        /// </summary>
        private void linkActivatePowerPlan_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                var powerState = GetUserSelectedPowerState();

                SetPowerSchema();
                UpdateCoreParkingIndexControl(powerState);
                UpdateFrequencyScalingIndexControl(powerState);
                UpdateTurboBoostIndexControl(powerState);

                // The active scheme is read again after the switch. Only when it now matches the
                // selection is the link disabled and marked "Active".
                if (!IsPowerSchemaChanged())
                {
                    linkActivatePowerPlan.Text = "Active";
                    linkActivatePowerPlan.Enabled = false;
                }
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to set power plan", exc);
                ShowException(exc, "Error setting power plan");
            }
        }

        /// <summary>
        /// The ShowException overloads differ only in the FormApplicationError constructor they
        /// call. Each one shows the dialog modally, centred on this form, so the caller waits until
        /// the user dismisses it.
        /// </summary>
        private void ShowException(Exception exception)
        {
            var dlgApplicationError = new FormApplicationError(exception)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlgApplicationError.ShowDialog(this);
        }

        private void ShowException(Exception exception, string customError)
        {
            var dlgApplicationError = new FormApplicationError(exception, customError)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlgApplicationError.ShowDialog(this);
        }

        private void ShowException(string errorMessage, string stackTrace, string customError)
        {
            var dlgApplicationError = new FormApplicationError(errorMessage, stackTrace, customError)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlgApplicationError.ShowDialog(this);
        }

        private void ShowException(Exception exception, ExceptionType exceptionType, string customError)
        {
            var dlgApplicationError = new FormApplicationError(exception, exceptionType, customError)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlgApplicationError.ShowDialog(this);
        }

        private void ShowException(string errorMessage)
        {
            var dlgApplicationError = new FormApplicationError(errorMessage)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlgApplicationError.ShowDialog(this);
        }

        private void ShowInformationMessage(string message)
        {
            var dlgInformationError = new FormInformation(message)
            {
                StartPosition = FormStartPosition.CenterParent
            };
            dlgInformationError.ShowDialog(this);
        }

        /// <summary>
        /// Starts the file with the "runas" verb, which asks Windows for elevation. It returns true
        /// as soon as the process is launched, without waiting for it to exit.
        /// </summary>
        private static bool RunElevated(string fileName)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.Verb = "runas";
            processInfo.FileName = fileName;
            try
            {
                Process.Start(processInfo);
                return true;
            }
            catch (Win32Exception)
            {
                //Do nothing. Probably the user canceled the UAC window
            }
            return false;
        }

        /// <summary>
        /// Picks the power state from the hardware. A machine with no system battery always counts
        /// as AC. Otherwise only PowerLineStatus.Offline gives DC, so Online and Unknown both map
        /// to AC.
        /// </summary>
        private PowerStateType GetPowerState()
        {
            if (IsDesktopSystem())
            {
                return PowerStateType.AC;
            }
            else if (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline)
            {
                return PowerStateType.DC;
            }
            else
            { 
                return PowerStateType.AC;
            }
        }

        /// <summary>
        /// Maps the combo text to a power state. Any text other than the DC label counts as AC. A
        /// null SelectedItem would throw NullReferenceException here.
        /// </summary>
        private PowerStateType GetUserSelectedPowerState()
        {
            if (comboActivePowerState.SelectedItem.ToString() == _powerModeDC)
            {
                return PowerStateType.DC;
            }
            else
            {
                return PowerStateType.AC;
            }
        }
        private void comboActivePowerState_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Here the test is against the AC label instead, so any other text loads the DC
            // indices. Both methods agree only while the combo holds exactly the two labels.
            if (((ComboBox)sender).SelectedItem.ToString() == _powerModeAC)
            {
                InitializeCpuIndexData(PowerStateType.AC);
            }
            else
            {
                InitializeCpuIndexData(PowerStateType.DC);
            }
        }

        /// <summary>
        /// A battery state of NoSystemBattery marks a desktop. Every other charge status, including
        /// Unknown, returns false and so is treated as a portable machine.
        /// </summary>
        private bool IsDesktopSystem()
        {
            try
            {
                if (SystemInformation.PowerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery)
                {
                    return true;
                }
            }
            catch (NotImplementedException)
            {
                // Mono reports no power status; such a machine is treated as on mains.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds every CPU chart from scratch after a size or colour change. The settings menu
        /// is disabled for the duration so another options dialog can't start a second rebuild part
        /// way through.
        /// </summary>
        private void InvalidateCpuGraphControls()
        {
            settingsToolStripMenuItem.Enabled = false;

            // The chart data tasks are cancelled, and one second is allowed for them to stop,
            // before their controls are removed. This keeps them from writing to controls that
            // have already been cleared.
            _queryCpuDataTaskCancellations.Cancel();
            Thread.Sleep(1000);

            //Clean
            pnlCpuChart1.Controls.Clear();

            //Create
            CreatePerformanceCounterChartControls();

            //Everything is repainted on creation.
            InitializeCpuGraphColorScheme();

            //Initialize
            InitializePerformanceCounterChartControls();

            settingsToolStripMenuItem.Enabled = true;
        }

        private void cpuGraphOptionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // The size type is captured before the dialog opens because the dialog writes its
                // choices straight into _appSettingManager. The value read after it closes is then
                // compared with this one.
                var beforeCpuGraphSizeOptionType = (CpuGraphSizeOptionType)_appSettingManager.CpuGraphSizeType;

                var dlgCpuGraphOption = new FormCpuChartOptions
                {
                    StartPosition = FormStartPosition.CenterParent
                };

                if (dlgCpuGraphOption.ShowDialog(this) == DialogResult.OK)
                {
                    // A rebuild happens only when something affecting size changed. A different
                    // size type always forces one. For Custom on both sides, the cached
                    // _cpuGraphWidth/_cpuGraphHeight are compared with the stored values: width
                    // 200 kept but height changed from 100 to 120 forces a rebuild, while
                    // identical numbers skip it.
                    var afterCpuGraphSizeOptionType = (CpuGraphSizeOptionType)_appSettingManager.CpuGraphSizeType;

                    //Need to invalidate the CPU graph control?
                    if (beforeCpuGraphSizeOptionType != afterCpuGraphSizeOptionType) //Graph type is the main control of graph size.
                    {
                        InvalidateCpuGraphControls();
                    }
                    else if (afterCpuGraphSizeOptionType == CpuGraphSizeOptionType.Custom)
                    {
                        //Check whether the user changed graph size options.
                        if (_cpuGraphWidth != _appSettingManager.CpuGraphWidth || _cpuGraphHeight != _appSettingManager.CpuGraphHeight)
                        {
                            InvalidateCpuGraphControls();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to reset CPU graph control size", exc);
                ShowException(exc, "Unable to reset CPU graph controls size");
            }
        }

        private void alwaysOnTopToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            // Check changes made before _applicationSettingsInitialized is set are not written
            // back to settings, so filling the menu from stored values doesn't save them again.
            if (_applicationSettingsInitialized)
            {
                _appSettingManager.AlwaysOnTop = ((ToolStripMenuItem)sender).Checked;
                this.TopMost = ((ToolStripMenuItem)sender).Checked;
            }
        }

        /// <summary>
        /// Saves the option first, then creates or removes the scheduled startup task. If the task
        /// call fails, its message and stack trace are shown, but the saved setting is not rolled
        /// back.
        /// </summary>
        private void startOnSystemStartupToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (_applicationSettingsInitialized)
                {
                    _appSettingManager.StartAppOnSystemStartup = ((ToolStripMenuItem)sender).Checked;

                    if (((ToolStripMenuItem)sender).Checked)
                    {
                        // The task launches the current executable with _appParameter under the
                        // name _scheduledTaskName. Removal uses the same name, so the two must
                        // stay consistent.
                        var startApplicationTaskOnSystemStartupResponse = _systemService.StartApplicationTaskOnSystemStartup(Application.ExecutablePath, _appParameter, _scheduledTaskName);
                        if (!startApplicationTaskOnSystemStartupResponse.Success)
                        {
                            ShowException(startApplicationTaskOnSystemStartupResponse.Message, startApplicationTaskOnSystemStartupResponse.StackTrace, "Error set application task on system startup");
                        }
                    }
                    else
                    {
                        var startApplicationTaskOnSystemStartupRemoveResponse = _systemService.StartApplicationTaskOnSystemStartupRemove(_scheduledTaskName);
                        if (!startApplicationTaskOnSystemStartupRemoveResponse.Success)
                        {
                            ShowException(startApplicationTaskOnSystemStartupRemoveResponse.Message, startApplicationTaskOnSystemStartupRemoveResponse.StackTrace, "Error removing application from task startup");
                        }
                    }

                    //Set dependant option enability
                    if (_appSettingManager.StartAppOnSystemStartup)
                    {
                        startupOnSystemTrayToolStripMenuItem.Enabled = true;
                    }
                    else
                    {
                        // "Startup on system tray" only means something when the app starts with
                        // the system, so that item is unchecked and disabled here. Unchecking it
                        // raises its own CheckedChanged, which stores StartupOnSystemTray as
                        // false.
                        if (startupOnSystemTrayToolStripMenuItem.Checked)
                        {
                            startupOnSystemTrayToolStripMenuItem.Checked = false;
                        }
                        startupOnSystemTrayToolStripMenuItem.Enabled = false;
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to set SetApplicationOnSystemStartupValue", exc);
            }
        }

        /// <summary>
        /// Like the other option items, these two check handlers only persist their flag once
        /// settings have been initialized.
        /// </summary>
        private void startupOnSystemTrayToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (_applicationSettingsInitialized)
            {
                _appSettingManager.StartupOnSystemTray = ((ToolStripMenuItem)sender).Checked;
            }
        }

        private void minimizeToSystemTrayToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (_applicationSettingsInitialized)
            {
                _appSettingManager.MinimizeToSystemTray = ((ToolStripMenuItem)sender).Checked;
            }
        }

        /// <summary>
        /// Restores the window from the tray: it shows it normally, puts it back in the taskbar and
        /// hides the tray icon again.
        /// </summary>
        private void notifyToolTipIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            notifyToolTipIcon.Visible = false;
        }

        /// <summary>
        /// Acts only when minimize-to-tray is on. Minimizing swaps the taskbar button for the tray
        /// icon, and returning to Normal swaps back. A Maximized state changes neither.
        /// </summary>
        private void formCpuManeger_Resize(object sender, EventArgs e)
        {
            if (_appSettingManager.MinimizeToSystemTray)
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    notifyToolTipIcon.BalloonTipText = string.Format("{0} is working in the background", _applicationName);
                    notifyToolTipIcon.Visible = true;
                    // The balloon is given a 3000 ms timeout.
                    notifyToolTipIcon.ShowBalloonTip(3000);
                    ShowInTaskbar = false;
                }
                else if (WindowState == FormWindowState.Normal)
                {
                    notifyToolTipIcon.Visible = false;
                    ShowInTaskbar = true;
                }
            } 
        }

        private void alwaysOnTopToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only the window state is set here. The resulting Resize event is what restores the
        /// taskbar button and hides the tray icon when minimize-to-tray is on.
        /// </summary>
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// When the colour dialog is confirmed, the whole chart set is rebuilt so the new colours
        /// apply to every core chart.
        /// </summary>
        private void cpuGraphColorOptionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                var dlgCpuGraphColorOption = new FormCpuChartColorOption
                {
                    StartPosition = FormStartPosition.CenterParent
                };

                if(dlgCpuGraphColorOption.ShowDialog(this) == DialogResult.OK)
                {
                    //Repaint all
                    InvalidateCpuGraphControls();
                }
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to reset CPU graph color schema", exc);
                ShowException(exc, "Unable to reset CPU graph color scheme");
            }
        }

        /// <summary>
        /// Writes the configured maximum core parking, frequency scaling and turbo boost indices
        /// for the power state selected in the combo, which may differ from the machine's current
        /// power line. CpuSetIndicesToMinimumSpeed does the same with the configured minimum
        /// values.
        /// </summary>
        private void CpuSetIndicesToMaximumSpeed()
        {
            var powerUserState = GetUserSelectedPowerState();

            SavePowerSettings(powerUserState, _appSettingManager.CpuCoreParkingIndexMax, _appSettingManager.CpuFrequencyScalingIndexMax, _appSettingManager.CpuTurboBoostIndexMax);
        }

        private void CpuSetIndicesToMinimumSpeed()
        {
            var powerUserState = GetUserSelectedPowerState();

            SavePowerSettings(powerUserState, _appSettingManager.CpuCoreParkingIndexMin, _appSettingManager.CpuFrequencyScalingIndexMin, _appSettingManager.CpuTurboBoostIndexMin);
        }

        private void resetCpuIndicesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                CpuSetIndicesToMinimumSpeed();
                // After the minimum values are saved, the power plan controls are reloaded. The
                // maximum-value handler below skips this step.
                InitializePowerPlans();
                ShowInformationMessage("Changes successfully applied !");
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to set CPU indeces to minimum values", exc);
                ShowException(exc, "Unable to set CPU indeces to minimum values");
            }
        }

        private void setCPUPowerIndicesToMaximumToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                CpuSetIndicesToMaximumSpeed();
                ShowInformationMessage("Changes successfully applied !");
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to set CPU indeces to maximum values", exc);
                ShowException(exc, "Unable to set CPU indeces to maximum values");
            }
        }

        /// <summary>
        /// This is the tray-menu version of the minimum reset. It reports success with a 1000 ms
        /// balloon instead of a modal message, which suits a window that may be hidden.
        /// </summary>
        private void setToDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                CpuSetIndicesToMinimumSpeed();
                InitializePowerPlans();
                notifyToolTipIcon.BalloonTipText = "CPU cores are unparked and set to minimum performance";
                notifyToolTipIcon.ShowBalloonTip(1000);
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to set CPU indeces to minimum values - [T]", exc);
                ShowException(exc, "Unable to set CPU indeces to minimum values - [T]");
            }
        }

        /// <summary>
        /// This is the tray-menu version of the maximum setting. Like the menu version, it does not
        /// reload the power plan controls afterwards.
        /// </summary>
        private void SetToMaxToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                CpuSetIndicesToMaximumSpeed();
                notifyToolTipIcon.BalloonTipText = "CPU cores are unparked and set to maximum performance";
                notifyToolTipIcon.ShowBalloonTip(1000);
            }
            catch (Exception exc)
            {
                _logger.Error("Unable to set CPU indeces to maximum values - [T]", exc);
                ShowException(exc, "Unable to set CPU indeces to maximum values - [T]");
            }
        }

        /// <summary>
        /// The link does nothing until an update address has been recorded in _appUpdateUrl.
        /// </summary>
        private void toolLblNewVersion_Click(object sender, EventArgs e)
        {
            if (_appUpdateUrl != null)
            {
                Process.Start(_appUpdateUrl);
            }
        }

        /// <summary>
        /// Sets up sensor polling only when the CPU data initialized and _cpu exists. The first
        /// Invalidate refreshes the readings before the sensor controls are created and the polling
        /// loop starts.
        /// </summary>
        private void InitializeHardwareSensors()
        {
            VerboseLog("Processing cpu-h data");
            var isCpuInitialized = InitializeCpuSensorData();
            if (isCpuInitialized)
            {
                if (_cpu != null)
                {
                    _cpu.Invalidate();
                    CreateSensorControlsForCpu();
                    QueryHardwareSensors();
                }
            }
        }

        /// <summary>
        /// Starts an endless polling loop on a pool task. Each call creates a new cancellation
        /// source and overwrites the field, so cancelling through the field afterwards reaches only
        /// the latest loop.
        /// </summary>
        private void QueryHardwareSensors()
        {
            _queryCpuSensorsCancellation = new CancellationTokenSource();
            _queryCpuSensorsCancellationToken = _queryCpuSensorsCancellation.Token;
            // Min/max values are reset before the first read, so the recorded extremes cover this
            // run only.
            ResetSensorMinMax();

            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Cancellation is checked both before the read and after it. A cancel
                            // that arrives during a read therefore ends the loop without waiting
                            // through another 750 ms sleep.
                            if (_queryCpuSensorsCancellationToken.IsCancellationRequested)
                                break;

                            // Read cpu sensors
                            QueryHardwareSensorsForCpu();
                            _cpu.Invalidate();

                            if (_queryCpuSensorsCancellationToken.IsCancellationRequested)
                                break;

                            //Sensor refresh time
                            Thread.Sleep(750);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // A disposed object while polling, for example a control that is gone by
                        // the time a reading reaches it, ends the loop quietly with a verbose log
                        // entry.
                        VerboseLog("Cannot access disposed object. Severity: low. [QHS]");
                    }
                    catch (Exception exc)
                    {
                        // Any other exception is logged and also ends the loop. Nothing restarts
                        // it until QueryHardwareSensors is called again.
                        _logger.Error("Call to qyuery hardware sensors failed", exc);
                    }
                });
        }

        /// <summary>
        /// Chooses which sensor groups to read from the CPU vendor and, for AMD, the family.
        /// Vendors other than Intel and AMD, and AMD families not listed, read nothing.
        /// </summary>
        private void QueryHardwareSensorsForCpu()
        {
            if (_cpu.Vendor == CpuVendor.Intel)
            {
                QueryIntelTemperatureSensors();
                QueryCpuLoadSensors();
                QueryIntelCpuPowerSensors();
                QueryIntelBusAndMultiplierSensors();
                QueryIntelCpuCStateSensors();
            }
            else if (_cpu.Vendor == CpuVendor.Amd)
            {
                // _cpu.Family is compared against the AmdCpuFamily values cast to uint.
                switch (_cpu.Family)
                {
                    case (uint)AmdCpuFamily.OpteronFamilyFh:
                        QueryAmdTTemperatureSensors();
                        QueryCpuLoadSensors();
                        break;
                    case (uint)AmdCpuFamily.K10:
                    case (uint)AmdCpuFamily.K11:
                    case (uint)AmdCpuFamily.K12:
                    case (uint)AmdCpuFamily.K14:
                    case (uint)AmdCpuFamily.K15:
                    case (uint)AmdCpuFamily.K16:
                        QueryAmdKTemperatureSensors();
                        QueryAmdClockSensors();
                        QueryCpuLoadSensors();                        
                        break;
                    // The Zen family reads no load sensors on this path, unlike the other AMD
                    // families.
                    case (uint)AmdCpuFamily.Zen:
                        QueryAmdZenTemperatureSensors();
                        QueryAmdVoltageSensors();
                        QueryAmdZenCpuAndCoresPowerSensors();
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Formats a temperature with at most one decimal. In Celsius, 45.7 becomes "45.7°C" and 60
        /// becomes "60°C". In Fahrenheit, 60 becomes (60*9)/5+32 = "140°F". A null value makes the
        /// lifted arithmetic null, so only the unit is printed.
        /// </summary>
        private string ConvertTemperatureValue(float? temperatureValue)
        {
            if (_appSettingManager.TemperatureUnitFahrenheit)
            {
                if (temperatureValue == 0)
                {
                    return string.Format("{0:0.#}{1}", 0, "°F");
                }
                return string.Format("{0:0.#}{1}", ((temperatureValue * 9) / 5) + 32, "°F");
            }
            else
            {
                return string.Format("{0:0.#}{1}", temperatureValue, "°C");
            }
        }

        /// <summary>
        /// Read temperature sensors for Intel process
        /// </summary>
        private void QueryIntelTemperatureSensors()
        {
            // Only temperature-type sensors are read. With none present, the method returns before
            // touching the UI.
            var items = _cpu.Sensors.Where(s => s.SensorType == SensorType.Temperature).ToList();

            if (items == null || items.Count < 1) return;

            // This flag is set inside the Invoke delegate. That is safe to read after the loop
            // because Control.Invoke runs the delegate on the UI thread and waits for it to
            // finish.
            var packageTemperatureInitialized = false;
            for (int i = 0; i < items.Count; i++)
            {
                var sensor = items[i];
                // This runs on the polling task, so every change to list items and labels is
                // passed to the UI thread through Invoke.
                this.Invoke((MethodInvoker)(() =>
                {
                    // Rows are found by key, which must equal the sensor name. A missing row is
                    // skipped, and two rows with the same key would make SingleOrDefault throw.
                    var item = lstTemp.Items.Find(sensor.Name, true).SingleOrDefault();
                    if (item != null && item.SubItems.Count > 0)
                    {
                        item.SubItems[1].Text = ConvertTemperatureValue(sensor.Value);
                    }
                    if (item != null && item.SubItems.Count > 1)
                    {
                        item.SubItems[2].Text = ConvertTemperatureValue(sensor.Min);
                    }
                    if (item != null && item.SubItems.Count > 2)
                    {
                        item.SubItems[3].Text = ConvertTemperatureValue(sensor.Max);
                    }

                    // Only a sensor named exactly "CPU Package" drives the package label directly.
                    if (sensor.Name == "CPU Package")
                    {
                        packageTemperatureInitialized = true;
                        lblPackageTemperature.Text = ConvertTemperatureValue(sensor.Value);
                    }
                }));
            }

            // With no package sensor, the label falls back to the hottest temperature reading. For
            // example, "Core #1" at 55 and "Core #2" at 60 show "60°C".
            if (!packageTemperatureInitialized)
            {
                var packageTemp = items.Max(s => s.Value);
                this.Invoke((MethodInvoker)(() =>
                {
                    lblPackageTemperature.Text = ConvertTemperatureValue(packageTemp);
                }));
            }
        }
    }
}
