using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Outdoor.ML
{
    /// <summary>
    /// The growing QRF↔CFD verification database (<c>docs/verification-log-spec.md</c>): one row per
    /// (cube case × sample point) with the inputs that determined the prediction, the CFD ground-truth
    /// speed, the model's speed, and the case's reference — so the §8 error heatmap, the §10 threshold
    /// claims, and conformal calibration can all be recomputed from it.
    /// </summary>
    public static class VerificationLog
    {
        /// <summary>
        /// Checked with an ordinal, trimmed match against an existing file's first line; changing
        /// any column name makes old logs refuse further appends.
        /// </summary>
        public const string Header = "timestamp,case,direction,X,Y,Z_relative,SDF,Bldg_height,U_over_Uref,U_pred,U_cfd,U_pred_over_Uref,U_cfd_over_Uref";

        /// <summary>One log row: a request's X/Y/Z-rel and SDF, the case's B/Uref, the model's
        /// <c>U_over_Uref</c>, and both speeds (<see cref="URef"/> ≤ 0 ⇒ the ratio columns are blank).</summary>
        public sealed record Row(
            string Case,
            double Direction,
            double X,
            double Y,
            double ZRelative,
            double Sdf,
            double BuildingHeight,
            double UOverUrefInlet,
            double UPredicted,
            double UCfd,
            double URef);

        /// <summary>Appends rows to the log at <paramref name="path"/>, writing the <see cref="Header"/>
        /// first when the file is new or empty. Returns the number of rows written. Fails on an existing
        /// file whose header differs — verification points are never silently mixed with another schema.</summary>
        public static int Append(string path, IEnumerable<Row> rows, DateTime timestampUtc)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A log path is required.", nameof(path));

            // A zero-length file is handled as new, so it receives the header.
            var exists = File.Exists(path) && new FileInfo(path).Length > 0;
            if (exists)
            {
                // The reader is disposed at the end of this block, before the file is reopened for
                // appending.
                using var reader = new StreamReader(path);
                var first = reader.ReadLine();
                // A null first line can never equal the header and so throws too.
                if (!string.Equals(first?.Trim(), Header, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        $"{Path.GetFileName(path)} is not an GalreDor verification log (its header differs); choose another file.");
            }

            // GetFullPath makes a bare file name resolve to a directory, so the directory creation
            // also covers relative paths.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Assemble in memory, then append in a single write.
            var sb = new StringBuilder();
            // The header goes into the same buffer as the rows so that a new file gets both in one
            // write.
            if (!exists) sb.Append(Header).Append('\n');
            var stamp = timestampUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            var count = 0;
            foreach (var r in rows)
            {
                // Commas and line breaks in the case name would shift columns or split rows, so
                // they become spaces. A null name is written as blank.
                var case_ = (r.Case ?? "").Replace(',', ' ').Replace('\n', ' ').Replace('\r', ' ');
                sb.Append(stamp).Append(',')
                  .Append(case_).Append(',')
                  .Append(N(r.Direction)).Append(',')
                  .Append(N(r.X)).Append(',')
                  .Append(N(r.Y)).Append(',')
                  .Append(N(r.ZRelative)).Append(',')
                  .Append(N(r.Sdf)).Append(',')
                  .Append(N(r.BuildingHeight)).Append(',')
                  .Append(N(r.UOverUrefInlet)).Append(',')
                  .Append(N(r.UPredicted)).Append(',')
                  .Append(N(r.UCfd)).Append(',')
                  .Append(N(r.URef > 0 ? r.UPredicted / r.URef : double.NaN)).Append(',')
                  .Append(N(r.URef > 0 ? r.UCfd / r.URef : double.NaN)).Append('\n');
                count++;
            }
            // UTF-8 without a byte-order mark, so the header stays exactly at the start of the
            // file for the check above.
            File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            return count;
        }

        /// <summary>Shortest-roundtrip invariant text; blank for non-finite values.</summary>
        private static string N(double v) => double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : "";
    }
}
