using System.Text.Json;

namespace GalsaNex;

/// <summary>A raw Overpass reply: body plus where it came from.</summary>
public sealed class OverpassResponse
{
    /// <summary>
    /// Shorthand for a reply that is neither confirmed empty nor handed over by a concurrent fetch.
    /// </summary>
    public OverpassResponse(
        string json, OverpassSource source, string endpoint,
        int attempts, DateTimeOffset retrievedUtc, IReadOnlyList<string> notes)
        : this(json, source, endpoint, attempts, retrievedUtc, notes, false)
    {
    }

    /// <summary>
    /// Keeps FromConcurrentFetch false; only the widest overload can set it.
    /// </summary>
    public OverpassResponse(
        string json, OverpassSource source, string endpoint,
        int attempts, DateTimeOffset retrievedUtc, IReadOnlyList<string> notes,
        bool emptyConfirmed)
        : this(json, source, endpoint, attempts, retrievedUtc, notes, emptyConfirmed, false)
    {
    }

    /// <param name="emptyConfirmed">The client already judged an empty reply
    /// to this exact query authoritative; consumers carry the flag forward
    /// instead of re-probing.</param>
    /// <param name="fromConcurrentFetch">The reply was handed over by an
    /// identical query another of our requests was already running against
    /// Overpass, instead of being fetched again.</param>
    public OverpassResponse(
        string json, OverpassSource source, string endpoint,
        int attempts, DateTimeOffset retrievedUtc, IReadOnlyList<string> notes,
        bool emptyConfirmed, bool fromConcurrentFetch)
    {
        Json = json;
        Source = source;
        Endpoint = endpoint;
        Attempts = attempts;
        RetrievedUtc = retrievedUtc;
        // A null notes list becomes empty, so consumers can enumerate Notes without a null check.
        Notes = notes ?? [];
        // Derived from the body once at construction, so OsmDataUtc always matches Json.
        OsmDataUtc = OverpassClient.TryReadDataTimestamp(json);
        EmptyConfirmed = emptyConfirmed;
        FromConcurrentFetch = fromConcurrentFetch;
    }

    public string Json { get; }
    public OverpassSource Source { get; }
    public bool FromConcurrentFetch { get; }
    public bool EmptyConfirmed { get; }
    public string Endpoint { get; }
    public int Attempts { get; }
    public DateTimeOffset RetrievedUtc { get; }
    public IReadOnlyList<string> Notes { get; }

    /// <summary>The OSM database state of this reply (<c>osm3s.timestamp_osm_base</c>),
    /// or null for replies that carry no statement about their age.</summary>
    public DateTimeOffset? OsmDataUtc { get; }
}

/// <summary>
/// One reported Overpass attempt, rendered for progress messages.
/// </summary>
public sealed class OverpassProgress
{
    /// <summary>The text of a request that is waiting for the shared
    /// Overpass slot. Queued reports begin with this exact fragment, so the
    /// rendering lives in one place.</summary>
    public const string QueuedText = "waiting for another Overpass request";

    /// <summary>
    /// Shorthand for an ordinary attempt; IsQueued stays false, so the report counts as a real try.
    /// </summary>
    public OverpassProgress(
        int attempt, int maxAttempts, string host,
        TimeSpan elapsed, string? lastFailure)
        : this(attempt, maxAttempts, host, elapsed, lastFailure, false)
    {
    }

    /// <param name="isQueued">The request is waiting for the shared slot held
    /// by another request of this install. It produced no outbound request and
    /// no failure, so consumers must not count it as a failed attempt.</param>
    public OverpassProgress(
        int attempt, int maxAttempts, string? host,
        TimeSpan elapsed, string? lastFailure, bool isQueued)
    {
        Attempt = attempt;
        MaxAttempts = maxAttempts;
        // Null for queued reports, which contact no host; ToString then prints QueuedText instead.
        Host = host;
        Elapsed = elapsed;
        LastFailure = lastFailure;
        IsQueued = isQueued;
    }

    public bool IsQueued { get; }
    public int Attempt { get; }
    /// <summary>Attempt budget across every endpoint of the rotation.</summary>
    public int MaxAttempts { get; }
    /// <summary>Host being contacted for this attempt, without scheme.</summary>
    public string? Host { get; }
    public TimeSpan Elapsed { get; }
    public string? LastFailure { get; }

    /// <summary>Renders as "host (2/8, 44 s)" or
    /// "waiting for another Overpass request (12 s)".</summary>
    public override string ToString() => IsQueued
        ? $"{QueuedText} ({(int)Elapsed.TotalSeconds} s)"
        : $"{Host} ({Attempt}/{MaxAttempts}, {(int)Elapsed.TotalSeconds} s)";

    /// <summary>The message sample a consumer's reporter must accept: the
    /// widest text the client can emit with default options.</summary>
    public static IReadOnlyList<string> WidestTexts()
    {
        // Built from defaults on purpose: the sample covers what default options emit, not any
        // caller's custom settings.
        var options = new OverpassOptions();
        // The widest counter is the full budget. Default example: 4 endpoints × 2 attempts = 8, so
        // "host (8/8, 299 s)". The Max guards against a zero or negative per-endpoint setting
        // giving a budget of 0.
        int budget = options.Endpoints.Count * Math.Max(1, options.MaxAttemptsPerEndpoint);
        // One second under the deadline: the largest whole-second elapsed a report can show before
        // TotalTimeout ends the fetch, 299 s with the default five minutes.
        TimeSpan elapsed = options.TotalTimeout - TimeSpan.FromSeconds(1);
        // One sample per endpoint, since host names differ in length and the longest one sets the
        // width.
        var texts = options.Endpoints
            .Select(endpoint => new OverpassProgress(
                budget, budget, new Uri(endpoint).Host, elapsed, null).ToString())
            .ToList();
        // The queued text has no host or counter, so it is added as a sample of its own.
        texts.Add(new OverpassProgress(1, budget, null, elapsed, null, isQueued: true).ToString());
        return texts;
    }
}

/// <summary>Thrown when no endpoint produced a usable response within the attempt and time budget.</summary>
public sealed class OverpassException : Exception
{
    public OverpassException(
        string message, int attempts, IReadOnlyList<string> notes,
        Exception? inner = null)
        : base(message, inner)
    {
        Attempts = attempts;
        // Same null-to-empty rule as on replies, so Notes is never null.
        Notes = notes ?? [];
    }

    public int Attempts { get; }
    public IReadOnlyList<string> Notes { get; }
}

/// <summary>Settings for <see cref="OverpassClient.FetchAsync"/>.</summary>
public sealed class OverpassOptions
{
    /// <summary>Public, free Overpass API mirrors tried in order. The first is
    /// preferred (main OSM instance).</summary>
    public IReadOnlyList<string> Endpoints { get; init; } = DefaultEndpoints;

    /// <summary>Default rotation, main host first.</summary>
    public static readonly IReadOnlyList<string> DefaultEndpoints =
    [
        "https://overpass-api.de/api/interpreter",
        "https://overpass.kumi.systems/api/interpreter",
        "https://overpass.openstreetmap.fr/api/interpreter",
        "https://overpass.private.coffee/api/interpreter",
    ];

    /// <summary>Attempts per endpoint for ordinary failures (connection errors,
    /// timeouts, gateway errors).</summary>
    public int MaxAttemptsPerEndpoint { get; init; } = 2;

    /// <summary>Initial back-off delay.</summary>
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Upper bound for any single back-off delay.</summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>Minimum interval between two Overpass queries.</summary>
    public TimeSpan MinRequestInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Timeout of one HTTP request.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(150);

    /// <summary>Overall deadline across all endpoints and attempts, including
    /// back-off sleeps.</summary>
    public TimeSpan TotalTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Upper cap on a server-requested Retry-After wait.</summary>
    public TimeSpan MaxRetryAfter { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Whether a 429 back-off takes the server's slot status into account.</summary>
    public bool SlotAwareBackoff { get; init; } = true;

    /// <summary>Timeout of a request to the Overpass status endpoint.</summary>
    public TimeSpan StatusTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Maximum age of a cached Overpass reply before it is refetched.
    /// Generously long: rough/smooth land cover changes over years, not days.</summary>
    public TimeSpan CacheLifetime { get; init; } = TimeSpan.FromDays(30);

    /// <summary>Maximum age of a cached empty reply; such replies are
    /// retried sooner, while replies with elements use CacheLifetime.</summary>
    public TimeSpan EmptyCacheLifetime { get; init; } = TimeSpan.FromDays(1);

    /// <summary>Contact string included in the HTTP User-Agent, per Overpass etiquette.</summary>
    public string UserAgent { get; init; } = "GalreDor-LandCoverRoughness (https://landcover.example)";

    /// <summary>
    /// Null leaves the choice of directory to the cache, which falls back to its own default.
    /// </summary>
    public string? CacheDirectory { get; init; }

    /// <summary>Injected so tests can drive back-off without real sleeps.</summary>
    public Func<DateTimeOffset> UtcNow { get; init; } = static () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Injected alongside UtcNow so tests can skip real back-off and rate-limit waits.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> DelayAsync { get; init; } =
        static (delay, token) => Task.Delay(delay, token);

    /// <summary>Back-off jitter in [0, 1).</summary>
    public Func<double> NextJitter { get; init; } = static () => Random.Shared.NextDouble();
}

/// <summary>
/// Client of the Overpass API: answers from the file cache while fresh, else asks the endpoints of
/// <see cref="OverpassOptions.Endpoints"/> in turn, with back-off, one request of this install at a
/// time, and identical concurrent queries sharing one fetch.
/// </summary>
public sealed class OverpassClient
{
    /// <summary>
    /// Setting that replaces the endpoint rotation of <see cref="Shared"/> (one address, or several
    /// separated by ';'), so the process-wide client can be pointed at a local Overpass.
    /// </summary>
    public const string EndpointsVariable = "GALREDOR_OVERPASS_URL";

    static readonly Lazy<OverpassClient> _shared = new(() =>
        new OverpassClient(Environment.GetEnvironmentVariable(EndpointsVariable) is { Length: > 0 } configured
            ? new OverpassOptions { Endpoints = configured.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) }
            : new OverpassOptions()));

    /// <summary>The process-wide client.</summary>
    public static OverpassClient Shared => _shared.Value;

    readonly OverpassOptions _options;
    readonly HttpClient _http;
    // The shared slot: one outbound query of this client at a time.
    readonly SemaphoreSlim _slot = new(1, 1);
    readonly Dictionary<string, Task<OverpassResponse>> _running = new();
    DateTimeOffset _lastRequestUtc = DateTimeOffset.MinValue;

    public OverpassClient(OverpassOptions? options = null)
    {
        _options = options ?? new OverpassOptions();
        Cache = new OverpassCache(_options.CacheDirectory, _options.CacheLifetime, _options.UtcNow,
            _options.EmptyCacheLifetime);
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.TryParseAdd(_options.UserAgent);
    }

    public OverpassCache Cache { get; }

    /// <summary>The cached reply to <paramref name="query"/>, or null when there is none (or only a
    /// stale one and <paramref name="allowStale"/> is false).</summary>
    public OverpassResponse? TryGetCached(string query, bool allowStale = false, bool emptyIsRoutine = false)
    {
        if (!Cache.TryRead(query, out var entry, emptyIsRoutine) || entry is null) return null;
        if (entry.IsStale && !allowStale) return null;
        return new OverpassResponse(entry.Json, entry.IsStale ? OverpassSource.StaleCache : OverpassSource.Cache,
            entry.Path, 0, entry.WrittenUtc, []);
    }

    /// <summary>
    /// The reply to <paramref name="query"/>: a fresh cached one unless <paramref name="forceRefresh"/>,
    /// else fetched and cached. When every attempt fails, a stale cached reply is returned if there is
    /// one; otherwise <see cref="OverpassException"/> is thrown. Unless <paramref name="emptyIsRoutine"/>,
    /// an empty reply is checked against a second endpoint before it is believed.
    /// </summary>
    public async Task<OverpassResponse> FetchAsync(string query, bool forceRefresh = false,
        CancellationToken cancellationToken = default, IProgress<OverpassProgress>? progress = null,
        bool emptyIsRoutine = false)
    {
        if (!forceRefresh && TryGetCached(query, false, emptyIsRoutine) is { } cached) return cached;

        Task<OverpassResponse> task;
        bool joined;
        lock (_running)
        {
            joined = _running.TryGetValue(query, out task!);
            if (!joined)
            {
                task = FetchNetworkAsync(query, cancellationToken, progress, emptyIsRoutine);
                _running[query] = task;
            }
        }
        if (!joined)
        {
            try { return await task.ConfigureAwait(false); }
            finally { lock (_running) _running.Remove(query); }
        }
        var r = await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new OverpassResponse(r.Json, r.Source, r.Endpoint, r.Attempts, r.RetrievedUtc, r.Notes,
            r.EmptyConfirmed, true);
    }

    async Task<OverpassResponse> FetchNetworkAsync(string query, CancellationToken ct,
        IProgress<OverpassProgress>? progress, bool emptyIsRoutine)
    {
        var o = _options;
        DateTimeOffset start = o.UtcNow();
        DateTimeOffset deadline = start + o.TotalTimeout;
        int perEndpoint = Math.Max(1, o.MaxAttemptsPerEndpoint);
        int budget = o.Endpoints.Count * perEndpoint;
        var notes = new List<string>();
        int attempts = 0;
        string? emptyJson = null, emptyEndpoint = null;

        if (_slot.CurrentCount == 0)
            progress?.Report(new OverpassProgress(attempts + 1, budget, null, o.UtcNow() - start, null, isQueued: true));
        await _slot.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string? lastFailure = null;
            for (int e = 0; e < o.Endpoints.Count; e++)
            {
                string endpoint = o.Endpoints[e];
                string host = new Uri(endpoint).Host;
                TimeSpan backoff = o.InitialBackoff;
                for (int a = 0; a < perEndpoint; a++)
                {
                    ct.ThrowIfCancellationRequested();
                    if (o.UtcNow() >= deadline) goto exhausted;
                    var sinceLast = o.UtcNow() - _lastRequestUtc;
                    if (sinceLast < o.MinRequestInterval) await o.DelayAsync(o.MinRequestInterval - sinceLast, ct).ConfigureAwait(false);

                    attempts++;
                    progress?.Report(new OverpassProgress(attempts, budget, host, o.UtcNow() - start, lastFailure));
                    _lastRequestUtc = o.UtcNow();
                    TimeSpan? wait = null;
                    try
                    {
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        timeout.CancelAfter(o.RequestTimeout);
                        using var content = new FormUrlEncodedContent([new KeyValuePair<string, string>("data", query)]);
                        using var reply = await _http.PostAsync(endpoint, content, timeout.Token).ConfigureAwait(false);
                        string body = await reply.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
                        if (reply.IsSuccessStatusCode && body.TrimStart().StartsWith('{') && !HasRuntimeError(body))
                        {
                            if (IsEmptyResult(body) && !emptyIsRoutine)
                            {
                                // A second endpoint agreeing makes the empty reply authoritative.
                                if (emptyJson is not null) return Done(body, endpoint, true);
                                emptyJson = body; emptyEndpoint = endpoint;
                                notes.Add($"{host}: empty reply; asking another endpoint to confirm.");
                                break;
                            }
                            return Done(body, endpoint, false);
                        }
                        lastFailure = reply.IsSuccessStatusCode ? "unusable reply" : $"HTTP {(int)reply.StatusCode}";
                        notes.Add($"{host}: {lastFailure}");
                        if (!reply.IsSuccessStatusCode && !IsTransientStatus(reply.StatusCode)) break;
                        if (reply.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                        {
                            wait = reply.Headers.RetryAfter?.Delta;
                            if (o.SlotAwareBackoff) wait = await SlotWaitAsync(endpoint, ct).ConfigureAwait(false) ?? wait;
                            if (wait > o.MaxRetryAfter) wait = o.MaxRetryAfter;
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        lastFailure = "timed out";
                        notes.Add($"{host}: {lastFailure}");
                    }
                    catch (HttpRequestException ex)
                    {
                        lastFailure = ex.Message;
                        notes.Add($"{host}: {lastFailure}");
                    }

                    if (a + 1 < perEndpoint)
                    {
                        var delay = wait ?? TimeSpan.FromTicks(Math.Min(o.MaxBackoff.Ticks,
                            (long)(backoff.Ticks * (1 + o.NextJitter()))));
                        var left = deadline - o.UtcNow();
                        if (left <= TimeSpan.Zero) goto exhausted;
                        await o.DelayAsync(delay < left ? delay : left, ct).ConfigureAwait(false);
                        backoff += backoff;
                    }
                }
            }
        exhausted:
            // An empty reply no other endpoint could check is still the best answer there is.
            if (emptyJson is not null) return Done(emptyJson, emptyEndpoint!, false);
            if (TryGetCached(query, true, emptyIsRoutine) is { } stale)
            {
                notes.Add("Every Overpass attempt failed; the cached reply is used.");
                return new OverpassResponse(stale.Json, OverpassSource.StaleCache, stale.Endpoint, attempts,
                    stale.RetrievedUtc, notes);
            }
            throw new OverpassException(
                $"Overpass gave no usable reply after {attempts} attempt(s)" + (lastFailure is null ? "." : $"; last: {lastFailure}."),
                attempts, notes);
        }
        finally
        {
            _slot.Release();
        }

        OverpassResponse Done(string json, string endpoint, bool emptyConfirmed)
        {
            Cache.Write(query, json);
            return new OverpassResponse(json, OverpassSource.Network, endpoint, attempts, o.UtcNow(), notes, emptyConfirmed);
        }
    }

    /// <summary>True when the reply is well-formed Overpass JSON whose element list is empty.</summary>
    public static bool IsEmptyResult(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("elements", out var elements)
                && elements.ValueKind == JsonValueKind.Array && elements.GetArrayLength() == 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The OSM database state a reply states (<c>osm3s.timestamp_osm_base</c>), or null.</summary>
    public static DateTimeOffset? TryReadDataTimestamp(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("osm3s", out var osm3s) && osm3s.ValueKind == JsonValueKind.Object
                && osm3s.TryGetProperty("timestamp_osm_base", out var stamp) && stamp.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(stamp.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var utc))
                return utc.ToUniversalTime();
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>Statuses worth retrying: timeouts, rate limits and gateway or server overload.</summary>
    public static bool IsTransientStatus(System.Net.HttpStatusCode status) =>
        (int)status is 408 or 429 or 500 or 502 or 503 or 504;

    /// <summary>Overpass reports a query it gave up on (timeout, out of memory) as a remark in a 200 reply.</summary>
    static bool HasRuntimeError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("remark", out var remark) && remark.ValueKind == JsonValueKind.String
                && remark.GetString()!.Contains("error", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return true; }
    }

    /// <summary>The wait the endpoint's status page names before a slot frees up, or null when it names none.</summary>
    async Task<TimeSpan?> SlotWaitAsync(string endpoint, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_options.StatusTimeout);
            string statusUrl = endpoint[..(endpoint.LastIndexOf('/') + 1)] + "status";
            string status = await _http.GetStringAsync(statusUrl, timeout.Token).ConfigureAwait(false);
            if (status.Contains("slots available now", StringComparison.OrdinalIgnoreCase)) return TimeSpan.Zero;
            var m = System.Text.RegularExpressions.Regex.Match(status, @"in (\d+) seconds");
            return m.Success ? TimeSpan.FromSeconds(int.Parse(m.Groups[1].Value)) : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }
}
