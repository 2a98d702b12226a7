using System;
using System.Collections.Generic;
using System.Linq;

namespace GUI.Library
{
    /// <summary>
    /// The legend column layout that fits the pane, and what hiding the rest costs.
    /// </summary>
    /// <remarks>
    /// A column swatch + stroke + gap takes ~22px beyond its label. When no column count keeps
    /// the rows within the height budget, the legend keeps whole columns and reports how many
    /// entries stay hidden.
    /// </remarks>
    public sealed record LegendFit(int Columns, int Rows, int Shown, int Hidden, double ColumnWidth)
    {
        /// <summary>Whether part of the legend did not fit.</summary>
        public bool Truncated => Hidden > 0;

        /// <summary>
        /// The widest column count whose rows fit the height budget and whose labels all fit
        /// their column; failing that, the fewest columns whose rows fit. Past the budget it
        /// keeps whole columns and reports what stays hidden.
        /// </summary>
        /// <param name="measure">Width in pixels of a column's label text, font included.</param>
        /// <param name="decoration">Pixels per column spent on swatch, stroke and gap.</param>
        public static LegendFit Fit(IReadOnlyList<string> labels, double width, double rowHeight,
            double maxHeight, Func<string, double> measure, double decoration = 22, int maxColumns = 3)
        {
            // Empty, null or zero-sized input yields zero rows with a column width of at least 1,
            // so callers never divide by zero.
            int n = labels?.Count ?? 0;
            if (n == 0 || width <= 0 || rowHeight <= 0)
                return new(1, 0, 0, 0, Math.Max(1, width));

            // At least one row is always allowed, even when maxHeight is smaller than a single
            // row.
            int maxRows = Math.Max(1, (int)(maxHeight / rowHeight));

            // Widest first, so the first count where both rows and labels fit wins.
            for (int cols = maxColumns; cols >= 1; cols--)
            {
                // 7 labels over 3 columns need 3 rows.
                int rows = (int)Math.Ceiling(n / (double)cols);
                if (rows > maxRows) continue;
                double col = width / cols;
                // Label text gets the column width minus the decoration; 300px over 3 columns
                // leaves 100 - 22 = 78px.
                double text = col - decoration;
                bool fits = true;
                for (int i = 0; i < n && fits; i++) fits = measure(labels[i]) <= text;
                if (fits) return new(cols, rows, n, 0, col);
            }

            // If no count fits every label, the fewest columns whose rows fit gives each label the
            // most width, even when some labels still overflow.
            for (int cols = 1; cols <= maxColumns; cols++)
            {
                int rows = (int)Math.Ceiling(n / (double)cols);
                if (rows <= maxRows) return new(cols, rows, n, 0, width / cols);
            }
            // One slot of the full grid stays empty, so 4 rows by 3 columns show 11 entries and
            // hide n - 11.
            int shown = Math.Max(1, maxRows * maxColumns - 1);
            return new(maxColumns, maxRows, shown, n - shown, width / maxColumns);
        }
    }
}
