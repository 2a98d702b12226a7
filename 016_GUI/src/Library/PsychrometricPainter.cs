using System;
using System.Collections.Generic;
using System.Globalization;
using Eto.Drawing;

namespace GUI.Library;

/// <summary>
/// Draws a psychrometric chart of dry-bulb temperature against humidity ratio: relative-humidity curves,
/// hour-density cells coloured by strategy, the comfort zone and any supplied overlays.
/// </summary>
public static class PsychrometricPainter
{
    const float MarginLeft = 6f, MarginRight = 52f, MarginTop = 20f, MarginBottom = 34f;

    /// <summary>
    /// Unpacks a packed 0xAARRGGBB value into Eto's (red, green, blue, alpha) argument order, so
    /// 0x80FF0000 becomes red at about half opacity.
    /// </summary>
    public static Eto.Drawing.Color Rgb(uint argb) =>
        Eto.Drawing.Color.FromArgb((int)(argb >> 16 & 0xFF), (int)(argb >> 8 & 0xFF), (int)(argb & 0xFF), (int)(argb >> 24 & 0xFF));

    /// <param name="overlays">
    /// Comfort zones to shade and a series of monthly means to plot over the chart. Null draws neither.
    /// </param>
    public static void Paint(Graphics g, RectangleF area, PsychrometricChart chart, PsychrometricPalette? palette = null,
        PointF? cursor = null, PsychrometricOverlays? overlays = null)
    {
        // A null chart or an area under 40 px in either direction draws nothing at all, not even
        // the background.
        if (chart is null || area.Width < 40f || area.Height < 40f) return;

        // Colours come from the palette when one is given, otherwise from the platform's system colours.
        Font small = SystemFonts.Default(SystemFonts.Default().Size - 1f);
        Eto.Drawing.Color ink = palette is null ? SystemColors.ControlText : Rgb(palette.Text);
        Eto.Drawing.Color faded = palette is null ? Eto.Drawing.Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.55f) : Rgb(palette.Faded);
        Eto.Drawing.Color grid = palette is null ? Eto.Drawing.Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.14f) : Rgb(palette.Grid);
        Eto.Drawing.Color frame = palette is null ? Eto.Drawing.Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.35f) : Rgb(palette.Frame);
        Eto.Drawing.Color ground = palette is null ? Eto.Drawing.Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.04f) : Rgb(palette.PlotGround);
        Eto.Drawing.Color panel = palette is null ? SystemColors.ControlBackground : Rgb(palette.Ground);
        Eto.Drawing.Color cloud = palette is null ? Eto.Drawing.Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.85f) : Rgb(palette.Cloud);
        // The first strategy's colour stands for the comfort zone. With no strategies the frame
        // colour is used instead.
        Eto.Drawing.Color comfort = chart.Strategies.Count > 0 ? Rgb(chart.Strategies[0].Argb) : frame;

        // The plot keeps at least 40 px each way, even when the margins would leave less. It may
        // then spill past the area.
        RectangleF plot = new(area.X + MarginLeft, area.Y + MarginTop, Math.Max(40f, area.Width - MarginLeft - MarginRight),
            Math.Max(40f, area.Height - MarginTop - MarginBottom));
        g.FillRectangle(ground, plot);

        PsychrometricLayout layout = new(chart, plot.X, plot.Y, plot.Width, plot.Height);

        // Relative-humidity curves first so the saturation line and the strategy fields drawn over them
        // are the dominant reading.
        for (int i = 0; i < chart.RhLines.Count; i++)
        {
            // The last relative-humidity line is taken as the saturation curve and gets the frame
            // colour and the heavier pen.
            bool isSaturation = i == chart.RhLines.Count - 1;
            DrawCurve(g, layout, chart.RhLines[i], isSaturation ? frame : grid, isSaturation ? 1.6f : 1f);
        }

        // A comfort ring with fewer than three points cannot enclose anything, so it is neither
        // filled here nor outlined later.
        if (chart.Comfort.Count > 2)
        {
            using GraphicsPath zone = ToPath(layout, chart.Comfort);
            g.FillPath(new Eto.Drawing.Color(comfort, 0.13f), zone);
        }

        (double cw, double ch) = layout.Cell(1, 0.0005);
        // Cells are 1 °C by 0.0005 kg/kg. Each bin is placed by its centre, so its top-left corner
        // is half a cell left and half a cell up.
        foreach (PsychrometricBin bin in chart.Bins)
        {
            // Bins outside the axis range are skipped rather than clamped onto the edge.
            if (!layout.Contains(bin.TempC, bin.HumidityRatio)) continue;
            (double x, double y) = layout.At(bin.TempC - 0.5, bin.HumidityRatio + 0.00025);
            // Square-root scaling lifts sparse cells. A bin with a quarter of the peak count gets
            // strength 0.5, so alpha is 0.22 + 0.34 = 0.56. Alpha always stays between 0.22 and
            // 0.90.
            double strength = chart.MaxBinCount > 0 ? Math.Sqrt(bin.Count / (double)chart.MaxBinCount) : 0;
            // A strategy index outside the list, including a negative one, falls back to the
            // neutral cloud colour.
            Eto.Drawing.Color fill = bin.Strategy >= 0 && bin.Strategy < chart.Strategies.Count ? Rgb(chart.Strategies[bin.Strategy].Argb) : cloud;
            // Every cell is at least 1 px each way, so small plots still show occupied cells.
            g.FillRectangle(new Eto.Drawing.Color(fill, (float)(0.22 + 0.68 * strength)), new RectangleF((float)x, (float)y, (float)Math.Max(1, cw), (float)Math.Max(1, ch)));
        }

        // Saturation after the fill keeps its frame weight against a dense map.
        DrawCurve(g, layout, chart.Saturation, frame, 1.6f);
        // The comfort outline is stroked after the cells so the dense map cannot hide its edge.
        if (chart.Comfort.Count > 2)
        {
            using GraphicsPath zone = ToPath(layout, chart.Comfort);
            g.DrawPath(new Pen(new Eto.Drawing.Color(comfort, 0.9f), 1.4f), zone);
        }

        g.DrawRectangle(new Pen(frame, 1f), plot);

        // A span over 60 °C uses 10° steps. The first tick is the first multiple at or above the
        // minimum, so a minimum of -7 with 5° steps starts at -5. The 1e-9 slack keeps the last
        // tick when the maximum lands exactly on a step.
        int temperatureStep = chart.MaxTempC - chart.MinTempC > 60 ? 10 : 5;
        for (double temp = Math.Ceiling(chart.MinTempC / temperatureStep) * temperatureStep; temp <= chart.MaxTempC + 1e-9; temp += temperatureStep)
        {
            (double x, _) = layout.At(temp, 0);
            g.DrawLine(new Pen(grid, 1f), (float)x, plot.Top, (float)x, plot.Bottom);
            string label = temp.ToString("0", CultureInfo.InvariantCulture);
            float width = g.MeasureString(small, label).Width;
            g.DrawText(small, faded, new PointF((float)x - width / 2f, plot.Bottom + 3f), label);
        }

        // The humidity-ratio axis is labelled in g/kg on the right; a tick too close to the top edge is
        // left without a label.
        float axisMinimumY = plot.Top - 1f;
        // Ratio ranges above 0.024 kg/kg use 5 g/kg steps, otherwise 2 g/kg.
        double humidityStep = chart.MaxHumidityRatio > 0.024 ? 0.005 : 0.002;
        // Ticks start one step above zero, so the bottom edge gets no ratio line or label.
        for (double humidity = humidityStep; humidity <= chart.MaxHumidityRatio + 1e-12; humidity += humidityStep)
        {
            (_, double y) = layout.At(chart.MinTempC, humidity);
            g.DrawLine(new Pen(grid, 1f), plot.Left, (float)y, plot.Right, (float)y);
            float tickY = (float)y - small.LineHeight / 2f;
            // Labels are in g/kg. A tick at 0.005 kg/kg reads "5", and one at 0.0125 would read
            // "12.5".
            if (tickY >= axisMinimumY) g.DrawText(small, faded, new PointF(plot.Right + 4f, tickY), (humidity * 1000).ToString("0.#", CultureInfo.InvariantCulture));
        }

        g.DrawText(small, faded, new PointF(plot.Right - g.MeasureString(small, "Dry-bulb temperature [°C]").Width, plot.Bottom + 3f + small.LineHeight), "Dry-bulb temperature [°C]");
        g.DrawText(small, faded, new PointF(plot.Right + 4f, plot.Top - small.LineHeight - 1f), "g/kg");

        // Overlays are drawn after the grid and axes but before the labels, so the label knockouts
        // sit on top of them.
        DrawOverlays(g, layout, overlays, ink, frame, panel);

        // The curves are labelled on the chart itself rather than only through tooltips, with the axis unit
        // label passed in as an occupied spot so no curve label lands on it.
        SizeF ratioUnitSize = g.MeasureString(small, "g/kg");
        (IReadOnlyList<PsychrometricOverlays.PlacedLabel> boxLabels, var plotLabels) = PsychrometricOverlays.PlaceAllLabels(chart, layout, overlays,
            text => (g.MeasureString(small, text).Width, small.LineHeight),
            [
                new CurveLabels.Placed(-1,
                    plot.Right + 4f,
                    plot.Top - small.LineHeight - 1f,
                    ratioUnitSize.Width,
                    small.LineHeight),
            ]);
        IReadOnlyList<PsychrometricOverlays.PlacedLabel> placed = boxLabels;

        foreach (CurveLabels.Placed p in plotLabels)
        {
            // A knockout behind each plotted label stops a grid line or a boundary curve from crossing
            // through the text once the labels are forced well off their curves.
            g.FillRectangle(new Eto.Drawing.Color(panel, 0.72f), new RectangleF((float)p.X - 2f, (float)p.Y, (float)p.Width + 4f, (float)p.Height));
            g.DrawText(small, faded, new PointF((float)p.X, (float)p.Y), chart.RhLabels[p.Index]);
        }

        foreach (PsychrometricOverlays.PlacedLabel p in placed)
        {
            // A knockout behind each label stops the plotted curves from striking through the text once
            // the labels are forced off their own lines.
            g.FillRectangle(new Eto.Drawing.Color(panel, 0.72f), new RectangleF((float)p.X - 2f, (float)p.Y, (float)p.Width + 4f, (float)p.Height));
            g.DrawText(small, p.IsZone ? faded : ink, new PointF((float)p.X, (float)p.Y), p.Text);
        }

        // The key is drawn after the labels and the readout comes last, so the hover flyout covers
        // everything beneath it.
        DrawDensityKey(g, small, plot, chart, faded, frame, cloud, comfort);

        // The readout is shown only while the pointer is inside the plot.
        if (cursor is PointF pointer && layout.ContainsPixel(pointer.X, pointer.Y))
            DrawReadout(g, small, plot, layout, chart, pointer, panel, ink, faded, frame);
    }

    /// <summary>
    /// Draws the overlays over the chart: each comfort zone's outline as a faint tinted band with a crisp
    /// stroke, and the monthly climate means as circles joined by a line in order, closed back to the first
    /// point when the series forms a loop. A null or empty series draws nothing.
    /// </summary>
    static void DrawOverlays(Graphics g, PsychrometricLayout layout, PsychrometricOverlays? overlays, Eto.Drawing.Color text, Eto.Drawing.Color frame, Eto.Drawing.Color ground)
    {
        // Returns before drawing any overlay when there is nothing to show.
        if (overlays is null || overlays.IsEmpty) return;

        if (overlays.ComfortZones is not null)
            foreach (ComfortOverlay zone in overlays.ComfortZones)
                if (zone?.Outline is { Count: >= 3 })
                {
                    using GraphicsPath path = ToPath(layout, zone.Outline);
                    path.CloseFigure();
                    g.FillPath(new Eto.Drawing.Color(frame, 0.06f), path);
                    g.DrawPath(new Pen(frame, 1.2f), path);
                }

        IReadOnlyList<MonthlyMean>? means = overlays.Monthly;
        if (means is null || means.Count <= 0) return;

        // The capacity leaves room for the closing point added when the series loops.
        List<PointF> points = new(means.Count + 1);
        foreach (MonthlyMean mean in means)
        {
            (double x, double y) = layout.At(mean.TempC, mean.HumidityRatio);
            points.Add(new PointF((float)x, (float)y));
        }

        // For a closed loop the first point is repeated. The line then returns to it, and that
        // point's circle is drawn a second time in the same spot.
        if (PsychrometricOverlays.IsClosedLoop(means)) points.Add(points[0]);

        // A single month gets a circle but no line.
        if (points.Count > 1)
        {
            using GraphicsPath polyline = new();
            polyline.AddLines(points.ToArray());
            g.DrawPath(new Pen(text, 1.6f), polyline);
        }

        foreach (PointF point in points)
        {
            // Each marker is filled with the ground colour before its outline is drawn, so the
            // joining line does not show through it.
            g.FillEllipse(ground, point.X - 3.5f, point.Y - 3.5f, 7, 7);
            g.DrawEllipse(new Pen(text, 1.2f), point.X - 3.5f, point.Y - 3.5f, 7, 7);
        }
    }

    static void DrawDensityKey(Graphics g, Font small, RectangleF plot, PsychrometricChart chart, Eto.Drawing.Color faded, Eto.Drawing.Color frame, Eto.Drawing.Color cloud, Eto.Drawing.Color comfort)
    {
        // The key is left out when no cell holds more than one hour, since its scale would have a
        // single value.
        if (chart.MaxBinCount <= 1) return;

        const float swatch = 11f;
        Eto.Drawing.Color fill = chart.Strategies.Count > 0 ? comfort : cloud;
        // The key shows three steps. For a peak of 40 these are 1, 10 and 40, and for a peak of 5
        // they are 1, 2 and 5. The Max(2, …) stops the middle step from repeating 1.
        int[] steps = [1, Math.Max(2, chart.MaxBinCount / 4), chart.MaxBinCount];
        string[] labels = new string[steps.Length];
        float labelWidth = 0;
        for (int i = 0; i < steps.Length; i++)
        {
            labels[i] = steps[i].ToString("N0", CultureInfo.InvariantCulture);
            labelWidth = Math.Max(labelWidth, g.MeasureString(small, labels[i]).Width);
        }

        float width = 4 + (swatch + 2) * steps.Length + labelWidth + 26;
        float height = 11 + small.LineHeight + 6;
        RectangleF box = new(plot.Right - width - 6, plot.Bottom - height - 6, width, height);
        // The key is dropped when it would take more than half of the plot's width or height.
        if (box.Width > plot.Width / 2 || box.Height > plot.Height / 2) return;

        float x = box.X + 4;
        for (int i = 0; i < steps.Length; i++)
        {
            // This uses the same square-root alpha as the cells, so each swatch matches a cell
            // with that many hours.
            double strength = Math.Sqrt(steps[i] / (double)chart.MaxBinCount);
            g.FillRectangle(new Eto.Drawing.Color(fill, (float)(0.22 + 0.68 * strength)), new RectangleF(x, box.Y + 2, swatch, swatch));
            g.DrawRectangle(new Pen(new Eto.Drawing.Color(frame, 0.4f), 1f), new RectangleF(x, box.Y + 2, swatch, swatch));
            x += swatch + 2;
        }

        g.DrawText(small, faded, new PointF(box.X + 4, box.Y + swatch + 3), "1–" + chart.MaxBinCount.ToString("N0", CultureInfo.InvariantCulture) + " h per cell");
    }

    static void DrawReadout(Graphics g, Font small, RectangleF plot, PsychrometricLayout layout, PsychrometricChart chart, PointF cursor, Eto.Drawing.Color ground, Eto.Drawing.Color text, Eto.Drawing.Color faded, Eto.Drawing.Color frame)
    {
        (double tempC, double humidityRatio) = layout.From(cursor.X, cursor.Y);
        double relativeHumidity = Psychrometrics.RelativeHumidityPercent(tempC, humidityRatio);
        // The 1e-9 slack keeps points lying on the saturation curve from counting as above it.
        bool aboveSaturation = humidityRatio > Psychrometrics.HumidityRatio(tempC, 100) + 1e-9;
        CultureInfo culture = CultureInfo.InvariantCulture;

        List<string> lines =
        [
            "Dry bulb " + tempC.ToString("0.0", culture) + " °C",
            aboveSaturation ? "Above saturation" : "Rel. humidity " + relativeHumidity.ToString("0", culture) + " %",
            "Humidity ratio " + (humidityRatio * 1000).ToString("0.0", culture) + " g/kg",
        ];
        // Dew point, wet bulb and enthalpy are shown only at or below saturation.
        if (!aboveSaturation)
        {
            lines.Add("Dew point " + Psychrometrics.DewPointC(tempC, relativeHumidity).ToString("0.0", culture) + " °C");
            lines.Add("Wet bulb " + Psychrometrics.WetBulbC(tempC, relativeHumidity).ToString("0.0", culture) + " °C");
            lines.Add("Enthalpy " + Psychrometrics.Enthalpy(tempC, humidityRatio).ToString("0.0", culture) + " kJ/kg");
        }

        // The hour count and strategy appear only when a bin exists under the pointer.
        PsychrometricBin? under = CellAt(chart, tempC, humidityRatio);
        if (under is not null)
        {
            lines.Add(under.Count.ToString("N0", culture) + " h in this cell");
            if (under.Strategy >= 0 && under.Strategy < chart.Strategies.Count) lines.Add(chart.Strategies[under.Strategy].Name);
        }

        float lineWidth = 0f;
        foreach (string line in lines) lineWidth = Math.Max(lineWidth, g.MeasureString(small, line).Width);
        float width = lineWidth + 14f;
        float height = lines.Count * small.LineHeight + 10f;
        // The flyout opens to the right of the pointer and flips to the left when it would pass
        // the plot's right edge.
        float flyoutX = cursor.X + 14f + width > plot.Right ? cursor.X - 14f - width : cursor.X + 14f;
        // The flyout is first kept above the bottom edge, then below the top. When the plot is
        // shorter than the flyout, the top limit wins.
        float flyoutY = Math.Min(cursor.Y + 12f, plot.Bottom - height - 2);
        flyoutY = Math.Max(flyoutY, plot.Top + 2f);
        RectangleF flyout = new(flyoutX, flyoutY, width, height);
        g.FillRectangle(new Eto.Drawing.Color(ground, 0.94f), flyout);
        g.DrawRectangle(new Pen(new Eto.Drawing.Color(frame, 0.7f), 1f), flyout);
        g.DrawLine(new Pen(new Eto.Drawing.Color(frame, 0.7f), 1f), cursor.X - 5f, cursor.Y, cursor.X + 5f, cursor.Y);
        g.DrawLine(new Pen(new Eto.Drawing.Color(frame, 0.7f), 1f), cursor.X, cursor.Y - 5f, cursor.X, cursor.Y + 5f);

        float lineY = flyout.Y + 5f;
        for (int i = 0; i < lines.Count; i++)
        {
            // Only the first line, the dry-bulb temperature, uses the main text colour.
            g.DrawText(small, i == 0 ? text : faded, new PointF(flyout.X + 7f, lineY), lines[i]);
            lineY += small.LineHeight;
        }
    }

    /// <summary>
    /// Finds a bin by flooring onto the same 1 °C by 0.0005 kg/kg grid used for drawing. A bin
    /// centred at 20.5 °C matches any pointer from 20 °C up to just under 21 °C. The bins are
    /// scanned in order and the first match wins.
    /// </summary>
    static PsychrometricBin? CellAt(PsychrometricChart chart, double tempC, double humidityRatio)
    {
        double dry = Math.Floor(tempC / 1.0);
        double wet = Math.Floor(humidityRatio / 0.0005);
        foreach (PsychrometricBin bin in chart.Bins)
            if (Math.Floor(bin.TempC / 1.0) == dry && Math.Floor(bin.HumidityRatio / 0.0005) == wet)
                return bin;
        return null;
    }

    static void DrawCurve(Graphics g, PsychrometricLayout layout, IReadOnlyList<(double Temp, double Humidity)> points, Eto.Drawing.Color color, float thickness)
    {
        // Points outside the axis range are dropped and the pen is lifted, so a ratio curve that runs
        // off the top of the chart leaves the chart rather than being clamped onto its top edge.
        using Pen pen = new(color, thickness);
        // Starting with the pen up means the first point only sets the start position.
        bool previousInside = false;
        float previousX = 0, previousY = 0;
        foreach ((double tempC, double humidityRatio) in points)
        {
            bool inside = layout.Contains(tempC, humidityRatio);
            (double pixelX, double pixelY) = layout.At(tempC, humidityRatio);
            // A segment is drawn only when both of its ends are inside. A segment that crosses the
            // border is therefore left out entirely, not clipped.
            if (previousInside && inside) g.DrawLine(pen, previousX, previousY, (float)pixelX, (float)pixelY);
            previousInside = inside;
            previousX = (float)pixelX;
            previousY = (float)pixelY;
        }
    }

    /// <summary>
    /// The ring is closed here, so callers pass points without a repeated closing point. The caller
    /// owns the returned path and must dispose of it.
    /// </summary>
    static GraphicsPath ToPath(PsychrometricLayout layout, IReadOnlyList<(double Temp, double Humidity)> ring)
    {
        GraphicsPath path = new();
        PointF[] points = new PointF[ring.Count];
        for (int i = 0; i < ring.Count; i++)
        {
            (double x, double y) = layout.At(ring[i].Temp, ring[i].Humidity);
            points[i] = new PointF((float)x, (float)y);
        }

        path.AddLines(points);
        path.CloseFigure();
        return path;
    }
}

public static class PsychrometricExport
{
    /// <summary>
    /// The ordinary chart export as SVG and PNG. The PNG is rendered on the light palette: it sits on white
    /// wherever it lands, so the dark palette's ink would be invisible and its pale fills washed out against it.
    /// <para>
    /// <paramref name="overlays"/> carries comfort zones and monthly climate onto the export. Null — the
    /// default — leaves the bare export.
    /// </para>
    /// </summary>
    public static ChartExport.Target? Save(PsychrometricChart chart, string folder, string name, PsychrometricOverlays? overlays = null)
    {
        // A null chart writes no files and returns null.
        if (chart is null) return null;
        // The SVG is laid out at 980 by 720 units. The PNG is rendered separately at 1600 by 1100
        // pixels.
        const double Width = 980, Height = 720;
        ChartExport.Target target = ChartExport.For(folder, name, "psychrometric", chart.Filter);

        ChartExport.WriteSvg(target.SvgPath, PsychrometricSvg.Write(chart, Width, Height, null, overlays));
        WritePng(chart, target.PngPath, 1600, 1100, overlays);
        return target;
    }

    /// <summary>Rasterises the chart — <paramref name="overlays"/> as <see cref="Save"/> takes them.</summary>
    public static void WritePng(PsychrometricChart chart, string path, int width, int height, PsychrometricOverlays? overlays = null)
    {
        using Bitmap bitmap = new(width, height, PixelFormat.Format32bppRgba);
        using Graphics g = new(bitmap);
        g.AntiAlias = true;
        // A headless bitmap has no ambient theme to draw against; the light palette sits on white wherever a
        // delivered PNG lands, so the dark variant's ink would be unreadable and its pale fills washed out.
        PsychrometricPalette palette = PsychrometricPalette.Light;
        // The whole bitmap is filled with the palette ground first, so the margins outside the
        // chart are not left transparent.
        g.FillRectangle(PsychrometricPainter.Rgb(palette.Ground), new RectangleF(0, 0, width, height));
        // A 24 px inset on every side keeps the axis labels and the ratio unit inside the image.
        PsychrometricPainter.Paint(g, new RectangleF(24, 24, width - 48, height - 48), chart, palette, overlays: overlays);
        bitmap.Save(path, ImageFormat.Png);
    }
}

/// <summary>
/// One month of the project's climate, aggregated for plotting on the psychrometric chart.
/// </summary>
/// <param name="Month">The month of the year, 1–12.</param>
/// <param name="Label">The month name.</param>
/// <param name="TempC">The mean dry-bulb temperature over the month, in degrees Celsius.</param>
/// <param name="HumidityRatio">The mean humidity ratio over the month, in kilograms per kilogram.</param>
/// <param name="Hours">The climate hours the mean was taken over.</param>
public sealed record MonthlyMean(int Month, string Label, double TempC, double HumidityRatio, int Hours);

/// <summary>
/// One comfort zone to shade on the chart: its name and its outline traced as (dry-bulb °C, humidity ratio
/// kg/kg) points in order. The outline is closed for the fill and outline drawing, so the points are the ring
/// as given without a repeated closing point.
/// </summary>
/// <param name="Label">The comfort zone's name.</param>
/// <param name="Outline">The outline ring as (temperature °C, humidity ratio kg/kg) points, in order.</param>
public sealed record ComfortOverlay(string Label, IReadOnlyList<(double Temp, double Humidity)> Outline);
