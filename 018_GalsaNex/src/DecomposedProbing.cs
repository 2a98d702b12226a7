using System.Globalization;
using System.Text.RegularExpressions;

namespace GalsaNex;

public sealed record DecomposedProbePlan(int Ranks, IReadOnlyList<string> Times, bool Collated)
{
    public string TimeSelector => string.Join(",", Times ?? Array.Empty<string>());
}

/// <summary>
/// Answers whether a case whose results sit only in processor* folders can be sampled without
/// reconstructPar, and which fully written times to read. Every refusal carries a reason meant for
/// the user.
/// </summary>
public static class DecomposedProbing
{
    private static readonly Regex ProcessorDirPattern = new Regex(@"^processor(\d+)$", RegexOptions.Compiled);
    private static readonly Regex CollatedDirPattern = new Regex(@"^processors(\d+)(_.*)?$", RegexOptions.Compiled);

    /// <summary>
    /// Returns the rank count, or 0 when the layout cannot be used. Per-rank folders must be
    /// numbered 0..n-1 with no gap. A collated layout takes its count from the processors{n} name.
    /// Any suffixed collated folder, or a mix of both layouts, also yields 0.
    /// </summary>
    public static int TryReadRanks(string caseDir, out bool collated)
    {
        collated = false;
        if (string.IsNullOrEmpty(caseDir) || !Directory.Exists(caseDir)) return 0;

        var perRank = new List<int>();
        var collatedRanks = 0;

        try
        {
            // One enumeration of the case root, classifying every processor* directory by
            // its name so the per-rank and collated layouts come out of the same scan. Both
            // carry their rank count in the directory name.
            foreach (var dir in Directory.EnumerateDirectories(caseDir, "processor*"))
            {
                var name = Path.GetFileName(dir);

                var perMatch = ProcessorDirPattern.Match(name);
                if (perMatch.Success)
                {
                    if (int.TryParse(perMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rank))
                        perRank.Add(rank);
                    continue;
                }

                // A collated archive may carry a suffix (processors{n}_1, processors{n}_2, …)
                // next to the original processors{n}.
                var colMatch = CollatedDirPattern.Match(name);
                if (!colMatch.Success) continue;

                // This returns at once, before the rest of the scan, so a single suffixed archive
                // disables decomposed probing for the whole case.
                if (colMatch.Groups[2].Success)
                {
                    // A suffixed archive: which of them holds the freshest copy of a time is
                    // unknowable, so there is nothing to pick from.
                    return 0;
                }

                if (int.TryParse(colMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
                    collatedRanks = Math.Max(collatedRanks, count);
            }
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }

        if (perRank.Count > 0 && collatedRanks > 0)
        {
            // A per-rank family and a collated archive for the same solve is not a state
            // this machinery can normalise without guesswork: probing one would read a
            // different, possibly stale, copy of the fields than the other.
            return 0;
        }

        if (perRank.Count == 0)
        {
            collated = collatedRanks > 0;
            return collatedRanks;
        }

        // Duplicates cannot occur because names are distinct, but "processor01" parses to 1.
        // Together with "processor1" it gives a repeat, and the gap check below then fails.
        perRank.Sort();
        for (int i = 0; i < perRank.Count; i++)
        {
            // Example: ranks {0,1,3} sorted fails at i=2, so the case is unusable rather than
            // treated as 3 ranks.
            if (perRank[i] != i) return 0;
        }
        return perRank.Count;
    }

    public static IReadOnlyList<string> DataDirs(string caseDir) =>
        Snapshot.Take(caseDir).DataDirs;

    /// <summary>
    /// Result times written identically into <b>every</b> rank directory, ascending.
    /// Taken from the intersection rather than rank 0 alone, because a rank that is still
    /// writing a time would otherwise be probed half-written and silently return the fields
    /// of whatever part of the mesh it had got to.
    ///
    /// One <see cref="Snapshot"/> is taken for the whole composite question, and the
    /// overload below lets a caller pass its snapshot down instead of taking a second one.
    /// </summary>
    public static IReadOnlyList<string> CommonTimeNames(string caseDir)
    {
        var snapshot = Snapshot.Take(caseDir);
        return CommonTimeNames(snapshot.DataDirs);
    }

    /// <summary>
    /// Times are keyed by parsed value, so "200" and "200.0" in different ranks count as the same
    /// time. The name kept is the one from the first rank that had it.
    /// </summary>
    private static IReadOnlyList<string> CommonTimeNames(IReadOnlyList<string> dataDirs)
    {
        if (dataDirs.Count == 0) return Array.Empty<string>();

        Dictionary<double, string>? common = null;
        foreach (var dir in dataDirs)
        {
            var seen = new Dictionary<double, string>();
            foreach (var timeDir in SafeEnumerateDirectories(dir))
            {
                var name = Path.GetFileName(timeDir);
                if (!double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;
                // Zero and negative times are dropped, which leaves out the initial-condition
                // directory "0".
                if (value <= 0) continue;
                seen[value] = name;
            }
            if (common is null)
            {
                common = seen;
            }
            else
            {
                // The key list is copied to a list first because entries are removed from the
                // dictionary while iterating over it.
                foreach (var stale in common.Keys.ToList())
                {
                    if (!seen.ContainsKey(stale)) common.Remove(stale);
                }
            }
            // Stops early once no time is shared, because later ranks cannot bring one back.
            if (common.Count == 0) return Array.Empty<string>();
        }

        return (common ?? new Dictionary<double, string>())
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value)
            .ToList();
    }

    /// <summary>Newest decomposed time shared by every <c>processorN</c> directory, or 0.</summary>
    public static double LatestCommonTime(string caseDir) => LatestOf(CommonTimeNames(caseDir));

    private static double LatestOf(IReadOnlyList<string> names)
    {
        if (names.Count == 0) return 0;
        // The last entry is the largest because the list is sorted ascending by value.
        return double.TryParse(names[names.Count - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var last) ? last : 0;
    }

    /// <summary>
    /// Whether a probe with this requested time should be decomposed: the fields live only
    /// in <c>processor*</c> data, and sampling them decomposed is both possible and
    /// preferable — it leaves reconstructPar out of what must stay a read-only diagnostic.
    /// </summary>
    public static bool ShouldProbeDecomposed(string caseDir, string requestedTime)
    {
        var snapshot = Snapshot.Take(caseDir);
        // Fewer than one usable rank means the normal, reconstructed probe path applies.
        if (snapshot.Ranks <= 0) return false;

        var requested = (requestedTime ?? "").Trim();
        var commonNames = CommonTimeNames(snapshot.DataDirs);
        var latest = LatestOf(commonNames);
        if (latest <= 0) return false;

        if (double.TryParse(requested, NumberStyles.Float, CultureInfo.InvariantCulture, out var wanted))
        {
            // A numeric request goes decomposed only when no reconstructed directory of that time
            // exists and every rank shares it.
            return !ProbeCaseReadiness.HasSolvedTime(caseDir, wanted)
                && commonNames.Any(n => NumericallyEqual(n, wanted));
        }

        if (string.Equals(requested, "all", StringComparison.OrdinalIgnoreCase))
            return !ProbeCaseReadiness.HasSolvedResults(caseDir);

        // Any other request, "latest" included, goes decomposed only when the ranks are ahead of
        // the reconstructed results. A case whose top-level times match the ranks stays on the
        // normal path.
        return latest > ProbeCaseReadiness.LatestSolvedTime(caseDir);
    }

    /// <summary>
    /// Build the decomposed probe plan. Returns false rather than falling back to
    /// reconstructPar: the decomposition could not be found, or the requested time is not
    /// present everywhere yet.
    /// </summary>
    public static bool TryPlan(string caseDir, string region, IReadOnlyList<string> fields,
                               string requestedTime, out DecomposedProbePlan plan, out string reason)
    {
        plan = null;
        reason = null;

        // Every read below runs against this one snapshot: the rank count, the candidate
        // directories and the common-time list are answers about the same disk state.
        var snapshot = Snapshot.Take(caseDir);
        var ranks = snapshot.Ranks;
        var collated = snapshot.Collated;
        if (ranks <= 0)
        {
            reason = "The case has no usable processor*/ directories to probe (none present, "
                + "numbered with a gap, or a mix of collated and per-rank layouts).";
            return false;
        }

        var common = CommonTimeNames(snapshot.DataDirs);
        if (common.Count == 0)
        {
            reason = $"The {ranks} processor*/ directories hold no result time common to all of them yet.";
            return false;
        }

        var requested = (requestedTime ?? "").Trim();

        if (string.Equals(requested, "all", StringComparison.OrdinalIgnoreCase))
        {
            // "all" keeps only the fully written times and silently skips partial ones. It fails
            // only when none is complete.
            var allComplete = common.Where(t => IsComplete(snapshot.DataDirs, t, region, fields, out _)).ToList();
            if (allComplete.Count == 0)
            {
                reason = "None of the decomposed times (" + string.Join(", ", common)
                    + ") is completely written across all processor*/ directories yet.";
                return false;
            }

            plan = new DecomposedProbePlan(ranks, allComplete, collated);
            return true;
        }

        if (double.TryParse(requested, NumberStyles.Float, CultureInfo.InvariantCulture, out var wanted))
        {
            // Match on the number, not the text: the request may legitimately arrive as
            // "200.0" or "200".
            var exact = common.FirstOrDefault(candidate => NumericallyEqual(candidate, wanted));
            if (exact is null)
            {
                reason = $"Time {requested} is not present in all {ranks} processor*/ directories "
                    + $"(decomposed times: {string.Join(", ", common)}).";
                return false;
            }

            if (!IsComplete(snapshot.DataDirs, exact, region, fields, out var missing))
            {
                reason = $"Time {exact} is only partly written across the processor*/ directories "
                    + $"({missing}) — the solve is mid-write. Probe an earlier time.";
                return false;
            }

            plan = new DecomposedProbePlan(ranks, new[] { exact }, collated);
            return true;
        }

        // The latest time complete everywhere. A mid-write newest directory must not stop the
        // probe while an older, finished time would still answer it.
        string? tried = null;
        // Walks from newest to oldest. The first complete time wins, and the newest incomplete one
        // is remembered for the message.
        for (int i = common.Count - 1; i >= 0; i--)
        {
            if (!IsComplete(snapshot.DataDirs, common[i], region, fields, out var missing))
            {
                tried ??= common[i] + " (" + missing + ")";
                continue;
            }
            plan = new DecomposedProbePlan(ranks, new[] { common[i] }, collated);
            return true;
        }

        reason = "No decomposed time is completely written across all processor*/ directories"
            + (tried is null ? "." : " — newest is " + tried + ".");
        return false;
    }

    /// <summary>
    /// The tolerance of 1e-9 absorbs float parsing differences between spellings of the same time.
    /// </summary>
    private static bool NumericallyEqual(string name, double value) =>
        double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
        && Math.Abs(parsed - value) < 1e-9;

    /// <summary>
    /// Every datum the plan needs is present in every rank: each rank holds the time
    /// directory with at least one file, and each requested field is written either in all
    /// ranks or in none.
    /// </summary>
    private static bool IsComplete(IReadOnlyList<string> dataDirs, string timeName,
                                   string region, IReadOnlyList<string> fields, out string missing)
    {
        missing = null;
        // An empty rank list is never complete, so a plan cannot be built on zero ranks.
        if (dataDirs.Count == 0) return false;

        var timeDirs = new List<string>();
        foreach (var dataDir in dataDirs)
        {
            // With a region, completeness is judged inside the region subdirectory of each time.
            var timeDir = string.IsNullOrEmpty(region)
                ? Path.Combine(dataDir, timeName)
                : Path.Combine(dataDir, timeName, region);

            if (!Directory.Exists(timeDir))
            {
                missing = string.IsNullOrEmpty(region)
                    ? Path.GetFileName(dataDir) + "/" + timeName + " is missing"
                    : $"{Path.GetFileName(dataDir)}/{timeName}/{region} is missing";
                return false;
            }
            // A directory holding no field files at all is a rank still setting up: the field
            // checks below would then pass vacuously (nothing of it present, nothing disagrees)
            // and the time would be declared complete while rank 0 alone has data.
            if (!SafeEnumerateFiles(timeDir).Any())
            {
                missing = string.IsNullOrEmpty(region)
                    ? Path.GetFileName(dataDir) + "/" + timeName + " holds no field files yet"
                    : $"{Path.GetFileName(dataDir)}/{timeName}/{region} holds no field files yet";
                return false;
            }
            timeDirs.Add(timeDir);
        }

        // Each field is matched against both its plain file name and a ".gz" file name. A field
        // absent from every rank is allowed, and a null field list checks only that directories
        // and files exist.
        foreach (var field in fields ?? Array.Empty<string>())
        {
            var present = timeDirs.Count(d => FieldFileExists(d, field));
            // Present in some ranks and absent in others is mid-write, not a case difference.
            if (present != 0 && present != timeDirs.Count)
            {
                missing = $"{field} written in {present} of {timeDirs.Count} ranks";
                return false;
            }
        }

        return true;
    }

    private static bool FieldFileExists(string timeDir, string field) =>
        File.Exists(Path.Combine(timeDir, field))
        || File.Exists(Path.Combine(timeDir, field + ".gz"));

    /// <summary>
    /// The catch covers only the call itself; because enumeration is lazy, an I/O error raised
    /// later during iteration still reaches the caller.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFiles(string dir)
    {
        try { return Directory.EnumerateFiles(dir); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string dir)
    {
        try { return Directory.EnumerateDirectories(dir); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// A single read of a case's <c>processor*</c> directories, captured once and handed
    /// onward, so every answer derived from it describes the same disk state: the rank
    /// count, the layout and the sorted list of matching rank directories.
    /// </summary>
    private readonly record struct Snapshot(int Ranks, bool Collated, IReadOnlyList<string> DataDirs)
    {
        public static Snapshot Take(string caseDir)
        {
            var ranks = TryReadRanks(caseDir, out var collated);
            if (ranks <= 0) return new Snapshot(0, false, Array.Empty<string>());

            // The directories are chosen again with the pattern of the detected layout, so stray
            // names such as processorsX are left out. Ordinal sorting puts processor10 before
            // processor2, which matters only to the order of intersection.
            var pattern = collated ? CollatedDirPattern : ProcessorDirPattern;
            // Unlike TryReadRanks, this enumeration is not guarded. An I/O error between the two
            // scans is thrown to the caller.
            var candidates = Directory.EnumerateDirectories(caseDir, "processor*")
                .Where(d => pattern.IsMatch(Path.GetFileName(d)))
                .OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal)
                .ToList();
            return new Snapshot(ranks, collated, candidates);
        }
    }
}
