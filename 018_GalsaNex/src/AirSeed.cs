using System;

namespace GalsaNex
{
    /// <summary>
    /// Where a seed point came from.
    /// </summary>
    public enum AirSeedOrigin
    {
        /// <summary>The user's <c>locationInMesh</c>.</summary>
        User,
        /// <summary>The centre of the room bounds.</summary>
        Centre,
        /// <summary>
        /// The point of the main air volume furthest from every surface.
        /// </summary>
        Searched,
        /// <summary>
        /// No enclosed air volume was found; the point is a guess.
        /// </summary>
        Unverified
    }

    /// <summary>
    /// The point that <c>locationInMesh</c> must be, for snappyHexMesh to keep the
    /// room's <b>interior</b>.
    /// </summary>
    public sealed class AirSeedResult
    {
        /// <summary>
        /// InMainAir is false for an unverified guess and for a user point outside the main air;
        /// the Description text explains which case applies.
        /// </summary>
        public AirSeedResult(Vec3 point, AirSeedOrigin origin, bool inMainAir, string description)
        {
            Point = point;
            Origin = origin;
            InMainAir = inMainAir;
            Description = description;
        }

        public Vec3 Point { get; }
        public AirSeedOrigin Origin { get; }
        public bool InMainAir { get; }
        public string Description { get; }
    }

    /// <summary>
    /// Chooses snappyHexMesh's locationInMesh by voxelising the room surfaces and looking for
    /// enclosed air.
    /// </summary>
    public static class AirSeed
    {
        /// <summary>
        /// Memory ceiling for the voxel grid; the cell is coarsened until the room
        /// fits within it.
        /// </summary>
        public const int MaxVoxels = 1_000_000;

        /// <summary>How far, in voxels, a seed must sit from every surface.</summary>
        public const int CentreClearance = 2;

        /// <summary>
        /// Each voxel holds exactly one of these values; Free voxels left after the outside flood
        /// are the enclosed air.
        /// </summary>
        private const byte Free = 0;
        private const byte Blocked = 1;
        private const byte Outside = 2;

        /// <summary>
        /// Find the seed for <paramref name="surfaces"/> inside <paramref name="bounds"/>.
        /// </summary>
        /// <remarks>
        /// The surfaces are voxelised, the air connected to the grid boundary is
        /// marked as outside, and the largest remaining connected air volume is the
        /// room's main air.  A user point is checked against it; otherwise the room
        /// centre is used when it has enough clearance, and failing that the point
        /// of the main air volume furthest from every surface.
        /// </remarks>
        public static AirSeedResult Find(Aabb bounds, double cellSize,
                                         System.Collections.Generic.IEnumerable<STLMesh> surfaces,
                                         Vec3? user = null)
        {
            // The centre is taken from bounds, so it is the room centre only when bounds wraps the
            // surfaces passed in.
            var centre = bounds.Center;
            var grid = Grid.Build(bounds, cellSize, surfaces);

            // A user point is returned as given even if it fails the check; the caller learns the
            // result from InMainAir and the description.
            if (user.HasValue)
            {
                var p = user.Value;
                // A null grid means the bounds were degenerate, so no user point can be confirmed.
                bool ok = grid != null && grid.InMainAir(p);
                return new AirSeedResult(p, AirSeedOrigin.User, ok,
                    ok ? $"locationInMesh {Fmt(p)} (user)"
                       : $"locationInMesh {Fmt(p)} (user) is not in the room's main air volume — it looks to be in a wall, an obstacle, outside the room or in a sealed pocket; snappyHexMesh keeps only the region around it");
            }

            // MainComponent stays -1 when every Free voxel joined the outside flood, i.e. the
            // surfaces leave no enclosed air.
            if (grid == null || grid.MainComponent < 0)
            {
                // No enclosed air volume at all; the centre is the least-bad guess.
                return new AirSeedResult(centre, AirSeedOrigin.Unverified, false,
                    $"locationInMesh {Fmt(centre)} (room centre, unverified: no enclosed air volume was found — the room surfaces may not be closed)");
            }

            // Clearance is 0 outside the main air, so a centre that sits in a wall, outside the
            // room or in a pocket also fails this test.
            if (grid.Clearance(centre) >= CentreClearance)
            {
                return new AirSeedResult(centre, AirSeedOrigin.Centre, true,
                    $"locationInMesh {Fmt(centre)} (room centre)");
            }

            // Centre is in a wall or too near one.  Search for the main air volume's
            // point with the greatest clearance, ties going to the one nearest the centre.
            int best = grid.MostOpenVoxel(centre);
            // MainComponent >= 0 here, so at least one voxel qualifies and best is never -1. The
            // jitter shifts the seed off the exact voxel centre along every axis. For example,
            // with H = 0.25 the offset from the voxel origin is (0.143, 0.135, 0.140).
            var seed = grid.VoxelOrigin(best) + grid.H * new Vec3(0.5 + Jitter.X, 0.5 + Jitter.Y, 0.5 + Jitter.Z);
            return new AirSeedResult(seed, AirSeedOrigin.Searched, true,
                $"locationInMesh {Fmt(seed)} (the room centre {Fmt(centre)} is not in open air — " +
                "moved to the point of the main air volume furthest from every surface)");
        }

        private static string Fmt(Vec3 v)
        {
            // Uses the invariant culture so decimals print with a point on every locale; 0.###
            // keeps up to three decimals, e.g. 1.23456 prints as 1.235.
            return FormattableString.Invariant($"({v.X:0.###} {v.Y:0.###} {v.Z:0.###})");
        }

        // Asymmetric offset, so the seed does not sit exactly on a voxel's centre.
        private static readonly Vec3 Jitter = new Vec3(0.0731, 0.0417, 0.0593);

        // ------------------------------------------------------------------
        // Voxel grid
        // ------------------------------------------------------------------

        private sealed class Grid
        {
            /// <summary>
            /// Voxel (i, j, k) covers [origin + i*H, origin + (i+1)*H) on each axis; _origin sits
            /// one cell below bounds.Min.
            /// </summary>
            private readonly Vec3 _origin;
            private readonly int _nx, _ny, _nz;
            private readonly byte[] _state;
            private readonly int[] _component;
            /// <summary>
            /// Filled lazily by Distances and kept afterwards; it is valid because the state and
            /// the labels no longer change once Build returns.
            /// </summary>
            private int[] _distance;

            public double H { get; }
            public int MainComponent { get; private set; } = -1;

            private Grid(Vec3 origin, double h, int nx, int ny, int nz)
            {
                _origin = origin;
                H = h;
                _nx = nx;
                _ny = ny;
                _nz = nz;
                // Build's voxel ceiling keeps nx * ny * nz at or below MaxVoxels, so the product
                // cannot overflow int.
                _state = new byte[nx * ny * nz];
                _component = new int[nx * ny * nz];
            }

            public static Grid Build(Aabb bounds, double cellSize,
                                     System.Collections.Generic.IEnumerable<STLMesh> surfaces)
            {
                var size = bounds.Size;

                // Refuse what cannot be a room: a flat face, a point, or an extent
                // with NaN in it (every comparison against NaN is false).
                if (!(size.X > 0) || !(size.Y > 0) || !(size.Z > 0))
                    return null;

                // A zero, negative or NaN cell size falls back to 0.25, because NaN > 0 is false.
                double h = cellSize > 0 ? cellSize : 0.25;

                // Coarsen rather than fail if the room would not fit in memory.
                while ((Math.Ceiling(size.X / h) + 2.0) * (Math.Ceiling(size.Y / h) + 2.0)
                       * (Math.Ceiling(size.Z / h) + 2.0) > MaxVoxels)
                {
                    // Each pass grows the cell by 10%, so the voxel count falls about 27% per
                    // pass; the final cell can be up to 10% coarser than needed.
                    h *= 1.1;
                }

                // One empty cell of margin, so the flood has somewhere to start and no
                // surface is clipped.
                int nx = (int)Math.Ceiling(size.X / h) + 2;
                int ny = (int)Math.Ceiling(size.Y / h) + 2;
                int nz = (int)Math.Ceiling(size.Z / h) + 2;

                var grid = new Grid(bounds.Min - new Vec3(h, h, h), h, nx, ny, nz);

                // Null meshes are skipped, and an empty sequence leaves the grid all Free, so it
                // all floods as outside and no main air exists.
                foreach (var surface in surfaces)
                    if (surface != null)
                        grid.Rasterise(surface);

                // The outside must be flooded before labelling, or the exterior would count as a
                // component and could win the largest-size test.
                grid.FloodOutside();
                grid.LabelComponents();
                return grid;
            }

            private int Index(int i, int j, int k)
            {
                // i varies fastest, then j, then k; VoxelOrigin and Flood use the same layout to
                // decode an index.
                return (k * _ny + j) * _nx + i;
            }

            public Vec3 VoxelOrigin(int idx)
            {
                int i = idx % _nx;
                int j = (idx / _nx) % _ny;
                int k = idx / (_nx * _ny);
                return _origin + new Vec3(i * H, j * H, k * H);
            }

            private int VoxelOf(Vec3 p)
            {
                // Floor rather than a cast, so points just below the origin map to -1 instead of
                // 0; NaN coordinates cast to an undefined int, and the range check below rejects
                // most of those.
                int i = (int)Math.Floor((p.X - _origin.X) / H);
                int j = (int)Math.Floor((p.Y - _origin.Y) / H);
                int k = (int)Math.Floor((p.Z - _origin.Z) / H);
                if (i < 0 || j < 0 || k < 0 || i >= _nx || j >= _ny || k >= _nz)
                    return -1;
                return Index(i, j, k);
            }

            public bool InMainAir(Vec3 p)
            {
                int v = VoxelOf(p);
                return MainComponent >= 0 && v >= 0 && _state[v] == Free && _component[v] == MainComponent;
            }

            /// <summary>
            /// Distance-field value at <paramref name="p"/>: the number of 26-connected
            /// steps to the nearest voxel outside the main air volume.  Zero for
            /// anything that is not in the main air volume.
            /// </summary>
            public int Clearance(Vec3 p)
            {
                int v = VoxelOf(p);
                // Because InMainAir already returns false for v < 0, the first test only saves
                // repeating the lookup.
                if (v < 0 || !InMainAir(p))
                    return 0;
                return Distances()[v];
            }

            /// <summary>
            /// The voxel of the main air volume with the greatest clearance; ties go
            /// to the one nearest <paramref name="toward"/>.
            /// </summary>
            public int MostOpenVoxel(Vec3 toward)
            {
                var d = Distances();
                int best = -1;
                int bestDist = -1;
                double bestDrift = double.MaxValue;

                for (int v = 0; v < d.Length; v++)
                {
                    // The Free check is needed because non-Free voxels keep the label -1, and
                    // Outside voxels are also non-Free.
                    if (_component[v] != MainComponent || _state[v] != Free)
                        continue;

                    var drift = (VoxelOrigin(v) + new Vec3(H / 2, H / 2, H / 2)) - toward;
                    double drift2 = Vec3.Dot(drift, drift);

                    // The strict > keeps the first voxel in index order among equal clearance and
                    // equal drift, so the result is deterministic.
                    if (d[v] > bestDist || (d[v] == bestDist && drift2 < bestDrift))
                    {
                        best = v;
                        bestDist = d[v];
                        bestDrift = drift2;
                    }
                }

                return best;
            }

            // --- construction ---------------------------------------------

            private void Rasterise(STLMesh mesh)
            {
                // The candidate range of each triangle is widened by one voxel on
                // every side; the overlap test decides which cells are blocked.
                int lo(double a, double b, double c, double origin)
                {
                    // The extra voxel on each side catches triangles that only reach a
                    // neighbouring cell through the inflated box; the clamps below keep the range
                    // inside the grid.
                    return (int)Math.Floor((Math.Min(a, Math.Min(b, c)) - origin) / H) - 1;
                }

                int hi(double a, double b, double c, double origin)
                {
                    return (int)Math.Floor((Math.Max(a, Math.Max(b, c)) - origin) / H) + 1;
                }

                // The box is inflated by a tiny epsilon so faces lying exactly on a
                // voxel boundary are caught by both neighbours.
                double half = H * 0.5 * (1.0 + 1e-6);

                foreach (var face in mesh.Faces)
                {
                    if (face == null || face.Length < 3)
                        continue;

                    // Face indices are not checked against the vertex count; only the first three
                    // indices are used, so any polygon beyond a triangle is cut down to its first
                    // triangle.
                    var a = V(mesh.Vertices[face[0]]);
                    var b = V(mesh.Vertices[face[1]]);
                    var c = V(mesh.Vertices[face[2]]);

                    int i0 = Math.Max(0, lo(a.X, b.X, c.X, _origin.X));
                    int i1 = Math.Min(_nx - 1, hi(a.X, b.X, c.X, _origin.X));
                    int j0 = Math.Max(0, lo(a.Y, b.Y, c.Y, _origin.Y));
                    int j1 = Math.Min(_ny - 1, hi(a.Y, b.Y, c.Y, _origin.Y));
                    int k0 = Math.Max(0, lo(a.Z, b.Z, c.Z, _origin.Z));
                    int k1 = Math.Min(_nz - 1, hi(a.Z, b.Z, c.Z, _origin.Z));

                    for (int k = k0; k <= k1; k++)
                        for (int j = j0; j <= j1; j++)
                            for (int i = i0; i <= i1; i++)
                            {
                                int idx = Index(i, j, k);
                                // Skipping cells that are already blocked avoids repeating the
                                // overlap test where triangles share voxels.
                                if (_state[idx] == Blocked)
                                    continue;

                                var centre = _origin + new Vec3((i + 0.5) * H, (j + 0.5) * H, (k + 0.5) * H);
                                // Only the surface shell is blocked; solid objects stay Free
                                // inside, so a closed obstacle's interior becomes its own small
                                // component.
                                if (TriangleBoxOverlap(centre, half, a, b, c))
                                    _state[idx] = Blocked;
                            }
                }
            }

            private static Vec3 V(double[] p)
            {
                return new Vec3(p[0], p[1], p[2]);
            }

            /// <summary>6-connected: diagonal contact through a wall is not a leak.</summary>
            private static readonly int[][] Face6 =
            {
                new[] { 1, 0, 0 }, new[] { -1, 0, 0 }, new[] { 0, 1, 0 },
                new[] { 0, -1, 0 }, new[] { 0, 0, 1 }, new[] { 0, 0, -1 }
            };

            /// <summary>
            /// Marks every Free voxel reachable from the grid boundary as Outside; a single gap in
            /// the surfaces lets the flood into the room.
            /// </summary>
            private void FloodOutside()
            {
                var queue = new System.Collections.Generic.Queue<int>();

                // Every boundary cell that is not a surface is outside, by the margin added in Build.
                for (int k = 0; k < _nz; k++)
                    for (int j = 0; j < _ny; j++)
                        for (int i = 0; i < _nx; i++)
                        {
                            bool boundary = i == 0 || j == 0 || k == 0 || i == _nx - 1 || j == _ny - 1 || k == _nz - 1;
                            if (!boundary)
                                continue;

                            int idx = Index(i, j, k);
                            // Boundary cells that a surface blocked stay Blocked and do not seed
                            // the flood.
                            if (_state[idx] == Free)
                            {
                                _state[idx] = Outside;
                                queue.Enqueue(idx);
                            }
                        }

                // The accept check and the visit are both run before a cell is queued, so each
                // cell is marked once and queued at most once.
                Flood(queue, idx => _state[idx] == Free, idx => _state[idx] = Outside);
            }

            private void LabelComponents()
            {
                // Fills every label with -1 first, so a negative label means not yet reached.
                for (int i = 0; i < _component.Length; i++)
                    _component[i] = -1;

                int bestSize = 0;
                int components = 0;

                for (int start = 0; start < _state.Length; start++)
                {
                    if (_state[start] != Free || _component[start] >= 0)
                        continue;

                    // comp is captured by the lambda below; a fresh local in each pass keeps each
                    // flood labelling its own component.
                    int comp = components++;
                    int size = 1;
                    _component[start] = comp;

                    var queue = new System.Collections.Generic.Queue<int>();
                    queue.Enqueue(start);
                    Flood(queue, idx => _state[idx] == Free && _component[idx] < 0, idx =>
                    {
                        _component[idx] = comp;
                        size++;
                    });

                    // The strict > means that among equal-sized components the one found first,
                    // the lowest start index, becomes the main air.
                    if (size > bestSize)
                    {
                        bestSize = size;
                        MainComponent = comp;
                    }
                }
            }

            /// <summary>
            /// Breadth-first flood over 6-connected cells that satisfy
            /// <paramref name="accept"/>.  The queue comes in already seeded with
            /// the source cells.
            /// </summary>
            private void Flood(System.Collections.Generic.Queue<int> queue,
                               Func<int, bool> accept, Action<int> visit)
            {
                while (queue.Count > 0)
                {
                    int idx = queue.Dequeue();
                    // Decodes the index in the same i-fastest layout as Index.
                    int i = idx % _nx;
                    int j = (idx / _nx) % _ny;
                    int k = idx / (_nx * _ny);

                    foreach (var n in Face6)
                    {
                        int ii = i + n[0], jj = j + n[1], kk = k + n[2];
                        // Out-of-range neighbours are skipped rather than wrapped, so a flood
                        // never crosses from one face of the grid to the opposite face.
                        if (ii < 0 || jj < 0 || kk < 0 || ii >= _nx || jj >= _ny || kk >= _nz)
                            continue;

                        int w = Index(ii, jj, kk);
                        if (!accept(w))
                            continue;

                        visit(w);
                        queue.Enqueue(w);
                    }
                }
            }

            /// <summary>
            /// 26-connected distance field inside the main air volume only.
            /// Every voxel outside the main air volume starts at zero and everything
            /// in it at int.MaxValue, then distances relax outwards over all 26
            /// neighbours.  Cached after the first call.
            /// </summary>
            private int[] Distances()
            {
                if (_distance != null)
                    return _distance;

                // This is a multi-source breadth-first search; every non-main-air voxel is a
                // source at distance 0.
                var d = new int[_state.Length];
                var queue = new System.Collections.Generic.Queue<int>();

                for (int v = 0; v < d.Length; v++)
                {
                    if (_state[v] == Free && _component[v] == MainComponent)
                    {
                        // int.MaxValue is never increased, so d[idx] + 1 only ever runs on a
                        // finite value from the queue and cannot overflow.
                        d[v] = int.MaxValue;
                    }
                    else
                    {
                        d[v] = 0;
                        // Sources include the outer margin, so a grid edge counts as a surface for
                        // clearance.
                        queue.Enqueue(v);
                    }
                }

                while (queue.Count > 0)
                {
                    int idx = queue.Dequeue();
                    int i = idx % _nx;
                    int j = (idx / _nx) % _ny;
                    int k = idx / (_nx * _ny);

                    for (int dk = -1; dk <= 1; dk++)
                        for (int dj = -1; dj <= 1; dj++)
                            for (int di = -1; di <= 1; di++)
                            {
                                int ii = i + di, jj = j + dj, kk = k + dk;
                                if (ii < 0 || jj < 0 || kk < 0 || ii >= _nx || jj >= _ny || kk >= _nz)
                                    continue;

                                int w = Index(ii, jj, kk);
                                // With all steps of cost 1, breadth-first order sets each voxel at
                                // its first improvement, which is its final value.
                                if (d[w] > d[idx] + 1)
                                {
                                    d[w] = d[idx] + 1;
                                    queue.Enqueue(w);
                                }
                            }
                }

                return _distance = d;
            }
        }

        // ------------------------------------------------------------------
        // Triangle / box overlap (Akenine-Möller)
        // ------------------------------------------------------------------

        /// <summary>
        /// True when the triangle and the axis-aligned cube of half-width
        /// <paramref name="half"/> centred on <paramref name="centre"/> overlap.
        /// Touching the boundary counts as overlapping.
        /// </summary>
        internal static bool TriangleBoxOverlap(Vec3 centre, double half, Vec3 a, Vec3 b, Vec3 c)
        {
            // Translate so the box sits on the origin.
            var v0 = a - centre;
            // Working relative to the box centre means the box is symmetric about the origin, so
            // each test only needs to compare with ±half.
            var v1 = b - centre;
            var v2 = c - centre;

            // Test 1: the bounding box of the triangle against the box.
            if (Math.Min(v0.X, Math.Min(v1.X, v2.X)) > half || Math.Max(v0.X, Math.Max(v1.X, v2.X)) < -half) return false;
            if (Math.Min(v0.Y, Math.Min(v1.Y, v2.Y)) > half || Math.Max(v0.Y, Math.Max(v1.Y, v2.Y)) < -half) return false;
            if (Math.Min(v0.Z, Math.Min(v1.Z, v2.Z)) > half || Math.Max(v0.Z, Math.Max(v1.Z, v2.Z)) < -half) return false;

            var e0 = v1 - v0;
            var e1 = v2 - v1;
            var e2 = v0 - v2;

            // Test 2: the triangle's plane against the box.
            var normal = Vec3.Cross(e0, e1);
            // The projected radius of the box onto the normal. For example, with half 0.5 and
            // normal (0, 0, 2), r = 1 and the plane must pass within |n·v0| <= 1.
            double r = half * (Math.Abs(normal.X) + Math.Abs(normal.Y) + Math.Abs(normal.Z));
            // A degenerate triangle has a zero normal; 0 > 0 is false, so it falls through to the
            // edge tests.
            if (Math.Abs(Vec3.Dot(normal, v0)) > r)
                return false;

            // Test 3: nine cross-product axes, each pairing a triangle edge with one
            // of the three box axes.
            foreach (var edge in new[] { e0, e1, e2 })
            {
                // Each axis is the cross product of a box axis with the edge; a zero edge gives a
                // zero axis, and that test always passes.
                if (!AxisOverlaps(new Vec3(0, -edge.Z, edge.Y), half, v0, v1, v2)) return false;
                if (!AxisOverlaps(new Vec3(edge.Z, 0, -edge.X), half, v0, v1, v2)) return false;
                if (!AxisOverlaps(new Vec3(-edge.Y, edge.X, 0), half, v0, v1, v2)) return false;
            }

            return true;
        }

        private static bool AxisOverlaps(Vec3 axis, double half, Vec3 v0, Vec3 v1, Vec3 v2)
        {
            double p0 = Vec3.Dot(axis, v0);
            double p1 = Vec3.Dot(axis, v1);
            double p2 = Vec3.Dot(axis, v2);

            double r = half * (Math.Abs(axis.X) + Math.Abs(axis.Y) + Math.Abs(axis.Z));

            // Returns true unless all three projections fall strictly outside [-r, r].
            return !(Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r);
        }
    }
}
