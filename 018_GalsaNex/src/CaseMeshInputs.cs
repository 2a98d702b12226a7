using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace GalsaNex;

/// <summary>
/// The inputs the mesh-size model reads from an openFOAM case: the base-mesh cell counts, the
/// per-region refinement volumes and levels, the per-surface refinement triangle areas and levels,
/// and nCellsBetweenLevels.
///
/// <para>
/// <b>Separated from the estimate, deliberately.</b> The number itself is computed by
/// <see cref="MeshSizeEstimator"/>. <i>Reading</i> the case — parsing blockMeshDict,
/// snappyHexMeshDict, the STL areas and volumes — lives here, in <see cref="TryRead"/>.
/// </para>
/// </summary>
public sealed class CaseMeshInputs
{
    // One background (hex) block of the base mesh: the bounding box of its corners, its cell counts,
    // and its mean cell edge Δ.
    public sealed record BackgroundBlock(double[] Min, double[] Max, int Nx, int Ny, int Nz)
    {
        public long Cells => (long)Nx * Ny * Nz;

        // The block's mean cell edge — cbrt(edge_x · edge_y · edge_z); 0 for a degenerate block.
        public double MeanCellSize
        {
            get
            {
                // Math.Max guards against a zero cell count. A flat or inverted extent gives an
                // edge ≤ 0, and the block's Δ becomes 0.
                double ex = (Max[0] - Min[0]) / Math.Max(1, Nx);
                double ey = (Max[1] - Min[1]) / Math.Max(1, Ny);
                double ez = (Max[2] - Min[2]) / Math.Max(1, Nz);
                return ex <= 0 || ey <= 0 || ez <= 0 ? 0 : Math.Cbrt(ex * ey * ez);
            }
        }

        public bool Contains(double x, double y, double z)
            => x >= Min[0] && x <= Max[0] && y >= Min[1] && y <= Max[1] && z >= Min[2] && z <= Max[2];

        public double DistanceTo(double x, double y, double z)
        {
            double d2 = 0;
            double[] p = { x, y, z };
            for (int i = 0; i < 3; i++)
            {
                // This is the signed distance beyond the nearer face on each axis. It is ≤ 0
                // inside that slab, so only axes where the point lies outside add to the distance.
                // Inside the box, the result is 0.
                double d = Math.Max(Min[i] - p[i], p[i] - Max[i]);
                if (d > 0) d2 += d * d;
            }
            return Math.Sqrt(d2);
        }
    }

    // One refinementSurfaces entry: the total triangle area of the STL it names, its level,
    // and the local cell size at that level.
    public sealed record SurfaceEntry(string Name, double Area, int Level, double LocalCellSize);

    // One refinementRegions entry: the volume it encloses, its level, and the local cell size at that level.
    public sealed record RegionEntry(string Name, double Volume, int Level, double LocalCellSize);

    public IReadOnlyList<BackgroundBlock> Blocks { get; init; } = Array.Empty<BackgroundBlock>();
    public IReadOnlyList<SurfaceEntry> Surfaces { get; init; } = Array.Empty<SurfaceEntry>();
    public IReadOnlyList<RegionEntry> Regions { get; init; } = Array.Empty<RegionEntry>();
    public int NCellsBetweenLevels { get; init; }

    // ------------------------------------------------------------------
    // The derived quantities the estimator is fed
    // ------------------------------------------------------------------

    // The base mesh's cell count, summed over all background blocks.
    public long BackgroundCells => Blocks.Sum(b => b.Cells);

    // The ratio of the largest to the smallest mean cell size across the background blocks;
    // 1 when no block has a positive size.
    public double GradingSpread
    {
        get
        {
            // Blocks with zero Δ are left out. Otherwise h.Min() could be 0 and the ratio would
            // divide by zero.
            List<double> h = Blocks.Select(b => b.MeanCellSize).Where(h => h > 0).ToList();
            return h.Count == 0 ? 1.0 : h.Max() / h.Min();
        }
    }

    // The refinement regions the estimator is fed — `(enclosed volume m³, local cell size)`, for
    // every region with a positive level and a positive local cell size.
    public IEnumerable<MeshSizeEstimator.RefinedVolume> RefinedVolumes
        => Regions.Where(r => r.Level > 0 && r.LocalCellSize > 0)
            .Select(r => new MeshSizeEstimator.RefinedVolume(r.Volume, r.LocalCellSize));

    // The refinement surfaces the estimator is fed — `(triangle area m², local cell size)`, for
    // every surface with a positive level, area and local cell size.
    public IEnumerable<MeshSizeEstimator.RefinedSurface> RefinedSurfaces
        => Surfaces.Where(s => s.Level > 0 && s.Area > 0 && s.LocalCellSize > 0)
            .Select(s => new MeshSizeEstimator.RefinedSurface(s.Area, s.LocalCellSize));

    // The estimator's reading of this case as one number.
    public long Estimate() => MeshSizeEstimator.Estimate(BackgroundCells, RefinedVolumes, RefinedSurfaces);

    // The estimator's raw sum for the same inputs.
    public double RawSum() => MeshSizeEstimator.Sum(BackgroundCells, RefinedVolumes, RefinedSurfaces);

    // ------------------------------------------------------------------
    // Reading an openFOAM case
    // ------------------------------------------------------------------

    private static readonly Regex HexRe = new(
        @"hex\s*\(\s*((?:\d+\s+){7}\d+)\s*\)\s*(?:\w+\s*)?\(\s*(\d+)\s+(\d+)\s+(\d+)\s*\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Read the mesh inputs from an openFOAM case directory. Returns false when the directory, its
    /// blockMeshDict or that file's hex blocks are missing; a missing snappyHexMeshDict (or one with
    /// castellatedMesh switched off) leaves Regions and Surfaces empty and NCellsBetweenLevels 0.
    /// </summary>
    public static bool TryRead(string caseDir, out CaseMeshInputs? inputs, out string why)
    {
        inputs = null;
        why = "";
        if (string.IsNullOrWhiteSpace(caseDir) || !Directory.Exists(caseDir)) { why = "case directory does not exist"; return false; }

        string bmd = Path.Combine(caseDir, "system", "blockMeshDict");
        if (!File.Exists(bmd)) bmd = Path.Combine(caseDir, "constant", "polyMesh", "blockMeshDict");
        if (!File.Exists(bmd)) { why = "no blockMeshDict in system/ or constant/polyMesh/"; return false; }

        List<BackgroundBlock> blocks = ParseBlockMeshDict(File.ReadAllText(bmd));
        if (blocks.Count == 0) { why = "blockMeshDict carries no hex blocks"; return false; }

        List<SurfaceEntry> surfaces = new List<SurfaceEntry>();
        List<RegionEntry> regions = new List<RegionEntry>();
        // snappyHexMeshDict `nCellsBetweenLevels`; 0 when there is no snappyHexMeshDict.
        int nCells = 0;
        string shm = Path.Combine(caseDir, "system", "snappyHexMeshDict");
        // A missing castellatedMesh key counts as on, so only an explicit false, no, off or 0
        // skips refinement. The file is stripped of comments before the switch is read, so a
        // commented-out line cannot turn it off.
        if (File.Exists(shm) && ReadSwitch(StripComments(File.ReadAllText(shm)), "castellatedMesh", true))
        {
            string text = StripComments(File.ReadAllText(shm));
            nCells = ReadInt(text, "nCellsBetweenLevels");
            Geometry geom = ParseGeometry(text);

            // Per refinementSurfaces entry: the named geometry's total triangle area, and the level.
            foreach ((string name, int level) in ParseRefinementSurfaces(text))
            {
                // A refinementSurfaces key with no triSurfaceMesh behind it is skipped. This
                // includes a searchableBox used as a surface, whose area is never read.
                if (!geom.StlFiles.TryGetValue(name, out string? file)) continue;
                STLMesh? stl = ResolveStl(caseDir, file);
                if (stl == null) continue;
                double area = TriangleArea(stl);
                if (area <= 0) continue;
                // The background cell size where the geometry sits, halved once per level.
                double localH = LocalCellSize(blocks, Centroid(stl)) / Math.Pow(2, level);
                surfaces.Add(new SurfaceEntry(name, area, level, localH));
            }

            // refinementRegions — a searchableBox's volume or an STL's enclosed volume, and the
            // highest level in its `levels` list.
            foreach ((string name, int level) in ParseRefinementRegions(text))
            {
                double volume;
                double[] centroid;
                // Box lookup comes first, so a key defined both as a searchableBox and as an STL
                // is taken as the box.
                if (geom.Boxes.TryGetValue(name, out (double[] min, double[] max) box))
                {
                    // A negative extent on any axis, where max is below min, counts as zero, so
                    // the volume is 0 and the region is dropped below.
                    volume = Math.Max(0, box.max[0] - box.min[0]) * Math.Max(0, box.max[1] - box.min[1]) * Math.Max(0, box.max[2] - box.min[2]);
                    centroid = new[] { 0.5 * (box.min[0] + box.max[0]), 0.5 * (box.min[1] + box.max[1]), 0.5 * (box.min[2] + box.max[2]) };
                }
                else if (geom.StlFiles.TryGetValue(name, out string? file))
                {
                    STLMesh? stl = ResolveStl(caseDir, file);
                    if (stl == null) continue;
                    volume = EnclosedVolume(stl);
                    centroid = Centroid(stl);
                }
                else continue;
                if (volume <= 0) continue;
                double localH = LocalCellSize(blocks, centroid) / Math.Pow(2, level);
                regions.Add(new RegionEntry(name, volume, level, localH));
            }
        }

        inputs = new CaseMeshInputs
        {
            Blocks = blocks,
            Surfaces = surfaces,
            Regions = regions,
            NCellsBetweenLevels = nCells,
        };
        return true;
    }

    /// <summary>
    /// Parse the background hex blocks of a blockMeshDict: the vertex list, the `convertToMeters`
    /// (or `scale`) factor applied to it, and each hex's corner coordinates and cell counts. The
    /// bounding box of the eight corners covers the block even when the hex is non-axis-aligned.
    /// The grading specification (simpleGrading or edgeGrading) is not read.
    /// </summary>
    internal static List<BackgroundBlock> ParseBlockMeshDict(string raw)
    {
        string text = StripComments(raw);
        double scale = ReadDouble(text, "convertToMeters");
        // When convertToMeters is absent or not positive, `scale` is tried next, and then 1.
        if (scale <= 0) scale = ReadDouble(text, "scale");
        if (scale <= 0) scale = 1;

        List<double[]> verts = ParseVertices(text, scale);
        List<BackgroundBlock> blocks = new List<BackgroundBlock>();
        foreach (Match m in HexRe.Matches(text))
        {
            // Split with a null separator array splits on any whitespace, so the eight indices may
            // be spread over spaces, tabs or newlines. HexRe has already ensured each one is all
            // digits.
            int[] idx = m.Groups[1].Value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            // A hex that names a vertex past the end of the parsed list is dropped rather than
            // thrown on. This covers vertices written with macros or in a form the vertex regex
            // does not match.
            if (idx.Any(i => i < 0 || i >= verts.Count)) continue;
            // The bounds start at the opposite extremes so the first corner always replaces them.
            // Any accepted hex has eight in-range indices, so both ends are always overwritten.
            double[] mn = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] mx = { double.MinValue, double.MinValue, double.MinValue };
            foreach (int v in idx)
                for (int i = 0; i < 3; i++) { mn[i] = Math.Min(mn[i], verts[v][i]); mx[i] = Math.Max(mx[i], verts[v][i]); }
            blocks.Add(new BackgroundBlock(mn, mx,
                int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value)));
        }
        return blocks;
    }

    private static List<double[]> ParseVertices(string text, double scale)
    {
        List<double[]> list = new List<double[]>();
        int key = text.IndexOf("vertices", StringComparison.Ordinal);
        if (key < 0) return list;
        int open = text.IndexOf('(', key);
        if (open < 0) return list;
        int close = MatchParen(text, open);
        if (close < 0) return list;
        string body = text.Substring(open + 1, close - open - 1);
        foreach (Match m in Regex.Matches(body, @"\(\s*([-\d.eE+]+)\s+([-\d.eE+]+)\s+([-\d.eE+]+)\s*\)"))
            list.Add(new[] { Num(m.Groups[1].Value) * scale, Num(m.Groups[2].Value) * scale, Num(m.Groups[3].Value) * scale });
        return list;
    }

    private sealed class Geometry
    {
        // The STL file each geometry entry names. A `name` override adds a further refinementSurfaces
        // / refinementRegions key, so the same STL may appear under several keys; `file`, when given,
        // is the on-disk name, defaulting to the entry name with its extension.
        public Dictionary<string, string> StlFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, (double[] min, double[] max)> Boxes { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private static Geometry ParseGeometry(string text)
    {
        Geometry g = new();
        string? geom = ExtractBlock(text, "geometry");
        if (geom == null) return g;
        foreach ((string key, string raw) in TopLevelEntries(geom))
        {
            // Nested sub-dictionaries, such as `regions { ... }`, are removed first, so a `type`
            // or `name` inside them cannot be read as the entry's own.
            string body = TopLevelOnly(raw);
            string type = ReadWord(body, "type");
            if (type.Equals("triSurfaceMesh", StringComparison.OrdinalIgnoreCase))
            {
                // `file` may be quoted. When it is absent, the entry key itself is used as the
                // on-disk name.
                string file = ReadWord(body, "file").Trim('"'); if (string.IsNullOrEmpty(file)) file = key;
                // The entry is stored under three keys: the key without its extension, the key
                // itself, and any `name` override. Refinement entries can refer to the geometry by
                // any of these. The lookups ignore case.
                g.StlFiles[Path.GetFileNameWithoutExtension(key)] = file;
                g.StlFiles[key] = file;
                string name = ReadWord(body, "name");
                if (!string.IsNullOrEmpty(name)) g.StlFiles[name] = file;
            }
            else if (type.Equals("searchableBox", StringComparison.OrdinalIgnoreCase))
            {
                double[]? mn = ReadVector(body, "min"), mx = ReadVector(body, "max");
                if (mn != null && mx != null) g.Boxes[key] = (mn, mx);
            }
        }
        return g;
    }

    private static IEnumerable<(string name, int level)> ParseRefinementSurfaces(string text)
    {
        // When there is no castellatedMeshControls block, the whole file is searched for
        // refinementSurfaces instead.
        string? block = ExtractBlock(text, "castellatedMeshControls") ?? text;
        string? surfaces = ExtractBlock(block, "refinementSurfaces");
        if (surfaces == null) yield break;
        foreach ((string key, string raw) in TopLevelEntries(surfaces))
        {
            string body = TopLevelOnly(raw);
            Match lv = Regex.Match(body, @"level\s*\(\s*(\d+)\s+(\d+)\s*\)");
            if (!lv.Success) continue;
            // With `level (min max)`, the higher of the two levels is kept. For example, `level (2
            // 4)` gives 4, so the estimate assumes the finest refinement.
            yield return (key, Math.Max(int.Parse(lv.Groups[1].Value), int.Parse(lv.Groups[2].Value)));
        }
    }

    private static IEnumerable<(string name, int level)> ParseRefinementRegions(string text)
    {
        string? block = ExtractBlock(text, "castellatedMeshControls") ?? text;
        string? regions = ExtractBlock(block, "refinementRegions");
        if (regions == null) yield break;
        foreach ((string key, string raw) in TopLevelEntries(regions))
        {
            // The region's level is the highest level among its `( distance level )` pairs;
            // `distance` regions carry more than one pair, so the whole entry is searched.
            int level = 0;
            // The whole entry is searched, not just its top level, so any `( number integer )`
            // pair counts toward the level. For example, `levels ((0.1 3) (0.5 1))` gives 3. A
            // region whose only pairs have level 0 is not returned.
            foreach (Match m in Regex.Matches(raw, @"\(\s*[-\d.eE+]+\s+(\d+)\s*\)"))
                level = Math.Max(level, int.Parse(m.Groups[1].Value));
            if (level > 0) yield return (key, level);
        }
    }

    /// <summary>Resolve an STL by looking in constant/triSurface, then constant/geometry,
    /// then the case directory itself. Absolute paths are used as-is.</summary>
    private static STLMesh? ResolveStl(string caseDir, string file)
    {
        // The directories are searched in order and the first existing file wins. Path.Combine
        // returns `file` unchanged when it is rooted, so an absolute path ignores the directory.
        foreach (string dir in new[] { Path.Combine(caseDir, "constant", "triSurface"), Path.Combine(caseDir, "constant", "geometry"), caseDir })
        {
            string p = Path.Combine(dir, file);
            if (!File.Exists(p)) continue;
            // A file that exists but fails to load returns null at once, and the later directories
            // are not tried.
            try { return STLMesh.CreateFromPath(p); } catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Total triangle area of a triangulated surface — half the magnitude of the cross product of
    /// two triangle edges, summed over the faces. Faces with fewer than three or out-of-range vertex
    /// indices are skipped.
    /// </summary>
    internal static double TriangleArea(STLMesh stl)
    {
        if (stl?.Faces == null || stl.Vertices == null) return 0;
        double area = 0;
        foreach (var f in stl.Faces)
        {
            // Only the first three indices of each face are used. Negative indices are not checked
            // here.
            if (f == null || f.Length < 3 || f[0] >= stl.Vertices.Count || f[1] >= stl.Vertices.Count || f[2] >= stl.Vertices.Count) continue;
            var a = stl.Vertices[f[0]]; var b = stl.Vertices[f[1]]; var c = stl.Vertices[f[2]];
            double ax = b[0] - a[0], ay = b[1] - a[1], az = b[2] - a[2];
            double bx = c[0] - a[0], by = c[1] - a[1], bz = c[2] - a[2];
            double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
            area += 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }
        return area;
    }

    /// <summary>
    /// Enclosed volume of a closed triangulated surface, by the divergence theorem:
    /// |Σ v0 · (v1 × v2)| / 6 over all triangles. Surfaces with fewer than four faces enclose
    /// nothing. Used to read a refinementRegions STL's enclosed volume.
    /// </summary>
    internal static double EnclosedVolume(STLMesh stl)
    {
        // Fewer than four faces cannot close a volume. The sign of the sum depends on face
        // orientation, hence the Abs below. An open surface gives a number that has no enclosed
        // meaning.
        if (stl?.Faces == null || stl.Vertices == null || stl.Faces.Count < 4) return 0;
        double vol = 0;
        foreach (var f in stl.Faces)
        {
            if (f == null || f.Length < 3 || f[0] >= stl.Vertices.Count || f[1] >= stl.Vertices.Count || f[2] >= stl.Vertices.Count) continue;
            var v0 = stl.Vertices[f[0]]; var v1 = stl.Vertices[f[1]]; var v2 = stl.Vertices[f[2]];
            vol += v0[0] * (v1[1] * v2[2] - v1[2] * v2[1])
                 - v0[1] * (v1[0] * v2[2] - v1[2] * v2[0])
                 + v0[2] * (v1[0] * v2[1] - v1[1] * v2[0]);
        }
        return Math.Abs(vol) / 6.0;
    }

    private static double[] Centroid(STLMesh stl)
    {
        var c = new double[3];
        if (stl?.Vertices == null || stl.Vertices.Count == 0) return c;
        foreach (var v in stl.Vertices) for (int i = 0; i < 3; i++) c[i] += v[i];
        for (int i = 0; i < 3; i++) c[i] /= stl.Vertices.Count;
        return c;
    }

    /// <summary>
    /// The background cell size at a point: the Δ of the background block containing it, or —
    /// outside every block — the nearest one's. Blocks without a positive Δ are ignored; 0 when
    /// no block qualifies.
    /// </summary>
    internal static double LocalCellSize(IReadOnlyList<BackgroundBlock> blocks, double[] p)
    {
        BackgroundBlock? hit = null;
        double best = double.MaxValue;
        foreach (BackgroundBlock b in blocks)
        {
            if (b.MeanCellSize <= 0) continue;
            // The first containing block wins, in list order. Blocks that share a face both
            // contain a point on it, so the earlier block decides.
            if (b.Contains(p[0], p[1], p[2])) return b.MeanCellSize;
            double d = b.DistanceTo(p[0], p[1], p[2]);
            if (d < best) { best = d; hit = b; }
        }
        return hit?.MeanCellSize ?? 0;
    }

    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    internal static string StripComments(string text)
    {
        text = Regex.Replace(text, @"/\*.*?\*/", " ", RegexOptions.Singleline);
        text = Regex.Replace(text, @"//[^\n]*", " ");
        return text;
    }

    private static int ReadInt(string text, string key)
    {
        // Only the first match anywhere in the text is used. A missing key or a non-integer value
        // gives 0.
        Match m = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\s+(-?\d+)\s*;");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    private static double ReadDouble(string text, string key)
    {
        Match m = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\s+([-\d.eE+]+)\s*;");
        return m.Success ? Num(m.Groups[1].Value) : 0;
    }

    /// <summary>An OpenFOAM boolean switch (<c>key true;</c>), with the dictionary's written fallback.</summary>
    private static bool ReadSwitch(string text, string key, bool fallback)
    {
        Match m = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\s+(true|false|yes|no|on|off|1|0)\s*;", RegexOptions.IgnoreCase);
        if (!m.Success) return fallback;
        string w = m.Groups[1].Value.ToLowerInvariant();
        return w is "true" or "yes" or "on" or "1";
    }

    private static string ReadWord(string text, string key)
    {
        // The value is everything up to the next semicolon, trimmed. An absent key gives an empty
        // string.
        Match m = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\s+([^;]+);");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    private static double[]? ReadVector(string text, string key)
    {
        Match m = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\s*\(\s*([-\d.eE+]+)\s+([-\d.eE+]+)\s+([-\d.eE+]+)\s*\)");
        return m.Success ? new[] { Num(m.Groups[1].Value), Num(m.Groups[2].Value), Num(m.Groups[3].Value) } : null;
    }

    internal static string? ExtractBlock(string text, string key)
    {
        foreach (Match m in Regex.Matches(text, @"\b" + Regex.Escape(key) + @"\b"))
        {
            int i = text.IndexOf('{', m.Index + m.Length);
            if (i < 0) continue;
            // The key only counts when a brace follows it with nothing but whitespace in between.
            // This way a mention such as `refinementSurfaces` inside a value does not capture a
            // later, unrelated block.
            if (text.Substring(m.Index + m.Length, i - m.Index - m.Length).Trim().Length > 0) continue;
            int close = MatchBrace(text, i);
            if (close >= 0) return text.Substring(i + 1, close - i - 1);
        }
        return null;
    }

    internal static string TopLevelOnly(string body)
    {
        if (string.IsNullOrEmpty(body)) return "";
        StringBuilder sb = new(body.Length);
        int depth = 0;
        foreach (char c in body)
        {
            if (c == '{') depth++;
            else if (c == '}') { if (depth > 0) depth--; }
            else if (depth == 0) sb.Append(c);
        }
        return sb.ToString();
    }

    private static IEnumerable<(string name, string body)> TopLevelEntries(string body)
    {
        int i = 0;
        while (i < body.Length)
        {
            int open = body.IndexOf('{', i);
            if (open < 0) yield break;
            int close = MatchBrace(body, open);
            if (close < 0) yield break;
            // The entry name is the last token before the brace. Skipping `;` and `}` drops the
            // tail of any earlier `key value;` line or closed block.
            string? name = body.Substring(i, open - i).Trim()
                .Split(new[] { ' ', '\t', '\r', '\n', ';', '}' }, StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault();
            if (!string.IsNullOrEmpty(name))
                yield return (name.Trim('"'), body.Substring(open + 1, close - open - 1));
            i = close + 1;
        }
    }

    private static int MatchBrace(string text, int open) => Match(text, open, '{', '}');
    private static int MatchParen(string text, int open) => Match(text, open, '(', ')');

    private static int Match(string text, int open, char o, char c)
    {
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            // Counting starts at the opening character itself, so depth is 1 after it. The result
            // is -1 when the text ends before the bracket closes.
            if (text[i] == o) depth++;
            else if (text[i] == c) { depth--; if (depth == 0) return i; }
        }
        return -1;
    }
}
