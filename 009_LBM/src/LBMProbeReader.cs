using System.Globalization;

namespace LBM;

/// <summary>The probe layer of a case (or the mean over its ensemble members), in world axes.</summary>
public sealed class LBMProbeResult
{
    public IReadOnlyList<(double X, double Y, double Z)> Points { get; init; } = Array.Empty<(double, double, double)>();

    /// <summary>Time-averaged velocity per point (m/s, world axes), index-aligned with <see cref="Points"/>.</summary>
    public IReadOnlyList<(double X, double Y, double Z)> Velocities { get; init; } = Array.Empty<(double, double, double)>();

    /// <summary>Per-point standard deviation of the speed across ensemble members; empty for a single run.</summary>
    public IReadOnlyList<double> SpeedStdDev { get; init; } = Array.Empty<double>();

    public int EnsembleMembersAggregated { get; init; } = 1;

    /// <summary>True once every run read here has written its DONE marker.</summary>
    public bool RunComplete { get; init; }

    public string Status { get; init; } = "";
}

/// <summary>
/// Reads the probe snapshot the solver writes to <c>results/probes.csv</c>: comment lines starting
/// with '#', a header naming the columns x, y, z, ux, uy, uz, then one row per probe in the case
/// frame. Rows are mapped to world axes through the case metadata.
/// </summary>
public static class LBMProbeReader
{
    private static readonly string[] Columns = { "x", "y", "z", "ux", "uy", "uz" };

    /// <summary>
    /// Reads a case directory: each ensemble member listed by its manifest (members without a
    /// snapshot yet are left out), or the case itself when it ran no ensemble. Throws
    /// <see cref="InvalidDataException"/> when no usable snapshot exists.
    /// </summary>
    public static LBMProbeResult ReadEnsemble(string caseDirectory)
    {
        var members = LBMEnsemble.MemberDirectories(caseDirectory);
        var dirs = members.Count == 0 ? new[] { caseDirectory } : members.ToArray();
        var reads = new List<(IReadOnlyList<(double X, double Y, double Z)> Points, IReadOnlyList<(double X, double Y, double Z)> Velocities)>();
        var complete = true;
        foreach (var dir in dirs)
        {
            complete &= LBMContainerRuntime.IsRunComplete(dir);
            var csv = Path.Combine(dir, LBMCaseXml.OutputDirName, LBMCaseXml.ProbeFileName);
            if (!File.Exists(csv)) continue;
            reads.Add(ReadMember(dir, csv));
        }
        if (reads.Count == 0)
        {
            throw new InvalidDataException(
                $"No probe snapshot under {Path.Combine(caseDirectory, LBMCaseXml.OutputDirName)} yet. The solver writes {LBMCaseXml.ProbeFileName} every probe interval once warm-up is over.");
        }

        var count = reads[0].Points.Count;
        if (reads.Any(r => r.Points.Count != count))
            throw new InvalidDataException("Ensemble members hold different probe counts; re-run the ensemble.");

        var velocities = new (double X, double Y, double Z)[count];
        var spread = reads.Count > 1 ? new double[count] : Array.Empty<double>();
        for (var i = 0; i < count; i++)
        {
            double sx = 0, sy = 0, sz = 0;
            foreach (var r in reads) { sx += r.Velocities[i].X; sy += r.Velocities[i].Y; sz += r.Velocities[i].Z; }
            velocities[i] = (sx / reads.Count, sy / reads.Count, sz / reads.Count);
            if (reads.Count > 1)
            {
                var speeds = reads.Select(r => Math.Sqrt(r.Velocities[i].X * r.Velocities[i].X + r.Velocities[i].Y * r.Velocities[i].Y + r.Velocities[i].Z * r.Velocities[i].Z)).ToArray();
                var mean = speeds.Average();
                spread[i] = Math.Sqrt(speeds.Sum(s => (s - mean) * (s - mean)) / speeds.Length);
            }
        }

        var what = reads.Count > 1 ? $" (mean of {reads.Count} of {dirs.Length} ensemble members)" : "";
        return new LBMProbeResult
        {
            Points = reads[0].Points,
            Velocities = velocities,
            SpeedStdDev = spread,
            EnsembleMembersAggregated = reads.Count,
            RunComplete = complete && reads.Count == dirs.Length,
            Status = complete && reads.Count == dirs.Length
                ? $"Read {count:N0} probe points{what}: final time-averaged field."
                : $"Read {count:N0} probe points{what}: the run is still in progress, so this is the live running average.",
        };
    }

    private static (IReadOnlyList<(double X, double Y, double Z)>, IReadOnlyList<(double X, double Y, double Z)>) ReadMember(string dir, string csv)
    {
        var frame = LBMCaseMeta.Read(dir).ToFrame();
        var points = new List<(double X, double Y, double Z)>();
        var velocities = new List<(double X, double Y, double Z)>();
        int[]? index = null;
        var lineNo = 0;
        foreach (var raw in File.ReadLines(csv))
        {
            lineNo++;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var cells = line.Split(',').Select(c => c.Trim()).ToArray();
            if (index is null)
            {
                index = Columns.Select(c => Array.FindIndex(cells, h => h.Equals(c, StringComparison.OrdinalIgnoreCase))).ToArray();
                if (index.Any(i => i < 0))
                    throw new InvalidDataException($"{csv}: the header must name the columns {string.Join(", ", Columns)}.");
                continue;
            }
            var v = new double[6];
            for (var c = 0; c < 6; c++)
            {
                if (index[c] >= cells.Length || !double.TryParse(cells[index[c]], NumberStyles.Float, CultureInfo.InvariantCulture, out v[c]))
                    throw new InvalidDataException($"{csv}: line {lineNo} is incomplete or not numeric (a snapshot being written?).");
            }
            points.Add(frame.CaseToWorld(v[0], v[1], v[2]));
            velocities.Add(frame.CaseVectorToWorld(v[3], v[4], v[5]));
        }
        if (points.Count == 0) throw new InvalidDataException($"{csv} holds no probe rows yet.");
        return (points, velocities);
    }
}
