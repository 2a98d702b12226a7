/*
 * Turns sampled wind surfaces from a finished solver case into a compact packed wind-speed grid,
 * and reads such grids back. A grid description gives the target lattice, and `Ground` can drape a
 * terrain height field onto it. `Read` finds the newest sample-time directory, parses the legacy
 * ASCII VTK surface and its vector field `U`, and projects it onto the lattice. It keeps the speed
 * magnitude at each node and measures how far the picked surface sits from the intended height
 * above grade. `Header` then describes the result, `Encode` gzips a magic, version, JSON header
 * and float32 body into a byte array, and `Decode` undoes that layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaNex.Deploy;

public static class PedestrianField
{
    public const string Format = "umag/1";
    /// <summary>
    /// `Decode` accepts only this version, while `Encode` writes the literal 1 after the magic, so
    /// the two must move together.
    /// </summary>
    public const int Version = 1;
    public const double PublishedHeightM = 1.75;

    /// <summary>
    /// Checks that all five keys are present before reading any of them, so a missing key gives a
    /// named error. A key holding the wrong JSON type still throws from `GetValue`.
    /// </summary>
    public static Lattice LatticeOf(JsonObject grid)
    {
        foreach (var c in new[] { "nx", "ny", "x0", "y0", "spacing_m" })
            if (grid[c] == null) throw new InvalidDataException($"grid description has no '{c}'");
        return new Lattice(grid["x0"]!.GetValue<double>(), grid["y0"]!.GetValue<double>(),
            grid["spacing_m"]!.GetValue<double>(), grid["nx"]!.GetValue<int>(), grid["ny"]!.GetValue<int>());
    }

    public static Lattice ReadLattice(string gridJsonPath) =>
        LatticeOf(JsonNode.Parse(File.ReadAllText(gridJsonPath))
                  as JsonObject ?? throw new InvalidDataException($"{gridJsonPath}: not a JSON object"));

    /// <summary>
    /// Reads the optional `surfaces` object, which maps names to heights, and returns its entries
    /// sorted by ascending height; with no such object the list is empty. For example
    /// `{"a":10,"b":1.5}` gives `[(1.5,"b"),(10,"a")]`.
    /// </summary>
    public static IReadOnlyList<(double Height, string Name)> SurfacesOf(JsonObject grid)
    {
        var list = new List<(double Height, string Name)>();
        if (grid["surfaces"] is JsonObject s)
            foreach (var kv in s) list.Add((kv.Value!.GetValue<double>(), kv.Key));
        return list.OrderBy(p => p.Height).ToList();
    }

    /// <summary>
    /// Bilinear interpolation of the height field at (x, y), clamped to the field's extent so
    /// points outside take the edge values. For example with X0=0 and Dx=2, x=3 gives fx=1.5, i0=1,
    /// i1=2 and dx=0.5.
    /// </summary>
    public static double Drape(PedestrianHeightField hf, double x, double y)
    {
        double fx = Math.Clamp((x - hf.X0) / hf.Dx, 0, hf.Nx - 1), fy = Math.Clamp((y - hf.Y0) / hf.Dy, 0, hf.Ny - 1);
        int i0 = (int)Math.Floor(fx), j0 = (int)Math.Floor(fy);
        // When a coordinate clamps to the last row or column, i1 equals i0 and dx is 0, so the
        // repeated sample carries no weight.
        int i1 = Math.Min(i0 + 1, hf.Nx - 1), j1 = Math.Min(j0 + 1, hf.Ny - 1);
        double dx = fx - i0, dy = fy - j0;
        return hf.Z[j0 * hf.Nx + i0] * (1 - dx) * (1 - dy) + hf.Z[j0 * hf.Nx + i1] * dx * (1 - dy)
             + hf.Z[j1 * hf.Nx + i0] * (1 - dx) * dy + hf.Z[j1 * hf.Nx + i1] * dx * dy;
    }

    /// <summary>
    /// Terrain height at every lattice node, stored row-major with x fastest (index j*Nx+i), the
    /// same order `Rasterize` and `Read` use.
    /// </summary>
    public static double[] Ground(PedestrianHeightField hf, Lattice g)
    {
        var z = new double[g.Count];
        for (int j = 0; j < g.Ny; j++) for (int i = 0; i < g.Nx; i++) z[j * g.Nx + i] = Drape(hf, g.X(i), g.Y(j));
        return z;
    }

    /// <summary>
    /// Tokenizes the whole file on whitespace and reads the POINTS coordinates, the POLYGONS
    /// connectivity, and then the first point field named `field` that has a component count, a
    /// point count and a float or double type.
    /// </summary>
    public static Surface ReadVtk(string path, string field = "U")
    {
        var text = File.ReadAllText(path, Encoding.ASCII);
        // Only the first 256 characters are split, and the third line must read ASCII.
        var head = text.Length > 256 ? text[..256].Split('\n') : text.Split('\n');
        if (head.Length < 3 || !head[2].Trim().Equals("ASCII", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{path}: not an ascii legacy VTK file");
        var tok = new Tokens(text);
        if (!tok.SeekWord("POINTS")) throw new InvalidDataException($"{path}: no POINTS");
        // The token after the point count is the coordinate data type, which is skipped.
        int np = tok.NextInt(); tok.Next();
        var pts = new double[3 * np];
        for (int i = 0; i < 3 * np; i++) pts[i] = tok.NextDouble();

        var tris = new List<int>();
        // An empty point set returns at once with no triangles and zero components, before
        // POLYGONS is required.
        if (np == 0) return new Surface(pts, Array.Empty<int>(), Array.Empty<double>(), 0);
        if (!tok.SeekWord("POLYGONS")) throw new InvalidDataException($"{path}: no POLYGONS");
        // The polygon count is discarded; the second number is the length of the whole list,
        // including each polygon's leading vertex count.
        tok.NextInt();
        int sizes = tok.NextInt();
        var poly = new int[sizes];
        for (int i = 0; i < sizes; i++) poly[i] = tok.NextInt();
        for (int p = 0; p < sizes;)
        {
            int n = poly[p];
            // Fan triangulation: a polygon `4 a b c d` yields (a,b,c) and (a,c,d). Polygons with
            // fewer than three vertices add nothing.
            for (int t = 1; t < n - 1; t++) { tris.Add(poly[p + 1]); tris.Add(poly[p + 1 + t]); tris.Add(poly[p + 2 + t]); }
            // Step past the count and its n indices to the next polygon.
            p += n + 1;
        }

        if (!tok.SeekWord("POINT_DATA"))
            throw new InvalidDataException($"{path}: no POINT_DATA -- was the surface written with `interpolate true`?");
        while (tok.Next() is { } word)
        {
            if (!word.Equals(field, StringComparison.Ordinal)) continue;
            // If the tokens after a matching name do not form a field header, the cursor rewinds
            // to just past the name and the scan continues.
            var save = tok.Position;
            if (!(tok.TryNextInt(out int comp) && tok.TryNextInt(out int count) && tok.Next() is { } kind
                  && (kind == "float" || kind == "double"))) { tok.Position = save; continue; }
            // A field whose tuple count differs from the point count is rejected, not truncated.
            if (count != np) throw new InvalidDataException($"{path}: {field} has {count} values for {np} points");
            var vals = new double[comp * np];
            for (int i = 0; i < vals.Length; i++) vals[i] = tok.NextDouble();
            return new Surface(pts, tris.ToArray(), vals, comp);
        }
        throw new InvalidDataException($"{path}: no point field '{field}'");
    }

    /// <summary>
    /// Visits the lattice nodes inside each triangle's plan bounding box and keeps those whose
    /// barycentric weights are all at least -1e-9. Where several triangles cover a node, the one
    /// with the smallest key wins: the lowest z with no target, or the z nearest `target`
    /// otherwise. Uncovered nodes keep NaN in Values and Z.
    /// </summary>
    public static Raster Rasterize(Surface s, Lattice g, double[]? target = null, double[]? floor = null)
    {
        int nx = g.Nx, ny = g.Ny, comp = s.Components;
        double d = g.SpacingM, x0 = g.X0, y0 = g.Y0;
        int n = nx * ny;
        // Starting at +infinity lets the first covering triangle always win.
        var best = new double[n]; Array.Fill(best, double.PositiveInfinity);
        var zBest = new double[n]; Array.Fill(zBest, double.NaN);
        // Marks a node if any covering triangle passes below `floor` there, whether or not that
        // triangle wins the node.
        var under = new bool[n];
        var vals = new double[n * comp]; Array.Fill(vals, double.NaN);
        var pts = s.Points; var values = s.Values; var tris = s.Triangles;

        for (int e = 0; e < tris.Length; e += 3)
        {
            int a = tris[e], b = tris[e + 1], c = tris[e + 2];
            double ax = pts[3 * a], ay = pts[3 * a + 1];
            double bx = pts[3 * b], by = pts[3 * b + 1];
            double cx = pts[3 * c], cy = pts[3 * c + 1];
            double minX = Math.Min(ax, Math.Min(bx, cx)), maxX = Math.Max(ax, Math.Max(bx, cx));
            double minY = Math.Min(ay, Math.Min(by, cy)), maxY = Math.Max(ay, Math.Max(by, cy));
            // The 1e-9 cell tolerance keeps a node lying exactly on the box edge despite rounding,
            // and the results are clamped to the lattice.
            int i0 = Math.Max((int)Math.Ceiling((minX - x0) / d - 1e-9), 0);
            int i1 = Math.Min((int)Math.Floor((maxX - x0) / d + 1e-9), nx - 1);
            int j0 = Math.Max((int)Math.Ceiling((minY - y0) / d - 1e-9), 0);
            int j1 = Math.Min((int)Math.Floor((maxY - y0) / d + 1e-9), ny - 1);
            if (i1 < i0 || j1 < j0) continue;
            // `den` is twice the signed plan area of the triangle; the weights divide by it.
            double den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            if (Math.Abs(den) <= 1e-12) continue; // edge-on: no cell centre can lie on it
            for (int j = j0; j <= j1; j++)
            {
                double y = y0 + j * d;
                for (int i = i0; i <= i1; i++)
                {
                    double x = x0 + i * d;
                    double wa = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / den;
                    double wb = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / den;
                    double wc = 1 - wa - wb;
                    if (wa < -1e-9 || wb < -1e-9 || wc < -1e-9) continue;
                    int pi = j * nx + i;
                    double z = wa * pts[3 * a + 2] + wb * pts[3 * b + 2] + wc * pts[3 * c + 2];
                    if (floor != null && z < floor[pi]) under[pi] = true;
                    double key = target != null ? Math.Abs(z - target[pi]) : z;
                    // Ties keep the earlier triangle because equal keys are skipped.
                    if (key >= best[pi]) continue;
                    best[pi] = key; zBest[pi] = z;
                    for (int ci = 0; ci < comp; ci++)
                        vals[pi * comp + ci] = wa * values[a * comp + ci] + wb * values[b * comp + ci] + wc * values[c * comp + ci];
                }
            }
        }
        return new Raster(vals, zBest, under, comp);
    }

    /// <summary>
    /// Sample subdirectories are named by their numeric time, and the greatest parsable name is
    /// picked. Names that do not parse are ignored, and the result is null when the root is absent
    /// or no name parses.
    /// </summary>
    public static string? LatestSampleDir(string caseDir)
    {
        var root = Path.Combine(caseDir, "postProcessing", "pedestrianSurface");
        if (!Directory.Exists(root)) return null;
        string? best = null; double bestT = double.NegativeInfinity;
        foreach (var d in Directory.GetDirectories(root))
            if (double.TryParse(Path.GetFileName(d), NumberStyles.Float, CultureInfo.InvariantCulture, out double t) && t > bestT)
            { bestT = t; best = d; }
        return best;
    }

    public static string? SurfaceFile(string caseDir, double heightM, string? surfaceName = null)
    {
        var dir = LatestSampleDir(caseDir);
        if (dir == null) return null;
        // Without an explicit name the file name comes from `PedestrianGrid.SurfaceName` for the
        // height.
        var file = Path.Combine(dir, (surfaceName ?? PedestrianGrid.SurfaceName(heightM)) + ".vtk");
        return File.Exists(file) ? file : null;
    }

    /// <summary>
    /// Returns null when no sample file exists. With terrain, the target plane is ground plus
    /// height, so each node picks the surface layer closest to the intended height. Coverage is the
    /// share of nodes that received a value, rounded to five places.
    /// </summary>
    public static Sample? Read(string caseDir, Lattice g, double heightM, double[]? ground, string? surfaceName = null)
    {
        var file = SurfaceFile(caseDir, heightM, surfaceName);
        if (file == null) return null;
        var s = ReadVtk(file, "U");
        if (s.Components < 3) throw new InvalidDataException($"{file}: U has fewer than three components");

        double[]? plane = null;
        if (ground != null) { plane = new double[ground.Length]; for (int i = 0; i < ground.Length; i++) plane[i] = ground[i] + heightM; }
        var r = Rasterize(s, g, plane, ground);

        int n = g.Count, comp = r.Components;
        var umag = new float[n];
        int inside = 0;
        var errs = ground != null ? new List<double>(n) : null;
        int under = 0;
        for (int p = 0; p < n; p++)
        {
            // Only the first three components of `U` enter the magnitude.
            double x = r.Values[p * comp], y = r.Values[p * comp + 1], z = r.Values[p * comp + 2];
            if (double.IsNaN(x)) umag[p] = float.NaN;
            else { umag[p] = (float)Math.Sqrt(x * x + y * y + z * z); inside++; }
            // Height error is the picked z minus ground minus height: z=12.1 over ground 10 at
            // 1.75 m gives 0.35.
            if (errs != null && !double.IsNaN(r.Z[p])) errs.Add(r.Z[p] - ground![p] - heightM);
            if (r.Under[p]) under++;
        }
        double? med = null, p99 = null, share = null;
        // Statistics exist only when terrain was given and at least one node was covered. The
        // under-terrain share divides by every node, not only the covered ones.
        if (errs is { Count: > 0 })
        {
            med = Median(errs);
            p99 = Percentile(errs.Select(Math.Abs).ToList(), 99);
            share = (double)under / n;
        }
        // SampleTime is the name of the time directory the file came from.
        return new Sample(umag, heightM, Math.Round((double)inside / n, 5),
            Path.GetFileName(Path.GetDirectoryName(file))!, med, p99, share);
    }

    /// <summary>
    /// Log-law rescaling: uref*ln((h+z0)/z0)/ln((zref+z0)/z0), or null unless all three inputs are
    /// positive. For example uref=10, zref=10, z0=0.1 and h=1.75 give 10*2.918/4.615, which is
    /// about 6.32.
    /// </summary>
    public static double? URef(double? uref, double? zref, double? z0, double h) =>
        uref is > 0 && zref is > 0 && z0 is > 0
            ? (uref * Math.Log((h + z0.Value) / z0.Value)) / Math.Log((zref.Value + z0.Value) / z0.Value) : null;

    /// <summary>
    /// Null arguments become JSON nulls. `packed_at` is the current Unix time, so identical inputs
    /// produce different headers.
    /// </summary>
    public static JsonObject Header(string caseId, string direction, double? deg, Lattice g, Sample s,
        double? uRef, double? uref, double? zref, double? z0, string source, string build) => new()
        {
            ["format"] = Format, ["case_id"] = caseId, ["direction"] = direction, ["deg"] = deg,
            ["height_m"] = s.HeightM, ["nx"] = g.Nx, ["ny"] = g.Ny, ["x0"] = g.X0, ["y0"] = g.Y0,
            ["spacing_m"] = g.SpacingM, ["coverage"] = s.Coverage, ["u_ref"] = uRef,
            ["umag_p999"] = s.UMagP999, ["uref"] = uref, ["zref"] = zref, ["z0"] = z0,
            ["height_error"] = s.HeightErrorJson(), ["sample_time"] = s.SampleTime,
            ["order"] = "row-major, x fastest, y ascending", ["nodata"] = "NaN",
            ["frame"] = "metres east (+x) / north (+y) of the site centre; height above grade",
            ["source"] = source, ["galredor_build"] = build,
            ["packed_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };

    /// <summary>
    /// The point count must equal nx*ny. If either key is missing the nullable product is null, the
    /// comparison is true and it throws. Inside the gzip stream come the 4 magic bytes, the uint32
    /// version, the uint32 JSON length, the UTF-8 JSON and the float32 values.
    /// </summary>
    public static byte[] Encode(JsonObject header, float[] umag)
    {
        var nx = header["nx"]?.GetValue<int>(); var ny = header["ny"]?.GetValue<int>();
        if (nx * ny != umag.Length)
            throw new ArgumentException($"the header describes {header["nx"]} x {header["ny"]} points; the field has {umag.Length}");
        var json = Encoding.UTF8.GetBytes(header.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
        using var body = new MemoryStream(12 + json.Length + 4 * umag.Length);
        // `leaveOpen` keeps `body` usable after the gzip stream is disposed. That disposal writes
        // the final compressed block, so `ToArray` must come after this block closes.
        using (var gz = new GZipStream(body, CompressionLevel.Optimal, leaveOpen: true))
        {
            gz.Write(Magic);
            Span<byte> word = stackalloc byte[4];
            BitConverter.TryWriteBytes(word, 1u); gz.Write(word);
            BitConverter.TryWriteBytes(word, (uint)json.Length); gz.Write(word);
            gz.Write(json);
            var raw = new byte[4 * umag.Length];
            // Copies each float's bytes in host order.
            Buffer.BlockCopy(umag, 0, raw, 0, raw.Length);
            if (!BitConverter.IsLittleEndian) Array.Reverse(raw);    // the field store is little-endian whatever the host is
            gz.Write(raw);
        }
        return body.ToArray();
    }

    private static readonly byte[] Magic = [0x55, 0x4D, 0x41, 0x47]; // "UMAG"

    /// <summary>
    /// Decompresses the whole blob into memory, then checks the magic, the version, that the header
    /// length fits, and that the body is exactly 4*nx*ny bytes.
    /// </summary>
    public static (JsonObject Header, float[] Umag) Decode(byte[] blob)
    {
        using var gz = new GZipStream(new MemoryStream(blob), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        gz.CopyTo(ms);
        var b = ms.ToArray();
        if (b.Length < 12 || b[0] != Magic[0] || b[1] != Magic[1] || b[2] != Magic[2] || b[3] != Magic[3])
            throw new InvalidDataException("not a wind-field blob (no UMAG header)");
        uint version = BitConverter.ToUInt32(b, 4);
        if (version != Version) throw new InvalidDataException($"umag version {version}; this reader knows version {Version}");
        // `checked` throws OverflowException for a length above int.MaxValue instead of producing
        // a negative length.
        int jsonLen = checked((int)BitConverter.ToUInt32(b, 8));
        if (12 + jsonLen > b.Length) throw new InvalidDataException("header length runs past the blob");
        var header = JsonNode.Parse(Encoding.UTF8.GetString(b, 12, jsonLen)) as JsonObject
                     ?? throw new InvalidDataException("header is not a JSON object");
        int n = header["nx"]!.GetValue<int>() * header["ny"]!.GetValue<int>();
        if (b.Length - 12 - jsonLen != 4 * n) throw new InvalidDataException($"body is {b.Length - 12 - jsonLen} bytes; the header describes {n} float32 values");
        var umag = new float[n];
        Buffer.BlockCopy(b, 12 + jsonLen, umag, 0, 4 * n);
        return (header, umag);
    }

    /// <summary>
    /// NaN nodes are excluded. The result is null when no node has a value, and otherwise rounded
    /// to four places.
    /// </summary>
    private static double? Percentile999(float[] umag)
    {
        var xs = new List<double>(umag.Length);
        foreach (var v in umag) if (!float.IsNaN(v)) xs.Add(v);
        return xs.Count == 0 ? null : Math.Round(Percentile(xs, 99.9), 4);
    }
    /// <summary>
    /// Sorts a copy, so the caller's list keeps its order; an even count averages the two middle
    /// values.
    /// </summary>
    private static double Median(List<double> xs)
    {
        var a = xs.ToArray(); Array.Sort(a);
        int m = a.Length / 2;
        return a.Length % 2 == 1 ? a[m] : 0.5 * (a[m - 1] + a[m]);
    }
    /// <summary>
    /// Linear interpolation between the closest ranks of a sorted copy, with q=p/100*(n-1). For
    /// five values at p=99, q=3.96, so the result is a[3]+0.96*(a[4]-a[3]).
    /// </summary>
    private static double Percentile(List<double> xs, double p)
    {
        var a = xs.ToArray(); Array.Sort(a);
        if (a.Length == 1) return a[0];
        double q = p / 100 * (a.Length - 1);
        int lo = (int)Math.Floor(q), hi = Math.Min(lo + 1, a.Length - 1);
        return a[lo] + (a[hi] - a[lo]) * (q - lo);
    }

    /// <summary>
    /// Node (i, j) sits at (X0+i*SpacingM, Y0+j*SpacingM), with the same spacing on both axes.
    /// </summary>
    public sealed record Lattice(double X0, double Y0, double SpacingM, int Nx, int Ny)
    {
        public int Count => Nx * Ny;
        public double X(int i) => X0 + i * SpacingM;
        public double Y(int j) => Y0 + j * SpacingM;
    }

    public sealed record Surface(double[] Points, int[] Triangles, double[] Values, int Components)
    {
        public int PointCount => Points.Length / 3;
        public int TriangleCount => Triangles.Length / 3;
    }

    /// <summary>
    /// A whitespace-delimited cursor over the whole text. Position is public so a caller can save
    /// it and rewind.
    /// </summary>
    private sealed class Tokens
    {
        private readonly string _s;
        public int Position;

        public Tokens(string s) => _s = s;

        public string? Next()
        {
            int i = Position;
            while (i < _s.Length && char.IsWhiteSpace(_s[i])) i++;
            // At the end, Position stays at the text length, so every later call also returns
            // null.
            if (i >= _s.Length) { Position = i; return null; }
            int start = i;
            while (i < _s.Length && !char.IsWhiteSpace(_s[i])) i++;
            Position = i;
            return _s[start..i];
        }

        /// <summary>
        /// Consumes tokens up to and including the match; on failure the cursor is left at the end.
        /// </summary>
        public bool SeekWord(string word)
        {
            while (Next() is { } w)
                if (w == word) return true;
            return false;
        }

        public int NextInt() => TryNextInt(out int v) ? v : throw new InvalidDataException("expected an integer");

        public bool TryNextInt(out int v) =>
            int.TryParse(Next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);

        /// <summary>
        /// A token that is not a number makes `double.Parse` throw a FormatException.
        /// </summary>
        public double NextDouble() =>
            double.Parse(Next() ?? throw new InvalidDataException("expected a number, found the end of the file"),
                NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>A triangulated (possibly vector) point field interpolated onto a
    /// lattice by barycentric projection through each triangle's plan footprint.</summary>
    public sealed record Raster(double[] Values, double[] Z, bool[] Under, int Components);

    /// <summary>A field described on a finished solver's lattice, with its provenance
    /// and height-error certificate.</summary>
    public sealed record Sample(float[] UMag, double HeightM, double Coverage, string SampleTime,
        double? MedianHeightErrorM, double? P99AbsHeightErrorM, double? UnderTerrainShare)
    {
        /// <summary>99.9th percentile of the field.</summary>
        public double? UMagP999 => Percentile999(UMag);

        /// <summary>The height-error certificate -- null when the case has no terrain.</summary>
        public JsonObject? HeightErrorJson() => MedianHeightErrorM is not null
            ? new() { ["median_m"] = Math.Round(MedianHeightErrorM.Value, 4),
                      ["p99_abs_m"] = Math.Round(P99AbsHeightErrorM.GetValueOrDefault(), 4),
                      ["under_terrain"] = Math.Round(UnderTerrainShare.GetValueOrDefault(), 5) }
            : null;
    }
}
