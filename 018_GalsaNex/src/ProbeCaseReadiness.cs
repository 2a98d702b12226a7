using System.Globalization;

namespace GalsaNex;

/// <summary>
/// Decides what a probe call should say about a case whose results are not on disk yet.
/// A slowly running solve legitimately produces a window where only the initial conditions
/// exist; a case that was never solved produces the same thing forever.
/// </summary>
public static class ProbeCaseReadiness
{
    /// <summary>Highest numeric result-directory time in the case; 0 when there are none.</summary>
    public static double LatestSolvedTime(string caseDir) => LatestNumericDirectory(caseDir);

    /// <summary>True when at least one result directory exists beyond startTime.</summary>
    public static bool HasSolvedResults(string caseDir)
    {
        // Only times strictly after startTime count as solved, so a case that restarted at 100
        // with just a "100" directory is treated as unsolved.
        var start = StartTime(caseDir);
        foreach (var value in NumericDirectories(caseDir))
        {
            if (value > start) return true;
        }
        return false;
    }

    /// <summary>Simulation startTime read from system/controlDict (0 when absent/unreadable).</summary>
    public static double StartTime(string caseDir)
    {
        // Any failure falls back to 0, which makes every positive time directory count as a
        // result.
        if (string.IsNullOrEmpty(caseDir)) return 0;
        var controlDict = Path.Combine(caseDir, "system", "controlDict");
        if (!File.Exists(controlDict)) return 0;
        try
        {
            foreach (var raw in Util.CleanLinesForParsing(File.ReadAllLines(controlDict)))
            {
                var line = raw.Trim();
                // A prefix match also accepts keys such as startTimeX. The value is the text after
                // the key, with the trailing ';' and whitespace removed.
                if (line.StartsWith("startTime", StringComparison.Ordinal))
                {
                    var value = line.Substring("startTime".Length).TrimEnd(';').Trim();
                    if (value.Length > 0
                        && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    {
                        return parsed;
                    }
                }
            }
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>Highest time directory across the decomposed layouts; 0 when there are none.</summary>
    public static double LatestDecomposedTime(string caseDir)
    {
        if (!Directory.Exists(caseDir)) return 0;

        double latest = 0;
        // Unlike DecomposedProbing, this takes the newest time in any processor* folder, even one
        // held by a single rank. It only reports progress and never picks what to read.
        foreach (var dir in Directory.EnumerateDirectories(caseDir, "processor*"))
        {
            latest = Math.Max(latest, LatestNumericDirectory(dir));
        }
        return latest;
    }

    /// <summary>
    /// True when the case holds a time directory with exactly this value. Matching is by
    /// number rather than text, the same reasoning DecomposedProbing.TryPlan's exact-time
    /// match uses: "200.0" and "200" name the same time.
    /// </summary>
    public static bool HasSolvedTime(string caseDir, double time)
    {
        if (!Directory.Exists(caseDir)) return false;

        // Only top-level directories are searched; processor* folders are skipped because their
        // names do not parse as numbers.
        foreach (var dir in Directory.EnumerateDirectories(caseDir))
        {
            if (double.TryParse(Path.GetFileName(dir), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && Math.Abs(value - time) < 1e-9)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// User-facing explanation for an unsolved case, or null when the caller should fall
    /// through to its normal handling: the case has solved results, or its decomposed data
    /// can be probed directly. Otherwise the planner's reason for refusing the decomposed
    /// data is part of the explanation.
    /// </summary>
    public static string DescribeUnsolvedCase(string caseDir, string region = null,
                                              IReadOnlyList<string> fields = null, string time = null)
    {
        if (!Directory.Exists(caseDir)) return null;
        if (HasSolvedResults(caseDir)) return null;

        // Same planner and same gate the probe entry points use, so this message can
        // only describe a state the probes would still refuse.
        string decompReason = null;
        // TryPlan runs only after the gate passes. When the gate refuses, decompReason stays null
        // and the generic wording below is used.
        if (DecomposedProbing.ShouldProbeDecomposed(caseDir, time)
            && DecomposedProbing.TryPlan(caseDir, region, fields, time, out _, out decompReason))
        {
            return null;
        }

        var plainCause = "probing now samples the initial conditions (time "
            + LatestSolvedTime(caseDir).ToString("0.###", CultureInfo.InvariantCulture)
            + "), so every probe point returns the same uniform value, and solver-written fields "
            + "like TMean/UMean/wMean do not exist yet.";

        var decomposed = LatestDecomposedTime(caseDir);
        if (decomposed > 0)
        {
            return "Results up to t=" + decomposed.ToString("0.###", CultureInfo.InvariantCulture)
                + " exist only in the processor*/ folders, but they cannot be sampled decomposed as "
                + "requested: " + (decompReason ?? "the decomposition is not in a readable shape.")
                + " Run reconstructPar (or let the solve finish a write), because " + plainCause;
        }

        return "The case has no solved result times on disk — " + plainCause
            + " Run the simulation to completion first.";
    }

    /// <summary>
    /// The explanation for a probe call that <em>did</em> decompose, or null when it did
    /// not. It states how many ranks were sampled and at which times, from the same gate
    /// and plan the probe entry points use.
    /// </summary>
    public static string DescribeDecomposedProbe(string caseDir, string region = null,
                                                 IReadOnlyList<string> fields = null, string time = null)
    {
        if (!Directory.Exists(caseDir)) return null;
        if (!DecomposedProbing.ShouldProbeDecomposed(caseDir, time)) return null;
        if (!DecomposedProbing.TryPlan(caseDir, region, fields, time, out var plan, out _)) return null;

        // One time prints as "t=200". Several print as "t=100, 200" with a single "t=" prefix.
        var selected = plan.Times.Count == 1
            ? "t=" + plan.Times[0]
            : "t=" + string.Join(", ", plan.Times);
        return "Results exist only in the processor*/ folders — the solve is still running, or it "
            + "finished without reconstructPar. Probing samples that decomposed data directly under "
            + "MPI (" + plan.Ranks.ToString(CultureInfo.InvariantCulture) + " ranks) at " + selected
            + ", so no reconstructPar is needed; a time only some ranks have finished writing is "
            + "skipped rather than sampled.";
    }

    private static double LatestNumericDirectory(string dir)
    {
        if (!Directory.Exists(dir)) return 0;

        double latest = 0;
        // Non-numeric directories are skipped. Negative times never raise the result above its
        // starting 0.
        foreach (var time in Directory.EnumerateDirectories(dir))
        {
            if (double.TryParse(Path.GetFileName(time), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value))
            {
                latest = Math.Max(latest, value);
            }
        }
        return latest;
    }

    private static List<double> NumericDirectories(string dir)
    {
        var values = new List<double>();
        if (!Directory.Exists(dir)) return values;

        foreach (var time in Directory.EnumerateDirectories(dir))
        {
            if (double.TryParse(Path.GetFileName(time), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value))
            {
                values.Add(value);
            }
        }
        return values;
    }
}
