using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace Outdoor;

/// <summary>
/// Splits a site mesh into sub-meshes along plan regions.
/// A face belongs to the first region whose plan area contains its face
/// centre; regions are tried in their order. Faces which belong to none go
/// to the remainder. Whole faces are moved, each part keeps only the
/// vertices its own faces use.
/// </summary>
internal static class TerrainZoneSplitter
{
    /// <summary>
    /// Result of a partition: one mesh per region (null when the region
    /// contains no face), the leftover mesh (null when every face belongs to
    /// some region), and the owner of every face — in range
    /// <c>[0, Zones.Length)</c> or <c>-1</c> for a remainder face.
    /// </summary>
    public sealed record TerrainPartition(
        Mesh[] Zones,
        Mesh? Remainder,
        int[] FaceOwner);

    /// <summary>
    /// Plan outline of <paramref name="mesh"/> — the (X, Y) ring of every
    /// naked-edge loop with at least three points and a non-degenerate extent
    /// in both X and Y.
    /// </summary>
    internal static List<IReadOnlyList<(double X, double Y)>> PlanLoops(Mesh? mesh)
    {
        List<IReadOnlyList<(double X, double Y)>> rings = [];
        if (mesh is null || mesh.Faces.Count == 0)
        {
            return rings;
        }
        Polyline[]? boundaries = mesh.GetNakedEdges();
        if (boundaries is null)
        {
            return rings;
        }
        foreach (Polyline boundary in boundaries)
        {
            if (boundary is null || boundary.Count < 3)
            {
                continue;
            }
            List<(double, double)> ring = new(boundary.Count);
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (Point3d point in boundary)
            {
                ring.Add((point.X, point.Y));
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
            // Rings that collapse to a line or a point in plan have no area and are skipped.
            if (maxX - minX >= 1e-9 && maxY - minY >= 1e-9)
            {
                rings.Add(ring);
            }
        }
        return rings;
    }

    /// <summary>
    /// Splits <paramref name="terrain"/> along the <paramref name="rings"/>
    /// in the plan of <paramref name="anchor"/>. A null ring becomes an empty
    /// region. A face contained by two rings goes to the lower index.
    /// Vertex normals are carried over when the source has them.
    /// </summary>
    public static TerrainPartition Partition(
        Mesh terrain,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> rings,
        Plane anchor)
    {
        rings ??= [];
        PlanRegion[] regions = new PlanRegion[rings.Count];
        for (int i = 0; i < rings.Count; i++)
        {
            regions[i] = rings[i] is null
                ? PlanRegion.Empty
                : PlanRegion.FromLoops([rings[i]]);
        }
        return PartitionRegions(terrain, regions, anchor);
    }

    /// <summary>
    /// Splits <paramref name="terrain"/> along the <paramref name="regions"/>
    /// in plan, each face centre taken in <paramref name="anchor"/>'s frame —
    /// X along its XAxis, Y along its YAxis.
    /// </summary>
    internal static TerrainPartition PartitionRegions(
        Mesh terrain,
        IReadOnlyList<PlanRegion> regions,
        Plane anchor)
    {
        regions ??= [];
        if (terrain is null || terrain.Faces.Count == 0)
        {
            // With no faces the owner array is empty and every zone is null, matching the
            // partition contract.
            return new TerrainPartition(new Mesh[regions.Count], null, []);
        }

        int count = terrain.Faces.Count;
        int[] owner = new int[count];
        int[] counts = new int[regions.Count + 1];
        for (int f = 0; f < count; f++)
        {
            // Projecting the offset onto the axes gives plane coordinates only for orthonormal
            // axes, which a Plane keeps.
            Vector3d offset = terrain.Faces.GetFaceCenter(f) - anchor.Origin;
            double u = offset * anchor.XAxis;
            double v = offset * anchor.YAxis;
            int region = -1;
            // The first matching region wins, so overlapping regions give their shared faces to
            // the lower index.
            for (int i = 0; i < regions.Count; i++)
            {
                PlanRegion outline = regions[i];
                // The box is a cheap cull before the exact containment test.
                if (outline is null || u < outline.MinX || u > outline.MaxX
                    || v < outline.MinY || v > outline.MaxY
                    || !outline.Contains(u, v))
                {
                    continue;
                }
                region = i;
                break;
            }
            owner[f] = region;
            // The slot past the last region counts remainder faces, so counts has one more entry
            // than regions.
            counts[region < 0 ? regions.Count : region]++;
        }

        SubmeshBuilder builder = new(terrain, owner);
        Mesh[] zones = new Mesh[regions.Count];
        for (int i = 0; i < regions.Count; i++)
        {
            if (counts[i] > 0)
            {
                zones[i] = builder.Build(i, counts[i]);
            }
        }
        Mesh? remainder = counts[regions.Count] > 0
            ? builder.Build(-1, counts[regions.Count])
            : null;
        return new TerrainPartition(zones, remainder, owner);
    }

    /// <summary>
    /// Splits <paramref name="terrain"/> among the <paramref name="zones"/>
    /// in world XY. Each zone is cut by its own
    /// <see cref="OutdoorGroundZone.PartitionRegion"/>, or else by the region
    /// derived from it. Zones that receive faces are returned with the split
    /// mesh, their footprint and the region used; zones that receive none are
    /// counted as dropped.
    /// </summary>
    public static (List<OutdoorGroundZone> Zones, Mesh? Remainder, int Dropped) ApplyToTerrain(
        Mesh terrain,
        IReadOnlyList<OutdoorGroundZone> zones)
    {
        List<OutdoorGroundZone> source = new(zones?.Count ?? 0);
        if (zones is not null)
        {
            source.AddRange(zones.Where(z => z is not null));
        }
        if (terrain is null || terrain.Faces.Count == 0 || source.Count == 0)
        {
            // The input terrain comes back whole as the remainder, with the non-null zones
            // unchanged and none dropped.
            return (source, terrain, 0);
        }

        // Outlines keep the order of source, so index i of the split matches zone i.
        List<PlanRegion> outlines = source
            .Select(z => z.PartitionRegion ?? RegionOf(z))
            .ToList();
        TerrainPartition split = PartitionRegions(terrain, outlines, Plane.WorldXY);
        List<OutdoorGroundZone> result = new(source.Count);
        int dropped = 0;
        for (int i = 0; i < source.Count; i++)
        {
            OutdoorGroundZone zone = source[i];
            Mesh? mesh = split.Zones[i];
            if (mesh is null)
            {
                dropped++;
                continue;
            }
            result.Add(new OutdoorGroundZone(mesh, zone.Z0, zone.Name, zone.RefinementLevel)
            {
                FootprintXY = zone.FootprintXY,
                PartitionRegion = outlines[i],
            });
        }
        return (result, split.Remainder, dropped);
    }

    /// <summary>
    /// The zone's cut region: its <see cref="OutdoorGroundZone.FootprintXY"/>
    /// when that has more than three points, otherwise the plan area of the
    /// zone's own geometry.
    /// </summary>
    static PlanRegion RegionOf(OutdoorGroundZone zone)
    {
        IReadOnlyList<(double X, double Y)>? footprint = zone.FootprintXY;
        // A closed ring repeats its first point, so more than three points means at least a
        // triangle.
        return footprint is not null && footprint.Count > 3
            ? PlanRegion.FromLoops([zone.FootprintXY!])
            : PlanRegion.FromMesh(zone.Geometry);
    }

    /// <summary>
    /// Splits <paramref name="floor"/> into the faces whose centre lies inside
    /// the XY projection of <paramref name="outline"/> and the rest. An empty
    /// floor gives two nulls; an outline with fewer than four points leaves
    /// the whole floor as the inside part.
    /// </summary>
    public static (Mesh? Inside, Mesh? Outside) SplitByPlanOutline(Mesh floor, Polyline outline)
    {
        if (floor is null || floor.Faces.Count == 0)
        {
            return (null, null);
        }
        // Four points is the smallest closed triangle, its first point repeated.
        if (outline is null || outline.Count < 4)
        {
            return (floor, null);
        }

        List<(double X, double Y)> ring = outline.Select(p => (p.X, p.Y)).ToList();
        int count = floor.Faces.Count;
        int[] owner = new int[count];
        int insideCount = 0;
        for (int f = 0; f < count; f++)
        {
            Point3d center = floor.Faces.GetFaceCenter(f);
            if (IsInside(center.X, center.Y, ring))
            {
                owner[f] = 0;
                insideCount++;
            }
            else
            {
                owner[f] = -1;
            }
        }
        SubmeshBuilder builder = new(floor, owner);
        Mesh? inside = insideCount > 0 ? builder.Build(0, insideCount) : null;
        // Any face not inside goes to the outside part, so both parts together hold every face
        // exactly once.
        Mesh? outside = insideCount < count ? builder.Build(-1, count - insideCount) : null;
        return (inside, outside);
    }

    /// <summary>
    /// True when the <paramref name="mesh"/> has any face centre inside the plan
    /// <paramref name="outline"/>, by the crossing test.
    /// </summary>
    public static bool AnyFaceInside(Mesh? mesh, Polyline? outline)
    {
        if (mesh is null || outline is null || outline.Count < 4)
        {
            return false;
        }
        List<(double X, double Y)> ring = outline.Select(p => (p.X, p.Y)).ToList();
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            Point3d center = mesh.Faces.GetFaceCenter(f);
            if (IsInside(center.X, center.Y, ring))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A plan area the partition tests face centres against: either a set of
    /// loops combined by the crossing rule, or the plan triangles of a mesh.
    /// </summary>
    internal sealed class PlanRegion
    {
        // A point this close to a triangle edge counts as on it.
        const double EdgeTolerance = 1e-9;

        readonly IReadOnlyList<IReadOnlyList<(double X, double Y)>>? _loops;
        readonly Triangle[]? _triangles;
        readonly TriangleGrid? _grid;

        PlanRegion(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>>? loops,
            Triangle[]? triangles)
        {
            _loops = loops;
            _triangles = triangles;

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            if (loops is not null)
            {
                foreach (IReadOnlyList<(double X, double Y)> loop in loops)
                {
                    foreach ((double x, double y) in loop)
                    {
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    }
                }
            }
            if (triangles is not null)
            {
                foreach (Triangle t in triangles)
                {
                    minX = Math.Min(minX, t.MinX); maxX = Math.Max(maxX, t.MaxX);
                    minY = Math.Min(minY, t.MinY); maxY = Math.Max(maxY, t.MaxY);
                }
            }
            // With no points the minimum stays above the maximum, which marks the region as empty.
            if (minX > maxX)
            {
                // An empty region contains no point, its range culls them all.
                MinX = MinY = double.MaxValue;
                MaxX = MaxY = double.MinValue;
                return;
            }
            // The culling box is widened by a small margin so boundary hits
            // are not lost to floating point.
            MinX = minX - BoxMargin;
            MinY = minY - BoxMargin;
            MaxX = maxX + BoxMargin;
            MaxY = maxY + BoxMargin;

            // Many triangles are bucketed on a grid; few are walked directly.
            if (triangles is not null && triangles.Length > GridBeyond)
            {
                // The grid uses the unwidened extent; points in the margin are clamped into edge
                // cells.
                _grid = new TriangleGrid(triangles, minX, minY, maxX, maxY);
            }
        }

        const double BoxMargin = 1e-6;
        const int GridBeyond = 16;
        const int GridLimit = 256;

        /// <summary>
        /// A mesh triangle kept only for its plan area. Points on an edge,
        /// within <see cref="EdgeTolerance"/>, count as inside.
        /// </summary>
        readonly struct Triangle
        {
            readonly double _ax, _ay, _bx, _by, _cx, _cy;

            // Orientation sign divided by the edge length, per edge.
            readonly double _sab, _sbc, _sca;

            Triangle(Point3d a, Point3d b, Point3d c, double area2)
            {
                (_ax, _ay) = (a.X, a.Y);
                (_bx, _by) = (b.X, b.Y);
                (_cx, _cy) = (c.X, c.Y);
                // The sign of the doubled area is the winding; folding it into the per-edge
                // factors lets Contains test both windings the same way.
                double sign = area2 > 0 ? 1 : -1;
                _sab = sign / Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                _sbc = sign / Math.Sqrt((c.X - b.X) * (c.X - b.X) + (c.Y - b.Y) * (c.Y - b.Y));
                _sca = sign / Math.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
                MinX = Math.Min(a.X, Math.Min(b.X, c.X));
                MaxX = Math.Max(a.X, Math.Max(b.X, c.X));
                MinY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                MaxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
            }

            public double MinX { get; }
            public double MinY { get; }
            public double MaxX { get; }
            public double MaxY { get; }

            /// <summary>
            /// Adds the plan triangle (a, b, c) unless its doubled plan area is
            /// below <see cref="EdgeTolerance"/>.
            /// </summary>
            public static void TryAdd(List<Triangle> list, Point3d a, Point3d b, Point3d c)
            {
                double area2 = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                // Near-zero-area triangles would divide by a tiny edge length or have no inside,
                // so they are dropped; a face seen edge-on in plan adds nothing.
                if (Math.Abs(area2) >= EdgeTolerance)
                {
                    list.Add(new Triangle(a, b, c, area2));
                }
            }

            /// <summary>
            /// True when (u, v) is inside or within tolerance of every edge.
            /// </summary>
            public bool Contains(double u, double v)
            {
                if (u < MinX - EdgeTolerance || u > MaxX + EdgeTolerance
                    || v < MinY - EdgeTolerance || v > MaxY + EdgeTolerance)
                {
                    return false;
                }
                // Each cross product is the signed distance times the edge length; multiplying by
                // the sign over the length gives the true distance with inside positive for either
                // winding, so the tolerance is in plan units.
                return (((_bx - _ax) * (v - _ay) - (_by - _ay) * (u - _ax)) * _sab >= -EdgeTolerance)
                    && (((_cx - _bx) * (v - _by) - (_cy - _by) * (u - _bx)) * _sbc >= -EdgeTolerance)
                    && (((_ax - _cx) * (v - _cy) - (_ay - _cy) * (u - _cx)) * _sca >= -EdgeTolerance);
            }
        }

        /// <summary>
        /// Triangles bucketed on a uniform grid over the plan bounding box; a
        /// triangle is booked onto every cell of its own bounding box, so a
        /// cell query hands over every triangle the point can be inside.
        /// </summary>
        sealed class TriangleGrid
        {
            readonly double _x0, _y0, _cellX, _cellY;
            readonly int _n;
            readonly List<int>[] _buckets;

            public TriangleGrid(Triangle[] triangles, double minX, double minY, double maxX, double maxY)
            {
                // About one cell per triangle in each direction: 100 triangles give a 10 by 10
                // grid. The side is capped at GridLimit, so at most 65,536 buckets.
                _n = Math.Clamp((int)Math.Ceiling(Math.Sqrt(triangles.Length)), 1, GridLimit);
                _x0 = minX; _y0 = minY;
                // The floor on the cell size avoids a division by zero when the extent is flat in
                // one direction.
                _cellX = Math.Max((maxX - minX) / _n, EdgeTolerance);
                _cellY = Math.Max((maxY - minY) / _n, EdgeTolerance);
                _buckets = new List<int>[_n * _n];
                for (int i = 0; i < triangles.Length; i++)
                {
                    Triangle t = triangles[i];
                    // Booking each triangle over its box widened by the tolerance keeps points on
                    // an edge from falling into a cell that lacks it.
                    int c0 = Cell(t.MinX - EdgeTolerance, _x0, _cellX);
                    int c1 = Cell(t.MaxX + EdgeTolerance, _x0, _cellX);
                    int r0 = Cell(t.MinY - EdgeTolerance, _y0, _cellY);
                    int r1 = Cell(t.MaxY + EdgeTolerance, _y0, _cellY);
                    for (int row = r0; row <= r1; row++)
                    {
                        for (int col = c0; col <= c1; col++)
                        {
                            (_buckets[row * _n + col] ??= new()).Add(i);
                        }
                    }
                }
            }

            int Cell(double value, double origin, double size)
            {
                // Clamping sends points just outside the box, within BoxMargin, to the edge cells
                // instead of past the bucket array.
                return Math.Clamp((int)Math.Floor((value - origin) / size), 0, _n - 1);
            }

            public bool Contains(Triangle[] triangles, double u, double v)
            {
                // A null bucket means no triangle's box touches this cell.
                List<int>? bucket = _buckets[Cell(v, _y0, _cellY) * _n + Cell(u, _x0, _cellX)];
                if (bucket is null)
                {
                    return false;
                }
                foreach (int index in bucket)
                {
                    if (triangles[index].Contains(u, v))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        /// <summary>
        /// A region that contains no point.
        /// </summary>
        public static readonly PlanRegion Empty = new(null, null);

        /// <summary>
        /// A plan area from rings combined by the crossing rule: a point is
        /// inside when an odd number of rings contain it. Null rings are
        /// skipped; no ring at all gives <see cref="Empty"/>.
        /// </summary>
        public static PlanRegion FromLoops(IEnumerable<IReadOnlyList<(double X, double Y)>>? loops)
        {
            // Null rings are filtered out, so an outer null list and a list of nulls both give
            // Empty.
            IReadOnlyList<(double X, double Y)>[] kept = (loops
                ?.Where(l => l is not null))?.ToArray()
                ?? [];
            return kept.Length == 0 ? Empty : new PlanRegion(kept, null);
        }

        /// <summary>
        /// The plan area covered by a mesh's faces, as plan triangles. A mesh
        /// without faces, without plan boundary loops or with only degenerate
        /// triangles gives <see cref="Empty"/>.
        /// </summary>
        public static PlanRegion FromMesh(Mesh? mesh)
        {
            // A mesh whose naked edges give no usable plan ring is treated as having no plan area,
            // even if its faces have one.
            if (mesh is null || mesh.Faces.Count == 0 || PlanLoops(mesh).Count == 0)
            {
                return Empty;
            }

            // Twice the face count covers the worst case of every face being a quad.
            List<Triangle> queued = new(mesh.Faces.Count * 2);
            MeshVertexList vertices = mesh.Vertices;
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                MeshFace face = mesh.Faces[f];
                Point3d a = vertices.Point3dAt(face.A);
                Point3d b = vertices.Point3dAt(face.B);
                Point3d c = vertices.Point3dAt(face.C);
                Triangle.TryAdd(queued, a, b, c);
                if (face.IsQuad)
                {
                    // A quad a, b, c, d is split along the a to c diagonal into (a, b, c) and (a,
                    // c, d).
                    Triangle.TryAdd(queued, a, c, vertices.Point3dAt(face.D));
                }
            }
            return queued.Count == 0 ? Empty : new PlanRegion(null, queued.ToArray());
        }

        /// <summary>
        /// True when (u, v) lies in the region: inside an odd number of loops,
        /// or inside any of the triangles.
        /// </summary>
        public bool Contains(double u, double v)
        {
            if (_loops is not null)
            {
                // Each ring containing the point flips the flag, so a ring inside another cuts a
                // hole: inside two gives outside, inside three gives inside.
                bool crossings = false;
                foreach (IReadOnlyList<(double X, double Y)> loop in _loops)
                {
                    if (IsInside(u, v, loop))
                    {
                        crossings = !crossings;
                    }
                }
                return crossings;
            }

            if (_triangles is null)
            {
                return false;
            }

            if (_grid is not null)
            {
                return _grid.Contains(_triangles, u, v);
            }

            foreach (Triangle triangle in _triangles)
            {
                if (triangle.Contains(u, v))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Builds the sub-mesh of the faces owned by one owner number and
    /// compacts its vertices. Vertex normals are carried over when the source
    /// has one per vertex, otherwise they are computed.
    /// </summary>
    sealed class SubmeshBuilder
    {
        readonly int[] _owner;
        readonly int[] _faces;

        readonly bool _doubles;
        readonly Point3d[] _points;
        readonly Point3f[] _floats;
        readonly Vector3f[] _normals;

        // Reused across builds: a vertex is marked by the current generation
        // instead of clearing a source-sized table each time.
        readonly int[] _stamp;
        readonly int[] _map;
        int _generation;

        public SubmeshBuilder(Mesh source, int[] owner)
        {
            _owner = owner;
            _faces = source.Faces.ToIntArray(false);
            _doubles = source.Vertices.UseDoublePrecisionVertices;
            if (_doubles)
            {
                _points = source.Vertices.ToPoint3dArray();
            }
            else
            {
                _floats = source.Vertices.ToPoint3fArray();
            }

            // Normals are kept only when there is one per vertex.
            if (source.Normals.Count == source.Vertices.Count && source.Normals.Count > 0)
            {
                float[] raw = source.Normals.ToFloatArray();
                // The flat float array holds x, y, z per normal, so three floats make one vector.
                _normals = new Vector3f[raw.Length / 3];
                for (int v = 0; v < _normals.Length; v++)
                {
                    _normals[v] = new Vector3f(raw[3 * v], raw[3 * v + 1], raw[3 * v + 2]);
                }
            }
            _stamp = new int[source.Vertices.Count];
            _map = new int[source.Vertices.Count];
        }

        /// <summary>
        /// The faces with the owner number <paramref name="which"/>, in the
        /// source mesh order.
        /// </summary>
        public Mesh Build(int which, int faceCount)
        {
            // Bumping the generation makes every earlier stamp stale at once; _stamp starts at
            // zero, so the first build uses generation 1 and no vertex counts as already seen.
            int generation = ++_generation;
            List<int> vertices = new();
            for (int f = 0; f < _owner.Length; f++)
            {
                if (_owner[f] != which)
                {
                    continue;
                }
                for (int k = 0; k < 4; k++)
                {
                    // Faces come from ToIntArray(false), four indices per face, with a triangle
                    // repeating its third index as the fourth; the stamp check keeps that repeat
                    // from being listed twice.
                    int v = _faces[4 * f + k];
                    if (_stamp[v] != generation)
                    {
                        _stamp[v] = generation;
                        vertices.Add(v);
                    }
                }
            }
            // Sorting keeps the part's vertices in source order, so vertex i of the part is the
            // i-th lowest source index its faces use.
            vertices.Sort();
            for (int i = 0; i < vertices.Count; i++)
            {
                // _map is only read for vertices stamped in this generation, so stale entries from
                // earlier builds never leak in.
                _map[vertices[i]] = i;
            }

            Mesh part = new();
            part.Vertices.UseDoublePrecisionVertices = _doubles;
            if (_doubles)
            {
                Point3d[] points = new Point3d[vertices.Count];
                for (int i = 0; i < points.Length; i++) points[i] = _points[vertices[i]];
                part.Vertices.AddVertices(points);
            }
            else
            {
                Point3f[] points = new Point3f[vertices.Count];
                for (int i = 0; i < points.Length; i++) points[i] = _floats[vertices[i]];
                part.Vertices.AddVertices(points);
            }

            // faceCount must equal the number of faces owned by which; a larger count leaves
            // default faces in the array, a smaller one overruns it.
            MeshFace[] triangles = new MeshFace[faceCount];
            int at = 0;
            for (int f = 0; f < _owner.Length; f++)
            {
                if (_owner[f] != which)
                {
                    continue;
                }
                int a = _faces[4 * f], b = _faces[4 * f + 1];
                int c = _faces[4 * f + 2], d = _faces[4 * f + 3];
                // A triangle repeats its third index as the fourth, so c == d rebuilds a triangle
                // rather than a degenerate quad.
                triangles[at++] = c == d
                    ? new MeshFace(_map[a], _map[b], _map[c])
                    : new MeshFace(_map[a], _map[b], _map[c], _map[d]);
            }
            part.Faces.AddFaces(triangles);

            if (_normals is not null)
            {
                Vector3f[] normals = new Vector3f[vertices.Count];
                for (int i = 0; i < normals.Length; i++) normals[i] = _normals[vertices[i]];
                part.Normals.SetNormals(normals);
            }
            else
            {
                part.Normals.ComputeNormals();
            }
            return part;
        }
    }

    /// <summary>
    /// Plain crossing test against one plan ring, a horizontal ray toward
    /// +X through (u, v).
    /// </summary>
    static bool IsInside(double u, double v, IReadOnlyList<(double X, double Y)> ring)
    {
        bool inside = false;
        // j starts at the last point, so the closing edge from last to first is tested; a closed
        // polyline repeats its first point and adds only a zero-length edge.
        int j = ring.Count - 1;
        for (int i = 0; i < ring.Count; j = i++)
        {
            (double xi, double yi) = ring[i];
            (double xj, double yj) = ring[j];
            // The half-open test (y > v) counts a vertex on the ray once, not twice, for the edges
            // on either side of it; it also skips horizontal edges, so the division never divides
            // by zero.
            if ((yi > v) != (yj > v)
                && u < (xj - xi) * (v - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
