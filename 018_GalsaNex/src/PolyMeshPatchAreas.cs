using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using GalsaNex;

namespace GalsaNex;

/// <summary>
/// The area of every boundary patch, computed independently of OpenFOAM.
///
/// <para>
/// An audit compares a mesher's declared patch areas against what is actually
/// there, and it compares them against an independent estimate rather than against the
/// mesher's own code. For that to mean anything, the "actual" figure has to come from a
/// path that does not share a line with the mesh generator. If this read ran through
/// surfaceCheck or checkMesh it would share their geometry kernel, and a defect in the
/// kernel would pass both sides of the comparison — the exact failure the audit exists to
/// catch. So area here is recomputed from <c>polyMesh</c>: triangulate each patch face
/// about its first vertex, take half the cross-product magnitudes, sum.
/// </para>
/// <para>
/// The result is a planar estimate. A warped, non-planar face is projected rather than
/// measured — the same approximation OpenFOAM's own <c>magSf</c> makes, and the gap is what
/// a non-orthogonal face costs the solvers anyway. It is good to fractions of a percent on
/// the near-planar patches an audit cares about (walls, inlets, outlets); on a badly
/// skewed block it can be off by a few percent, which is a fair signal that the block
/// deserves scrutiny.
/// </para>
/// </summary>
public static class PolyMeshPatchAreas
{
    /// <summary>
    /// Areas by patch name, or <c>false</c> if the mesh is not there or its format is one
    /// this reader does not support. Binary <c>UNCOMPRESSED</c>, binary label64, ASCII and
    /// <c>.gz</c>-compressed files are handled; anything else is reported as unavailable
    /// rather than guessed at.
    /// </summary>
    public static bool TryRead(string caseDir, out IReadOnlyDictionary<string, double> areas)
    {
        // Assigned before any return so callers always get an empty dictionary, never null, on
        // failure.
        areas = new Dictionary<string, double>();
        if (string.IsNullOrEmpty(caseDir)) return false;

        string poly = Path.Combine(caseDir, "constant", "polyMesh");
        try
        {
            string? boundary = ReadText(poly, "boundary");
            byte[]? pointsRaw = ReadBytes(poly, "points");
            byte[]? facesRaw  = ReadBytes(poly, "faces");
            // Any one of the three files missing means no answer at all rather than a partial one.
            if (boundary == null || pointsRaw == null || facesRaw == null) return false;

            IReadOnlyList<Vec3> points = ReadPoints(pointsRaw);
            List<int[]> faces = ReadFaces(facesRaw);

            // Ordinal keys, since patch names are case-sensitive identifiers.
            var result = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var (name, start, count) in Patches(boundary))
            {
                double area = 0;
                // Faces past the end of the face list are skipped, so a boundary that overruns it
                // yields a smaller area instead of throwing.
                for (int f = start; f < start + count && f < faces.Count; f++)
                    area += FaceArea(faces[f], points);
                // A repeated patch name overwrites the earlier entry.
                result[name] = area;
            }
            areas = result;
            return true;
        }
        catch (Exception e) when (e is IOException or FormatException
                                   or System.IO.InvalidDataException
                                   or IndexOutOfRangeException
                                   or ArgumentOutOfRangeException)
        {
            // A file form this reader does not understand is "unavailable", not a reason to
            // throw out of an audit.
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // Patches from the boundary file

    /// <summary>
    /// Each patch's name, first face and face count, in file order.
    ///
    /// <para>
    /// Regex over the boundary text rather than a tree walk. This file describes a handful
    /// of named regions — not generated geometry — and misreading one would fabricate an
    /// area rather than fail loudly, so an unpicked construct is worth less here than one
    /// fewer dependency.
    /// </para>
    /// </summary>
    public static IEnumerable<(string Name, int StartFace, int NFaces)> Patches(string boundaryText)
    {
        // The FoamFile header is itself a brace block and would otherwise match as a patch named
        // FoamFile.
        string body = StripHeader(boundaryText);
        // Group 2 is the body, stopping at the first closing brace. A boundary entry's
        // properties are flat `key value;` pairs, so the nearest brace always closes it.
        foreach (Match m in Regex.Matches(body, @"(?m)^\s*([A-Za-z_][\w.:-]*)\s*\{([^{}]*)\}",
                                          RegexOptions.Singleline))
        {
            string props = m.Groups[2].Value;
            Match nF = Regex.Match(props, @"\bnFaces\s+(\d+)\s*;");
            Match sF = Regex.Match(props, @"\bstartFace\s+(\d+)\s*;");
            // Both counts must be present; an entry with only one of them is dropped silently.
            if (!nF.Success || !sF.Success) continue;   // e.g. a nested subset, not a patch
            yield return (m.Groups[1].Value,
                          int.Parse(sF.Groups[1].Value, CultureInfo.InvariantCulture),
                          int.Parse(nF.Groups[1].Value, CultureInfo.InvariantCulture));
        }
    }

    // ---------------------------------------------------------------------
    // Geometry

    private static double FaceArea(int[] face, IReadOnlyList<Vec3> pts)
    {
        // Fan triangulation about the first vertex. For a planar face this *is* the area;
        // for a warped one it is the OpenFOAM-conventional planar projection of it.
        if (face.Length < 3) return 0;
        // Summing the cross-product vectors before taking the length lets the signed parts of a
        // concave face cancel; summing the magnitudes would overcount.
        Vec3 a = pts[face[0]];
        var sum = new Vec3(0, 0, 0);
        for (int i = 1; i < face.Length - 1; i++)
            sum += Vec3.Cross(pts[face[i]] - a, pts[face[i + 1]] - a);
        // Example: the unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0) gives two cross products of
        // (0,0,1), so the sum is (0,0,2) and the area is 1.
        return 0.5 * sum.Length;
    }

    // ---------------------------------------------------------------------
    // polyMesh files — plain, .gz, ASCII and binary

    private static byte[]? ReadBytes(string dir, string name)
    {
        string plain = Path.Combine(dir, name);
        // The plain file wins when both it and a .gz copy exist.
        if (File.Exists(plain)) return File.ReadAllBytes(plain);

        string gz = plain + ".gz";
        if (!File.Exists(gz)) return null;
        using var fs = File.OpenRead(gz);
        using var g = new GZipStream(fs, CompressionMode.Decompress);
        using var ms = new MemoryStream();
        g.CopyTo(ms);
        return ms.ToArray();
    }

    private static string? ReadText(string dir, string name)
    {
        byte[]? b = ReadBytes(dir, name);
        // Latin-1 maps every byte to one char, so decoding never fails on stray non-ASCII bytes.
        return b == null ? null : System.Text.Encoding.Latin1.GetString(b);
    }

    private sealed record Header(bool Binary, string Class, int LabelBytes, int ScalarBytes, int BodyStart);

    private static Header ReadHeader(byte[] data)
    {
        // Only the first 8 KB are searched; a header starting later is reported as missing.
        string head = System.Text.Encoding.Latin1.GetString(data, 0, Math.Min(data.Length, 8192));
        int open = head.IndexOf("FoamFile", StringComparison.Ordinal);
        if (open < 0) throw new FormatException("no FoamFile header");
        // The header dictionary has no nested braces, so its first closing brace ends it.
        int close = head.IndexOf('}', open);
        if (close < 0) throw new FormatException("unterminated FoamFile header");
        string dict = head.Substring(open, close - open);

        bool binary = Regex.IsMatch(dict, @"\bformat\s+binary\s*;");
        string cls = Regex.Match(dict, @"\bclass\s+(\w+)\s*;").Groups[1].Value;
        Match lb = Regex.Match(dict, @"label\s*=\s*(\d+)");
        Match sb = Regex.Match(dict, @"scalar\s*=\s*(\d+)");
        // Defaults match OpenFOAM's ordinary build. `scalar = 32` is the WM_SP build;
        // without that, single-precision data would be read four bytes out of step.
        int labelBytes  = lb.Success ? int.Parse(lb.Groups[1].Value, CultureInfo.InvariantCulture) / 8 : 4;
        int scalarBytes = sb.Success ? int.Parse(sb.Groups[1].Value, CultureInfo.InvariantCulture) / 8 : 8;
        // The body starts just after the header's closing brace; the count and list follow from
        // there.
        return new Header(binary, cls, labelBytes, scalarBytes, close + 1);
    }

    // ---- A minimal parser sufficient for files Foam's own writer produced. ----

    private static int Skip(byte[] d, int i)
    {
        while (i < d.Length)
        {
            byte c = d[i];
            // Whitespace, line comments and block comments are all skipped before every token.
            if (c is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') { i++; continue; }
            if (c == '/' && i + 1 < d.Length && d[i + 1] == '/')
            {
                while (i < d.Length && d[i] != '\n') i++;
                continue;
            }
            if (c == '/' && i + 1 < d.Length && d[i + 1] == '*')
            {
                i += 2;
                while (i + 1 < d.Length && !(d[i] == '*' && d[i + 1] == '/')) i++;
                // An unterminated block comment pushes i past the end, which later reads treat as
                // end of data.
                i += 2;
                continue;
            }
            break;
        }
        return i;
    }

    private static long ReadInt(byte[] d, ref int i)
    {
        i = Skip(d, i);
        int start = i;
        while (i < d.Length && (char.IsDigit((char)d[i]) || d[i] == '-')) i++;
        if (i == start) throw new FormatException($"expected an integer at byte {start}");
        return long.Parse(System.Text.Encoding.ASCII.GetString(d, start, i - start),
                          CultureInfo.InvariantCulture);
    }

    private static void Expect(byte[] d, ref int i, char c)
    {
        i = Skip(d, i);
        if (i >= d.Length || d[i] != c) throw new FormatException($"expected '{c}' at byte {i}");
        i++;
    }

    private static IReadOnlyList<Vec3> ReadPoints(byte[] d)
    {
        Header h = ReadHeader(d);
        int i = h.BodyStart;
        // The count comes before the list; in binary form it is the only thing that says how many
        // bytes to read.
        int n = (int)ReadInt(d, ref i);
        var pts = new List<Vec3>(n);

        if (h.Binary)
        {
            // Position is fixed by the count, not searched for — searching would misread
            // a coordinate whose bytes happen to contain a parenthesis.
            i = Skip(d, i);
            // Only the binary path looks at d[i] without a bounds check, so a truncated file ends
            // in IndexOutOfRangeException, which TryRead reports as unavailable.
            if (d[i] != '(') throw new FormatException("points: expected '('");
            i++;
            for (int k = 0; k < n; k++)
            {
                pts.Add(new Vec3(Scalar(d, i, h.ScalarBytes),
                                 Scalar(d, i + h.ScalarBytes, h.ScalarBytes),
                                 Scalar(d, i + 2 * h.ScalarBytes, h.ScalarBytes)));
                // Each point is three scalars packed back to back: 24 bytes at double precision,
                // 12 at single.
                i += 3 * h.ScalarBytes;
            }
            return pts;
        }

        Expect(d, ref i, '(');
        for (int k = 0; k < n; k++)
        {
            Expect(d, ref i, '(');
            double x = ReadDouble(d, ref i);
            double y = ReadDouble(d, ref i);
            double z = ReadDouble(d, ref i);
            Expect(d, ref i, ')');
            pts.Add(new Vec3(x, y, z));
        }
        return pts;
    }

    /// <summary>
    /// Faces. Either a count-prefixed list of vertex lists (<c>faceList</c>) or the compact
    /// <c>faceCompactList</c> form.
    /// </summary>
    private static List<int[]> ReadFaces(byte[] d)
    {
        Header h = ReadHeader(d);
        int i = h.BodyStart;

        // Class is compared exactly, so only a header naming faceCompactList takes the compact
        // path.
        if (h.Class.Equals("faceCompactList", StringComparison.Ordinal))
        {
            int[] offsets = ReadLabelList(d, ref i, h);
            int[] indices = ReadLabelList(d, ref i, h);
            var faces = new List<int[]>(Math.Max(0, offsets.Length - 1));
            for (int k = 0; k + 1 < offsets.Length; k++)
            {
                // Face k spans indices[offsets[k] .. offsets[k+1]); the offsets list holds one
                // entry more than there are faces.
                var face = new int[offsets[k + 1] - offsets[k]];
                Array.Copy(indices, offsets[k], face, 0, face.Length);
                faces.Add(face);
            }
            return faces;
        }

        // ASCII faceList — the list-of-lists form. Counted by number of faces and by
        // each face's own vertex count, so it cannot reuse ReadLabelList.
        long n = ReadInt(d, ref i);
        Expect(d, ref i, '(');
        var list = new List<int[]>((int)n);
        for (int k = 0; k < n; k++)
        {
            int count = (int)ReadInt(d, ref i);
            Expect(d, ref i, '(');
            var face = new int[count];
            for (int j = 0; j < count; j++) face[j] = (int)ReadInt(d, ref i);
            Expect(d, ref i, ')');
            list.Add(face);
        }
        return list;
    }

    private static int[] ReadLabelList(byte[] d, ref int i, Header h)
    {
        int n = (int)ReadInt(d, ref i);
        i = Skip(d, i);
        // The brace form holds a single repeated value, which this reader does not expand.
        if (d[i] == '{') throw new FormatException("uniform label list not supported");
        if (d[i] != '(') throw new FormatException("label list: expected '('");
        i++;
        var list = new int[n];
        if (h.Binary)
        {
            for (int k = 0; k < n; k++)
            {
                // 64-bit labels are narrowed to int, so a label above int.MaxValue wraps.
                list[k] = h.LabelBytes == 8
                    ? (int)BitConverter.ToInt64(d, i)
                    : BitConverter.ToInt32(d, i);
                i += h.LabelBytes;
            }
            Expect(d, ref i, ')');
            return list;
        }
        for (int k = 0; k < n; k++) list[k] = (int)ReadInt(d, ref i);
        Expect(d, ref i, ')');
        return list;
    }

    /// <summary>
    /// Any width other than 4 bytes is read as a double.
    /// </summary>
    private static double Scalar(byte[] d, int i, int bytes) =>
        bytes == 4 ? BitConverter.ToSingle(d, i) : BitConverter.ToDouble(d, i);

    private static double ReadDouble(byte[] d, ref int i)
    {
        i = Skip(d, i);
        int start = i;
        // A scalar token ends at whitespace or ')', so a coordinate written right against the
        // closing bracket still parses.
        while (i < d.Length && d[i] is not ((byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n'
                                            or (byte)')' )) i++;
        return double.Parse(System.Text.Encoding.ASCII.GetString(d, start, i - start),
                            NumberStyles.Float | NumberStyles.AllowLeadingSign,
                            CultureInfo.InvariantCulture);
    }

    private static string StripHeader(string text)
    {
        int open = text.IndexOf("FoamFile", StringComparison.Ordinal);
        if (open < 0) return text;
        int close = text.IndexOf('}', open);
        // A header with no closing brace leaves the text whole rather than dropping it.
        return close < 0 ? text : text[(close + 1)..];
    }
}
