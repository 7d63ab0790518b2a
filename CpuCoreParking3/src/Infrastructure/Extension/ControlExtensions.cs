/*
 * Lets callers switch a control's protected DoubleBuffered property on or off from outside by
 * setting it through reflection on the Control type.
 */
using System.Reflection;
using System.Windows.Forms;

namespace Melnezo.Quickcpu.Infrastructure.Extension
{
    public static class ControlExtensions
    {
        public static void DoubleBuffered(this Control control, bool enabled)
        {
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(control, enabled, null);
        }
    }
}
