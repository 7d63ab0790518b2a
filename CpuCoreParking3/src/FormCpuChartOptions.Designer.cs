namespace CpuCoreParking3
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormCpuChartOptions : Form
    {
        private RadioButton rbDefault;
        private RadioButton rbCustom;
        private RadioButton rbDynamic;
        private Label lblWidth;
        private NumericUpDown numWidth;
        private Label lblHeight;
        private NumericUpDown numHeight;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.rbDefault = new RadioButton();
            this.rbCustom = new RadioButton();
            this.rbDynamic = new RadioButton();
            this.lblWidth = new Label();
            this.numWidth = new NumericUpDown();
            this.lblHeight = new Label();
            this.numHeight = new NumericUpDown();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)this.numWidth).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.numHeight).BeginInit();
            this.SuspendLayout();
            this.rbDefault.Location = new Point(12, 12);
            this.rbDefault.Name = "rbDefault";
            this.rbDefault.Size = new Size(200, 20);
            this.rbDefault.Text = "Default";
            this.rbCustom.Location = new Point(12, 36);
            this.rbCustom.Name = "rbCustom";
            this.rbCustom.Size = new Size(200, 20);
            this.rbCustom.Text = "Custom";
            this.rbCustom.CheckedChanged += new System.EventHandler(this.rbCustom_CheckedChanged);
            this.lblWidth.Location = new Point(30, 62);
            this.lblWidth.Name = "lblWidth";
            this.lblWidth.Size = new Size(50, 20);
            this.lblWidth.Text = "Width";
            this.numWidth.Location = new Point(85, 60);
            this.numWidth.Maximum = 1000;
            this.numWidth.Minimum = 10;
            this.numWidth.Name = "numWidth";
            this.numWidth.Size = new Size(60, 20);
            this.lblHeight.Location = new Point(155, 62);
            this.lblHeight.Name = "lblHeight";
            this.lblHeight.Size = new Size(50, 20);
            this.lblHeight.Text = "Height";
            this.numHeight.Location = new Point(210, 60);
            this.numHeight.Maximum = 1000;
            this.numHeight.Minimum = 10;
            this.numHeight.Name = "numHeight";
            this.numHeight.Size = new Size(60, 20);
            this.rbDynamic.Location = new Point(12, 88);
            this.rbDynamic.Name = "rbDynamic";
            this.rbDynamic.Size = new Size(200, 20);
            this.rbDynamic.Text = "Dynamic (fit to the panel)";
            this.btnOk.Location = new Point(114, 120);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(195, 120);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 25);
            this.btnCancel.Text = "Cancel";
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(284, 157);
            this.Controls.Add(this.rbDefault);
            this.Controls.Add(this.rbCustom);
            this.Controls.Add(this.lblWidth);
            this.Controls.Add(this.numWidth);
            this.Controls.Add(this.lblHeight);
            this.Controls.Add(this.numHeight);
            this.Controls.Add(this.rbDynamic);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCpuChartOptions";
            this.ShowInTaskbar = false;
            this.Text = "Cpu graph size options";
            ((System.ComponentModel.ISupportInitialize)this.numWidth).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.numHeight).EndInit();
            this.ResumeLayout(false);
        }
    }
}
