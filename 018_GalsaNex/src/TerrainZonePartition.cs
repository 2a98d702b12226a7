namespace GalsaNex;

/// <summary>
/// Splits a terrain STL into the triangles over each footprint and the remaining soil.
/// A triangle belongs to the first footprint whose horizontal triangles contain its centroid in
/// the xy plane; every other triangle stays in the soil mesh.
/// </summary>
public static class TerrainZonePartition
{
    /// <summary>The soil (triangles over no footprint) and one mesh per footprint, in the order of
    /// <paramref name="zones"/>.</summary>
    public static (STLMesh Soil, STLMesh[] Buildings) Partition(STLMesh terrain, IReadOnlyList<STLMesh> zones)
    {
        if (terrain == null) throw new ArgumentNullException(nameof(terrain));
        var footprints = new Footprint[zones.Count];
        for (var i = 0; i < zones.Count; i++) footprints[i] = new Footprint(zones[i]);
        var soil = new STLMesh();
        var buildings = new STLMesh[zones.Count];
        for (var i = 0; i < buildings.Length; i++) buildings[i] = new STLMesh();
        // Each triangle goes to exactly one output mesh, tested by its xy centroid only. Height is
        // ignored.
        foreach (var f in terrain.Faces)
        {
            var a = terrain.Vertices[f[0]];
            var b = terrain.Vertices[f[1]];
            var c = terrain.Vertices[f[2]];
            var x = (a[0] + b[0] + c[0]) / 3d;
            var y = (a[1] + b[1] + c[1]) / 3d;
            var target = soil;
            // When footprints overlap, the lowest index wins.
            for (var i = 0; i < footprints.Length; i++) if (footprints[i].Contains(x, y)) { target = buildings[i]; break; }
            Append(target, a, b, c);
        }
        return (soil, buildings);
    }

    /// <summary>
    /// Vertices are never shared. Each triangle gets three new vertices, so the outputs are
    /// triangle soups.
    /// </summary>
    private static void Append(STLMesh mesh, double[] a, double[] b, double[] c)
    {
        var i = mesh.Vertices.Count;
        mesh.Vertices.Add(a);
        mesh.Vertices.Add(b);
        mesh.Vertices.Add(c);
        mesh.Faces.Add([ i, i + 1, i + 2 ]);
    }

    /// <summary>A 2D footprint: the zone mesh's non-vertical triangles as xy-projected triples,
    /// bucketed in a grid so a test touches a handful. Edge/vertex contact counts as inside.</summary>
    private sealed class Footprint
    {
        private readonly double _x0;
        private readonly double _y0;
        private readonly double _size;
        private readonly List<double[]> _tris = [];
        private readonly Dictionary<long, List<int>> _cells = [];

        public Footprint(STLMesh zone)
        {
            var x0 = double.MaxValue;
            var y0 = double.MaxValue;
            var x1 = double.MinValue;
            var y1 = double.MinValue;
            foreach (var f in zone.Faces)
            {
                var a = zone.Vertices[f[0]];
                var b = zone.Vertices[f[1]];
                var c = zone.Vertices[f[2]];
                // Twice the xy-projected area; zero means a vertical face.
                var twiceArea = (b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1]);
                // Vertical faces add no area to a footprint, and they would only widen the grid.
                if (Math.Abs(twiceArea) < 1e-12) continue;
                _tris.Add([ a[0], a[1], b[0], b[1], c[0], c[1] ]);
                foreach (var v in (double[][])[ a, b, c ])
                {
                    x0 = Math.Min(x0, v[0]); y0 = Math.Min(y0, v[1]);
                    x1 = Math.Max(x1, v[0]); y1 = Math.Max(y1, v[1]);
                }
            }
            // An empty footprint never contains anything. The size of 1 just keeps Cell defined.
            if (_tris.Count == 0) { _size = 1d; return; }
            _x0 = x0;
            _y0 = y0;
            // The cell size is about twice the side of the bounding-box area per triangle. A 100
            // by 100 box with 2500 triangles gives sqrt(4)·2 = 4. The 1e-6 floor keeps Cell from
            // dividing by zero.
            _size = Math.Max(Math.Sqrt((x1 - x0) * (y1 - y0) / _tris.Count) * 2d, 1e-6);
            for (var t = 0; t < _tris.Count; t++)
            {
                var tri = _tris[t];
                // Each triangle is registered in every cell its xy bounding box touches, so a
                // lookup needs only the point's own cell.
                var minX = Cell(Math.Min(tri[0], Math.Min(tri[2], tri[4])) - _x0);
                var maxX = Cell(Math.Max(tri[0], Math.Max(tri[2], tri[4])) - _x0);
                var minY = Cell(Math.Min(tri[1], Math.Min(tri[3], tri[5])) - _y0);
                var maxY = Cell(Math.Max(tri[1], Math.Max(tri[3], tri[5])) - _y0);
                for (var cx = minX; cx <= maxX; cx++)
                    for (var cy = minY; cy <= maxY; cy++)
                    {
                        // Casting cy to uint keeps a negative row from sign-extending into the
                        // column bits. (cx, cy) pairs map to keys one to one.
                        var key = ((long)cx << 32) ^ (uint)cy;
                        if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = [];
                        list.Add(t);
                    }
            }
        }

        private int Cell(double d) => (int)Math.Floor(d / _size);

        public bool Contains(double x, double y)
        {
            if (_tris.Count == 0) return false;
            // A point outside every registered cell is rejected without any triangle test.
            if (!_cells.TryGetValue((((long)Cell(x - _x0)) << 32) ^ (uint)Cell(y - _y0), out var cands)) return false;
            foreach (var i in cands)
            {
                var t = _tris[i];
                var d1 = Side(x, y, t[0], t[1], t[2], t[3]);
                var d2 = Side(x, y, t[2], t[3], t[4], t[5]);
                var d3 = Side(x, y, t[4], t[5], t[0], t[1]);
                var neg = d1 < 0 || d2 < 0 || d3 < 0;
                var pos = d1 > 0 || d2 > 0 || d3 > 0;
                // A point is inside unless it lies strictly on both sides of some edge. A zero
                // result, meaning the point is on an edge or vertex, counts as inside.
                if (!(neg && pos)) return true;
            }
            return false;
        }

        private static double Side(double px, double py, double ax, double ay, double bx, double by)
            => (px - bx) * (ay - by) - (ax - bx) * (py - by);
    }
}
