/*
 * Writes and rewrites height-keyed profile tables as plain text, each built as "table", an opening
 * bracket, one indented row per height and a closing bracket. The two builders pair heights[i]
 * with vectors[i] or values[i], so the second array must be at least as long as the heights.
 * RotateVelocityTable reads vector rows back through RowRegex and swings each vector onto one flow
 * direction.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Outdoor
{
    public static class ManualInflowProfile
    {
        /// <summary>
        /// Captures one vector row: the height, then the three components, each as a run of digits,
        /// signs, dots and exponent letters.
        /// </summary>
        private static readonly Regex RowRegex = new Regex(
            @"\(\s*([-+0-9.eE]+)\s*\(\s*([-+0-9.eE]+)\s+([-+0-9.eE]+)\s+([-+0-9.eE]+)\s*\)\s*\)",
            RegexOptions.Compiled);

        public static string BuildVectorTable(double[] heights, Rhino.Geometry.Vector3d[] vectors)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("table\n(\n");
            for (int i = 0; i < heights.Length; i++)
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "    ({0} ({1} {2} {3}))\n", heights[i], vectors[i].X, vectors[i].Y, vectors[i].Z);
            sb.Append(')');
            return sb.ToString();
        }

        public static string BuildScalarTable(double[] heights, double[] values)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("table\n(\n");
            for (int i = 0; i < heights.Length; i++)
                sb.AppendFormat(CultureInfo.InvariantCulture, "    ({0} {1})\n", heights[i], values[i]);
            sb.Append(')');
            return sb.ToString();
        }

        public static string RotateVelocityTable(string table, Rhino.Geometry.Vector3d flowDir)
        {
            // Each output row keeps its speed but points along this unit direction. For example,
            // row (10 (3 4 0)) with flowDir (0 -2 0) has speed 5 and becomes (10 (0 -5 0)).
            flowDir.Unitize();
            var sb = new System.Text.StringBuilder();
            sb.Append("table\n(\n");
            foreach (Match match in RowRegex.Matches(table))
            {
                // The height is copied as matched text, not reparsed, so it is written back
                // exactly as it was read.
                string height = match.Groups[1].Value;
                double ux = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                double uy = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                double uz = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                double speed = Math.Sqrt(ux * ux + uy * uy + uz * uz);
                var rotated = flowDir * speed;
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "    ({0} ({1} {2} {3}))\n", height, rotated.X, rotated.Y, rotated.Z);
            }
            // Text that does not match RowRegex is dropped, so an input with no matching rows
            // yields an empty table.
            sb.Append(')');
            return sb.ToString();
        }
    }
}
