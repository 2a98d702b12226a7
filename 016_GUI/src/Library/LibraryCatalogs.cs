using System;
using System.Collections.Generic;

namespace GUI.Library
{
    /// <summary>
    /// Utility helpers shared by catalogue consumers.
    /// </summary>
    public static class LibraryCatalogs
    {
        /// <summary>Where <paramref name="value"/> sits between min and max, 0.5 when degenerate.</summary>
        public static double Fraction(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsNaN(min) || double.IsNaN(max)) return 0.5;
            double span = max - min;
            // A span at or below 1e-12, including max below min, is treated as degenerate rather
            // than dividing by near zero.
            if (span <= 1e-12) return 0.5;
            // Clamped so values outside the range pin to the ends, e.g. value 15 in 0..10 gives 1.
            return Math.Clamp((value - min) / span, 0, 1);
        }

        /// <summary>
        /// Min and max across a column. Entries without that column (or with NaN cells)
        /// are ignored.
        /// </summary>
        public static (double Min, double Max) Range(IReadOnlyList<LibraryEntry> entries, int column)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (LibraryEntry entry in entries)
            {
                // Only double, int and float count as numeric; strings and other types are skipped
                // like NaN.
                double value = entry.Cell(column) switch
                {
                    double d => d,
                    int i => i,
                    float f => f,
                    _ => double.NaN,
                };

                if (double.IsNaN(value)) continue;
                if (value < min) min = value;
                if (value > max) max = value;
            }

            // When no entry had a numeric value, both ends are NaN, which Fraction maps to 0.5.
            return double.IsInfinity(min) ? (double.NaN, double.NaN) : (min, max);
        }

        /// <summary>Case-insensitive lookup of an entry by its trimmed key.</summary>
        public static LibraryEntry? FindByKey(IReadOnlyList<LibraryEntry>? entries, string? key)
        {
            if (entries is null || string.IsNullOrWhiteSpace(key)) return null;
            // Only the query is trimmed; stored keys are compared as they stand, so a key with
            // surrounding spaces never matches.
            string k = key.Trim();
            for (int i = 0; i < entries.Count; i++)
                if (string.Equals(entries[i].Key, k, StringComparison.OrdinalIgnoreCase)) return entries[i];
            return null;
        }
    }
}
