using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalsaNex.Node;

/// <summary>
/// What a worker delivered for a case.
/// </summary>
public sealed record CaseResult(
  string? ResultUri,
  string? Sha256 = null,
  long? Bytes = null,
  IReadOnlyDictionary<string, object?>? Metrics = null);

/// <summary>
/// Raised by a solve command when the case cannot be retried to any purpose - the
/// same inputs will fail the same way again.
/// </summary>
public sealed class FatalCaseException : Exception {
  /// <summary>
  /// Only a message is kept; there is no inner exception.
  /// </summary>
  public FatalCaseException(string message) : base(message) { }
}

public sealed class NodeWorkerOptions {
  public required string WorkerId { get; init; }
  public string? Host { get; init; }
  public string? Cluster { get; init; }
  /// <summary>The splits this worker asks for.</summary>
  public IReadOnlyList<string>? Splits { get; init; }

  /// <summary>
  /// The case ids this machine would re-offer if it were starting cold, read fresh at
  /// each poll.
  /// </summary>
  public Func<IReadOnlyList<string>>? ResumeCaseIds { get; init; }
  /// <summary>
  /// Null here carries no number of its own; how it limits the run is decided by the worker.
  /// </summary>
  public int? MaxCases { get; init; }
  public bool Stay { get; init; }

  public Func<string>? Preflight { get; init; }
  public IReadOnlyList<string>? Recipes { get; init; }
  /// <summary>
  /// A struct-or-record default if not set; no required marker enforces it.
  /// </summary>
  public BuildIdentity Build { get; init; }

  /// <summary>Waits between idle polls.</summary>
  public TimeSpan IdleBackoff { get; init; } = TimeSpan.FromSeconds(60);
  /// <summary>Idle polls with nothing offered before the machine stops asking.</summary>
  public int MaxIdlePolls { get; init; } = 10;

  /// <summary>
  /// Asked at a safe point: a direction in the middle of a case, or an idle moment.
  /// Set together with <see cref="ActivateBuild"/>.
  /// </summary>
  public Func<CancellationToken, Task<UpdateDecision>>? UpdateCheck { get; init; }

  /// <summary>Points current at a build already prepared.</summary>
  public Action<string>? ActivateBuild { get; init; }

  /// <summary>
  /// Set when running under <c>E3D node supervise</c>, which waits out an exit and
  /// starts the worker again.
  /// </summary>
  public bool Supervised { get; init; }

  /// <summary>The node has reached the broker and been answered.</summary>
  public Action? Proven { get; init; }

  /// <summary>The case was delivered.</summary>
  public Action<LeasedCase, CaseResult>? Delivered { get; init; }

  /// <summary>Where a delivery the broker never acknowledged is remembered.</summary>
  public string? UndeliveredPath { get; init; }

  /// <summary>Releases memory that is no longer used, between cases.</summary>
  public Func<CancellationToken, Task>? Sweep { get; init; }

  /// <summary>How often <see cref="Sweep"/> runs while cases are pulled back to back.</summary>
  public TimeSpan SweepEvery { get; init; } = TimeSpan.FromMinutes(30);

  /// <summary>
  /// Holds the machine awake while a case is solving; disposing the result releases it.
  /// </summary>
  public Func<string, IDisposable>? KeepAwake { get; init; }

  /// <summary>
  /// How long the machine slept between two checks, or null when it did not.
  /// </summary>
  public Func<TimeSpan?>? SuspendCheck { get; init; }

  /// <summary>
  /// A heartbeat that has not succeeded for this long, while a case is running, is
  /// treated as a stall. Null disables the check.
  /// </summary>
  public TimeSpan? HeartbeatStall { get; init; }

  /// <summary>Picks up a local build change sooner than the next poll.</summary>
  public INodeWatcher? Watcher { get; init; }

  /// <summary>
  /// How long the worker keeps trying to have a case's answer acknowledged by the broker.
  /// </summary>
  public TimeSpan CompletePatience { get; init; } = TimeSpan.FromHours(2);

  /// <summary>What one case may cost in wall clock before it is reported as failed.</summary>
  public TimeSpan CaseTimeout { get; init; } = TimeSpan.FromDays(7);

  /// <summary>
  /// How often each diagnostics recipe's upload is re-armed while a case is running.
  /// </summary>
  public TimeSpan TelemetryFlush { get; init; } = TimeSpan.FromSeconds(30);

  /// <summary>
  /// Heartbeat at 5 min against a 15 min lease allows about three heartbeats before a lease runs
  /// out.
  /// </summary>
  public TimeSpan Lease { get; init; } = TimeSpan.FromMinutes(15);
  public TimeSpan Heartbeat { get; init; } = TimeSpan.FromMinutes(5);

  /// <summary>The most the polling pause grows to while repeated pulls hit an outage.</summary>
  public TimeSpan MaxOutageBackoff { get; init; } = TimeSpan.FromMinutes(5);
}

/// <summary>
/// Raised when a case yields at a direction boundary.
/// </summary>
public sealed class CaseYieldedException : Exception {
  public CaseYieldedException(string caseId)
    : base($"{caseId} yielded at a direction boundary") { }
}

public sealed class NodeWorkerIo {
  public TextWriter Out { get; init; } = Console.Out;
  public TextWriter Err { get; init; } = Console.Error;
  /// <summary>
  /// Replaceable so tests can run the worker's waits without real time passing.
  /// </summary>
  public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
    (t, token) => Task.Delay(t, token);
  /// <summary>
  /// UTC by default, so stored or compared times do not shift with the machine's time zone.
  /// </summary>
  public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
}

public sealed partial class NodeWorker {
  /// <summary>
  /// Leases one case at a time and solves it, until told to stop, a case shows this node cannot run
  /// cases, a staged build takes over, or (without <see cref="NodeWorkerOptions.Stay"/>) the broker has
  /// offered nothing for <see cref="NodeWorkerOptions.MaxIdlePolls"/> polls. Returns the exit code.
  /// </summary>
  public async Task<int> RunAsync(CancellationToken shutdown) {
    _sweepStop = shutdown;
    int idle = 0;
    while (_stop == null && !shutdown.IsCancellationRequested) {
      if (_o.MaxCases is int most && CasesCompleted >= most) break;
      await DeliverUndelivered(shutdown).ConfigureAwait(false);

      // An idle moment is a safe point for a build that is ready.
      UpdateDecision update = await Update(shutdown).ConfigureAwait(false);
      if (update.Ready && SwitchTo(update, "between cases")) { _stop = ExitUpdateStaged; break; }

      string? refusal;
      try { refusal = _o.Preflight?.Invoke(); }
      catch (Exception ex) { refusal = ex.Message; }
      if (refusal != null) {
        _io.Err.WriteLine($"[error] this node cannot take a case: {refusal}");
        return ExitNodeCannotRun;
      }

      LeasedCase[] offered;
      try {
        offered = update.Drain ? [] : await _client.LeaseAsync(_token, _o.WorkerId, 1, (int)_o.Lease.TotalSeconds, _o.Splits,
          _o.Host ?? Environment.MachineName, _o.Cluster ?? "", _o.ResumeCaseIds?.Invoke(), shutdown, _o.Build, _o.Recipes)
          .ConfigureAwait(false);
      } catch (OperationCanceledException) when (shutdown.IsCancellationRequested) {
        break;
      } catch (BrokerException ex) when (ex.StatusCode is 401 or 403) {
        _io.Err.WriteLine($"[error] the broker refused this node's credential ({ex.StatusCode}: {ex.Message}); pair it again with `E3D node pair`");
        return ExitCredentialRefused;
      } catch (Exception ex) {
        string why = IsUnreachable(ex) ? $"the broker at {_client.BaseUrl} cannot be reached ({ex.Message})"
          : $"the broker did not lease ({ex.Message})";
        if (!_o.Stay && ++idle >= _o.MaxIdlePolls) {
          _io.Err.WriteLine($"[error] {why}; stopping after {idle} tries");
          return ExitBrokerUnreachable;
        }
        if (!await WaitOut(why, shutdown).ConfigureAwait(false)) break;
        continue;
      }
      if (!_proven) {
        _proven = true;
        try { _o.Proven?.Invoke(); }
        catch (Exception ex) { _io.Err.WriteLine($"[warn] could not mark this build as proven: {ex.Message}"); }
      }
      Recovered();

      if (offered.Length == 0) {
        if (!_saidIdle)
          _io.Out.WriteLine(update.Drain ? $"[info] the broker asks this node to drain ({update.DrainReason ?? "no reason given"}); it takes no new case"
            : $"[info] no case is waiting; asking again every {_o.IdleBackoff.TotalSeconds:0} s");
        _saidIdle = true;
        if (!_o.Stay && !update.Drain && ++idle >= _o.MaxIdlePolls) {
          _io.Out.WriteLine($"[info] nothing was offered in {idle} polls; stopping");
          break;
        }
        Sweep(force: false);
        try { await _io.Delay(_o.IdleBackoff, shutdown).ConfigureAwait(false); }
        catch (OperationCanceledException) { break; }
        continue;
      }
      idle = 0;
      _saidIdle = false;
      foreach (LeasedCase leased in offered) await Solve(leased, shutdown).ConfigureAwait(false);
      Sweep(force: false);
    }
    return _stop ?? ExitOk;
  }

  /// <summary>Runs one leased case under its heartbeat, watchdog and deadline, then settles it with the broker.</summary>
  private async Task Solve(LeasedCase leased, CancellationToken shutdown) {
    ForgetIdleSuspend(leased);
    _io.Out.WriteLine($"[info] leased {leased.CaseId} (attempt {leased.Attempt})");
    Watch(w => w.CaseStarted(leased));
    using var settled = new CancellationTokenSource();
    using var leaseLost = new CancellationTokenSource();
    using var timedOut = new CancellationTokenSource();
    using var yieldNow = new CancellationTokenSource();
    using var running = CancellationTokenSource.CreateLinkedTokenSource(shutdown, leaseLost.Token, timedOut.Token, yieldNow.Token);
    var clock = new BeatClock(_io.Now());
    var outbox = new TelemetryOutbox(this, leased, shutdown);
    string detail = "started";
    var progress = new InlineProgress(line => {
      if (line.StartsWith(NodeProgress.TelemetryPrefix, StringComparison.Ordinal)) outbox.Offer(line);
      else detail = line;
      Watch(w => w.Progress(line));
    });
    Task beat = Beat(leased, () => detail, leaseLost, settled.Token, yieldNow, clock);
    Task watchdog = Watchdog(leased, clock, leaseLost, settled.Token);
    Task deadline = Deadline(timedOut, settled.Token);
    CaseResult? result = null;
    Exception? failure = null;
    try {
      using (_o.KeepAwake?.Invoke(leased.CaseId))
        result = await _runner.RunAsync(leased, progress, running.Token).ConfigureAwait(false);
    } catch (Exception ex) {
      failure = ex;
    }
    settled.Cancel();
    await Quietly(beat).ConfigureAwait(false);
    await Quietly(watchdog).ConfigureAwait(false);
    await Quietly(deadline).ConfigureAwait(false);
    await outbox.CloseAsync(!leaseLost.IsCancellationRequested, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
    Watch(w => w.CaseEnded(leased.CaseId));

    if (failure == null && result != null) {
      await Deliver(leased, result, shutdown).ConfigureAwait(false);
      if (_yieldTarget != null && SwitchTo(UpdateDecision.None with { Ready = true, Target = _yieldTarget }, "after the case in flight"))
        _stop = ExitUpdateStaged;
      return;
    }
    if (shutdown.IsCancellationRequested) {
      _io.Out.WriteLine($"[info] stopping: {leased.CaseId} goes back to the broker");
      await ReleaseQuietly(leased, "node stopped").ConfigureAwait(false);
      return;
    }
    if (clock.Stuck) return;                                       // the watchdog has said why
    if (leaseLost.IsCancellationRequested) { LostIt(leased); return; }
    if (yieldNow.IsCancellationRequested || failure is CaseYieldedException) {
      await ReleaseQuietly(leased, $"paused for build {_yieldTarget}").ConfigureAwait(false);
      if (SwitchTo(UpdateDecision.None with { Ready = true, Target = _yieldTarget }, $"{leased.CaseId} paused")) _stop = ExitUpdateStaged;
      return;
    }
    if (timedOut.IsCancellationRequested) {
      await Fail(leased, TimeoutMessage() + SuspendNote(), true, shutdown).ConfigureAwait(false);
      return;
    }
    switch (failure) {
      case NodeCapabilityException cap:
        await GiveBackAndStop(leased, $"this node cannot serve '{cap.Recipe}' cases: {cap.Message}").ConfigureAwait(false);
        return;
      case MeshUnavailableException:
        _io.Err.WriteLine($"[warn] {leased.CaseId}: {failure.Message}");
        await ReleaseQuietly(leased, "mesh unavailable").ConfigureAwait(false);
        return;
    }
    if (DiskSpace.IsFull(failure!, out string full)) {
      await GiveBackAndStop(leased, $"the disk is full: {full}").ConfigureAwait(false);
      return;
    }
    if (BrokenInstall.Describes(failure!, out string broken)) {
      await GiveBackAndStop(leased, $"this node's install is not whole ({broken}); install it again").ConfigureAwait(false);
      return;
    }
    await Fail(leased, failure!.Message + SuspendNote(), failure is not FatalCaseException, shutdown).ConfigureAwait(false);
  }

  /// <summary>
  /// Hands a solved case in, retrying an outage up to <see cref="NodeWorkerOptions.CompletePatience"/>; what
  /// still cannot be handed in is kept to deliver later.
  /// </summary>
  private async Task<Delivery> Deliver(LeasedCase leased, CaseResult result, CancellationToken shutdown) {
    var metrics = result.Metrics?.ToDictionary(m => m.Key, m => m.Value) ?? new Dictionary<string, object?>();
    using var patience = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
    patience.CancelAfter(_o.CompletePatience);
    try {
      await Retry(() => _client.CompleteAsync(_token, leased.LeaseId, leased.CaseId, result.ResultUri, result.Sha256, result.Bytes,
        metrics, patience.Token), patience.Token, CompleteAttempts).ConfigureAwait(false);
    } catch (BrokerException ex) when (ex.StatusCode == 409) {
      LostIt(leased);
      return Delivery.LeaseGone;
    } catch (BrokerException ex) when (ex.StatusCode < 500) {
      _io.Err.WriteLine($"[warn] the broker refused the result of {leased.CaseId} ({ex.StatusCode}: {ex.Message}); it stays in {result.ResultUri}");
      return Delivery.LeaseGone;
    } catch (Exception ex) when (IsTransient(ex) || ex is OperationCanceledException) {
      if (!Keep(leased, result, metrics!)) return Delivery.LeaseGone;
      _io.Err.WriteLine($"[warn] {leased.CaseId} is solved but the broker did not take it ({ex.Message}); kept to deliver later");
      return Delivery.Kept;
    }
    CasesCompleted++;
    _io.Out.WriteLine($"[info] delivered {leased.CaseId}");
    try { _o.Delivered?.Invoke(leased, result); }
    catch (Exception ex) { _io.Out.WriteLine($"[warn] after delivering {leased.CaseId}: {ex.Message}"); }
    return Delivery.Done;
  }

  /// <summary>Reports a failed case, its error clipped to what the broker keeps.</summary>
  private async Task Fail(LeasedCase leased, string error, bool retryable, CancellationToken shutdown) {
    string clipped = ClipKeepingBothEnds(error, MaxErrorChars);
    _io.Err.WriteLine($"[error] {leased.CaseId} failed{(retryable ? "" : ", and cannot be retried")}: {clipped}");
    try {
      await Retry(() => _client.FailAsync(_token, leased.LeaseId, clipped, retryable, shutdown), shutdown).ConfigureAwait(false);
    } catch (BrokerException ex) when (ex.StatusCode == 409) {
      LostIt(leased);
    } catch (Exception ex) {
      _io.Err.WriteLine($"[warn] could not report the failure of {leased.CaseId} ({ex.Message}); the lease will expire instead");
    }
  }
}
