using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;


namespace GUI.Library
{
  /// <summary>Writes a Givoni chart as a standalone SVG document.</summary>
  public static class PsychrometricSvg
  {
    // ------------------------------------------------------------------
    // Layout (device-independent units; scaled by the host)
    // ------------------------------------------------------------------
    //
    // The margins leave room for the axis captions: "Dry-bulb temperature"
    // at the bottom, "Humidity ratio" at the top, and the legend below.

    private const double MarginLeft = 56;
    /// <summary>
    /// MarginRight leaves room for the humidity-ratio tick labels, which are drawn 6 units right of
    /// the plot edge.
    /// </summary>
    private const double MarginRight = 62;
    private const double MarginTop = 46;

    // One legend cell: colour swatch + name + running hours.
    private const double LegendColumns = 3;
    /// <summary>
    /// Label sizes are estimated from character counts rather than measured, so wide glyphs can
    /// make a label overrun its reserved box.
    /// </summary>
    private const double LabelAdvance = 5.8;     // mean advance per glyph at 10 px
    private const double LabelHeight = 12;       // label height including its halo
    private const double LegendRowHeight = 17;

    /// <summary>Renders the chart as SVG markup.</summary>
    public static string Write(
      PsychrometricChart chart,
      double width = 980,
      double height = 720,
      PsychrometricPalette palette = null,
      PsychrometricOverlays overlays = null)
    {
      // Every later step reads the chart, so a null chart is rejected before any markup is
      // written.
      if (chart == null) throw new ArgumentNullException("chart");

      // A null palette falls back to the light palette, so callers may omit it.
      palette = palette ?? PsychrometricPalette.Light;
      CultureInfo inv = CultureInfo.InvariantCulture;
      StringBuilder sb = new StringBuilder();

      // Legend footprint: up to three columns, every strategy that
      // actually shows, in the original left-to-right order.
      IReadOnlyList<(ClimateStrategy, int)> legend = chart.Legend;
      // Rows are rounded up, so seven legend entries in three columns take three rows. An empty
      // legend takes no rows at all.
      int legendRows = legend.Count == 0
        ? 0
        : (int)Math.Ceiling(legend.Count / LegendColumns);
      // The 44 units cover the gap below the plot and the bottom axis caption. The extra 34 are
      // reserved only when there are hours to report, matching the readout drawn at the end.
      double legendHeight = 44
        + legendRows * LegendRowHeight
        + (chart.Hours > 0 ? 34 : 0); // readout line + provenance line

      double plotX = MarginLeft;
      double plotY = MarginTop;
      // The plot never shrinks below 40 units, even when the requested size is smaller than the
      // margins. In that case the drawing runs past the document edge instead of failing.
      double plotW = Math.Max(40, width - MarginLeft - MarginRight);
      // The height left for the plot is whatever the legend does not take. A long legend on a
      // short document therefore squeezes the plot down to the 40-unit floor.
      double plotH = Math.Max(40, height - MarginTop - legendHeight);

      PsychrometricLayout layout = new PsychrometricLayout(chart, plotX, plotY, plotW, plotH);

      // ---- document -------------------------------------------------
      sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(N(width))
        .Append("\" height=\"").Append(N(height))
        .Append("\" viewBox=\"0 0 ").Append(N(width)).Append(' ').Append(N(height))
        .Append("\" font-family=\"Segoe UI, Helvetica, Arial, sans-serif\">\n");

      sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"")
        .Append(PsychrometricPalette.Hex(palette.Ground)).Append("\"/>\n");

      // Title and, beside it, the label of the active filter. Hidden for the
      // whole year - the title alone is the right caption then.
      sb.Append("<text x=\"").Append(N(plotX)).Append("\" y=\"26\" font-size=\"17\" font-weight=\"600\" fill=\"")
        .Append(PsychrometricPalette.Hex(palette.Text)).Append("\">").Append(Escape(chart.Title));

      PsychrometricFilter filter = chart.Filter;
      // A null filter and the whole-year filter are treated alike: the title stands alone.
      if (filter != null && !filter.IsWholeYear)
      {
        sb.Append("<tspan font-size=\"13\" font-weight=\"400\" fill=\"")
          .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">  ·  ").Append(Escape(filter.Label)).Append("</tspan>");
      }
      sb.Append("</text>\n");

      sb.Append("<rect x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(plotY))
        .Append("\" width=\"").Append(N(plotW)).Append("\" height=\"").Append(N(plotH))
        .Append("\" fill=\"").Append(PsychrometricPalette.Hex(palette.PlotGround)).Append("\"/>\n");

      // ---- grid and labels ------------------------------------------
      int tempStep = (chart.MaxTempC - chart.MinTempC) > 60 ? 10 : 5;
      // The first tick is the smallest multiple of the step at or above the minimum. With a
      // minimum of -7 and a step of 5, ticks start at -5. The 1e-9 slack keeps the maximum itself
      // from being lost to rounding.
      for (double t = Math.Ceiling(chart.MinTempC / tempStep) * tempStep; t <= chart.MaxTempC + 1e-9; t += tempStep)
      {
        double x = layout.At(t, 0).Item1;
        Line(sb, x, plotY, x, plotY + plotH, palette.Grid, 1);
        sb.Append("<text x=\"").Append(N(x)).Append("\" y=\"").Append(N(plotY + plotH + 16))
          .Append("\" font-size=\"11\" text-anchor=\"middle\" fill=\"")
          .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">")
          .Append(t.ToString("0", inv)).Append("</text>\n");
      }

      // coarse humidity grid (every 5 g/kg above 24 g/kg, otherwise every 2)
      double humStep = chart.MaxHumidityRatio > 24 / 1000.0 ? 5 / 1000.0 : 2 / 1000.0;
      // Lines start at one step, not zero, so no line is drawn along the bottom axis. The 1e-12
      // slack keeps the top value from being dropped by floating-point accumulation.
      for (double w = humStep; w <= chart.MaxHumidityRatio + 1e-12; w += humStep)
      {
        double y = layout.At(chart.MinTempC, w).Item2;
        Line(sb, plotX, y, plotX + plotW, y, palette.Grid, 1);
        sb.Append("<text x=\"").Append(N(plotX + plotW + 6)).Append("\" y=\"").Append(N(y + 4))
          .Append("\" font-size=\"11\" fill=\"")
          .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">")
          .Append((w * 1000).ToString("0.#", inv)).Append("</text>\n");
      }

      // relative humidity curves
      for (int i = 0; i < chart.RhLines.Count; i++)
      {
        string d = Path(layout, chart.RhLines[i]);
        // A curve that lies wholly outside the plot yields an empty path and is not written.
        if (d.Length == 0) continue;
        // Only the last curve in the list is drawn heavier and in the frame colour.
        bool strong = i == chart.RhLines.Count - 1;
        sb.Append("<path d=\"").Append(d).Append("\" fill=\"none\" stroke=\"")
          .Append(PsychrometricPalette.Hex(strong ? palette.Frame : palette.Grid))
          .Append("\" stroke-width=\"").Append(strong ? "1.6" : "1").Append("\"/>\n");
      }

      // ---- comparison overlays: comfort zones, monthly means ----------
      // After the grid so they sit on top of it, before the labels.
      Overlays(sb, layout, overlays, palette);

      // The top axis caption is reserved before the labels are placed, so no
      // label can run over it.
      const string humidityCaption = "Humidity ratio [g/kg]";
      // The box for the reserved caption matches the right-aligned caption written near the end:
      // it ends 8 units from the right edge and sits just above the plot. The index -1 marks it as
      // something other than a real curve label.
      CurveLabels.Placed[] reserved =
        {
          new CurveLabels.Placed(-1, width - 8 - LabelAdvance * humidityCaption.Length,
                                 plotY - 8 - LabelHeight,
                                 LabelAdvance * humidityCaption.Length, LabelHeight)
        };

      IReadOnlyList<PsychrometricOverlays.PlacedLabel> textLabels;
      IReadOnlyList<CurveLabels.Placed> curveLabels;
      (textLabels, curveLabels) = PsychrometricOverlays.PlaceAllLabels(
        chart, layout, overlays,
        text => (text.Length * LabelAdvance, LabelHeight),
        reserved);

      // Each label is drawn over a translucent ground-coloured box so it
      // stays readable over the grid and curves.
      foreach (PsychrometricOverlays.PlacedLabel l in textLabels)
      {
        sb.Append("<rect x=\"").Append(N(l.X - 2)).Append("\" y=\"").Append(N(l.Y))
          .Append("\" width=\"").Append(N(l.Width + 4)).Append("\" height=\"").Append(N(LabelHeight))
          .Append("\" fill=\"").Append(PsychrometricPalette.Hex(palette.Ground)).Append("\" fill-opacity=\"0.72\"/>\n");
        sb.Append("<text x=\"").Append(N(l.X)).Append("\" y=\"").Append(N(l.Y + LabelHeight - 3))
          .Append("\" font-size=\"10\" fill=\"")
          .Append(PsychrometricPalette.Hex(l.IsZone ? palette.Faded : palette.Text)).Append("\">")
          .Append(Escape(l.Text)).Append("</text>\n");
      }
      foreach (CurveLabels.Placed p in curveLabels)
      {
        sb.Append("<rect x=\"").Append(N(p.X - 2)).Append("\" y=\"").Append(N(p.Y))
          .Append("\" width=\"").Append(N(p.Width + 4)).Append("\" height=\"").Append(N(LabelHeight))
          .Append("\" fill=\"").Append(PsychrometricPalette.Hex(palette.Ground)).Append("\" fill-opacity=\"0.72\"/>\n");
        sb.Append("<text x=\"").Append(N(p.X)).Append("\" y=\"").Append(N(p.Y + LabelHeight - 3))
          .Append("\" font-size=\"10\" fill=\"")
          .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">")
          .Append(Escape(chart.RhLabels[p.Index])).Append("</text>\n");
      }

      // The first strategy's colour doubles as the comfort hue. With no strategies the palette
      // accent is used instead.
      uint hue = chart.Strategies.Count > 0 ? chart.Strategies[0].Argb : palette.Accent;
      // Fewer than three vertices cannot enclose an area, so the fill is skipped.
      if (chart.Comfort.Count > 2)
      {
        // A light fill of the comfort zone behind the cells.
        sb.Append("<path d=\"").Append(Path(layout, chart.Comfort)).Append(" Z\" fill=\"")
          .Append(PsychrometricPalette.Hex(hue)).Append("\" fill-opacity=\"0.13\" stroke=\"none\"/>\n");
      }

      // ---- binned hours ---------------------------------------------
      // One solid square per cell, alpha scaled by sqrt(count / max) so the
      // busiest cells read as density rather than going flat. Cells whose
      // centre lies outside the plot are skipped.
      (double, double) cell = layout.Cell(1.0, 0.0005);
      // The cell is one degree wide and half a gram per kilogram tall. The offsets of 0.5 and
      // 0.00025 below are half of those sizes, centring each square on its bin.
      double cw = cell.Item1;
      double ch = cell.Item2;

      sb.Append("<g shape-rendering=\"crispEdges\">\n");
      foreach (PsychrometricBin bin in chart.Bins)
      {
        // Whole bins are dropped when their centre is off the plot, so partly visible edge cells
        // are not drawn.
        if (!layout.Contains(bin.TempC, bin.HumidityRatio)) continue;
        // The cell's left edge and upper humidity edge.
        (double, double) at = layout.At(
          bin.TempC - 0.5,
          bin.HumidityRatio + 0.00025);
        double px = at.Item1;
        double py = at.Item2;
        // Take a bin of 25 hours when the largest bin holds 100. The square root of one quarter is
        // 0.5, which gives an opacity of 0.22 + 0.68 × 0.5 = 0.56. Opacity always stays between
        // 0.22 and 0.9.
        double share = chart.MaxBinCount > 0
          ? Math.Sqrt(bin.Count / (double)chart.MaxBinCount) : 0;
        // A strategy index outside the list falls back to the neutral cloud colour, so a bad index
        // never throws.
        uint fill = bin.Strategy >= 0 && bin.Strategy < chart.Strategies.Count
          ? chart.Strategies[bin.Strategy].Argb : palette.Cloud;
        sb.Append("<rect class=\"cell\" x=\"").Append(N(px)).Append("\" y=\"").Append(N(py))
          .Append("\" width=\"").Append(N(Math.Max(1, cw))).Append("\" height=\"").Append(N(Math.Max(1, ch)))
          .Append("\" fill=\"").Append(PsychrometricPalette.Hex(fill))
          .Append("\" fill-opacity=\"").Append(N(0.22 + 0.68 * share)).Append("\"/>\n");
      }
      sb.Append("</g>\n");

      // saturation curve drawn over the cells so it always reads
      string sat = Path(layout, chart.Saturation);
      if (sat.Length > 0)
        sb.Append("<path d=\"").Append(sat).Append("\" fill=\"none\" stroke=\"")
          .Append(PsychrometricPalette.Hex(palette.Frame)).Append("\" stroke-width=\"1.6\"/>\n");

      // The comfort outline sits over the cells too, so dense hours inside
      // the boundary cannot bury it.
      if (chart.Comfort.Count > 2)
        sb.Append("<path d=\"").Append(Path(layout, chart.Comfort))
          .Append(" Z\" fill=\"none\" stroke=\"")
          .Append(PsychrometricPalette.Hex(hue))
          .Append("\" stroke-opacity=\"0.9\" stroke-width=\"1.4\"/>\n");

      sb.Append("<rect x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(plotY))
        .Append("\" width=\"").Append(N(plotW)).Append("\" height=\"").Append(N(plotH))
        .Append("\" fill=\"none\" stroke=\"")
        .Append(PsychrometricPalette.Hex(palette.Frame)).Append("\" stroke-width=\"1\"/>\n");

      // Density key in the bottom-right corner of the plot: three squares at
      // the same alpha ramp the cells use.
      DensityKey(sb, chart, palette, hue, plotX + plotW, plotY + plotH);

      // Axis captions, once at the end of each axis.
      sb.Append("<text x=\"").Append(N(plotX + plotW)).Append("\" y=\"").Append(N(plotY + plotH + 32))
        .Append("\" font-size=\"11\" text-anchor=\"end\" fill=\"")
        .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">Dry-bulb temperature [°C]</text>\n");
      sb.Append("<text x=\"").Append(N(width - 8)).Append("\" y=\"")
        .Append(N(plotY - 8))
        .Append("\" font-size=\"11\" text-anchor=\"end\" fill=\"")
        .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">Humidity ratio [g/kg]</text>\n");

      // ---- legend ----------------------------------------------------
      double legendTop = plotY + plotH + MarginTop;
      double col = plotW / LegendColumns;
      for (int i = 0; i < legend.Count; i++)
      {
        double x = plotX + (i % (int)LegendColumns) * col;
        double yy = legendTop + (i / (int)LegendColumns) * LegendRowHeight;
        sb.Append("<rect x=\"").Append(N(x)).Append("\" y=\"").Append(N(yy - 8))
          .Append("\" width=\"10\" height=\"10\" fill=\"")
          .Append(PsychrometricPalette.Hex(legend[i].Item1.Argb)).Append("\"/>\n");
        sb.Append("<text x=\"").Append(N(x + 15)).Append("\" y=\"").Append(N(yy))
          .Append("\" font-size=\"11\" fill=\"")
          .Append(PsychrometricPalette.Hex(legend[i].Item1.Passive ? palette.Text : palette.Faded)).Append("\">")
          .Append(Escape(legend[i].Item1.Name)).Append(' ')
          .Append(legend[i].Item2.ToString("N0", inv)).Append(" h</text>\n");
      }

      if (chart.Hours > 0)
      {
        // This line sits one label height below the last legend row. The two text lines it starts
        // fit inside the 34 units reserved earlier.
        double ry = legendTop + legendRows * LegendRowHeight + LabelHeight;
        sb.Append("<text x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(ry))
          .Append("\" font-size=\"11\" fill=\"")
          .Append(PsychrometricPalette.Hex(palette.Text)).Append("\">")
          .Append(Escape(string.Format(inv,
            "{0:N0} h plotted · comfort {1:0.0} % · passive strategies reach a further {2:0.0} % · {3:0.0} % needs a mechanical system",
            chart.Hours, chart.ComfortPercent,
            100.0 * chart.PassiveHours / chart.Hours,
            100.0 * chart.MechanicalHours / chart.Hours)))
          .Append("</text>\n");
        sb.Append("<text x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(ry + LegendRowHeight - 2))
          .Append("\" font-size=\"10\" fill=\"")
          .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">")
          .Append(Escape("Zones after Givoni, Comfort, climate analysis and building design guidelines (Energy and Buildings 18, 1992), developed-country boundaries. Screening only."))
          .Append("</text>\n");
      }

      sb.Append("</svg>\n");
      return sb.ToString();
    }

    private static void DensityKey(
      StringBuilder sb, PsychrometricChart chart,
      PsychrometricPalette palette, uint hue,
      double plotRight, double plotBottom)
    {
      // Counts of zero or one would put all three squares at the same opacity, so the key is left
      // out.
      if (chart.MaxBinCount <= 1) return; // one distinct count is no scale

      CultureInfo inv = CultureInfo.InvariantCulture;
      // The middle square never shows a count below 2. For a largest count of 3, the middle count
      // is max(2, 0) = 2.
      int[] counts = { 1, Math.Max(2, chart.MaxBinCount / 4), chart.MaxBinCount };
      string caption = "1–" + chart.MaxBinCount.ToString("N0", inv) + " h per cell";

      // The three squares are 14 units apart and end 8 units from the plot's right edge.
      double x = plotRight - 8 - counts.Length * 14;
      double y = plotBottom - 34;
      for (int i = 0; i < counts.Length; i++)
      {
        double share = Math.Sqrt(counts[i] / (double)chart.MaxBinCount);
        sb.Append("<rect x=\"").Append(N(x + i * 14)).Append("\" y=\"").Append(N(y))
          .Append("\" width=\"12\" height=\"12\" fill=\"").Append(PsychrometricPalette.Hex(hue))
          .Append("\" fill-opacity=\"").Append(N(0.22 + 0.68 * share)).Append("\"/>\n");
      }
      sb.Append("<text x=\"").Append(N(plotRight - 8)).Append("\" y=\"").Append(N(y + 26))
        .Append("\" font-size=\"10\" text-anchor=\"end\" fill=\"")
        .Append(PsychrometricPalette.Hex(palette.Faded)).Append("\">").Append(caption).Append("</text>\n");
    }

    private static string Path(PsychrometricLayout layout, IReadOnlyList<(double, double)> points)
    {
      StringBuilder sb = new StringBuilder();
      bool pen = false;
      foreach ((double, double) p in points)
      {
        // Vertices outside the plot are skipped and the pen is lifted; the
        // next vertex inside starts a new subpath.
        if (!layout.Contains(p.Item1, p.Item2)) { pen = false; continue; }

        (double, double) xy = layout.At(p.Item1, p.Item2);
        // Only the first subpath opens with a bare "M". Each later one is separated from the path
        // before it by a space.
        sb.Append(pen ? " L " : (sb.Length > 0 ? " M " : "M "))
          .Append(N(xy.Item1)).Append(' ').Append(N(xy.Item2));
        pen = true;
      }
      return sb.ToString();
    }

    /// <summary>Everything the comparison overlays add to the chart.</summary>
    private static void Overlays(
      StringBuilder sb, PsychrometricLayout layout,
      PsychrometricOverlays overlays, PsychrometricPalette palette)
    {
      if (overlays == null || overlays.IsEmpty) return;

      // Zones behind the monthly path, so the path stays on top.
      if (overlays.ComfortZones != null)
      {
        foreach (ComfortOverlay zone in overlays.ComfortZones)
        {
          // Null zones and outlines with fewer than three vertices are skipped one by one rather
          // than ending the loop.
          if (zone?.Outline == null || zone.Outline.Count < 3) continue;
          sb.Append("<path d=\"").Append(Path(layout, zone.Outline)).Append(" Z\" fill=\"")
            .Append(PsychrometricPalette.Hex(palette.Frame))
            .Append("\" fill-opacity=\"0.06\" stroke=\"")
            .Append(PsychrometricPalette.Hex(palette.Frame))
            .Append("\" stroke-width=\"1.2\"/>\n");
        }
      }

      IReadOnlyList<MonthlyMean> monthly = overlays.Monthly;
      // With no monthly means, nothing is drawn after the zones.
      if (monthly == null || monthly.Count <= 0) return;

      // The monthly path is closed only when the means form a closed loop.
      sb.Append("<path fill=\"none\" stroke=\"").Append(PsychrometricPalette.Hex(palette.Text))
        .Append("\" stroke-width=\"1.6\" d=\"");
      // Unlike Path, the monthly points are not clipped to the plot, so a mean outside the axes
      // draws beyond the frame.
      for (int i = 0; i < monthly.Count; i++)
      {
        (double x, double y) = layout.At(monthly[i].TempC, monthly[i].HumidityRatio);
        sb.Append(i == 0 ? "M " : " L ").Append(N(x)).Append(' ').Append(N(y));
      }
      if (PsychrometricOverlays.IsClosedLoop(monthly)) sb.Append(" Z");
      sb.Append("\"/>\n");

      foreach (MonthlyMean m in monthly)
      {
        (double mx, double my) = layout.At(m.TempC, m.HumidityRatio);
        sb.Append("<circle cx=\"").Append(N(mx)).Append("\" cy=\"").Append(N(my))
          .Append("\" r=\"3.5\" fill=\"").Append(PsychrometricPalette.Hex(palette.Ground))
          .Append("\" stroke=\"").Append(PsychrometricPalette.Hex(palette.Text))
          .Append("\" stroke-width=\"1.2\"/>\n");
      }
    }

    private static void Line(StringBuilder sb, double x1, double y1, double x2, double y2, uint colour, double width)
    {
      sb.Append("<line x1=\"").Append(N(x1)).Append("\" y1=\"").Append(N(y1))
        .Append("\" x2=\"").Append(N(x2)).Append("\" y2=\"").Append(N(y2))
        .Append("\" stroke=\"").Append(PsychrometricPalette.Hex(colour))
        .Append("\" stroke-width=\"").Append(N(width)).Append("\"/>\n");
    }

    /// <summary>
    /// The invariant culture keeps the decimal point a dot whatever the user's locale, because SVG
    /// numbers require it. Values are rounded to two decimals.
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null string becomes empty. The ampersand must be replaced first, or the entities added
    /// afterwards would be escaped a second time.
    /// </summary>
    private static string Escape(string s) => (s ?? "")
      .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
  }
}
