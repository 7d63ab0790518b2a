/*
 * Fills the processor-manager form with processor facts, power settings and live per-core load,
 * and writes the user's power settings back. Startup helpers query information and power providers
 * and push results onto labels, combos, track bars and menu items through Invoke, so they can run
 * off the UI thread. Chart controls are first created one per logical core and named from
 * _performanceCounterBaseID plus the core index. A background task later finds them by that name,
 * once a second, to feed load samples and parking colours. A second loop refreshes the live
 * frequency labels until _queryProcessorRealTimeDataIsRunning is cleared, and the apply handlers
 * save track bar values and then refresh the index controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Service;
using Melnezo.Quickcpu.Infrastructure.Service.Message;
using Melnezo.Win32.Core;
using CpuCoreParking3.Controls;
using CpuCoreParking3.Model;
using Processor.Management;
using Processor.Management.Cpu;
using Processor.Management.Power;
using Melnezo.Quickcpu.Infrastructure.Model;
using Messages = Processor.Management.Power.Message;
using Message = Processor.Management.Cpu.Service.Message;

namespace CpuCoreParking3
{
    public partial class formCpuManeger : Form
    {

        /// <summary>
        /// Reads the basic CPU figures, then fills the cache labels if the cache query succeeded.
        /// On failure it logs the provider's message and stack trace and leaves the cache labels as
        /// they were. It always writes the frequency and core count labels.
        /// </summary>
        private void InitializeCpuPerformanceData()
        {
            VerboseLog("Processing cpu-p data");
            // The base frequency is what the frequency label shows, formatted with two decimals,
            // so 3.6 becomes "3.60 GHz".
            double maxCpuFrequency = _cpuBasicInformation.BaseFrequency;

            // Both counts are kept in form fields because CalculateCpuGraphSize and the label code
            // below read them later. A value of -1 is shown as "n/a".
            _numberOfCores = _cpuBasicInformation.NumberOfCores;
            _numberOfLogicalCores = _cpuBasicInformation.NumberOfLogicalCores;

            // Get cache information
            Message.GetCpuCacheInfoViewResponse cacheResponse = _processorInformationProvider.GetCpuCacheInfoView();
            if (cacheResponse.Success)
            {
                // All eight labels are set in one Invoke so the cache sizes and their way counts
                // appear together in a single UI-thread call.
                Invoke((MethodInvoker)(() =>
                {
                    lblL1dataCache.Text = cacheResponse.CpuCacheL1Data;
                    lblL1InstructionCache.Text = cacheResponse.CpuCacheL1Instruction;
                    lblL2Cache.Text = cacheResponse.CpuCacheL2;
                    lblL3Cache.Text = cacheResponse.CpuCacheL3;

                    lblL1dataCacheWays.Text = cacheResponse.CpuCacheL1DataWays;
                    lblL1InstructionCacheWays.Text = cacheResponse.CpuCacheL1InstructionWays;
                    lblL2CacheWays.Text = cacheResponse.CpuCacheL2Ways;
                    lblL3CacheWays.Text = cacheResponse.CpuCacheL3Ways;
                }));
            }
            else
            {
                _logger.Error("Unable to query CPU cache information",
                    cacheResponse.Message, cacheResponse.StackTrace);
            }

            // Update UI controls

            Invoke((MethodInvoker)(()=> { lblBaseFrequency.Text = $"{maxCpuFrequency:0.00} GHz"; }));
            // -1 marks an unknown count; any other value, including zero, is shown as its number.
            Invoke((MethodInvoker)(()=> { lblNumberOfCores.Text = _numberOfCores == -1 ? "n/a" : _numberOfCores.ToString(); }));
            Invoke((MethodInvoker)(()=> { lblNumberOfLogicalProcessors.Text = _numberOfLogicalCores == -1 ? "n/a" : _numberOfLogicalCores.ToString(); }));    
        }

        /// <summary>
        /// Runs only for an Intel processor that reports at least one sensor. It takes the first
        /// Clock sensor as the bus clock and the first Multiplier sensor, and shows them as "bus x
        /// multiplier".
        /// </summary>
        private void QueryIntelBusAndMultiplierSensors()
        {
            if (_cpu != null && 
                _cpu.Vendor == CpuVendor.Intel)
            {
                if (_cpu.Sensors != null &&
                    _cpu.Sensors.Count > 0)
                {
                    // FirstOrDefault yields null when no sensor of that type exists. The UI block
                    // then leaves lblBusMultiplier untouched.
                    ISensor busSensor = _cpu.Sensors.Where(s => s.SensorType == SensorType.Clock).FirstOrDefault();
                    ISensor multiplierSensor = _cpu.Sensors.Where(s => s.SensorType == SensorType.Multiplier).FirstOrDefault();

                    Invoke((MethodInvoker)(() =>
                    {
                        if (busSensor != null && 
                            multiplierSensor != null)
                        {
                            string busClockValue = "0";
                            if (busSensor.Value != null)
                            {
                                // The text is cut to at most two digits after the dot, without
                                // rounding. For example, 99.7654 becomes "99.76", while 100 has no
                                // dot and stays "100".
                                busClockValue = busSensor.Value.Value.ToString();
                                string[] busClockArray = busClockValue.Split('.');

                                if (busClockArray.Length > 1)
                                    busClockValue = string.Format("{0}.{1}", busClockArray[0], new string(busClockArray[1].Take(2).ToArray()));
                            }

                            string multiplierValue = "0";


                            // A missing multiplier reading is shown as "0", so the label reads,
                            // for example, "99.76 x 0".
                            if (multiplierSensor.Value != null)
                                multiplierValue = multiplierSensor.Value.ToString();

                            lblBusMultiplier.Text = $"{busClockValue} x {multiplierValue}";
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Same sensor lookup and bus/multiplier formatting as the Intel method, applied when the
        /// vendor is AMD. Both write the same label, so only the method matching the vendor changes
        /// it.
        /// </summary>
        private void QueryAmdKBusAndMultiplierSensors()
        {
            if (_cpu != null && 
                _cpu.Vendor == CpuVendor.Amd)
            {
                if (_cpu.Sensors != null && 
                    _cpu.Sensors.Count > 0)
                {
                    ISensor busSensor = _cpu.Sensors.Where(s => s.SensorType == SensorType.Clock).FirstOrDefault();
                    ISensor multiplierSensor = _cpu.Sensors.Where(s => s.SensorType == SensorType.Multiplier).FirstOrDefault();

                    Invoke((MethodInvoker)(() =>
                    {
                        if (busSensor != null && 
                            multiplierSensor != null)
                        {
                            string busClockValue = "0";
                            if (busSensor.Value != null)
                            {
                                // Same two-digit truncation as the Intel path. For example,
                                // 100.3333 is shown as "100.33".
                                busClockValue = busSensor.Value.Value.ToString();
                                string[] busClockArray = busClockValue.Split('.');

                                if (busClockArray.Length > 1)
                                    busClockValue = string.Format("{0}.{1}", busClockArray[0], new string(busClockArray[1].Take(2).ToArray()));
                            }

                            string multiplierValue = "0";


                            if (multiplierSensor.Value != null)
                                multiplierValue = multiplierSensor.Value.ToString();

                            lblBusMultiplier.Text = $"{busClockValue} x {multiplierValue}";
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Fetches the core parking, frequency scaling and turbo boost indexes for the given power
        /// state. Each one is written to two percentage labels and one track bar.
        /// </summary>
        private void InitializeCpuIndexData(PowerStateType powerState)
        {
            VerboseLog("Processing indexes");
            int cpuCoreParkingIndex =  _processorPowerManager.GetCpuCoreParkingIndex(powerState);
            int cpuFrequencyScalingIndex = _processorPowerManager.GetCpuFrequencyScalingIndex(powerState);
            int cpuTurboBoostIndex = _processorPowerManager.GetCpuTurboBoostIndex(powerState);
            // Each index is converted to text once and reused, so both labels for an index show
            // the same "N%" value.
            string labelCpuCoreParkingIndex = cpuCoreParkingIndex.ToString();
            string labelCpuFrequencyScaling = cpuFrequencyScalingIndex.ToString();
            string labelCurrentTurboBoostIndex = cpuTurboBoostIndex.ToString();

            // Core Parking Index

            Invoke((MethodInvoker)(() => { lblCoreParkingIndex.Text = $"{labelCpuCoreParkingIndex}%"; }));
            Invoke((MethodInvoker)(() => { lblCurrentCpuParkingIndex.Text = $"{labelCpuCoreParkingIndex}%"; }));
            // TrackBar.Value throws ArgumentOutOfRangeException when the index falls outside the
            // bar's Minimum..Maximum. The provider's values must therefore stay in the range the
            // designer set.
            Invoke((MethodInvoker)(() => { trackCpuCoreParking.Value = cpuCoreParkingIndex; }));

            // Frequency Scaling Index
            Invoke((MethodInvoker)(() => { lblFrequencyScalingIndex.Text = $"{labelCpuFrequencyScaling}%"; }));
            Invoke((MethodInvoker)(() => { lblCurrentFrequencyScalingIndex.Text = $"{labelCpuFrequencyScaling}%"; }));
            Invoke((MethodInvoker)(() => { trackFrequencyScaling.Value = cpuFrequencyScalingIndex; }));

            // Turbo Boost Index
            Invoke((MethodInvoker)(() => { lblTurboBoostIndex.Text = $"{labelCurrentTurboBoostIndex}%"; }));
            Invoke((MethodInvoker)(() => { lblCurrentTurboBoostIndex.Text = $"{labelCurrentTurboBoostIndex}%"; }));
            Invoke((MethodInvoker)(() => { trackCpuTurboBoost.Value = cpuTurboBoostIndex; }));
        }

        /// <summary>
        /// Called once per sampling pass of the background counter loop with that pass's active and
        /// parked counts.
        /// </summary>
        private void InitializeCoreParkingStatus(int currentlyEnabledCores, int currentlyParkedCores)
        {
            // Update UI controls

            Invoke((MethodInvoker)(() =>
            {
                // Invoke blocks until the UI thread has applied the text, so the counts shown
                // never lag more than one pass behind.
                lblNumberOfEnabledCores.Text = currentlyEnabledCores.ToString();
            }));

            Invoke((MethodInvoker)(() =>
            {
                lblNumberOfParkedCores.Text = currentlyParkedCores.ToString();
            }));
        }

        /// <summary>
        /// Rebuilds the power plan combo from every scheme the power manager returns, then selects
        /// the active scheme by name. Nothing changes in the UI when listing the schemes fails.
        /// </summary>
        private void InitializePowerPlans()
        {
            VerboseLog("Processing power plan");
            Messages.GetAllPowerSchemesResponse schemeListResponse = _processorPowerManager.GetAllPowerSchemes();

            if (schemeListResponse.Success)
            {
                
                // Get active scheme
                string activePowerSchemeName = _processorPowerManager.GetActivePowerSchemeName();

                // Clearing first keeps repeated refreshes from adding the schemes twice.
                Invoke((MethodInvoker)(() =>
                {
                    comboActivePowerPlan.Items.Clear();
                    // Schemes with an empty name are skipped, so the combo can hold fewer items
                    // than the response.
                    foreach (PowerScheme scheme in schemeListResponse.PowerSchemes)
                        if (scheme.SchemeName != string.Empty)
                            comboActivePowerPlan.Items.Add(scheme.SchemeName);
                    // Selection goes by name, so the active scheme's name must match one of the
                    // added names to be shown as selected. The link is then disabled because the
                    // selected plan is already active.
                    if (activePowerSchemeName != null)
                    {
                        comboActivePowerPlan.SelectedItem = activePowerSchemeName;
                        linkActivatePowerPlan.Text = "Active";
                        linkActivatePowerPlan.Enabled = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Linear search over all schemes by GUID. Returns false both when the plan is absent and
        /// when the scheme query fails.
        /// </summary>
        private bool IsPowerPlanAvailable(Guid processorPowerPlanId)
        {
            Messages.GetAllPowerSchemesResponse powerPlanResponse = _processorPowerManager.GetAllPowerSchemes();

            if (powerPlanResponse.Success)
            {
                foreach (PowerScheme powerScheme in powerPlanResponse.PowerSchemes)
                {
                    if (powerScheme.SchemeGuid == processorPowerPlanId)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the power-state combo with the AC and DC names and selects the current one. The
        /// whole body runs inside Invoke, including the GetPowerState call.
        /// </summary>
        private void InitializePowerState()
        {
            VerboseLog("Processing  power data");
            // Update UI controls
            Invoke((MethodInvoker)(() =>
            {
                PowerStateType powerState = GetPowerState();
                comboActivePowerState.Items.Clear();
                comboActivePowerState.Items.Add(_powerModeAC);
                comboActivePowerState.Items.Add(_powerModeDC);

                // Only non-desktop systems can switch between the two states. A desktop always
                // shows AC with the combo disabled, whatever GetPowerState returned.
                if (!IsDesktopSystem())
                {
                    comboActivePowerState.Enabled = true;

                    if (powerState == PowerStateType.AC)
                        comboActivePowerState.SelectedItem = _powerModeAC;
                    else
                        comboActivePowerState.SelectedItem = _powerModeDC;
                }
                else
                {
                    comboActivePowerState.SelectedItem = _powerModeAC;
                    comboActivePowerState.Enabled = false;
                }
            }));
        }

        /// <summary>
        /// Syncs persisted settings with the startup task, the registry run key and the menu
        /// checks, in a fixed order. Later steps read values that earlier steps may have changed.
        /// </summary>
        private void InitializeApplicationSettings()
        {
            VerboseLog("Processing app settings");
            Invoke((MethodInvoker)(() =>
            {
                // The one-time settings upgrade runs before anything else reads the settings. If
                // the upgraded settings ask for startup launch, the scheduled task is re-created
                // with the executable path, the autostart parameter and the task name.
                if (!_appSettingManager.AppSettingsUpgradeComplete)
                {
                    _appSettingManager.UpgradeApplicationSettings();
                    if (_appSettingManager.StartAppOnSystemStartup)
                        _systemService.StartApplicationTaskOnSystemStartup(Application.ExecutablePath, _appParameter, _scheduledTaskName);
                }

                // An existing run key is taken as proof of startup launch and turns the setting
                // on. This must happen before the tray check below so that check sees the
                // corrected value.
                if (_registryManager.ApplicationRunKeyExists())
                {
                    if (!_appSettingManager.StartAppOnSystemStartup)
                        _appSettingManager.StartAppOnSystemStartup = true;
                }

                // Starting in the tray only makes sense when the app starts with the system. When
                // startup launch is off, the tray option is cleared, saved as false and its menu
                // item disabled.
                if (!_appSettingManager.StartAppOnSystemStartup)
                {
                    if (_appSettingManager.StartupOnSystemTray)
                    {
                        startupOnSystemTrayToolStripMenuItem.Checked = false;
                        startupOnSystemTrayToolStripMenuItem.Enabled = false;
                        _appSettingManager.StartupOnSystemTray = false;
                    }
                    else
                    {
                        if (startupOnSystemTrayToolStripMenuItem.Enabled)
                            startupOnSystemTrayToolStripMenuItem.Enabled = false;
                    }
                }

                // The menu checks are set after the corrections above, so for example a tray flag
                // reset to false is what the menu shows.
                alwaysOnTopToolStripMenuItem.Checked = _appSettingManager.AlwaysOnTop;
                startOnSystemStartupToolStripMenuItem.Checked = _appSettingManager.StartAppOnSystemStartup;
                minimizeToSystemTrayToolStripMenuItem.Checked = _appSettingManager.MinimizeToSystemTray;
                startupOnSystemTrayToolStripMenuItem.Checked = _appSettingManager.StartupOnSystemTray;

                // Only one unit item is checked here. The other is left in whatever state it
                // already had.
                if (_appSettingManager.TemperatureUnitFahrenheit)
                    temperatureUnitToolStripItemFahrenheit.Checked = true;
                else
                    celsiusToolStripMenuItem.Checked = true;

                // The flag is set only after every menu item mirrors the stored settings.
                _applicationSettingsInitialized = true;

                if (_appSettingManager.AlwaysOnTop)
                    this.TopMost = true;
            }));
        }

        private bool IsApplicationAutostarted()
        {
            try
            {
                string[] appArguments = Environment.GetCommandLineArgs();
                if (appArguments != null &&
                    appArguments.Length == 2 &&
                    appArguments[1] == _appParameter)
                {
                    return true;
                }
                else
                {
                    return false; 
                }
            }
            catch(Exception ex)
            {
                // Any failure reading the arguments is logged and reported as a manual launch.
                _logger.Error("Is application autostarted failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the update check on a thread pool thread so the form stays responsive. Any
        /// exception, including a bad install id that new Guid cannot parse, is caught, logged and
        /// otherwise ignored.
        /// </summary>
        private void CheckForUpdateAsync()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {

                    Version applicationVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    string applicationID = _registryManager.GetApplicationInstallIdFromRegistry();
                    // The check sends the install id, the assembly version, whether startup launch
                    // is enabled, and the CPUID vendor, family, model, extended model and
                    // stepping.
                    IsUpdateAvailableResponse updateAvailableResponse = _updateManager.IsUpdateAvailable(new Guid(applicationID), applicationVersion, UpdateCheckType.Application, _appSettingManager.StartAppOnSystemStartup, (int)_cpuIdInformation.Vendor, _cpuIdInformation.Family, _cpuIdInformation.Model, _cpuIdInformation.ModelEx, _cpuIdInformation.Stepping);
                    // The response is kept even when it failed or reports no update, so later
                    // readers see the latest result.
                    _updateAvailableResponse = updateAvailableResponse;

                    if (updateAvailableResponse.IsSuccess && updateAvailableResponse.IsUpdateAvailable)
                    {
                        Invoke((MethodInvoker)(() =>
                        {
                            // The dialog is modal and owned by this form. It appears only when the
                            // user enabled checking at startup. The version labels below are
                            // updated either way.
                            if (_appSettingManager.CheckForUpdateOnAppStartup)
                            {
                                var updateForm = new FormUpdate(updateAvailableResponse.Details);
                                updateForm.StartPosition = FormStartPosition.CenterParent;
                                updateForm.ShowDialog(this);
                            }

                            if (updateAvailableResponse.Details != null)
                            {
                                if (updateAvailableResponse.Details.ApplicationVersion != null)
                                {
                                    // " /" is appended to the existing text to separate it from
                                    // the new-version label shown next to it.
                                    toolLblVersion.Text = toolLblVersion.Text + " /";
                                    toolLblNewVersion.Visible = true;
                                    toolLblNewVersion.Text = $"New version: {updateAvailableResponse.Details.ApplicationVersion}";
                                    // The update URL is stored only when the details carry a
                                    // version, together with the new-version label.
                                    _appUpdateUrl = updateAvailableResponse.Details.UpdateUrl;
                                }
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Check for update failed", ex);
                }
            });
        }

        /// <summary>
        /// Saves the three track bar values for the state chosen in the combo. On success it
        /// re-applies the scheme and refreshes the index controls.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            try
            {
                // The buttons are disabled during the save so a second click cannot start another
                // one. The finally block turns them back on in every outcome.
                btnApply.Enabled = false;
                btnRefresh.Enabled = false;
                btnClose.Enabled = false;

                // The state comes from the user's combo choice, not the live power source, so DC
                // values can be edited while on AC.
                PowerStateType powerState = GetUserSelectedPowerState();
                Messages.SavePowerSettingsRequest request = new Messages.SavePowerSettingsRequest();
                request.CpuCoreParkingIndex = trackCpuCoreParking.Value;
                request.CpuFrequencyScalingIndex = trackFrequencyScaling.Value;
                request.CpuTurboBoostIndex = trackCpuTurboBoost.Value;
                request.PowerState = powerState;

                Messages.SavePowerSettingsResponse saveSettingsResponse = _processorPowerManager.SavePowerSettings(request);

                if (saveSettingsResponse.Success)
                {
                    // UpdateScheme runs only after a successful save, and before the controls are
                    // refreshed, so the controls show values read after the scheme update.
                    _processorPowerManager.UpdateScheme();
                    UpdateCoreParkingIndexControl(powerState);
                    UpdateFrequencyScalingIndexControl(powerState);
                    UpdateTurboBoostIndexControl(powerState);

                    ShowInformationMessage("Changes successfully applied !");
                }
                else
                {
                    // A failed save is turned into an exception so the catch block handles it the
                    // same way as any other error.
                    throw new Exception(saveSettingsResponse.Message);
                }
            }
            catch(Exception ex)
            {
                // Any failure is logged, shown to the user and then closes the form.
                _logger.Error("Unable to apply changes", ex);
                ShowException(ex, "Error applying changes.");
                Close();
            }
            finally
            {
                btnApply.Enabled = true;
                btnRefresh.Enabled = true;
                btnClose.Enabled = true;
            }
        }

        /// <summary>
        /// Same save-then-refresh sequence as btnApply_Click, with the values passed in. Failures
        /// are logged with the response's stack trace and thrown to the caller instead of shown.
        /// </summary>
        private void SavePowerSettings(PowerStateType powerState, int coreParkingIndex, int frequencyScalingIndex, int turboBoostIndex)
        {
            Messages.SavePowerSettingsRequest request = new Messages.SavePowerSettingsRequest();
            request.CpuCoreParkingIndex = coreParkingIndex;
            request.CpuFrequencyScalingIndex = frequencyScalingIndex;
            request.CpuTurboBoostIndex = turboBoostIndex;
            request.PowerState = powerState;

            Messages.SavePowerSettingsResponse saveSettingsResponse = _processorPowerManager.SavePowerSettings(request);

            if (saveSettingsResponse.Success)
            {
                _processorPowerManager.UpdateScheme();
                UpdateCoreParkingIndexControl(powerState);
                UpdateFrequencyScalingIndexControl(powerState);
                UpdateTurboBoostIndexControl(powerState);
            }
            else
            {
                _logger.Error(saveSettingsResponse.Message, saveSettingsResponse.StackTrace);
                throw new Exception(saveSettingsResponse.Message);
            }
        }

        /// <summary>
        /// Picks the chart size from the size option, stores it in _cpuGraphWidth and
        /// _cpuGraphHeight, and adds one chart per logical core to pnlCpuChart1.
        /// </summary>
        private void CreatePerformanceCounterChartControls()
        {
            VerboseLog("Processing pfcc controls");
            int numberOfCores = _cpuBasicInformation.NumberOfLogicalCores;

            int cpuChartWidth = 0;
            int cpuChartHeight = 0;
            // The stored setting is cast to the enum. A value outside the three named options
            // reaches the final branch and uses the default size.
            CpuGraphSizeOptionType cpuChartOption =  (CpuGraphSizeOptionType)_appSettingManager.CpuGraphSizeType;

            if (cpuChartOption == CpuGraphSizeOptionType.Default)
            {
                cpuChartWidth = _appSettingManager.DefaultCpuGrapgWidth;
                cpuChartHeight = _appSettingManager.DefaultCpuGraphHeight;
            }
            else if (cpuChartOption == CpuGraphSizeOptionType.Custom)
            {
                cpuChartWidth = _appSettingManager.CpuGraphWidth;
                cpuChartHeight = _appSettingManager.CpuGraphHeight;
            }
            else if (cpuChartOption == CpuGraphSizeOptionType.Dynamic)
            {
                // The dynamic size depends on pnlCpuChart1's current width, so the panel must
                // already have its final layout when this runs.
                Size dynamicCpuChartSize = this.CalculateCpuGraphSize();
                cpuChartWidth = dynamicCpuChartSize.Width;
                cpuChartHeight = dynamicCpuChartSize.Height;
            }
            else
            {
                cpuChartWidth = _appSettingManager.DefaultCpuGrapgWidth;
                cpuChartHeight = _appSettingManager.DefaultCpuGraphHeight;
            }

            _cpuGraphWidth = cpuChartWidth;
            _cpuGraphHeight = cpuChartHeight;

            // Each chart's name ends with its core index.
            // InitializePerformanceCounterChartControls later finds the chart for core i by that
            // name.
            for (int coreIndex = 0; coreIndex < numberOfCores; coreIndex++)
            {
                Control performanceCounter = this.CreatePerformanceChartForCore(coreIndex, cpuChartWidth, cpuChartHeight);
                // Invoke is synchronous, so the lambda adds the chart from this iteration before
                // the loop moves on.
                Invoke((MethodInvoker)(() => { pnlCpuChart1.Controls.Add(performanceCounter); }));
            }
        }

        /// <summary>
        /// Sizes each chart from the logical core count and the panel width, allowing 6 pixels of
        /// spacing per chart across the width.
        /// </summary>
        private Size CalculateCpuGraphSize()
        {
            Size cpuGraph;

            int cpuChartHeight = 0;
            int cpuChartWidth = 0;
            int pnlCpuChartWidth = pnlCpuChart1.Width;

            // Up to six charts share the width. For example, a 600-pixel panel with 4 cores gives
            // (600 - 24) / 4 = 144 pixels each, at the default height.
            if (_numberOfLogicalCores <= 6)
            {
                int totalSpacesWidth = 6 * _numberOfLogicalCores;
                cpuChartWidth = (pnlCpuChartWidth - totalSpacesWidth) / _numberOfLogicalCores;
                cpuChartHeight = _appSettingManager.DefaultCpuGraphHeight;
                cpuGraph = new Size(cpuChartWidth, cpuChartHeight);
            }
            else if (_numberOfLogicalCores > 6 && _numberOfLogicalCores <= 14)
            {
                cpuChartHeight = 55;
                // For 7 to 14 cores the width is divided by the core count halved and rounded up,
                // at height 55. For example, 600 pixels and 8 cores give ceil(8 / 2) = 4, (600 -
                // 24) / 4 = 144.
                int rows = (int)Math.Ceiling(_numberOfLogicalCores / 2d);
                int totalSpacesWidth = 6 * rows;
                cpuChartWidth = (pnlCpuChartWidth - totalSpacesWidth) / rows;
                cpuGraph = new Size(cpuChartWidth, cpuChartHeight);
            }
            else if (_numberOfLogicalCores > 14 && _numberOfLogicalCores < 21)
            {
                cpuChartHeight = 35;
                // For 15 to 20 cores the divisor is the core count over three, rounded up, at
                // height 35. For example, 600 pixels and 16 cores give 6, (600 - 36) / 6 = 94.
                int rows = (int)Math.Ceiling(_numberOfLogicalCores / 3d);
                int totalSpacesWidth = 6 * rows;
                cpuChartWidth = (pnlCpuChartWidth - totalSpacesWidth) / rows;
                cpuGraph = new Size(cpuChartWidth, cpuChartHeight);
            }
            else if (_numberOfLogicalCores > 21)
            {
                // More than 21 cores get a fixed 90 by 35 size, whatever the panel width.
                cpuChartHeight = 35;
                cpuChartWidth = 90;
                cpuGraph = new Size(cpuChartWidth, cpuChartHeight);
            }
            else
            {
                // Counts not matched by the branches above use the configured default size.
                cpuGraph = new Size(_appSettingManager.DefaultCpuGrapgWidth, _appSettingManager.DefaultCpuGraphHeight);
            }

            return cpuGraph;
        }

        /// <summary>
        /// Reads one sample each of "% Processor Time" and "Parking Status" for instance "0,0" to
        /// find out whether these counters can be opened. Processor Information instances are named
        /// "group,processor".
        /// </summary>
        private void ProbeForInitializingPerformanceCounters()
        {
            VerboseLog("Processing pfp");
            try
            {
                using PerformanceCounter perfCounterCpu = new PerformanceCounter();
                perfCounterCpu.CategoryName = "Processor Information";
                perfCounterCpu.CounterName = "% Processor Time";
                perfCounterCpu.InstanceName = "0,0";

                using PerformanceCounter performanceCounterPs = new PerformanceCounter();
                performanceCounterPs.CategoryName = "Processor Information";
                performanceCounterPs.CounterName = "Parking Status";
                performanceCounterPs.InstanceName = "0,0";

                // NextValue is what opens the counter. A missing category or counter throws here
                // rather than when the properties are set.
                perfCounterCpu.NextValue();
                performanceCounterPs.NextValue();

                VerboseLog("Processing pfp success");
            }
            catch(Exception ex)
            {
                _logger.Error("Probe for init performance counters failed", ex);
                _logger.Information("Trying to rebuild counter data");
                // On failure the system service rebuilds the counter data. Its success flag and
                // output are only logged, and this method does not probe again.
                RebuildRegistryCacheResponse rebuildResponse = _systemService.RebuildRegistryCache();
                _logger.Information($"Rebuild perf counter data success status: {rebuildResponse.Success.ToString()}");
       
                string rebuildOutput = "n/a";

                if (rebuildResponse.Output != null)
                    rebuildOutput = rebuildResponse.Output;

                _logger.Information($"Rebuild perf counter data output: {rebuildOutput}");
            }
        }

        /// <summary>
        /// Creates one processor-time counter and one parking-status counter per logical core. A
        /// cancellable task then samples them once a second, feeds the charts and counts parked and
        /// active cores.
        /// </summary>
        private void InitializePerformanceCounterChartControls()
        {
            VerboseLog("Init pfcc");
            List<PerformanceCounter> listOfCountersCpuCoreTime = new List<PerformanceCounter>();
            List<PerformanceCounter> listOfCountersParkingStatus = new List<PerformanceCounter>();

            int numberOfCores = _cpuBasicInformation.NumberOfLogicalCores;
            for (int coreIndex = 0; coreIndex < numberOfCores; coreIndex++)
            {
                PerformanceCounter perfCounterCpu = new PerformanceCounter();
                perfCounterCpu.CategoryName = "Processor Information";
                perfCounterCpu.CounterName = "% Processor Time";
                // Instances use group 0 and the core index, so core 3 reads instance "0,3". The
                // two lists share indexes with the chart names.
                perfCounterCpu.InstanceName = $"0,{coreIndex.ToString()}";
                listOfCountersCpuCoreTime.Add(perfCounterCpu);

                PerformanceCounter performanceCounterPs = new PerformanceCounter();
                performanceCounterPs.CategoryName = "Processor Information";
                performanceCounterPs.CounterName = "Parking Status";
                performanceCounterPs.InstanceName = $"0,{coreIndex.ToString()}";
                listOfCountersParkingStatus.Add(performanceCounterPs);

         
            }

            // The token source is kept in a field so the loop can be stopped from elsewhere
            // through _queryCpuDataTaskCancellations.
            _queryCpuDataTaskCancellations = new CancellationTokenSource();
            _queryCpuDataCancellationToken = _queryCpuDataTaskCancellations.Token;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Cancellation is checked before and after each pass. A pass already running
                    // finishes its Invoke calls first.
                    while (true)
                    {
                        if (_queryCpuDataCancellationToken.IsCancellationRequested)
                            return;

                        int parkedCoresCounter = 0;
                        int activeCoresCounter = 0;

                        for (int coreIndex = 0; coreIndex < numberOfCores; coreIndex++)
                        {
                            // Controls.Find searches children recursively by the name given in
                            // CreatePerformanceChartForCore. A core without a chart is skipped and
                            // not counted as parked or active.
                            Control[] performanceCharts = pnlCpuChart1.Controls.Find($"{_performanceCounterBaseID}{coreIndex.ToString()}", true);

                            if (performanceCharts != null &&
                                performanceCharts.Length > 0)
                            {                                
                                // Invoke is synchronous, so the lambda reads this iteration's
                                // coreIndex and chart before the shared loop variable advances.
                                Invoke((MethodInvoker)(() => { ((ChartControl)performanceCharts[0]).AddValue((decimal)listOfCountersCpuCoreTime[coreIndex].NextValue()); }));

                                // A core counts as parked only when the counter reading equals the
                                // Parked enum value as a float. Any other reading counts as
                                // active.
                                ParkingStatus parkingStatus = (listOfCountersParkingStatus[coreIndex].NextValue() == (float)ParkingStatus.Parked) ? ParkingStatus.Parked : ParkingStatus.Active;
                                Invoke((MethodInvoker)(() => { InvalidateChartControl((ChartControl)performanceCharts[0], parkingStatus, coreIndex); }));
                                
                                if (parkingStatus == ParkingStatus.Parked)
                                    parkedCoresCounter++;
                                else
                                    activeCoresCounter++;
                            }
                        }

                        // The totals come from this pass only, so enabled plus parked equals the
                        // number of charts found.
                        InitializeCoreParkingStatus(activeCoresCounter, parkedCoresCounter);

                        if (_queryCpuDataCancellationToken.IsCancellationRequested)
                            return;

                        Thread.Sleep(1000);
                    }
                }
                catch(ObjectDisposedException)
                {
                    // Disposed-object errors are only logged verbosely and end the loop without an
                    // error dialog.
                    VerboseLog("Cannot access disposed object. Severity: low. [IPCCC]");
                }
                catch (Exception ex)
                {
                    _logger.Error("Error initializing performance UI controls", ex);
                    ShowException(ex, ExceptionType.Error, "Error initializing performance UI controls");
                }
                finally
                {
                    // The counters are disposed here because the task owns them for its whole
                    // life, however it ends.
                    listOfCountersCpuCoreTime.ForEach(counter => counter.Dispose());
                    listOfCountersParkingStatus.ForEach(counter => counter.Dispose());
                }
            }, _queryCpuDataCancellationToken);
        }

        /// <summary>
        /// Starts a background loop that shows the current CPU frequency on two labels once a
        /// second. The loop keeps running until _queryProcessorRealTimeDataIsRunning is set to
        /// false.
        /// </summary>
        private void QueryProcessorRealTimeData()
        {
            VerboseLog("Processing qrtd");
            _queryProcessorRealTimeDataIsRunning = true;
            // The maximum frequency is read once and used whenever a reading comes back as 0.
            double baseCpuFrequency = _processorInformationProvider.GetMaxCpuFrequency();
            // The counter is captured by the loop and is never reset. Failures need not be
            // consecutive to add up.
            int exceptionCount = 0;

            try
            {
                // Initialize real time data
                // Begin execute query
                Task.Factory.StartNew(() =>
                {
                    while (_queryProcessorRealTimeDataIsRunning)
                    {               
                        // Query current CPU frequency
                        double cpuFrequency = _processorInformationProvider.GetCurrentCpuFrequency();

                        // A reading of exactly 0 is replaced, so for example a 4.2 GHz maximum
                        // shows "4.20 GHz" instead of "0.00 GHz".
                        if (cpuFrequency == 0)
                            cpuFrequency = baseCpuFrequency;

                        // Update UI controls
                        if (_queryProcessorRealTimeDataIsRunning)
                        {
                            try
                            {
                                Invoke((MethodInvoker)(() =>
                                {
                                    // Each label is skipped once it is disposed, so a label
                                    // closing alone does not raise an error.
                                    if (!lblCpuSpeed.IsDisposed)
                                        lblCpuSpeed.Text = $"{cpuFrequency:0.00} GHz";

                                    if (!lblRealtimeFrequency.IsDisposed)
                                        lblRealtimeFrequency.Text = $"{cpuFrequency:0.00} GHz";
                                }));
                            }
                            catch(ObjectDisposedException)
                            {
                                // Disposed-object errors are logged verbosely and do not count
                                // toward the error limit.
                                VerboseLog("Cannot access disposed object. Severity: low. [QPRT]");
                            }
                            catch(Exception ex)
                            {
                                // Up to ten other failures are logged and counted. On the
                                // eleventh, the count is already 10, so the loop exits without
                                // logging that error.
                                if (exceptionCount >= 10)
                                {
                                    _logger.Information("Exiting processor real time data due to error");
                                    break;
                                }

                                _logger.Error("Unable to query real time proc data", ex);
                                exceptionCount++;
                            }
                        }

                        Thread.Sleep(1000);
                    }
                });
            }
            catch(Exception ex)
            {
                // This catch only sees errors from starting the task. Errors inside the loop are
                // handled by the inner catches or end the task.
                _logger.Error("Query processor real time data failed", ex);
            }
        }

        /// <summary>
        /// Maps the live power source to the AC or DC display name. If reading the power state
        /// throws, the error is logged and the fallback name is returned.
        /// </summary>
        private string GetRealTimePowerStateName()
        {
            string powerState = "Undifined";

            try
            {
                PowerStateType powerStateType = GetPowerState();

                if (powerStateType == PowerStateType.AC)
                    return _powerModeAC;
                else
                    return _powerModeDC;
            }
            catch(Exception ex)
            {
                _logger.Error("Real time power state GET failed", ex);
                return powerState;
            }
        }

        /// <summary>
        /// Reloads the power-state combo, the power plan list and the index controls. The indexes
        /// shown are those of the live power state, read before the reloads.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                // Both buttons stay disabled until every reload has finished.
                btnRefresh.Enabled = false;
                btnApply.Enabled = false;

                PowerStateType powerState = GetPowerState();
                // Reload power state
                this.InitializePowerState();
                // Reload power plans
                this.InitializePowerPlans();
                // Reload power index

                this.InitializeCpuIndexData(powerState);

                btnApply.Enabled = true;
                btnRefresh.Enabled = true;
            }
            catch(Exception ex)
            {
                _logger.Error("Unable to resfresh controls", ex);
                ShowException(ex, "Error refreshing controls");
            }
        }

        /// <summary>
        /// Builds a flat, absolute-scale chart drawn with the default core colours. Its Name, the
        /// base ID followed by the core index, is the key the sampling loop uses to find it.
        /// </summary>
        private Control CreatePerformanceChartForCore(int coreIndex, int width, int height)
        {
            Control control = new ChartControl()
            {
                BorderStyle = Border3DStyle.Flat,
                ScaleMode = ScaleMode.Absolute,
                PerfChartStyle =
                {
                    AntiAliasing = true,
                    BackgroundColorBottom = _colorDefaultCoreBackgroundColorBottom,
                    BackgroundColorTop = _colorDefaultCoreBackgroundColorTop,
                    AvgLinePen = { Color = _colorDefaultCoreAvgLinePen },
                    ChartLinePen = { Color = _colorDefaultCoreLinePen },
                    HorizontalGridPen = { Color = _colorDefaultCoreHorizontalGridPen },
                    VerticalGridPen = { Color = _colorDefaultCoreVerticalGridPen }
                },
                Name = string.Format("{0}{1}", _performanceCounterBaseID, coreIndex),
                Width = width,
                Height = height
            };
    
            return control;
        }
    }
}
