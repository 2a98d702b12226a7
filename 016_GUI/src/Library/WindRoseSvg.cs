/*
 * Write builds one SVG string using the same WindRoseLayout geometry as the painter, but with
 * fixed pixel sizes instead of measured fonts. It emits the title (with a filter tspan), grid,
 * stacked wedges, ring labels, compass letters, legend, a table of the most frequent directions
 * and the summary footer. Every number passes through N and every text through Escape. The
 * defaults are 980 × 720 and the light palette.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GUI.Library
{
    /// <summary>
    /// Draws a wind rose as an SVG with real text - the paper-deliverable twin of
    /// <see cref="WindRosePainter"/>, sharing its geometry through <see cref="WindRoseLayout"/>.
    /// </summary>
    public static class WindRoseSvg
    {
        private const double Margin = 46;
        private const double TableWidth = 250;

        public static string Write(WindRose rose, double width = 980, double height = 720,
            PsychrometricPalette palette = null)
        {
            if (rose == null)
            {
                // Unlike the painter, which silently draws nothing, this treats a null rose as an
                // error.
                throw new ArgumentNullException("rose");
            }
            if (palette == null)
            {
                palette = PsychrometricPalette.Light;
            }

            var sb = new StringBuilder();
            double x = Margin;
            double top = 62;
            // The disc box is what is left after the margins, the table and a 16 gap, with at
            // least 120 each way. At 980 × 720 that is 622 × 562, giving a radius of min(622, 562)
            // / 2 − 26 = 255.
            double desired = Math.Max(120, width - Margin * 2 - TableWidth - 16);
            double remaining = Math.Max(120, height - top - 96);
            var layout = new WindRoseLayout(x, top, desired, remaining, rose.MaxFrequency, 26);

            // Width, height and viewBox are equal, so one user unit is one pixel.
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(N(width))
              .Append("\" height=\"").Append(N(height)).Append("\" viewBox=\"0 0 ")
              .Append(N(width)).Append(' ').Append(N(height))
              .Append("\" font-family=\"Segoe UI, Helvetica, Arial, sans-serif\">\n");
            sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"").Append(Hex(palette.Ground)).Append("\"/>\n");
            sb.Append("<text x=\"").Append(N(x)).Append("\" y=\"30\" font-size=\"17\" font-weight=\"600\" fill=\"")
              .Append(Hex(palette.Text)).Append("\">").Append(Escape(rose.Title));
            PsychrometricFilter filter = rose.Filter;
            // The filter label is added only for a filter that covers less than the whole year.
            if (filter != null && !filter.IsWholeYear)
            {
                sb.Append("<tspan font-size=\"13\" font-weight=\"400\" fill=\"").Append(Hex(palette.Faded))
                  .Append("\">  ·  ").Append(Escape(filter.Label)).Append("</tspan>");
            }
            sb.Append("</text>\n");

            // Grid: concentric rings plus a spoke per compass octant.
            foreach (double ring in layout.Rings)
            {
                double r = layout.Radius * ring / layout.RingMax;
                sb.Append("<circle cx=\"").Append(N(layout.CentreX)).Append("\" cy=\"").Append(N(layout.CentreY))
                  .Append("\" r=\"").Append(N(r)).Append("\" fill=\"none\" stroke=\"").Append(Hex(palette.Grid))
                  .Append("\" stroke-width=\"1\"/>\n");
            }
            for (int compass = 0; compass < 360; compass += 45)
            {
                var edge = layout.At(compass, layout.RingMax);
                sb.Append("<line x1=\"").Append(N(layout.CentreX)).Append("\" y1=\"").Append(N(layout.CentreY))
                  .Append("\" x2=\"").Append(N(edge.X)).Append("\" y2=\"").Append(N(edge.Y))
                  .Append("\" stroke=\"").Append(Hex(palette.Grid)).Append("\" stroke-width=\"1\"/>\n");
            }

            // Wedge bands, each filled with its speed bin's colour.
            double sectorWidth = rose.Sectors.Count > 0 ? 360.0 / rose.Sectors.Count : 22.5;
            foreach (WindRoseSector sector in rose.Sectors)
            {
                if (sector.Hours == 0)
                {
                    continue;
                }
                double from = 0;
                for (int b = 0; b < sector.BinHours.Count && b < rose.Bins.Count; b++)
                {
                    if (sector.BinHours[b] == 0)
                    {
                        continue;
                    }
                    // Same stacking as the painter: each band adds that bin's percentage of all
                    // rose hours.
                    double to = from + (rose.Hours > 0 ? 100.0 * sector.BinHours[b] / rose.Hours : 0);
                    sb.Append("<polygon points=\"");
                    foreach (var point in layout.Segment(sector.CentreDegrees, sectorWidth, from, to))
                    {
                        sb.Append(N(point.X)).Append(',').Append(N(point.Y)).Append(' ');
                    }
                    sb.Append("\" fill=\"").Append(Hex(rose.Bins[b].Argb)).Append("\"/>\n");
                    from = to;
                }
            }

            foreach (double ring in layout.Rings)
            {
                var label = layout.RingLabelAt(ring);
                // The label sits 4 right and 3 above the ring point. With paint-order set to
                // stroke, a 3-wide ground-coloured halo is drawn under the glyphs so they read
                // over wedges.
                sb.Append("<text x=\"").Append(N(label.X + 4)).Append("\" y=\"").Append(N(label.Y - 3))
                  .Append("\" font-size=\"11\" fill=\"").Append(Hex(palette.Faded))
                  .Append("\" paint-order=\"stroke\" stroke=\"").Append(Hex(palette.Ground))
                  .Append("\" stroke-width=\"3\">").Append(Escape(WindRoseLayout.RingLabel(ring))).Append("</text>\n");
            }
            foreach (var point in new[] { ("N", 0d), ("E", 90d), ("S", 180d), ("W", 270d) })
            {
                var at = layout.CompassAt(point.Item2, 13);
                // text-anchor middle centres the letter horizontally, and the extra 4 moves the
                // baseline down so the letter sits near the point vertically.
                sb.Append("<text x=\"").Append(N(at.X)).Append("\" y=\"").Append(N(at.Y + 4))
                  .Append("\" font-size=\"13\" font-weight=\"600\" text-anchor=\"middle\" fill=\"")
                  .Append(Hex(palette.Text)).Append("\">").Append(point.Item1).Append("</text>\n");
            }

            // Speed legend under the disc and the compass table beside it.
            double legendX = x;
            // The legend baseline is 22 below the disc box; swatches start 9 above it so they line
            // up with the text.
            double legendY = top + remaining + 22;
            foreach (WindSpeedBin bin in rose.Bins)
            {
                sb.Append("<rect x=\"").Append(N(legendX)).Append("\" y=\"").Append(N(legendY - 9))
                  .Append("\" width=\"10\" height=\"10\" fill=\"").Append(Hex(bin.Argb)).Append("\"/>\n");
                sb.Append("<text x=\"").Append(N(legendX + 15)).Append("\" y=\"").Append(N(legendY))
                  .Append("\" font-size=\"11\" fill=\"").Append(Hex(palette.Faded)).Append("\">")
                  .Append(Escape(bin.Label)).Append("</text>\n");
                // No text measuring here, so the advance guesses 6.2 per character: a 7-character
                // label moves on by 15 + 43.4 + 14 = 72.4. All bins are written, with no stop at
                // the edge.
                legendX += 15 + bin.Label.Length * 6.2 + 14;
            }

            // The table's right edge lands on width − Margin.
            double tableX = width - Margin - TableWidth;
            double tableY = top + 6;
            sb.Append("<text x=\"").Append(N(tableX)).Append("\" y=\"").Append(N(tableY))
              .Append("\" font-size=\"13\" font-weight=\"600\" fill=\"").Append(Hex(palette.Text))
              .Append("\">Most frequent directions</text>\n");
            tableY += 20;
            Row(sb, tableX, tableY, palette.Faded, "Direction", "Freq.", "Mean");
            tableY += 6;
            sb.Append("<line x1=\"").Append(N(tableX)).Append("\" y1=\"").Append(N(tableY))
              .Append("\" x2=\"").Append(N(tableX + TableWidth)).Append("\" y2=\"").Append(N(tableY))
              .Append("\" stroke=\"").Append(Hex(palette.Grid)).Append("\" stroke-width=\"1\"/>\n");
            tableY += 16;

            IReadOnlyList<WindRoseSector> staple = rose.Top(8);
            // Every returned sector gets a row, 18 apart, with no height check.
            foreach (WindRoseSector sector in staple)
            {
                Row(sb, tableX, tableY, palette.Text,
                    string.Format(CultureInfo.InvariantCulture, "{0} · {1:0.#}°", sector.Compass, sector.CentreDegrees),
                    sector.Frequency.ToString("0.00", CultureInfo.InvariantCulture) + " %",
                    sector.MeanSpeed.ToString("0.00", CultureInfo.InvariantCulture) + " m/s");
                tableY += 18;
            }
            if (staple.Count > 0)
            {
                tableY += 6;
                sb.Append("<text x=\"").Append(N(tableX)).Append("\" y=\"").Append(N(tableY))
                  .Append("\" font-size=\"11\" fill=\"").Append(Hex(palette.Faded)).Append("\">")
                  .Append(Escape(string.Format(CultureInfo.InvariantCulture, "Coverage: {0:0.00} %",
                      WindRose.Coverage(staple)))).Append("</text>\n");
            }

            // The summary runs along the bottom, 22 above the lower edge.
            sb.Append("<text x=\"").Append(N(Margin)).Append("\" y=\"").Append(N(height - 22))
              .Append("\" font-size=\"12\" fill=\"").Append(Hex(palette.Faded)).Append("\">")
              .Append(Escape(rose.Summary)).Append("</text>\n");
            sb.Append("</svg>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Direction is left-aligned at x, frequency right-aligned at x + 165, and speed
        /// right-aligned at the table's right edge.
        /// </summary>
        private static void Row(StringBuilder sb, double x, double y, uint colour, string direction,
            string frequency, string speed)
        {
            sb.Append("<text x=\"").Append(N(x)).Append("\" y=\"").Append(N(y)).Append("\" font-size=\"12\" fill=\"")
              .Append(Hex(colour)).Append("\">").Append(Escape(direction)).Append("</text>\n");
            sb.Append("<text x=\"").Append(N(x + 165)).Append("\" y=\"").Append(N(y))
              .Append("\" font-size=\"12\" text-anchor=\"end\" fill=\"").Append(Hex(colour)).Append("\">")
              .Append(Escape(frequency)).Append("</text>\n");
            sb.Append("<text x=\"").Append(N(x + TableWidth)).Append("\" y=\"").Append(N(y))
              .Append("\" font-size=\"12\" text-anchor=\"end\" fill=\"").Append(Hex(colour)).Append("\">")
              .Append(Escape(speed)).Append("</text>\n");
        }

        private static string Hex(uint argb)
        {
            return PsychrometricPalette.Hex(argb);
        }

        private static string N(double v)
        {
            // Invariant culture keeps a dot as the decimal separator whatever the user's locale.
            // "0.##" writes 100 as "100", 12.5 as "12.5" and 3.14159 as "3.14".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
        {
            // Null becomes empty. The ampersand is replaced first so the entities added afterwards
            // are not escaped a second time.
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
