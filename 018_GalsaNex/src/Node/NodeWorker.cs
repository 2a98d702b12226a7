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
