using System.Windows.Forms;

namespace CpuCoreParking3
{
    // SKELETON: completed by its issue.
    public partial class FormSensor : Form
    {
        public FormSensor()
        {
        }
    }
}
