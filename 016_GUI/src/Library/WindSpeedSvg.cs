/*
 * Builds a complete SVG document as a string for one wind-speed distribution, with every pixel
 * position taken from a WindSpeedLayout built from the distribution's largest plotted speed and
 * frequency. Write appends elements in painting order: background, title, plot area, grid and tick
 * labels, calm band, bars, fitted curve with its marks, captions, frame, axis titles and summary.
 * Later elements paint over earlier ones, so this order decides what stays visible. All numbers
 * are written with the invariant culture so the decimal separator is always a dot.
 */
using System;
using System.Globalization;
using System.Text;

namespace GUI.Library
{
  /// <summary>
  /// Static SVG for a wind-speed distribution: frequency up the y-axis, speed along the x-axis,
  /// one bar per speed bin, with the fitted curve and its mode and peak-energy speeds marked.
  /// </summary>
  public static class WindSpeedSvg
  {
    /// <summary>
    /// The margins reserve room around the plot: the left one for the right-aligned frequency
    /// labels, the bottom one for speed labels (plot bottom + 16), the axis titles (+34) and the
    /// summary line (height − 22).
    /// </summary>
    private const double MarginLeft = 70;
    private const double MarginRight = 40;
    private const double MarginTop = 60;
    private const double MarginBottom = 96;

    public static string Write(
      WindSpeedDistribution distribution,
      double width = 980,
      double height = 620,
      PsychrometricPalette palette = null)
    {
      if (distribution == null)
        throw new ArgumentNullException(nameof(distribution));

      if (palette == null)
        palette = PsychrometricPalette.Light;

      var inv = CultureInfo.InvariantCulture;
      var sb = new StringBuilder();

      double plotX = MarginLeft;
      double plotY = MarginTop;
      // The plot keeps at least 80 px even when the margins leave less; e.g. width 100 gives 100 −
      // 70 − 40 = −10, so 80 is used.
      double plotW = Math.Max(80, width - MarginLeft - MarginRight);
      double plotH = Math.Max(80, height - MarginTop - MarginBottom);

      var layout = new WindSpeedLayout(plotX, plotY, plotW, plotH, distribution.MaxPlottedSpeed, distribution.MaxFrequency);

      sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(N(width))
        .Append("\" height=\"").Append(N(height))
        .Append("\" viewBox=\"0 0 ").Append(N(width)).Append(' ').Append(N(height))
        .Append("\" font-family=\"Segoe UI, Helvetica, Arial, sans-serif\">\n");

      sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"").Append(Hex(palette.Ground)).Append("\"/>\n");

      sb.Append("<text x=\"").Append(N(plotX)).Append("\" y=\"30\" font-size=\"17\" font-weight=\"600\" fill=\"")
        .Append(Hex(palette.Text)).Append("\">").Append(Escape(distribution.Title));

      var filter = distribution.Filter;
      // The filter label only appears when a filter exists and covers less than the whole year; as
      // a tspan it continues the title's line in a smaller, lighter font.
      if (filter != null && !filter.IsWholeYear)
        sb.Append("<tspan font-size=\"13\" font-weight=\"400\" fill=\"").Append(Hex(palette.Faded))
          .Append("\">  ·  ").Append(Escape(filter.Label)).Append("</tspan>");

      sb.Append("</text>\n");

      // The plot area.
      sb.Append("<rect x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(plotY)).Append("\" width=\"").Append(N(plotW))
        .Append("\" height=\"").Append(N(plotH)).Append("\" fill=\"").Append(Hex(palette.PlotGround)).Append("\"/>\n");

      // Frequency grid and its labels.
      foreach (double f in layout.FrequencyTicks)
      {
        // Only the y position of each frequency tick is needed, so the speed passed is 0 and x is
        // discarded.
        var (_, y) = layout.At(0, f);
        Line(sb, plotX, y, plotX + plotW, y, palette.Grid, 1);
        sb.Append("<text x=\"").Append(N(plotX - 8)).Append("\" y=\"").Append(N(y + 4))
          .Append("\" font-size=\"11\" text-anchor=\"end\" fill=\"").Append(Hex(palette.Faded)).Append("\">")
          .Append(Escape(WindSpeedLayout.FrequencyLabel(f))).Append("</text>\n");
      }

      // Speed ticks along the bottom.
      foreach (double s in layout.SpeedTicks)
      {
        var (x, _) = layout.At(s, 0);
        Line(sb, x, plotY, x, plotY + plotH, palette.Grid, 1);
        sb.Append("<text x=\"").Append(N(x)).Append("\" y=\"").Append(N(plotY + plotH + 16))
          .Append("\" font-size=\"11\" text-anchor=\"middle\" fill=\"").Append(Hex(palette.Faded)).Append("\">")
          .Append(s.ToString("0", inv)).Append("</text>\n");
      }

      // The calm band: its hours are real and must be seen, but they have no speed.
      if (distribution.CalmHours > 0)
      {
        // The band runs from speed 0 to 0.5 across the full frequency range; y0 is taken at the
        // top frequency and y1 at zero, so y1 − y0 is the band's height.
        var (x0, y0) = layout.At(0, layout.MaxFrequency);
        var (x1, y1) = layout.At(0.5, 0);
        sb.Append("<rect x=\"").Append(N(x0)).Append("\" y=\"").Append(N(y0)).Append("\" width=\"")
          .Append(N(x1 - x0)).Append("\" height=\"").Append(N(y1 - y0))
          .Append("\" fill=\"").Append(Hex(palette.Frame)).Append("\" fill-opacity=\"0.07\"/>\n");
      }

      // The bars.
      foreach (var bar in distribution.Bars)
      {
        // Bins with no hours produce no rect at all.
        if (bar.Hours == 0)
          continue;

        var (x, y, w, h) = layout.Bar(bar);
        // Taking 1 px off each width leaves a gap between neighbouring bars, and the 0.5 floor
        // keeps narrow bars visible; e.g. w = 1.2 gives 0.2, so 0.5 is written.
        sb.Append("<rect x=\"").Append(N(x)).Append("\" y=\"").Append(N(y)).Append("\" width=\"")
          .Append(N(Math.Max(0.5, w - 1))).Append("\" height=\"").Append(N(h))
          .Append("\" fill=\"").Append(Hex(WindRose.DefaultBins[2].Argb))
          .Append("\" fill-opacity=\"0.85\"/>\n");
      }

      // The fitted curve, with its mode and peak-energy speeds marked.
      if (distribution.HasFit)
      {
        sb.Append("<path fill=\"none\" stroke=\"#C4452F\" stroke-width=\"2\" d=\"");
        bool first = true;
        // The first point opens the path with M and every later point extends it with L.
        foreach (var (x, y) in layout.Curve(distribution, 180))
        {
          sb.Append(first ? "M " : " L ").Append(N(x)).Append(' ').Append(N(y));
          first = false;
        }
        sb.Append("\"/>\n");

        // Both marks use the curve's colour, dashed, so they read as part of the fit.
        Mark(sb, layout, plotY, plotH, distribution.ModeSpeed);
        Mark(sb, layout, plotY, plotH, distribution.PeakEnergySpeed);
      }

      // The fit's statistics, placed on the chart.
      foreach (var caption in layout.PlaceCaptions(
        distribution,
        plotY,
        t => (t.Length * 6.2, 13)))
      {
        // PlaceCaptions is given a size estimate of 6.2 px per character by 13 px, so a
        // 20-character caption counts as 124 × 13; the stroke in the plot colour is painted
        // beneath the fill, which keeps text readable over bars and grid.
        sb.Append("<text x=\"").Append(N(caption.X)).Append("\" y=\"").Append(N(caption.Y + 10))
          .Append("\" font-size=\"11\" fill=\"").Append(Hex(palette.Faded)).Append("\" paint-order=\"stroke\" stroke=\"")
          .Append(Hex(palette.PlotGround)).Append("\" stroke-width=\"3\">").Append(Escape(caption.Text)).Append("</text>\n");
      }

      // The frame is drawn after the contents so its stroke lies over the bar and grid edges.
      sb.Append("<rect x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(plotY)).Append("\" width=\"").Append(N(plotW))
        .Append("\" height=\"").Append(N(plotH)).Append("\" fill=\"none\" stroke=\"").Append(Hex(palette.Frame))
        .Append("\" stroke-width=\"1\"/>\n");

      sb.Append("<text x=\"").Append(N(plotX + plotW)).Append("\" y=\"").Append(N(plotY + plotH + 34))
        .Append("\" font-size=\"12\" text-anchor=\"end\" fill=\"").Append(Hex(palette.Faded)).Append("\">Wind speed [m/s]</text>\n");

      // The fixed 1.0 prints as "1", and N0 groups thousands, e.g. 8760 hours shows as "8,760".
      sb.Append("<text x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(plotY + plotH + 34))
        .Append("\" font-size=\"12\" fill=\"").Append(Hex(palette.Faded)).Append("\">")
        .Append(Escape(string.Format(inv, "Hours per {0:0.#} m/s bin, % of {1:N0} h", 1.0, distribution.Hours)))
        .Append("</text>\n");

      var summary = distribution.Summary;

      sb.Append("<text x=\"").Append(N(plotX)).Append("\" y=\"").Append(N(height - 22))
        .Append("\" font-size=\"12\" fill=\"").Append(Hex(palette.Faded)).Append("\">")
        .Append(Escape(summary))
        .Append("</text>\n");

      sb.Append("</svg>\n");
      return sb.ToString();
    }

    private static void Mark(StringBuilder sb, WindSpeedLayout layout, double plotY, double plotH, double speed)
    {
      // A missing (NaN), non-positive or off-scale speed draws nothing, so a fit without that
      // value leaves no mark.
      if (double.IsNaN(speed) || speed <= 0 || speed > layout.MaxSpeed)
        return;

      var (x, _) = layout.At(speed, 0);
      sb.Append("<line x1=\"").Append(N(x)).Append("\" y1=\"").Append(N(plotY + 2))
        .Append("\" x2=\"").Append(N(x)).Append("\" y2=\"").Append(N(plotY + plotH))
        .Append("\" stroke=\"#C4452F\" stroke-opacity=\"0.55\" stroke-width=\"1\" stroke-dasharray=\"4 3\"/>\n");
    }

    /// <summary>
    /// Draws a single stroked line with the given palette colour and width.
    /// </summary>
    private static void Line(StringBuilder sb, double x1, double y1, double x2, double y2, uint colour, double width)
    {
      sb.Append("<line x1=\"").Append(N(x1)).Append("\" y1=\"").Append(N(y1))
        .Append("\" x2=\"").Append(N(x2)).Append("\" y2=\"").Append(N(y2))
        .Append("\" stroke=\"").Append(Hex(colour)).Append("\" stroke-width=\"").Append(N(width)).Append("\"/>\n");
    }

    private static string Hex(uint argb) => PsychrometricPalette.Hex(argb);
    /// <summary>
    /// Writes at most two decimals and drops trailing zeros, e.g. 70.5 gives "70.5" and 3.14159
    /// gives "3.14".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty text, and &amp; is replaced first so the entities added by the later
    /// replacements are not escaped again.
    /// </summary>
    private static string Escape(string s) => (s ?? "")
      .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
  }
}
