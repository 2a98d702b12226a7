using System.Globalization;
using System.Text.RegularExpressions;
using GalsaNex.Deploy;

namespace GalsaNex;

/// <summary>
/// Reads OpenFOAM's own log text: the checkMesh verdict, the yPlus function object's per-patch
/// report, the header's version and build, and how far a solver or the meshing chain has got.
/// A missing or unreadable log is reported as "not found", never thrown.
/// </summary>
public static class OpenFOAMLogParser
{
    /// <summary>What a checkMesh log says about the mesh.</summary>
    public sealed class CheckMeshSummary
    {
        /// <summary>True when the log exists and was read.</summary>
        public bool Found { get; init; }
        /// <summary>checkMesh's closing "Mesh OK." with no failed check.</summary>
        public bool MeshOk { get; init; }
        public int FailedChecks { get; init; }
        /// <summary>Null when the log carries no skewness figure.</summary>
        public double? MaxSkewness { get; init; }
        /// <summary>Degrees; null when the log carries no non-orthogonality figure.</summary>
        public double? MaxNonOrthogonality { get; init; }
        public long NegativeVolumeCells { get; init; }
        /// <summary>0 when the log carries no mesh stats.</summary>
        public long Points { get; init; }
        public long Cells { get; init; }
    }

    /// <summary>One patch of the yPlus report.</summary>
    public sealed class YPlusPatch
    {
        public string Patch { get; init; } = "";
        public double Min { get; init; }
        public double Max { get; init; }
        public double Average { get; init; }
    }

    /// <summary>The version and build lines of a log header.</summary>
    public sealed class FoamVersion
    {
        public string? Version { get; init; }
        public string? Build { get; init; }
    }

    private const string Number = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?|[-+]?(?:nan|inf)";

    private static readonly Regex PointsLine = new(@"^\s*points:\s+(\d+)", RegexOptions.Compiled);
    private static readonly Regex CellsLine = new(@"^\s*cells:\s+(\d+)", RegexOptions.Compiled);
    private static readonly Regex NonOrthoLine = new(@"Mesh non-orthogonality Max:\s*(" + Number + ")", RegexOptions.Compiled);
    private static readonly Regex SkewnessLine = new(@"Max skewness\s*=\s*(" + Number + ")", RegexOptions.Compiled);
    private static readonly Regex NegativeCellsLine = new(@"Number of negative volume cells:\s*(\d+)", RegexOptions.Compiled);
    private static readonly Regex FailedLine = new(@"Failed\s+(\d+)\s+mesh checks", RegexOptions.Compiled);
    private static readonly Regex YPlusLine = new(
        @"patch\s+(\S+)\s+y\+\s*:\s*min\s*[=:]\s*(" + Number + @")\s*,?\s*max\s*[=:]\s*(" + Number + @")\s*,?\s*average\s*[=:]\s*(" + Number + ")",
        RegexOptions.Compiled);
    private static readonly Regex VersionLine = new(@"Version:\s*(\S+)", RegexOptions.Compiled);
    private static readonly Regex BuildLine = new(@"^Build\s*:\s*(.+?)\s*$", RegexOptions.Compiled);
    private static readonly Regex TimeLine = new(@"^Time = (" + Number + @")s?\s*$", RegexOptions.Compiled);
    private static readonly Regex ExecutionTimeLine = new(@"ExecutionTime\s*=\s*(" + Number + @")\s*s", RegexOptions.Compiled);

    /// <summary>The summary of a checkMesh log; <see cref="CheckMeshSummary.Found"/> is false when there is none.</summary>
    public static CheckMeshSummary ParseCheckMeshLog(string logPath)
    {
        if (ReadLines(logPath) is not { } lines)
            return new CheckMeshSummary();

        long points = 0, cells = 0, negative = 0;
        int failed = 0;
        double? skewness = null, nonOrtho = null;
        bool ok = false;
        foreach (string line in lines)
        {
            // A log that checks several times keeps the last counts and the worst figures.
            if (PointsLine.Match(line) is { Success: true } p) points = long.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture);
            else if (CellsLine.Match(line) is { Success: true } c) cells = long.Parse(c.Groups[1].Value, CultureInfo.InvariantCulture);
            if (NonOrthoLine.Match(line) is { Success: true } n) nonOrtho = Worst(nonOrtho, Parse(n.Groups[1].Value));
            if (SkewnessLine.Match(line) is { Success: true } s) skewness = Worst(skewness, Parse(s.Groups[1].Value));
            if (NegativeCellsLine.Match(line) is { Success: true } v) negative = Math.Max(negative, long.Parse(v.Groups[1].Value, CultureInfo.InvariantCulture));
            if (FailedLine.Match(line) is { Success: true } f) failed = Math.Max(failed, int.Parse(f.Groups[1].Value, CultureInfo.InvariantCulture));
            if (line.Trim() == "Mesh OK.") ok = true;
        }

        return new CheckMeshSummary
        {
            Found = true,
            MeshOk = ok && failed == 0,
            FailedChecks = failed,
            MaxSkewness = skewness,
            MaxNonOrthogonality = nonOrtho,
            NegativeVolumeCells = negative,
            Points = points,
            Cells = cells,
        };
    }

    /// <summary>
    /// The latest y+ report of every patch in a solver log, in the order the patches first appear;
    /// empty when the log is missing or carries none.
    /// </summary>
    public static IReadOnlyList<YPlusPatch> ParseYPlusLog(string logPath)
    {
        var patches = new List<YPlusPatch>();
        if (ReadLines(logPath) is not { } lines)
            return patches;
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string line in lines)
        {
            var m = YPlusLine.Match(line);
            if (!m.Success) continue;
            var patch = new YPlusPatch
            {
                Patch = m.Groups[1].Value,
                Min = Parse(m.Groups[2].Value),
                Max = Parse(m.Groups[3].Value),
                Average = Parse(m.Groups[4].Value),
            };
            // Every write repeats the report; the newest one stands for the patch.
            if (index.TryGetValue(patch.Patch, out int at)) patches[at] = patch;
            else { index[patch.Patch] = patches.Count; patches.Add(patch); }
        }
        return patches;
    }

    /// <summary>The version and build in a log's header, or null when the log has neither.</summary>
    public static FoamVersion? ParseFoamVersion(string logPath)
    {
        if (ReadLines(logPath) is not { } lines)
            return null;
        string? version = null, build = null;
        // The header is at the top; a solver's iterations are not searched.
        foreach (string line in lines.Take(64))
        {
            if (version == null && VersionLine.Match(line) is { Success: true } v) version = v.Groups[1].Value;
            if (build == null && BuildLine.Match(line) is { Success: true } b) build = b.Groups[1].Value;
        }
        return version == null && build == null ? null : new FoamVersion { Version = version, Build = build };
    }

    /// <summary>
    /// How far a solver log has got: its latest time, execution time, whether it ended or failed,
    /// and with <see cref="OpenFOAMLogParseOptions.TotalIterations"/> its progress and the time
    /// left, from the pace of the last <see cref="OpenFOAMLogParseOptions.RollingWindow"/> time steps.
    /// </summary>
    public static OpenFOAMLogStatus ParseSimulationLog(string logPath, OpenFOAMLogParseOptions? options = null)
    {
        options ??= new OpenFOAMLogParseOptions();
        if (ReadLines(logPath) is not { } lines)
            return new OpenFOAMLogStatus { Phase = "Not started" };

        // (time, execution time at the end of that step)
        var steps = new List<(double Time, double? Clock)>();
        double? clock = null;
        bool ended = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (TimeLine.Match(line) is { Success: true } t)
            {
                steps.Add((Parse(t.Groups[1].Value), null));
                continue;
            }
            if (ExecutionTimeLine.Match(line) is { Success: true } e)
            {
                clock = Parse(e.Groups[1].Value);
                if (steps.Count > 0) steps[^1] = (steps[^1].Time, clock);
            }
            if (line == "End") ended = true;
        }

        string? error = ErrorIn(lines, Path.GetFileName(logPath), "solver");
        double? current = steps.Count > 0 ? steps[^1].Time : null;
        double? total = options.TotalIterations is > 0 ? options.TotalIterations : null;
        double? progress = ended && error == null ? 1.0
            : current.HasValue && total.HasValue ? Math.Clamp(current.Value / total.Value, 0, 1) : null;

        double? remaining = null;
        if (error == null && !ended && total.HasValue && current.HasValue)
        {
            var timed = steps.Where(s => s.Clock.HasValue).ToList();
            int window = Math.Max(1, options.RollingWindow);
            if (timed.Count > window)
            {
                var (t0, c0) = timed[^(window + 1)];
                var (t1, c1) = timed[^1];
                if (t1 > t0) remaining = Math.Max(0, (total.Value - current.Value) * (c1!.Value - c0!.Value) / (t1 - t0));
            }
        }

        return new OpenFOAMLogStatus
        {
            Phase = error != null ? "Failed" : ended ? "Finished" : current.HasValue ? "Solving" : "Starting",
            StepName = Path.GetFileNameWithoutExtension(logPath),
            Progress = progress,
            IsFinished = ended && error == null,
            HasError = error != null,
            ErrorMessage = error,
            CurrentIteration = current,
            ExecutionTimeSeconds = clock,
            EstimatedRemainingSeconds = remaining,
        };
    }

    // Shares of the whole meshing chain: blockMesh and surfaceFeatures are quick, snappyHexMesh
    // is most of the work.
    private static readonly (string Step, double Start, double End)[] MeshingSteps =
        [("blockMesh", 0.0, 0.05), ("surfaceFeatures", 0.05, 0.10), ("snappyHexMesh", 0.10, 1.0)];

    // snappyHexMesh's stages, by the heading it prints, and the share of its run each starts at.
    private static readonly (string Marker, string Stage, double Start)[] SnappyStages =
    [
        ("Refinement phase", "castellating", 0.0),
        ("Morphing phase", "snapping", 0.5),
        ("Snapping phase", "snapping", 0.5),
        ("layer addition phase", "adding layers", 0.8),
    ];

    /// <summary>
    /// How far the blockMesh → surfaceFeatures → snappyHexMesh chain has got, from its three logs:
    /// the step and stage running now, the share done, whether it finished or failed, and the time
    /// left at the pace so far.
    /// </summary>
    public static OpenFOAMLogStatus ParseMeshingWorkflowLogs(string blockMeshLog, string surfaceFeaturesLog,
        string snappyHexMeshLog, OpenFOAMLogParseOptions? options = null)
    {
        string[] paths = [blockMeshLog, surfaceFeaturesLog, snappyHexMeshLog];
        double progress = 0;
        string phase = "Not started";
        string? stepName = null;
        bool finished = false;
        DateTime? firstWrite = null, lastWrite = null;

        for (int i = 0; i < paths.Length; i++)
        {
            if (ReadLines(paths[i]) is not { } lines)
                break;
            var (step, start, end) = MeshingSteps[i];
            stepName = step;
            DateTime written = File.GetLastWriteTimeUtc(paths[i]);
            firstWrite ??= written;
            lastWrite = written;

            if (ErrorIn(lines, Path.GetFileName(paths[i]), step) is { } error)
            {
                return new OpenFOAMLogStatus
                {
                    Phase = step + " failed", StepName = step, Progress = start,
                    HasError = true, ErrorMessage = error,
                };
            }

            // In parallel the snappyHexMesh log opens with decomposePar's own "End", so only its
            // "Finished meshing" line closes that step.
            bool stepDone = i == 2
                ? lines.Any(l => l.StartsWith("Finished meshing", StringComparison.Ordinal))
                : lines.Any(l => l.Trim() == "End");
            if (stepDone)
            {
                progress = end;
                phase = step + " done";
                finished = i == paths.Length - 1;
                continue;
            }

            double share = 0;
            phase = step;
            if (i == 2)
            {
                foreach (string line in lines)
                    foreach (var (marker, stage, stageStart) in SnappyStages)
                        if (stageStart >= share && line.Contains(marker, StringComparison.OrdinalIgnoreCase))
                        {
                            phase = step + ": " + stage;
                            share = stageStart;
                        }
            }
            progress = start + (end - start) * share;
            break;
        }

        double? remaining = null;
        if (!finished && progress > 0 && firstWrite.HasValue && lastWrite > firstWrite)
            remaining = (lastWrite.Value - firstWrite.Value).TotalSeconds * (1 - progress) / progress;

        return new OpenFOAMLogStatus
        {
            Phase = finished ? "Meshing finished" : phase,
            StepName = stepName,
            Progress = progress,
            IsFinished = finished,
            EstimatedRemainingSeconds = remaining,
        };
    }

    private static double? Worst(double? sofar, double value) =>
        double.IsNaN(value) ? sofar : sofar is { } s ? Math.Max(s, value) : value;

    private static double Parse(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v
        : text.Contains("inf", StringComparison.OrdinalIgnoreCase) ? (text.StartsWith('-') ? double.NegativeInfinity : double.PositiveInfinity)
        : double.NaN;

    // The first fatal error the log reports, or null.
    private static string? ErrorIn(IReadOnlyList<string> lines, string fileName, string step)
    {
        if (!lines.Any(l => l.Contains("FOAM FATAL", StringComparison.Ordinal) || l.Contains("FOAM aborting", StringComparison.Ordinal)))
            return null;
        var errors = CaseLogErrorParser.ParseFoamErrors(string.Join("\n", lines), step, fileName, step, out _);
        return errors.Select(e => e?.Trim()).FirstOrDefault(e => !string.IsNullOrEmpty(e)) ?? "FOAM FATAL ERROR";
    }

    // A log the solver may still be writing: its complete lines, or null when it is not there.
    private static IReadOnlyList<string>? ReadLines(string? logPath)
    {
        if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath))
            return null;
        try
        {
            using var reader = new StreamReader(LiveFile.OpenRead(logPath));
            var lines = new List<string>();
            while (reader.ReadLine() is { } line) lines.Add(line);
            return lines;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}

/// <summary>The state of a running or finished OpenFOAM step, as its log tells it.</summary>
public sealed class OpenFOAMLogStatus
{
    public string? Phase { get; init; }
    public string? StepName { get; init; }
    /// <summary>0 to 1; null when the total is not known.</summary>
    public double? Progress { get; init; }
    public bool IsFinished { get; init; }
    public bool HasError { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>The latest "Time = N" of a solver log.</summary>
    public double? CurrentIteration { get; init; }
    /// <summary>The latest "ExecutionTime = N s".</summary>
    public double? ExecutionTimeSeconds { get; init; }
    public double? EstimatedRemainingSeconds { get; init; }
}

/// <summary>Human text for an <see cref="OpenFOAMLogStatus"/>.</summary>
public static class OpenFOAMStatusFormatter
{
    /// <summary>"~12 min left" and the like; empty when the step is done, failed or has no estimate.</summary>
    public static string FormatRemainingTime(OpenFOAMLogStatus status)
    {
        if (status is null || status.IsFinished || status.HasError || status.EstimatedRemainingSeconds is not { } s
            || !double.IsFinite(s))
            return string.Empty;
        var left = TimeSpan.FromSeconds(Math.Max(0, s));
        string text = left.TotalHours >= 1 ? $"{(int)left.TotalHours} h {left.Minutes} min"
            : left.TotalMinutes >= 1 ? $"{(int)Math.Round(left.TotalMinutes)} min"
            : $"{(int)Math.Round(left.TotalSeconds)} s";
        return "~" + text + " left";
    }
}
