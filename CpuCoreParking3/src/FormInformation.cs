/*
 * A dialog whose one label shows the message text passed to its constructor.
 */
using System.Windows.Forms;

namespace CpuCoreParking3
{
    public partial class FormInformation : Form
    {
        public FormInformation(string message)
        {
            InitializeComponent();
            lblMessage.Text = message;
        }
    }
}
