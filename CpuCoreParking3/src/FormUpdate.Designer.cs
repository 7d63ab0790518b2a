namespace CpuCoreParking3
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormUpdate : Form
    {
        private Label lblStatus;
        private LinkLabel lnkUpdate;
        private Button btnOk;

        private void InitializeComponent()
        {
            this.lblStatus = new Label();
            this.lnkUpdate = new LinkLabel();
            this.btnOk = new Button();
            this.SuspendLayout();
            this.lblStatus.Location = new Point(12, 12);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(300, 20);
            this.lnkUpdate.Location = new Point(12, 36);
            this.lnkUpdate.Name = "lnkUpdate";
            this.lnkUpdate.Size = new Size(300, 20);
            this.lnkUpdate.Visible = false;
            this.lnkUpdate.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkUpdate_LinkClicked);
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(237, 64);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.Text = "OK";
            this.AcceptButton = this.btnOk;
            this.ClientSize = new Size(324, 99);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lnkUpdate);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormUpdate";
            this.ShowInTaskbar = false;
            this.Text = "Check for update";
            this.ResumeLayout(false);
        }
    }
}
