/*
 * A control that shows one wind-speed distribution under a bold title, with an optional subtitle
 * pill beside the title and small text lines below the chart. Show stores the strings and the
 * distribution, drops any cursor and asks for a repaint. Mouse events keep the cursor position
 * that WindSpeedPainter turns into a hover readout. OnPaint first counts the text lines that will
 * sit below the chart and shrinks the plot to leave room for them. It then draws the report lines,
 * the status and the wrapped source notes in that order.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace GUI.Library;

/// <summary>
/// Hosts a wind-speed histogram and owns its readout.
/// </summary>
public sealed class WindSpeedDrawable : Drawable
{
    private const float Pad = 6;

    private WindSpeedDistribution _distribution;
    /// <summary>
    /// Last pointer position over the control, or null once the pointer has left or when there is
    /// no data to read out; handed to the painter on each paint.
    /// </summary>
    private PointF? _cursor;

    public WindSpeedDistribution Distribution => _distribution;
    private string _title = "";
    private string _subtitle = "";
    private string _status = "";
    private string _source = "";

    public WindSpeedDrawable()
    {
        MouseMove += (s, e) => SetCursor(e.Location);
        // Passing null on leave clears the readout as the pointer exits the control.
        MouseLeave += (s, e) => SetCursor(null);
    }

    public void Show(string title, string subtitle, WindSpeedDistribution distribution, string status, string source)
    {
        // Null strings become empty, so OnPaint can test them all with IsNullOrEmpty.
        _title = title ?? "";
        _subtitle = subtitle ?? "";
        _distribution = distribution;
        _status = status ?? "";
        _source = source ?? "";
        // A cursor kept from the previous chart would otherwise draw a readout on the new one
        // before the mouse moves.
        _cursor = null;
        Invalidate();
    }

    private void SetCursor(PointF? location)
    {
        if (_distribution is null || _distribution.Hours == 0)
        {
            // With no data there is nothing to read out, so repaint only when a stale cursor still
            // needs clearing; idle moves then cost no repaints.
            if (!_cursor.HasValue)
                return;
            _cursor = null;
            Invalidate();
            return;
        }
        // Every move with data repaints, since the readout follows the pointer.
        _cursor = location;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var bounds = new RectangleF(0, 0, Width, Height);
        g.FillRectangle(SystemColors.ControlBackground, bounds);

        var normal = SystemFonts.Default();
        var small = SystemFonts.Default(normal.Size - 1);
        var title = SystemFonts.Bold(normal.Size + 4);
        var text = SystemColors.ControlText;
        var faded = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.6f);
        var subtitleFill = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.15f);

        float x = bounds.Left + Pad;
        float y = bounds.Top + Pad;
        float width = bounds.Width - 2 * Pad;
        g.DrawText(title, text, new PointF(x, y), _title);
        if (!string.IsNullOrEmpty(_subtitle))
        {
            float titleWidth = g.MeasureString(title, _title).Width;
            var size = g.MeasureString(small, _subtitle);
            // The pill starts 10 px right of the title, is centred on the title's line height and
            // pads the text by 6 px sideways and 2 px above and below.
            var pill = new RectangleF(x + titleWidth + 10, y + (title.LineHeight - size.Height - 4) / 2f,
                size.Width + 12, size.Height + 4);
            g.FillRectangle(subtitleFill, pill);
            g.DrawText(small, text, new PointF(pill.X + 6, pill.Y + 2), _subtitle);
        }
        y += title.LineHeight + 4;

        var notes = string.IsNullOrEmpty(_source)
            ? new List<string>()
            : SpecSheetDrawable.Wrap(g, small, "Source: " + _source, width);
        var lines = notes.Count;
        if (!string.IsNullOrEmpty(_status))
            lines++;
        if (_distribution is not null && _distribution.Hours > 0)
            lines += 2; // the two report lines
        // Height reserved under the plot, e.g. three note lines, a status and the two report lines
        // give 6 small lines plus a 4 px gap.
        float holster = lines * small.LineHeight + (lines > 0 ? 4 : 0);
        // The plot never gets shorter than 60 px, so on a short control the text below can reach
        // past the bottom edge.
        var plot = new RectangleF(x, y, width, System.Math.Max(60, bounds.Bottom - Pad - holster - y));

        if (_distribution is not null && _distribution.Hours > 0)
            WindSpeedPainter.Paint(g, plot, _distribution, null, _cursor);
        else
            g.DrawText(normal, faded, new PointF(x, y + 4),
                string.IsNullOrEmpty(_status) ? "Select a climate file" : _status);

        // The report: what parts of the climate the chart is showing.
        float holsterTop = plot.Bottom + 4;
        if (_distribution is not null && _distribution.Hours > 0)
        {
            foreach (string line in WindSpeedPainter.ReportLines(_distribution))
            {
                g.DrawText(small, faded, new PointF(x, holsterTop), SpecSheetDrawable.Ellipsize(g, small, line, width));
                holsterTop += small.LineHeight;
            }
        }

        if (!string.IsNullOrEmpty(_status))
        {
            g.DrawText(small, faded, new PointF(x, holsterTop), _status);
            holsterTop += small.LineHeight;
        }

        foreach (string line in notes)
        {
            // Only the notes are cut off at the bottom edge; report and status lines are drawn
            // regardless.
            if (holsterTop + small.LineHeight > bounds.Bottom)
                return;
            g.DrawText(small, faded, new PointF(x, holsterTop), line);
            holsterTop += small.LineHeight;
        }
    }
}
