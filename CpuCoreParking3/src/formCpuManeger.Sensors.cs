/*
 * Reads the processor's sensors into this form and keeps the form's controls in step with them.
 * InitializeCpuSensorData loads the driver and stores the processor in _cpu, and every other
 * method here reads it. CreateSensorControlsForCpu then picks control builders by vendor and AMD
 * family, and collapses the sensor panels when both chosen sensor types are empty. The Query
 * methods filter _cpu.Sensors by type and write formatted values into list rows found by sensor
 * name, or into fixed labels, mostly through Invoke. _isDramSensorAvailable is set while controls
 * are built and read when power is queried, so controls must be built before the first power
 * query.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Processor.Management.Cpu;
using Processor.Management.Cpu.Service.Message;
using System.Drawing;
using System.Diagnostics;
using Microsoft.Win32;

namespace CpuCoreParking3
{
    public partial class formCpuManeger: Form
    {
        /// <summary>
        /// Fills the current, minimum and maximum columns of each temperature sensor's row, then
        /// shows the hottest current value as the package temperature. Returns without touching
        /// the UI when the chip reports no temperature sensors.
        /// </summary>
        private void QueryAmdTTemperatureSensors()
        {
            // ToList takes a snapshot of the filtered sensors, so the loop and the Max below work
            // on the same set even if the sensor collection changes meanwhile.
            var cpuTemperatureSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Temperature).ToList();
            if (cpuTemperatureSensors == null || cpuTemperatureSensors.Count < 1)
            {
                return;
            }
            for (int i = 0; i < cpuTemperatureSensors.Count; i++)
            {
                var sensor = cpuTemperatureSensors[i];
                // Invoke blocks this worker thread until the UI thread has applied the text, so
                // rows are updated one sensor at a time and in sensor order.
                Invoke(new MethodInvoker(delegate
                {
                    // Rows are keyed by sensor name when the temperature list is built. A sensor
                    // with no row is skipped.
                    var item = lstTemp.Items.Find(sensor.Name, true).SingleOrDefault();
                    if (item != null)
                    {
                        item.SubItems[1].Text = ConvertTemperatureValue(sensor.Value);
                        item.SubItems[2].Text = ConvertTemperatureValue(sensor.Min);
                        item.SubItems[3].Text = ConvertTemperatureValue(sensor.Max);
                    }
                }));
            }
            // The maximum is taken before the Invoke below, off the UI thread. For example,
            // current values 52.0, 61.5 and 58.0 give 61.5 as the package temperature.
            var packageTemp = cpuTemperatureSensors.Max(s => s.Value);
            Invoke(new MethodInvoker(delegate
            {
                lblPackageTemperature.Text = ConvertTemperatureValue(packageTemp);
            }));
        }

        /// <summary>
        /// Shows the two package readings for Zen chips, which are picked by their exact sensor
        /// names rather than by position, in two separate labels. Per-sensor list rows are not
        /// touched.
        /// </summary>
        private void QueryAmdZenTemperatureSensors()
        {
            var cpuTemperatureSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Temperature).ToList();
            if (cpuTemperatureSensors == null || cpuTemperatureSensors.Count < 1)
            {
                return;
            }

            // SingleOrDefault gives null when no sensor has this name and throws when more than
            // one does, so each name must be unique among the temperature sensors.
            var sensorTctl = cpuTemperatureSensors.Where(s => s.Name == "Core (Tctl)").SingleOrDefault();
            var sensorTdie = cpuTemperatureSensors.Where(s => s.Name == "Core (Tdie)").SingleOrDefault();

            // Three cases are covered: both sensors found, only Tctl, or only Tdie. A missing
            // reading is shown as the converted value of 0. When neither sensor is found, both
            // labels keep their previous text.
            if (sensorTctl != null && sensorTdie != null)
            {
                Invoke(new MethodInvoker(delegate
                {
                    lblPackageTemperatureTctl.Text = ConvertTemperatureValue(sensorTctl.Value);
                    lblPackageTemperature.Text = ConvertTemperatureValue(sensorTdie.Value);
                }));
            }
            else if (sensorTctl != null)
            {
                Invoke(new MethodInvoker(delegate
                {
                    lblPackageTemperatureTctl.Text = ConvertTemperatureValue(sensorTctl.Value);
                    lblPackageTemperature.Text = ConvertTemperatureValue(0);
                }));
            }
            else if (sensorTdie != null)
            {
                Invoke(new MethodInvoker(delegate
                {
                    lblPackageTemperatureTctl.Text = ConvertTemperatureValue(0);
                    lblPackageTemperature.Text = ConvertTemperatureValue(sensorTdie.Value);
                }));
            }
        }

        /// <summary>
        /// Shows a single package temperature for the K families, taken from the first temperature
        /// sensor. The order is whatever _cpu.Sensors yields, and any further temperature sensors
        /// are ignored.
        /// </summary>
        private void QueryAmdKTemperatureSensors()
        {
            var cpuTemperatureSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Temperature).ToList();
            if (cpuTemperatureSensors == null || cpuTemperatureSensors.Count < 1)
            {
                return;
            }
            // Captured outside Invoke, so the delegate reads the same sensor object that was
            // chosen here.
            var sensor = cpuTemperatureSensors[0];
            Invoke(new MethodInvoker(delegate
            {
                lblPackageTemperature.Text = ConvertTemperatureValue(sensor.Value);
            }));
        }

        /// <summary>
        /// Writes the current, minimum and maximum clock of each clock sensor into its row of
        /// lstTemp. The K families use that list for clocks rather than temperatures.
        /// </summary>
        private void QueryAmdClockSensors()
        {
            var cpuClockSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Clock).ToList();
            if (cpuClockSensors == null || cpuClockSensors.Count < 1)
            {
                return;
            }
            for (int i = 0; i < cpuClockSensors.Count; i++)
            {
                var sensor = cpuClockSensors[i];
                Invoke(new MethodInvoker(delegate
                {
                    // Items.Find with true also matches sub-item names. SingleOrDefault throws if
                    // more than one item matches.
                    var control = lstTemp.Items.Find(sensor.Name, true).SingleOrDefault();
                    if (control != null && control.SubItems.Count > 0)
                    {
                        // "{0:0.0}MHz" keeps one decimal with no space before the unit, so 3599.87
                        // is shown as "3599.9MHz".
                        control.SubItems[1].Text = string.Format("{0:0.0}MHz", sensor.Value);
                    }
                    if (control != null && control.SubItems.Count > 1)
                    {
                        control.SubItems[2].Text = string.Format("{0:0.0}MHz", sensor.Min);
                    }
                    if (control != null && control.SubItems.Count > 2)
                    {
                        control.SubItems[3].Text = string.Format("{0:0.0}MHz", sensor.Max);
                    }
                }));
            }
        }

        /// <summary>
        /// Writes current, minimum and maximum load for each load sensor into its row of lstUtil.
        /// Rows are looked up by sensor name, so a sensor whose name has no row is skipped.
        /// </summary>
        private void QueryCpuLoadSensors()
        {
            var cpuLoadSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Load).ToList();
            if (cpuLoadSensors == null || cpuLoadSensors.Count < 1)
            {
                return;
            }
            for (int i = 0; i < cpuLoadSensors.Count; i++)
            {
                var sensor = cpuLoadSensors[i];
                Invoke(new MethodInvoker(delegate
                {
                    var control = lstUtil.Items.Find(sensor.Name, true).SingleOrDefault();
                    if (control != null && control.SubItems.Count > 0)
                    {
                        // One decimal, so a load of 37.26 is shown as "37.3%".
                        control.SubItems[1].Text = string.Format("{0:0.0}%", sensor.Value);
                    }
                    if (control != null && control.SubItems.Count > 1)
                    {
                        control.SubItems[2].Text = string.Format("{0:0.0}%", sensor.Min);
                    }
                    if (control != null && control.SubItems.Count > 2)
                    {
                        control.SubItems[3].Text = string.Format("{0:0.0}%", sensor.Max);
                    }
                }));
            }
        }

        /// <summary>
        /// Zen voltage sensors go into lstUtil, the same list that holds load rows on other chips.
        /// Each row is found by sensor name and gets current, minimum and maximum volts.
        /// </summary>
        private void QueryAmdVoltageSensors()
        {
            var cpuVoltageSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Voltage).ToList();
            if (cpuVoltageSensors == null || cpuVoltageSensors.Count < 1)
            {
                return;
            }
            for (int i = 0; i < cpuVoltageSensors.Count; i++)
            {
                var sensor = cpuVoltageSensors[i];
                Invoke(new MethodInvoker(delegate
                {
                    var control = lstUtil.Items.Find(sensor.Name, true).SingleOrDefault();
                    if (control != null && control.SubItems.Count > 0)
                    {
                        // Two decimals and a space before the unit, so 1.2437 is shown as "1.24
                        // V".
                        control.SubItems[1].Text = string.Format("{0:0.00} V", sensor.Value);
                    }
                    if (control != null && control.SubItems.Count > 1)
                    {
                        control.SubItems[2].Text = string.Format("{0:0.00} V", sensor.Min);
                    }
                    if (control != null && control.SubItems.Count > 2)
                    {
                        control.SubItems[3].Text = string.Format("{0:0.00} V", sensor.Max);
                    }
                }));
            }
        }

        /// <summary>
        /// Intel only. Each power sensor is matched against three fixed names, and any other power
        /// sensor is ignored. A sensor that is missing leaves its label unchanged.
        /// </summary>
        private void QueryIntelCpuPowerSensors()
        {
            if (_cpu != null && _cpu.Vendor == CpuVendor.Intel)
            {
                var cpuPowerSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Power).ToList();
                if (cpuPowerSensors == null || cpuPowerSensors.Count < 1)
                {
                    return;
                }
                for (int i = 0; i < cpuPowerSensors.Count; i++)
                {
                    var sensor = cpuPowerSensors[i];
                    Invoke(new MethodInvoker(delegate
                    {
                        if (sensor.Name == "CPU Package")
                        {
                            lblPowerCpuPackage.Text = string.Format("{0:0.00} W", sensor.Value);
                        }
                        if (sensor.Name == "CPU Cores")
                        {
                            lblPowerCpuCores.Text = string.Format("{0:0.00} W", sensor.Value);
                        }
                        // The DRAM label is written only when
                        // CreateProcessorPowerSensorControlsForIntelCpu found a usable DRAM
                        // reading. Otherwise that label stays hidden and unchanged.
                        if (sensor.Name == "CPU DRAM" && _isDramSensorAvailable)
                        {
                            lblPowerCpuCores2.Text = string.Format("{0:0.00} W", sensor.Value);
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Intel only, and only when C-states are enabled. The first four residency sensors, by
        /// position, fill the C1 to C4 status-strip slots with their name and percentage. The slots
        /// were shown to match the sensor count by CreateProcessorCStateSensorControlsForIntelCpu.
        /// </summary>
        private void QueryIntelCpuCStateSensors()
        {
            if (_cpu != null && _cpu.Vendor == CpuVendor.Intel && _cpu.CStateEnabled)
            {
                var cpuResidencySensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Residency).ToList();
                if (cpuResidencySensors == null || cpuResidencySensors.Count < 1)
                {
                    return;
                }
                for (int i = 0; i < cpuResidencySensors.Count; i++)
                {
                    var sensor = cpuResidencySensors[i];
                    if (sensor != null)
                    {
                        Invoke(new MethodInvoker(delegate
                        {
                            // The delegate captures the loop variable i. This works because Invoke
                            // returns only after the delegate has run, before i is incremented.
                            // Indexes of 4 and above match no case and are not shown.
                            switch (i)
                            {
                                case 0:
                                    // The trailing ": " separates the name label from the value
                                    // label beside it, for example "C1: " followed by "12.3 %".
                                    toolStripC1Text.Text = string.Format("{0}: ", sensor.Name);
                                    toolStripC1Value.Text = string.Format("{0:0.0} %", sensor.Value);
                                    break;
                                case 1:
                                    toolStripC2Text.Text = string.Format("{0}: ", sensor.Name);
                                    toolStripC2Value.Text = string.Format("{0:0.0} %", sensor.Value);
                                    break;
                                case 2:
                                    toolStripC3Text.Text = string.Format("{0}: ", sensor.Name);
                                    toolStripC3Value.Text = string.Format("{0:0.0} %", sensor.Value);
                                    break;
                                case 3:
                                    toolStripC4Text.Text = string.Format("{0}: ", sensor.Name);
                                    toolStripC4Value.Text = string.Format("{0:0.0} %", sensor.Value);
                                    break;
                            }
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Zen only. Sets the package power label from the power sensor named "Package Power". If
        /// several sensors share that name, the last one in the list wins. An empty list leaves the
        /// label unchanged.
        /// </summary>
        private void QueryAmdZenCpuPowerSensors()
        {
            if (_cpu != null && _cpu.Vendor == CpuVendor.Amd && _cpu.Family == (uint)AmdCpuFamily.Zen)
            {
                var cpuPowerSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Power).ToList();
                if (cpuPowerSensors == null)
                {
                    return;
                }
                for (int i = 0; i < cpuPowerSensors.Count; i++)
                {
                    var sensor = cpuPowerSensors[i];
                    if (sensor.Name == "Package Power")
                    {
                        lblPowerCpuPackage.Text = string.Format("{0:0.00} W", sensor.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Zen only. Fills lstTemp rows for every power sensor found by name, and also copies the
        /// "Package Power" reading into the package label inside the same UI-thread call.
        /// </summary>
        private void QueryAmdZenCpuAndCoresPowerSensors()
        {
            if (_cpu != null && _cpu.Vendor == CpuVendor.Amd && _cpu.Family == (uint)AmdCpuFamily.Zen)
            {
                var cpuPowerSensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Power).ToList();
                if (cpuPowerSensors == null)
                {
                    return;
                }
                for (int i = 0; i < cpuPowerSensors.Count; i++)
                {
                    var sensor = cpuPowerSensors[i];
                    Invoke(new MethodInvoker(delegate
                    {
                        var control = lstTemp.Items.Find(sensor.Name, true).SingleOrDefault();
                        if (control != null && control.SubItems.Count > 0)
                        {
                            control.SubItems[1].Text = string.Format("{0:0.00} W", sensor.Value);
                        }
                        if (control != null && control.SubItems.Count > 1)
                        {
                            control.SubItems[2].Text = string.Format("{0:0.00} W", sensor.Min);
                        }
                        if (control != null && control.SubItems.Count > 2)
                        {
                            control.SubItems[3].Text = string.Format("{0:0.00} W", sensor.Max);
                        }
                        // This check runs whether or not a list row was found, so the package
                        // label is updated even if that sensor has no row.
                        if (sensor.Name == "Package Power")
                        {
                            lblPowerCpuPackage.Text = string.Format("{0:0.00} W", sensor.Value);
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Returns true only when the driver is available and the provider returns a processor; in
        /// that case the processor is stored in _cpu. A driver that was already running counts as
        /// loaded. On a failed query the driver is unloaded before logging. In every false case
        /// _cpu keeps its previous value, so callers must check the result before building controls
        /// or querying.
        /// </summary>
        private bool InitializeCpuSensorData()
        {
            var driverResult = _processorInformationProvider.LoadDriver();
            // Either flag is enough to go on, so a second call after a successful load still
            // reaches the sensor query.
            if (driverResult.Success || driverResult.DriverServiceWasAlreadyInitialized)
            {
                GetProcessorSensorInformationResponse response = _processorInformationProvider.GetProcessorSensorInformation();
                if (response.Success)
                {
                    if (response.Processor != null)
                    {
                        _cpu = response.Processor;
                        return true;
                    }
                    else
                    {
                        _logger.Error("Call to get sensor data was successfull but no processor data was loaded");
                        return false;
                    }
                }
                else
                {
                    _processorInformationProvider.UnloadDriver();
                    _logger.Error("Query sensor information failed", response.Message, response.StackTrace);
                    return false;
                }
            }
            else
            {
                _logger.Error("Unable to load driver", driverResult.Message, driverResult.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Collapses the sensor area only when neither of the two given sensor types has any
        /// sensors. If only one side is empty, the form is left as it is. Nothing happens when _cpu
        /// is null.
        /// </summary>
        private void AdjustFormIfNoSensors(SensorType sensorsLeft, SensorType sensorsRight)
        {
            if (_cpu != null)
            {
                var cpuSensorDataAvailableLeft = true;
                var cpuSensorDataAvailableRight = true;

                var leftSensors = _cpu.Sensors.Where(s => s.SensorType == sensorsLeft).ToList();
                var rightSensors = _cpu.Sensors.Where(s => s.SensorType == sensorsRight).ToList();

                if (rightSensors == null || rightSensors.Count < 1)
                {
                    cpuSensorDataAvailableRight = false;
                }
                if (leftSensors == null || leftSensors.Count < 1)
                {
                    cpuSensorDataAvailableLeft = false;
                }

                if(!cpuSensorDataAvailableLeft  && !cpuSensorDataAvailableRight)
                {
                    lstTemp.Enabled = false;
                    lstUtil.Enabled = false;
                    groupCpuTemperature.Enabled = false;
                    groupCpuLoad.Enabled = false;
                    groupCpuTemperature.Visible = false;
                    groupCpuLoad.Visible = false;
                    // Takes 145 pixels off the height to close the gap left by the two hidden
                    // group boxes. For example, 600 by 500 becomes 600 by 355. FixedSingle then
                    // stops the user from dragging the form back to its old size.
                    Size = new Size(Width, Height - 145);
                    FormBorderStyle = FormBorderStyle.FixedSingle;
                    VerboseLog("No sensor data available");
                    ApplicationServiceStatusLogVerbose();
                }
            }
        }

        /// <summary>
        /// Runs entirely inside one Invoke, so every control builder and the form resize happen on
        /// the UI thread. Vendors and AMD families not listed here get no sensor controls, and the
        /// form is not collapsed. _cpu must be set first, because it is read without a null check.
        /// </summary>
        private void CreateSensorControlsForCpu()
        {
            Invoke(new MethodInvoker(delegate
            {
                if (_cpu.Vendor == CpuVendor.Intel)
                {
                    cpuFrequencyToolStripMenuItem.Enabled = true;
                    cpuFrequencyToolStripMenuItem.Visible = true;
                    CreateProcessorTemperatureControlsForIntelCpu();
                    CreateProcessorUtilizationSensorControlsForIntelCpu();
                    CreateProcessorPowerSensorControlsForIntelCpu();
                    CreateProcessorCStateSensorControlsForIntelCpu();
                    // Called after the builders so that the sensor pair checked matches the panels
                    // just created. Intel checks temperature and load.
                    AdjustFormIfNoSensors(SensorType.Temperature, SensorType.Load);
                }
                else if (_cpu.Vendor == CpuVendor.Amd)
                {
                    switch (_cpu.Family)
                    {
                        // All six K families share one path: clock and load lists, power labels
                        // hidden, and clock and load checked for the collapse.
                        case (uint)AmdCpuFamily.K10:
                        case (uint)AmdCpuFamily.K11:
                        case (uint)AmdCpuFamily.K12:
                        case (uint)AmdCpuFamily.K14:
                        case (uint)AmdCpuFamily.K15:
                        case (uint)AmdCpuFamily.K16:
                        CreateProcessorClockControlsForAmdKCpu();
                        CreateProcessorUtilizationSensorControlsForAmdKCpu();
                        CreateProcessorPowerSensorControlsForAmdKCpu();
                        DisableBusMultiplierPowerSensorControls();
                        AdjustFormIfNoSensors(SensorType.Clock, SensorType.Load);
                        break;
                        case (uint)AmdCpuFamily.OpteronFamilyFh:
                        CreateProcessorTemperatureControlsForAmdTCpu();
                        CreateProcessorUtilizationSensorControlsForAmdTCpu();
                        CreateProcessorPowerSensorControlsForAmdTCpu();
                        DisableBusMultiplierPowerSensorControls();
                        AdjustFormIfNoSensors(SensorType.Temperature, SensorType.Load);
                        break;
                        // Zen shows voltages and power rather than temperatures and load, so those
                        // two types decide whether the panels collapse.
                        case (uint)AmdCpuFamily.Zen:
                        CreateTemperatureControlsForAmdZenCpu();
                        CreateProcessorVoltageControlsForAmdZenCpu();
                        CreateProcessorPowerSensorControlsForAmdZenCpu();
                        DisableBusMultiplierPowerSensorControls();
                        AdjustFormIfNoSensors(SensorType.Voltage, SensorType.Power);
                        break;
                    }
                }
            }));
        }

        /// <summary>
        /// Decides once, at control-build time, whether DRAM power is shown. It needs a power
        /// sensor named "CPU DRAM" whose first reading is above zero, so a reading of exactly 0
        /// hides the row for the rest of the session. QueryIntelCpuPowerSensors reads the flag set
        /// here.
        /// </summary>
        private void CreateProcessorPowerSensorControlsForIntelCpu()
        {
            if (_cpu.Vendor == CpuVendor.Intel)
            {
                var dramSensor = _cpu.Sensors.Where(s => s.SensorType == SensorType.Power && s.Name == "CPU DRAM").SingleOrDefault();
                if (dramSensor != null && dramSensor.Value > 0)
                {
                    _isDramSensorAvailable = true;
                    lblPowerCpuCoresText2.Enabled = true;
                    lblPowerCpuCoresText2.Visible = true;
                    lblPowerCpuCores2.Enabled = true;
                    lblPowerCpuCores2.Visible = true;
                }
                else
                {
                    _isDramSensorAvailable = false;
                    lblPowerCpuCoresText2.Enabled = false;
                    lblPowerCpuCoresText2.Visible = false;
                    lblPowerCpuCores2.Enabled = false;
                    lblPowerCpuCores2.Visible = false;
                }
            }
        }

        /// <summary>
        /// Shows as many C-state slots as there are residency sensors, capped at four. The four
        /// conditions below cannot overlap. For example, 3 sensors show C1 to C3 with dividers 1, 2
        /// and 4. Dividers 1 to 3 sit between slots, while divider 4 and the configure item come
        /// with every count. Any count above 4 uses the four-slot layout.
        /// </summary>
        private void CreateProcessorCStateSensorControlsForIntelCpu()
        {
            if (_cpu != null && _cpu.Vendor == CpuVendor.Intel && _cpu.CStateEnabled)
            {
                var cpuResidencySensors = _cpu.Sensors.Where(s => s.SensorType == SensorType.Residency).ToList();
                if (cpuResidencySensors == null || cpuResidencySensors.Count < 1)
                {
                    return;
                }
                if (cpuResidencySensors.Count == 1)
                {
                    toolStripCStateResidency.Visible = true;
                    toolStripCStateResidency.Enabled = true;
                    toolStripC1Text.Visible = true;
                    toolStripC1Text.Enabled = true;
                    toolStripC1Value.Visible = true;
                    toolStripC1Value.Enabled = true;
                    toolStripDevider4.Enabled = true;
                    toolStripDevider4.Visible = true;
                    toolStripCStateConfigure.Enabled = true;
                    toolStripCStateConfigure.Visible = true;
                }
                if (cpuResidencySensors.Count == 2)
                {
                    toolStripCStateResidency.Visible = true;
                    toolStripCStateResidency.Enabled = true;
                    toolStripC1Text.Visible = true;
                    toolStripC1Text.Enabled = true;
                    toolStripC1Value.Visible = true;
                    toolStripC1Value.Enabled = true;
                    toolStripC2Text.Visible = true;
                    toolStripC2Text.Enabled = true;
                    toolStripC2Value.Visible = true;
                    toolStripC2Value.Enabled = true;
                    toolStripDevider1.Visible = true;
                    toolStripDevider1.Enabled = true;
                    toolStripDevider4.Enabled = true;
                    toolStripDevider4.Visible = true;
                    toolStripCStateConfigure.Enabled = true;
                    toolStripCStateConfigure.Visible = true;
                }
                if (cpuResidencySensors.Count == 3)
                {
                    toolStripCStateResidency.Visible = true;
                    toolStripCStateResidency.Enabled = true;
                    toolStripC1Text.Visible = true;
                    toolStripC1Text.Enabled = true;
                    toolStripC1Value.Visible = true;
                    toolStripC1Value.Enabled = true;
                    toolStripC2Text.Visible = true;
                    toolStripC2Text.Enabled = true;
                    toolStripC2Value.Visible = true;
                    toolStripC2Value.Enabled = true;
                    toolStripC3Text.Visible = true;
                    toolStripC3Text.Enabled = true;
                    toolStripC3Value.Visible = true;
                    toolStripC3Value.Enabled = true;
                    toolStripDevider1.Visible = true;
                    toolStripDevider1.Enabled = true;
                    toolStripDevider2.Visible = true;
                    toolStripDevider2.Enabled = true;
                    toolStripDevider4.Enabled = true;
                    toolStripDevider4.Visible = true;
                    toolStripCStateConfigure.Enabled = true;
                    toolStripCStateConfigure.Visible = true;
                }
                if (cpuResidencySensors.Count > 3)
                {
                    toolStripCStateResidency.Visible = true;
                    toolStripCStateResidency.Enabled = true;
                    toolStripC1Text.Visible = true;
                    toolStripC1Text.Enabled = true;
                    toolStripC1Value.Visible = true;
                    toolStripC1Value.Enabled = true;
                    toolStripC2Text.Visible = true;
                    toolStripC2Text.Enabled = true;
                    toolStripC2Value.Visible = true;
                    toolStripC2Value.Enabled = true;
                    toolStripC3Text.Visible = true;
                    toolStripC3Text.Enabled = true;
                    toolStripC3Value.Visible = true;
                    toolStripC3Value.Enabled = true;
                    toolStripC4Text.Visible = true;
                    toolStripC4Text.Enabled = true;
                    toolStripC4Value.Visible = true;
                    toolStripC4Value.Enabled = true;
                    toolStripDevider1.Visible = true;
                    toolStripDevider1.Enabled = true;
                    toolStripDevider2.Visible = true;
                    toolStripDevider2.Enabled = true;
                    toolStripDevider3.Visible = true;
                    toolStripDevider3.Enabled = true;
                    toolStripDevider4.Enabled = true;
                    toolStripDevider4.Visible = true;
                    // With four or more slots, the configure item also needs
                    // CStateSettingsEnabled. With fewer slots it is shown without that check.
                    if(_cpu.CStateSettingsEnabled)
                    {
                        toolStripCStateConfigure.Enabled = true;
                        toolStripCStateConfigure.Visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// The Zen layout hides the cores power label and its caption, but keeps the package label
        /// that both Zen power queries write to.
        /// </summary>
        private void CreateProcessorPowerSensorControlsForAmdZenCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd && _cpu.Family == (uint)AmdCpuFamily.Zen)
            {
                lblPowerCpuCores.Enabled = false;
                lblPowerCpuCores.Visible = false;
                lblPowerCpuCoresText.Enabled = false;
                lblPowerCpuCoresText.Visible = false;
                CreatePowerGroupForAmd();
                CreateAmdCpuPowerList();
            }
        }

        /// <summary>
        /// K-family chips get no power readout here: every power label and its caption is hidden.
        /// </summary>
        private void CreateProcessorPowerSensorControlsForAmdKCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                DisableProcessorPowerSensorControls();
            }
        }

        private void CreateProcessorPowerSensorControlsForAmdTCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                DisableProcessorPowerSensorControls();
            }
        }

        /// <summary>
        /// Only Enabled is cleared, so these labels stay visible but greyed out, unlike the power
        /// labels, which are also hidden.
        /// </summary>
        private void DisableBusMultiplierPowerSensorControls()
        {
            lblBusSpeedMultiplierText.Enabled = false;
            lblBusMultiplier.Enabled = false;
        }

        /// <summary>
        /// Hides the captions and the value labels together, so no caption is left without its
        /// value. This covers the cores, second cores and package rows.
        /// </summary>
        private void DisableProcessorPowerSensorControls()
        {
            lblPowerCpuCoresText.Enabled = false;
            lblPowerCpuCoresText2.Enabled = false;
            lblPowerCpuCoresText.Visible = false;
            lblPowerCpuCoresText2.Visible = false;
            lblPowerCpuCores.Enabled = false;
            lblPowerCpuCores2.Enabled = false;
            lblPowerCpuCores.Visible = false;
            lblPowerCpuCores2.Visible = false;
            lblPowerCpuPackage.Enabled = false;
            lblPowerCpuPackage.Visible = false;
            lblPowerCpuPackageText.Enabled = false;
            lblPowerCpuPackageText.Visible = false;
        }

        /// <summary>
        /// Builds the temperature group and the lstTemp rows that QueryAmdTTemperatureSensors and
        /// the other row-based queries look up by sensor name.
        /// </summary>
        private void CreateProcessorTemperatureControlsForIntelCpu()
        {
            if (_cpu.Vendor == CpuVendor.Intel)
            {
                CreateTemperatureGroup();
                CreateCpuTemperatureList();
            }
        }

        private void CreateProcessorTemperatureControlsForAmdTCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                CreateTemperatureGroup();
                CreateCpuTemperatureList();
            }
        }

        /// <summary>
        /// Zen temperatures are written by QueryAmdZenTemperatureSensors into the two package
        /// labels, not into lstTemp rows.
        /// </summary>
        private void CreateTemperatureControlsForAmdZenCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                CreateCommonTopTemperatureControlsForAmdZen();
            }
        }

        private void CreateProcessorClockControlsForAmdZenCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                CreateClockGroup();
                CreateCpuClockList();
            }
        }

        /// <summary>
        /// Builds the voltage group and list whose rows QueryAmdVoltageSensors finds by sensor name
        /// in lstUtil.
        /// </summary>
        private void CreateProcessorVoltageControlsForAmdZenCpu()
        {
            if (_cpu.Vendor == CpuVendor.Amd)
            {
                CreateVoltageGroup();
                CreateAmdCpuVoltagesList();
            }
        }
    }
}
