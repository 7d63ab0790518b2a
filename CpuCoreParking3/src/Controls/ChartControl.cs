/*
 * Keeps a scrolling series of 0..100 samples and draws it. AddValue appends a sample, trims the
 * list to what the width can show, moves the vertical grid on by one sample and invalidates the
 * control. OnPaint then draws, in order, the gradient background, the grid, the line, the average
 * line, the optional caption and the 3D border. Samples sit 5 pixels apart, anchored at the right
 * edge, and ValueToY maps each to a row inside a 2-pixel inset. Colours are read from
 * PerfChartStyle at every paint, so style changes show on the next repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace CpuCoreParking3.Controls
{
    public enum ScaleMode
    {
        // Values are drawn on a fixed 0..100 scale.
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

    /// <summary>
    /// A scrolling line chart: the newest value at the right edge, older ones moving left.
    /// </summary>
    public class ChartControl : Control
    {
        internal const int ValueSpacing = 5;
        /// <summary>
        /// Twice ValueSpacing, so one added sample moves the vertical grid half a cell.
        /// </summary>
        private const int GridSpacing = 10;
        // The line keeps clear of the border, so 0 and 100 stay visible.
        private const int BorderInset = 2;

        private readonly List<decimal> _values = new List<decimal>();
        /// <summary>
        /// Horizontal shift of the vertical grid, always in 0..GridSpacing-1; with 5 and 10 it
        /// alternates 5, 0, 5, 0.
        /// </summary>
        private int _gridOffset;

        public ChartControl()
        {
            // UserPaint hands all drawing to OnPaint, double buffering with all painting in
            // WM_PAINT avoids flicker, and ResizeRedraw repaints the whole area on resize.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public Border3DStyle BorderStyle { get; set; }
        public ScaleMode ScaleMode { get; set; }
        public PerfChartStyle PerfChartStyle { get; } = new PerfChartStyle();
        public string NotificationTextValueTop { get; set; }

        internal IReadOnlyList<decimal> Values
        {
            get { return _values; }
        }

        public void AddValue(decimal value)
        {
            _values.Add(value);
            // Trimming happens only here, so after a resize the list keeps its old length until
            // the next sample arrives.
            DropValuesThatDoNotFit();
            // The vertical grid scrolls with the values.
            _gridOffset = (_gridOffset + ValueSpacing) % GridSpacing;
            Invalidate();
        }

        /// <summary>
        /// Keeps the newest values that span the width, plus one so the line reaches the left edge.
        /// </summary>
        internal void DropValuesThatDoNotFit()
        {
            // Example: width 100 keeps 100 / 5 + 2 = 22 samples spanning 21 * 5 = 105 pixels, so
            // the oldest sits at x = 99 - 105 = -6, past the left edge. A negative width counts as
            // 0 and keeps 2.
            int fit = Math.Max(Width, 0) / ValueSpacing + 2;
            if (_values.Count > fit)
            {
                // The oldest samples are at the front, so they are the ones removed.
                _values.RemoveRange(0, _values.Count - fit);
            }
        }

        /// <summary>
        /// The y position of a value on the 0..100 scale: 100 at the top inside the border, 0 at the bottom.
        /// </summary>
        internal int ValueToY(decimal value)
        {
            decimal clamped = Math.Min(Math.Max(value, 0m), 100m);
            int bottom = Height - 1 - BorderInset;
            // Example: height 104 gives bottom 101 and a span of 99; the value 25 maps to 101 -
            // round(24.75) = 101 - 25 = 76, 100 maps to 2 and 0 to 101.
            return bottom - (int)Math.Round(clamped * (bottom - BorderInset) / 100m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var style = PerfChartStyle;
            g.SmoothingMode = style.AntiAliasing ? SmoothingMode.AntiAlias : SmoothingMode.None;

            // A gradient brush cannot be built from an empty rectangle, so a zero-sized control
            // gets no background.
            if (Width > 0 && Height > 0)
            {
                using (var background = new LinearGradientBrush(ClientRectangle, style.BackgroundColorTop, style.BackgroundColorBottom, LinearGradientMode.Vertical))
                {
                    g.FillRectangle(background, ClientRectangle);
                }
            }

            using (var verticalGrid = new Pen(style.VerticalGridPen.Color))
            using (var horizontalGrid = new Pen(style.HorizontalGridPen.Color))
            {
                // Lines start at the right edge minus the offset and step left every 10 pixels, so
                // they seem to move left with the samples.
                for (int x = Width - 1 - _gridOffset; x >= 0; x -= GridSpacing)
                {
                    g.DrawLine(verticalGrid, x, 0, x, Height - 1);
                }
                // Horizontal lines are fixed, counted up from the bottom row.
                for (int y = Height - 1; y >= 0; y -= GridSpacing)
                {
                    g.DrawLine(horizontalGrid, 0, y, Width - 1, y);
                }
            }

            // DrawLines needs at least two points.
            if (_values.Count > 1)
            {
                // Sample i goes to x = Width - 1 - (Count - 1 - i) * 5; with three samples and
                // width 100 that gives x = 89, 94, 99.
                var points = _values
                    .Select((value, i) => new Point(Width - 1 - (_values.Count - 1 - i) * ValueSpacing, ValueToY(value)))
                    .ToArray();
                using (var line = new Pen(style.ChartLinePen.Color))
                {
                    g.DrawLines(line, points);
                }
            }

            if (_values.Count > 0)
            {
                // Averages only the samples still kept, and maps the result with the same clamp as
                // the line.
                int average = ValueToY(_values.Average());
                using (var averageLine = new Pen(style.AvgLinePen.Color))
                {
                    g.DrawLine(averageLine, 0, average, Width - 1, average);
                }
            }

            if (!string.IsNullOrEmpty(NotificationTextValueTop))
            {
                // Drawn after the line, so the caption sits on top of it at the top-left corner.
                TextRenderer.DrawText(g, NotificationTextValueTop, Font, new Point(2, 2), ForeColor);
            }

            // Drawn last so the border covers the edges of everything beneath it.
            ControlPaint.DrawBorder3D(g, ClientRectangle, BorderStyle);
        }
    }
}
