using System.Buffers.Binary;

namespace GalsaNex;

/// <summary>
/// Places building roofs on the planes of a cell layer, measured from the city floor (z = Z0),
/// so a roof's height is an exact number of layers and no roof sits partway through a mesh cell.
/// </summary>
public static class RoofLayerAlignment
{
    /// <summary>A layer's thickness at a level: the background cell size halved level by level.</summary>
    public static double LayerThickness(double backgroundCellHeight, int level)
        => backgroundCellHeight / Math.Pow(2, Math.Max(0, level));

    /// <summary>The roof plane nearest a height.</summary>
    public static double NearestPlane(double z, double z0, double layer)
        => z0 + Math.Round((z - z0) / layer, MidpointRounding.AwayFromZero) * layer;

    /// <summary>
    /// Aligns a building-roof STL from disk to another. An empty source is a valid model with
    /// nothing in it, so it is passed through untouched rather than rejected — refusing the run
    /// because a study has no buildings would make such a case unrunnable.
    /// </summary>
    public static Report AlignFile(string inputStl, string outputStl, double z0, double layer,
        Func<double, double, double>? groundAt = null)
    {
        if (!HasFacets(inputStl))
        {
            // When the input and output are the same path, the copy is skipped, because the file
            // is already in place.
            if (!string.Equals(Path.GetFullPath(inputStl), Path.GetFullPath(outputStl), StringComparison.Ordinal))
                File.Copy(inputStl, outputStl, overwrite: true);
            // Every count and shift is zero, while the layer thickness is still reported.
            return new Report(0, 0, 0, 0, 0, 0, 0, layer);
        }
        var (aligned, report) = RoofLayerAlignment.Align(Deploy.PedestrianGrid.ReadStl(inputStl), z0, layer, groundAt);
        RoofLayerAlignment.WriteBinaryStl(outputStl, aligned);
        return report;
    }

    /// <summary>
    /// A real ASCII STL is text, but a BINARY one may legitimately contain the bytes "vertex"
    /// inside triangle data — so the check is structural: the binary layout announces itself in
    /// its own header and is exactly 50 bytes a triangle long.
    /// </summary>
    private static bool HasFacets(string path)
    {
        long length = new FileInfo(path).Length;
        if (length >= 84)
        {
            using var fs = File.OpenRead(path);
            var head = new byte[84];
            fs.ReadExactly(head);
            // The triangle count sits at bytes 80–83, little-endian, directly after the 80-byte
            // header.
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(80, 4));
            // A file whose length matches the announced count is taken as binary, e.g. 3 triangles
            // give 234 bytes; any other length falls through to the text check.
            if (length == 84 + 50L * count) return count > 0;
        }
        // An ASCII STL with no facet in it declares "solid" but only ever writes "endsolid".
        return File.ReadAllText(path).Contains("vertex", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Aligns a flat triangle list (nine doubles per triangle: x, y, z of each corner).
    ///
    /// Corners at identical positions are welded, and every facet joins its corners into one
    /// component, so each building is handled as a whole. A horizontal facet marks a roof level
    /// of its building; each level moves to its nearest plane, raised further where a ground
    /// lookup shows it would stand less than half a layer (or its full height) above the ground.
    /// A building is left as it is when two of its levels would share a plane or a level would
    /// reach its base.
    /// </summary>
    public static (double[] Triangles, Report Report) Align(double[] triangles, double z0, double layer,
        Func<double, double, double>? groundAt = null)
    {
        if (triangles is null) throw new ArgumentNullException(nameof(triangles));
        // The negated comparison also rejects NaN, which would otherwise pass a plain "layer <= 0"
        // test.
        if (!(layer > 0) || double.IsInfinity(layer)) throw new ArgumentOutOfRangeException(nameof(layer), "the layer thickness must be positive");
        if (triangles.Length % 9 != 0) throw new ArgumentException("not a whole number of triangles", nameof(triangles));

        var weld = new Dictionary<(double X, double Y, double Z), int>();
        var faceNode = new int[triangles.Length / 3];
        var pos = new List<(double X, double Y, double Z)>();
        for (int i = 0; i < faceNode.Length; i++)
        {
            var p = (triangles[3 * i], triangles[3 * i + 1], triangles[3 * i + 2]);
            // Welding is by exact coordinate equality, so corners that differ by rounding stay
            // separate nodes and can split a building into several components.
            if (!weld.TryGetValue(p, out int n)) { n = pos.Count; weld[p] = n; pos.Add(p); }
            faceNode[i] = n;
        }

        int[] parent = Enumerable.Range(0, pos.Count).ToArray();
        // Path halving, where each visited node is pointed at its grandparent, keeps later lookups
        // short.
        int root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }

        // Every facet joins its three corners into one component.
        for (int t = 0; t < faceNode.Length / 3; t++)
        {
            int ra = root(faceNode[3 * t]), rb = root(faceNode[3 * t + 1]), rc = root(faceNode[3 * t + 2]);
            // rc is looked up again after rb is attached, because rb may have been rc's root.
            parent[rb] = ra; parent[root(rc)] = root(ra);
        }

        var nodesByRoot = new Dictionary<int, List<int>>();
        for (int n = 0; n < pos.Count; n++)
        {
            int r = root(n);
            if (!nodesByRoot.TryGetValue(r, out var g)) nodesByRoot[r] = g = new List<int>();
            g.Add(n);
        }

        var roofNodes = new Dictionary<int, List<double>>();
        for (int t = 0; t < faceNode.Length / 3; t++)
        {
            (double X, double Y, double Z) a = pos[faceNode[3 * t]], b = pos[faceNode[3 * t + 1]], c = pos[faceNode[3 * t + 2]];
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx, len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Only facets whose unit normal points up within about 2.6 degrees of vertical count
            // as roofs; degenerate and downward-facing facets are ignored.
            if (len <= 1e-12 || nz / len < 0.999) continue;
            // A horizontal facet marks a roof level of its component.
            int g = root(faceNode[3 * t]);
            if (!roofNodes.TryGetValue(g, out var list)) roofNodes[g] = list = new List<double>();
            // Levels within 0.1 mm of each other are merged, and the first corner's z stands for
            // the whole facet.
            if (!list.Any(z => Math.Abs(z - a.Z) < 1e-4)) list.Add(a.Z);
        }

        double[] targetZ = pos.Select(v => v.Z).ToArray();
        int roofs = 0, moved = 0, raisedByVoid = 0, skippedJumpy = 0;
        var shifts = new List<double>();
        foreach (var (g, nodes) in nodesByRoot)
        {
            if (!roofNodes.TryGetValue(g, out var jumps)) continue;
            double bottom = nodes.Min(i => pos[i].Z);
            var plan = new List<(double From, double To, bool Raised)>();
            foreach (double zr in jumps.OrderBy(v => v))
            {
                double grid = NearestPlane(zr, z0, layer);
                bool raised = false;
                if (groundAt is not null)
                {
                    // Ground is sampled under the corners at this level, and the median keeps a
                    // single odd lookup from moving the whole roof.
                    double ground = Median(nodes.Where(i => Math.Abs(pos[i].Z - zr) < 1e-4).Select(i => groundAt(pos[i].X, pos[i].Y)).Where(g => !double.IsNaN(g)));
                    if (!double.IsNaN(ground) && zr > ground)
                    {
                        double allowance = Math.Min(zr - ground, layer / 2);
                        // The roof is raised one layer at a time until its clearance above ground
                        // is at least half a layer, or its original height if that is smaller.
                        while (grid - ground < allowance - 1e-9) { grid += layer; raised = true; }
                    }
                }
                plan.Add((zr, grid, raised));
            }
            // Two levels on one plane, or a level on the building's base, would collapse the
            // building: it is left as it is.
            var planned = plan.Select(p => p.To).ToList();
            // Distinct with a tolerance comparer groups any plans that lie within 0.1 mm of each
            // other.
            if (planned.Count != planned.Distinct(new ToleranceComparer(1e-4)).Count()
                || plan.Any(p => p.To <= bottom + 1e-4))
            {
                skippedJumpy++;
                continue;
            }
            foreach (var (from, to, raised) in plan)
            {
                roofs++;
                shifts.Add(Math.Abs(to - from));
                // Roofs that already lie on a plane are counted in Roofs and in the shift average
                // but not in Moved.
                if (Math.Abs(to - from) > 1e-9) moved++;
                if (raised) raisedByVoid++;
                foreach (int i in nodes)
                    if (Math.Abs(pos[i].Z - from) < 1e-4) targetZ[i] = to;
            }
        }

        // Only z values are replaced; x and y are copied unchanged from the input.
        var output = (double[])triangles.Clone();
        for (int i = 0; i < faceNode.Length; i++) output[3 * i + 2] = targetZ[faceNode[i]];

        var report = new Report(Buildings: nodesByRoot.Count, Roofs: roofs, Moved: moved,
            Raised: raisedByVoid, Skipped: skippedJumpy,
            MeanShiftM: shifts.Count > 0 ? shifts.Average() : 0,
            MaxShiftM: shifts.Count > 0 ? shifts.Max() : 0,
            LayerM: layer);
        return (output, report);
    }

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        if (sorted.Length == 0) return double.NaN;
        return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2;
    }

    public sealed record Report(int Buildings, int Roofs, int Moved, int Raised, int Skipped,
        double MeanShiftM, double MaxShiftM, double LayerM);

    private sealed class ToleranceComparer : IEqualityComparer<double>
    {
        private readonly double _tol;
        public ToleranceComparer(double tol) => _tol = tol;
        public bool Equals(double a, double b) => Math.Abs(a - b) < _tol;
        /// <summary>
        /// A constant hash sends every value to one bucket, so equality under the tolerance decides
        /// alone; the approximate equality is not transitive, so bucketing by value could split
        /// near-equal pairs.
        /// </summary>
        public int GetHashCode(double v) => 0;
    }

    /// <summary>
    /// Writes triangles back out as a binary STL. Facet normals are recomputed from the geometry
    /// so a shifted roof is never accompanied by a stale normal that contradicts its own corners.
    /// </summary>
    public static void WriteBinaryStl(string path, double[] tris, string header = "galredor buildings, roofs on cell layers")
    {
        int n = tris.Length / 9;
        var bytes = new byte[84 + 50 * n];
        // The header is cut to 79 characters, so its ASCII bytes stay inside the 80-byte header
        // field.
        var head = System.Text.Encoding.ASCII.GetBytes(header.Length > 79 ? header[..79] : header);
        head.CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(80, 4), (uint)n);
        for (int i = 0; i < n; i++)
        {
            int b = 84 + 50 * i;
            double ux = tris[9*i+3]-tris[9*i], uy = tris[9*i+4]-tris[9*i+1], uz = tris[9*i+5]-tris[9*i+2];
            double vx = tris[9*i+6]-tris[9*i], vy = tris[9*i+7]-tris[9*i+1], vz = tris[9*i+8]-tris[9*i+2];
            double nx = uy*vz-uz*vy, ny = uz*vx-ux*vz, nz = ux*vy-uy*vx;
            double len = Math.Sqrt(nx*nx+ny*ny+nz*nz);
            // A degenerate triangle keeps a zero normal instead of dividing by zero.
            if (len > 0) { nx/=len; ny/=len; nz/=len; }
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(b, 4), (float)nx);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(b+4, 4), (float)ny);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(b+8, 4), (float)nz);
            for (int v = 0; v < 9; v++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(b+12+4*v, 4), (float)tris[9*i+v]);
        }
        string tmp = path + ".part";
        // Writing to a side file and then moving it over the target means a failed write never
        // leaves a truncated STL at the output path.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }
}
