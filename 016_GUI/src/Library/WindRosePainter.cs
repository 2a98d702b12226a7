/*
 * Paint picks its colours first: system colours when no palette is given, otherwise the palette's
 * entries. It then splits the area into a disc column, a legend strip along the bottom and, on
 * wide areas, a table column. A WindRoseLayout built from the disc column supplies every polar
 * position. Grid, stacked wedges, ring labels, compass letters, legend and table are drawn in that
 * order, with the hover readout last so it sits on top. DrawTable, DrawReadout and DrawRight are
 * helpers reached only from Paint, and nothing is kept between calls.
 */
using System.Collections.Generic;
using System.Globalization;
using Eto.Drawing;

namespace GUI.Library
{
    /// <summary>
    /// Paints a wind rose onto any graphics context - the screen <see cref="WindRoseDrawable"/>
    /// and the raster export share it, which is what keeps the two views the same picture.
    /// </summary>
    public static class WindRosePainter
    {
        /// <summary>
        /// Delegates to PsychrometricPainter.Rgb so both charts turn palette values into colours
        /// the same way.
        /// </summary>
        public static Color Rgb(uint argb)
        {
            return PsychrometricPainter.Rgb(argb);
        }

        public static void Paint(Graphics g, RectangleF area, WindRose rose, PsychrometricPalette palette = null,
            PointF? cursor = null)
        {
            // An area under 80 in either direction draws nothing at all, not even the grid.
            if (rose == null || area.Width < 80 || area.Height < 80)
            {
                return;
            }
            Font small = SystemFonts.Default(SystemFonts.Default().Size - 1);
            Font bold = SystemFonts.Bold(small.Size);
            Color text = palette == null ? SystemColors.ControlText : Rgb(palette.Text);
            Color faded = palette == null
                ? Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.55f) : Rgb(palette.Faded);
            Color grid = palette == null
                ? Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.18f) : Rgb(palette.Grid);
            Color frame = palette == null
                ? Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.35f) : Rgb(palette.Frame);
            Color ground = palette == null ? SystemColors.ControlBackground : Rgb(palette.Ground);

            // Wide panels give the table its own column; a narrow panel drops it.
            float tableWidth = area.Width >= 520 ? System.Math.Min(232, area.Width * 0.34f) : 0;
            // Height kept free under the disc for the speed legend: one small line plus 8.
            float bins = small.LineHeight + 8;
            // At 800 wide the table takes min(232, 272) = 232, leaving 800 − 232 − 12 = 556 for
            // the disc; at 500 wide there is no table and the disc gets the full width.
            var inner = new RectangleF(
                area.X,
                area.Y,
                area.Width - tableWidth - (tableWidth > 0 ? 12 : 0),
                area.Height - bins);

            // Clearance for the compass points, which sit just past the outer ring.
            float inset = bold.LineHeight / 2 + 6;
            // The layout reserves bold line height + 8 between the outer ring and the box edge.
            // The compass letters are drawn only `inset` (half a line + 6) past the ring, so they
            // stay inside that margin.
            var layout = new WindRoseLayout(inner.X, inner.Y, inner.Width, inner.Height, rose.MaxFrequency,
                bold.LineHeight + 8);

            // Polar grid: rings at half and full scale and a spoke every 45 degrees.
            for (int i = 0; i < layout.Rings.Count; i++)
            {
                // Rings hold RingMax / 2 and RingMax, so this gives half and full radius.
                float r = (float)(layout.Radius * layout.Rings[i] / layout.RingMax);
                g.DrawEllipse(new Pen(grid, 1f),
                    (float)layout.CentreX - r, (float)layout.CentreY - r, r * 2, r * 2);
            }
            // Eight spokes, at 0, 45, …, 315 degrees, each reaching the outer ring.
            for (int compass = 0; compass < 360; compass += 45)
            {
                var edge = layout.At(compass, layout.RingMax);
                g.DrawLine(new Pen(grid, 1f), (float)layout.CentreX, (float)layout.CentreY, (float)edge.X, (float)edge.Y);
            }

            // Sectors: concentric wedge bands, inner speed bin first. All of this in view space.
            double sectorWidth = rose.Sectors.Count > 0 ? 360.0 / rose.Sectors.Count : 22.5;
            foreach (WindRoseSector sector in rose.Sectors)
            {
                if (sector.Hours == 0)
                {
                    continue;
                }
                double from = 0;
                // Bounding the loop by both counts keeps a sector with more bin entries than the
                // rose has bins from indexing past the bin list.
                for (int b = 0; b < sector.BinHours.Count && b < rose.Bins.Count; b++)
                {
                    if (sector.BinHours[b] == 0)
                    {
                        continue;
                    }
                    // Each band adds that bin's share of all rose hours, in percent. For 8760
                    // hours, a bin with 438 hours spans 0 to 5 and a following bin with 219 hours
                    // spans 5 to 7.5. Skipped zero bins do not advance `from`.
                    double to = from + (rose.Hours > 0 ? 100.0 * sector.BinHours[b] / rose.Hours : 0);
                    var wedge = new GraphicsPath();
                    // With four steps the outline has ten points, five along the outer arc and
                    // five back along the inner one. It spans 90% of the sector width, which
                    // leaves a gap between neighbouring wedges.
                    var outline = layout.Segment(sector.CentreDegrees, sectorWidth, from, to);
                    var points = new PointF[outline.Count];
                    for (int i = 0; i < outline.Count; i++)
                    {
                        points[i] = new PointF((float)outline[i].X, (float)outline[i].Y);
                    }
                    wedge.AddLines(points);
                    wedge.CloseFigure();
                    g.FillPath(Rgb(rose.Bins[b].Argb), wedge);
                    from = to;
                }
            }

            // Ring labels sit just off the North spoke, on a patch of the ground colour.
            for (int i = 0; i < layout.Rings.Count; i++)
            {
                // A ring of 0.5 reads "0.5 %", 2.5 reads "2.5 %" and 10 reads "10 %".
                string label = WindRoseLayout.RingLabel(layout.Rings[i]);
                SizeF size = g.MeasureString(small, label);
                var ringAt = layout.RingLabelAt(layout.Rings[i]);
                var at = new PointF((float)ringAt.X + 3, (float)ringAt.Y - small.LineHeight);
                // A 72%-opaque patch of the ground colour keeps the label readable over wedges.
                g.FillRectangle(new Color(ground, 0.72f),
                    new RectangleF(at.X - 2, at.Y, size.Width + 4, small.LineHeight));
                g.DrawText(small, faded, at, label);
            }

            // Compass points.
            foreach (var point in new[] { ("N", 0d), ("E", 90d), ("S", 180d), ("W", 270d) })
            {
                // Letters are centred on their point by their measured size.
                var at = layout.CompassAt(point.Item2, inset);
                SizeF size = g.MeasureString(bold, point.Item1);
                g.DrawText(bold, text, new PointF((float)at.X - size.Width / 2, (float)at.Y - size.Height / 2), point.Item1);
            }

            // The speed legend runs along the bottom under the disc.
            float x = area.X;
            float y = inner.Bottom + 4;
            foreach (WindSpeedBin bin in rose.Bins)
            {
                string label = bin.Label;
                // Each entry advances by the label width plus 22: a 9-wide swatch, a 4 gap before
                // the text and the rest as spacing.
                float swatch = g.MeasureString(small, label).Width + 22;
                // The first entry that would pass the disc column's right edge ends the legend;
                // later bins are not shown.
                if (x + swatch > inner.Right)
                {
                    break;
                }
                g.FillRectangle(Rgb(bin.Argb), new RectangleF(x, y + 3, 9, 9));
                g.DrawText(small, faded, new PointF(x + 13, y), label);
                x += swatch;
            }

            // The table: the most frequent sectors first.
            if (tableWidth > 0)
            {
                // The table spans the full height minus the legend strip, flush with the area's
                // right edge.
                DrawTable(g, small, bold, rose,
                    new RectangleF(area.Right - tableWidth, area.Y, tableWidth, area.Height - bins),
                    text, faded, grid);
            }

            if (cursor.HasValue)
            {
                DrawReadout(g, small, bold, area, layout, rose, cursor.Value, ground, text, faded, frame);
            }
        }

        private static void DrawTable(Graphics g, Font small, Font bold, WindRose rose, RectangleF area,
            Color text, Color faded, Color grid)
        {
            // Rows are listed in the order rose.Top(8) returns them.
            IReadOnlyList<WindRoseSector> staple = rose.Top(8);
            float y = area.Y;
            g.DrawText(bold, text, new PointF(area.X, y), "Most frequent directions");
            y += bold.LineHeight + 4;

            // Right edges of the value columns come out at 66% and 98% of the table width; at 232
            // wide that is 153.1 and 227.4 from the left.
            float col1 = area.X + area.Width * 0.42f;
            float col2 = area.X + area.Width * 0.72f;
            g.DrawText(small, faded, new PointF(area.X, y), "Direction");
            DrawRight(g, small, faded, "Freq.", col1 + area.Width * 0.24f, y);
            DrawRight(g, small, faded, "Mean", col2 + area.Width * 0.26f, y);
            y += small.LineHeight + 2;
            g.DrawLine(new Pen(grid, 1f), area.X, y, area.Right, y);
            y += 3;

            foreach (WindRoseSector sector in staple)
            {
                // A row that would cross the table's bottom ends the list.
                if (y + small.LineHeight > area.Bottom)
                {
                    break;
                }
                g.DrawText(small, text, new PointF(area.X, y),
                    string.Format(CultureInfo.InvariantCulture, "{0} · {1:0.#}°", sector.Compass, sector.CentreDegrees));
                DrawRight(g, small, text, sector.Frequency.ToString("0.00", CultureInfo.InvariantCulture) + " %",
                    col1 + area.Width * 0.24f, y);
                DrawRight(g, small, text, sector.MeanSpeed.ToString("0.00", CultureInfo.InvariantCulture) + " m/s",
                    col2 + area.Width * 0.26f, y);
                y += small.LineHeight + 2;
            }

            // The coverage line is left out when there are no rows or no room for one more line.
            if (staple.Count == 0 || y + small.LineHeight > area.Bottom)
            {
                return;
            }
            y += 2;
            g.DrawText(small, faded, new PointF(area.X, y), string.Format(CultureInfo.InvariantCulture,
                "Coverage: {0:0.00} %", WindRose.Coverage(staple)));
        }

        /// <summary>
        /// Right-aligns by measuring the text and starting it that far left of `right`.
        /// </summary>
        private static void DrawRight(Graphics g, Font font, Color colour, string value, float right, float y)
        {
            g.DrawText(font, colour, new PointF(right - g.MeasureString(font, value).Width, y), value);
        }

        private static void DrawReadout(Graphics g, Font small, Font bold, RectangleF area, WindRoseLayout layout,
            WindRose rose, PointF cursor, Color ground, Color text, Color faded, Color frame)
        {
            double dx = cursor.X - layout.CentreX;
            double dy = cursor.Y - layout.CentreY;
            // Outside the disc there is no readout. The sector-count test also keeps the division
            // below from running with zero sectors.
            if (System.Math.Sqrt(dx * dx + dy * dy) > layout.Radius || rose.Sectors.Count == 0)
            {
                return;
            }
            // Atan2(dx, −dy) gives a bearing clockwise from North because screen y grows downward.
            // A point straight above the centre gives 0 and one to the right gives 90; adding 360
            // before the modulo keeps the result in 0–360.
            double compass = (System.Math.Atan2(dx, -dy) * 180.0 / System.Math.PI + 360) % 360;
            double sectorWidth = 360.0 / rose.Sectors.Count;
            // Rounds to the nearest sector, with sector i centred at i × width. With 16 sectors
            // (22.5 each), 350° gives floor(361.25 / 22.5) = 16, which wraps to 0, and 12° gives
            // 1.
            int index = (int)System.Math.Floor((compass + sectorWidth / 2) / sectorWidth) % rose.Sectors.Count;
            WindRoseSector sector = rose.Sectors[index];
            // A sector with no hours has no readout.
            if (sector.Hours == 0)
            {
                return;
            }

            string[] lines =
            {
                string.Format(CultureInfo.InvariantCulture, "{0} · {1:0.#}°", sector.Compass, sector.CentreDegrees),
                string.Format(CultureInfo.InvariantCulture, "{0:0.00} % · {1:N0} h", sector.Frequency, sector.Hours),
                string.Format(CultureInfo.InvariantCulture, "mean {0:0.0} · peak {1:0.0} m/s",
                    sector.MeanSpeed, sector.MaxSpeed),
            };
            float width = 0;
            foreach (string line in lines)
            {
                width = System.Math.Max(width, g.MeasureString(small, line).Width);
            }
            float w = width + 16;
            // The chip holds one bold line and two small ones, plus 12 of padding.
            float h = bold.LineHeight + 2 * small.LineHeight + 12;
            // The chip normally sits 12 right of and below the pointer; it flips left or up when
            // it would cross the area's right or bottom edge.
            float chipX = cursor.X + 12 + w > area.Right ? cursor.X - 12 - w : cursor.X + 12;
            float chipY = cursor.Y + 12 + h > area.Bottom ? cursor.Y - 12 - h : cursor.Y + 12;
            var chip = new RectangleF(chipX, chipY, w, h);
            g.FillRectangle(new Color(ground, 0.95f), chip);
            g.DrawRectangle(new Pen(frame, 1f), chip);
            g.DrawText(bold, text, new PointF(chip.X + 8, chip.Y + 5), lines[0]);
            g.DrawText(small, faded, new PointF(chip.X + 8, chip.Y + 5 + bold.LineHeight), lines[1]);
            g.DrawText(small, faded, new PointF(chip.X + 8, chip.Y + 5 + bold.LineHeight + small.LineHeight), lines[2]);
        }
    }
}
