/*
 * Lists the clock and multiplier sensors of a processor object from ProcessorInformationProvider
 * and shows each one's current, minimum and maximum reading. The constructor adds one list row per
 * sensor and keeps the sensor in the row's Tag. On each timer tick the processor is invalidated
 * and the three value columns are rewritten from those Tags. Closing the form stops the timer.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Processor.Management.Cpu;
using Processor.Management.Cpu.Service;

namespace CpuCoreParking3
{
    // The clocks and multipliers of a processor object of its own, refreshed each second.
    public partial class FormSensor : Form
    {
        /// <summary>
        /// Set only when the sensor lookup succeeds; the Tick handler uses it, which works because
        /// the timer is started only after it is assigned.
        /// </summary>
        private readonly CpuBase _cpu;

        public FormSensor()
        {
            InitializeComponent();
            var response = new ProcessorInformationProvider().GetProcessorSensorInformation();
            if (!response.Success)
            {
                // On failure the list stays empty and the timer never starts, so the form shows
                // only column headers.
                return;
            }
            _cpu = response.Processor;
            foreach (var sensor in _cpu.Sensors.Where(s => s.SensorType == SensorType.Clock || s.SensorType == SensorType.Multiplier))
            {
                // The three empty cells are placeholders, so SubItems 1 to 3 exist for the first
                // tick to write into.
                var item = new ListViewItem(new[] { sensor.Name, "", "", "" }) { Tag = sensor };
                lstSensors.Items.Add(item);
            }
            timerRefresh.Start();
        }

        private void timerRefresh_Tick(object sender, EventArgs e)
        {
            // Brings the sensors' values up to date before they are read back below; without it
            // each tick would show the same numbers.
            _cpu.Invalidate();
            foreach (ListViewItem item in lstSensors.Items)
            {
                var sensor = (ISensor)item.Tag;
                // Example: a clock of 3412.46 shows as "3412.5 MHz", and a multiplier of 34 shows
                // as "x 34" but 34.5 as "x 34.5", since # drops a zero tenth.
                string format = sensor.SensorType == SensorType.Clock ? "{0:0.0} MHz" : "x {0:0.#}";
                item.SubItems[1].Text = string.Format(format, sensor.Value);
                item.SubItems[2].Text = string.Format(format, sensor.Min);
                item.SubItems[3].Text = string.Format(format, sensor.Max);
            }
        }

        private void FormSensor_FormClosed(object sender, FormClosedEventArgs e)
        {
            timerRefresh.Stop();
        }
    }
}
