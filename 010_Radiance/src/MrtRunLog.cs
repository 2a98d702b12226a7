using System.Diagnostics;

namespace Radiance;

/// <summary>
/// Timestamps and percent-tags everything that leaves an MRT run, so a slow stage can be
/// seen and timed without attaching a profiler to campus-size data. A host parses the
/// output: a "{%} " prefixed line sets its progress gauge, every other line is a message
/// for its result log, and each stage's closing message carries its duration.
/// </summary>
public sealed class MrtRunLog {
    /// <summary>
    /// Hosts recognise progress lines by this exact prefix; changing it breaks their gauge.
    /// </summary>
    private const string ProgressKey = "{%} ";

    /// <summary>
    /// Every public member takes this lock, and events are raised inside it; Monitor is reentrant,
    /// so a handler may call back into the log on the same thread.
    /// </summary>
    private readonly object _gate = new object();
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private Stopwatch _stage;
    private string _stageName;
    private int _stageTo;

    /// <summary>Every text line the log writes, in production order (timing included), for
    /// hosts that keep a text log of the run.</summary>
    public event Action<string> LineWritten;

    /// <summary>Raised with every reported percent, together with the name of the open stage
    /// (null when no stage is open).</summary>
    public event Action<string, int> ProgressChanged;

    /// <summary>Opens a timed stage: announces it, reports its start on the gauge, and times
    /// everything up to the next stage or <see cref="EndStage"/>. A new stage first closes the
    /// previous one, so sequential stages need no closing calls.</summary>
    public void Stage(string name, int from, int to) {
        lock (_gate) {
            // The previous stage is closed before the fields change, so its duration line carries
            // its own name.
            EndStageCore();
            _stageName = name;
            // EndStage does not reset this, so Advance after a closed stage still aims at that
            // stage's end.
            _stageTo = to;
            _stage = Stopwatch.StartNew();
            Line(name + "...");
            Percent(from);
        }
    }

    /// <summary>An indented detail line of the open stage (scene loaded, cache hit, point
    /// count, batching estimate...).</summary>
    public void Detail(string message) {
        lock (_gate) Line("  " + message);
    }

    /// <summary>Moves the gauge to a 0–1 fraction of the span from <paramref name="from"/> to
    /// the open stage's end, so long calls can show progress between real milestones.</summary>
    public void Advance(int from, double fraction) {
        // Example: from 20, stage end 60, fraction 0.5 gives 40.
        lock (_gate) Percent(from + (int)((_stageTo - from) * Math.Clamp(fraction, 0.0, 1.0)));
    }

    /// <summary>Closes the open stage and writes its duration to the result log.</summary>
    public void EndStage() {
        lock (_gate) EndStageCore();
    }

    /// <summary>Closes the open stage and announces the whole run.</summary>
    public void Finish() {
        lock (_gate) {
            EndStageCore();
            // The gauge always ends at 100, whatever the last stage reported.
            Percent(100);
            Line("MRT run finished in " + Format(_total.Elapsed));
        }
    }

    private void EndStageCore() {
        // With no open stage nothing is written, so repeated EndStage calls are harmless.
        if (_stage == null) return;
        Line("  " + _stageName + " done in " + Format(_stage.Elapsed));
        _stage = null;
        _stageName = null;
    }


    /// <summary>A line passed through verbatim, so every console write of a run goes through
    /// one writer.</summary>
    public void Raw(string line) {
        lock (_gate) Line(line);
    }

    /// <summary>Reports an overall percent on the host gauge without opening a timed stage —
    /// for a run that continues the scale already held, where announcing a fresh stage would
    /// reset the gauge and the log.</summary>
    public void OverallPercent(int value) {
        lock (_gate) Percent(value);
    }

    private void Line(string text) {
        Console.WriteLine(text);
        LineWritten?.Invoke(text);
    }

    private void Percent(int value) {
        // Out-of-range values clamp, so the gauge never sees less than 0 or more than 100.
        var clamped = Math.Max(0, Math.Min(100, value));
        Console.WriteLine(ProgressKey + clamped);
        ProgressChanged?.Invoke(_stageName, clamped);
    }

    private static string Format(TimeSpan t) =>
        t.TotalSeconds < 60 ? $"{t.TotalSeconds:F1} s" : $"{(int)t.TotalMinutes} min {t.Seconds:D2} s";
}
