/*
 * Starts the application in a session and checks, reading control state through Ui.Invoke, that
 * the main window is titled Quick CPU and that its menu strip holds Help, View, Edit and Options
 * in that order.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheMainWindowOpensWithItsMenus()
        {
            using (var session = new AppSession())
            {
                var form = session.Start();
                Assert.Equal("Quick CPU", Ui.Invoke(() => form.Text));
                var menus = Ui.Invoke(() => session.Get<MenuStrip>("menuStrip1").Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
                Assert.Equal(new[] { "Help", "View", "Edit", "Options" }, menus);
            }
        }
    }
}
