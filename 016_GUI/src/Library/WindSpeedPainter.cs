/*
 * Paint fits a plot rectangle inside fixed margins and builds a WindSpeedLayout from the
 * distribution's largest plotted speed and frequency. It draws in layers: ground, grid and tick
 * labels, bars, the calm band, the fitted curve with dashed marks at its mode and energy-peak
 * speeds, captions, frame and axis titles. The hover readout comes last so it sits over
 * everything. Colours come from the palette when one is given, as for export, and are otherwise
 * blended from system colours. ReportLines builds the text the drawable prints below the chart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Eto.Drawing;

namespace GUI.Library;

/// <summary>
/// Draws a wind-speed distribution: a bin histogram of how many hours the measured climate spends
/// at each speed, the Weibull fitted to it, and the two speeds a designer actually reads off the
/// curve — its mode (where most hours land) and its power-weighted peak (where most of the wind
/// energy is).
/// </summary>
public static class WindSpeedPainter
{
    private const float MarginLeft = 44;
    private const float MarginRight = 8;
    private const float MarginTop = 12;
    private const float MarginBottom = 34; // clears the tick labels and the axis titles below them
    /// <summary>
    /// DrawReadout picks the bar at index speed / BinWidth, which lands on the right bar only when
    /// Bars start at 0 m/s and each is this wide; the axis caption also prints this width.
    /// </summary>
    private const double BinWidth = 1;
    /// <summary>
    /// Printed as the calm limit in the report and used as the right edge of the shaded calm band.
    /// </summary>
    private const double CalmThreshold = 0.5;

    public static Color Rgb(uint argb) => PsychrometricPainter.Rgb(argb);

    /// <summary>
    /// The words under the chart, in reading order: the sample first, then the fit.
    /// </summary>
    public static IReadOnlyList<string> ReportLines(WindSpeedDistribution d)
    {
        if (d is null || d.Hours == 0)
            return Array.Empty<string>();

        var culture = CultureInfo.InvariantCulture;
        // A missing or whole-year filter adds no prefix; otherwise the first line starts with the
        // filter's label and a separator.
        string filter = d.Filter is null || d.Filter.IsWholeYear ? "" : $"{d.Filter.Label} · ";
        var list = new List<string>
        {
            string.Format(culture,
                "{0}{1:N0} h · mean {2:0.00} m/s · median {3:0.0} · P95 {4:0.0} · peak {5:0.0} m/s · " +
                "calm (< {6:0.0}) {7:0.0} %",
                filter, d.Hours, d.MeanSpeed, d.MedianSpeed, d.NinetyFifthPercentile, d.MaxSpeed,
                CalmThreshold, d.CalmPercent)
        };
        // The second line depends on HasFit; a NaN mode is printed as 0 rather than as NaN.
        list.Add(d.HasFit
            ? string.Format(culture,
                "Weibull k {0:0.00} · c {1:0.00} m/s · fitted mean {2:0.00} (non-calm hours) · " +
                "most frequent {3:0.0} · most energy {4:0.0} m/s · {5:N0} W/m² · R² {6:0.000}",
                d.Shape, d.Scale, d.FittedMeanSpeed,
                double.IsNaN(d.ModeSpeed) ? 0 : d.ModeSpeed, d.PeakEnergySpeed, d.PowerDensity, d.FitQuality)
            : "Too few non-calm hours to fit a Weibull — the histogram is the whole answer here.");
        return list;
    }

    public static void Paint(Graphics g, RectangleF area, WindSpeedDistribution distribution,
        PsychrometricPalette palette = null, PointF? cursor = null)
    {
        // Areas smaller than 80×60 draw nothing; above that, the plot is still kept at least 40 px
        // each way.
        if (distribution is null || area.Width < 80 || area.Height < 60)
            return;

        var small = SystemFonts.Default(SystemFonts.Default().Size - 1);
        var bold = SystemFonts.Bold(small.Size);
        var text = palette is null ? SystemColors.ControlText : Rgb(palette.Text);
        var faded = palette is null ? Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.55f) : Rgb(palette.Faded);
        var grid = palette is null ? Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.14f) : Rgb(palette.Grid);
        var frame = palette is null ? Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.35f) : Rgb(palette.Frame);
        var ground = palette is null ? Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.04f) : Rgb(palette.PlotGround);
        var background = palette is null ? SystemColors.ControlBackground : Rgb(palette.Ground);
        // Bars take the third wind-rose bin colour, and the fitted curve takes a fixed colour that
        // does not follow the palette.
        var hours = Rgb(WindRose.DefaultBins[2].Argb);
        var fit = Rgb(0xFFC4452F);

        // E.g. a 400×300 area gives a plot 348 wide (400 − 44 − 8) and 254 tall (300 − 12 − 34).
        var plot = new RectangleF(area.X + MarginLeft, area.Y + MarginTop,
            System.Math.Max(40, area.Width - MarginLeft - MarginRight),
            System.Math.Max(40, area.Height - MarginTop - MarginBottom));
        g.FillRectangle(ground, plot);

        var layout = new WindSpeedLayout(plot.X, plot.Y, plot.Width, plot.Height,
            distribution.MaxPlottedSpeed, distribution.MaxFrequency);

        // Grid lines and labels for both axes: frequency and speed.
        foreach (double tick in layout.FrequencyTicks)
        {
            var (x, y) = layout.At(0, tick);
            g.DrawLine(new Pen(grid, 1f), plot.Left, (float)y, plot.Right, (float)y);
            string label = WindSpeedLayout.FrequencyLabel(tick);
            // Frequency labels are right-aligned 6 px left of the plot and centred on their grid
            // line.
            g.DrawText(small, faded, new PointF(plot.Left - 6 - g.MeasureString(small, label).Width,
                (float)y - small.LineHeight / 2f), label);
        }
        foreach (double tick in layout.SpeedTicks)
        {
            var (x, y) = layout.At(tick, 0);
            g.DrawLine(new Pen(grid, 1f), (float)x, plot.Top, (float)x, plot.Bottom);
            string label = tick.ToString("0", CultureInfo.InvariantCulture);
            g.DrawText(small, faded, new PointF((float)x - g.MeasureString(small, label).Width / 2f,
                plot.Bottom + 3), label);
        }

        // Bars: one per speed bin, as high as its frequency.
        foreach (var bar in distribution.Bars)
        {
            // Empty bins are skipped, since Bar would still give them a 1 px wide, zero-height
            // rectangle.
            if (bar.Hours == 0)
                continue;
            var (x, y, w, h) = layout.Bar(bar);
            // Taking 1 px off each bar's width leaves a hairline gap between neighbouring bins.
            g.FillRectangle(new Color(hours, 0.85f), new RectangleF((float)x, (float)y, (float)System.Math.Max(1, w - 1), (float)h));
        }

        // Calm hours do not fit on a speed axis starting at zero, so they are shown as a shaded band
        // at the very left rather than wedged in as a falsely-calm low speed.
        if (distribution.CalmHours > 0)
        {
            // The band runs the full plot height from 0 to CalmThreshold m/s, under the curve and
            // captions drawn next.
            var (x0, y0) = layout.At(0, layout.MaxFrequency);
            var (x1, y1) = layout.At(CalmThreshold, 0);
            var rect = new RectangleF((float)x0, (float)y0, (float)(x1 - x0), (float)(y1 - y0));
            g.FillRectangle(new Color(frame, 0.07f), rect);
        }

        if (distribution.HasFit)
        {
            var path = new GraphicsPath();
            // The curve is sampled at 181 points spanning 0 to the layout's MaxSpeed.
            var samples = layout.Curve(distribution);
            var points = new PointF[samples.Count];
            for (int i = 0; i < samples.Count; i++)
                points[i] = new PointF((float)samples[i].X, (float)samples[i].Y);
            path.AddLines(points);
            g.DrawPath(new Pen(fit, 2f), path);

            // MarkSpeed skips NaN, zero and off-axis speeds, so a fit without a usable mode gets
            // only the energy mark.
            MarkSpeed(g, layout, plot, distribution.ModeSpeed, fit);
            MarkSpeed(g, layout, plot, distribution.PeakEnergySpeed, fit);
        }

        // Captions are measured with the same small font they are drawn in; each gets a mostly
        // opaque patch 2 px wider on each side, so grid lines and bars do not cross the text.
        foreach (var caption in layout.PlaceCaptions(distribution, plot.Top,
                     t => ((double)g.MeasureString(small, t).Width, (double)small.LineHeight)))
        {
            g.FillRectangle(new Color(ground, 0.8f),
                new RectangleF((float)caption.X - 2f, (float)caption.Y, (float)caption.Width + 4f, (float)caption.Height));
            g.DrawText(small, faded, new PointF((float)caption.X, (float)caption.Y), caption.Text);
        }

        // The frame goes on after bars and band so their edges do not cover it.
        g.DrawRectangle(new Pen(frame, 1f), plot);
        string xTitle = "Wind speed [m/s]";
        g.DrawText(small, faded, new PointF(plot.Right - g.MeasureString(small, xTitle).Width, plot.Bottom + 3 + small.LineHeight), xTitle);
        g.DrawText(small, faded, new PointF(plot.Left, plot.Bottom + 3 + small.LineHeight),
            $"Hours per {BinWidth.ToString("0.#", CultureInfo.InvariantCulture)} m/s bin, % of {distribution.Hours.ToString("N0", CultureInfo.InvariantCulture)} h");

        // The readout appears only while the cursor lies inside the plot rectangle.
        if (cursor is { } at && plot.Contains(at))
            DrawReadout(g, small, bold, plot, layout, distribution, at, background, text, faded, frame);
    }

    private static void MarkSpeed(Graphics g, WindSpeedLayout layout, RectangleF plot, double speed, Color colour)
    {
        if (double.IsNaN(speed) || speed <= 0 || speed > layout.MaxSpeed)
            return;
        var (x, _) = layout.At(speed, 0);
        var pen = new Pen(new Color(colour, 0.55f), 1f) { DashStyle = DashStyles.Dash };
        g.DrawLine(pen, (float)x, plot.Top + 2, (float)x, plot.Bottom);
    }

    private static void DrawReadout(Graphics g, Font small, Font bold, RectangleF plot, WindSpeedLayout layout,
        WindSpeedDistribution d, PointF cursor, Color ground, Color text, Color faded, Color frame)
    {
        // Inverts the layout's x mapping, e.g. a 348 px plot, MaxSpeed 20 and a cursor 87 px in
        // give 5 m/s, so index 5 and the 5–6 m/s bar.
        double speed = layout.MaxSpeed * (cursor.X - plot.Left) / plot.Width;
        if (speed < 0 || speed > layout.MaxSpeed)
            return;
        int index = (int)(speed / BinWidth);
        if (index < 0 || index >= d.Bars.Count)
            return;
        var bar = d.Bars[index];

        var culture = CultureInfo.InvariantCulture;
        var lines = new List<string>
        {
            string.Format(culture, "{0:0.0}–{1:0.0} m/s", bar.FromMetresPerSecond, bar.FromMetresPerSecond + bar.Width),
            string.Format(culture, "measured {0:0.00} % · {1:N0} h", bar.Frequency, bar.Hours)
        };
        // The fitted density is read at the bin's middle speed so it can be set against the
        // measured frequency.
        if (d.HasFit)
            lines.Add(string.Format(culture, "Weibull {0:0.00} %",
                d.DensityAt(bar.FromMetresPerSecond + bar.Width / 2)));

        float textWidth = 0;
        foreach (var line in lines)
            textWidth = System.Math.Max(textWidth, g.MeasureString(small, line).Width);
        float width = textWidth + 16;
        // The bold first line plus one small line for each further line, with 6 px of padding top
        // and bottom.
        float height = bold.LineHeight + (lines.Count - 1) * small.LineHeight + 2 * 6;
        // The box sits 12 px below-right of the cursor and flips to the left or above when it
        // would pass the plot's right or bottom edge.
        float ox = cursor.X + 12 + width > plot.Right ? cursor.X - 12 - width : cursor.X + 12;
        float oy = cursor.Y + 12 + height > plot.Bottom ? cursor.Y - 12 - height : cursor.Y + 12;
        var box = new RectangleF(ox, oy, width, height);
        g.FillRectangle(new Color(ground, 0.95f), box);
        g.DrawRectangle(new Pen(frame, 1f), box);

        g.DrawText(bold, text, new PointF(box.X + 8, box.Y + 5), lines[0]);
        for (int i = 1; i < lines.Count; i++)
            g.DrawText(small, faded, new PointF(box.X + 8, box.Y + 5 + bold.LineHeight + (i - 1) * small.LineHeight), lines[i]);
    }
}
