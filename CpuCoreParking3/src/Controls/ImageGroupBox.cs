/*
 * Paints a group box whose caption has an icon before the text. Setting Icon repaints, and with no
 * icon the standard GroupBox painting is used.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CpuCoreParking3.Controls
{
    /// <summary>
    /// A group box that paints an icon left of its caption.
    /// </summary>
    public class ImageGroupBox : GroupBox
    {
        private Image _icon;

        public Image Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_icon == null)
            {
                base.OnPaint(e);
                return;
            }

            var textSize = TextRenderer.MeasureText(Text, Font);
            // Half the text height puts the frame line through the middle of the caption.
            var frameTop = textSize.Height / 2;
            using (var pen = new Pen(SystemColors.ControlDark))
            {
                e.Graphics.DrawRectangle(pen, 0, frameTop, Width - 1, Height - frameTop - 1);
            }
            var captionWidth = _icon.Width + textSize.Width + 4;
            using (var brush = new SolidBrush(BackColor))
            {
                // Erases the frame behind the caption, from x = 6 over the icon width plus the
                // text width plus 4 pixels.
                e.Graphics.FillRectangle(brush, 6, 0, captionWidth, textSize.Height);
            }
            // Centres the icon vertically within the text height.
            e.Graphics.DrawImage(_icon, 8, (textSize.Height - _icon.Height) / 2, _icon.Width, _icon.Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Point(8 + _icon.Width + 2, 0), ForeColor);
        }
    }
}
