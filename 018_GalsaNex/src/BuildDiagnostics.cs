using System.Collections.Concurrent;

namespace GalsaNex;

/// <summary>
/// A warning channel that lives for the duration of one build. Warnings are deduplicated and reported once,
/// rather than once per case.
/// </summary>
/// <remarks>
/// Scoped through an <see cref="AsyncLocal{T}"/> rather than passed through every signature. Nested scopes
/// restore their parent on dispose.
/// </remarks>
public sealed class BuildDiagnostics : IDisposable
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations and child tasks, so parallel case writes inside
    /// one build share the same scope.
    /// </summary>
    private static readonly AsyncLocal<BuildDiagnostics?> Scope = new();

    /// <summary>Opens a collection scope; disposing it restores the enclosing scope.</summary>
    public static BuildDiagnostics Begin()
    {
        // The previous value is captured as the parent before the new scope replaces it.
        var scope = new BuildDiagnostics(Scope.Value);
        Scope.Value = scope;
        return scope;
    }

    /// <summary>The active scope, or null outside a build.</summary>
    public static BuildDiagnostics? Current => Scope.Value;

    private readonly BuildDiagnostics? _outer;
    private readonly object _lock = new();
    private readonly List<string> _warnings = new();
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    // Raw reasons of the drops already reported by ObserveModify, so AddLog does not report them again.
    private readonly HashSet<string> _rawDrops = new(StringComparer.Ordinal);

    // Number of distinct dropped entries reported through ObserveModify.
    private int _drops;

    private BuildDiagnostics(BuildDiagnostics? outer) => _outer = outer;

    public void Dispose()
    {
        // Only the active scope restores its parent; disposing an outer scope while an inner one
        // is active leaves the inner one in place.
        if (ReferenceEquals(Scope.Value, this))
            Scope.Value = _outer;
    }

    /// <summary>
    /// Records an entry whose modification result reports a failure. No-op outside a build.
    /// </summary>
    internal static void ObserveModify(DirectoryContainer target, Entry entry, string result)
    {
        var diag = Scope.Value;
        // Successful modifications and calls outside any build are ignored.
        if (diag is null || !ModLogDiagnostics.IsFailure(result))
            return;

        var regionPrefix = string.IsNullOrEmpty(target?.Name) ? "" : target!.Name + ": ";
        // The message includes region, path and key, so the same failure on two different entries
        // yields two warnings.
        var message = $"{regionPrefix}{entry.Address.ToCasePath()} '{entry.Key}' did not apply — {result.Trim()}";
        lock (diag._lock)
        {
            // The raw reason is recorded even when the full message is a duplicate, so AddLog can
            // still skip it.
            diag._rawDrops.Add(result.Trim());
            if (diag._reported.Add(message))
            {
                diag._warnings.Add(message);
                // Counted only for new messages, so repeated drops of the same entry count once.
                diag._drops++;
            }
        }
    }

    /// <summary>Warnings collected, in first-seen order, each reported once.</summary>
    public IReadOnlyList<string> Warnings
    {
        // A copy is returned so callers can enumerate it while other threads keep adding.
        get { lock (_lock) return _warnings.ToArray(); }
    }

    /// <summary>How many of the collected warnings are entries a dictionary did not accept.</summary>
    public int DroppedEntries
    {
        get { lock (_lock) return _drops; }
    }

    public void Add(string warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
            return;
        lock (_lock)
        {
            // Deduplicated on the trimmed text, so warnings differing only in surrounding
            // whitespace count once.
            if (_reported.Add(warning.Trim()))
                _warnings.Add(warning.Trim());
        }
    }

    /// <summary>
    /// Collects the problem lines of a case-writing log: failures, warnings and files that were not written.
    /// A leading "WARNING:" is stripped, lines are deduplicated, and failures already reported through
    /// ObserveModify are skipped.
    /// </summary>
    public void AddLog(string source, string log)
    {
        if (string.IsNullOrEmpty(log))
            return;
        foreach (var raw in log.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            bool failure = ModLogDiagnostics.IsFailure(line);
            bool warning = line.Contains("WARNING", StringComparison.Ordinal);
            bool unwritten = line.Contains("was NOT written", StringComparison.Ordinal);
            // Only failures, warnings and unwritten-file lines are kept; all other log lines are
            // dropped.
            if (!failure && !warning && !unwritten)
                continue;
            // "WARNING: " is framing, not content, so it is kept out of the dedup key.
            if (line.StartsWith("WARNING:", StringComparison.Ordinal))
                line = line["WARNING:".Length..].TrimStart();
            var entry = string.IsNullOrEmpty(source) ? line : source + ": " + line;
            lock (_lock)
            {
                // Compared against the trimmed raw line, before the "WARNING:" prefix was
                // stripped, because ObserveModify stored the trimmed result text.
                if (failure && _rawDrops.Contains(raw.Trim()))
                    continue; // already reported by ObserveModify
                if (_reported.Add(entry))
                    _warnings.Add(entry);
            }
        }
    }

    /// <summary>
    /// Prints the collected warnings, one "warning: " line each. Returns how many were printed.
    /// </summary>
    public int WriteTo(TextWriter writer)
    {
        // One snapshot is used for both printing and the count, so the returned number matches the
        // lines written.
        var snapshot = Warnings;
        foreach (var warning in snapshot)
            writer.WriteLine("warning: " + warning);
        return snapshot.Count;
    }
}
