namespace CpuCoreParking3
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormSensor : Form
    {
        private IContainer components;
        private ListView lstSensors;
        private ColumnHeader columnName;
        private ColumnHeader columnValue;
        private ColumnHeader columnMin;
        private ColumnHeader columnMax;
        private Timer timerRefresh;

        private void InitializeComponent()
        {
            this.components = new Container();
            this.lstSensors = new ListView();
            this.columnName = new ColumnHeader();
            this.columnValue = new ColumnHeader();
            this.columnMin = new ColumnHeader();
            this.columnMax = new ColumnHeader();
            this.timerRefresh = new Timer(this.components);
            this.SuspendLayout();
            this.columnName.Text = "Sensor";
            this.columnName.Width = 130;
            this.columnValue.Text = "Value";
            this.columnValue.Width = 90;
            this.columnMin.Text = "Min";
            this.columnMin.Width = 90;
            this.columnMax.Text = "Max";
            this.columnMax.Width = 90;
            this.lstSensors.Columns.AddRange(new[] { this.columnName, this.columnValue, this.columnMin, this.columnMax });
            this.lstSensors.Dock = DockStyle.Fill;
            this.lstSensors.FullRowSelect = true;
            this.lstSensors.Name = "lstSensors";
            this.lstSensors.View = View.Details;
            this.timerRefresh.Interval = 1000;
            this.timerRefresh.Tick += new System.EventHandler(this.timerRefresh_Tick);
            this.ClientSize = new Size(420, 260);
            this.Controls.Add(this.lstSensors);
            this.Name = "FormSensor";
            this.ShowInTaskbar = false;
            this.Text = "CPU Frequency";
            this.FormClosed += new FormClosedEventHandler(this.FormSensor_FormClosed);
            this.ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
