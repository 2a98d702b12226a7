using System.ComponentModel;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaNex.Node;

/// <summary>
/// How a node gets hold of its Syncthing instance, and how it keeps the instance configured.
/// </summary>
/// <remarks>
/// <para>
/// Syncthing's REST API is the whole interface. A node authors its folder (ignore rules, type,
/// scan cadence), asks for scans when it needs them, and reads the folder's own status for
/// its problems.
/// </para>
/// <para>
/// One process per configuration home: <see cref="HomeLock"/> serialises a home between the
/// processes on a machine, so two managers never generate or start the same home at once.
/// </para>
/// </remarks>
public sealed class SyncthingManager : IDisposable
{
    public const string LockFileName = ".galredor-node.lock";
    public const string LogFileName = "syncthing.log";

    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Syncthing's own default loopback GUI port: the address used when none is configured.
    /// Managed instances pick their ports above it.
    /// </summary>
    public const int DefaultGuiPort = 8384;

    private readonly SyncthingManagerOptions _o;
    private readonly HttpClient _http;

    // Discovered on EnsureReadyAsync, kept afterwards. The key is the secret in this process's
    // memory: it is never logged and never sent anywhere but back to the loopback GUI.
    private Uri? _baseUrl;
    private string? _apiKey;
    private string? _guiAddress;
    private volatile string? _deviceId;

    public SyncthingManager(SyncthingManagerOptions options)
    {
        _o = options;
        _http = options.Http is null ? new HttpClient(SyncthingHttp.LoopbackHandler()) : new HttpClient(options.Http, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>The name this manager logs under.</summary>
    public string Role => _o.Role;

    /// <summary>The configuration home this manager owns; null when the instance is external.</summary>
    public string? Home => _o.Home;

    /// <summary>How the address and key were found, for the log: never the key.</summary>
    public string Describe => _o.Describe;

    /// <summary>Whether this node may start the instance itself, or only attach to one that is already up.</summary>
    public bool MayStart => _o.MayStart;

    /// <summary>The GUI address, once <see cref="EnsureReadyAsync"/> has found one. For the log; talk to the API through the methods below.</summary>
    public Uri? ApiUrl => _baseUrl;

    /// <summary>The API key, once known. For the manager/discovery handoff -- never the log.</summary>
    public string? ApiKey => _apiKey;

    /// <summary>This instance's device ID, or null until the instance is reviewed.</summary>
    public string? DeviceId => _deviceId;

    private void Say(string level, string text) => _o.Log($"[{level}] syncthing({_o.Role}): {text}");

    /// <summary>
    /// Makes sure a running instance is there to talk to. Idempotent; safe to call every cycle.
    /// </summary>
    /// <remarks>
    /// Any failure here is soft: it is logged and the node runs on without Syncthing for this
    /// cycle (archives stay in --done until it comes back). Nothing here throws the node out.
    /// </remarks>
    public async Task<bool> EnsureReadyAsync(CancellationToken ct)
    {
        try
        {
            if (_o.Home is not null)
            {
                if (!await EnsureConfigAsync(_o.Home, ct).ConfigureAwait(false)) return false;
            }
            else
            {
                // Remote mode: the caller-supplied GUI address and API key, read again on every call.
                var configured = string.IsNullOrWhiteSpace(_o.Url) ? "http://127.0.0.1:8384" : _o.Url.Trim();
                // A trailing slash is added so that the relative API paths resolved against this
                // address append to it rather than replace its last segment.
                if (!Uri.TryCreate(configured.EndsWith('/') ? configured : configured + "/", UriKind.Absolute, out var uri)
                    || string.IsNullOrWhiteSpace(_o.ApiKey))
                {
                    Say("warn", $"{configured} is not a usable GUI address and API key");
                    return false;
                }
                var baseUrl = uri;
                var key = _o.ApiKey!.Trim();
                _baseUrl = baseUrl;
                _apiKey = key;
            }

            var status = await PingAsync(ct).ConfigureAwait(false);
            if (status == PingResult.Down)
            {
                // Only a manager that owns a home and may start is allowed to launch an instance;
                // in remote mode this node can only attach.
                if (!_o.MayStart || _o.Home is null)
                {
                    Say("warn", $"nothing answers at {_baseUrl} ({_o.Describe}); this node does not start an instance " +
                                "it does not own, and asks again later");
                    return false;
                }
                status = await StartAsync(_o.Home, ct).ConfigureAwait(false);
            }

            if (status == PingResult.WrongKey)
            {
                // A Syncthing is answering, but not with the key this node has: say so and stand
                // down; the next cycle asks again.
                Say("warn", $"the GUI at {_baseUrl} answers but refuses the API key from {_o.Describe}: another " +
                            "Syncthing is on that port, or this one was started with a different key");
                return false;
            }
            if (status != PingResult.Up) return false;

            var system = await GetAsync("/rest/system/status", ct).ConfigureAwait(false);
            // A device ID that cannot be normalized leaves the manager not ready, because folder
            // creation depends on it.
            var deviceId = SyncthingDeviceId.Normalize(Str(system, "myID"));
            if (deviceId is null)
            {
                Say("warn", $"the GUI at {_baseUrl} did not say its device ID");
                return false;
            }
            _deviceId = deviceId;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (
            ex is HttpRequestException or SyncthingApiException or IOException or UnauthorizedAccessException or
            JsonException or TaskCanceledException or InvalidOperationException or Win32Exception or FormatException)
        {
            Say("warn", ex.Message + "; this node runs on without it for now");
            return false;
        }
    }

    /// <summary>Reviews the configuration home, generating the configuration when there is none.</summary>
    private async Task<bool> EnsureConfigAsync(string home, CancellationToken ct)
    {
        var config = Path.Combine(home, "config.xml");
        // Generation runs under the home's lock, with the check repeated inside it: another
        // process may have written the config by then, and it is then left exactly as it is.
        if (!File.Exists(config))
        {
            // Without permission to start, this node cannot generate a home either; it waits for
            // one to appear.
            if (!_o.MayStart) { Say("warn", "no " + config); return false; }
            Directory.CreateDirectory(home);
            // The lock file sits inside the home, so the directory is created before the lock is
            // taken.
            using var held = await HomeLock.AcquireAsync(Path.Combine(home, LockFileName), _o.LockTimeout, _o.Delay, ct).ConfigureAwait(false);
            if (held is null)
            {
                Say("warn", "another process holds " + Path.Combine(home, LockFileName) + "; trying again later");
                return false;
            }
            // The existence check is repeated under the lock, so a config written by another
            // process while this one waited is kept as it is.
            if (!File.Exists(config) && !await GenerateAsync(home, config, ct).ConfigureAwait(false)) return false;
        }

        var existing = SyncthingConfigFile.TryRead(config, out var error);
        // A config with no usable GUI address is reported and the cycle ends, leaving the address
        // and key from any earlier cycle unchanged.
        if (existing?.BaseUrl is not { } baseUrl)
        {
            Say("warn", "cannot use " + config + ": " + error);
            return false;
        }
        _baseUrl = baseUrl;
        _apiKey = existing.ApiKey;
        _guiAddress = existing.Address;
        return true;
    }

    private async Task<bool> GenerateAsync(string home, string config, CancellationToken ct)
    {
        var exe = await ExeAsync(ct).ConfigureAwait(false);
        if (exe is null) return false;
        // The port is chosen here and written down: config.xml is the connection information,
        // so everything that needs to reach the instance reads it from there.
        var port = PickGuiPort(_o.ReservedPorts?.Invoke() ?? Array.Empty<int>(), _o.PortIsFree ?? PortIsFree);
        var address = $"127.0.0.1:{port}";
        var (code, output) = await _o.Processes.GenerateAsync(exe, home, address, ct).ConfigureAwait(false);
        if (code != 0 || !File.Exists(config))
        {
            // Only the last non-empty line of the generate output is logged, since that is the
            // part most likely to hold the error.
            var tail = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            Say("warn", $"`syncthing generate --home {home}` failed (exit {code}){(tail is null ? "" : ": " + tail)}");
            return false;
        }
        Say("info", $"created a new Syncthing home in {home} (GUI on {address})");
        return true;
    }

    private const int GuiPortLow = DefaultGuiPort + 1;
    private const int GuiPortHigh = DefaultGuiPort + 100;

    private async Task<PingResult> StartAsync(string home, CancellationToken ct)
    {
        // Only one process starts the instance of a home; the others wait for the lock.
        using var held = await HomeLock.AcquireAsync(Path.Combine(home, LockFileName), _o.LockTimeout, _o.Delay, ct).ConfigureAwait(false);
        if (held is null)
        {
            Say("warn", "another process holds " + Path.Combine(home, LockFileName) + " and did not bring Syncthing up; trying again later");
            return PingResult.Down;
        }
        // It may have come up while this process waited for it.
        var now = await PingAsync(ct).ConfigureAwait(false);
        if (now != PingResult.Down) return now;

        var exe = await ExeAsync(ct).ConfigureAwait(false);
        if (exe is null) return PingResult.Down;

        string detail;
        try
        {
            // _guiAddress comes from config.xml, which was read during this same call before any
            // start.
            detail = _o.Processes.StartDetached(exe, home, ServeArguments(home, _guiAddress));
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Say("warn", "could not start " + exe + ": " + ex.Message);
            return PingResult.Down;
        }
        Say("info", $"started {exe} for {home}: {detail}");
        // The loop waits first and then pings, so an instance that answers at once is still seen
        // only after one Poll interval; it gives up once StartTimeout has passed.
        for (var waited = TimeSpan.Zero; waited < _o.StartTimeout; waited += Poll)
        {
            await _o.Delay(Poll, ct).ConfigureAwait(false);
            var status = await PingAsync(ct).ConfigureAwait(false);
            // WrongKey or Other ends the wait right away: something is answering, and polling
            // longer would not change that.
            if (status != PingResult.Down) return status;
        }
        Say("warn", $"started, but its GUI at {_baseUrl} did not answer within {_o.StartTimeout.TotalSeconds:0} s; " +
                    $"see {Path.Combine(home, LogFileName)}");
        return PingResult.Down;
    }

    /// <summary>
    /// The argument list the managed instance runs with -- never browsable, no updater of its
    /// own, and the log written beside the configuration.
    /// </summary>
    public static IReadOnlyList<string> ServeArguments(string home, string guiAddress) =>
        ["serve", "--home", home, "--no-browser", "--no-upgrade", "--gui-address=" + guiAddress,
         "--logfile=" + Path.Combine(home, LogFileName)];

    private async Task<string?> ExeAsync(CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(_o.Exe) && File.Exists(_o.Exe)) return _o.Exe;
        // A configured path that does not exist falls through to the resolver instead of failing.
        var exe = _o.ResolveExe is { } r ? await r(ct).ConfigureAwait(false) : null;
        if (exe is null)
            Say("warn", "no Syncthing binary to run, so none is started; archives wait in --done until there is one");
        return exe;
    }

    // ---------- GUI port ----------

    /// <summary>
    /// The port the GUI should listen on: the first port above <see cref="DefaultGuiPort"/>
    /// (up to 100 above it) that is neither reserved by another instance nor in use, or else
    /// any free loopback port. Keeps two managed instances from racing for one port.
    /// </summary>
    internal static int PickGuiPort(IReadOnlyCollection<int> reserved, Func<int, bool> isFree)
    {
        // With the defaults this tries 8385 through 8484 in order and returns the first port that
        // is neither reserved nor taken.
        for (var port = GuiPortLow; port <= GuiPortHigh; port++)
            if (!reserved.Contains(port) && isFree(port)) return port;
        // Port 0 lets the system choose any free loopback port; the listener is stopped straight
        // away, so the port is free when it is returned but is not held for the instance.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }

    /// <summary>Whether nothing is listening on <paramref name="port"/> on loopback; never throws.</summary>
    internal static bool PortIsFree(int port)
    {
        try
        {
            // A port counts as free only when a loopback listener can bind it right now, so
            // another process can still take it before Syncthing starts.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    private enum PingResult { Up, WrongKey, Down, Other }

    private async Task<PingResult> PingAsync(CancellationToken ct)
    {
        // Without a known address and key the instance cannot be reached, so this counts as Down.
        if (_baseUrl is null || _apiKey is null) return PingResult.Down;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "rest/system/ping"));
        request.Headers.Add("X-API-Key", _apiKey);
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // 401 and 403 both mean the instance is running but refuses this key, which is kept
            // apart from Down so that no second instance is started on the same home.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return PingResult.WrongKey;
            // Other success codes count as Up, and any other status is Other, which the caller
            // treats as not ready without starting anything.
            return response.IsSuccessStatusCode ? PingResult.Up : PingResult.Other;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException) { return PingResult.Down; }
    }

    private HttpRequestMessage Request(HttpMethod method, string pathAndQuery)
    {
        if (_baseUrl is null || _apiKey is null)
            throw new InvalidOperationException("the Syncthing GUI address is not known yet");
        // The leading slash is trimmed because a rooted path would replace any path segment
        // already in the base address.
        var request = new HttpRequestMessage(method, new Uri(_baseUrl, pathAndQuery.TrimStart('/')));
        request.Headers.Add("X-API-Key", _apiKey);
        return request;
    }

    private async Task<JsonNode?> GetAsync(string pathAndQuery, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, pathAndQuery);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new SyncthingApiException((int)response.StatusCode, $"GET {pathAndQuery} answered {(int)response.StatusCode}: {Clip(text)}");
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    private async Task SendAsync(HttpMethod method, string pathAndQuery, JsonNode? body, CancellationToken ct)
    {
        using var request = Request(method, pathAndQuery);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new SyncthingApiException((int)response.StatusCode, $"{method} {pathAndQuery} answered {(int)response.StatusCode}: {Clip(text)}");
        }
    }

    /// <summary>
    /// Error bodies are cut to 300 characters so a long HTML or JSON reply cannot flood the log.
    /// </summary>
    private static string Clip(string text) => text.Length <= 300 ? text.Trim() : text[..300].Trim() + "...";

    private static string Esc(string id) => Uri.EscapeDataString(id);
    internal static string? Str(JsonNode? node, string key) =>
        node is JsonObject o && o.TryGetPropertyValue(key, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
    private static long? Num(JsonNode? node, string key)
    {
        // Integer reads are tried before double, and a fractional value is truncated toward zero,
        // so 59.9 reads as 59.
        if (node is not JsonObject o || !o.TryGetPropertyValue(key, out var v) || v is not JsonValue jv) return null;
        if (jv.TryGetValue(out long l)) return l;
        if (jv.TryGetValue(out int i)) return i;
        if (jv.TryGetValue(out double d)) return (long)d;
        return null;
    }

    private static bool? Bool(JsonNode? node, string key) =>
        node is JsonObject o && o.TryGetPropertyValue(key, out var v) && v is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : null;

    // ---------- API surface ----------

    /// <summary>The configured folders, for IDs and paths other than the node's own (never touch those).</summary>
    public async Task<IReadOnlyList<JsonObject>> FoldersAsync(CancellationToken ct) =>
        (await GetAsync("/rest/config/folders", ct).ConfigureAwait(false) as JsonArray)?.OfType<JsonObject>().ToList() ?? [];

    /// <summary>The devices the instance trusts.</summary>
    public async Task<IReadOnlyList<JsonObject>> DevicesAsync(CancellationToken ct) =>
        (await GetAsync("/rest/config/devices", ct).ConfigureAwait(false) as JsonArray)?.OfType<JsonObject>().ToList() ?? [];

    /// <summary>
    /// Adds a trusted device unless it is already one; its folders and settings stay the user's
    /// to add.
    /// </summary>
    public async Task<bool> EnsureDeviceAsync(string deviceId, string name, CancellationToken ct)
        => await EnsureDevicesAsync([(deviceId, name)], ct).ConfigureAwait(false) > 0;

    /// <summary>
    /// The batch form of <see cref="EnsureDeviceAsync"/>: one read, then one PUT per device that
    /// was missing. Returns how many were added.
    /// </summary>
    public async Task<int> EnsureDevicesAsync(IReadOnlyList<(string DeviceId, string Name)> devices, CancellationToken ct)
    {
        if (devices.Count == 0) return 0;
        var known = (await DevicesAsync(ct).ConfigureAwait(false))
            .Select(d => SyncthingDeviceId.Normalize(Str(d, "deviceID"))).Where(id => id is not null).ToHashSet()!;
        var added = 0;
        foreach (var (deviceId, name) in devices)
        {
            // One bad ID throws partway through the batch, after the devices that came before it
            // have already been added.
            var id = SyncthingDeviceId.Normalize(deviceId) ?? throw new ArgumentException("not a device ID: '" + deviceId + "'", nameof(devices));
            // Adding to the known set also skips a device that appears twice in the same batch.
            if (!known.Add(id)) continue; // this instance already knows that device
            var body = new JsonObject
            {
                ["deviceID"] = id,
                ["name"] = name,
                ["addresses"] = new JsonArray { (JsonNode)"dynamic" },
                ["autoAcceptFolders"] = false, // accepting would make a node's --done appear under an instance someone else runs
                ["introducer"] = false,
            };
            await SendAsync(HttpMethod.Put, "/rest/config/devices/" + Esc(id), body, ct).ConfigureAwait(false);
            Say("info", $"added device \"{name}\" {id}");
            added++;
        }
        return added;
    }

    /// <summary>Removes Syncthing's auto-created "default" folder; its files stay on disk.</summary>
    /// <returns>True when it existed and was removed.</returns>
    public async Task<bool> RemoveDefaultFolderAsync(CancellationToken ct)
    {
        // Only the folder with the id "default" is removed; any other folder is left untouched.
        if (!(await FoldersAsync(ct).ConfigureAwait(false)).Any(f => Str(f, "id") == "default")) return false;
        await SendAsync(HttpMethod.Delete, "/rest/config/folders/default", null, ct).ConfigureAwait(false);
        Say("info", "removed the auto-created folder \"default\" (its files, if any, stay on disk)");
        return true;
    }

    /// <summary>
    /// Creates or updates the node's one folder so it matches <paramref name="spec"/>, and
    /// reports how many configuration and ignore writes that took (0 when there was nothing to
    /// change). A moving path is followed only when <paramref name="movePath"/> says so --
    /// another node on the same machine may use a different --done.
    /// </summary>
    public async Task<int> ConvergeFolderAsync(SyncthingFolderSpec spec, bool movePath, CancellationToken ct)
    {
        var writes = 0;
        var folders = await FoldersAsync(ct).ConfigureAwait(false);
        var folder = folders.FirstOrDefault(f => Str(f, "id") == spec.Id);
        // A second folder on the same path is only reported, never removed or changed, because it
        // is not this node's folder.
        foreach (var clash in folders.Where(f => Str(f, "id") != spec.Id && SamePath(Str(f, "path"), spec.Path)))
            Say("warn", $"folder {Str(clash, "id")} (\"{Str(clash, "label")}\", {Str(clash, "type")}) is also at {spec.Path}; " +
                        "one path should be one folder -- remove the other one in its GUI");

        if (folder is null)
        {
            var created = new JsonObject
            {
                ["id"] = spec.Id,
                ["label"] = spec.Label,
                ["path"] = spec.Path,
                ["type"] = spec.Type,
                ["rescanIntervalS"] = spec.RescanIntervalS,
                ["fsWatcherEnabled"] = spec.FsWatcherEnabled,
                ["devices"] = new JsonArray(new JsonObject { ["deviceID"] = _deviceId! }),
            };
            if (spec.IgnoreDelete is { } ignoreDeleteIn) created["ignoreDelete"] = ignoreDeleteIn;
            await SendAsync(HttpMethod.Put, "/rest/config/folders/" + Esc(spec.Id), created, ct).ConfigureAwait(false);
            Say("info", $"created folder {spec.Id} ({spec.Type}) at {spec.Path}");
            writes++;
            // The folder is read back so the comparisons below see what the instance stored; when
            // the read returns no object, the body that was sent stands in for it.
            folder = await GetAsync("/rest/config/folders/" + Esc(spec.Id), ct).ConfigureAwait(false) as JsonObject ?? created;
        }

        writes += await EnsureIgnoresAsync(spec.Id, spec.IgnorePatterns, ct).ConfigureAwait(false);

        var patch = new JsonObject();
        var changed = new List<string>();
        if (Str(folder, "type") != spec.Type) { patch["type"] = spec.Type; changed.Add("type " + Str(folder, "type") + " -> " + spec.Type); }
        var currentPath = Str(folder, "path");
        if (!SamePath(currentPath, spec.Path))
        {
            if (movePath) { patch["path"] = spec.Path; changed.Add("path " + currentPath + " -> " + spec.Path); }
            else Say("warn", $"folder {spec.Id} is at {currentPath}, not {spec.Path}; left where it is (another node on this " +
                             "machine may use a different --done)");
        }
        if (Num(folder, "rescanIntervalS") != spec.RescanIntervalS) { patch["rescanIntervalS"] = spec.RescanIntervalS; changed.Add("rescanIntervalS " + Num(folder, "rescanIntervalS") + " -> " + spec.RescanIntervalS); }
        if (Bool(folder, "fsWatcherEnabled") != spec.FsWatcherEnabled) { patch["fsWatcherEnabled"] = spec.FsWatcherEnabled; changed.Add("fsWatcherEnabled " + Bool(folder, "fsWatcherEnabled") + " -> " + spec.FsWatcherEnabled); }
        if (spec.IgnoreDelete is { } ignoreDelete)
        {
            if (Bool(folder, "ignoreDelete") != ignoreDelete) { patch["ignoreDelete"] = ignoreDelete; changed.Add("ignoreDelete " + Bool(folder, "ignoreDelete") + " -> " + ignoreDelete); }
        }
        // Start from the folder's own device list: the folder patch below REPLACES it, so a peer
        // that is missing from spec.ShareWith would otherwise be dropped without a word.
        var devices = (folder["devices"] as JsonArray)?.OfType<JsonObject>().Select(e => (JsonObject)e.DeepClone()).ToList() ?? [];
        var devicesChanged = false;
        // An encryptionPassword that is all whitespace is not a password, yet the instance treats
        // it as one; blank it for the shared devices so their exchange is not refused. A real
        // password is never whitespace-only, so nothing else is touched.
        foreach (var entry in devices.Where(e => spec.ShareWith.Any(w => SyncthingDeviceId.Same(w, Str(e, "deviceID")))))
        {
            var password = Str(entry, "encryptionPassword");
            // Only a non-empty value made entirely of whitespace qualifies: an empty string is
            // already blank and any password with a visible character is left as it is.
            if (password is { Length: > 0 } && string.IsNullOrWhiteSpace(password))
            {
                entry["encryptionPassword"] = "";
                devicesChanged = true;
                changed.Add("blank encryptionPassword for " + Str(entry, "deviceID") + " (it held only whitespace)");
            }
        }
        foreach (var wanted in spec.ShareWith)
        {
            var id = SyncthingDeviceId.Normalize(wanted);
            // Entries that do not normalize to a device ID are skipped, and a peer already in the
            // list is not added twice, so a ShareWith that repeats an ID yields one entry.
            if (id is null || devices.Any(e => SyncthingDeviceId.Same(Str(e, "deviceID"), id))) continue;
            devices.Add(new JsonObject { ["deviceID"] = id });
            devicesChanged = true;
            changed.Add("shared with " + id);
        }
        // The device list goes into the patch only when an entry was added or blanked, so an
        // unchanged list is never sent back.
        if (devicesChanged) patch["devices"] = new JsonArray(devices.Cast<JsonNode?>().ToArray());
        // One PATCH carries every changed field, so a folder that already matches costs no write
        // and the returned count stays at 0.
        if (patch.Count > 0)
        {
            await SendAsync(HttpMethod.Patch, "/rest/config/folders/" + Esc(spec.Id), patch, ct).ConfigureAwait(false);
            Say("info", "folder " + spec.Id + ": " + string.Join("; ", changed));
            writes++;
        }
        return writes;
    }

    /// <summary>
    /// Replaces a folder's ignore lines (Syncthing's own, not a .stignore of its own invention).
    /// </summary>
    public async Task SetIgnoresAsync(string folderId, IReadOnlyList<string> patterns, CancellationToken ct)
    {
        var current = (await GetAsync("/rest/db/ignores?folder=" + Esc(folderId), ct).ConfigureAwait(false))?["ignore"] as JsonArray;
        // A non-string entry is read as an empty line, so it compares and is rewritten as "".
        var lines = current?.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList() ?? [];
        // The comparison is ordinal and order-sensitive, so the same lines in a different order
        // still count as a change and are written.
        if (lines.SequenceEqual(patterns)) return; // rewriting the same bytes would only fire the folder watcher
        var body = new JsonObject { ["ignore"] = new JsonArray(patterns.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()) };
        await SendAsync(HttpMethod.Post, "/rest/db/ignores?folder=" + Esc(folderId), body, ct).ConfigureAwait(false);
    }

    /// <summary>Asks the instance to scan the folder now (otherwise it waits for rescanIntervalS).</summary>
    public Task ScanAsync(string folderId, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, "/rest/db/scan?folder=" + Esc(folderId), null, ct);

    /// <summary>Adds the pattern lines the node needs; never rewrites lines found there already.</summary>
    private async Task<int> EnsureIgnoresAsync(string folderId, IReadOnlyList<string> patterns, CancellationToken ct)
    {
        var response = await GetAsync("/rest/db/ignores?folder=" + Esc(folderId), ct).ConfigureAwait(false);
        var lines = (response?["ignore"] as JsonArray)?.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").ToList() ?? [];
        // Lines are compared after trimming while patterns are compared as given, so a pattern
        // with its own leading or trailing spaces would count as missing every time.
        var missing = patterns.Where(p => !lines.Any(l => l.Trim() == p)).ToList();
        if (missing.Count == 0) return 0;
        // Existing lines keep their order and the missing ones are appended after them, so rules
        // the user already wrote keep their place ahead of the node's.
        var body = new JsonObject { ["ignore"] = new JsonArray(lines.Concat(missing).Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()) };
        await SendAsync(HttpMethod.Post, "/rest/db/ignores?folder=" + Esc(folderId), body, ct).ConfigureAwait(false);
        Say("info", "folder " + folderId + ": ignores " + string.Join(", ", missing));
        return 1;
    }

    /// <summary>
    /// The folder's own account of what is wrong with it -- error text from folder status, or
    /// the first of its recorded item errors -- or null when it has none.
    /// </summary>
    public async Task<string?> FolderProblemAsync(string folderId, CancellationToken ct)
    {
        try
        {
            var status = await GetAsync("/rest/db/status?folder=" + Esc(folderId), ct).ConfigureAwait(false);
            var text = Str(status, "error");
            if (text is { Length: > 0 }) return text;
            // The error state is reported even when the status gives no error text.
            if (Str(status, "state") == "error") return "the folder is in the error state";
            var errors = (await GetAsync("/rest/folder/errors?folder=" + Esc(folderId), ct).ConfigureAwait(false))?["errors"] as JsonArray;
            if (errors?.OfType<JsonObject>().FirstOrDefault() is { } entry)
                return Str(entry, "path") + ": " + Str(entry, "error");
        }
        catch (SyncthingApiException) { }
        return null;
    }

    /// <summary>
    /// <see cref="FolderProblemAsync"/>, logged at warn level when there is something to say;
    /// <paramref name="path"/> is the folder's own on-disk path, for the message.
    /// </summary>
    public async Task ReportFolderProblemAsync(string folderId, string path, CancellationToken ct)
    {
        var problem = await FolderProblemAsync(folderId, ct).ConfigureAwait(false);
        if (problem is null) return;
        // The hint is added only for messages that look like permission problems, and only when
        // one is configured.
        var permission = problem.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
                         problem.Contains("permission", StringComparison.OrdinalIgnoreCase);
        Say("warn", $"folder {folderId} at {path} reports: {problem}" +
                    (permission && _o.PermissionHint is not null ? ". " + _o.PermissionHint : ""));
    }

    /// <summary>Whether two local paths name the same place, tolerant of case (on Windows) and of a trailing separator.</summary>
    internal static bool SamePath(string? a, string? b)
    {
        static string Norm(string p)
        {
            // A leading ~ is expanded to the user profile, so "~/done" and the full path compare
            // equal.
            if (p.StartsWith('~')) p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p[1..];
            // A path that GetFullPath cannot handle is compared as written rather than treated as
            // an error.
            try { p = Path.GetFullPath(p); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
            return p.TrimEnd('\\', '/');
        }
        // An empty or missing path never matches anything, not even another empty path.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(Norm(a), Norm(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    public void Dispose() => _http.Dispose();
}
