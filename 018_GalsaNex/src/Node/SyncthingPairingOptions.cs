using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaNex.Node;

public sealed class SyncthingPairingOptions
{
    public required string NodeDir { get; init; }

    // worker start: join the home master instead of configuring a local one.
    public bool Worker { get; init; } = true;

    /// <summary>
    /// Upper bound on waiting for the mesh, checked every MeshPoll; 30 minutes at 15 seconds gives
    /// about 120 polls.
    /// </summary>
    public TimeSpan MeshTimeout { get; init; } = TimeSpan.FromMinutes(30);

    public TimeSpan MeshPoll { get; init; } = TimeSpan.FromSeconds(15);

    // Why the worker refuses to send for now, and a folder where the result
    // goes when it does send.
    public string? WorkerOffBecause { get; init; }
    /// <summary>
    /// Only meaningful when WorkerOffBecause is unset and the worker sends.
    /// </summary>
    public string? DoneDir { get; init; }

    // Where a worker syncthing is reachable.
    public string? WorkerHome { get; init; }

    public string? MasterDir { get; init; }

    // Where the master syncthing is reachable.
    public string? MasterHome { get; init; }

    // The folder on the home master joined by worker devices.
    public string? MasterMeshDir { get; init; }

    // Where THIS worker shares. Absent skips the worker share.
    public string? WorkerMeshDir { get; init; }

    // The scheduled sync cadences.
    public TimeSpan MasterInterval { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Workers sync five times less often than the master's 60 second cadence.
    /// </summary>
    public TimeSpan WorkerInterval { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Host, Processes, Delay, Now and the HTTP seams default to the live system and are replaced
    /// in tests.
    /// </summary>
    public ISyncthingHost Host { get; init; } = SystemSyncthingHost.Instance;
    public ISyncthingProcesses Processes { get; init; } = SyncthingProcesses.Instance;
    /// <summary>
    /// Same signature HomeLock.AcquireAsync takes for its retry delay, so this can be passed
    /// straight through.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    // Release metadata + tarball transport.
    public HttpMessageHandler? DownloadHttp { get; init; }

    // Loopback port free-ness (tests seam it).
    public Func<int, bool>? PortIsFree { get; init; }

    // The syncthing API transport.
    public HttpMessageHandler? SyncthingHttp { get; init; }
}
