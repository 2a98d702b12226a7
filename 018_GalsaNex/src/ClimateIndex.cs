namespace GalsaNex;

/// <summary>
/// The in-memory climate-station index, with a quick lookup by key and a free-text search.
/// </summary>
public sealed class ClimateIndex
{
    /// <summary>
    /// Keys compare case-insensitively here, so keys differing only in case share one slot.
    /// </summary>
    private readonly Dictionary<string, ClimateEntry> _byKey;

    public ClimateIndex(IReadOnlyList<ClimateEntry> entries)
    {
        // A null list becomes empty, so Count, Search and Nearest never see null.
        Entries = entries ?? Array.Empty<ClimateEntry>();
        _byKey = new Dictionary<string, ClimateEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (ClimateEntry e in Entries)
            _byKey[e.Key] = e;
    }

    public IReadOnlyList<ClimateEntry> Entries { get; }
    public int Count => Entries.Count;

    /// <summary>The entry with this index key, or null.</summary>
    public ClimateEntry? Find(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // The key is trimmed before lookup, so " abc " finds "abc".
        return _byKey.TryGetValue(key.Trim(), out ClimateEntry? e) ? e : null;
    }

    /// <summary>A copy of this index with extra entries layered on top (replacing same keys).</summary>
    public ClimateIndex With(IReadOnlyList<ClimateEntry>? extra)
    {
        // Nothing to merge returns this same instance rather than a copy.
        if (extra == null || extra.Count == 0) return this;
        var merged = new List<ClimateEntry>(Entries.Count + extra.Count);
        // Avoid duplicate keys: extra entries win.
        var extraKeys = new HashSet<string>(extra.Select(e => e.Key), StringComparer.OrdinalIgnoreCase);
        foreach (ClimateEntry e in Entries)
            if (!extraKeys.Contains(e.Key)) merged.Add(e);
        // Extra entries follow the surviving base entries, in their given order.
        merged.AddRange(extra);
        return new ClimateIndex(merged);
    }

    /// <summary>
    /// Free-text search. The query is split on whitespace and separators into terms that must all match — name, WMO,
    /// dataset, country, region, climate zone, key or source label — case-insensitively. An empty query returns everything.
    /// </summary>
    public IReadOnlyList<ClimateEntry> Search(string? query)
    {
        string[] terms = Terms(query);
        // With no terms, the stored list itself is returned, not a copy.
        if (terms.Length == 0) return Entries;
        var hits = new List<ClimateEntry>();
        foreach (ClimateEntry e in Entries)
            if (MatchesAll(e, terms)) hits.Add(e);
        return hits;
    }

    /// <summary>Up to <paramref name="count"/> stations nearest (by haversine) to the given position.</summary>
    public IReadOnlyList<ClimateEntry> Nearest(double latitude, double longitude, int count)
    {
        // Stations without a position are left out entirely, unlike Resolve, which keeps them
        // last.
        return Entries.Where(e => e.HasPosition)
                      .OrderBy(e => e.DistanceKm(latitude, longitude))
                      .ThenBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                      .Take(Math.Max(0, count))
                      .ToList();
    }

    /// <summary>
    /// Find stations for the picker: free-text search, ordered nearest-first when a position is known
    /// (stations without a position last), in search order otherwise.
    /// </summary>
    public IReadOnlyList<ClimateEntry> Resolve(string? query, double? latitude, double? longitude)
    {
        IReadOnlyList<ClimateEntry> hits = Search(query);
        // Both coordinates are needed; if either is missing, the search order is kept.
        if (latitude is not double lat || longitude is not double lon) return hits;
        return hits.OrderBy(e => e.HasPosition ? e.DistanceKm(lat, lon) : double.PositiveInfinity)
                   .ThenBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    /// <summary>How many entries are on hand per source kind.</summary>
    public IReadOnlyDictionary<ClimateSource, int> CountsBySource()
    {
        var counts = new Dictionary<ClimateSource, int>();
        foreach (ClimateEntry e in Entries)
            counts[e.Source] = counts.TryGetValue(e.Source, out int n) ? n + 1 : 1;
        return counts;
    }

    internal static string[] Terms(string? query) =>
        string.IsNullOrWhiteSpace(query)
            ? Array.Empty<string>()
            : query.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    private static bool MatchesAll(ClimateEntry e, IReadOnlyList<string> terms)
    {
        for (int i = 0; i < terms.Count; i++)
            if (!Matches(e, terms[i])) return false;
        return true;
    }

    private static bool Matches(ClimateEntry e, string term) =>
        Has(e.Name, term, StringComparison.OrdinalIgnoreCase) ||
        Has(e.Wmo, term, StringComparison.OrdinalIgnoreCase) ||
        Has(e.Dataset, term, StringComparison.OrdinalIgnoreCase) ||
        Has(e.Country, term, StringComparison.OrdinalIgnoreCase) ||
        Has(e.Region, term, StringComparison.OrdinalIgnoreCase) ||
        Has(e.ClimateZone, term, StringComparison.OrdinalIgnoreCase) ||
        Has(e.Key, term, StringComparison.OrdinalIgnoreCase) ||
        Has(e.SourceLabel, term, StringComparison.OrdinalIgnoreCase);

    private static bool Has(string? haystack, string needle, StringComparison c) =>
        !string.IsNullOrEmpty(haystack) && haystack.IndexOf(needle, c) >= 0;

    public string Summary()
    {
        var counts = CountsBySource();
        var parts = new List<string>();
        // Parts follow the enum declaration order, and sources with no entries are skipped.
        foreach (ClimateSource s in Enum.GetValues(typeof(ClimateSource)))
            if (counts.TryGetValue(s, out int n) && n > 0)
                parts.Add($"{ClimateEntry.LabelFor(s)} {n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}");
        return string.Join(" · ", parts);
    }
}
