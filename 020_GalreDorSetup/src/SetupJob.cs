using System.Collections.Concurrent;

namespace GalreDor.Setup;

/// <summary>
/// One running operation, started behind a <see cref="IProgress{T}"/> the UI can drain on its own thread.
/// </summary>
public sealed class SetupJob
{
    private volatile SetupProgress? _latest;
    private DateTime? _cancelRequestedUtc;
    private volatile bool _finished;
    private SetupResult? _result;

    public string CapabilityId { get; }

    public string OptionTitle { get; }

    /// <summary>When the job was created.</summary>
    public DateTime StartedUtc { get; }

    /// <summary>Whether the operation has announced its outcome.</summary>
    public bool IsFinished => _finished;

    public SetupResult? Result => _result;

    public SetupProgress? Latest => _latest;

    /// <summary>Whether the operator has asked this operation to stop.</summary>
    public bool CancellationRequested => _cts.IsCancellationRequested;

    /// <summary>
    /// When the operator asked to stop (first <c>Cancel</c> call). Null until then; this is the operator's
    /// own stopwatch, distinct from how long the underlying work has been running.
    /// </summary>
    public DateTime? CancelRequestedUtc => _cancelRequestedUtc;

    /// <summary>How long the stop has been pending, measured from the first <c>Cancel</c>; zero when not asked.</summary>
    public TimeSpan SinceCancelRequested => _cancelRequestedUtc is { } at ? DateTime.UtcNow - at : TimeSpan.Zero;

    private readonly ConcurrentQueue<SetupProgress> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<string> _log = new();
    private readonly object _logGate = new();

    private SetupJob(string capabilityId, string optionTitle)
    {
        CapabilityId = capabilityId;
        OptionTitle = optionTitle;
        StartedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Run <paramref name="option"/> off the calling thread and report through this job's queue.
    /// When another holder has the install lock, the job finishes at once with a failure naming it.
    /// </summary>
    public static SetupJob Start(string capabilityId, SetupOption option)
    {
        ArgumentNullException.ThrowIfNull(option);
        var job = new SetupJob(capabilityId, option.Title);
        // When the lock is not held by anyone else and no holder comes back, the job still runs
        // without the lock; holder?.Dispose tolerates null.
        var holder = InstallLock.TryAcquire(capabilityId, option.Title, out var contended);
        if (holder is null && contended is not null)
        {
            job._result = SetupResult.Failure(
                option.Title + " is already running elsewhere.",
                contended.Describe() + " Finish or stop it there, then press Re-check.");
            // The result is set before the finished flag, so a reader that sees IsFinished true
            // also sees the result.
            job._finished = true;
            return job;
        }

        var progress = new InlineProgress(job.Push);
        _ = Task.Run(async () =>
        {
            try
            {
                var p = job;
                var result = await option.Run(progress, job._cts.Token).ConfigureAwait(false);
                p._result = result;
            }
            catch (OperationCanceledException)
            {
                // The operator asked for this.
                job._result = SetupResult.CancelledBy(option.Title + " stopped.");
            }
            catch (Exception ex)
            {
                job._result = SetupResult.Failure(option.Title + " failed.", ex.Message);
            }
            finally
            {
                // The install lock is released before the job reports finished, so a re-run
                // started on seeing IsFinished is not refused.
                holder?.Dispose();
                job._finished = true;
            }
        });

        return job;
    }

    /// <summary>
    /// Ask the operation to stop at its next safe point. Records when the ask was first made.
    /// </summary>
    public void Cancel()
    {
        // Only the first call records the time; later calls repeat the cancel without moving the
        // stopwatch.
        _cancelRequestedUtc ??= DateTime.UtcNow;
        try { _cts.Cancel(); } catch (Exception) { }
    }

    private void Push(SetupProgress p)
    {
        if (p is null)
        {
            return;
        }

        _latest = p;
        _pending.Enqueue(p);
        // The queue is capped at 2000 entries. When the UI does not drain it, the oldest entries
        // are dropped, while _latest still holds the newest.
        while (_pending.Count > MaxRetainedLines && _pending.TryDequeue(out _)) { }
        if (!string.IsNullOrEmpty(p.Message))
        {
            lock (_logGate)
            {
                _log.Add(p.Message);
                if (_log.Count > MaxRetainedLines)
                {
                    // The log keeps only the last 2000 messages; progress updates with an empty
                    // message are not logged.
                    _log.RemoveRange(0, _log.Count - MaxRetainedLines);
                }
            }
        }
    }

    /// <summary>Everything reported since the last call, in order. Called on the UI thread.</summary>
    public List<SetupProgress> DrainPending()
    {
        var drained = new List<SetupProgress>();
        while (_pending.TryDequeue(out var p))
        {
            drained.Add(p);
        }

        return drained;
    }

    /// <summary>Every line reported so far, for the details pane.</summary>
    public List<string> LogSnapshot()
    {
        lock (_logGate)
        {
            return new List<string>(_log);
        }
    }

    /// <summary>How long the operation has been running.</summary>
    public TimeSpan Elapsed => DateTime.UtcNow - StartedUtc;

    private const int MaxRetainedLines = 2000;

    private sealed class InlineProgress : IProgress<SetupProgress>
    {
        private readonly Action<SetupProgress> _handler;

        public InlineProgress(Action<SetupProgress> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Reports synchronously on the worker's thread, with no context capture as
        /// Progress&lt;T&gt; would do, so Push must be thread-safe.
        /// </summary>
        public void Report(SetupProgress value) => _handler(value);
    }
}
