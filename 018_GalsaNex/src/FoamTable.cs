using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex;

// A tabular OpenFOAM file read into columns, e.g. function-object tables under
// postProcessing/<name>/<start>/<file>. The last '#' line above the data is the column header;
// earlier '#' lines are kept as notes.
// Columns keep the source names when the header has one token per data cell. Tuple-valued cells
// expand into ordered components: a tuple header with matching members names them directly,
// otherwise the base name gets `_x _y _z` style (or `_[i]`) suffixes. When the header does not
// match the data width, names are synthesized ("Time", "column 1", …) and SynthesizedColumns is
// true, so those names are never used as real file columns.
//
// <summary>One tabular OpenFOAM read — columns, the rows (ragged rows dropped), and the '#' lines above them.</summary>
public sealed class FoamTable
{
    /// <summary>Row cap a read keeps before it stops (a long run's postProcessing).</summary>
    public const int DefaultMaxRows = 200000;

    /// <summary>
    /// Shared result for a missing path or a failed read.
    /// </summary>
    public static readonly FoamTable Empty = new(Array.Empty<string>(), Array.Empty<double[]>(), Array.Empty<string>(), false, false, 0);

    public FoamTable(IReadOnlyList<string> columns, IReadOnlyList<double[]> rows, IReadOnlyList<string> notes,
        bool synthesizedColumns, bool truncated, int droppedRows)
    {
        Columns = columns ?? Array.Empty<string>();
        Rows = rows ?? Array.Empty<double[]>();
        Notes = notes ?? Array.Empty<string>();
        SynthesizedColumns = synthesizedColumns;
        Truncated = truncated;
        DroppedRows = droppedRows;
    }

    public IReadOnlyList<string> Columns { get; }
    public IReadOnlyList<double[]> Rows { get; }
    public IReadOnlyList<string> Notes { get; }

    /// <summary>True when the column names were synthesized because the header did not match the data —
    /// callers must treat those names as display-only and never resolve selectors against them.</summary>
    public bool SynthesizedColumns { get; }
    /// <summary>True when the read stopped at maxRows before EOF — Rows are the first maxRows kept rows.</summary>
    public bool Truncated { get; }
    /// <summary>Rows dropped for having a different cell count than the expected row width (ragged tails).</summary>
    public int DroppedRows { get; }

    public int Width => Columns.Count;
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>True when the first column is a time axis.</summary>
    public bool IsTimeSeries => IsTimeSeriesHeader(Columns);

    /// <summary>The shared time-axis test (column 0 named `time`, case-insensitive).</summary>
    public static bool IsTimeSeriesHeader(IReadOnlyList<string> columns)
        => columns is { Count: > 0 } && string.Equals(columns[0].Trim(), "time", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a fresh copy. Every kept row has exactly Width entries because ragged rows are
    /// dropped, so any index below Width is valid.
    /// </summary>
    public double[] Column(int index)
    {
        var column = new double[Rows.Count];
        for (var i = 0; i < Rows.Count; i++) column[i] = Rows[i][index];
        return column;
    }

    public static FoamTable Read(string path, int maxRows = DefaultMaxRows)
    {
        try
        {
            // Any exception also yields Empty, so callers cannot tell a missing file from an
            // unreadable one.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Empty;
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Detects a byte order mark and replaces invalid bytes instead of throwing.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, false), true);
            return Parse(reader, maxRows);
        }
        catch { return Empty; }
    }

    public static FoamTable Parse(string content, int maxRows = DefaultMaxRows)
    {
        using var reader = new StringReader(content ?? string.Empty);
        return Parse(reader, maxRows);
    }

    private static FoamTable Parse(TextReader reader, int maxRows)
    {
        var notes = new List<string>();
        string? lastHeader = null;
        string? firstDataLine = null;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Trim().Length == 0) continue;
            if (line.StartsWith("#", StringComparison.Ordinal))
            {
                // Each newer '#' line pushes the previous one into notes, so only the last one
                // above the data becomes the header.
                if (lastHeader is not null) notes.Add(lastHeader);
                lastHeader = StripMarker(line);
            }
            else
            {
                firstDataLine = line;
                break;
            }
        }

        if (firstDataLine is null)
        {
            // No data at all — keep whatever the '#' lines say; the app reads that as "not plottable yet".
            if (lastHeader is not null) notes.Add(lastHeader);
            return new FoamTable(Array.Empty<string>(), Array.Empty<double[]>(), notes, false, false, 0);
        }

        var headerTokens = lastHeader is not null ? TokenizeRow(lastHeader) : new List<string>();
        var dataTokens = TokenizeRow(firstDataLine);
        var width = dataTokens.Count;
        // Both counts are in cells, where a tuple counts as one, so the header is used only when
        // it matches the first data line cell for cell.
        var headerUsable = headerTokens.Count == width;

        var columns = new List<string>();
        for (var i = 0; i < width; i++)
        {
            var title = headerUsable ? headerTokens[i] : (i == 0 ? "Time" : "column " + i);
            columns.AddRange(ExpandCellNames(title, dataTokens[i]));
        }
        // The tuples are expanded here, so this flattened count can exceed width. Later rows are
        // checked against it.
        var expectedLength = columns.Count;

        var rows = new List<double[]>();
        var dropped = 0;
        var truncated = false;
        string? current = firstDataLine;
        while (current is not null)
        {
            // '#' lines inside the data are skipped and are not added to notes.
            if (current.Trim().Length > 0 && !current.StartsWith("#", StringComparison.Ordinal))
            {
                // The check runs before adding a row, so at most maxRows rows are kept. Truncated
                // is set only when another data line follows the cap.
                if (rows.Count >= maxRows) { truncated = true; break; }
                var row = FlattenRow(current);
                // A token that is not a number becomes NaN, which keeps the row. Only a different
                // flattened length drops it.
                if (row.Count != expectedLength) dropped++; else rows.Add(row.ToArray());
            }
            current = reader.ReadLine();
        }

        // Labelling keeps the column count, so rows still line up with the columns.
        return new FoamTable(LabelProbeColumns(columns, notes), rows, notes, synthesizedColumns: !headerUsable, truncated, dropped);
    }

    private static string StripMarker(string line)
    {
        var rest = line.Substring(1);
        // Removes only one space after '#', so deeper indentation is kept.
        if (rest.StartsWith(" ", StringComparison.Ordinal)) rest = rest.Substring(1);
        return rest.TrimEnd();
    }

    /// <summary>Whitespace tokenizer that keeps balanced "( … )" tuples and scalar-list brackets as single tokens.</summary>
    public static List<string> TokenizeRow(string line)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(line)) return tokens;
        var current = new StringBuilder();
        var depth = 0;
        foreach (var raw in line)
        {
            if (raw == '(') { depth++; current.Append(raw); continue; }
            // Depth never goes below zero on a stray ')'. An unclosed '(' keeps the rest of the
            // line as one token.
            if (raw == ')') { depth = Math.Max(0, depth - 1); current.Append(raw); continue; }
            if (depth == 0 && char.IsWhiteSpace(raw))
            {
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
                continue;
            }
            current.Append(raw);
        }
        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }

    private static bool IsTuple(string token) => token.Length >= 2 && token[0] == '(' && token[^1] == ')';

    private static List<string> TupleMembers(string token)
        => TokenizeRow(token.Substring(1, token.Length - 2));

    private static void FlattenCell(string token, List<double> into)
    {
        if (!IsTuple(token)) { into.Add(ParseNumber(token)); return; }
        // Nested tuples flatten depth-first in source order.
        foreach (var member in TupleMembers(token)) FlattenCell(member, into);
    }

    private static List<double> FlattenRow(string line)
    {
        var values = new List<double>();
        foreach (var token in TokenizeRow(line)) FlattenCell(token, values);
        return values;
    }

    private static int CellWidth(string token)
    {
        var values = new List<double>();
        FlattenCell(token, values);
        return values.Count;
    }

    private static double ParseNumber(string token)
        => double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number : double.NaN;

    /// <summary>
    /// Three names vector components, six a symmetric tensor and nine a full tensor. Any other
    /// count gets "[i]" indices.
    /// </summary>
    private static string[] ComponentSuffixes(int count) => count switch
    {
        3 => new[] { "x", "y", "z" },
        6 => new[] { "xx", "xy", "xz", "yy", "yz", "zz" },
        9 => new[] { "xx", "xy", "xz", "yx", "yy", "yz", "zx", "zy", "zz" },
        _ => Enumerable.Range(0, count).Select(i => "[" + i + "]").ToArray(),
    };

    private static IEnumerable<string> ExpandCellNames(string headerToken, string cell)
    {
        var width = CellWidth(cell);
        if (IsTuple(headerToken))
        {
            var members = TupleMembers(headerToken);
            // Example: a header "(a b c)" over a three-value cell names the columns a, b and c.
            if (members.Count == width) return members;
        }
        var baseName = IsTuple(headerToken) ? headerToken.Substring(1, headerToken.Length - 2).Trim() : headerToken;
        // An empty base name, as from a "()" header, becomes "value".
        if (baseName.Length == 0) baseName = "value";
        if (width == 1) return new[] { baseName };
        var suffixes = ComponentSuffixes(width);
        var names = new string[width];
        for (var i = 0; i < width; i++) names[i] = baseName + "_" + suffixes[i];
        return names;
    }

    private static readonly Regex ProbeNote = new(@"^Probe\s+(\d+)\s+(\(.*\))\s*$", RegexOptions.Compiled);
    private static readonly Regex ComponentColumn = new(@"^(\d+)(_.+)$", RegexOptions.Compiled);

    /// <summary>Rewrites "3_x" → "3 (0.045 0.0075 0.00334)_x" from the function object's own "# Probe 3 (…)" notes,
    /// so a probe column carries its position rather than a bare index.</summary>
    private static IReadOnlyList<string> LabelProbeColumns(List<string> columns, List<string> notes)
    {
        var positions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var note in notes)
        {
            var match = ProbeNote.Match(note);
            // A later note with the same probe index replaces the earlier position.
            if (match.Success) positions[match.Groups[1].Value] = match.Groups[2].Value;
        }
        if (positions.Count == 0) return columns;

        var labelled = new List<string>(columns.Count);
        foreach (var column in columns)
        {
            // An exact match such as column "3" becomes "3 (…)". Suffixed columns such as "3_x"
            // are handled below.
            if (positions.TryGetValue(column, out var position)) { labelled.Add(column + " " + position); continue; }
            var suffixed = ComponentColumn.Match(column);
            if (suffixed.Success && positions.TryGetValue(suffixed.Groups[1].Value, out var position2))
                labelled.Add(suffixed.Groups[1].Value + " " + position2 + suffixed.Groups[2].Value);
            else labelled.Add(column);
        }
        return labelled;
    }
}
