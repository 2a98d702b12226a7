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

public sealed class OverpassClient
{
}
