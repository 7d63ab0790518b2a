namespace CpuCoreParking3
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormCStateConfiguration : Form
    {
        private Label lblDescription;
        private CheckBox chkIdleStatesAc;
        private CheckBox chkIdleStatesDc;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lblDescription = new Label();
            this.chkIdleStatesAc = new CheckBox();
            this.chkIdleStatesDc = new CheckBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lblDescription.Location = new Point(12, 12);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new Size(300, 30);
            this.lblDescription.Text = "Processor idle states (C-states) of the active power plan:";
            this.chkIdleStatesAc.Location = new Point(15, 45);
            this.chkIdleStatesAc.Name = "chkIdleStatesAc";
            this.chkIdleStatesAc.Size = new Size(297, 20);
            this.chkIdleStatesAc.Text = "Enabled when plugged in (AC)";
            this.chkIdleStatesDc.Location = new Point(15, 70);
            this.chkIdleStatesDc.Name = "chkIdleStatesDc";
            this.chkIdleStatesDc.Size = new Size(297, 20);
            this.chkIdleStatesDc.Text = "Enabled on battery (DC)";
            this.btnOk.Location = new Point(156, 105);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.Text = "OK";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(237, 105);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 25);
            this.btnCancel.Text = "Cancel";
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(324, 142);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.chkIdleStatesAc);
            this.Controls.Add(this.chkIdleStatesDc);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCStateConfiguration";
            this.ShowInTaskbar = false;
            this.Text = "C-State Configuration";
            this.Shown += new EventHandler(this.FormCStateConfiguration_Shown);
            this.ResumeLayout(false);
        }
    }
}
