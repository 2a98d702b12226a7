using System.Globalization;
using System.Text.RegularExpressions;

namespace GalsaNex.Deploy;

/// <summary>Reads an OpenFOAM case's residual history and solver log and decides whether its solution has
/// converged, plateaued, stopped, is diverging or is still running.
///
/// <para>The residual history comes from the newest postProcessing/residuals segment when there is one. A run
/// without it falls back to the solver's own stdout log, run_01_foamRun.txt, whose
/// "Solving for FIELD, Initial residual = X" lines carry the same readings, with "Time = N" at the head of
/// each time step.</para>
///
/// <para>The verdict is reached in this order:</para>
/// <list type="bullet">
/// <item><description><b>Diverging</b> when the residuals are diverging, or when the velocity cap is
/// engaged at the end of the run.</description></item>
/// <item><description><b>Converged</b> when the solver printed "solution converged", or when the field
/// residuals are stationary and there is no divergence warning.</description></item>
/// <item><description><b>Unknown</b> when there is neither a residual history nor a solver
/// log.</description></item>
/// <item><description><b>Plateaued</b> when the residuals have plateaued and the plateau is not
/// vetoed.</description></item>
/// <item><description><b>Converged</b> when endTime has been reached without a divergence
/// warning.</description></item>
/// <item><description><b>Stopped</b> when the solver ended, or ended with an error, without
/// converging.</description></item>
/// <item><description><b>Running</b> in every other case.</description></item>
/// </list></summary>
public static class ConvergenceCheck
{
    public const string CapField = "max|U|";

    public const string WarmupLogName = "run_01a_warmup.txt";

    public const string PotentialFoamLogName = "run_00b_potentialFoam.txt";

    /// <summary>The case's solver log: run_01_foamRun.txt, else the latest simulation log, else the newest
    /// foamRun, simpleFoam, urbanMicroclimateFoam or foamMultiRun .txt/.log file at the case root, else the
    /// warm-up log.</summary>
    public static string? FindSolverLog(string caseDir)
    {
        if (!Directory.Exists(caseDir))
        {
            return null;
        }

        string conventional = Path.Combine(caseDir, "run_01_foamRun.txt");
        if (File.Exists(conventional))
        {
            return conventional;
        }

        return OpenFOAMLogLocator.FindLatestSimulationLog(caseDir)
            ?? Directory.GetFiles(caseDir)
                .Where(f =>
                {
                    string name = Path.GetFileName(f);
                    return (name.Contains("foamRun", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("simpleFoam", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("urbanMicroclimateFoam", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("foamMultiRun", StringComparison.OrdinalIgnoreCase))
                        && (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                            || name.EndsWith(".log", StringComparison.OrdinalIgnoreCase));
                })
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault()
            ?? FindWarmupLog(caseDir);
    }

    /// <summary>
    /// Builds a verdict on a case's convergence from its solver log, residual history, endTime and velocity cap.
    /// </summary>
    public static ConvergenceVerdict Check(string caseDir, string? region = null, int window = 300)
    {
        if (!Directory.Exists(caseDir))
        {
            throw new DirectoryNotFoundException($"case directory not found: {caseDir}");
        }

        string? solverLog = FindSolverLog(caseDir);
        var log = ScanSolverLog(solverLog);
        bool converged = log.Converged;
        bool ended = log.Ended;
        bool error = log.Error;

        ResidualsData? structured = null;
        string? residualsFile = null;
        string? source = null;
        IReadOnlyList<string> segments = ResidualSegments.ForCase(caseDir, region);
        if (segments.Count > 0)
        {
            // Only the newest segment drives the verdict.
            residualsFile = segments[^1];
            // A segment that is unreadable or malformed is treated as absent, and the solver log
            // is tried next.
            try
            {
                structured = Residuals.Parse(residualsFile);
                source = "functionObject";
            }
            catch (Exception e) when (e is IOException or FormatException or ArgumentException)
            {
                structured = null;
            }
        }

        // A run without the residuals function object has no postProcessing/residuals directory. Parse the
        // solver's own "Solving for ..." lines from its stdout log instead; they carry the same per-iteration
        // initial residuals.
        if (structured == null && solverLog != null)
        {
            var fromLog = ParseSolverLogResiduals(solverLog);
            if (fromLog.Iterations.Count > 0)
            {
                structured = fromLog;
                source = "solverLog";
            }
        }

        double? endTime = ReadEndTime(caseDir);
        // The reconstructed time directories are tried first; a run left decomposed only has its
        // times under the processor folders.
        double? latestOnDisk = CaseDictEdits.LatestTime(caseDir) ?? CaseDictEdits.LatestDecomposedTime(caseDir);

        Dictionary<string, double> lastResiduals = new(StringComparer.Ordinal);
        double? lastIteration = null;
        PlateauResult? plateau = null;
        DivergenceResult? divergence = null;
        // Only checked when the residuals have plateaued; a veto keeps the plateau from being reported.
        StationarityVeto? stationarity = null;

        if (structured is { Iterations.Count: > 0 })
        {
            var iters = structured.Iterations;
            lastIteration = iters[^1];
            // The last reading of every solved field is reported.
            for (int i = 0; i < structured.Values.Count && i < structured.FieldNames.Count; i++)
            {
                if (Residuals.IsSolved(structured.Values[i]))
                {
                    lastResiduals[structured.FieldNames[i]] = structured.Values[i][^1];
                }
            }
            // Divergence is detected first so that the divergent state overrides every other reading below.
            divergence = Residuals.DetectDivergence(structured, 10d, 50);
            plateau = Residuals.DetectPlateau(structured, window, 0.05);
            if (plateau.Plateaued)
            {
                stationarity = PlateauStationarity.Check(structured, window);
            }
        }

        // A velocity pinned at the configured cap at the end of the run marks it as diverging, whatever the
        // residuals say.
        MaxVelocityMonitor.CapEngagement? velocityCap = MaxVelocityMonitor.AssessCase(caseDir);
        // The cap only creates a divergence when the residuals have not already diverged, so a
        // residual-based divergence message is kept as it is.
        if (velocityCap?.EngagedAtEnd == true && divergence is not { Diverged: true })
        {
            string capMessage = velocityCap.Describe();
            divergence = new DivergenceResult
            {
                Diverged = true,
                WorstField = CapField,
                WorstResidual = velocityCap.Latest?.MaxU ?? velocityCap.Cap.GetValueOrDefault(),
                AtIteration = velocityCap.LastAtCapTime ?? velocityCap.Latest?.Time ?? 0d,
                Message = char.ToUpperInvariant(capMessage[0]) + capMessage[1..] + ".",
            };
        }

        // The 1e-9 tolerance lets a last time directory written as, say, 999.9999999999 count as
        // reaching an endTime of 1000.
        bool reachedEndTime = endTime != null && latestOnDisk != null && latestOnDisk >= endTime.Value - 1e-9;

        // Field stationarity is assessed from disk independently of which residual source was
        // parsed, so it can accept a run even when no residuals were read.
        FieldStationarityResult fieldStationary = FieldStationarity.Check(caseDir, 0.001, 100);

        ConvergenceStatus status;
        string message;

        if (divergence is { Diverged: true })
        {
            status = ConvergenceStatus.Diverging;
            message = divergence.Message;
        }
        else
        {
            // Converged when the solver reported convergence, or when the residual history is stationary and
            // there is no divergence warning: no further progress is being made, so the run is accepted as-is.
            bool residualStationary = fieldStationary.Stationary;

            if (converged)
            {
                status = ConvergenceStatus.Converged;
                message = "The solver reported convergence.";
            }
            else if (residualStationary && (divergence == null || !divergence.Warning))
            {
                status = ConvergenceStatus.Converged;
                message = $"{fieldStationary.Message} residualControl was not met.";
            }
            else if (structured == null && solverLog == null)
            {
                status = ConvergenceStatus.Unknown;
                message = "No residual history (postProcessing/residuals) and no solver log at the case root.";
            }
            else if (plateau is { Plateaued: true } && (stationarity is not { Veto: true }))
            {
                // Plateau without convergence: the residuals have stopped decreasing, so the solution has
                // stopped improving.
                status = ConvergenceStatus.Plateaued;
                message = plateau.Message + (stationarity != null ? " " + stationarity.Message : "");
            }
            else if (reachedEndTime && (divergence == null || !divergence.Warning))
            {
                // Reached endTime without a convergence line, a plateau or a divergence warning.
                status = ConvergenceStatus.Converged;
                message = $"Reached endTime {endTime} with residuals still finite and not rising " +
                          "(the solver did not print a convergence line, so the tolerances in fvSolution were not met).";
            }
            else if (ended || error)
            {
                status = ConvergenceStatus.Stopped;
                message = error
                    ? "The solver ended with an error before converging."
                    : "The solver ended without converging.";
            }
            else
            {
                status = ConvergenceStatus.Running;
                // A divergence warning takes priority over the plateau text; with neither, a
                // generic message is used.
                message = divergence == null || !divergence.Warning
                    ? plateau?.Message ?? "Residuals still moving."
                    : divergence.Message;
            }
        }

        return new ConvergenceVerdict
        {
            Status = status,
            CaseDir = Path.GetFullPath(caseDir),
            ResidualsFile = source == "functionObject" ? residualsFile : null,
            SolverLog = solverLog,
            Source = source,
            LastIteration = lastIteration,
            EndTime = endTime,
            LatestTimeOnDisk = latestOnDisk,
            IterationsParsed = structured?.Iterations.Count ?? 0,
            SolverReportedConverged = converged,
            SolverEnded = ended,
            SolverError = error,
            SolverCrashed = log.Crashed,
            SolverIterationsLogged = log.Iterations,
            LastResiduals = lastResiduals,
            Plateau = plateau,
            Divergence = divergence,
            Stationarity = stationarity,
            FieldStationarity = fieldStationary,
            VelocityCap = velocityCap,
            // A diverging run has not converged by any measure.
            ConvergedBy = status == ConvergenceStatus.Diverging
                ? null
                : converged
                    ? "residualControl"
                    : (fieldStationary.Stationary && (divergence is null || !divergence.Warning))
                        ? "fieldStationarity"
                        : null,
            Message = message,
        };
    }

    /// <summary>The initial residual of every field the solver solved, in iteration order.</summary>
    public static ResidualsData ParseSolverLogResiduals(string logPath)
    {
        // Fields are numbered in the order they are first met; the columns grow as fields are first met.
        List<string> fieldNames = [];
        Dictionary<string, int> fieldIndex = new(StringComparer.Ordinal);

        // One entry per time step, keeping the first residual of each field within it.
        var iterations = new List<(double Time, Dictionary<int, double> Values)>();
        Dictionary<int, double>? current = null;

        // The solver writes into this file while it is being read, so it is opened with FileShare.ReadWrite.
        using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);

        while (reader.ReadLine() is { } line)
        {
            var timeMatch = TimeLine.Match(line);
            if (timeMatch.Success && double.TryParse(timeMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var time))
            {
                current = new Dictionary<int, double>();
                iterations.Add((time, current));
                continue;
            }

            // Lines before the first "Time = N" line belong to no time step, so setup output and
            // any "Solving for" lines in it are ignored.
            if (current == null)
            {
                continue;
            }

            var solving = SolvingLine.Match(line);
            if (!solving.Success)
            {
                continue;
            }

            string field = solving.Groups[1].Value;
            if (!fieldIndex.TryGetValue(field, out int index))
            {
                index = fieldNames.Count;
                fieldNames.Add(field);
                fieldIndex[field] = index;
            }

            // A field solved more than once in a time step (outer correctors, several solves per
            // step) keeps only its first initial residual, the one that measures progress since
            // the previous step.
            if (!current.ContainsKey(index))
            {
                current[index] = ParseResidual(solving.Groups[2].Value);
            }
        }

        // A time step still being written has fewer readings than the one before it; it is dropped when
        // all of its readings are finite.
        if (iterations.Count >= 2 && iterations[^1].Item2.Count < iterations[^2].Item2.Count
            && iterations[^1].Item2.Values.All(double.IsFinite))
        {
            iterations.RemoveAt(iterations.Count - 1);
        }

        var times = new List<double>(iterations.Count);
        var values = new List<List<double>>();
        for (int f = 0; f < fieldNames.Count; f++)
        {
            values.Add(new List<double>(iterations.Count));
        }

        foreach (var (time, readings) in iterations)
        {
            // A time step with no "Solving for" lines adds no row, so times and every field column
            // stay the same length.
            if (readings.Count == 0)
            {
                continue;
            }

            times.Add(time);
            for (int f = 0; f < fieldNames.Count; f++)
            {
                // A field not solved in this step gets NaN, keeping the columns aligned with
                // times; later fields start with NaN for every step before they first appear.
                values[f].Add(readings.TryGetValue(f, out double v) ? v : double.NaN);
            }
        }

        return new ResidualsData(times, fieldNames, values);
    }

    private static double ParseResidual(string token)
    {
        if (token.Equals("nan", StringComparison.OrdinalIgnoreCase))
        {
            return double.NaN;
        }
        if (token.Equals("inf", StringComparison.OrdinalIgnoreCase))
        {
            return double.PositiveInfinity;
        }
        return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
    }

    /// <summary>The warm-up run's log (<see cref="WarmupLogName"/>) in the case folder.</summary>
    /// <param name="caseDir">The simulation case folder.</param>
    /// <returns>The log's full path, or null when the case has no warm-up log.</returns>
    public static string? FindWarmupLog(string caseDir)
    {
        if (string.IsNullOrEmpty(caseDir) || !Directory.Exists(caseDir))
        {
            return null;
        }

        string path = Path.Combine(caseDir, WarmupLogName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>What the potentialFoam initialisation reported when it crashed or ended with an error. It
    /// writes to its own log (<see cref="PotentialFoamLogName"/>) rather than the main run's.</summary>
    /// <param name="caseDir">The run's case folder.</param>
    /// <returns>Its last reported error message, or null when its log shows no crash or error.</returns>
    public static string? PotentialFoamCrash(string caseDir)
    {
        if (string.IsNullOrEmpty(caseDir))
        {
            return null;
        }

        string path = Path.Combine(caseDir, PotentialFoamLogName);
        var log = ScanSolverLog(path);
        if (!log.Crashed && !log.Error)
        {
            return null;
        }

        string contents;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            contents = reader.ReadToEnd();
        }
        catch (IOException)
        {
            return "it ended with an error";
        }

        // The last "Exec " line marks where the most recent attempt began.
        int attempt = contents.LastIndexOf("\nExec ", StringComparison.Ordinal);
        if (attempt > 0)
        {
            contents = contents[attempt..];
        }

        string? message = CaseLogErrorParser.ParseFoamErrors(contents, "00b_potentialFoam", PotentialFoamLogName, "potentialFoam", out _)
            .Select(e => e?.Trim())
            .FirstOrDefault(e => !string.IsNullOrEmpty(e));
        // An error without a crash marker and without a parsable message gets a generic error text
        // instead of "it crashed".
        if (message == null && !log.Crashed)
        {
            return "it ended with an error";
        }

        return message ?? "it crashed";
    }

    /// <summary>Time label of the newest "Time = N" line in a solver log's latest attempt, or null when there
    /// is none or when output follows the "End" marker.</summary>
    public static double? LatestIteration(string logPath)
    {
        // The iteration is read from the "Time = N" lines, not from the field lines.
        var log = ScanSolverLog(logPath);
        // When output follows "End" the time is not trusted as this attempt's latest, so null is
        // returned.
        return log.MovedOn ? null : log.LastTime;
    }

    /// <summary>The converged, ended and error flags of <see cref="ScanSolverLog"/>.</summary>
    /// <param name="logPath">The solver log to read its tail of.</param>
    /// <returns>The three flags, false each when the file is absent.</returns>
    internal static (bool Converged, bool Ended, bool Error) ScanSolverLogTail(string? logPath)
    {
        var scan = ScanSolverLog(logPath);
        return (scan.Converged, scan.Ended, scan.Error);
    }

    internal readonly record struct LogScan(bool Converged, bool Ended, bool Error, bool Crashed, int Iterations, double? LastTime = null, bool MovedOn = false);

    internal static LogScan ScanSolverLog(string? logPath)
    {
        if (logPath is null || !File.Exists(logPath))
        {
            // -1 iterations means the log file is absent, the same value used for a window with
            // neither "Exec " nor a time step.
            return new LogScan(false, false, false, false, -1);
        }

        // Only the tail of the log is read, so the cost of checking convergence does not grow with the age
        // of the run.
        var lines = new List<string>();
        using (var stream = LiveFile.OpenRead(logPath))
        {
            // 256 KiB is the tail read from each log; a long run's early "Exec " lines and time
            // steps before it are not seen, so counts and flags describe only this window.
            const long window = 256 * 1024;
            if (stream.Length > window)
            {
                stream.Seek(-window, SeekOrigin.End);
            }

            using var reader = new StreamReader(stream);
            // The first line kept may be cut off part-way; it is kept as it is.
            while (reader.ReadLine() is { } cut)
            {
                lines.Add(cut);
            }
        }

        // Only the latest attempt counts: the scan starts at the last line beginning with "Exec ", or at the
        // start of the window when there is none.
        int start = 0;
        bool inWindow = false;
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            // The search runs backward so the newest "Exec " wins; output from earlier attempts in
            // the same file then has no effect on the flags.
            if (lines[i].StartsWith("Exec ", StringComparison.Ordinal))
            {
                start = i;
                inWindow = true;
                break;
            }
        }

        bool converged = false,
            ended = false,
            error = false, crashed = false, moved = false, partial = false;
        int iterations = 0;
        double? lastTime = null;
        // Without an "Exec " line the scan starts at line 0, which may be a line cut in half by
        // the seek.
        for (int i = start; i < lines.Count; i++)
        {
            string line = lines[i].Trim();

            var time = TimeLine.Match(line);
            if (time.Success)
            {
                iterations++;
                if (double.TryParse(time.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
                {
                    lastTime = t;
                }
            }

            if (ConvergedLine.IsMatch(line))
            {
                converged = true;
            }

            // "End" sets moved, and any later non-blank line other than the parallel-finalise line
            // marks the log as having moved on; the check is on trimmed lines, so indented output
            // counts too.
            if (line.Equals("End", StringComparison.Ordinal))
            {
                ended = true;
                moved = true;
            }
            else if (moved && line.Length > 0
                // A completed parallel run prints this after End.
                && !line.StartsWith("Finalising parallel run", StringComparison.Ordinal))
            {
                // Something else was written after End.
                partial = true;
            }

            // A FOAM FATAL or MPI_ABORT line marks an error but not a crash; only CrashMarkers set
            // crashed.
            if (line.Contains("--> FOAM FATAL", StringComparison.Ordinal)
                || line.Contains("MPI_ABORT", StringComparison.Ordinal))
            {
                ended = true;
                error = true;
            }

            foreach (string marker in CrashMarkers)
            {
                if (line.Contains(marker, StringComparison.OrdinalIgnoreCase)
                    && !line.Contains("trapping", StringComparison.OrdinalIgnoreCase))
                {
                    crashed = true;
                    ended = true;
                    error = true;
                    // One marker per line is enough; the flags are already set.
                    break;
                }
            }
        }

        // A window with no "Exec " line and no time step reports -1 iterations rather than 0.
        if (!inWindow && iterations == 0)
        {
            iterations = -1;
        }

        return new LogScan(converged, ended, error, crashed, iterations, lastTime, partial);
    }

    private static readonly Regex TimeLine = new(
        @"^Time = ([-+0-9.eE]+)s?\s*$",
        RegexOptions.Compiled);

    private static readonly Regex SolvingLine = new(
        @"Solving for (\w+), Initial residual = ([-+0-9.eE]+|nan|inf)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ConvergedLine = new(
        @"solution converged",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly string[] CrashMarkers =
    [
        "job aborted", "ended prematurely and may have crashed", "process exited without calling finalize",
        "Generating stack trace", "Backtrace:", "exited on signal", "Floating point exception",
        "Segmentation fault", "Foam::sigFpe", "Foam::sigSegv"
    ];

    private static double? ReadEndTime(string caseDir) =>
        ReadControlScalar(caseDir, "endTime");

    /// <summary>The <paramref name="key"/>'s scalar value in the case's <c>system/controlDict</c> (e.g.
    /// "endTime"), or null when the file or entry is absent.</summary>
    /// <param name="caseDir">The case folder.</param>
    /// <param name="key">The controlDict entry to read.</param>
    public static double? ReadControlScalar(string caseDir, string key)
    {
        string controlDict = Path.Combine(caseDir, "system", "controlDict");
        if (!File.Exists(controlDict))
        {
            return null;
        }

        // Multiline mode anchors the key at a line start, so a key appearing inside another
        // entry's name or a comment after text is not matched; entries written with units or
        // expressions give null.
        var match = Regex.Match(LiveFile.ReadAllText(controlDict), @"(?m)^\s*" + Regex.Escape(key) + @"\s+([-+0-9.eE]+)\s*;");
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }
}
