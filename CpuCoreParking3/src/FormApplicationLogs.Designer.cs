namespace CpuCoreParking3
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormApplicationLogs : Form
    {
        private TextBox txtLog;
        private Button btnOk;

        private void InitializeComponent()
        {
            this.txtLog = new TextBox();
            this.btnOk = new Button();
            this.SuspendLayout();
            this.txtLog.Location = new Point(12, 12);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Both;
            this.txtLog.WordWrap = false;
            this.txtLog.Size = new Size(660, 380);
            this.txtLog.TabIndex = 1;
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(597, 402);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "OK";
            this.AcceptButton = this.btnOk;
            this.ClientSize = new Size(684, 437);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormApplicationLogs";
            this.ShowInTaskbar = false;
            this.Text = "Application logs";
            this.ResumeLayout(false);
        }
    }
}
