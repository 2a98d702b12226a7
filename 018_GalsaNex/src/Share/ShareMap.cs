using System;

namespace GalsaNex.Share;

/// <summary>
/// A read-only camera fitted to the scene: a uniform scale (so metres are metres
/// in both directions), centred on the footprint.
/// </summary>
public sealed class ShareView
{
    public ShareView(ShareBounds frame, double width, double height, double margin)
    {
        // An empty frame becomes a 2 × 2 m square around the origin, so the scale stays finite.
        if (frame.IsEmpty) frame = new ShareBounds(-1, -1, 0, 1, 1, 0);
        // The floor on width and height stops a degenerate frame, such as a line, from dividing by
        // zero.
        double w = Math.Max(frame.Width, 1e-6), h = Math.Max(frame.Height, 1e-6);
        // The smaller of the two axis scales, so the whole frame fits inside the margins without
        // distortion.
        Scale = Math.Min((width - 2 * margin) / w, (height - 2 * margin) / h);
        CenterX = (frame.MinX + frame.MaxX) / 2.0;
        CenterY = (frame.MinY + frame.MaxY) / 2.0;
        Width = width;
        Height = height;
    }

    public double Scale { get; }
    public double CenterX { get; }
    public double CenterY { get; }
    public double Width { get; }
    public double Height { get; }

    /// <summary>World to pixel. y is flipped: pixel rows run top to bottom.</summary>
    public (double Px, double Py) ToPixel(double x, double y)
        => (Width / 2.0 + (x - CenterX) * Scale, Height / 2.0 - (y - CenterY) * Scale);

    /// <summary>A scale bar length: the largest of 5, 2 or 1 times a power of ten that fits.</summary>
    public double ScaleBarMetres(double maxPixels)
    {
        double metres = maxPixels / Scale;
        // The power of ten at or below the available length: 340 m gives 100.
        double pow = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(metres, 1e-9))));
        // With 340 m available the candidates are 500, 200 and 100, so 200 is returned.
        foreach (double m in new[] { 5, 2, 1 }) if (m * pow <= metres) return m * pow;
        return pow;
    }
}

/// <summary>
/// Renders a pack to a top-down plan raster: the context geometry and the
/// surfaces of the chosen layer, coloured by its legend.
/// </summary>
public static class ShareMap
{
    /// <summary>
    /// Renders one map, plus the north arrow and scale bar when
    /// <paramref name="furniture"/> is set.
    /// </summary>
    public static ShareRaster Render(SharePack pack, ShareLayer layer, int width, int height,
        bool furniture = true)
    {
        // The frame is fitted to the results, while context triangles are clipped against the
        // wider scene bounds.
        var frame = ShareGeometry.ResultBounds(pack);

        // Drawn at twice the output size and halved afterwards, so that the
        // edges come out anti-aliased.
        int ss = 2;
        var big = new ShareRaster(width * ss, height * ss, ShareColor.White);
        // The margin is scaled with the supersampling, so it is 12 px after halving.
        var view = new ShareView(frame, width * ss, height * ss, 12 * ss);
        // Depth testing makes higher triangles win; the 0.01 lift below puts result surfaces above
        // context at the same height.
        big.EnableDepth();

        var sceneBounds = ShareGeometry.BoundsOf(pack);
        foreach (var tri in ShareGeometry.ContextTriangles(pack.Context, sceneBounds))
            Draw(big, view, tri, 0.0);
        if (layer != null)
        {
            var legend = layer.EffectiveLegend;
            foreach (var tri in ShareGeometry.Triangles(layer))
                Draw(big, view, tri, 0.01, legend);

        }
        var r = big.Downsample2x();

        if (furniture)
        {
            // A second view at output size, because the furniture is drawn after downsampling.
            var pv = new ShareView(frame, width, height, 12);
            // The furniture grows by one step for every 400 px of the shorter side, never below 1.
            int fs = Math.Max(1, Math.Min(width, height) / 400);
            DrawNorthArrow(r, width - 30 * fs, 18, fs);
            DrawScaleBar(r, pv, 14, height - 16 - 8 * fs, fs);
        }
        return r;
    }

    /// <summary>One world triangle into the raster, coloured by the legend when it carries values.</summary>
    static void Draw(ShareRaster r, ShareView v, ShareTriangle t, double lift,
        ShareLegend legend = null)
    {
        var p0 = v.ToPixel(t.X0, t.Y0);
        var p1 = v.ToPixel(t.X1, t.Y1);
        var p2 = v.ToPixel(t.X2, t.Y2);

        // Values and legend when both are present: the raster maps each one to
        // its colour, so a categorical legend classes the same value a
        // continuous one interpolates between. The flat colours are the
        // fallback otherwise.
        if (t.HasValues && legend != null)
            r.FillTriangleValues(p0.Px, p0.Py, t.Z0 + lift, p1.Px, p1.Py, t.Z1 + lift,
                p2.Px, p2.Py, t.Z2 + lift, t.V0, t.V1, t.V2, legend.ColorOf);
        else
            r.FillTriangle(p0.Px, p0.Py, t.Z0 + lift, p1.Px, p1.Py, t.Z1 + lift,
                p2.Px, p2.Py, t.Z2 + lift, t.C0, t.C1, t.C2);
    }

    /// <summary>North up; drawn small enough to read, large enough to matter.</summary>
    public static void DrawNorthArrow(ShareRaster r, double x, double y, int scale = 1)
    {

        var dark = new ShareColor(40, 40, 40);
        var light = new ShareColor(120, 120, 120);
        r.FillTriangle(x, y, x - 7 * scale, y + 20 * scale, x, y + 15 * scale, dark, dark, dark);
        r.FillTriangle(x, y, x, y + 15 * scale, x + 7 * scale, y + 20 * scale, light, light, light);
        r.DrawText(x - 2 * scale, y + 24 * scale, "N", dark, scale);
    }

    /// <summary>A bar with end caps and its metre label, on a white patch for legibility.</summary>
    public static void DrawScaleBar(ShareRaster r, ShareView v, double x, double y, int scale = 1)
    {
        double metres = v.ScaleBarMetres(Math.Min(160 * scale, v.Width / 3.0));
        double pixels = metres * v.Scale;
        var ink = new ShareColor(40, 40, 40);
        string label = Label(metres);

        // The white patch spans the bar, the gap and the label, with a margin on each side.
        r.FillRect(x - 3 * scale, y - 6 - 6 * scale, pixels + 6 * scale + 5 * scale +
            ShareRaster.MeasureText(label, scale), 12 + 8 * scale, new ShareColor(255, 255, 255));
        r.FillRect(x, y, pixels, 2 + scale, ink);
        r.FillRect(x, y - 5 * scale, scale, 8 * scale, ink);
        r.FillRect(x + pixels - scale, y - 5 * scale, scale, 8 * scale, ink);
        r.DrawText(x + pixels + 5 * scale, y - 4 * scale, label, ink, scale);
    }

    /// <summary>Metres, or kilometres from 1 km on.</summary>
    public static string Label(double metres)
        => metres >= 1000 ? ShareLegend.FormatValue(metres / 1000) + " km"
                          : ShareLegend.FormatValue(metres) + " m";

    /// <summary>
    /// The pack's own 2D page: a title, the map of the layer, a legend panel and
    /// the citation line.
    /// </summary>
    public static ShareRaster RenderPanel(SharePack pack, ShareLayer layer,
        int width = 1600, int height = 1000)
    {
        // The legend panel takes at most a third of the width, capped at 460 px.
        int panel = Math.Min(460, width / 3);
        int footer = 34;
        int title = 56;
        int mapW = width - panel, mapH = height - title - footer;

        var r = new ShareRaster(width, height, ShareColor.White);
        var ink = new ShareColor(30, 30, 30);
        var muted = new ShareColor(100, 100, 100);

        // Title
        r.DrawText(16, 12, Fit(pack.Title, width - 32, 2), ink, 2);
        string sub = layer == null ? "" : (string.IsNullOrEmpty(layer.Group) ? layer.Name : $"{layer.Group} · {layer.Name}");
        r.DrawText(16, 34, Fit(sub, width - 32, 2), muted, 2);

        // Map
        var map = Render(pack, layer, mapW, mapH);
        // Copied row by row with 3 bytes per pixel, because the map is narrower than the page.
        for (int y = 0; y < mapH; y++)
            Buffer.BlockCopy(map.Pixels, y * mapW * 3, r.Pixels, ((y + title) * width) * 3, mapW * 3);

        // Legend panel
        int px = mapW + 16;
        int py = title + 8;
        var legend = layer?.EffectiveLegend;
        if (legend != null)
        {
            string heading = string.IsNullOrEmpty(legend.Title) ? layer.Name : legend.Title;
            // Units are added only to continuous headings, since class labels carry no units.
            if (!string.IsNullOrEmpty(layer.Units) && legend.Kind == ShareLegendKind.Continuous)
                heading += $" ({layer.Units})";
            r.DrawText(px, py, Fit(heading, panel - 24, 2), ink, 2);
            py += 30;

            if (legend.Kind == ShareLegendKind.Categorical)
            {
                foreach (var cls in legend.Classes)
                {
                    r.FillRect(px, py, 26, 18, cls.Color);
                    r.StrokeRect(px, py, 26, 18, new ShareColor(80, 80, 80));
                    r.DrawText(px + 36, py + 2, Fit(cls.Label, panel - 60, 2), ink, 2);
                    py += 26;
                }
            }
            else
            {
                // A vertical ramp with end ticks, so a value can be read without
                // the map.
                int rampH = 240;
                for (int y = 0; y < rampH; y++)
                    r.FillRect(px, py + y, 26, 1, Ramps.Sample(legend.Stops, 1.0 - (double)y / (rampH - 1)));
                r.StrokeRect(px, py, 26, rampH, new ShareColor(80, 80, 80));
                var ticks = legend.Entries(5);
                for (int i = 0; i < ticks.Count; i++)
                {
                    // Tick 0 lands on the bottom row and the last tick on the top row, matching
                    // the ramp direction.
                    double ty = py + rampH - 1 - (rampH - 1) * (double)i / (ticks.Count - 1);
                    r.FillRect(px + 26, ty, 6, 1, ink);
                    r.DrawText(px + 38, ty - 7, ticks[i].Label, ink, 2);
                }
                py += rampH + 16;
            }

            // KPI summary for a categorical layer: the rows of the pack's table
            // that matches the layer by name and group.
            var kpi = System.Linq.Enumerable.FirstOrDefault(pack.Kpis,
                k => k.LayerName == layer.Name && (k.LayerGroup ?? "") == (layer.Group ?? ""));
            if (kpi != null && legend.Kind == ShareLegendKind.Categorical)
            {
                py += 12;
                r.DrawText(px, py, "Share of area", muted, 2);
                py += 24;
                foreach (var row in kpi.Rows)
                {
                    // Rows that would overrun the footer are dropped rather than drawn over it.
                    if (py > height - footer - 20) break;
                    // The leading part of the class label alone, with the share.
                    string line = row.Count >= 3
                        ? $"{Short(row[0])}  {row[2]}"
                        : string.Join("  ", row);
                    r.DrawText(px, py, Fit(line, panel - 24, 2), ink, 2);
                    py += 22;
                }
            }
        }

        // Footer: citation
        r.FillRect(0, height - footer, width, 1, new ShareColor(210, 210, 210));
        r.DrawText(16, height - footer + 10, Fit(pack.Metadata.CitationLine, width - 32, 2), muted, 2);
        return r;
    }

    /// <summary>
    /// The class letter out of a table label such as 'B2 — Short term — Strolling'
    /// (and of the plain letter a band carries).
    /// </summary>
    static string Short(string classLabel)
    {
        int dash = classLabel.IndexOf(" — ", StringComparison.Ordinal);
        // A dash at index 0 keeps the whole label, so the result is never empty because of a
        // leading dash.
        return dash > 0 ? classLabel.Substring(0, dash) : classLabel;
    }

    /// <summary>Truncates text to fit a pixel width, using the raster's own metric.</summary>
    public static string Fit(string text, int pixels, int scale)
    {
        if (text == null) text = "";
        if (ShareRaster.MeasureText(text, scale) <= pixels) return text;
        // An estimate of about six pixels per character cell at each scale, less three cells for
        // the ellipsis.
        int charCells = Math.Max(0, (pixels / scale + 1) / 6 - 3);
        return text.Substring(0, Math.Min(charCells, text.Length)) + "...";
    }
}
