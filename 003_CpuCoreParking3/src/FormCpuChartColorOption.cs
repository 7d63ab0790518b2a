using System.Windows.Forms;

namespace CpuCoreParking3
{
    // SKELETON: completed by its issue.
    public partial class FormCpuChartColorOption : Form
    {
        public FormCpuChartColorOption()
        {
        }
    }
}
