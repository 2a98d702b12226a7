using GalsaNex.Site.Mesh;
using GalsaNex.Site.Raster;
using GalsaNex.Site.Terrain;

namespace GalsaNex.Site.Canopy;

/// <summary>
/// Canopy porous zones from the high resolution canopy height maps: the
/// <c>alsgedi_global_v6_float</c> Cloud Optimized GeoTIFF tiles on a public S3
/// bucket. <see cref="FetchAsync"/> reads the solver domain out of each covering
/// tile through an injected <see cref="IRangeSource"/> and area-averages it onto
/// the post grid.
///
/// Columns are the structured 4 m voxel grid (504 m half-width, terrain-derived
/// bottom) with TRUNK RATIO 0.41, CANOPY THRESHOLD 2 m and MIN CROWN DEPTH
/// 1 m, turned into a watertight column STL. The report names the tallest height
/// actually measured (<see cref="CanopyReport.MaxHeightM"/>).
/// </summary>
public static class CanopyZones {
    /// <summary>Cloud Optimized GeoTIFF collection root; <c>GALREDOR_CANOPY_URL</c> points it at another server.</summary>
    public static readonly string Bucket = Environment.GetEnvironmentVariable("GALREDOR_CANOPY_URL") ?? "https://dataforgood-fb-data.s3.amazonaws.com/forests/v1/alsgedi_global_v6_float";
    public const double DomainHalfM = 504;
    public const double VoxelM = 4;
    public const double TrunkRatio = 0.41;
    public const double MinCanopyM = 2.0;
    public const double MinCrownDepthM = 1.0;

    /// <summary>Area-averaged CHM on the exact <c>n x n</c> post grid over the <c>halfM</c> box,
    /// row 0 = south, no-data and negative cells set to 0.</summary>
    public static async Task<(float[,] Chm, List<string> TilesUsed)> FetchAsync(
        SiteFrame site, double halfM, int n,
        Func<string, IRangeSource>? open = null, CancellationToken ct = default) {
        open ??= key => new HttpRangeSource($"{Bucket}/chm/{key}.tif", null, null, 4);

        var (west, south, east, north) = site.Bounds(halfM);
        // The four domain corners may fall in up to four zoom-9 tiles; Distinct collapses them to
        // one key when the whole box sits inside a single tile.
        var keys = new[] { (north, west), (north, east), (south, west), (south, east) }
            .Select(p => WebMercator.Quadkey(p.Item1, p.Item2, 9)).Distinct().ToList();

        var tiffs = new List<GeoTiff>();
        var used = new List<string>();
        try {
            foreach (var key in keys) {
                // A key is recorded as used only after its tile opens, so the report lists only
                // tiles that actually contributed data.
                try { tiffs.Add(await GeoTiff.OpenAsync(open(key), ct).ConfigureAwait(false)); used.Add(key); }
                catch (RasterNotPublishedException) { /* a tile that was never published is skipped */ }
            }
            // Missing tiles are tolerated one at a time, but if every corner's tile is absent
            // there is nothing to average, so the call fails rather than returning a flat grid.
            if (tiffs.Count == 0)
                throw new RasterNotPublishedException($"no canopy tile covers ({site.Lat:0.####}, {site.Lon:0.####})");
            var (u0, v0) = WebMercator.Forward(west, south);
            var (u1, v1) = WebMercator.Forward(east, north);
            var chm = await AreaAverage.ReadAsync(tiffs, u0, v0, u1, v1, n, n, ct).ConfigureAwait(false);
            var fixedChm = new float[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) {
                    // AreaAverage returns row 0 at the north edge; flipping rows here puts row 0
                    // at the south so the grid matches the solver frame where +y is north.
                    float v = chm[n - 1 - i, j]; // chm[0] = north
                    // No-data reads as NaN and becomes bare ground (0), and negative heights are
                    // clamped to 0, so a cell with no data never becomes a column and never lowers
                    // the tallest height.
                    fixedChm[i, j] = float.IsNaN(v) ? 0f : Math.Max(v, 0f);
                }
            return (fixedChm, used);
        } finally {
            foreach (var t in tiffs) t.Dispose();
        }
    }

    /// <summary>Build the column STL plus the measured <see cref="CanopyReport"/>.</summary>
    public static async Task<(CanopyReport Report, string? WrittenTo)> BuildAsync(
        SiteFrame site, TerrainGrid terrain, string outStl,
        Func<string, IRangeSource>? open = null, CancellationToken ct = default) {
        // 504 m half-width at 4 m voxels gives 1008 / 4 = 252 posts per side, so the grid edge
        // lands exactly on the domain edge.
        int n = (int)Math.Round(DomainHalfM * 2 / VoxelM);
        var (chm, tiles) = await FetchAsync(site, DomainHalfM, n, open, ct).ConfigureAwait(false);
        var cols = Columns(chm, terrain, DomainHalfM, VoxelM);
        var mesh = ColumnShell(cols.Mask, cols.Lo, cols.Hi, -DomainHalfM, -DomainHalfM, VoxelM);
        string? written = null;
        // An all-zero mask yields no faces, and an empty STL is not written.
        if (mesh.Faces.Count > 0) {     // a desert needs no crown interior in the hull
            mesh.WriteBinaryStl(outStl, "canopy");
            written = outStl;
        } else if (File.Exists(outStl)) {   // a regenerated delivery must not keep a stale crown
            File.Delete(outStl);
        }
        return (new CanopyReport {
            Columns = cols.Count, Triangles = mesh.Faces.Count,
            CrownVolumeM3 = cols.VolumeM3, FracCanopyColumns = (double)cols.Count / ((long)n * n),
            VoxelM = VoxelM, TrunkRatio = TrunkRatio, MinCanopyM = MinCanopyM,
            MaxHeightM = cols.TallestM, Tiles = tiles,
        }, written);
    }

    /// <summary>Coverage result: the porous columns, their bottom/top z (m) on the solver
    /// frame, and the running volume / tallest height ledger.</summary>
    public sealed record CanopyColumns(bool[,] Mask, double[,] Lo, double[,] Hi, int Count,
        double VolumeM3, float TallestM, double HalfM, double VoxelM) {
        /// <summary>True when the voxel containing (x, y) is a porous column.</summary>
        public bool CoversPoint(double x, double y) {
            // Floor, rather than a cast, keeps points just below -HalfM out of cell 0, so they
            // fail the bounds check and do not count as covered.
            int col = (int)Math.Floor((x + HalfM) / VoxelM);
            int row = (int)Math.Floor((y + HalfM) / VoxelM);
            return row >= 0 && col >= 0 && row < Mask.GetLength(0) && col < Mask.GetLength(1) && Mask[row, col];
        }
    }

    // CHM rides the solver DEM frame: +y north, row0 = south
    public static CanopyColumns Columns(float[,] chm, TerrainGrid terrain, double halfM, double voxelM) {
        int n = chm.GetLength(0);
        var mask = new bool[n, n];
        var lo = new double[n, n];
        var hi = new double[n, n];
        int count = 0;
        double vol = 0;
        float tallest = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++) {
                float c = chm[i, j];
                // The tallest height is taken before the threshold test, so it reports the highest
                // measured height even when no cell qualifies as a column.
                tallest = Math.Max(tallest, c);
                // Cell centres are offset by half a voxel. For example, with half-width 504 and
                // voxel 4, cell 0 is centred at -502 and cell 251 at +502.
                double v = -halfM + (i + 0.5) * voxelM, u = -halfM + (j + 0.5) * voxelM;
                // The terrain is sampled at the node at or after the cell centre, clamped to the
                // last node so centres beyond the terrain grid still read the edge height.
                float zTerrain = terrain.Z[
                    Math.Min(terrain.NodeAtOrAfter(v), terrain.N - 1),
                    Math.Min(terrain.NodeAtOrAfter(u), terrain.N - 1)];
                hi[i, j] = zTerrain + c;
                // The crown starts at 41% of the tree height above the ground. For a 10 m tree on
                // 100 m terrain, the crown runs from 104.1 to 110.
                lo[i, j] = zTerrain + TrunkRatio * c;
                // The crown depth is 0.59 times the height, so the 1 m minimum needs about 1.7 m
                // of height. The 2 m height threshold is therefore the test that actually decides.
                mask[i, j] = c >= MinCanopyM && hi[i, j] - lo[i, j] >= MinCrownDepthM;
                if (mask[i, j]) {
                    count++;
                    vol += (hi[i, j] - lo[i, j]) * voxelM * voxelM;     // running volume ledger
                }
            }
        return new CanopyColumns(mask, lo, hi, count, vol, tallest, halfM, voxelM);
    }

    /// <summary>Split the mask into 4-connected clusters, one column shell per cluster.
    /// Returned per cluster: the mesh plus the column count and that cluster's
    /// highest column top z in metres.</summary>
    public static List<(TriMesh Mesh, int Columns, double MaxHeightM)> Clusters(CanopyColumns cols) {
        bool[,] mask = cols.Mask;
        int n = mask.GetLength(0);
        int k = mask.GetLength(1);
        var label = new int[n, k];
        var out_ = new List<(TriMesh, int, double)>();
        var stack = new Stack<(int, int)>();
        int next = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < k; j++) {
                if (!mask[i, j] || label[i, j] != 0) continue;
                next++;
                var cells = new List<(int, int)>();
                int iLo = n, iHi = 0, jLo = k, jHi = 0, cellCount = 0;
                // A cell is labelled when it is pushed, not when it is popped, so a cell reachable
                // from two neighbours is queued only once.
                label[i, j] = next;
                stack.Push((i, j));
                while (stack.Count > 0) {
                    var (ci, cj) = stack.Pop();
                    cells.Add((ci, cj));
                    cellCount++;
                    if (ci < iLo) iLo = ci;
                    if (ci > iHi) iHi = ci;
                    if (cj < jLo) jLo = cj;
                    if (cj > jHi) jHi = cj;
                    foreach (var (di, dj) in new[] { (0, 1), (0, -1), (1, 0), (-1, 0) }) {
                        int ii = ci + di, jj = cj + dj;
                        if (ii < 0 || jj < 0 || ii >= n || jj >= k || !mask[ii, jj] || label[ii, jj] != 0) continue;
                        label[ii, jj] = next;
                        stack.Push((ii, jj));
                    }
                }
                int i0 = iLo, i1 = iHi, j0 = jLo, j1 = jHi;
                var sub = new bool[i1 - i0 + 1, j1 - j0 + 1];
                var subLo = new double[i1 - i0 + 1, j1 - j0 + 1];
                var subHi = new double[i1 - i0 + 1, j1 - j0 + 1];
                // Starts at MinValue so the first cell sets the maximum; a cluster always has at
                // least its seed cell.
                double maxHi = double.MinValue;
                foreach (var (ci, cj) in cells) {
                    sub[ci - i0, cj - j0] = true;
                    subLo[ci - i0, cj - j0] = cols.Lo[ci, cj];
                    subHi[ci - i0, cj - j0] = cols.Hi[ci, cj];
                    maxHi = Math.Max(maxHi, cols.Hi[ci, cj]);
                }
                var mesh = ColumnShell(sub, subLo, subHi,
                    -cols.HalfM + j0 * cols.VoxelM, -cols.HalfM + i0 * cols.VoxelM, cols.VoxelM);
                out_.Add((mesh, cellCount, maxHi));  // count + highest column top z (m)
            }
        return out_;
    }

    /// <summary>Water-tight axis-aligned column prisms, outward faces CCW.</summary>
    public static TriMesh ColumnShell(bool[,] mask, double[,] zlo, double[,] zhi,
                                      double x0, double y0, double step) {
        var mesh = new TriMesh();
        int rows = mask.GetLength(0), cols = mask.GetLength(1);
        for (int i = 0; i < rows; i++)
            for (int j = 0; j < cols; j++) {
                if (!mask[i, j]) continue;
                double x = x0 + j * step, x2 = x + step, y = y0 + i * step, y2 = y + step;
                double lo = zlo[i, j], hi = zhi[i, j];
                Quad(mesh, (x, y, hi), (x2, y, hi), (x2, y2, hi), (x, y2, hi));   // top (+z)
                Quad(mesh, (x, y, lo), (x, y2, lo), (x2, y2, lo), (x2, y, lo));   // bottom (-z)
                foreach (var (dr, dc) in new[] { (0, 1), (0, -1), (1, 0), (-1, 0) }) {
                    int r = i + dr, q = j + dc;
                    var spans = new List<(double, double)>();
                    if (r >= 0 && r < rows && q >= 0 && q < cols && mask[r, q]) {
                        double nlo = zlo[r, q], nhi = zhi[r, q];
                        // When a neighbour's span overlaps this one, only the parts above and
                        // below the overlap are exposed. Shared wall area is omitted, so two
                        // touching prisms do not leave internal faces.
                        if (nhi <= lo || nlo >= hi) {
                            spans.Add((lo, hi));         // disjoint spans (a hole
                        } else {                         // between two crowns) get
                            if (nlo > lo) spans.Add((lo, nlo)); // their own closed wall,
                            if (nhi < hi) spans.Add((nhi, hi)); // never a zero-thick one
                        }
                    } else {
                        spans.Add((lo, hi));             // open edge / desert
                    }
                    foreach (var (bz, tz) in spans) {
                        // This skips spans of zero or negative height that come from equal or
                        // inverted bounds.
                        if (tz - bz <= 0) continue;
                        // The vertex order is chosen so each side wall's normal points away from
                        // this cell, toward the neighbour in that direction.
                        if (dc == 1) Quad(mesh, (x2, y, bz), (x2, y2, bz), (x2, y2, tz), (x2, y, tz));
                        else if (dc == -1) Quad(mesh, (x, y, bz), (x, y, tz), (x, y2, tz), (x, y2, bz));
                        else if (dr == 1) Quad(mesh, (x, y2, bz), (x, y2, tz), (x2, y2, tz), (x2, y2, bz));
                        else Quad(mesh, (x, y, bz), (x2, y, bz), (x2, y, tz), (x, y, tz));
                    }
                }
            }
        return mesh;
    }

    private static void Quad(TriMesh m, (double X, double Y, double Z) p0, (double X, double Y, double Z) p1,
                             (double X, double Y, double Z) p2, (double X, double Y, double Z) p3) {
        int b = m.Add(p0.X, p0.Y, p0.Z);
        m.Add(p1.X, p1.Y, p1.Z);
        m.Add(p2.X, p2.Y, p2.Z);
        m.Add(p3.X, p3.Y, p3.Z);
        // The quad is split along its p0 to p2 diagonal, so both triangles keep the winding order
        // of the four points.
        m.Faces.Add((b, b + 1, b + 2));
        m.Faces.Add((b, b + 2, b + 3));
    }
}

/// <summary>Self-contained Eq.1 params per vegetation class, serialized into the JSON.
/// <see cref="Provenance"/> states where the class came from.</summary>
public sealed record VegetationClass(string Label, double Lad, double Cd, string Note) {
    [System.Text.Json.Serialization.JsonPropertyName("label")] public string Label { get; init; } = Label;
    [System.Text.Json.Serialization.JsonPropertyName("lad")] public double Lad { get; init; } = Lad;
    [System.Text.Json.Serialization.JsonPropertyName("cd")] public double Cd { get; init; } = Cd;
    [System.Text.Json.Serialization.JsonPropertyName("note")] public string Note { get; init; } = Note;
    [System.Text.Json.Serialization.JsonPropertyName("source")] public string Source => "galredor-vegetation-library";
    [System.Text.Json.Serialization.JsonPropertyName("provenance")] public string Provenance => "latitude-band default";

    /// <summary>Latitude-band default: tropical below 23.5°, temperate below 55°,
    /// boreal conifer above.</summary>
    public static VegetationClass ForLatitude(double lat) {
        double a = Math.Abs(lat);
        // The boundaries are strict: exactly 23.5° falls in the temperate class and exactly 55° in
        // the conifer class, and the absolute value makes southern latitudes mirror northern ones.
        return a < 23.5 ? new("Ficus (banyan)", 1.5, 0.25, "tropical evergreen broadleaf (latitude default)")
             : a < 55 ? new("Deciduous tree", 1.2, 0.2, "temperate/subtropical broadleaf, in leaf (latitude default)")
             :          new("Conifer", 2.5, 0.25, "boreal conifer (latitude default)");
    }
}
