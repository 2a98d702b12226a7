using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;

namespace GalsaNex.Node;

// How the manager reaches, and whether it may start, a Syncthing instance.
public sealed class SyncthingManagerOptions
{
    // What node.json asked for ("auto", "per-user", "system", "adopt"), or an
    // origin naming the path that really decided something else - used only in
    // log lines.
    public required string Role { get; init; }

    /// <summary>
    /// Home, Url and ApiKey are alternative ways to reach an instance; which of them are set
    /// follows the discovered source.
    /// </summary>
    public string? Home { get; init; }             // a config folder to run against
    public string? Url { get; init; }              // an existing Syncthing to adopt
    public string? ApiKey { get; init; }
    /// <summary>
    /// False for adopted instances such as the environment connection or the machine's service,
    /// which this node must not start or reconfigure.
    /// </summary>
    public bool MayStart { get; init; }            // whether this node may start an instance itself

    public string? Exe { get; init; }              // the launcher, when already known
    /// <summary>
    /// Called only when Exe is not already known; a null result means no launcher could be found.
    /// </summary>
    public Func<CancellationToken, Task<string?>>? ResolveExe { get; init; }

    /// <summary>
    /// Ports already claimed elsewhere, so a started instance picks a GUI port clear of them and of
    /// any PortIsFree rejects.
    /// </summary>
    public Func<IReadOnlyCollection<int>>? ReservedPorts { get; init; }
    public Func<int, bool>? PortIsFree { get; init; }

    /// <summary>
    /// When set, expected to be a loopback handler that bypasses any proxy.
    /// </summary>
    public HttpMessageHandler? Http { get; init; }
    public ISyncthingProcesses Processes { get; init; } = SyncthingProcesses.Instance;
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan LockTimeout { get; init; } = TimeSpan.FromSeconds(90);
    // Injected rather than Task.Delay wherever a wait exists, so the tests sleep
    // on a clock that is theirs rather than on the real one.
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    public Action<string> Log { get; init; } = _ => { };

    // The lines `status` shows against "Syncthing:", kept apart from Role (which
    // is a token).
    public string Describe { get; init; } = "";
    // A hint appended when the failure comes from the machine's own configuration
    // and there is something for the user to try.
    public string? PermissionHint { get; init; }
}
