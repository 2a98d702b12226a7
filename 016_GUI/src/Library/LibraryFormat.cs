using System;
using System.Collections.Generic;
using System.Globalization;

namespace GUI.Library
{
    /// <summary>
    /// Presentation helpers shared by the browser dialog and charts: invariant cell
    /// formatting, column headers and layer band heights, with no Eto types here.
    /// </summary>
    public static class LibraryFormat
    {
        /// <summary>
        /// One cell at its column's display format. InvariantCulture always: these values are
        /// written into a Grasshopper graph, and a decimal comma there corrupts the graph.
        /// </summary>
        public static string Cell(object? value, string? format)
        {
            // NaN shows as a dash so a missing numeric is distinct from a null cell, which shows
            // empty.
            return value switch
            {
                null => "",
                double d when double.IsNaN(d) => "–",
                double d => d.ToString(format ?? "0.###", CultureInfo.InvariantCulture),
                float f when float.IsNaN(f) => "–",
                float f => f.ToString(format ?? "0.###", CultureInfo.InvariantCulture),
                int i => i.ToString(CultureInfo.InvariantCulture),
                IFormattable fmt when format != null => fmt.ToString(format, CultureInfo.InvariantCulture),
                _ => value.ToString(),
            };
        }

        public static string Header(LibraryColumn column) =>
            string.IsNullOrEmpty(column.Unit) ? column.Header : column.Header + " [" + column.Unit + "]";

        /// <summary>
        /// Band heights for a stacked layer column, proportional to the thicknesses and
        /// never thinner than minBand. Empty when <paramref name="layers"/> is null/empty or
        /// there is no height to fit.
        /// </summary>
        public static double[] Bands(IReadOnlyList<LibraryLayer>? layers, double height, double minBand = 8.0)
        {
            if (layers is not { Count: > 0 } || height <= 0) return [];

            int n = layers.Count;
            // The floor shrinks to height/n when n bands of minBand would not fit, keeping the sum
            // equal to height. Example: 3 layers, height 100, thicknesses 0.1/0.2/0.1 give 8 +
            // 84·0.25 = 29, 8 + 42 = 50, 29.
            double band = Math.Min(minBand, height / n), total = 0;
            // Negative thicknesses count as zero so they cannot shrink other bands.
            foreach (LibraryLayer l in layers) total += Math.Max(0, l.Thickness);
            double flex = height - band * n;

            double[] result = new double[n];
            for (int i = 0; i < n; i++)
                result[i] = band + (total > 0 ? flex * Math.Max(0, layers[i].Thickness) / total : flex / n);
            return result;
        }
    }
}
