using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaNex.Deploy;

/// <summary>
/// The candidate-height surface sets of the pedestrian pass, built from the
/// builder's terrain STL -- the port of the casebroker's
/// <c>runner/lib/ped_grid.py</c>.
///
/// <para>
/// A wind solve measures speed above the GROUND, which is not z=0: four metres
/// of cut drops the floor four metres below it, and a street-level metric read
/// off z=0 measures the roof or the open air.  Snapping the grid to the terrain
/// lattice the STL already carries undoes exactly that, and is exact--every
/// vertex sits on it.  The vertical distance to a surface is meaningless where
/// the surface is vertical, so the grid is sampled ONCE, along z, and each
/// candidate height is an iso-surface of that one field -- every direction and
/// every case then reads the same (x, y) points, and the cases stay comparable.
/// </para>
/// </summary>
public sealed class PedestrianGrid
{
    public const string DictName = "pedGridFO";
    public const string StlName = "pedCore.stl";
    public const string FunctionName = "pedestrianSurface";
    public const string StudyFolder = "pedestrian";
    public const string GridJsonName = "grid.json";
    public const string LogName = "run_01p_pedestrian.txt";

    /// <summary>
    /// The skirt kept beyond the core, matching <c>ped_grid.py</c>'s
    /// <c>MARGIN_M</c>.
    /// </summary>
    public const double DefaultMarginM = 24.0;

    /// <summary>
    /// The snapped terrain lattice the core was cropped out of.
    /// </summary>
    public PedestrianHeightField Terrain { get; }

    /// <summary>
    /// The core's half-side, in metres.
    /// </summary>
    public double HalfM { get; }

    /// <summary>
    /// The grid spacing, in metres.
    /// </summary>
    public double SpacingM { get; }

    /// <summary>
    /// The grid's x faces, in metres.
    /// </summary>
    public double[] Xs { get; }

    /// <summary>
    /// The grid's y faces, in metres.
    /// </summary>
    public double[] Ys { get; }

    /// <summary>
    /// The terrain sheet, cropped to the core plus the skirt.
    /// </summary>
    public double[] CoreSheet { get; }

    /// <summary>
    /// The number of triangles in <see cref="CoreSheet"/>.
    /// </summary>
    public int CoreTriangles => CoreSheet.Length / 9;

    private PedestrianGrid(
        PedestrianHeightField terrain,
        double half,
        double spacing,
        double[] xs,
        double[] ys,
        double[] core)
    {
        Terrain = terrain;
        HalfM = half;
        SpacingM = spacing;
        Xs = xs;
        Ys = ys;
        CoreSheet = core;
    }

    public static PedestrianGrid Build(string terrainStlPath, double half, double spacing)
    {
        var all = ReadStl(terrainStlPath);
        var hf = RecoverLattice(all);

        // The grid must not exceed the terrain: a surface above the data is an
        // extrapolated table along its whole back edge, and cutRatio reads only
        // ONE end before extrapolating -- silently.
        Covers(hf, half);

        var xs = GridAxis(half, spacing);
        // The grid is square, so y reuses the x axis. It is cloned so the two arrays are never
        // shared.
        return new PedestrianGrid(hf, half, spacing, xs, (double[])xs.Clone(), CropToCore(all, half));
    }

    public void WriteInto(string caseDir, IReadOnlyList<double> heights)
    {
        var sys = Path.Combine(caseDir, "system");
        var tri = Path.Combine(caseDir, "constant", "triSurface");
        Directory.CreateDirectory(sys);
        Directory.CreateDirectory(tri);

        // The STL is written before the dictionary that names it, so the file referenced by the
        // sampling settings exists first.
        WriteBinaryStl(Path.Combine(tri, StlName), CoreSheet);
        File.WriteAllText(Path.Combine(sys, DictName), SurfacesDict(heights), new UTF8Encoding(false));
    }

    /// <summary>
    /// The grid -- and what was cut from it -- IN SPACE, so a product of
    /// vertical cuts stays usable: <c>ped_field.py</c> reads it back onto a
    /// regular grid that is then cut at street level and a breathing band.
    /// Heights are recorded ascending and every sample carries its own (x, y),
    /// which is what the corners of a vertical iso-band are read from.
    /// </summary>
    public JsonObject GridJson(IReadOnlyList<double> heights)  
    {
        var surfaces = new JsonObject { };
        foreach (var h in heights)
        {
            // Two heights with the same SurfaceName overwrite one entry here, but both stay in
            // heights_m.
            surfaces[SurfaceName(h)] = (double)h;
        }

        var hs = new JsonArray { };
        foreach (var h in heights)
            hs.Add(JsonValue.Create((double)h));

        return new JsonObject
        {
            ["half_m"] = (double)HalfM,
            ["spacing_m"] = (double)SpacingM,
            ["heights_m"] = hs,
            ["nx"] = Xs.Length,
            ["ny"] = Ys.Length,
            ["x0"] = (double)Xs[0],
            ["y0"] = (double)Ys[0],
            ["terrain_stride_m"] = new JsonArray((JsonNode)Terrain.Dx, (JsonNode?)Terrain.Dy),
            ["surfaces"] = (JsonNode)surfaces,
            ["order"] = (JsonNode)"row-major, x fastest, y ascending",
        };
    }

    public void WriteGridJson(string path, IReadOnlyList<double> heights)
    {
        // GetFullPath makes a bare file name still yield a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, GridJson(heights).ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    public static double[] ReadStl(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 84)
        {
            throw new InvalidDataException($"{path}: too short to be an STL");
        }

        // A binary STL's byte length is fixed by its own count -- the spec's
        // honest signature.
        var declared = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(80, 4));
        // Binary is recognised only when the length equals exactly 84 + 50 * count; the ulong
        // arithmetic keeps a huge declared count from overflowing. Any other length falls through
        // to the ASCII reader, even if the file starts with "solid".
        if (data.Length == (long)(84 + 50 * (ulong)declared))
        {
            var outv = new double[declared * 9];
            for (var t = 0; t < (int)declared; t++)
            {
                var o = 84 + 50 * t + 12;
                for (var k = 0; k < 9; k++)
                {
                    outv[9 * t + k] = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(
                        data.AsSpan(o + 4 * k, 4));
                }
            }

            return outv;
        }

        // Otherwise read the ASCII vertices line by line -- the dialect
        // ped_grid.py's read_stl() takes, which is what this sheet is in
        // practice: the round-number grid sits on sums that do not round to a
        // float32's neighbours, so a rounded lattice snaps its own edges.
        var verts = new List<double>();
        using var rdr = new StreamReader(new MemoryStream(data), Encoding.ASCII);
        for (var raw = rdr.ReadLine(); raw is not null; raw = rdr.ReadLine())
        {
            var stripped = raw.TrimStart();
            if (!stripped.StartsWith("vertex", StringComparison.Ordinal))
            {
                continue;
            }

            var parts = stripped.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
            {
                throw new InvalidDataException($"{path}: malformed vertex line '{raw.Trim()}'");
            }

            for (var i = 1; i <= 3; i++)
            {
                verts.Add(double.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture));
            }
        }

        if (verts.Count == 0 || verts.Count % 9 != 0)
        {
            throw new InvalidDataException($"{path}: {verts.Count / 3} ascii vertices is not a whole number of triangles");
        }

        return verts.ToArray();
    }

    public static PedestrianHeightField RecoverLattice(double[] tris, double tol = 0.001)
    {
        var nVert = tris.Length / 3;

        var xs = UniqueRounded(tris, 0, nVert, tol);
        var ys = UniqueRounded(tris, 1, nVert, tol);
        // At least two distinct values per axis are needed: Diff and Median on a single value
        // would produce an empty array.
        if (xs.Length < 2 || ys.Length < 2)
        {
            throw new InvalidDataException("terrain is a single row or column of vertices, not a sheet");
        }

        var dxs = Diff(xs);
        var dys = Diff(ys);
        var dx = Median(dxs);
        var dy = Median(dys);
        // Every step must agree with the median within tol plus 0.1% of it. One missing column
        // doubles a step and fails here.
        if (!AllClose(dxs, dx, tol) || !AllClose(dys, dy, tol))
        {
            throw new InvalidDataException(
                $"terrain vertices are not on a regular lattice " +
                $"(x spacing {F3(dxs.Min())}-{F3(dxs.Max())} m, y {F3(dys.Min())}-{F3(dys.Max())} m): " +
                $"the drape needs the builder's height grid, so this sheet cannot be sampled this way");
        }

        var nx = xs.Length;
        var ny = ys.Length;
        var z = new double[nx * ny];
        Array.Fill(z, double.NaN);
        for (var t = 0; t < nVert; t++)
        {
            // Each vertex maps to its nearest lattice index from the median step. With x0 = -100
            // and dx = 4, x = 7.9996 gives (107.9996 / 4) = 26.9999, so index 27.
            var ix = (long)Math.Round((tris[3 * t] - xs[0]) / dx, MidpointRounding.ToEven);
            var iy = (long)Math.Round((tris[3 * t + 1] - ys[0]) / dy, MidpointRounding.ToEven);
            if (ix < 0 || ix >= nx || iy < 0 || iy >= ny)
            {
                // A vertex off its own lattice is not a hole to fill but a
                // sheet that was never sampled on a grid.
                throw new InvalidDataException(
                    $"terrain vertices are not on a regular lattice (a vertex falls outside the grid its own spacing implies): " +
                    $"the drape needs the builder's height grid, so this sheet cannot be sampled this way");
            }

            // A node that appears in several triangles is written several times. The last z wins,
            // which is harmless only because a shared vertex carries one height.
            z[iy * nx + ix] = tris[3 * t + 2];
        }

        // Every node must be hit. A NaN left here means a missing lattice point, and the sheet is
        // rejected rather than interpolated.
        var holes = z.Count(double.IsNaN);
        if (holes > 0)
        {
            throw new InvalidDataException($"terrain lattice has {holes} empty node(s): the sheet is not a full grid");
        }

        return new PedestrianHeightField(xs[0], ys[0], dx, dy, nx, ny, z);
    }

    public static void Covers(PedestrianHeightField hf, double half)
    {
        var xMax = hf.X0 + hf.Dx * (hf.Nx - 1);
        var yMax = hf.Y0 + hf.Dy * (hf.Ny - 1);
        // The lattice must reach to at least +/-half on both axes. Equality passes, so a terrain
        // edge exactly on the core edge is accepted.
        if (hf.X0 > -half || xMax < half || hf.Y0 > -half || yMax < half)
        {
            throw new InvalidDataException(
                $"terrain spans x {F0(hf.X0)}..{F0(xMax)}, y {F0(hf.Y0)}..{F0(yMax)} m, " +
                $"which does not cover the +/-{F0(half)} m core: this is the wrong surface " +
                $"(the mesh's ground.stl is the land-cover leftover, not the terrain sheet -- use the builder's <site>_terrain.stl)");
        }
    }

    public static double[] GridAxis(double half, double spacing)
    {
        // The cell count is 2 * half / spacing rounded to even. For half = 100 and spacing = 3,
        // 66.67 gives 67 cells, so the axis spans 201 m rather than exactly 200 m.
        var n = (int)Math.Round(2.0 * half / spacing, MidpointRounding.ToEven);
        if (n < 1)
        {
            throw new InvalidDataException($"spacing {G(spacing)} m does not fit inside a {G(2 * half)} m core");
        }

        var outv = new double[n];
        for (var k = 0; k < n; k++)
        {
            // Samples sit at cell centres, not faces. For half = 100 and spacing = 5, the first
            // point is -97.5 and the last is 97.5, with 40 points in all.
            outv[k] = -half + spacing * (k + .5);
        }

        return outv;
    }

    /// <summary>
    /// The terrain sheet, kept to the core plus a skirt.  The breathing band
    /// is taken relative to a surface in its own neighbourhood, so a skirt
    /// that reaches the core must still be in the file.
    /// </summary>
    public static double[] CropToCore(double[] tris, double half, double margin = DefaultMarginM)
    {
        // A triangle is kept only if all three vertices lie within half + margin on both axes.
        // Triangles straddling that line are dropped whole, so the kept edge is ragged by up to
        // one cell.
        var lim = half + margin;
        var keep = new List<double>();
        for (var t = 0; t < tris.Length / 9; t++)
        {
            var inside = true;
            for (var i = 0; i < 3 && inside; i++)
            {
                inside = Math.Abs(tris[9 * t + 3 * i]) <= lim && Math.Abs(tris[9 * t + 3 * i + 1]) <= lim;
            }

            if (inside)
            {
                for (var k = 0; k < 9; k++)
                {
                    keep.Add(tris[9 * t + k]);
                }
            }
        }

        return keep.ToArray();
    }

    /// <summary>
    /// Write the sheet as binary STL.  The normals are left zero; OpenFOAM
    /// recomputes them from the winding.
    /// </summary>
    public static void WriteBinaryStl(string path, double[] tris)
    {
        var nTri = tris.Length / 9;
        // Every binary STL record is 50 bytes: 12 for the normal, 36 for the vertices and 2 for
        // the attribute count. The header is 80 bytes plus a 4-byte count.
        var data = new byte[84 + 50 * nTri];
        var bytes = Encoding.ASCII.GetBytes("galredor pedestrian core sheet");
        bytes.CopyTo(data, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(80, 4), (uint)nTri);
        for (var t = 0; t < nTri; t++)
        {
            // 12 zero bytes here: the normal, recomputed from the winding.
            var o = 84 + 50 * t + 12;
            for (var k = 0; k < 9; k++)
            {
                // Coordinates narrow to float32 here. Exact lattice values may shift by float
                // rounding, which the ASCII reader avoids.
                System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(o + 4 * k, 4), (float)tris[9 * t + k]);
            }
        }

        File.WriteAllBytes(path, data);
    }

    public static string SurfaceName(double h)
    {
        // Dots are dropped and minus signs become "m", so 1.5 becomes "ped15" and -2 becomes
        // "pedm2". Note that 15 also gives "ped15", so such heights would collide.
        return "ped" + G(h).Replace(".", "").Replace("-", "m");
    }

    public static string SurfacesDict(
        IReadOnlyList<double> heights,
        string stlName = StlName,
        IReadOnlyList<string>? fields = null)
    {
        fields ??= ["U"];
        var blocks = heights.Select(h => $@"        {SurfaceName(h)}
        {{
            // {G(h)} m above grade: the unsigned distance to the terrain SHEET
            // (open, so it cannot be signed). Below the sheet there is no
            // mesh, so only the surface above it is cut.
            type            distanceSurface;
            surfaceType     triSurfaceMesh;
            file            ""{stlName}"";
            distance        {G(h)};
            signed          false;
            interpolate     true;
        }}");
        var body = $@"FoamFile
{{
    version     2.0;
    format      ascii;
    class       dictionary;
    object      {DictName};
}}
// Written by GalreDor (GalsaNex.Deploy.PedestrianGrid, a port of casebroker's
// runner/lib/ped_grid.py); ped_field.py reads the result back onto a regular
// grid, so every direction and every case share the same points.
{FunctionName}
{{
    type            surfaces;
    libs            (""libsampling.so"");
    writeControl    writeTime;
    surfaceFormat   vtk;
    interpolationScheme cellPoint;
    fields          ({string.Join(" ", fields)});
    surfaces
    (
{string.Join("\n", blocks)}
    );
}}
";
        // Line endings are normalised to LF, so the dictionary is identical whatever the
        // platform's newline is.
        return body.Replace("\r\n", "\n");
    }

    /// <summary>
    /// OpenFOAM's naming: C's %g (6 significant digits), the exponent lower-case.
    /// </summary>
    internal static string G(double v)
    {
        // G6 keeps 6 significant digits, so 1.5 becomes "1.5" and 1234567 becomes "1.23457e+06".
        // Heights that differ only past the sixth digit print the same.
        return v.ToString("G6", CultureInfo.InvariantCulture).Replace("E", "e");
    }

    static string F0(double v) => v.ToString("F0", CultureInfo.InvariantCulture);
    static string F3(double v) => v.ToString("F3", CultureInfo.InvariantCulture);

    static double[] UniqueRounded(double[] tris, int axis, int nVerts, double tol)
    {
        // Python's round() is banker's and C#'s Math.Round default agrees;
        // MidpointRounding.ToEven states that rule explicitly.
        var keys = new HashSet<long>();
        for (var i = 0; i < nVerts; i++)
        {
            // Coordinates are bucketed to multiples of tol, so vertices within about half a
            // millimetre collapse to one lattice line. Nodes that come out as different keys show
            // up as an uneven diff and fail AllClose.
            keys.Add((long)Math.Round(tris[3 * i + axis] / tol, MidpointRounding.ToEven));
        }

        return keys.OrderBy(k => k).Select(k => k * tol).ToArray();
    }

    static double[] Diff(double[] a)
    {
        var d = new double[a.Length - 1];
        for (var i = 0; i < d.Length; i++)
        {
            d[i] = a[i + 1] - a[i];
        }

        return d;
    }

    static double Median(double[] a)
    {
        var s = (double[])a.Clone();
        Array.Sort(s);
        var n = s.Length / 2;
        // For an even count this averages the two middle steps, so it may equal neither of them.
        // AllClose still bounds how far each step can stray.
        return s.Length % 2 == 1 ? s[n] : 0.5 * (s[n - 1] + s[n]);
    }

    static bool AllClose(double[] a, double b, double atol)
    {
        // np.allclose's form, with a relative tolerance of 1e-3.
        return a.All(x => Math.Abs(x - b) <= atol + 1.0e-3 * Math.Abs(b));
    }
}

/// <summary>
/// A bilinear sheet z(x, y) on a regular lattice -- the builder's terrain STL,
/// snapped back to exact grid points.
/// </summary>
public sealed record PedestrianHeightField(
    double X0,
    double Y0,
    double Dx,
    double Dy,
    int Nx,
    int Ny,
    double[] Z);
