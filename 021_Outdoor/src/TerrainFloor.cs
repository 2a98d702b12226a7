using System.Globalization;
using Rhino.Geometry;

namespace Outdoor;

/// <summary>
/// Cuts a terrain mesh down to the domain's plan rectangle.
/// </summary>
internal static class TerrainFloor
{
    public readonly record struct PlanRect(Plane Plane, Interval X, Interval Y)
    {
        /// <summary>
        /// Box intervals can run high to low, so they are sorted to make Min ≤ Max for every later
        /// comparison.
        /// </summary>
        public static PlanRect Of(Box box) => new(box.Plane, Sorted(box.X), Sorted(box.Y));

        /// <summary>The rectangle's bounds in another plane.</summary>
        public PlanRect In(Plane target)
        {
            var u0 = double.MaxValue;
            var u1 = double.MinValue;
            var v0 = double.MaxValue;
            var v1 = double.MinValue;

            // Only the corners are mapped. The bounds are those of the rotated rectangle, so they
            // can be larger than the rectangle itself.
            foreach (var c in Corners(0))
            {
                var (u, v) = UV(target, c);
                u0 = Math.Min(u0, u);
                u1 = Math.Max(u1, u);
                v0 = Math.Min(v0, v);
                v1 = Math.Max(v1, v);
            }

            return new PlanRect(target, new Interval(u0, u1), new Interval(v0, v1));
        }

        /// <summary>Grown outward on every side.</summary>
        public PlanRect Grown(double by) => new(
            Plane,
            new Interval(X.Min - by, X.Max + by),
            new Interval(Y.Min - by, Y.Max + by));

        /// <summary>Whether a plan point lies in this rectangle.</summary>
        public bool Contains(double u, double v) =>
            u >= X.Min && u <= X.Max && v >= Y.Min && v <= Y.Max;

        /// <summary>The corners, at height w along the plane's normal.</summary>
        public Point3d[] Corners(double w) =>
        [
            Plane.PointAt(X.Min, Y.Min, w),
            Plane.PointAt(X.Max, Y.Min, w),
            Plane.PointAt(X.Max, Y.Max, w),
            Plane.PointAt(X.Min, Y.Max, w)
        ];

        private static Interval Sorted(Interval i) =>
            new(Math.Min(i.T0, i.T1), Math.Max(i.T0, i.T1));
    }

    /// <summary>
    /// Projects onto the plane's axes, assuming they are unit length and perpendicular. The height
    /// along the normal is dropped.
    /// </summary>
    public static (double U, double V) UV(Plane plane, Point3d p)
    {
        var offset = p - plane.Origin;

        return (offset * plane.XAxis, offset * plane.YAxis);
    }

    /// <summary>Everything under the rectangle.</summary>
    public static Mesh? Clip(Mesh mesh, PlanRect rect) => Split(mesh, rect, keepOutside: false).Inside;

    /// <summary>
    /// Cuts the mesh along the rectangle, keeping the inside and, when asked, the
    /// outside too.
    /// </summary>
    public static (Mesh? Inside, Mesh? Outside) Split(
        Mesh mesh, PlanRect rect, bool keepOutside = true)
    {
        // A null or face-less mesh yields neither part, the same as a cut that leaves nothing.
        if (mesh is null || mesh.Faces.Count == 0)
            return (null, null);

        var points = mesh.Vertices.ToPoint3dArray();
        var uv = new (double U, double V)[points.Length];

        for (var i = 0; i < points.Length; i++)
            uv[i] = UV(rect.Plane, points[i]);

        var clipper = new Clipper(points, uv, rect);
        var inside = new Builder(points);
        var outside = keepOutside ? new Builder(points) : null;

        foreach (var face in mesh.Faces)
        {
            clipper.Triangle(face.A, face.B, face.C, inside, outside);

            // A quad is split along A–C, the same diagonal that PlanIndex uses, so clipping and
            // coverage see the same triangles.
            if (face.IsQuad)
                clipper.Triangle(face.A, face.C, face.D, inside, outside);
        }

        return (inside.Build(), outside?.Build());
    }

    /// <summary>
    /// How the terrain stands over the domain. Samples the floor directly, counts
    /// the samples the terrain does not cover, and lays a flat plate at floor level
    /// under each uncovered cell for the floor to stand on.
    /// </summary>
    public static Coverage Survey(
        Mesh terrain, PlanRect domain, PlanRect refinement,
        double floorZ, double spacing, double margin, BoundingBox terrainWorldBox)
    {
        // A floor on spacing keeps a zero or negative spacing from making an unbounded number of
        // cells.
        spacing = Math.Max(spacing, 1e-3);

        // Tested with a margin: clipping keeps a face that only just reaches in, and
        // its few metres of sloping terrain would otherwise be filled as flat ground.
        var index = new PlanIndex(terrain, domain.Grown(margin), spacing);
        var plane = domain.Plane;
        var samples = 0;
        var uncovered = 0;
        Mesh? fill = null;

        // Band by band, so the plate meets the floor at exactly the refinement edge
        // rather than one cell short of it.
        double rx0 = Math.Clamp(refinement.X.Min, domain.X.Min, domain.X.Max),
               rx1 = Math.Clamp(refinement.X.Max, domain.X.Min, domain.X.Max),
               ry0 = Math.Clamp(refinement.Y.Min, domain.Y.Min, domain.Y.Max),
               ry1 = Math.Clamp(refinement.Y.Max, domain.Y.Min, domain.Y.Max);

        // The four bands tile the domain around the refinement rectangle: full-width strips below
        // and above it, then left and right strips at its height.
        var bands = new[]
        {
            (domain.X.Min, domain.X.Max, domain.Y.Min, ry0),
            (domain.X.Min, domain.X.Max, ry1, domain.Y.Max),
            (domain.X.Min, rx0, ry0, ry1),
            (rx1, domain.X.Max, ry0, ry1)
        };

        foreach (var (u0, u1, v0, v1) in bands)
        {
            foreach (var (a, b, c, d) in Cells(u0, u1, v0, v1, spacing))
            {
                samples++;

                // Each cell is tested only at its centre. The perimeter walk below samples between
                // centres.
                if (index.Covers((a + b) / 2, (c + d) / 2))
                    continue;

                uncovered++;
                fill ??= new Mesh { Vertices = { UseDoublePrecisionVertices = true } };

                // Every cell adds four vertices of its own. Compact then drops any unused ones,
                // but the vertices are not merged.
                var p00 = fill.Vertices.Add(AtFloor(plane, a, c, floorZ));
                var p10 = fill.Vertices.Add(AtFloor(plane, b, c, floorZ));
                var p11 = fill.Vertices.Add(AtFloor(plane, b, d, floorZ));
                var p01 = fill.Vertices.Add(AtFloor(plane, a, d, floorZ));

                fill.Faces.AddFace(p00, p10, p11, p01);
            }
        }

        // And the refined middle, which never becomes plate but is counted.
        foreach (var (a, b, c, d) in Cells(rx0, rx1, ry0, ry1, spacing))
        {
            samples++;

            if (!index.Covers((a + b) / 2, (c + d) / 2))
                uncovered++;
        }

        // And the boundary itself, walked at half a cell, so a ragged terrain edge
        // between cell centres is still sampled.
        foreach (var (u, v) in Perimeter(domain, spacing / 2))
        {
            samples++;

            if (!index.Covers(u, v))
                uncovered++;
        }

        fill?.Normals.ComputeNormals();
        fill?.Compact();

        // The terrain covers the domain only if every sample is covered, including the refined
        // middle and the perimeter, though only the bands get plates.
        var covered = uncovered == 0;
        var centre = (terrainWorldBox.Min.X + terrainWorldBox.Max.X) / 2;
        var centreY = (terrainWorldBox.Min.Y + terrainWorldBox.Max.Y) / 2;

        // Measured to the corners: any off-centre part of the domain sticks out past
        // the north-south span too.
        var needed = 0d;

        // The needed half-size is the largest x or y distance from the terrain box centre to any
        // domain corner, a square measure, not a radius. Corners (10, 0) and (-40, 25) about
        // centre 0 give 40.
        foreach (var c in domain.Corners(0))
            needed = Math.Max(needed, Math.Max(Math.Abs(c.X - centre), Math.Abs(c.Y - centreY)));

        // With the margin added, rounded up to the next 10 m.
        needed = Math.Ceiling((needed + margin) / 10) * 10;

        // The terrain's reach is half of its longer side, comparable with the needed half-size.
        var reach = Math.Max(
            terrainWorldBox.Max.X - terrainWorldBox.Min.X,
            terrainWorldBox.Max.Y - terrainWorldBox.Min.Y) / 2;

        return new Coverage(covered, samples, uncovered, fill, needed, reach);
    }

    /// <summary>The floor at a given point of the plane, dropped to the floor's
    /// height. The plane's own z is just where the plane happens to sit.</summary>
    private static Point3d AtFloor(Plane plane, double u, double v, double z)
    {
        var p = plane.PointAt(u, v);
        // The height is replaced, not offset. This assumes the domain plane is horizontal, as
        // world Z is used here.
        p.Z = z;
        return p;
    }

    private static IEnumerable<(double, double, double, double)> Cells(
        double u0, double u1, double v0, double v1, double spacing)
    {
        // Bands that are empty, or pinched shut by clamping when the refinement reaches the domain
        // edge, yield no cells.
        if (u1 - u0 <= 1e-9 || v1 - v0 <= 1e-9)
            yield break;

        // The 1e-9 keeps an exact multiple from gaining an extra cell. A 30 m span at 10 m spacing
        // gives 3 cells, not 4. Cells are then stretched to fit the span exactly.
        var nu = Math.Max(1, (int)Math.Ceiling((u1 - u0) / spacing - 1e-9));
        var nv = Math.Max(1, (int)Math.Ceiling((v1 - v0) / spacing - 1e-9));

        for (var j = 0; j < nv; j++)
        for (var i = 0; i < nu; i++)
            yield return (
                u0 + (u1 - u0) * i / nu,
                u0 + (u1 - u0) * (i + 1) / nu,
                v0 + (v1 - v0) * j / nv,
                v0 + (v1 - v0) * (j + 1) / nv);
    }

    /// <summary>Points along the rectangle's boundary, every step.</summary>
    private static IEnumerable<(double U, double V)> Perimeter(PlanRect rect, double step)
    {
        var nu = Math.Max(1, (int)Math.Ceiling(rect.X.Length / step));
        var nv = Math.Max(1, (int)Math.Ceiling(rect.Y.Length / step));

        for (var i = 0; i <= nu; i++)
        {
            var u = rect.X.Min + rect.X.Length * i / nu;
            yield return (u, rect.Y.Min);
            yield return (u, rect.Y.Max);
        }

        // Starts at 1 and stops before nv because the corners were already given by the loop
        // above.
        for (var i = 1; i < nv; i++)
        {
            var u = rect.Y.Min + rect.Y.Length * i / nv;
            yield return (rect.X.Min, u);
            yield return (rect.X.Max, u);
        }
    }

    public sealed record Coverage(
        bool CoversDomain, int Samples, int Uncovered, Mesh? FlatFill,
        double NeededHalfSize, double TerrainHalfSize)
    {
        public string Shortfall() =>
            string.Create(CultureInfo.InvariantCulture,
                $"The terrain does not cover the whole domain floor (" +
                $"{Uncovered} of {Samples} floor samples lie " +
                $"beyond it). Past its edge the floor is a flat plate at the terrain's lowest level, and the flow " +
                $"can pass under the terrain sheet there. ") +
            (TerrainHalfSize < NeededHalfSize
                ? string.Create(CultureInfo.InvariantCulture,
                    $"It reaches about {TerrainHalfSize:0} m from its centre; the domain needs {NeededHalfSize:0} m — " +
                    $"set Land Cover Roughness's Terrain Radius to at least {NeededHalfSize:0}, or extend the terrain.")
                : "It is large enough but does not reach part of the floor (off-centre, or with holes) — extend it under the whole domain.");
    }

    /// <summary>A vertex of a clipped polygon. EdgeA and EdgeB are the mesh vertices
    /// it comes from: the same one twice for an original vertex, the two ends of a
    /// mesh edge for a cut on that edge, and -1 for a cut with no edge of its own.</summary>
    private readonly record struct Vtx(Point3d P, double U, double V, int EdgeA, int EdgeB)
    {
        /// <summary>
        /// A cut without an edge has -1 in both fields, so the test needs the ≥ 0 check as well as
        /// equality.
        /// </summary>
        public bool IsOriginal => EdgeA >= 0 && EdgeA == EdgeB;
    }

    /// <summary>
    /// Works with signed distances from the four edges of the rectangle, positive
    /// inside. A triangle wholly on the outside of one edge goes outside whole; one
    /// with no vertex outside any edge goes inside whole. The rest are cut edge by
    /// edge, and a cut on a mesh edge is computed the same way from either side, so
    /// the pieces weld together.
    /// </summary>
    private sealed class Clipper
    {
        private readonly Point3d[] _points;
        private readonly (double U, double V)[] _uv;
        private readonly double _x0, _x1, _y0, _y1;

        private List<Vtx> _poly = new(8);
        private List<Vtx> _neg = new(8), _pos = new(8);

        public Clipper(Point3d[] points, (double U, double V)[] uv, PlanRect rect)
        {
            _points = points;
            _uv = uv;
            _x0 = rect.X.Min;
            _x1 = rect.X.Max;
            _y0 = rect.Y.Min;
            _y1 = rect.Y.Max;
        }

        // Signed distance from edge k of the rectangle, positive inside.
        private double F(int k, double u, double v) => k switch
        {
            0 => u - _x0,
            1 => _x1 - u,
            2 => v - _y0,
            _ => _y1 - v
        };

        private double F(int k, int vertex) => F(k, _uv[vertex].U, _uv[vertex].V);

        public void Triangle(
            int a, int b, int c, Builder inside, Builder? outside)
        {
            var kept = true;

            for (var k = 0; k < 4; k++)
            {
                var fa = F(k, a);
                var fb = F(k, b);
                var fc = F(k, c);

                // If all three vertices are on or outside one edge, nothing of the triangle can be
                // inside. A triangle that only touches an edge goes outside whole, not inside.
                if (fa <= 0 && fb <= 0 && fc <= 0)
                {
                    outside?.Add(Original(a), Original(b), Original(c));
                    return;
                }

                // Any vertex strictly outside some edge means the triangle must be cut. Zero still
                // counts as inside, so triangles touching the boundary stay whole.
                if (fa < 0 || fb < 0 || fc < 0)
                    kept = false;
            }

            if (kept)
            {
                inside.Add(Original(a), Original(b), Original(c));
                return;
            }

            _poly.Clear();
            _poly.Add(Original(a));
            _poly.Add(Original(b));
            _poly.Add(Original(c));

            // Stops once the polygon has collapsed below a triangle, which a cut that only touches
            // an edge can cause.
            for (var k = 0; k < 4 && _poly.Count >= 3; k++)
            {
                SplitBy(k);

                if (outside is not null && _neg.Count >= 3)
                    outside.AddPolygon(_neg);

                (_poly, _pos) = (_pos, _poly);
            }

            if (_poly.Count >= 3)
                inside.AddPolygon(_poly);
        }

        private Vtx Original(int i) => new()
        {
            P = _points[i], U = _uv[i].U, V = _uv[i].V, EdgeA = i, EdgeB = i
        };

        /// <summary>
        /// Splits a convex polygon along one edge into the part inside it and the
        /// part outside, leaving the inside part in <see cref="_pos"/>. Walk around
        /// once, adding each vertex to its side (to both when it lies on the edge)
        /// and, each time the polygon crosses the boundary, the cut point to both.
        /// </summary>
        private void SplitBy(int k)
        {
            _neg.Clear();
            _pos.Clear();

            var count = _poly.Count;

            for (var i = 0; i < count; i++)
            {
                var v = _poly[i];
                var next = _poly[(i + 1) % count];
                var fv = F(k, v.U, v.V);
                var fn = F(k, next.U, next.V);

                // A vertex with f == 0 goes to both lists, so the inside and outside pieces share
                // the boundary point.
                if (fv >= 0)
                    _pos.Add(v);

                if (fv <= 0)
                    _neg.Add(v);

                // A cut is made only on a strict sign change. A vertex exactly on the edge already
                // went to both sides above, so it is never cut twice.
                if ((fv < 0 && fn > 0) || (fv > 0 && fn < 0))
                {
                    var cut = Cut(k, v, next);

                    _pos.Add(cut);
                    _neg.Add(cut);
                }
            }
        }

        /// <summary>
        /// Where an edge crosses the boundary. When the two vertices are two ends of
        /// one mesh edge the crossing is computed from that edge's own two vertices,
        /// in that order, so the neighbouring triangle gets the identical point —
        /// which is what lets the cuts weld together rather than leave slivers.
        /// </summary>
        private Vtx Cut(int k, Vtx a, Vtx b)
        {
            // Both ends lie on one mesh edge, so the cut is taken from that edge's two vertices
            // with the lower index first. The neighbouring triangle, whose walk runs the other
            // way, then gets the same bits and the builders weld the pieces.
            if (SharedEdge(a, b, out var p, out var q))
            {
                var fp = F(k, p);
                var fq = F(k, q);
                // The ends lie on opposite sides, so fp - fq is never zero here. If fp = 2 and fq
                // = -6, t = 0.25: a quarter of the way from p to q.
                var t = fp / (fp - fq);
                var cutPoint = _points[p] + t * (_points[q] - _points[p]);

                return new Vtx
                {
                    P = cutPoint,
                    U = _uv[p].U + t * (_uv[q].U - _uv[p].U),
                    V = _uv[p].V + t * (_uv[q].V - _uv[p].V),
                    EdgeA = p,
                    EdgeB = q
                };
            }

            // A vertex the clip just added. Order it anyway: this edge is the same
            // pair of points when the other triangle meets it, and an equal fraction
            // is not the same value the other way round.
            if (b.U < a.U || (b.U == a.U && b.V < a.V))
                (a, b) = (b, a);

            var fa = F(k, a.U, a.V);
            var fb = F(k, b.U, b.V);
            var ft = fa / (fa - fb);

            return new Vtx
            {
                P = a.P + ft * (b.P - a.P),
                U = a.U + ft * (b.U - a.U),
                V = a.V + ft * (b.V - a.V),
                EdgeA = -1,
                EdgeB = -1
            };
        }

        private static bool SharedEdge(Vtx a, Vtx b, out int p, out int q)
        {
            q = p = -1;

            if (a.EdgeA < 0 || b.EdgeA < 0)
                return false;

            int lo, hi;

            // Each branch finds the one mesh edge that both polygon vertices lie on. An original
            // vertex lies on any edge that ends at it.
            if (a.IsOriginal && b.IsOriginal)
                (lo, hi) = (a.EdgeA, b.EdgeA);
            else if (a.IsOriginal && (a.EdgeA == b.EdgeA || a.EdgeA == b.EdgeB))
                (lo, hi) = (b.EdgeA, b.EdgeB);
            else if (b.IsOriginal && (b.EdgeA == a.EdgeA || b.EdgeA == a.EdgeB))
                (lo, hi) = (a.EdgeA, a.EdgeB);
            else if (a.EdgeA == b.EdgeA && a.EdgeB == b.EdgeB)
                (lo, hi) = (a.EdgeA, a.EdgeB);
            else
                return false;

            // Two cuts on different edges can share one original vertex and resolve to that vertex
            // twice. That pair is no mesh edge, so the generic cut is used instead.
            if (lo == hi)
                return false;

            if (lo > hi)
                (lo, hi) = (hi, lo);

            p = lo;
            q = hi;

            return true;
        }
    }

    private sealed class Builder
    {
        private readonly Point3d[] _source;
        private readonly int[] _map;
        private readonly Dictionary<Point3d, int> _cut = new();
        private readonly Mesh _mesh = new();

        public Builder(Point3d[] source)
        {
            _source = source;
            _map = new int[source.Length];
            Array.Fill(_map, -1);
            _mesh.Vertices.UseDoublePrecisionVertices = true;
        }

        public void Add(Vtx a, Vtx b, Vtx c)
        {
            // A cut can leave a triangle of zero area; it is dropped.
            if (Vector3d.CrossProduct(b.P - a.P, c.P - a.P).Length <= 1e-10)
                return;

            _mesh.Faces.AddFace(Index(a), Index(b), Index(c));
        }

        public void AddPolygon(List<Vtx> polygon)
        {
            // Fans from the first vertex. This is valid because every clipped piece of a triangle
            // is convex.
            for (var i = 1; i + 1 < polygon.Count; i++)
                Add(polygon[0], polygon[i], polygon[i + 1]);
        }

        private int Index(Vtx v)
        {
            if (v.IsOriginal)
            {
                // Each original mesh vertex is added at most once per builder, the first time a
                // face uses it. This keeps the original topology.
                ref var slot = ref _map[v.EdgeA];

                return slot >= 0 ? slot : slot = _mesh.Vertices.Add(_source[v.EdgeA]);
            }

            // Two triangles cutting the same boundary compute the identical point
            // (see Cut), so the shared one is found here instead of added again.
            if (!_cut.TryGetValue(v.P, out var i))
            {
                i = _mesh.Vertices.Add(v.P);
                _cut[v.P] = i;
            }

            return i;
        }

        public Mesh? Build()
        {
            // An empty result is null rather than an empty mesh, so callers test for null alone.
            if (_mesh.Faces.Count == 0)
                return null;

            _mesh.Normals.ComputeNormals();

            return _mesh;
        }
    }

    /// <summary>
    /// Grid over a plan rectangle that indexes the terrain's triangles, to find
    /// whether and how high the terrain stands over a plan point.
    /// </summary>
    internal sealed class PlanIndex
    {
        private readonly List<(double U, double V, double W)[]> _triangles = new();
        private readonly List<int>[] _cells;
        private readonly double _u0, _v0, _du, _dv;
        private readonly int _nu, _nv;

        public PlanIndex(Mesh terrain, PlanRect extent, double spacing)
        {
            // The grid is capped at 256 cells a side. A large extent on a fine spacing gets
            // coarser cells, not an oversized array.
            _nu = Math.Clamp((int)Math.Ceiling(extent.X.Length / spacing), 1, 256);
            _nv = Math.Clamp((int)Math.Ceiling(extent.Y.Length / spacing), 1, 256);
            _u0 = extent.X.Min;
            _v0 = extent.Y.Min;
            _du = extent.X.Length / _nu;
            _dv = extent.Y.Length / _nv;
            _cells = new List<int>[_nu * _nv];

            if (terrain is null || terrain.Faces.Count == 0)
                return;

            var points = terrain.Vertices.ToPoint3dArray();
            var local = new (double U, double V, double W)[points.Length];

            for (var i = 0; i < points.Length; i++)
            {
                var (u, v) = UV(extent.Plane, points[i]);
                local[i] = (u, v, (points[i] - extent.Plane.Origin) * extent.Plane.ZAxis);
            }

            foreach (var face in terrain.Faces)
            {
                Insert(local[face.A], local[face.B], local[face.C]);

                if (face.IsQuad)
                    Insert(local[face.A], local[face.C], local[face.D]);
            }
        }

        private void Insert((double U, double V, double W) a, (double U, double V, double W) b, (double U, double V, double W) c)
        {
            var area = Cross(a, b, c);

            // Triangles with no plan area, such as vertical walls, are never indexed. They cannot
            // cover a plan point.
            if (Math.Abs(area) <= 1e-12)
                return;

            var index = _triangles.Count;
            _triangles.Add(new[] { a, b, c });

            var (i0, j0) = Cell(Math.Min(a.U, Math.Min(b.U, c.U)), Math.Min(a.V, Math.Min(b.V, c.V)));
            var (i1, j1) = Cell(Math.Max(a.U, Math.Max(b.U, c.U)), Math.Max(a.V, Math.Max(b.V, c.V)));

            for (var j = j0; j <= j1; j++)
            for (var i = i0; i <= i1; i++)
                (_cells[j * _nu + i] ??= new List<int>()).Add(index);
        }

        /// <summary>
        /// Points past the extent clamp to the edge cells. A query outside the grid still looks
        /// somewhere and gets a correct answer from the triangles there.
        /// </summary>
        private (int I, int J) Cell(double u, double v) =>
            (Math.Clamp((int)Math.Floor((u - _u0) / _du), 0, _nu - 1),
             Math.Clamp((int)Math.Floor((v - _v0) / _dv), 0, _nv - 1));

        public bool Covers(double u, double v) => TryHeight(u, v, out _);

        /// <summary>
        /// Highest terrain elevation over the horizontal point (<paramref name="u"/>,
        /// <paramref name="v"/>): every triangle whose plan footprint contains it is
        /// consulted and the greatest interpolated elevation wins, so overlapping
        /// sheets answer with the upper one. False, with <paramref name="w"/> exactly
        /// <c>NegativeInfinity</c>, when no triangle covers the point.
        /// </summary>
        public bool TryHeight(double u, double v, out double w)
        {
            w = double.NegativeInfinity;

            var (i, j) = Cell(u, v);
            // Insert registered each triangle in every cell its bounds touch, so one cell holds
            // all candidates for a point.
            var cell = _cells[j * _nu + i];

            if (cell is null)
                return false;

            var hit = (U: u, V: v, W: 0d);
            var covered = false;

            foreach (var t in cell)
            {
                var triangle = _triangles[t];
                var (a, b, c) = (triangle[0], triangle[1], triangle[2]);
                var area = Cross(a, b, c);

                // Tolerance relative to the triangle's size.
                var epsilon = 1e-9 * Math.Abs(area);

                // Oriented the way the triangle is, so a point inside it shows
                // three non-negative values whatever the triangle's winding.
                var da = Cross(b, c, hit);
                var db = Cross(c, a, hit);
                var dc = Cross(a, b, hit);

                // A clockwise triangle has negative area and so negative sub-areas inside.
                // Flipping all three keeps the sign test the same for either winding.
                if (area < 0)
                    (da, db, dc) = (-da, -db, -dc);

                if (da < -epsilon || db < -epsilon || dc < -epsilon)
                    continue;

                var total = Math.Abs(area);
                // The sub-areas are barycentric weights times the area, so dividing by |area|
                // interpolates W. Where sheets overlap, the highest one is kept.
                w = Math.Max(w, (da * a.W + db * b.W + dc * c.W) / total);
                covered = true;
            }

            return covered;
        }

        private static double Cross((double U, double V, double W) a,
                                    (double U, double V, double W) b,
                                    (double U, double V, double W) c) =>
            (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
    }
}
