namespace CpuCoreParking3
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormInformation : Form
    {
        private Label lblMessage;
        private Button btnOk;

        private void InitializeComponent()
        {
            this.lblMessage = new Label();
            this.btnOk = new Button();
            this.SuspendLayout();
            this.lblMessage.Location = new Point(12, 12);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(300, 40);
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(237, 60);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.Text = "OK";
            this.AcceptButton = this.btnOk;
            this.ClientSize = new Size(324, 95);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormInformation";
            this.ShowInTaskbar = false;
            this.Text = "Information";
            this.ResumeLayout(false);
        }
    }
}
