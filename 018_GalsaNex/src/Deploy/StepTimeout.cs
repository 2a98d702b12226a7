using System.Globalization;
using System.Text.RegularExpressions;
using GalsaNex.Node;

namespace GalsaNex.Deploy;

/// <summary>
/// What a timed-out Run step's LOGS say about why the process stopped.
///
/// The step's wall clock is a system timer, not a measure of the time the case actually
/// ran: a machine that sleeps lets the wall clock run on past the timer's budget. The
/// solver writes "ClockTime = N s" on every iteration, so a log tail carrying that clock
/// says how much of the budget was actually run, in the same units as the budget.
///
/// Three things can be true about a step that spent its whole budget:
///   1. the machine was ASLEEP for part of it;
///   2. something PAUSED the process;
///   3. nothing paused it, the process really did run for all of it, and the step had
///      fewer ranks than the case needs.
/// </summary>
public static class StepTimeout
{
    private static readonly Regex TeeTarget = new(
        @"\|\s*tee\s+(?:-a\s+)?""?([^\s""|>]+)""?", RegexOptions.Compiled);

    private static readonly Regex ClockTime = new(
        @"ClockTime\s*=\s*([-+0-9.eE]+)\s*s", RegexOptions.Compiled);

    private static readonly Regex ExecutionTime = new(
        @"ExecutionTime\s*=\s*([-+0-9.eE]+)\s*s", RegexOptions.Compiled);

    private static readonly Regex TimeLine = new(
        @"^Time = ([-+0-9.eE]+)s?\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Share of the timer budget the programs' own clocks account for at least,
    /// from which the step is read as having run the whole time (meaning 3).</summary>
    public const double RanThroughout = 0.80;

    /// <summary>At or below this share, the process was mostly not allowed to run
    /// (meanings 1 and 2).</summary>
    public const double MostlyPaused = 0.50;

    /// <summary>Minutes of wall clock beyond the timer below which the difference is not
    /// read as the machine having slept.</summary>
    public const double MinSleepMinutes = 5;

    /// <summary>The files the step's commands tee their output into, each named once.</summary>
    public static IReadOnlyList<string> LogsOf(IEnumerable<string?>? commands)
    {
        var logs = new List<string>();
        if (commands == null)
            return logs;
        foreach (var command in commands)
        {
            if (command == null)
                continue;
            foreach (Match match in TeeTarget.Matches(command))
            {
                var target = match.Groups[1].Value.Trim();
                // Duplicate targets are compared ignoring case, matching the case-insensitive file
                // names of the mark dictionary.
                if (target.Length > 0 && !logs.Contains(target, StringComparer.OrdinalIgnoreCase))
                    logs.Add(target);
            }
        }
        return logs;
    }

    /// <summary>
    /// The last ClockTime, ExecutionTime and Time a log holds, read from its tail and never
    /// from before <paramref name="fromByte"/> (unless the file is now shorter than that).
    /// </summary>
    public static ProgramClock Read(string path, int tailBytes = 262144, long fromByte = 0)
    {
        var name = Path.GetFileName(path) ?? path;
        string text;
        try
        {
            if (!File.Exists(path))
                return new ProgramClock(name, null, null, null);
            // ReadWrite sharing lets the log be read while the solver still holds it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The later of the mark and the last tailBytes wins, so a long step reads only its
            // tail; a mark past the current end falls back to 0. Example: length 1,000,000,
            // tailBytes 262144, mark 900,000 gives start 900,000.
            var start = Math.Max(fromByte > stream.Length ? 0 : fromByte, stream.Length - tailBytes);
            if (start > 0)
                stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            text = reader.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new ProgramClock(name, null, null, null);
        }
        return new ProgramClock(name, Last(ClockTime, text), Last(ExecutionTime, text), Last(TimeLine, text));
    }

    private static double? Last(Regex pattern, string text)
    {
        double? last = null;
        foreach (Match match in pattern.Matches(text))
        {
            // Non-finite or unparsable numbers are skipped, so the last value that parses wins.
            if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && double.IsFinite(value))
                last = value;
        }
        return last;
    }

    /// <summary>
    /// The current length of every log the step's commands write, taken before the step
    /// starts, so that a later read sees only what this step added.
    /// </summary>
    public static IReadOnlyDictionary<string, long> Mark(string caseDir, IEnumerable<string?>? commands)
    {
        var marks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var log in LogsOf(commands))
        {
            long length = 0;
            try
            {
                var path = Path.Combine(caseDir, log);
                if (File.Exists(path))
                    length = new FileInfo(path).Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
            marks[log] = length;
        }
        return marks;
    }

    /// <summary>
    /// The clocks of the step's logs that were written since the step started; with marks,
    /// a log that did not grow is skipped and one that grew is read from its mark.
    /// </summary>
    public static IReadOnlyList<ProgramClock> ReadStepLogs(string caseDir, IEnumerable<string?>? commands,
        DateTime startedUtc, IReadOnlyDictionary<string, long>? marks = null)
    {
        var clocks = new List<ProgramClock>();
        foreach (var log in LogsOf(commands))
        {
            string path;
            try
            {
                path = Path.Combine(caseDir, log);
            }
            catch (ArgumentException)
            {
                continue;
            }
            long fromByte = 0;
            try
            {
                if (!File.Exists(path))
                    continue;
                // A log untouched since a minute before the step started is taken as left by an
                // earlier step; the minute allows for file-time granularity.
                if (File.GetLastWriteTimeUtc(path) < startedUtc - TimeSpan.FromMinutes(1))
                    continue;
                // Logs with no mark are read from the tail as a whole.
                if (marks != null && marks.TryGetValue(log, out var mark))
                {
                    var length = new FileInfo(path).Length;
                    if (length == mark)
                        continue;
                    // A log shorter than its mark was rewritten: read it from the start.
                    fromByte = length > mark ? mark : 0;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            clocks.Add(Read(path, 262144, fromByte));
        }
        return clocks;
    }

    /// <summary>
    /// The sentence a timed-out step's report prints, from the logs' clocks.
    /// </summary>
    public static string Explain(int allowedMinutes, double wallMinutes,
        IReadOnlyList<ProgramClock>? logs, string? solverLog,
        int ranks, TimeSpan? suspended = null)
    {
        logs ??= Array.Empty<ProgramClock>();
        var (anyClock, accounted, unticked, slept, atLeast, atMost, lowShare, highShare)
            = Measure(allowedMinutes, wallMinutes, logs, suspended);
        // The solver's own log, when the case named one.
        ProgramClock mine = solverLog == null ? default
            : logs.FirstOrDefault(l => string.Equals(l.Log, Path.GetFileName(solverLog),
                StringComparison.OrdinalIgnoreCase));
        var said = new List<string>();
        if (unticked >= MinSleepMinutes)
            said.Add($"the step ran {Round(wallMinutes)} min of wall clock while its timer counted {allowedMinutes} — " +
                $"about {Round(unticked)} min did not tick, which is what a machine that SLEEPS does to a wait " +
                "timeout on Windows 8 / Server 2012 and newer (see 'Windows shared servers' in docs/SIMULATION_NODE.md)");

        // Suspensions shorter than a minute are not mentioned; the same threshold is used in
        // Measure.
        if (suspended is { } off && off >= TimeSpan.FromMinutes(1))
            said.Add($"this machine was suspended for {SuspendWatch.Humanize(off)} while the case ran");

        if (!anyClock)
        {
            said.Add("no program in this step ever printed a ClockTime" +
                (logs.Count == 0 ? " (it left no log at all)" : "") +
                ", so nothing in it finished an iteration: the step was stuck BEFORE the " +
                "solve — an MPI launch that never came back (run the node's own MPI " +
                "preflight: ZENTARO run-sim-node prints it at startup), a decomposition, or a " +
                "disk that stopped answering");
            return Join(said);
        }

        // Divides null through when no solver log matched, leaving own null.
        var own = mine.ClockSeconds / 60;
        // Both figures are shown only when the solver's clock differs from the sum of all programs
        // by half a minute or more.
        var accounts = own != null && Math.Abs(own.Value - accounted) >= 0.5
            ? $"the step's programs account for {Round(accounted)} min (the solver itself {Round(own.Value)} min)"
            : own != null
                ? $"the solver's own clock reached {Round(own.Value)} min"
                : $"the step's programs account for {Round(accounted)} min";
        var sentence = $"{accounts} of the {allowedMinutes} min this step allows";
        if (slept > 0)
            sentence += $", on a clock that counts the {Round(slept)} min the machine was asleep — " +
                $"{Range(atLeast, atMost)} of it really spent running";

        if (lowShare >= RanThroughout)
            said.Add($"{sentence}, so it RAN the whole time: {ranks} rank(s) are too slow for this direction " +
                "inside that budget — give the case more cores, " +
                "or raise --step-timeout (run-sim-node --step-timeout <minutes>). The case itself is fine");
        else if (highShare <= MostlyPaused)
            said.Add(sentence + ", so it spent most of the budget NOT running: something paused the " +
                "process or the machine (sleep or hibernation, a click in the node's console window " +
                "while QuickEdit was on, an RDP session that was disconnected or ended). Nothing here " +
                "is the case's fault, and another attempt is worth making");
        else if (slept > 0)
            said.Add($"{sentence}, which is on both sides of the line: whether {ranks} rank(s) are enough for this " +
                "direction cannot be told from a run the machine slept through. Stop the sleep first (the power " +
                "plan, or run the node as a scheduled task: 'Windows shared servers' in docs/SIMULATION_NODE.md); " +
                "the case itself is not at fault, and another attempt is worth making");
        else
            said.Add($"{sentence} ({Round(accounted / allowedMinutes * 100)} % of the budget), " +
                $"which is between the two readings: either {ranks} rank(s) are marginal for this direction, or " +
                "the machine was paused for part of it. The gap is " + Round(allowedMinutes - accounted) + " min");

        // The per-program breakdown adds nothing when the step wrote a single log.
        if (logs.Count > 1)
            said.Add("per program: " + string.Join(", ", logs.Select(l =>
                l.Log + " " +
                (l.ClockSeconds is { } seconds ? Round(seconds / 60) + " min" : "no clock") +
                (l.LastTime is { } time ? " to Time " + Round(time) : ""))));

        return Join(said);
    }

    /// <summary>The sentence of <see cref="Verdict"/>.</summary>
    public static string Diagnose(string caseDir, IEnumerable<string?>? commands, string? stepLogFile,
        int allowedMinutes, DateTime startedUtc, int ranks,
        TimeSpan? suspended = null, IReadOnlyDictionary<string, long>? marks = null)
        => Verdict(caseDir, commands, stepLogFile, allowedMinutes, startedUtc, ranks, suspended, marks).Why;

    /// <summary>
    /// The cause and the sentence of a timed-out step, both decided from one reading of
    /// its logs, so a caller that acts on the cause cannot disagree with the report.
    /// </summary>
    public static StepTimeoutVerdict Verdict(string caseDir, IEnumerable<string?>? commands, string? stepLogFile,
        int allowedMinutes, DateTime startedUtc, int ranks,
        TimeSpan? suspended = null, IReadOnlyDictionary<string, long>? marks = null)
    {
        // Wall minutes are clamped at 0 so a start time later than now does not give negative
        // unticked time.
        var wallMinutes = Math.Max(0, (DateTime.UtcNow - startedUtc).TotalMinutes);
        var logs = ReadStepLogs(caseDir, commands, startedUtc, marks);
        return new StepTimeoutVerdict(
            Classify(allowedMinutes, wallMinutes, logs, suspended),
            Explain(allowedMinutes, wallMinutes, logs, stepLogFile, ranks, suspended));
    }

    public static StepTimeoutCause Classify(int allowedMinutes, double wallMinutes,
        IReadOnlyList<ProgramClock>? logs, TimeSpan? suspended = null)
    {
        var shares = Measure(allowedMinutes, wallMinutes, logs ?? Array.Empty<ProgramClock>(), suspended);
        if (!shares.AnyClock)
            return StepTimeoutCause.NeverIterated;
        // RanThroughout is tested before MostlyPaused, and the order matches Explain's so cause
        // and sentence always agree.
        if (shares.LowShare >= RanThroughout)
            return StepTimeoutCause.RanThroughout;
        if (shares.HighShare <= MostlyPaused)
            return StepTimeoutCause.MostlyPaused;
        return StepTimeoutCause.Unclear;
    }

    private static Shares Measure(int allowedMinutes, double wallMinutes,
        IReadOnlyList<ProgramClock> logs, TimeSpan? suspended)
    {
        // Clocks of every program in the step are summed, so programs run one after another add up
        // to the step's total.
        var accounted = logs.Sum(l => l.ClockSeconds.GetValueOrDefault() / 60);
        // A ClockTime of exactly 0 does not count as an iteration, so a log holding only zeros
        // reads as NeverIterated.
        var anyClock = logs.Any(l => l.ClockSeconds > 0);
        var unticked = wallMinutes - allowedMinutes;
        // Slept is the larger of the untracked wall time and the reported suspension, not their
        // sum, so one sleep seen both ways is counted once.
        var slept = Math.Max(
            unticked >= MinSleepMinutes ? unticked : 0,
            suspended is { } off && off >= TimeSpan.FromMinutes(1) ? off.TotalMinutes : 0);
        // The share that surely ran assumes every slept minute was counted by the program clocks;
        // atMost assumes none was, capped at the budget. Example: 120 min allowed, 100 accounted,
        // 30 slept gives 70 to 100 min, shares 0.58 to 0.83.
        var atLeast = Math.Max(0, accounted - slept);
        var atMost = Math.Min(accounted, allowedMinutes);
        // A zero or negative budget yields shares of 0, which Classify reads as MostlyPaused
        // whenever any clock ticked.
        var lowShare = allowedMinutes > 0 ? atLeast / allowedMinutes : 0;
        var highShare = allowedMinutes > 0 ? atMost / allowedMinutes : 0;
        return new Shares(anyClock, accounted, unticked, slept, atLeast, atMost, lowShare, highShare);
    }

    private static string Join(List<string> said) => "Why: " + string.Join(". ", said) + ".";

    /// <summary>
    /// Collapses to one number when both ends round alike, e.g. 70.2 and 70.4 give "70 min".
    /// </summary>
    private static string Range(double low, double high) =>
        Round(low) == Round(high) ? Round(high) + " min" : Round(low) + " to " + Round(high) + " min";

    /// <summary>
    /// One decimal under 10, whole numbers above, in invariant culture so reports read the same on
    /// every locale.
    /// </summary>
    private static string Round(double value) =>
        Math.Round(value, value < 10 ? 1 : 0).ToString(CultureInfo.InvariantCulture);

    private readonly record struct Shares(
        bool AnyClock, double AccountedMinutes, double Unticked, double Slept,
        double AtLeast, double AtMost, double LowShare, double HighShare);
}
