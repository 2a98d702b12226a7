using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex;

/// <summary>One patch of a finished polyMesh — the name, what type it declares, and its size.</summary>
/// <remarks>
/// <para>
/// <see cref="Type"/> is the <i>last</i> <c>type</c> entry in the patch's block, taken
/// verbatim; empty when the block gave none. It is kept as text, not an enum, so readers
/// compare it the way the file writes it.
/// </para>
/// <para>
/// <see cref="Faces"/> is the patch's <c>nFaces</c>: the mesh's own size of the patch.
/// </para>
/// </remarks>
public sealed class MeshPatch
{
    /// <summary>
    /// A null type becomes empty and null groups become an empty list, so readers never test either
    /// for null. Faces is -1 when the block gave no nFaces.
    /// </summary>
    public MeshPatch(string name, string type, long faces, IReadOnlyList<string> groups,
                     long startFace = -1)
    {
        Name = name;
        Type = type ?? string.Empty;
        Faces = faces;
        Groups = groups ?? Array.Empty<string>();
        StartFace = startFace;
    }
    public string Name { get; }
    public string Type { get; }
    public long Faces { get; }

    /// <summary>
    /// The patch's <c>startFace</c>, the global index of its first face, or -1 when the
    /// block gave none.
    /// </summary>
    public long StartFace { get; }

    /// <summary>The patch's <c>inGroups</c> entries, ordered the way the mesh lists them.</summary>
    public IReadOnlyList<string> Groups { get; }
}

public static class PolyMeshBoundary
{
    /// <summary>The patches of the case's polyMesh; empty rather than null when there is none.</summary>
    public static IReadOnlyList<MeshPatch> Read(string caseDir, string region = "")
    {
        return TryRead(caseDir, out var patches, region) ? patches : Array.Empty<MeshPatch>();
    }

    /// <summary>
    /// Whether the case's polyMesh boundary could be read at all, so that a missing or
    /// unreadable mesh is not taken for one without patches.
    /// </summary>
    public static bool TryRead(string caseDir, out IReadOnlyList<MeshPatch> patches,
                               string region = "")
    {
        // patches is set before any return, so a false result still leaves an empty list, never
        // null.
        patches = Array.Empty<MeshPatch>();
        if (string.IsNullOrEmpty(caseDir)) return false;
        var path = FindBoundaryFile(caseDir, region);
        if (path == null) return false;
        // Any failure to open, decompress or parse gives false, not an empty mesh.
        try
        {
            // Read leniently: a patch name that is not valid UTF-8 must not make the
            // whole boundary unreadable.
            patches = Parse(ReadAllTextLenient(path));
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The names of the regions carrying a mesh of their own, taken from
    /// <c>constant/&lt;region&gt;/polyMesh</c>, in ordinal order.
    /// </summary>
    public static IReadOnlyList<string> Regions(string caseDir)
    {
        var regions = new List<string>();
        if (string.IsNullOrEmpty(caseDir)) return regions;
        var constantDir = Path.Combine(caseDir, "constant");
        if (!Directory.Exists(constantDir)) return regions;
        foreach (var dir in Directory.EnumerateDirectories(constantDir))
        {
            // <c>constant/polyMesh</c> is the default region, not a named one — it is
            // what FindBoundaryFile reads when no region is given.
            if (string.Equals(Path.GetFileName(dir), "polyMesh", StringComparison.Ordinal)) continue;
            // A directory counts as a region only when its polyMesh holds a boundary or
            // boundary.gz.
            if (BoundaryFileIn(Path.Combine(dir, "polyMesh")) != null)
                regions.Add(Path.GetFileName(dir));
        }
        // Sorted so the order does not depend on how the file system enumerates directories.
        regions.Sort(StringComparer.Ordinal);
        return regions;
    }

    /// <summary>The patch blocks of a <c>boundary</c> file, in the order they stand in it.</summary>
    public static IReadOnlyList<MeshPatch> Parse(string text)
    {
        var result = new List<MeshPatch>();
        if (string.IsNullOrEmpty(text)) return result;

        // Normalise line endings so the parse sees the same lines either way.
        var lines = Util.CleanLinesForParsing(text.Replace("\r\n", "\n").Split('\n'));

        // Parse by brace depth: a bare word at depth 0 followed by "{" opens a patch block,
        // as in
        //
        //   walls
        //   {
        //       type patch;
        //       nFaces 2520;
        //       startFace 3800;
        //   }
        //
        // and the entries at depth 1 are read until the matching "}".
        string pendingWord = null;
        int depth = 0;
        string currentName = null;
        string currentType = null;
        long currentFaces = -1;
        long currentStart = -1;
        List<string> currentGroups = null;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;

            // Only a "{" alone on its line opens a block. "walls {" on one line is not a bare word
            // and is never read as a patch.
            if (line == "{")
            {
                depth++;
                // The "(" opening the patch list leaves depth unchanged, so patch blocks sit at
                // depth 1. The FoamFile header block, also at depth 1, is kept out by name.
                if (depth == 1 && pendingWord != null && !IsHeaderKeyword(pendingWord))
                {
                    currentName = pendingWord;
                    currentType = null;
                    currentFaces = -1;
                    currentStart = -1;
                    currentGroups = null;
                }
                pendingWord = null;
                continue;
            }

            if (line == "}")
            {
                if (depth == 1 && currentName != null)
                {
                    result.Add(new MeshPatch(currentName, currentType, currentFaces, currentGroups,
                                             currentStart));
                    currentName = null;
                }
                // The guard keeps depth from going negative on a stray "}".
                if (depth > 0) depth--;
                pendingWord = null;
                continue;
            }

            // Entries nested deeper than depth 1 are skipped, so a sub-dictionary's own type or
            // nFaces cannot overwrite the patch's.
            if (depth == 1 && currentName != null)
                ReadPatchEntry(line, ref currentType, ref currentFaces, ref currentStart, ref currentGroups);
            else if (depth == 0 && IsBareWord(line))
                pendingWord = line;
            else if (depth == 0)
                pendingWord = null; // <keyword> <value>; on one line
        }

        return result;
    }

    private static void ReadPatchEntry(string line, ref string type, ref long faces, ref long startFace,
                                       ref List<string> groups)
    {
        // For example, "inGroups List<word> 1(wall);" gives key inGroups and value "List<word>
        // 1(wall)", whose parenthesised part yields the single group wall. A line with no space
        // carries no entry.
        var trimmed = line.TrimEnd(';').Trim();
        var space = trimmed.IndexOfAny(new[] { ' ', '\t' });
        if (space <= 0) return;
        var key = trimmed.Substring(0, space);
        var value = trimmed.Substring(space + 1).Trim();

        // A later entry overwrites an earlier one, so the last type wins. An nFaces or startFace
        // that does not parse leaves the value at -1.
        if (key == "type")
        {
            type = value.Trim(';').Trim();
            return;
        }
        if (key == "nFaces" && long.TryParse(value.Trim(';').Trim(), out var nFaces))
        {
            faces = nFaces;
            return;
        }
        if (key == "startFace" && long.TryParse(value.Trim(';').Trim(), out var nStart))
        {
            startFace = nStart;
            return;
        }
        if (key != "inGroups") return;

        var m = InGroupsList.Match(value);
        if (!m.Success) return;
        // A later inGroups list replaces an earlier one rather than adding to it.
        groups = new List<string>();
        foreach (var g in m.Groups[1].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            groups.Add(g.Trim());
    }

    private static bool IsHeaderKeyword(string word) =>
        string.Equals(word, "FoamFile", StringComparison.Ordinal);

    /// <summary>True for a line that is a name and nothing else (no space, no parenthesis).</summary>
    private static bool IsBareWord(string line)
    {
        if (line.Length == 0) return false;
        bool sawDigit = true; // optimistic; cleared by any non-digit char
        foreach (char c in line)
        {
            if (char.IsWhiteSpace(c)) return false;
            // Quotes, $ and # mark strings, macros and directives such as #include, which are
            // never taken as patch names.
            if (c == '{' || c == '}' || c == '(' || c == ')' || c == ';' || c == '"' || c == '$' || c == '#' || c == '\'')
                return false;
            if (!char.IsDigit(c)) sawDigit = false;
        }
        // A line of digits alone is a count, not a patch name.
        return !sawDigit;
    }

    private static string FindBoundaryFile(string caseDir, string region) =>
        BoundaryFileIn(string.IsNullOrEmpty(region)
            ? Path.Combine(caseDir, "constant", "polyMesh")
            : Path.Combine(caseDir, "constant", region, "polyMesh"));

    private static string BoundaryFileIn(string polyMeshDir)
    {
        // The plain file is preferred when both exist.
        foreach (var name in new[] { "boundary", "boundary.gz" })
        {
            var path = Path.Combine(polyMeshDir, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Read a possibly-gzipped boundary file without dying on a byte that is not UTF-8.
    /// Parse matches on ASCII keys and bare words, so what a bad byte can spoil is at worst
    /// a patch's <i>name</i>.
    /// </summary>
    private static string ReadAllTextLenient(string path)
    {
        using var file = File.OpenRead(path);
        using Stream stream = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? new GZipStream(file, CompressionMode.Decompress)
            : file;
        // Invalid bytes become U+FFFD instead of throwing, and a byte order mark, if present,
        // still picks the encoding.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, throwOnInvalidBytes: false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static readonly Regex InGroupsList = new(@"\(([^)]*)\)", RegexOptions.Compiled);
}
