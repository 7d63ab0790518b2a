using System.Windows.Forms;
using Melnezo.Quickcpu.Infrastructure.Model;

namespace CpuCoreParking3
{
    // SKELETON: completed by issue 6.
    public partial class FormUpdate : Form
    {
        public FormUpdate()
        {
        }

        public FormUpdate(UpdateDetails details)
        {
        }
    }
}
