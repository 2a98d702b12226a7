using System.IO.Compression;
using System.Text;

namespace Radiance
{
    /// <summary>
    /// A SurfaceTemp solve: every analysis point's hourly surface temperatures (°C), with the
    /// material and weather file it came from. Points sharing an orientation and sky view may
    /// share one series array.
    /// </summary>
    public sealed class SurfaceTempResult
    {
        public SurfaceTempResult(double[][] annualByPoint, string materialName, string epwName)
        {
            AnnualByPoint = annualByPoint ?? Array.Empty<double[]>();
            MaterialName = materialName;
            EpwName = epwName;
        }

        public double[][] AnnualByPoint { get; }
        public string MaterialName { get; }
        public string EpwName { get; }
        public int PointCount => AnnualByPoint.Length;
        public int HourCount => AnnualByPoint.Length == 0 ? 0 : AnnualByPoint[0].Length;

        /// <summary>0 .. HourCount - 1.</summary>
        public int[] AllHourIndices() => Enumerable.Range(0, HourCount).ToArray();

        public override string ToString() => $"SurfaceTemp Result ({PointCount} pts × {HourCount} h, {MaterialName})";
    }

    /// <summary>Per-point statistics over a selection of hours.</summary>
    public static class SurfaceTempStatistics
    {
        /// <summary>Mean, minimum and maximum of each point's series over the given hour
        /// indices; NaN hours are skipped, a point with none gives NaN.</summary>
        public static (double[] Mean, double[] Min, double[] Max) PerPoint(double[][] byPoint, int[] hours)
        {
            int n = byPoint.Length;
            var mean = new double[n];
            var min = new double[n];
            var max = new double[n];
            Parallel.For(0, n, p =>
            {
                double[] series = byPoint[p];
                double sum = 0, lo = double.MaxValue, hi = double.MinValue;
                int count = 0;
                foreach (int h in hours)
                {
                    double v = series[h];
                    if (double.IsNaN(v)) continue;
                    sum += v; count++;
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }
                mean[p] = count > 0 ? sum / count : double.NaN;
                min[p] = count > 0 ? lo : double.NaN;
                max[p] = count > 0 ? hi : double.NaN;
            });
            return (mean, min, max);
        }
    }

    /// <summary>Hour branches of a result: one per selected hour, every point's value.</summary>
    public static class SurfaceTempResultTree
    {
        public static T[][] SelectHourBranches<T>(double[][] byPoint, int[] hourIndices, Func<double, T> make)
        {
            var branches = new T[hourIndices.Length][];
            for (int b = 0; b < hourIndices.Length; b++)
            {
                int h = hourIndices[b];
                var branch = new T[byPoint.Length];
                for (int p = 0; p < byPoint.Length; p++) branch[p] = make(byPoint[p][h]);
                branches[b] = branch;
            }
            return branches;
        }
    }

    /// <summary>
    /// The bytes a result is saved as inside a document: a tag and version, the names, the point
    /// and hour counts, then every value as a 32-bit float, all deflated.
    /// </summary>
    public static class SurfaceTempResultCodec
    {
        const string Magic = "STR1";

        public static byte[] Encode(SurfaceTempResult result)
        {
            using var buffer = new MemoryStream();
            using (var deflate = new DeflateStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
            using (var w = new BinaryWriter(deflate, Encoding.UTF8))
            {
                w.Write(Magic);
                w.Write(result.MaterialName ?? "");
                w.Write(result.EpwName ?? "");
                w.Write(result.PointCount);
                w.Write(result.HourCount);
                foreach (double[] series in result.AnnualByPoint)
                    foreach (double v in series) w.Write((float)v);
            }
            return buffer.ToArray();
        }

        /// <summary>The result, or null when the bytes are not an encoded result.</summary>
        public static SurfaceTempResult Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                using var r = new BinaryReader(new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress), Encoding.UTF8);
                if (r.ReadString() != Magic) return null;
                string material = r.ReadString(), epw = r.ReadString();
                int points = r.ReadInt32(), hours = r.ReadInt32();
                if (points < 0 || hours < 0) return null;
                var byPoint = new double[points][];
                for (int p = 0; p < points; p++)
                {
                    var series = new double[hours];
                    for (int h = 0; h < hours; h++) series[h] = r.ReadSingle();
                    byPoint[p] = series;
                }
                return new SurfaceTempResult(byPoint, material, epw);
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
            {
                return null;
            }
        }
    }
}
