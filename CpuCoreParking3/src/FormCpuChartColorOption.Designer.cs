namespace CpuCoreParking3
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class FormCpuChartColorOption : Form
    {
        private GroupBox groupEnabled;
        private CheckBox chkCustomEnabled;
        private Button btnBackgroundBottomEnabled;
        private Button btnBackgroundTopEnabled;
        private Button btnAvgLineEnabled;
        private Button btnHorizontalGridEnabled;
        private Button btnVerticalGridEnabled;
        private GroupBox groupParked;
        private CheckBox chkCustomParked;
        private Button btnBackgroundBottomParked;
        private Button btnBackgroundTopParked;
        private Button btnAvgLineParked;
        private Button btnHorizontalGridParked;
        private Button btnVerticalGridParked;
        private ColorDialog colorDialog;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.groupEnabled = new GroupBox();
            this.chkCustomEnabled = new CheckBox();
            this.btnBackgroundBottomEnabled = new Button();
            this.btnBackgroundTopEnabled = new Button();
            this.btnAvgLineEnabled = new Button();
            this.btnHorizontalGridEnabled = new Button();
            this.btnVerticalGridEnabled = new Button();
            this.groupParked = new GroupBox();
            this.chkCustomParked = new CheckBox();
            this.btnBackgroundBottomParked = new Button();
            this.btnBackgroundTopParked = new Button();
            this.btnAvgLineParked = new Button();
            this.btnHorizontalGridParked = new Button();
            this.btnVerticalGridParked = new Button();
            this.colorDialog = new ColorDialog();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            InitializeGroup(this.groupEnabled, "groupEnabled", "Enabled cores", 12, this.chkCustomEnabled, "chkCustomEnabled",
                this.btnBackgroundBottomEnabled, this.btnBackgroundTopEnabled, this.btnAvgLineEnabled, this.btnHorizontalGridEnabled, this.btnVerticalGridEnabled);
            InitializeGroup(this.groupParked, "groupParked", "Parked cores", 248, this.chkCustomParked, "chkCustomParked",
                this.btnBackgroundBottomParked, this.btnBackgroundTopParked, this.btnAvgLineParked, this.btnHorizontalGridParked, this.btnVerticalGridParked);
            this.colorDialog.FullOpen = true;
            this.btnOk.Location = new Point(316, 200);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 25);
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(397, 200);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 25);
            this.btnCancel.Text = "Cancel";
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(484, 237);
            this.Controls.Add(this.groupEnabled);
            this.Controls.Add(this.groupParked);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCpuChartColorOption";
            this.ShowInTaskbar = false;
            this.Text = "Cpu graph color option";
            this.ResumeLayout(false);
        }

        // The two groups are laid out alike: the switch, then one labelled colour button per colour.
        private void InitializeGroup(GroupBox group, string name, string text, int left, CheckBox useCustom, string useCustomName, params Button[] colorButtons)
        {
            string[] captions = { "Background bottom", "Background top", "Average line", "Horizontal grid", "Vertical grid" };
            group.Location = new Point(left, 12);
            group.Name = name;
            group.Size = new Size(224, 180);
            group.Text = text;
            useCustom.Location = new Point(10, 20);
            useCustom.Name = useCustomName;
            useCustom.Size = new Size(200, 20);
            useCustom.Text = "Use custom colours";
            group.Controls.Add(useCustom);
            for (int i = 0; i < colorButtons.Length; i++)
            {
                var caption = new Label { Location = new Point(10, 50 + i * 26), Size = new Size(130, 20), Text = captions[i] };
                colorButtons[i].FlatStyle = FlatStyle.Flat;
                colorButtons[i].Location = new Point(150, 46 + i * 26);
                colorButtons[i].Size = new Size(60, 22);
                colorButtons[i].Click += new System.EventHandler(this.colorButton_Click);
                group.Controls.Add(caption);
                group.Controls.Add(colorButtons[i]);
            }
        }
    }
}
