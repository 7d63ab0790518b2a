using System.Drawing;
using System.Windows.Forms;

namespace CpuCoreParking3.Controls
{
    // SKELETON: completed by issue 7.
    public enum ScaleMode
    {
        Absolute
    }

    public class ChartPen
    {
        public Color Color { get; set; }
    }

    public class PerfChartStyle
    {
        public bool AntiAliasing { get; set; }
        public Color BackgroundColorTop { get; set; }
        public Color BackgroundColorBottom { get; set; }
        public ChartPen AvgLinePen { get; } = new ChartPen();
        public ChartPen ChartLinePen { get; } = new ChartPen();
        public ChartPen HorizontalGridPen { get; } = new ChartPen();
        public ChartPen VerticalGridPen { get; } = new ChartPen();
    }

    public class ChartControl : Control
    {
        public Border3DStyle BorderStyle { get; set; }
        public ScaleMode ScaleMode { get; set; }
        public PerfChartStyle PerfChartStyle { get; } = new PerfChartStyle();
        public string NotificationTextValueTop { get; set; }

        public void AddValue(decimal value)
        {
        }
    }
}
