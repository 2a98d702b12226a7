namespace GalsaNex;

/// <summary>
/// Holds the gzipped climate index: the copy bundled as an embedded resource in the app, read at
/// startup, and the same file layered under the user-data folder when a catalogue update pulls a
/// fresher one. The cache wins when it is at least as new.
/// </summary>
public static class ClimateIndexResource
{
    /// <summary>Logical name of the embedded resource.</summary>
    public const string ResourceName = "GalsaNex.Resources.climate-index.bin.gz";

    /// <summary>Refresh once the index is older than this.</summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromDays(90);

    /// <summary>Where an updated index lives: <c>~/GalreDor/WeatherCache/climate-index.bin.gz</c>.</summary>
    public static string CacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GalreDor", "WeatherCache");

    public static string CachePath => Path.Combine(CacheDir, "climate-index.bin.gz");

    private static readonly object Gate = new();
    private static ClimateIndex? _cached;
    private static ClimateIndexHeader? _cachedHeader;

    /// <summary>The index in memory: the bundled resource, superseded by a newer on-disk cache.</summary>
    public static ClimateIndex Load()
    {
        lock (Gate)
        {
            // The index is read once and shared until Invalidate; the lock makes sure only one
            // thread reads it.
            if (_cached != null) return _cached;
            (ClimateIndexHeader header, IReadOnlyList<ClimateEntry> entries) = ReadBest();
            _cachedHeader = header;
            _cached = new ClimateIndex(entries);
            return _cached;
        }
    }

    /// <summary>The header of the index currently in use (null if none could be read).</summary>
    public static ClimateIndexHeader? Header { get { Load(); lock (Gate) return _cachedHeader; } }

    /// <summary>Drop the in-memory copy so the next <see cref="Load"/> re-reads — used after an update writes.</summary>
    public static void Invalidate()
    {
        lock (Gate) { _cached = null; _cachedHeader = null; }
    }

    /// <summary>Whether the index is older than <see cref="RefreshAfter"/>.</summary>
    public static bool IsStale(DateTime utcNow)
    {
        ClimateIndexHeader? h = Header;
        // With no readable header the index never counts as stale.
        return h != null && utcNow - h.BuiltAtUtc > RefreshAfter;
    }

    // ── Persisting a fresh index ─────────────────────────────────────────────

    public static void SaveCache(IReadOnlyList<ClimateEntry> entries, long builtAtUnix, string note)
    {
        Directory.CreateDirectory(CacheDir);
        // Writing to a temporary file and then moving it means readers never see a half-written
        // cache.
        string tmp = CachePath + ".tmp";
        using (FileStream fs = File.Create(tmp))
            ClimateIndexBinary.Write(fs, entries, builtAtUnix, note);
        File.Move(tmp, CachePath, overwrite: true);
        // Without this, the next Load would keep returning the old copy in memory.
        Invalidate();
    }

    // ── Internals ────────────────────────────────────────────────────────────

    /// <summary>The newer of the bundled resource and the on-disk cache.</summary>
    private static (ClimateIndexHeader, IReadOnlyList<ClimateEntry>) ReadBest()
    {
        (ClimateIndexHeader? h1, IReadOnlyList<ClimateEntry> e1) = ReadBundled();
        (ClimateIndexHeader? h2, IReadOnlyList<ClimateEntry> e2) = ReadCache();
        // When both are unreadable this returns a null header and an empty list, despite the
        // non-null return type.
        if (h2 == null) return (h1!, e1);
        if (h1 == null) return (h2, e2);
        // On equal build times the cache wins.
        return h2.BuiltAtUnix >= h1.BuiltAtUnix ? (h2, e2) : (h1, e1);
    }

    private static (ClimateIndexHeader?, IReadOnlyList<ClimateEntry>) ReadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return (null, Array.Empty<ClimateEntry>());
            using FileStream fs = File.OpenRead(CachePath);
            return ClimateIndexBinary.Read(fs);
        }
        catch { return (null, Array.Empty<ClimateEntry>()); }
    }

    private static (ClimateIndexHeader?, IReadOnlyList<ClimateEntry>) ReadBundled()
    {
        try
        {
            using Stream? s = typeof(ClimateIndexResource).Assembly.GetManifestResourceStream(ResourceName);
            if (s == null) return (null, Array.Empty<ClimateEntry>());
            return ClimateIndexBinary.Read(s);
        }
        catch { return (null, Array.Empty<ClimateEntry>()); }
    }

    internal static IReadOnlyList<string> ResourceNames() =>
        typeof(ClimateIndexResource).Assembly.GetManifestResourceNames().OrderBy(n => n, StringComparer.Ordinal).ToList();
}
