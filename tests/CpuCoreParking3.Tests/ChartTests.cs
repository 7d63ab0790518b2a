/*
 * Starts the application through AppSession and checks the per-core charts in pnlCpuChart1, plus
 * ChartControl's own value-to-row mapping and value trimming. Every read or write of a control
 * goes through Ui.Invoke, and waits go through Ui.WaitUntil. WaitForCharts is the sync point each
 * session test relies on. After a size or colour dialog closes with OK, the test passes the
 * previous chart array, so the wait lasts until a complete new set has replaced it and every new
 * chart has been labelled. Stored options are checked by reading a fresh AppSettingsManager.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CpuCoreParking3.Controls;
using Melnezo.Quickcpu.Infrastructure.Service;
using Xunit;

namespace CpuCoreParking3.Tests
{
    public class ChartTests
    {
        [Fact]
        public void EachLogicalProcessorHasAChartNamedWithItsCoreAndState()
        {
            using (var s = new AppSession())
            {
                s.Start();
                // Waiting for labelled charts matters because the charts appear before the
                // sampling loop fills NotificationTextValueTop, which the assertions below read.
                var charts = WaitForCharts(s);
                Assert.Equal(LogicalCores(s), charts.Length);
                // Mono has no "Processor Information" counters: they read 0, so every core is active at 0 %.
                var texts = Ui.Invoke(() => charts.Select(c => c.NotificationTextValueTop).ToArray());
                // Numbering is 1-based and follows panel order, so with four cores the expected
                // texts run from "Core 1: Enabled" to "Core 4: Enabled".
                Assert.Equal(Enumerable.Range(1, charts.Length).Select(n => $"Core {n}: Enabled"), texts);
                // Values is copied to an array on the UI thread so that the sampling loop cannot
                // change it while the assertion enumerates it.
                Assert.All(charts, c => Assert.All(Ui.Invoke(() => c.Values.ToArray()), v => Assert.Equal(0m, v)));
                // Reading them throws nothing, so the probe never asks lodctr to rebuild.
                Assert.False(File.Exists(Path.Combine(s.StateDir, "lodctr.log")));
            }
        }

        [Fact]
        public void TheParkingCountsShowEveryCoreEnabled()
        {
            using (var s = new AppSession())
            {
                s.Start();
                var charts = WaitForCharts(s);
                // The enabled-core count is compared as text and is polled, since the label is
                // updated after the charts are built.
                Ui.WaitUntil(() => s.Text("lblNumberOfEnabledCores") == charts.Length.ToString());
                Assert.Equal("0", s.Text("lblNumberOfParkedCores"));
            }
        }

        [Fact]
        public void CustomSizeRebuildsTheChartsAtThatSize()
        {
            using (var s = new AppSession())
            {
                s.Start();
                var before = WaitForCharts(s);
                // This sets rbCustom with numWidth 120 and numHeight 40, then presses OK.
                ChooseSize(s, "rbCustom", 120, 40);
                // Passing the old array makes the wait ignore the controls that existed before the
                // rebuild, so the sizes checked belong to the rebuilt charts.
                var after = WaitForCharts(s, before);
                Assert.Equal(LogicalCores(s), after.Length);
                Assert.All(after, c => Assert.Equal(new Size(120, 40), Ui.Invoke(() => c.Size)));
                // The custom choice is expected to be stored as size type 1.
                Assert.Equal(1, new AppSettingsManager().CpuGraphSizeType);
            }
        }

        [Fact]
        public void DynamicSizeFitsTheChartsToThePanel()
        {
            using (var s = new AppSession())
            {
                s.Start();
                var start = WaitForCharts(s);
                ChooseSize(s, "rbDefault");
                // Each size choice waits for a set newer than the one before it, so the charts
                // measured below come from the dynamic choice and not from an earlier build.
                var fixedSize = WaitForCharts(s, start);
                ChooseSize(s, "rbDynamic");
                var dynamic = WaitForCharts(s, fixedSize);
                var panel = s.Get<FlowLayoutPanel>("pnlCpuChart1");
                Assert.Equal(LogicalCores(s), dynamic.Length);
                Assert.All(dynamic, c => Ui.Invoke(() =>
                {
                    // The charts must differ from the 90 by 55 size and sit wholly inside the
                    // panel's client area. Both values are read on the UI thread inside one
                    // Invoke.
                    Assert.NotEqual(new Size(90, 55), c.Size);
                    Assert.True(panel.ClientRectangle.Contains(c.Bounds), $"{c.Name} at {c.Bounds} lies outside the panel");
                }));
            }
        }

        [Fact]
        public void CustomColoursForEnabledCoresRepaintTheirCharts()
        {
            using (var s = new AppSession())
            {
                s.Start();
                var before = WaitForCharts(s);
                // The colour is fully opaque, and every comparison below uses ToArgb, so alpha and
                // named-colour identity cannot cause a mismatch.
                var chosen = Color.FromArgb(255, 200, 30, 30);
                s.Click("cpuGraphColorOptionToolStripMenuItem");
                var dialog = Ui.WaitForForm<FormCpuChartColorOption>();
                Ui.Invoke(() =>
                {
                    Ui.Field<CheckBox>(dialog, "chkCustomEnabled").Checked = true;
                    // What the colour buttons' handler does with the colour picked in the ColorDialog.
                    foreach (var button in new[] { "btnBackgroundBottomEnabled", "btnBackgroundTopEnabled", "btnHorizontalGridEnabled", "btnVerticalGridEnabled" })
                    {
                        // Both background colours and both grid colours get the same value. The
                        // centre pixel then has to be that colour whether it falls on the gradient
                        // or on a grid line.
                        Ui.Field<Button>(dialog, button).BackColor = chosen;
                    }
                    Ui.Field<Button>(dialog, "btnOk").PerformClick();
                });
                // Pressing OK is expected to rebuild the charts, so the repaint is checked on the
                // new set.
                var after = WaitForCharts(s, before);
                // The wait lasts until every new chart's style carries the chosen bottom
                // background colour.
                Ui.WaitUntil(() => after.All(c => c.PerfChartStyle.BackgroundColorBottom.ToArgb() == chosen.ToArgb()));
                foreach (var chart in after)
                {
                    var painted = Ui.Invoke(() =>
                    {
                        using (var bitmap = new Bitmap(chart.Width, chart.Height))
                        {
                            // DrawToBitmap renders the control off-screen, so the pixel is read
                            // without depending on the window being visible.
                            chart.DrawToBitmap(bitmap, new Rectangle(Point.Empty, chart.Size));
                            return bitmap.GetPixel(chart.Width / 2, chart.Height / 2);
                        }
                    });
                    Assert.Equal(chosen.ToArgb(), painted.ToArgb());
                }
                // The custom-colour flag for enabled cores must also be stored.
                Assert.True(new AppSettingsManager().UseCustomColorForEnabledCoreGraph);
            }
        }

        [Fact]
        public void CancelInTheChartDialogsChangesNothing()
        {
            using (var s = new AppSession())
            {
                s.Start();
                var before = WaitForCharts(s);
                // Sizes are recorded now so that they can be compared after both dialogs have been
                // cancelled.
                var sizes = Ui.Invoke(() => before.Select(c => c.Size).ToArray());

                s.Click("cpuGraphOptionsToolStripMenuItem");
                var sizeDialog = Ui.WaitForForm<FormCpuChartOptions>();
                Ui.Invoke(() =>
                {
                    Ui.Field<RadioButton>(sizeDialog, "rbCustom").Checked = true;
                    Ui.Field<NumericUpDown>(sizeDialog, "numWidth").Value = 120;
                    Ui.Field<Button>(sizeDialog, "btnCancel").PerformClick();
                });
                // The wait lasts until the dialog is hidden, so Cancel has been fully handled
                // before the next menu click.
                Ui.WaitUntil(() => !sizeDialog.Visible);

                s.Click("cpuGraphColorOptionToolStripMenuItem");
                var colorDialog = Ui.WaitForForm<FormCpuChartColorOption>();
                Ui.Invoke(() =>
                {
                    Ui.Field<CheckBox>(colorDialog, "chkCustomParked").Checked = true;
                    Ui.Field<Button>(colorDialog, "btnAvgLineParked").BackColor = Color.Lime;
                    Ui.Field<Button>(colorDialog, "btnCancel").PerformClick();
                });
                Ui.WaitUntil(() => !colorDialog.Visible);

                var settings = new AppSettingsManager();
                // A fresh settings reader must still see the starting values: size type 2, width
                // 90, parked custom colour off, and the unchanged parked average-line colour.
                Assert.Equal(2, settings.CpuGraphSizeType);
                Assert.Equal(90, settings.CpuGraphWidth);
                Assert.False(settings.UseCustomColorForParkedCoreGraph);
                Assert.Equal(-2293760, settings.ChartAvgLinePenColorParked);
                // The same control instances are still in the panel, so neither Cancel caused a
                // rebuild.
                Assert.Equal(before, Charts(s));
                Assert.Equal(sizes, Ui.Invoke(() => before.Select(c => c.Size).ToArray()));
            }
        }

        [Theory]
        [InlineData(0, 50)]
        [InlineData(100, 2)]
        [InlineData(50, 26)]
        [InlineData(25, 38)]
        [InlineData(-5, 50)]
        [InlineData(130, 2)]
        public void AbsoluteScaleMapsZeroToHundredInsideTheBorder(int value, int y)
        {
            // Height 53: rows 2..50 lie inside the border.
            var chart = Ui.Invoke(() => new ChartControl { Height = 53, ScaleMode = ScaleMode.Absolute });
            // Rows 2 to 50 give 48 rows for 0 to 100. For 25, 25 % of 48 is 12, so the row is 50 -
            // 12 = 38. Values outside 0 to 100 are clamped to the border rows, so -5 gives 50 and
            // 130 gives 2.
            Assert.Equal(y, chart.ValueToY(value));
        }

        [Fact]
        public void OldValuesAreDroppedWhenTheyNoLongerFit()
        {
            // The control is created and used entirely on the UI thread, with no session.
            Ui.Invoke(() =>
            {
                // 50 pixels at 5 per value: 11 points span the width, plus one past the left edge.
                var chart = new ChartControl { Width = 50 };
                for (int i = 1; i <= 20; i++)
                {
                    chart.AddValue(i);
                }
                // 50 / 5 = 10 steps gives 11 points, plus one more, so 12 values are kept. Of 1 to
                // 20, those are 9 to 20.
                Assert.Equal(Enumerable.Range(9, 12).Select(i => (decimal)i), chart.Values);

                chart.Width = 20;
                // Resizing alone is not relied on to trim anything. The drop is called explicitly:
                // 20 / 5 = 4 steps gives 5 points plus one, so 15 to 20 remain.
                chart.DropValuesThatDoNotFit();
                Assert.Equal(Enumerable.Range(15, 6).Select(i => (decimal)i), chart.Values);
            });
        }

        private static int LogicalCores(AppSession s)
        {
            // The expected chart count comes from the form's private core count, and a negative
            // value counts as zero charts.
            return Math.Max(s.Get<int>("_numberOfLogicalCores"), 0);
        }

        private static ChartControl[] Charts(AppSession s)
        {
            // Only ChartControl children are taken, so any other control in the panel is ignored.
            return Ui.Invoke(() => s.Get<FlowLayoutPanel>("pnlCpuChart1").Controls.OfType<ChartControl>().ToArray());
        }

        // Waits for a full set of charts (other than those of a previous build) that the sampling loop has labelled.
        private static ChartControl[] WaitForCharts(AppSession s, ChartControl[] previous = null)
        {
            ChartControl[] charts = null;
            Ui.WaitUntil(() =>
            {
                charts = Charts(s);
                // With no previous array, the overlap check runs against an empty array and always
                // passes. A chart whose top text is still null has not yet been labelled by the
                // sampling loop.
                return charts.Length == LogicalCores(s)
                    && !charts.Intersect(previous ?? new ChartControl[0]).Any()
                    && charts.All(c => c.NotificationTextValueTop != null);
            });
            // This returns the array from the last poll, the one that satisfied every condition.
            return charts;
        }

        /// <summary>
        /// The width and height fields are set only when a positive width is given, so the Default
        /// and Dynamic choices leave both fields as they are.
        /// </summary>
        private static void ChooseSize(AppSession s, string option, int width = 0, int height = 0)
        {
            s.Click("cpuGraphOptionsToolStripMenuItem");
            var dialog = Ui.WaitForForm<FormCpuChartOptions>();
            Ui.Invoke(() =>
            {
                Ui.Field<RadioButton>(dialog, option).Checked = true;
                if (width > 0)
                {
                    Ui.Field<NumericUpDown>(dialog, "numWidth").Value = width;
                    Ui.Field<NumericUpDown>(dialog, "numHeight").Value = height;
                }
                Ui.Field<Button>(dialog, "btnOk").PerformClick();
            });
            // Returning only after the dialog is hidden lets the caller's next WaitForCharts start
            // after the choice has been handled.
            Ui.WaitUntil(() => !dialog.Visible);
        }
    }
}
