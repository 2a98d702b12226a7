namespace GalsaNex;

/// <summary>Access to the EnergyPlus weather file store: bucket listing URLs, parsing of the
/// listing reply, object URLs for the .epw and .stat files, and turning a parsed header into a
/// climate entry.</summary>
public static class EnergyPlusStore
{
    /// <summary>
    /// NextToken is "" when the reply does not carry one.
    /// </summary>
    public sealed record Page(IReadOnlyList<string> Keys, string NextToken, bool Truncated);

    /// <summary>Bucket-relative ListObjectsV2 query. The listing returns at most 1000 keys per
    /// reply, so callers must page through NextToken while the reply is truncated.</summary>
    public static string ListUrl(string? continuationToken) =>
        ClimateEntry.PrefixFor(ClimateSource.EnergyPlus) + "?list-type=2&max-keys=1000"
        + (string.IsNullOrEmpty(continuationToken) ? "" : "&continuation-token=" +
           Uri.EscapeDataString(continuationToken!));

    public static Page ParseListing(string xml)
    {
        var doc = System.Xml.Linq.XDocument.Parse(xml);
        // Keys are looked up in the root's default namespace so that both namespaced and plain XML
        // listings parse.
        System.Xml.Linq.XNamespace ns = doc.Root?.GetDefaultNamespace() ?? System.Xml.Linq.XNamespace.None;
        var keys = doc.Descendants(ns + "Contents")
            .Select(c => c.Element(ns + "Key")?.Value ?? "")
            .Where(k => k.EndsWith(".epw", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Any value other than "true", ignoring case, or a missing element reads as not truncated,
        // which stops paging.
        bool truncated = string.Equals(doc.Root?.Element(ns + "IsTruncated")?.Value, "true", StringComparison.OrdinalIgnoreCase);
        string next = doc.Root?.Element(ns + "NextContinuationToken")?.Value ?? "";
        return new Page(keys, next, truncated);
    }

    /// <summary>The <i>.stat</i> key that sits beside an <i>.epw</i> key.</summary>
    public static string StatKeyFor(string epwKey) =>
        epwKey.EndsWith(".epw", StringComparison.OrdinalIgnoreCase)
            ? epwKey[..^4] + ".stat" : epwKey + ".stat";

    /// <summary>Public HTTPS object URL for one key, escaping segment by segment so a '/' in the key
    /// stays a path separator while spaces and other characters still escape.</summary>
    public static string UrlFor(string key) =>
        ClimateEntry.PrefixFor(ClimateSource.EnergyPlus) + EscapePath(key);

    /// <summary>
    /// A null path yields "", and "a b/c" becomes "a%20b/c".
    /// </summary>
    public static string EscapePath(string path) =>
        string.Join('/', (path ?? "").Split('/').Select(Uri.EscapeDataString));

    /// <summary>Climate entry for one .epw key from its parsed header and optional .stat summary.
    /// The source is the last '_' segment of the file name, else the header's data source.</summary>
    public static ClimateEntry? EntryFor(string epwKey, EpwHeader? header, EpwStat.Summary? stat)
    {
        if (header is null) return null;
        string name = Path.GetFileNameWithoutExtension(epwKey);
        string[] parts = name.Split('_');
        // The file name's last '_' segment is preferred; a name with no '_' falls back to the
        // header's data source.
        string source = parts.Length > 1 ? parts[^1] : header.DataSource;
        return new ClimateEntry(name,
            string.IsNullOrWhiteSpace(header.City) ? name.Replace('.', ' ') : header.City,
            header.Country, header.State, header.Wmo, source, ClimateSource.EnergyPlus,
            header.Latitude, header.Longitude, header.Elevation, header.TimeZone,
            stat?.ClimateZone ?? "", stat?.Koppen ?? "",
            header.HeatingDb99, header.CoolingDb1,
            stat?.Hdd18 ?? double.NaN, 18, stat?.Cdd10 ?? double.NaN, 10,
            "", header.DataSource, epwKey);
    }
}
