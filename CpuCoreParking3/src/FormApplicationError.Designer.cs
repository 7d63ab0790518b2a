namespace CpuCoreParking3
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormApplicationError : Form
    {
        private Label lblCustomError;
        private TextBox txtErrorDetails;
        private Button btnOk;

        private void InitializeComponent()
        {
            this.lblCustomError = new Label();
            this.txtErrorDetails = new TextBox();
            this.btnOk = new Button();
            this.SuspendLayout();
            this.lblCustomError.Location = new Point(12, 12);
            this.lblCustomError.Name = "lblCustomError";
            this.lblCustomError.Size = new Size(460, 20);
            this.lblCustomError.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.txtErrorDetails.Location = new Point(12, 40);
            this.txtErrorDetails.Multiline = true;
            this.txtErrorDetails.Name = "txtErrorDetails";
            this.txtErrorDetails.ReadOnly = true;
            this.txtErrorDetails.ScrollBars = ScrollBars.Vertical;
            this.txtErrorDetails.Size = new Size(460, 180);
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(397, 230);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.Text = "OK";
            this.AcceptButton = this.btnOk;
            this.ClientSize = new Size(484, 265);
            this.Controls.Add(this.lblCustomError);
            this.Controls.Add(this.txtErrorDetails);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormApplicationError";
            this.ShowInTaskbar = false;
            this.Text = "Application error";
            this.ResumeLayout(false);
        }
    }
}
