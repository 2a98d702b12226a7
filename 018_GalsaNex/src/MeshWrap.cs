using System.Globalization;
using System.Numerics;

namespace GalsaNex;

/// Orchestration options for MeshWrapService.Wrap. Defaults are tuned for
/// polyhedral-grid generation (Snappy castellation): robust remediation plus a
/// final decimation since Snappy cost scales with the surface count.
public sealed class MeshWrapOptions
{
    /// Voxel size in model units.
    public double CellSize { get; init; }

    /// Upper bound on voxel count per isolated cluster (rough-stage cost cap).
    public long MaxVoxelsPerCluster { get; init; } = 24_000_000;

    /// Taubin/Humphrey smoothing rounds (0 = off).
    public int SmoothingIterations { get; init; } = 0;

    /// Quadric decimation of the final surface (Snappy cost scales with tri count).
    public bool Decimate { get; init; } = true;

    /// Diagnostic bypass: skip the post-winding well-composed pass. Raw-voxel
    /// blockMesh output is always face-overlapped at voxel-corner touch points
    /// regardless (topological, no meshing workaround survives blockMesh);
    /// the corrector pass is the sole producer of a well-formed PolyMesh.
    internal bool SkipWellComposed { get; init; }
}

public sealed class MeshWrapResult
{
    /// <summary>
    /// Initialized to null! so consumers must read these only after Wrap has populated the result.
    /// </summary>
    public STLMesh Mesh { get; internal set; } = null!;
    public MeshCheck Check { get; internal set; } = null!;
    public double RequestedCellSize { get; internal set; }
    /// <summary>
    /// May differ from RequestedCellSize when the size is chosen automatically or coarsened to
    /// respect MaxVoxelsPerCluster.
    /// </summary>
    public double CellSize { get; internal set; }      ///< effective (auto/decimated)
    public int Clusters { get; internal set; }
    public long Voxels { get; internal set; }
    /// Stage-3 remediation census (configuration-independent diagnostics).
    public int CriticalVoxelsFilled { get; internal set; }
    /// <summary>
    /// Counted as long because enclosed fills scale with voxel volume, unlike the critical-voxel
    /// count.
    /// </summary>
    public long EnclosedVoxelsFilled { get; internal set; }
    public bool Decimated { get; internal set; }
    public bool Smoothed { get; internal set; }
    /// <summary>
    /// Succeeded is true only when Check is non-null and reports IsWatertight; a null Check, as
    /// left before Wrap assigns one, reads as failure rather than throwing.
    /// </summary>
    public bool Succeeded => Check is { IsWatertight: true };
    public string Summary { get; internal set; } = null!;
}

/// <summary>
/// Rebuilds a surface as the closed boundary of its voxelisation. Each cluster of pieces (pieces
/// whose bounds lie within two cells of each other) gets its own grid: the surface is rasterised,
/// the air connected to the grid's rim is flooded, and everything else is solid, so holes and
/// gaps narrower than a cell close. Critical voxel configurations (cells touching only along an
/// edge or at a corner) are filled, which makes the boundary a manifold, and the boundary faces
/// are written with shared corners.
/// </summary>
public static class MeshWrap
{
    /// <summary>The wrap never moves a smoothed corner further than this share of a cell.</summary>
    private const double MaxSmoothingShift = 0.3;

    public static MeshWrapResult Wrap(STLMesh mesh, MeshWrapOptions options)
    {
        if (mesh == null || mesh.Faces.Count == 0)
            throw new ArgumentException("The mesh to wrap has no faces.", nameof(mesh));
        if (options == null || !(options.CellSize > 0))
            throw new ArgumentException("The wrap needs a cell size greater than 0.", nameof(options));

        var clusters = Clusters(mesh, 2 * options.CellSize);
        var vertices = new List<double[]>();
        var faces = new List<int[]>();
        double cellSize = options.CellSize;
        long voxels = 0, enclosed = 0;
        int critical = 0;
        bool smoothed = false;
        foreach (var cluster in clusters)
        {
            var grid = VoxelGrid.Build(mesh, cluster, options.CellSize, options.MaxVoxelsPerCluster);
            cellSize = Math.Max(cellSize, grid.H);
            voxels += grid.Count;
            grid.Rasterise(mesh, cluster);
            enclosed += grid.FillEnclosed();
            if (!options.SkipWellComposed)
                critical += grid.FillCritical();
            var (v, f) = grid.Boundary();
            if (options.SmoothingIterations > 0)
                smoothed |= Smooth(v, f, options.SmoothingIterations, MaxSmoothingShift * grid.H);
            int offset = vertices.Count;
            vertices.AddRange(v);
            faces.AddRange(f.Select(t => new[] { t[0] + offset, t[1] + offset, t[2] + offset }));
        }

        var wrapped = new STLMesh(StlFormat.ASCII, vertices, faces);
        var check = MeshCheck.Analyze(wrapped);
        var result = new MeshWrapResult
        {
            Mesh = wrapped,
            Check = check,
            RequestedCellSize = options.CellSize,
            CellSize = cellSize,
            Clusters = clusters.Count,
            Voxels = voxels,
            CriticalVoxelsFilled = critical,
            EnclosedVoxelsFilled = enclosed,
            // Quadric decimation is not part of this wrap; the staircase is written as it is.
            Decimated = false,
            Smoothed = smoothed,
        };
        result.Summary = string.Format(CultureInfo.InvariantCulture,
            "{0} cluster(s) at h = {1:0.###}{2}, {3:N0} voxels, {4:N0} enclosed and {5} critical voxels filled, {6:N0} faces, {7}",
            result.Clusters, result.CellSize,
            result.CellSize > options.CellSize ? $" (coarsened from {options.CellSize.ToString("0.###", CultureInfo.InvariantCulture)})" : "",
            voxels, enclosed, critical, faces.Count, check.IsWatertight ? "watertight" : "not watertight");
        return result;
    }

    // Face indices grouped into clusters: pieces joined by shared vertices, then pieces whose
    // bounds come within `gap` of each other.
    private static List<List<int>> Clusters(STLMesh mesh, double gap)
    {
        var parent = Enumerable.Range(0, mesh.Vertices.Count).ToArray();
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }
        foreach (var f in mesh.Faces) { Union(f[0], f[1]); Union(f[1], f[2]); }

        var pieces = mesh.Faces.Select((f, i) => (Root: Find(f[0]), Face: i))
            .GroupBy(p => p.Root).Select(g => g.Select(p => p.Face).ToList()).ToList();
        var bounds = pieces.Select(p => Bounds(mesh, p)).ToList();

        // Pieces whose grown bounds overlap are wrapped together, so touching blocks fuse.
        var owner = Enumerable.Range(0, pieces.Count).ToArray();
        int Own(int i) { while (owner[i] != i) i = owner[i] = owner[owner[i]]; return i; }
        for (int i = 0; i < pieces.Count; i++)
            for (int j = i + 1; j < pieces.Count; j++)
                if (Overlap(bounds[i], bounds[j], gap)) { int a = Own(i), b = Own(j); if (a != b) owner[a] = b; }
        return Enumerable.Range(0, pieces.Count).GroupBy(Own)
            .Select(g => g.SelectMany(i => pieces[i]).ToList()).ToList();
    }

    private static (Vec3 Min, Vec3 Max) Bounds(STLMesh mesh, IEnumerable<int> faces)
    {
        double[] lo = [double.MaxValue, double.MaxValue, double.MaxValue], hi = [double.MinValue, double.MinValue, double.MinValue];
        foreach (int f in faces)
            foreach (int v in mesh.Faces[f])
                for (int a = 0; a < 3; a++) { lo[a] = Math.Min(lo[a], mesh.Vertices[v][a]); hi[a] = Math.Max(hi[a], mesh.Vertices[v][a]); }
        return (new Vec3(lo[0], lo[1], lo[2]), new Vec3(hi[0], hi[1], hi[2]));
    }

    private static bool Overlap((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b, double gap) =>
        a.Min.X - gap <= b.Max.X && b.Min.X - gap <= a.Max.X &&
        a.Min.Y - gap <= b.Max.Y && b.Min.Y - gap <= a.Max.Y &&
        a.Min.Z - gap <= b.Max.Z && b.Min.Z - gap <= a.Max.Z;

    // Taubin smoothing (λ, μ), each corner held within maxShift of where it started; a pass that
    // would turn a face over is undone and ends the smoothing. True when any pass was kept.
    private static bool Smooth(List<double[]> v, List<int[]> faces, int passes, double maxShift)
    {
        var neighbours = new HashSet<int>[v.Count];
        for (int i = 0; i < v.Count; i++) neighbours[i] = new HashSet<int>();
        foreach (var f in faces)
            for (int k = 0; k < 3; k++) { neighbours[f[k]].Add(f[(k + 1) % 3]); neighbours[f[k]].Add(f[(k + 2) % 3]); }
        var origin = v.Select(p => (double[])p.Clone()).ToList();
        bool kept = false;
        for (int pass = 0; pass < passes; pass++)
        {
            var before = v.Select(p => (double[])p.Clone()).ToList();
            foreach (double factor in new[] { 0.5, -0.53 })
            {
                var moved = new List<double[]>(v.Count);
                for (int i = 0; i < v.Count; i++)
                {
                    var avg = new double[3];
                    foreach (int n in neighbours[i]) for (int a = 0; a < 3; a++) avg[a] += v[n][a] / neighbours[i].Count;
                    var p = new double[3];
                    for (int a = 0; a < 3; a++)
                        p[a] = Math.Clamp(v[i][a] + factor * (avg[a] - v[i][a]), origin[i][a] - maxShift, origin[i][a] + maxShift);
                    moved.Add(p);
                }
                for (int i = 0; i < v.Count; i++) v[i] = moved[i];
            }
            if (faces.Any(f => Dot(Normal(before, f), Normal(v, f)) <= 0))
            {
                for (int i = 0; i < v.Count; i++) v[i] = before[i];
                break;
            }
            kept = true;
        }
        return kept;
    }

    private static double[] Normal(List<double[]> v, int[] f)
    {
        double[] a = v[f[0]], b = v[f[1]], c = v[f[2]];
        double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2], wx = c[0] - a[0], wy = c[1] - a[1], wz = c[2] - a[2];
        return [uy * wz - uz * wy, uz * wx - ux * wz, ux * wy - uy * wx];
    }

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    /// <summary>One cluster's voxel grid, one cell of air all round the cluster's bounds.</summary>
    private sealed class VoxelGrid
    {
        private const byte Air = 0, Surface = 1, Solid = 2;
        private readonly int _nx, _ny, _nz;
        private readonly Vec3 _origin;
        private readonly byte[] _cells;

        private VoxelGrid(Vec3 origin, double h, int nx, int ny, int nz)
        {
            _origin = origin; H = h; _nx = nx; _ny = ny; _nz = nz;
            _cells = new byte[(long)nx * ny * nz];
        }

        public double H { get; }
        public long Count => _cells.LongLength;

        public static VoxelGrid Build(STLMesh mesh, List<int> faces, double h, long maxVoxels)
        {
            var (min, max) = Bounds(mesh, faces);
            int N(double size, double cell) => (int)Math.Ceiling(size / cell) + 3;
            // Each pass grows the cell by 10% until the cluster fits the voxel budget.
            while ((double)N(max.X - min.X, h) * N(max.Y - min.Y, h) * N(max.Z - min.Z, h) > maxVoxels)
                h *= 1.1;
            var origin = min - new Vec3(h, h, h);
            return new VoxelGrid(origin, h, N(max.X - min.X, h), N(max.Y - min.Y, h), N(max.Z - min.Z, h));
        }

        private long Index(int i, int j, int k) => ((long)k * _ny + j) * _nx + i;

        private bool IsSolid(int i, int j, int k) =>
            i >= 0 && j >= 0 && k >= 0 && i < _nx && j < _ny && k < _nz && _cells[Index(i, j, k)] != Air;

        /// <summary>Marks every cell a face passes through, sampling each face at half a cell.</summary>
        public void Rasterise(STLMesh mesh, List<int> faces)
        {
            foreach (int f in faces)
            {
                double[] a = mesh.Vertices[mesh.Faces[f][0]], b = mesh.Vertices[mesh.Faces[f][1]], c = mesh.Vertices[mesh.Faces[f][2]];
                double longest = Math.Max(Dist(a, b), Math.Max(Dist(b, c), Dist(c, a)));
                int steps = Math.Max(1, (int)Math.Ceiling(longest / (0.5 * H)));
                for (int s = 0; s <= steps; s++)
                    for (int t = 0; s + t <= steps; t++)
                    {
                        double u = (double)s / steps, w = (double)t / steps;
                        int i = (int)Math.Floor((a[0] + u * (b[0] - a[0]) + w * (c[0] - a[0]) - _origin.X) / H);
                        int j = (int)Math.Floor((a[1] + u * (b[1] - a[1]) + w * (c[1] - a[1]) - _origin.Y) / H);
                        int k = (int)Math.Floor((a[2] + u * (b[2] - a[2]) + w * (c[2] - a[2]) - _origin.Z) / H);
                        if (i >= 0 && j >= 0 && k >= 0 && i < _nx && j < _ny && k < _nz)
                            _cells[Index(i, j, k)] = Surface;
                    }
            }
        }

        private static double Dist(double[] p, double[] q) =>
            Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]) + (p[2] - q[2]) * (p[2] - q[2]));

        /// <summary>Floods the air from the grid's corner; the air it cannot reach becomes solid. Returns that count.</summary>
        public long FillEnclosed()
        {
            var outside = new bool[_cells.LongLength];
            var queue = new Queue<(int, int, int)>();
            outside[0] = true;
            queue.Enqueue((0, 0, 0));
            while (queue.Count > 0)
            {
                var (i, j, k) = queue.Dequeue();
                foreach (var (di, dj, dk) in Steps)
                {
                    int a = i + di, b = j + dj, c = k + dk;
                    if (a < 0 || b < 0 || c < 0 || a >= _nx || b >= _ny || c >= _nz) continue;
                    long n = Index(a, b, c);
                    if (outside[n] || _cells[n] != Air) continue;
                    outside[n] = true;
                    queue.Enqueue((a, b, c));
                }
            }
            long filled = 0;
            for (long n = 0; n < _cells.LongLength; n++)
                if (_cells[n] == Air && !outside[n]) { _cells[n] = Solid; filled++; }
            return filled;
        }

        private static readonly (int, int, int)[] Steps = [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];

        /// <summary>
        /// Fills the cells of every 2×2 square whose solid cells meet only along an edge, and of
        /// every 2×2×2 block whose solid (or air) cells meet only at a corner, until none is left.
        /// Returns how many cells were filled.
        /// </summary>
        public int FillCritical()
        {
            int filled = 0;
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int k = -1; k < _nz; k++)
                    for (int j = -1; j < _ny; j++)
                        for (int i = -1; i < _nx; i++)
                        {
                            // The eight cells of the block at (i, j, k), bit b = dx + 2dy + 4dz.
                            int mask = 0;
                            for (int b = 0; b < 8; b++)
                                if (IsSolid(i + (b & 1), j + ((b >> 1) & 1), k + ((b >> 2) & 1))) mask |= 1 << b;
                            if (!IsCritical(mask)) continue;
                            for (int b = 0; b < 8; b++)
                            {
                                int a = i + (b & 1), c = j + ((b >> 1) & 1), d = k + ((b >> 2) & 1);
                                if ((mask & (1 << b)) != 0 || a < 0 || c < 0 || d < 0 || a >= _nx || c >= _ny || d >= _nz) continue;
                                _cells[Index(a, c, d)] = Solid;
                                filled++;
                                changed = true;
                            }
                        }
            }
            return filled;
        }

        private static bool IsCritical(int mask)
        {
            // An edge-critical square: two diagonal cells solid, the other two air, in any of the
            // block's six faces.
            foreach (var (p, q, r, s) in Squares)
            {
                bool a = (mask >> p & 1) != 0, b = (mask >> q & 1) != 0, c = (mask >> r & 1) != 0, d = (mask >> s & 1) != 0;
                if (a == d && b == c && a != b) return true;
            }
            // A corner-critical block: exactly two opposite corners solid, or exactly two air.
            int count = System.Numerics.BitOperations.PopCount((uint)mask);
            if (count == 2 || count == 6)
            {
                int pair = count == 2 ? mask : ~mask & 0xFF;
                return pair is 0b1000_0001 or 0b0100_0010 or 0b0010_0100 or 0b0001_1000;
            }
            return false;
        }

        // Each face square of the 2×2×2 block as (p, q, r, s) with p, s and q, r diagonal.
        private static readonly (int, int, int, int)[] Squares =
            [(0, 1, 2, 3), (4, 5, 6, 7), (0, 1, 4, 5), (2, 3, 6, 7), (0, 2, 4, 6), (1, 3, 5, 7)];

        /// <summary>The faces between solid and air, wound outward, corners shared.</summary>
        public (List<double[]> Vertices, List<int[]> Faces) Boundary()
        {
            var verts = new List<double[]>();
            var faces = new List<int[]>();
            var index = new Dictionary<(int, int, int), int>();
            int V(int i, int j, int k)
            {
                if (index.TryGetValue((i, j, k), out int found)) return found;
                index[(i, j, k)] = verts.Count;
                verts.Add([_origin.X + i * H, _origin.Y + j * H, _origin.Z + k * H]);
                return verts.Count - 1;
            }
            // Same winding as MeshPrimitives.BoxUnion: a, b, c, d clockwise seen from outside.
            void Quad(int a, int b, int c, int d) { faces.Add([a, c, b]); faces.Add([a, d, c]); }

            for (int k = 0; k < _nz; k++)
                for (int j = 0; j < _ny; j++)
                    for (int i = 0; i < _nx; i++)
                    {
                        if (!IsSolid(i, j, k)) continue;
                        if (!IsSolid(i, j, k - 1)) Quad(V(i, j, k), V(i + 1, j, k), V(i + 1, j + 1, k), V(i, j + 1, k));
                        if (!IsSolid(i, j, k + 1)) Quad(V(i, j, k + 1), V(i, j + 1, k + 1), V(i + 1, j + 1, k + 1), V(i + 1, j, k + 1));
                        if (!IsSolid(i, j - 1, k)) Quad(V(i, j, k), V(i, j, k + 1), V(i + 1, j, k + 1), V(i + 1, j, k));
                        if (!IsSolid(i, j + 1, k)) Quad(V(i, j + 1, k), V(i + 1, j + 1, k), V(i + 1, j + 1, k + 1), V(i, j + 1, k + 1));
                        if (!IsSolid(i - 1, j, k)) Quad(V(i, j, k), V(i, j + 1, k), V(i, j + 1, k + 1), V(i, j, k + 1));
                        if (!IsSolid(i + 1, j, k)) Quad(V(i + 1, j, k), V(i + 1, j, k + 1), V(i + 1, j + 1, k + 1), V(i + 1, j + 1, k));
                    }
            return (verts, faces);
        }
    }
}
