using System.Text.RegularExpressions;

namespace GalsaNex;

/// The selection tables a toolchain's dynamic libraries expose, which is authoritative where
/// <see cref="ReferenceStandard"/> is a snapshot.
public sealed class FoamToC
{
    /// <summary>
    /// Both maps hold the same pairs seen from either side; Record keeps them in step and free of
    /// duplicates.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byTable;  // table -> definitions
    private readonly Dictionary<string, List<string>> _byName;   // definition -> tables

    private FoamToC(Dictionary<string, List<string>> byTable, Dictionary<string, List<string>> byName, string? unavailableReason)
    {
        _byTable = byTable ?? new Dictionary<string, List<string>>(StringComparer.Ordinal);
        _byName = byName ?? new Dictionary<string, List<string>>(StringComparer.Ordinal);
        UnavailableReason = unavailableReason;
    }

    /// Why nothing could be asserted, or null when tables were read.
    public string? UnavailableReason { get; }

    /// A result with no tables asserts nothing.
    public bool IsAvailable => UnavailableReason == null && _byTable.Count > 0;

    public IReadOnlyCollection<string> TableNames => _byTable.Keys;

    public int Count => _byName.Count;

    /// <summary>
    /// A blank reason is replaced, so IsAvailable stays false for every result built here.
    /// </summary>
    public static FoamToC Unavailable(string reason) =>
        new FoamToC(null!, null!, string.IsNullOrEmpty(reason) ? "foamToC did not run" : reason);

    /// Table name -> definition names. For tests and callers that already hold them.
    public static FoamToC FromTables(IReadOnlyDictionary<string, IReadOnlyList<string>> tables)
    {
        var byTable = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var byName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var kv in tables ?? new Dictionary<string, IReadOnlyList<string>>())
            foreach (var name in kv.Value)
                Record(byTable, byName, kv.Key, name);
        // With no tables the result is unavailable, and lookups answer null instead of false.
        return new FoamToC(byTable, byName, byTable.Count == 0 ? "no tables" : null);
    }

    /// Whether <paramref name="name"/> is a registered definition. With
    /// <paramref name="table"/> null or empty, whether it is any definition in any table.
    /// Null when nothing was asserted, when the name is in no table, or when the table was not
    /// read, so the caller falls back to <see cref="ReferenceStandard"/>.
    public bool? IsSelectable(string name, string? table = null)
    {
        // Null rather than false, so callers can tell "not asked" from "not registered".
        if (!IsAvailable || string.IsNullOrEmpty(name)) return null;
        // Without a table, a missing name yields null, never false, because the table listing it
        // may not have been read.
        if (string.IsNullOrEmpty(table)) return _byName.ContainsKey(name) ? true : null;
        if (!_byTable.TryGetValue(table, out var names)) return null;
        // Only here, with a table that was read, can the answer be a definite false.
        return names.Contains(name, StringComparer.Ordinal);
    }

    /// The definitions of one table, sorted. Empty when nothing was asserted.
    public IReadOnlyList<string> Table(string table)
    {
        if (table == null || !_byTable.TryGetValue(table, out var names)) return Array.Empty<string>();
        return names;
    }

    /// The tables a definition appears in. Empty when nothing was asserted.
    public IReadOnlyList<string> TablesFor(string name)
    {
        if (name == null || !_byName.TryGetValue(name, out var tables)) return Array.Empty<string>();
        return tables;
    }

    /// Definitions in <paramref name="table"/> close to a <paramref name="name"/> that is not
    /// there, for a suggestion. Empty when nothing was asserted.
    public IReadOnlyList<string> Suggest(string table, string name, int max = 3)
    {
        var definitions = Table(table);
        if (definitions.Count == 0 || string.IsNullOrEmpty(name)) return Array.Empty<string>();
        // Allows half the name's length and at least 2 edits; for "kEpsilon" (8 characters) up to
        // 4 edits pass.
        int budget = Math.Max(2, name.Length / 2);   // a misspelling, not an unrelated word
        // Ties in distance are broken by ordinal name so suggestions keep a stable order.
        return definitions
            .Select(n => (name: n, distance: EditDistance(name, n)))
            .Where(x => x.distance <= budget)
            .OrderBy(x => x.distance).ThenBy(x => x.name, StringComparer.Ordinal)
            .Take(Math.Max(1, max))
            .Select(x => x.name)
            .ToList();
    }

    /// Parse the stdout of <c>foamToC -all</c>. Returns <see cref="Unavailable(string)"/> when
    /// the tool printed a shell error instead, so a caller cannot mistake that for an empty
    /// library.
    public static FoamToC ParseAll(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return Unavailable("foamToC produced no output");

        // A shell that cannot find the tool means an image without it.
        if (output.IndexOf("command not found", StringComparison.OrdinalIgnoreCase) >= 0
            || output.IndexOf("foamToC: not found", StringComparison.OrdinalIgnoreCase) >= 0)
            return Unavailable("foamToC is not in this image (it exists from OpenFOAM 11)");

        var byTable = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var byName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        string? table = null;

        foreach (var raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Skips bracket lines, the "ToC:" heading and bare counts, which carry no definition.
            if (line.Length == 0 || line == "(" || line == ")" || line == "ToC:" || IsAllDigits(line))
                continue;

            var header = TableHeader.Match(line);
            // Group 2 is the table name; each header closes the previous table.
            if (header.Success) { table = header.Groups[2].Value; continue; }

            // With no table open the line is preamble.
            if (table == null) continue;

            // Closing brackets can trail an entry line, so they are stripped before matching "name
            // library.so".
            var entry = TableEntry.Match(TrailingBrackets.Replace(line, string.Empty).Trim());
            if (entry.Success) Record(byTable, byName, table, entry.Groups[1].Value);
        }

        if (byTable.Count == 0)
            return Unavailable("foamToC output held no selection table (" + FirstLine(output) + ")");

        // Sorted once here, so Table returns its lists in order; FromTables does not sort.
        foreach (var list in byTable.Values) list.Sort(StringComparer.Ordinal);
        foreach (var list in byName.Values) list.Sort(StringComparer.Ordinal);
        return new FoamToC(byTable, byName, null);
    }

    private static void Record(Dictionary<string, List<string>> byTable, Dictionary<string, List<string>> byName,
        string table, string name)
    {
        if (!byTable.TryGetValue(table, out var inTable)) byTable[table] = inTable = new List<string>();
        if (!inTable.Contains(name, StringComparer.Ordinal)) inTable.Add(name);
        if (!byName.TryGetValue(name, out var inNames)) byName[name] = inNames = new List<string>();
        if (!inNames.Contains(table, StringComparer.Ordinal)) inNames.Add(table);
    }

    /// <summary>
    /// Empty strings return false, though blank lines are already skipped earlier.
    /// </summary>
    private static bool IsAllDigits(string s) { foreach (char c in s) if (!char.IsDigit(c)) return false; return s.Length > 0; }

    private static string FirstLine(string text)
    {
        int i = text.IndexOf('\n');
        string line = (i < 0 ? text : text.Substring(0, i)).Trim();
        // Caps the echoed line at 120 characters for the unavailable reason.
        return line.Length <= 120 ? line : line.Substring(0, 120) + "…";
    }

    /// Levenshtein distance, two rows.
    internal static int EditDistance(string a, string b)
    {
        // The empty side costs the other side's length; a null b counts as 0.
        if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
        if (string.IsNullOrEmpty(b)) return a.Length;
        int[] previous = new int[b.Length + 1], current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Minimum of insertion, deletion and substitution; for "kEpsilon" against "kOmega"
                // each step keeps only two rows.
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            // After the swap, previous holds the finished row, which is why the result is read
            // from it.
            var swap = previous; previous = current; current = swap;
        }
        return previous[b.Length];
    }

    /// <summary>
    /// Matches "name (table" with the bracket still open on the header line.
    /// </summary>
    private static readonly Regex TableHeader = new Regex(@"^(\S+)\s+\((\S+)\s*$", RegexOptions.Compiled);
    // <definition>  <library>.so
    private static readonly Regex TableEntry = new Regex(@"^(\S+)\s+(\S+\.so)$", RegexOptions.Compiled);
    private static readonly Regex TrailingBrackets = new Regex(@"\)+$", RegexOptions.Compiled);
}
