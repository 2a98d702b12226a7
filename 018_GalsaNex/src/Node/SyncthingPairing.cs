using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaNex.Node;

/// <summary>
/// Keeps this machine's Syncthing instances converged with the fleet's master: it asks the broker which master to
/// pair with, finds or starts this machine's instance, adds the master as a device and shares the role's folder
/// with it, and repeats on an interval.
/// <para/>
/// The roles pair in opposite directions over the same folder. A <b>worker</b> shares its <c>done</c> folder
/// <b>send-only</b> with the master. The <b>master</b> is <b>receive-only</b> into its <c>--syncthing-master</c>
/// folder, pairing with every worker the broker lists. The mesh folder runs the other way: the master sends, the
/// workers receive.
/// </summary>
/// <remarks>
/// One machine may hold both roles, so this owns up to two instances: the worker's and the master's. They are told
/// apart by their homes, and the master's home defaults to a directory under the node's.
/// </remarks>
public sealed class SyncthingPairing : IDisposable
{
    /// <summary>The pairing's own folder id, used when the broker's announcement names none.</summary>
    public const string DefaultFolder = "wind-done";

    /// <summary>How often the worker's folder rescans.</summary>
    public const int WorkerRescanSeconds = 900;

    /// <summary>How often the master's folders, and the worker's mesh folder, rescan.</summary>
    public const int MasterRescanSeconds = 3600;

    /// <summary>Patterns that must never cross the wire.</summary>
    public static readonly IReadOnlyList<string> IgnorePatterns = new[] { ".tmp" };

    /// <summary>What a folder id from the broker must look like to be used.</summary>
    static readonly Regex FolderIdPattern = new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant);

    /// <summary>The node's pairing options.</summary>
    readonly SyncthingPairingOptions _o;

    /// <summary>The broker connection, which names the fleet's master.</summary>
    readonly BrokerClient _broker;

    /// <summary>The token the broker is asked with.</summary>
    readonly string _token;

    /// <summary>Where every line this pairing says goes.</summary>
    readonly Action<string> _log;

    /// <summary>The instance that carries the worker's <c>done</c> folder; null until this machine has one.</summary>
    SyncthingManager? _worker;

    /// <summary>The instance that receives the fleet's archives; null unless this machine is the master.</summary>
    SyncthingManager? _master;

    /// <summary>Where the worker's instance lives, so its ports can be kept free of a new instance's.</summary>
    SyncthingCandidate? _workerCandidate;

    /// <summary>When the worker's instance was last checked; null until it has been.</summary>
    DateTimeOffset? _workerCheckedAt;

    /// <summary>Set after a worker-side start or convergence fails, so the next pass tries again rather than
    /// waiting out the whole interval.</summary>
    bool _workerRetry;

    /// <summary>The last master announcement the worker converged the instance on, so a change requires no
    /// interval to pass. A master-less pass leaves this unset.</summary>
    string? _workerConvergedFor;

    /// <summary>Whether the worker's instance has been converged once: only the first time verifies the folders
    /// and reports a problem folder.</summary>
    bool _workerConvergedOnce;

    /// <summary>Whether the master's instance has been converged once: only the first pass reports a problem folder.</summary>
    bool _masterConvergedOnce;

    /// <summary>The worker device id last stated, so it is stated again only when it changes.</summary>
    string? _saidWorkerId;

    /// <summary>The device and folder the master last stated, so the master states its part once and again only when it moves.</summary>
    string? _saidMasterState;

    /// <summary>The periodic loop, and the token that stops it.</summary>
    CancellationTokenSource? _loop;

    /// <summary>The periodic loop's task.</summary>
    Task? _loopTask;

    /// <summary>Where fetched meshes land, set once the worker's mesh folder is up; null until then.</summary>
    MeshFetcher? _meshFetcher;

    /// <summary>Makes Dispose safe to call from more than one shutdown path.</summary>
    int _disposed;

    /// <summary>
    /// Serializes passes: <see cref="SyncAsync"/> is called by the loop and by callers that want one now, so two
    /// passes must not be converging the same instance at once.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Lines said at most once, however many intervals pass.</summary>
    readonly HashSet<string> _saidOnce = new(StringComparer.Ordinal);

    /// <summary>The last warning said per topic: an unchanged problem says nothing again until it clears or changes.</summary>
    readonly Dictionary<string, string> _lastWarning = new(StringComparer.Ordinal);

    /// <summary>
    /// The earliest moment another download is worth trying, after one failed to produce a Syncthing binary, so a
    /// machine without a network does not try again on every pass.
    /// </summary>
    DateTimeOffset _noDownloadBefore = DateTimeOffset.MinValue;

    /// <summary>Constructs the pairing; the per-role managers are created on the first pass.</summary>
    SyncthingPairing(SyncthingPairingOptions options, BrokerClient broker, string token, Action<string> log)
    {
        _o = options;
        _broker = broker;
        _token = token;
        _log = log;
    }

    /// <summary>This machine's worker <c>Syncthing ID</c>, once its instance is up; null before that, or when
    /// this machine is only the master.</summary>
    public string? WorkerDeviceId => _worker?.DeviceId;
    /// <summary>This machine's master <c>Syncthing ID</c>, once its instance is up; null before that, or when
    /// this machine is only a worker.</summary>
    public string? MasterDeviceId => _master?.DeviceId;

    /// <summary>The instance that carries this machine's worker role, once one is up.</summary>
    public SyncthingManager? WorkerInstance => _worker;

    /// <summary>The instance that receives the fleet's archives, once one is up; null when this machine is not the master.</summary>
    public SyncthingManager? MasterInstance => _master;

    /// <summary>Where meshes shared by the master are fetched from; null until the worker's mesh folder is up.</summary>
    public IMeshSource? MeshSource => _meshFetcher;

    /// <summary>Whether this node shares its done folder, which needs the worker role on and a done folder named.</summary>
    bool WorkerRole => _o.Worker && !string.IsNullOrWhiteSpace(_o.DoneDir);

    /// <summary>Whether this node receives the fleet's archives.</summary>
    bool MasterRole => !string.IsNullOrWhiteSpace(_o.MasterDir);

    /// <summary>Where the master's Syncthing instance keeps its state: the named home, or a directory of its
    /// own under the node's.</summary>
    string MasterHome => _o.MasterHome ?? DefaultMasterHome(_o.NodeDir);

    /// <summary>The directory a master instance's state defaults to.</summary>
    public static string DefaultMasterHome(string nodeDir) => Path.Combine(nodeDir, "syncthing-master");

    /// <summary>
    /// Brings the node's Syncthing to the state its roles need, and schedules it to be converged from then on.
    /// A failure here is one line, and the node runs on without it until the next pass brings it up.
    /// </summary>
    public static async Task<SyncthingPairing> StartAsync(
        SyncthingPairingOptions options, BrokerClient broker, string token, Action<string> log, CancellationToken ct)
    {
        SyncthingPairing pairing = new(options, broker, token, log);
        if (!options.Worker)
        {
            log($"[info] syncthing: off for this worker ({options.WorkerOffBecause ?? "--no-syncthing"})");
        }
        else if (string.IsNullOrWhiteSpace(options.DoneDir))
        {
            log("[info] syncthing: no --done folder, so this worker has nothing to share");
        }

        // With neither role there is no loop at all, and the returned pairing stays idle.
        if (!pairing.WorkerRole && !pairing.MasterRole)
        {
            return pairing;
        }

        try
        {
            await pairing.SyncAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelled during start: returned without a loop, since the token that would stop it
            // is already cancelled.
            return pairing;
        }
        catch (Exception e)
        {
            pairing.Warn("start", $"[warn] syncthing: {e.Message}; this node runs on without it for now");
        }

        // The loop starts even after a failed first pass, so later passes can bring Syncthing up.
        pairing.StartLoop(ct);
        return pairing;
    }

    /// <summary>One pass now, for when the caller knows the broker's answer has just changed.</summary>
    public Task SyncOnceAsync(CancellationToken ct) => SyncAsync(ct);

    /// <summary>
    /// One pass of the pairing: up where this node is a worker or (and) a master, then converged on the broker's
    /// announcement. Holds the gate, so passes do not overlap.
    /// </summary>
    async Task SyncAsync(CancellationToken ct)
    {
        // Waiting honours the caller's token. A cancelled wait throws before the gate is taken, so
        // the finally block never releases a gate it does not hold.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _o.Now();
            // The worker is due when a retry is pending, when it has never been checked, or when a
            // full worker interval has passed since the last check. With WorkerInterval at 15
            // minutes and a check at 10:00, a 10:10 pass is not due but a 10:15 pass is.
            bool workerDue = WorkerRole && (_workerRetry || _workerCheckedAt is not { } checkedAt
                || now - checkedAt >= _o.WorkerInterval);
            if (!workerDue && !MasterRole)
            {
                return;
            }

            // Whether the worker's instance is up now: a pass only converges it when it was checked this pass.
            bool workerUp = false;
            if (workerDue)
            {
                _workerCheckedAt = now;
                workerUp = await WorkerUpAsync(ct).ConfigureAwait(false);
                // A failed bring-up sets the retry flag, so the next loop pass checks again
                // instead of waiting a full interval.
                _workerRetry = !workerUp;
            }
            bool masterUp = MasterRole && await MasterUpAsync(ct).ConfigureAwait(false);

            (SyncthingFleet? fleet, bool fetched) = await FetchFleetAsync(ct).ConfigureAwait(false);
            // When the broker cannot be asked, nothing is converged this pass, because an empty
            // answer here would look like "no master". A worker checked this pass is flagged for
            // retry so the next pass does not wait out the interval.
            if (!fetched)
            {
                if (workerDue)
                {
                    _workerRetry = true;
                }
                return;
            }

            if (masterUp)
            {
                await MasterConvergeAsync(fleet, ct).ConfigureAwait(false);
            }

            if (WorkerRole)
            {
                string? key = MasterKey(fleet);
                // Two null keys (no announcement then and now) count as unchanged. A master-less
                // announcement alone therefore triggers no extra check between intervals.
                bool changed = key != _workerConvergedFor;
                // A changed announcement between intervals earns the worker's instance a check of its own.
                if (!workerDue & changed)
                {
                    _workerCheckedAt = now;
                    workerUp = await WorkerUpAsync(ct).ConfigureAwait(false);
                    _workerRetry = !workerUp;
                }
                // Convergence runs only on an instance confirmed up this pass, either by the due
                // check or by the change check above.
                if ((workerDue || changed) && workerUp)
                {
                    // A failed convergence is retried on the next pass.
                    bool converged = await WorkerConvergeAsync(fleet, key, ct).ConfigureAwait(false);
                    _workerRetry = !converged;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Makes sure this machine's worker instance is reachable, finding (or starting) one when it is not,
    /// and states its device id whenever it changes. False on any failure this node can be asked again over.</summary>
    async Task<bool> WorkerUpAsync(CancellationToken ct)
    {
        if (_worker is null)
        {
            SyncthingCandidate candidate = SyncthingDiscovery.ForWorker(_o.WorkerHome, _o.NodeDir, _o.Host, _log);
            // Both roles pointed at one home would make one instance carry both directions of the
            // same folder. The check returns before _worker is set, so every later pass repeats
            // it.
            if (MasterRole && candidate.Home is not null && SyncthingManager.SamePath(candidate.Home, MasterHome))
            {
                // The worker's home is the master's: the two roles need separate instances.
                Warn("worker", "[warn] syncthing: the worker's Syncthing home " + candidate.Home + " is the "
                    + "master's; the worker role is off (the master is a separate instance)");
                return false;
            }
            _workerCandidate = candidate;
            _worker = NewManager("worker", candidate);
        }
        if (!await _worker.EnsureReadyAsync(ct).ConfigureAwait(false))
        {
            return false;
        }
        // The id is said again only when it differs from the last one said, for example after an
        // instance was replaced.
        if (_worker.DeviceId != _saidWorkerId)
        {
            _saidWorkerId = _worker.DeviceId;
            _log($"[info] syncthing: this machine's device is {_worker.DeviceId} ({_worker.Describe}); it goes with every lease");
        }
        return true;
    }

    /// <summary>
    /// Converges the worker's instance on the broker's master: the master as a device, the default folder out,
    /// the <c>done</c> folder shared send-only with it and the mesh folder received from it — or, with no master
    /// announced, nothing beyond saying so. False when the manager call failed, so the caller retries.
    /// </summary>
    async Task<bool> WorkerConvergeAsync(SyncthingFleet? fleet, string? key, CancellationToken ct)
    {
        if (key is null)
        {
            // No announcement: say once why nothing is shared.
            Once("[info] syncthing: the broker names no Syncthing master (yet), so this node only reports its "
                + "device ID; it pairs as soon as one is named on the dashboard or with PUT /v1/syncthing");
            // Cleared so that a master named later differs from this value and converges at once.
            _workerConvergedFor = null;
            return true;
        }
        SyncthingMasterInfo announcement = fleet!.Master!;
        // A non-null key means Normalize already succeeded on this device id, so neither the
        // master nor the id is null here.
        string masterId = SyncthingDeviceId.Normalize(announcement.DeviceId)!;
        // Returns true so no retry is flagged. _workerConvergedFor is left unchanged, so the same
        // announcement still counts as changed on later passes. Warn keeps the repeated line from
        // being said again.
        if (masterId == _worker!.DeviceId)
        {
            Warn("worker", "[warn] syncthing: the broker names this machine's WORKER instance (" + masterId
                + ") as the fleet's master; a folder cannot be shared with itself. Name the master instance "
                + "instead (--syncthing-master)");
            return true;
        }
        // A malformed or missing folder name falls back to DefaultFolder. Worker and master
        // therefore agree as long as both apply the same rule.
        string folderId = FolderId(announcement.Folder);
        string done = Path.GetFullPath(_o.DoneDir!);
        try
        {
            Directory.CreateDirectory(done);
            // The stock default folder is removed before the pairing's folders are added.
            await _worker.RemoveDefaultFolderAsync(ct).ConfigureAwait(false);
            await _worker.EnsureDeviceAsync(masterId, "master", ct).ConfigureAwait(false);
            await _worker.ConvergeFolderAsync(
                    new SyncthingFolderSpec(folderId, "wind done (worker)", done, "sendonly", WorkerRescanSeconds,
                        false, null, new[] { masterId }, IgnorePatterns),
                    !_workerConvergedOnce, ct)
                .ConfigureAwait(false);
            // Only the first convergence looks for a folder problem, so a standing problem is
            // reported once per process.
            if (!_workerConvergedOnce)
            {
                await _worker.ReportFolderProblemAsync(folderId, done, ct).ConfigureAwait(false);
            }

            // The mesh, in the other direction: the master sends it, and the worker receives it.
            string meshId = MeshShare.FolderId(folderId);
            string meshDir = Path.GetFullPath(_o.WorkerMeshDir ?? MeshShare.DefaultWorkerDir(_o.NodeDir));
            Directory.CreateDirectory(meshDir);
            await _worker.ConvergeFolderAsync(
                    new SyncthingFolderSpec(meshId, "wind mesh (worker)", meshDir, "receiveonly", MasterRescanSeconds,
                        false, null, new[] { masterId }, MeshShare.IgnoreAll),
                    !_workerConvergedOnce, ct)
                .ConfigureAwait(false);
            // The lambda captures a local rather than the field, so the fetcher keeps the instance
            // it was created with.
            SyncthingManager worker = _worker;
            // Created on the first successful convergence only. Later passes reuse the same
            // fetcher.
            _meshFetcher ??= new MeshFetcher(
                (patterns, c) => worker.SetIgnoresAsync(meshId, patterns, c), meshDir, Path.GetFullPath(_o.DoneDir!),
                _log, _o.MeshTimeout, _o.MeshPoll, null);
        }
        catch (Exception e) when (e is SyncthingApiException or HttpRequestException or TaskCanceledException
                                    or IOException or UnauthorizedAccessException or JsonException
                                    or InvalidOperationException)
        {
            // A cancellation is rethrown only when the caller's token asked for it. A timeout
            // inside a manager call is treated like any other failure: a warning and a retry.
            if (e is TaskCanceledException && ct.IsCancellationRequested)
            {
                throw;
            }
            Warn("worker", $"[warn] syncthing(worker): could not configure it ({e.Message}); trying again later");
            return false;
        }
        Recovered("worker");
        // The share line is said on the first convergence and whenever the announced device or
        // folder moves, not on every interval.
        if (!_workerConvergedOnce || key != _workerConvergedFor)
        {
            _log($"[info] syncthing: {done} is shared with the master {masterId} as folder {folderId} (send only)");
        }
        _workerConvergedOnce = true;
        _workerConvergedFor = key;
        // The worker's API is handed over only after a convergence that succeeded, so scans go to
        // an instance already holding this folder.
        SyncthingScan.UseManaged(_worker.ApiUrl!.ToString().TrimEnd('/'), _worker.ApiKey!, folderId);
        return true;
    }

    /// <summary>
    /// Makes sure this machine's master instance is up, its state at <see cref="MasterHome"/>. False when it could
    /// not be brought up; the file transfer then simply does not happen yet.
    /// </summary>
    async Task<bool> MasterUpAsync(CancellationToken ct)
    {
        _master ??= NewManager("master", new SyncthingCandidate(
            SyncthingSource.Home, MasterHome, null, null, true, null, $"the master instance ({MasterHome})"));
        return await _master.EnsureReadyAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Converges the master instance on the broker's announcement: its folder present, with every worker in the
    /// fleet paired with it, and the mesh folder sent to them. Every failure here is one line and no more, because
    /// the next pass converges it again.
    /// </summary>
    async Task MasterConvergeAsync(SyncthingFleet? fleet, CancellationToken ct)
    {
        SyncthingManager master = _master!;
        SyncthingMasterInfo? announcement = fleet?.Master;
        string folderId = FolderId(announcement?.Folder);
        string dir = Path.GetFullPath(_o.MasterDir!);
        SayMasterState(fleet, master.DeviceId, folderId, dir);

        // Each worker device once, and never the master's own.
        List<(string DeviceId, string WorkerId)> workers = [];
        foreach (SyncthingWorkerInfo w in fleet?.Workers ?? [])
        {
            string? id = SyncthingDeviceId.Normalize(w?.DeviceId);
            // Normalize turns malformed ids into null. Duplicates are compared after
            // normalization, so two spellings of one device pair once. The master's own id is
            // dropped because a folder cannot be shared with itself.
            if (id is null || id == master.DeviceId || workers.Any(x => x.DeviceId == id))
            {
                continue;
            }
            // A worker without a name is labelled by the first seven characters of its normalized
            // device id.
            workers.Add((id, string.IsNullOrWhiteSpace(w!.WorkerId) ? id[..7] : w.WorkerId!));
        }

        try
        {
            Directory.CreateDirectory(dir);
            await master.RemoveDefaultFolderAsync(ct).ConfigureAwait(false);
            await master.EnsureDevicesAsync(workers, ct).ConfigureAwait(false);
            // Passes true on every pass. The worker passes it only on its first convergence.
            await master.ConvergeFolderAsync(
                    new SyncthingFolderSpec(folderId, "wind done (master)", dir, "receiveonly", MasterRescanSeconds,
                        false, true, workers.Select(w => w.DeviceId).ToList(), IgnorePatterns),
                    true, ct).ConfigureAwait(false);
            // Reported on the first successful pass only. A pass that failed earlier leaves the
            // flag unset, so the check runs again.
            if (!_masterConvergedOnce)
            {
                await master.ReportFolderProblemAsync(folderId, dir, ct).ConfigureAwait(false);
            }

            // The mesh, sendonly: this instance sends the published meshes to every worker.
            string meshId = MeshShare.FolderId(folderId);
            string meshDir = Path.GetFullPath(_o.MasterMeshDir ?? MeshShare.DefaultMasterDir(dir));
            Directory.CreateDirectory(meshDir);
            await master.ConvergeFolderAsync(
                    new SyncthingFolderSpec(meshId, "wind mesh (master)", meshDir, "sendonly", MasterRescanSeconds,
                        false, null, workers.Select(w => w.DeviceId).ToList(), IgnorePatterns),
                    true, ct).ConfigureAwait(false);
            // A rescan follows when the mirror changed anything.
            if (MeshShare.Mirror(dir, meshDir, fleet?.Continuations ?? [ ], _log) > 0)
            {
                await master.ScanAsync(meshId, ct).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is SyncthingApiException or HttpRequestException or TaskCanceledException
                                    or IOException or UnauthorizedAccessException or JsonException
                                    or InvalidOperationException)
        {
            if (e is TaskCanceledException && ct.IsCancellationRequested)
            {
                throw;
            }
            Warn("master", $"[warn] syncthing(master): could not configure it ({e.Message}); trying again in a minute");
            return;
        }
        Recovered("master");
        _masterConvergedOnce = true;
    }

    /// <summary>The master's own device (<see cref="MasterHome"/>) and the folder it holds, stated once when the
    /// announcement changes — and so that a first run states what to set on the dashboard.</summary>
    void SayMasterState(SyncthingFleet? fleet, string masterId, string folderId, string dir)
    {
        string? announced = SyncthingDeviceId.Normalize(fleet?.Master?.DeviceId);
        // The key holds this device, the announced device and the folder. A change in any of them
        // restates the master's part, and "this|null|f" differs from "this|this|f" once the broker
        // starts naming it.
        string key = masterId + "|" + announced + "|" + folderId;
        if (key == _saidMasterState)
        {
            return;
        }
        _saidMasterState = key;
        _log($"[info] syncthing master: device {masterId} ({MasterHome}), receiving folder {folderId} into {dir}");
        string suggestion = "[info] set this as the fleet's Syncthing master: dashboard, or PUT /v1/syncthing "
            + $"{{\"device_id\": \"{masterId}\", \"folder\": \"{folderId}\"}}";
        if (announced == masterId)
        {
            _log("[info] syncthing master: the broker names this device as the fleet's master; workers pair with it");
            return;
        }
        if (announced is not null)
        {
            _log($"[warn] syncthing master: the broker names {announced} as the fleet's master, not this device, "
                + "so workers pair with that one");
            _log(suggestion);
            return;
        }
        _log(suggestion);
    }

    /// <summary>
    /// The broker's announced master (with its folder) and workers, or a fetch failure:
    /// <c>null, false</c> when the broker could not be asked. A broker without the route answers null and is told so once.
    /// </summary>
    async Task<(SyncthingFleet? Fleet, bool Reachable)> FetchFleetAsync(CancellationToken ct)
    {
        try
        {
            SyncthingFleet? fleet = await _broker.SyncthingAsync(_token, ct).ConfigureAwait(false);
            Recovered("broker");
            if (fleet is null)
            {
                Once("[info] syncthing: this broker has no /v1/syncthing (it answered 404: a casebroker from "
                    + "before it), which means no master is configured");
            }
            return (fleet, true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or BrokerException or JsonException)
        {
            Warn("broker", $"[warn] syncthing: could not ask the broker for the fleet's master "
                + $"({e.Message}); asking again later");
            return (null, false);
        }
    }

    /// <summary>The announcement's device id and folder as one comparable key; null when there is no announcement
    /// at all, and an announcement with a malformed device id is none at all.</summary>
    static string? MasterKey(SyncthingFleet? fleet)
    {
        SyncthingMasterInfo? announcement = fleet?.Master;
        return SyncthingDeviceId.Normalize(announcement?.DeviceId) is { } deviceId
            ? deviceId + "|" + FolderId(announcement!.Folder)
            : null;
    }

    /// <summary>
    /// The folder id an announcement names, or <see cref="DefaultFolder"/> when it names none or one that is not a
    /// valid folder id.
    /// </summary>
    public static string FolderId(string? folder)
        => folder is not null && FolderIdPattern.IsMatch(folder.Trim()) ? folder.Trim() : DefaultFolder;

    /// <summary>A manager for one role's instance, found or started as the candidate allows.</summary>
    SyncthingManager NewManager(string role, SyncthingCandidate candidate)
        => new(new SyncthingManagerOptions
        {
            Role = role,
            Home = candidate.Home,
            Url = candidate.Url,
            ApiKey = candidate.ApiKey,
            MayStart = candidate.Mutable,
            Exe = candidate.Exe,
            ResolveExe = ResolveExeAsync,
            ReservedPorts = ReservedPorts,
            PortIsFree = _o.PortIsFree,
            Http = _o.SyncthingHttp,
            Processes = _o.Processes,
            StartTimeout = _o.StartTimeout,
            Delay = _o.Delay,
            Log = line => ManagerSays(role, line),
            PermissionHint = candidate.Source == SyncthingSource.Service
                ? "The Syncthing service runs as SyncthingServiceAcct, which must be able to read this folder; "
                    + "either let that account read it, or start the node with --syncthing-home <dir> so that it "
                    + "runs its own instance as you (no administrator needed for that)"
                : null,
            Describe = candidate.Describe,
        });

    /// <summary>The Syncthing binary to start: one found on this machine, else a download, tried at most once an
    /// hour after one failed.</summary>
    async Task<string?> ResolveExeAsync(CancellationToken ct)
    {
        string? found = SyncthingBinary.Find(_o.NodeDir, _o.Host.Env, BinarySays);
        if (found is not null)
        {
            return found;
        }
        // After a failed download, the next hour only looks for a local binary. A pass in that
        // hour gets null without touching the network.
        if (_o.Now() < _noDownloadBefore)
        {
            return null;
        }
        string? downloaded = await SyncthingBinary.DownloadAsync(
            _o.NodeDir, SyncthingRelease.AssetForThisMachine(), _o.DownloadHttp, BinarySays, ct, null).ConfigureAwait(false);
        if (downloaded is null)
        {
            // The hour is counted from when the download finished, not from when it started.
            _noDownloadBefore = _o.Now() + TimeSpan.FromHours(1);
        }
        return downloaded;
    }

    /// <summary>Ports a newly started instance must not take: Syncthing's default GUI port, those in the known
    /// instances' config files, and those of the instances this pairing already holds.</summary>
    IReadOnlyCollection<int> ReservedPorts()
    {
        // 8384 is always reserved, even when no config names it, because it is Syncthing's default
        // GUI port.
        HashSet<int> ports = [8384];
        // The master's home is consulted only when this node has the master role. Otherwise it
        // would reserve a port no instance of this pairing uses.
        List<string?> homes = [_workerCandidate?.Home, MasterRole ? MasterHome : null];
        if (_o.Host.IsWindows)
        {
            homes.Add(Path.Combine(_o.Host.LocalAppData, "Syncthing"));
        }
        foreach (string? home in homes)
        {
            if (home is null)
            {
                continue;
            }
            // An unreadable or unparsable config reserves nothing. Only a parsed port is added.
            string? text = _o.Host.ReadText(Path.Combine(home, "config.xml"), out string? error);
            if (text is not null && SyncthingConfigFile.Parse(text, out error)?.Port is { } port)
            {
                ports.Add(port);
            }
        }
        foreach (SyncthingManager? manager in new[] { _worker, _master })
        {
            // Ports of instances already running are added even when their config was not found on
            // disk.
            if (manager?.ApiUrl is { } url)
            {
                ports.Add(url.Port);
            }
        }
        return ports;
    }

    /// <summary>A manager's line: warnings are said once per change, anything else clears the role's warning.</summary>
    void ManagerSays(string role, string line)
    {
        // A manager line that is not a warning counts as recovery for that role. Its next warning
        // is then said even if it repeats the old one.
        if (line.StartsWith("[warn]", StringComparison.Ordinal))
        {
            Warn("instance-" + role, line);
            return;
        }
        Recovered("instance-" + role);
        _log(line);
    }

    /// <summary>The binary lookup's and download's lines.</summary>
    void BinarySays(string line) => ManagerSays("binary", line);

    /// <summary>Says a line the first time only.</summary>
    void Once(string line)
    {
        lock (_saidOnce)
        {
            // The set is locked because the loop and callers of SyncOnceAsync may log at the same
            // time.
            if (!_saidOnce.Add(line))
            {
                return;
            }
        }
        _log(line);
    }

    /// <summary>Says a warning unless it is the one last said for its topic.</summary>
    void Warn(string topic, string line)
    {
        lock (_lastWarning)
        {
            // A repeated line for the same topic is dropped. A different line replaces it and is
            // said.
            if (_lastWarning.TryGetValue(topic, out string? last) && last == line)
            {
                return;
            }
            _lastWarning[topic] = line;
        }
        _log(line);
    }

    /// <summary>Forgets a topic's warning, so the next one is said again.</summary>
    void Recovered(string topic)
    {
        lock (_lastWarning)
        {
            _lastWarning.Remove(topic);
        }
    }

    /// <summary>Runs a pass every interval until stopped: the master's interval when this node is the master,
    /// else the worker's.</summary>
    void StartLoop(CancellationToken ct)
    {
        _loop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken token = _loop.Token;
        // One loop serves both roles. On a master it ticks at the master's interval, and
        // SyncAsync's own due check decides whether the worker is included.
        TimeSpan interval = MasterRole ? _o.MasterInterval : _o.WorkerInterval;
        // The task is started with CancellationToken.None so it always starts. It stops through
        // the linked token instead.
        _loopTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Waits before the first pass, because StartAsync has just run one.
                    await _o.Delay(interval, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                try
                {
                    await SyncAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    // Any other failure costs one pass, not the loop. Warn keeps a repeating
                    // failure to one line.
                    Warn("loop", $"[warn] syncthing: {e.Message}; trying again later");
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>Why the worker role is off, or null when it is on: switched off, or inside a batch job unless a
    /// Syncthing home was named.</summary>
    public static string? WorkerRoleOff(bool noSyncthing, bool homeNamed, Func<string, string?> env)
    {
        if (noSyncthing)
        {
            return "--no-syncthing";
        }
        if (homeNamed)
        {
            return null;
        }
        // SLURM_JOB_ID or PBS_JOBID being set marks a batch job. An empty value counts as unset.
        if (!string.IsNullOrEmpty(env("SLURM_JOB_ID")) || !string.IsNullOrEmpty(env("PBS_JOBID")))
        {
            return "inside a batch job, where the master pulls archives instead; --syncthing-home runs one anyway";
        }
        return null;
    }

    /// <summary>What is wrong with the pairing's options, or null when nothing is.</summary>
    public static string? OptionsProblem(
        bool worker, string? doneDir, string? workerHome, string? masterDir, string? masterHome, string nodeDir)
    {
        // With the worker off, a named worker home could never be used, so the combination is
        // refused.
        if (!worker && workerHome is not null)
        {
            return "--no-syncthing and --syncthing-home contradict each other";
        }
        if (masterHome is not null && masterDir is null)
        {
            return "--syncthing-master-home needs --syncthing-master <dir>";
        }
        if (masterDir is null)
        {
            return null;
        }
        // Overlap in either direction counts: equal, master inside done, or done inside master.
        if (doneDir is not null
            && (SyncthingManager.SamePath(masterDir, doneDir) || Inside(masterDir, doneDir) || Inside(doneDir, masterDir)))
        {
            return "--syncthing-master must be a folder of its own, neither --done nor inside it nor holding it: "
                + "the worker would send the master's archives back to it";
        }
        // The worker's home defaults to "syncthing" under the node directory. The master's
        // defaults to "syncthing-master" there, so the defaults never collide.
        if (SyncthingManager.SamePath(masterHome ?? DefaultMasterHome(nodeDir), workerHome ?? Path.Combine(nodeDir, "syncthing")))
        {
            return "--syncthing-master-home must differ from the worker's Syncthing home: the master is a separate instance";
        }
        return null;
    }

    /// <summary>Whether <paramref name="child"/> lies strictly inside <paramref name="parent"/>; false for a path
    /// that cannot be resolved.</summary>
    static bool Inside(string child, string parent)
    {
        try
        {
            // The trailing separator keeps a sibling with a shared prefix out. "/a/bc/" does not
            // start with "/a/b/", although "/a/bc" starts with "/a/b".
            string childDir = Path.GetFullPath(child).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string parentDir = Path.GetFullPath(parent).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Strictly longer means a path equal to its parent is not inside it. Case is ignored
            // only on Windows.
            return childDir.Length > parentDir.Length && childDir.StartsWith(parentDir,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds, however many shutdown paths call it.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        _loop?.Cancel();
        try
        {
            // Waits at most five seconds for a pass in flight. The instances are disposed after
            // that either way.
            _loopTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
        _loop?.Dispose();
        _worker?.Dispose();
        _master?.Dispose();
    }
}
