using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex.Deploy;

/// <summary>
/// Reads a polyMesh back far enough to get a cell zone's volume.
/// </summary>
/// <remarks>
/// This reads the FoamFile header, the point and face lists, the owner/neighbour lists and
/// the cellZones. The volume is the generalised divergence theorem, Σ over the faces
/// (oriented outward) of cellZone⁻ minus cellZone⁺ of face⋅(area-weighted centroid minus a
/// reference point)/3 — exact for a closed polyhedron, boundary faces included.
/// </remarks>
public static class PolyMeshZones
{
    /// <summary>A cellZone and the volume its cells fill, in cubic metres.</summary>
    public sealed record ZoneVolume(string Zone, int Cells, double VolumeM3);

    /// <summary>
    /// The cellZones of a <c>constant/polyMesh</c>, each zone's cells in the order the
    /// mesh's <c>cellZones</c> file lists, any number of zones. Binary label lists decode;
    /// ASCII lists parse with the same non-digit skipping the point and face readers use.
    /// </summary>
    public static Dictionary<string, int[]> ReadCellZones(string polyMeshDir)
    {
        Dictionary<string, int[]> zones = new(StringComparer.Ordinal);
        if (!Exists(polyMeshDir, "cellZones")) return zones;

        byte[] file = Open(polyMeshDir, "cellZones");
        (bool binary, int labelBytes, int after) = Header(file, "cellZones");
        string text = Encoding.Latin1.GetString(file);

        // blockMeshDict writes "zone { type cellZone; cellLabels List<label> n ( ... );".
        Regex named = new(@"(\w+)\s*\{\s*type\s+cellZone;\s*cellLabels\s+List<label>\s*(\d+)\s*\(");
        int cursor = after;
        for (Match match = named.Match(text, cursor); match.Success; match = named.Match(text, cursor))
        {
            int count = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            int listStart = match.Index + match.Length;
            int[] labels;
            if (binary)
            {
                labels = DecodeLabels(file, listStart, count, labelBytes);
                // Binary lists carry no separators, so the next zone's search starts right after
                // count labels of labelBytes each; 10 labels at 4 bytes move the cursor 40 bytes.
                cursor = listStart + count * labelBytes;
            }
            else
            {
                int close = text.IndexOf(')', listStart);
                labels = Numbers(text, listStart, close).Select(x => (int)x).ToArray();
                // The declared count and the parsed labels must agree, so a truncated list is
                // reported rather than read short.
                if (labels.Length != count)
                    throw new InvalidDataException(
                        $"cellZones {match.Groups[1].Value}: {labels.Length} labels, {count} declared");
                // The next zone's search resumes at this list's ')' so the labels are never
                // matched as a zone name.
                cursor = close;
            }
            // A later zone with the same name replaces an earlier one.
            zones[match.Groups[1].Value] = labels;
        }
        return zones;
    }

    /// <summary>The volume <paramref name="zone"/>'s cells fill, for a polyMesh <paramref name="polyMeshDir"/>.</summary>
    /// <remarks>
    /// The volume is the generalised divergence theorem, Σ over the faces (oriented outward) of
    /// cellZone⁻ minus cellZone⁺ of face⋅(area-weighted centroid minus a reference point)/3
    /// — exact for a closed polyhedron, boundary faces included.
    /// <c>null</c> when the mesh has no such cellZone.
    /// </remarks>
    public static ZoneVolume? Measure(string polyMeshDir, string zone)
    {
        // An absent cellZones file reads as no zones, so this returns null just as for an unknown
        // zone name.
        if (!ReadCellZones(polyMeshDir).TryGetValue(zone, out int[]? zoneLabels)) return null;
        if (zoneLabels.Length == 0) return new ZoneVolume(zone, 0, 0);
        int[] owner = ReadLabels(Open(polyMeshDir, "owner"), "owner");
        int[] neighbour = ReadLabels(Open(polyMeshDir, "neighbour"), "neighbour");
        // The cell count is one past the highest label seen in owner or neighbour; an empty mesh
        // gives one cell.
        int cells = Math.Max(owner.Length == 0 ? 0 : owner.Max(), neighbour.Length == 0 ? 0 : neighbour.Max()) + 1;
        bool[] inZone = new bool[cells];
        foreach (int cell in zoneLabels)
        {
            // A zone label outside the mesh would index past inZone, so it stops the whole read
            // rather than being skipped.
            if (cell < 0 || cell >= cells)
                throw new InvalidDataException($"cellZone {zone}: cell {cell} is not in a {cells}-cell mesh");
            inZone[cell] = true;
        }

        double[] points = ReadPoints(Open(polyMeshDir, "points"));
        (long[] offsets, int[] vertices) = ReadFaces(Open(polyMeshDir, "faces"));
        // Owner must have exactly one entry per face, or the loop below would read past one list
        // or miss faces.
        if (offsets.Length - 1 != owner.Length)
            throw new InvalidDataException($"polyMesh: {offsets.Length - 1} faces but {owner.Length} owners");

        // The mesh's first point is the reference point; a closed zone's sum does not depend on it.
        double hx = points[0], hy = points[1], hz = points[2];
        double volume = 0d;
        for (int face = 0; face < owner.Length; face++)
        {
            // Plus one when only the owner is in the zone, minus one when only the neighbour is,
            // zero when both or neither; faces past the neighbour list are boundary faces with no
            // neighbour.
            int sign = (inZone[owner[face]] ? 1 : 0) - (face < neighbour.Length && inZone[neighbour[face]] ? 1 : 0);
            if (sign == 0) continue;

            // Offsets hold one more entry than there are faces, so face + 1 is always in range;
            // faces with fewer than three vertices add no triangle and no flux.
            int from = (int)offsets[face], to = (int)offsets[face + 1];
            int v0 = vertices[from] * 3;
            double ax = points[v0] - hx, ay = points[v0 + 1] - hy, az = points[v0 + 2] - hz;
            double flux = 0d;
            for (int t = from + 1; t + 1 < to; t++)
            {
                int p1 = vertices[t] * 3, p2 = vertices[t + 1] * 3;
                double bx = points[p1] - hx, by = points[p1 + 1] - hy, bz = points[p1 + 2] - hz;
                double cx = points[p2] - hx, cy = points[p2 + 1] - hy, cz = points[p2 + 2] - hz;
                // The scalar triple product a⋅(b×c) is six times the signed volume of the
                // tetrahedron from the reference point to the triangle (v0, t, t+1); a quad makes
                // two triangles, t = from+1 and t = from+2.
                flux += ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx);
            }
            volume += sign * flux;
        }
        // Dividing by 6 turns the summed triple products into volume; a unit cube's six faces sum
        // to 6, giving 1 m³.
        return new ZoneVolume(zone, zoneLabels.Length, volume / 6d);
    }

    // --- the polyMesh files -------------------------------------------------------------

    /// <summary>True when file <c>name</c> or <c>name</c>.gz exists in <paramref name="dir"/>.</summary>
    private static bool Exists(string dir, string name) =>
        File.Exists(Path.Combine(dir, name)) || File.Exists(Path.Combine(dir, name + ".gz"));

    /// <summary>File <c>name</c> in <paramref name="dir"/> or its gzip, inflated.</summary>
    private static byte[] Open(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        if (File.Exists(path)) return File.ReadAllBytes(path);
        string gz = path + ".gz";
        if (!File.Exists(gz)) throw new FileNotFoundException("polyMesh has no " + name, path);
        using GZipStream inflate = new(File.OpenRead(gz), CompressionMode.Decompress);
        using MemoryStream into = new();
        inflate.CopyTo(into);
        return into.ToArray();
    }

    /// <summary>
    /// A file's format, label width and the offset just past the FoamFile header's closing brace.
    /// </summary>
    private static (bool binary, int labelBytes, int afterHeader) Header(byte[] b, string what)
    {
        // Only the first 4096 bytes are searched for the header, so a header starting later is
        // reported as missing.
        string head = Encoding.Latin1.GetString(b, 0, Math.Min(b.Length, 4096));
        int at = head.IndexOf("FoamFile", StringComparison.Ordinal);
        if (at < 0) throw new InvalidDataException(what + ": no FoamFile header");
        int close = head.IndexOf('}', at);
        if (close < 0) throw new InvalidDataException(what + ": FoamFile is not closed");
        string block = head[at..close];
        Match format = Regex.Match(block, @"\bformat\s+(\w+)\s*;");
        // Any format other than "binary", or no format entry at all, is read as ASCII.
        bool binary = format.Success && format.Groups[1].Value == "binary";
        int labelBytes = 4;
        Match arch = Regex.Match(block, "\\barch\\s+\"([^\"]*)\"");
        if (arch.Success)
        {
            if (arch.Groups[1].Value.Contains("MSB", StringComparison.Ordinal))
                throw new InvalidDataException(what + ": big-endian data");
            Match label = Regex.Match(arch.Groups[1].Value, @"label\s*=\s*(\d+)");
            // Only label=64 selects 8-byte labels; any other width, or no label entry, keeps 4
            // bytes.
            if (label.Success) labelBytes = label.Groups[1].Value == "64" ? 8 : 4;
            Match scalar = Regex.Match(arch.Groups[1].Value, @"scalar\s*=\s*(\d+)");
            // Points are read as 8-byte doubles, so any other scalar width is refused rather than
            // misread.
            if (scalar.Success && scalar.Groups[1].Value != "64")
                throw new InvalidDataException(what + ": scalar=" + scalar.Groups[1].Value);
        }
        return (binary, labelBytes, close + 1);
    }

    /// <summary>
    /// Past the count and the count's own <c>(</c>, skipping <c>//</c> and <c>/* */</c>
    /// comments, so that digits or parentheses inside a comment are never taken for the list.
    /// </summary>
    private static (int count, int listStart) ListStart(byte[] b, int i, string what)
    {
        while (i < b.Length)
        {
            if (b[i] == '/' && i + 1 < b.Length && b[i + 1] == '/')
                for (; i < b.Length && b[i] != '\n'; i++) { }
            else if (b[i] == '/' && i + 1 < b.Length && b[i + 1] == '*')
            {
                int close = b.AsSpan(i + 2).IndexOf("*/"u8);
                // An unclosed block comment skips to the end of the file, which then ends in the
                // "no list" error.
                i = close < 0 ? b.Length : i + 2 + close + 2;
            }
            else if (b[i] is >= (byte)'0' and <= (byte)'9')
            {
                int start = i;
                for (; i < b.Length && b[i] is >= (byte)'0' and <= (byte)'9'; i++) { }
                // The first digit run outside a comment is taken as the list's count, and the next
                // '(' opens the list.
                int count = int.Parse(Encoding.ASCII.GetString(b, start, i - start), CultureInfo.InvariantCulture);
                for (; i < b.Length && b[i] != '('; i++) { }
                if (i >= b.Length) throw new InvalidDataException($"{what}: list of {count} has no '('");
                return (count, i + 1);
            }
            else i++;
        }
        throw new InvalidDataException(what + ": no list");
    }

    private static int[] ReadLabels(byte[] b, string what)
    {
        (bool binary, int labelBytes, int afterHeader) = Header(b, what);
        (int count, int start) = ListStart(b, afterHeader, what);
        if (binary) return DecodeLabels(b, start, count, labelBytes);
        string text = Encoding.Latin1.GetString(b);
        // ASCII labels end at the first ')' after the list's '(', and must match the declared
        // count.
        int[] labels = Numbers(text, start, text.IndexOf(')', start)).Select(x => (int)x).ToArray();
        if (labels.Length != count) throw new InvalidDataException($"{what}: {labels.Length} labels, {count} declared");
        return labels;
    }

    private static double[] ReadPoints(byte[] b)
    {
        (bool binary, _, int afterHeader) = Header(b, "points");
        (int count, int start) = ListStart(b, afterHeader, "points");
        double[] coordinates = new double[3 * count];
        if (binary)
        {
            for (int i = 0; i < coordinates.Length; i++)
                coordinates[i] = BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(start + 8 * i, 8));
        }
        else
        {
            string text = Encoding.Latin1.GetString(b);
            // The points list runs to the file's last ')', which also takes in each point's own
            // brackets, three numbers per point.
            List<double> numbers = Numbers(text, start, LastClose(text));
            // A coordinate total other than three per point means a short or malformed list, so
            // nothing is returned partly filled.
            if (numbers.Count != coordinates.Length)
                throw new InvalidDataException($"points: {numbers.Count} numbers for {count} points");
            numbers.CopyTo(coordinates);
        }
        return coordinates;
    }

    private static (long[] offsets, int[] vertices) ReadFaces(byte[] b)
    {
        (bool binary, int labelBytes, int afterHeader) = Header(b, "faces");
        string head = Encoding.Latin1.GetString(b, 0, Math.Min(b.Length, afterHeader));

        if (Regex.IsMatch(head, @"\bclass\s+faceCompactList\s*;"))
        {
            // binary: sizes then indices, each its own list; ASCII: sizes, then indices.
            (int faces, int start) = ListStart(b, afterHeader, "faces");
            long[] sizes;
            int after;
            if (binary)
            {
                sizes = DecodeLabels(b, start, faces, labelBytes).Select(x => (long)x).ToArray();
                // The extra byte steps over the sizes list's closing ')' before the indices list
                // is searched for.
                after = start + faces * labelBytes + 1;
            }
            else
            {
                string text = Encoding.Latin1.GetString(b);
                int close = text.IndexOf(')', start);
                sizes = Numbers(text, start, close).Select(x => (long)x).ToArray();
                after = close + 1;
            }
            (int indices, int indexStart) = ListStart(b, after, "faces");
            int[] vertices = binary
                ? DecodeLabels(b, indexStart, indices, labelBytes)
                : Numbers(Encoding.Latin1.GetString(b), indexStart, Encoding.Latin1.GetString(b).IndexOf(')', indexStart))
                    .Select(x => (int)x).ToArray();
            if (sizes.Length != faces || vertices.Length != indices)
                throw new InvalidDataException("faces: compact list sizes do not match");
            // In a compact list the first list already holds cumulative offsets, count + 1 of
            // them, so it is returned as the offset array unchanged.
            return (sizes, vertices);
        }

        string text2 = Encoding.Latin1.GetString(b);
        (int count, int listStart) = ListStart(b, afterHeader, "faces");
        long[] offsets = new long[count + 1];
        List<int> all = [];
        int cursor = listStart;
        // Each face in the plain list is "n(v0 v1 ...)"; the digits before '(' are its size and
        // are never parsed, only the labels between the brackets.
        for (int face = 0; face < count; face++)
        {
            int open = text2.IndexOf('(', cursor);
            int close = text2.IndexOf(')', open);
            all.AddRange(Numbers(text2, open + 1, close).Select(x => (int)x));
            // offsets[face + 1] is the running total of vertices, so face i's vertices lie from
            // offsets[i] up to offsets[i + 1]; a triangle then a quad give 0, 3, 7.
            offsets[face + 1] = all.Count;
            cursor = close + 1;
        }
        return (offsets, all.ToArray());
    }

    /// <summary>Little-endian labels off <c>b</c> — 32 or 64 bit, the width the FoamFile
    /// banner said, since a 64-bit header'd file read 32 bits wide is wrong arithmetic
    /// wearing a plausible shape.</summary>
    private static int[] DecodeLabels(byte[] b, int start, int n, int labelBytes)
    {
        int[] v = new int[n];
        for (int i = 0; i < n; i++)
            v[i] = labelBytes == 8
                ? checked((int)BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(start + 8 * i, 8)))
                : BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(start + 4 * i, 4));
        return v;
    }

    private static int LastClose(string text)
    {
        int i = text.LastIndexOf(')');
        return i >= 0 ? i : text.Length;
    }

    /// <summary>Every number in a text blob, ','/'('/')' and blanks skipped the way
    /// OpenFOAM's streams skip them.</summary>
    private static List<double> Numbers(string text, int start, int end)
    {
        List<double> v = [];
        for (int i = start; i < end;)
        {
            char c = text[i];
            // A sign or dot starts a number, and the run continues through digits, signs, dots and
            // exponents, so "1e-5" parses whole; a stray lone '-' fails to parse.
            if (char.IsDigit(c) || c is '+' or '-' or '.')
            {
                int start2 = i;
                while (i < end && (char.IsDigit(text[i]) || text[i] is '.' or '-' or '+' or 'e' or 'E')) i++;
                v.Add(double.Parse(text.AsSpan(start2, i - start2), NumberStyles.Float, CultureInfo.InvariantCulture));
            }
            else i++;
        }
        return v;
    }
}
