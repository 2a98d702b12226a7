/*
 * Holds the texts and rose passed to Show in fields and redraws everything from them in OnPaint.
 * The control draws a bold title with an optional subtitle chip, then either the rose (via
 * WindRosePainter.Paint) or a placeholder, then a footer of summary, status and wrapped source
 * lines. Mouse moves and leaves go through SetCursor, which stores the pointer for the painter's
 * hover readout. Every state change ends in Invalidate rather than drawing directly.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace GUI.Library
{
    /// <summary>
    /// Draws a wind rose with its title, status and source lines; the hovered sector gets a readout.
    /// </summary>
    public sealed class WindRoseDrawable : Drawable
    {
        private WindRose _rose;
        /// <summary>
        /// Pointer position in control coordinates, passed to the painter for the hover readout;
        /// null means no readout.
        /// </summary>
        private PointF? _cursor;

        /// <summary>The rose on show; <c>null</c> when there is none.</summary>
        public WindRose Rose => _rose;

        /// <summary>
        /// Show turns null into an empty string here, so painting only needs IsNullOrEmpty tests.
        /// </summary>
        private string _title = "";
        private string _subtitle = "";
        private string _status = "";
        private string _source = "";

        public WindRoseDrawable()
        {
            MouseMove += (s, e) => SetCursor(e.Location);
            // Leaving the control passes null, which clears the readout on the next paint.
            MouseLeave += (s, e) => SetCursor(null);
        }

        public void Show(string title, string subtitle, WindRose rose, string status, string source)
        {
            _title = title ?? "";
            _subtitle = subtitle ?? "";
            _rose = rose;
            _status = status ?? "";
            _source = source ?? "";
            // A new rose drops the old hover position; the readout returns only when the pointer
            // next moves.
            _cursor = null;
            Invalidate();
        }

        private void SetCursor(PointF? location)
        {
            // With no rose, or a rose without directional hours, there is nothing to hover, so the
            // cursor is kept cleared.
            if (_rose == null || _rose.DirectionalHours == 0)
            {
                if (!_cursor.HasValue)
                {
                    return;          // No redraw while the pointer wanders in an empty area.
                }
                _cursor = null;
                Invalidate();
                return;
            }
            _cursor = location;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            var area = new RectangleF(0, 0, Width, Height);
            g.FillRectangle(SystemColors.ControlBackground, area);

            Font normal = SystemFonts.Default();
            // Sizes follow the system default: the small font is one point smaller and the title
            // font four points larger.
            Font small = SystemFonts.Default(normal.Size - 1);
            Font bold = SystemFonts.Bold(normal.Size + 4);
            Color text = SystemColors.ControlText;
            Color faded = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.60f);
            Color grid = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.15f);

            float x = area.Left + 6;
            float y = area.Top + 6;
            float width = area.Width - 12;

            g.DrawText(bold, text, new PointF(x, y), _title);
            if (!string.IsNullOrEmpty(_subtitle))
            {
                float titleWidth = g.MeasureString(bold, _title).Width;
                SizeF sub = g.MeasureString(small, _subtitle);
                // The chip starts 10 past the title and is centred on its line: for a line height
                // of 22 and a subtitle height of 14, the chip is 18 high and starts 2 down.
                var chip = new RectangleF(x + titleWidth + 10, y + (bold.LineHeight - sub.Height - 4) / 2,
                    sub.Width + 12, sub.Height + 4);
                g.FillRectangle(grid, chip);
                g.DrawText(small, text, new PointF(chip.X + 6, chip.Y + 2), _subtitle);
            }

            y += bold.LineHeight + 4;

            // The source note wraps rather than being cut on a narrow panel; the rose takes what is left.
            List<string> sourceLines = string.IsNullOrEmpty(_source)
                ? new List<string>() : SpecSheetDrawable.Wrap(g, small, "Source: " + _source, width);
            // Footer rows are counted before the rose is sized. Each wrapped source line counts,
            // plus one row for the status and one for the summary. Three rows at a small line
            // height of 13 need 3 × 13 + 4 = 43.
            int footerLines = sourceLines.Count;
            if (!string.IsNullOrEmpty(_status)) footerLines++;
            if (_rose != null && _rose.Hours > 0) footerLines++;
            float footerHeight = footerLines * small.LineHeight + (footerLines > 0 ? 4 : 0);
            // The rose keeps at least 60 in height even when the footer does not fit; the source
            // loop below then stops at the bottom edge.
            var inner = new RectangleF(x, y, width, System.Math.Max(60, area.Bottom - 6 - footerHeight - y));

            if (_rose != null && _rose.Hours > 0)
            {
                // A null palette makes the painter use system colours.
                WindRosePainter.Paint(g, inner, _rose, null, _cursor);
            }
            else
            {
                g.DrawText(normal, faded, new PointF(x, y + 4),
                    string.IsNullOrEmpty(_status) ? "Select a climate file" : _status);
            }

            float footer = inner.Bottom + 4;
            if (_rose != null && _rose.Hours > 0)
            {
                g.DrawText(small, faded, new PointF(x, footer), SpecSheetDrawable.Ellipsize(g, small, _rose.Summary, width));
                footer += small.LineHeight;
            }
            if (!string.IsNullOrEmpty(_status))
            {
                g.DrawText(small, faded, new PointF(x, footer), _status);
                footer += small.LineHeight;
            }
            foreach (string line in sourceLines)
            {
                // A source line that would cross the bottom edge is dropped, along with all lines
                // after it.
                if (footer + small.LineHeight > area.Bottom)
                {
                    break;
                }
                g.DrawText(small, faded, new PointF(x, footer), line);
                footer += small.LineHeight;
            }
        }
    }
}
