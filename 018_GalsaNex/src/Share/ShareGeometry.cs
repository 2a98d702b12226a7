namespace GalsaNex.Share;

/// <summary>
/// Geometry helpers for share packs: point spacing, triangle areas, bounds and the
/// coloured triangle lists of layers and context meshes.
/// </summary>
public static class ShareGeometry
{
    /// <summary>
    /// Median nearest-neighbour distance in plan, estimated from about 400 sample points against
    /// a grid whose cell size (~2 average spacings) keeps each lookup to a handful of cells.
    /// </summary>
    public static double EstimateSpacing(double[] xyz)
    {
        int n = xyz is null ? 0 : xyz.Length / 3;
        if (n < 2)
            return 1.0; // a single point has no spacing
        var b = ShareBounds.Of(xyz);
        // Cell size is twice the spacing a uniform spread would give; e.g. a 100 x 100 extent with
        // 2500 points gives sqrt(10000/2500) * 2 = 4.
        double h = Math.Max(Math.Sqrt(Math.Max(b.Width * b.Height, 1e-9) / n) * 2.0, 1e-6);
        var grid = new Dictionary<(long Ix, long Iy), List<int>>();
        for (int i = 0; i < n; i++)
        {
            var key = ((long)Math.Floor(xyz[3 * i] / h), (long)Math.Floor(xyz[3 * i + 1] / h));
            if (!grid.TryGetValue(key, out var cell))
                grid[key] = cell = new List<int>();
            cell.Add(i);
        }
        // About 400 samples whatever n is; e.g. n = 10000 gives stride 25.
        int stride = Math.Max(1, n / 400);
        var distances = new List<double>();
        for (int i = 0; i < n; i += stride)
        {
            double x = xyz[3 * i], y = xyz[3 * i + 1];
            long ix = (long)Math.Floor(x / h), iy = (long)Math.Floor(y / h);
            double best = double.PositiveInfinity;
            // Only the 3 x 3 cells around the sample are searched, so a neighbour farther than one
            // cell away is never found and that sample is dropped.
            for (int a = -1; a <= 1; a++)
                for (int c = -1; c <= 1; c++)
                    if (grid.TryGetValue((ix + a, iy + c), out var cell))
                        foreach (int j in cell)
                            if (j != i)
                            {
                                double d = Math.Sqrt(Sq(xyz[3 * j] - x) + Sq(xyz[3 * j + 1] - y));
                                // Coincident points (distance at most 1e-9) are ignored so
                                // duplicates do not pull the median to zero.
                                if (d > 1e-9 && d < best) best = d;
                            }
            if (double.IsFinite(best)) distances.Add(best);
        }
        // Every sample may lack a neighbour within reach, for example with sparse clustered
        // points; fall back to the same default as a single point.
        if (distances.Count == 0) return 1.0;
        distances.Sort();
        return distances[distances.Count / 2];
    }
    private static double Sq(double v) => v * v;

    /// <summary>Unsigned area of the plan-view projection of a 3-D triangle (x/y only).</summary>
    public static double PlanArea(double x0, double y0, double x1, double y1, double x2, double y2) =>
        Math.Abs((x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0)) / 2.0;

    /// <summary>Unsigned 3-D area of triangle t.</summary>
    public static double Area3D(ShareMesh m, int t)
    {
        int i0 = m.Triangles[3 * t], i1 = m.Triangles[3 * t + 1], i2 = m.Triangles[3 * t + 2];
        var v = m.Vertices;
        double ax = v[3 * i1] - v[3 * i0], ay = v[3 * i1 + 1] - v[3 * i0 + 1], az = v[3 * i1 + 2] - v[3 * i0 + 2];
        double bx = v[3 * i2] - v[3 * i0], by = v[3 * i2 + 1] - v[3 * i0 + 1], bz = v[3 * i2 + 2] - v[3 * i0 + 2];
        double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
        return Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2.0;
    }

    /// <summary>
    /// Bounds of a layer's geometry: its points (inflated by half the point size) or its mesh vertices.
    /// </summary>
    public static ShareBounds BoundsOf(ShareLayer layer)
    {
        if (layer.Location == ShareValueLocation.Points)
            return ShareBounds.Of(layer.Points).Inflate(0.5 * layer.EffectivePointSize); // discs overhang their centres
        return ShareBounds.Of(layer.Mesh?.Vertices);
    }

    /// <summary>Combined bounds of a whole pack: every layer plus every vertex of every
    /// context mesh.</summary>
    public static ShareBounds BoundsOf(SharePack pack)
    {
        var b = ShareBounds.Empty;
        foreach (var layer in pack.Layers)
            b = b.Union(BoundsOf(layer));
        foreach (var context in pack.Context)
            b = b.Union(ShareBounds.Of(context.Vertices));
        return b;
    }

    /// <summary>
    /// Bounds of the layers alone; falls back to the whole pack's bounds when the layers
    /// measure nothing.
    /// </summary>
    public static ShareBounds ResultBounds(SharePack pack)
    {
        var measured = ShareBounds.Empty;
        foreach (var layer in pack.Layers)
            measured = measured.Union(BoundsOf(layer));
        // A layer set that measures nothing would leave the frame empty, so the context meshes
        // supply the bounds instead.
        return measured.IsEmpty ? BoundsOf(pack) : measured;
    }

    /// <summary>
    /// Point tiles: each point becomes an xy square of side <paramref name="size"/> (two
    /// triangles) around it, both triangles carrying the point's value.
    /// </summary>
    public static (ShareMesh Mesh, double[] Values) PointTiles(double[] xyz, double[] values, double size)
    {
        int n = xyz.Length / 3;
        double h = size / 2.0;
        // Each point yields 4 vertices (12 coordinates), 2 triangles (6 indices) and 2
        // per-triangle values.
        var v = new double[n * 12];
        var t = new int[n * 6];
        var vals = new double[n * 2];
        for (int i = 0; i < n; i++)
        {
            double x = xyz[3 * i], y = xyz[3 * i + 1], z = xyz[3 * i + 2];
            int v0 = 12 * i;
            v[v0] = x - h; v[v0 + 1] = y - h; v[v0 + 2] = z;
            v[v0 + 3] = x + h; v[v0 + 4] = y - h; v[v0 + 5] = z;
            v[v0 + 6] = x + h; v[v0 + 7] = y + h; v[v0 + 8] = z;
            v[v0 + 9] = x - h; v[v0 + 10] = y + h; v[v0 + 11] = z;
            int t0 = 4 * i;
            t[6 * i] = t0; t[6 * i + 1] = t0 + 1; t[6 * i + 2] = t0 + 2;
            t[6 * i + 3] = t0; t[6 * i + 4] = t0 + 2; t[6 * i + 5] = t0 + 3;
            // Both triangles of the square carry the point's value, so the values line up with
            // triangle indices for per-triangle colouring.
            vals[2 * i] = vals[2 * i + 1] = values[i];
        }
        return (new ShareMesh { Name = "tiles", Vertices = v, Triangles = t }, vals);
    }

    /// <summary>Coloured triangles of a layer, coloured through its effective legend.</summary>
    public static List<ShareTriangle> Triangles(ShareLayer layer)
    {
        var legend = layer.EffectiveLegend;
        var list = new List<ShareTriangle>();
        ShareMesh m;
        double[]? t = null; // per-triangle values; null = per-vertex values
        switch (layer.Location)
        {
            case ShareValueLocation.Points:
                (m, t) = PointTiles(layer.Points!, layer.Values, layer.EffectivePointSize);
                break;
            case ShareValueLocation.Faces:
                m = layer.Mesh!;
                t = layer.Values;
                break;
            default: // per-vertex values on the layer's mesh
                m = layer.Mesh!;
                break;
        }
        var v = m.Vertices;
        for (int ti = 0; ti < m.TriangleCount; ti++)
        {
            int i0 = m.Triangles[3 * ti], i1 = m.Triangles[3 * ti + 1], i2 = m.Triangles[3 * ti + 2];
            // Triangles whose value has no colour under the legend are skipped.
            ShareColor c0, c1, c2;
            double d0 = double.NaN, d1 = double.NaN, d2 = double.NaN;
            if (t is not null) // per-triangle values: one solid colour
            {
                // Per-triangle values carry no raw vertex values, so d0..d2 stay NaN and HasValues
                // is false.
                if (legend.ColorOf(t[ti]) is not { } tc)
                    continue;
                c0 = c1 = c2 = tc;
            }
            else if (legend.Kind == ShareLegendKind.Categorical)
            {
                // Blending class colours across a triangle would show colours of no class, so one
                // class colours the whole triangle.
                double majority = MajorityValue(layer.Values[i0], layer.Values[i1], layer.Values[i2]); // whole triangle takes the majority class
                if (legend.ColorOf(majority) is not { } c)
                    continue;
                c0 = c1 = c2 = c;
            }
            else // continuous: each vertex keeps its own colour and raw value
            {
                // A single vertex without a colour drops the whole triangle.
                if (legend.ColorOf(layer.Values[i0]) is not { } p)
                    continue;
                if (legend.ColorOf(layer.Values[i1]) is not { } q)
                    continue;
                if (legend.ColorOf(layer.Values[i2]) is not { } r2)
                    continue;
                c0 = p; c1 = q; c2 = r2;
                d0 = layer.Values[i0]; d1 = layer.Values[i1]; d2 = layer.Values[i2];
            }
            list.Add(new ShareTriangle(
                v[3 * i0], v[3 * i0 + 1], v[3 * i0 + 2], v[3 * i1], v[3 * i1 + 1], v[3 * i1 + 2],
                v[3 * i2], v[3 * i2 + 1], v[3 * i2 + 2], c0, c1, c2, d0, d1, d2));
        }
        return list;
    }

    /// <summary>The most frequent finite value among three — ties prefer the left.</summary>
    private static double MajorityValue(double a, double b, double c)
    {
        // Values within 0.5 count as the same class, so close class codes such as 2 and 2.2 match.
        if (Same(a, b) || Same(a, c)) return a;
        if (Same(b, c)) return b;
        // With no two alike, the first finite value wins; if none is finite, c is returned and the
        // legend decides whether it has a colour.
        return double.IsFinite(a) ? a : (double.IsFinite(b) ? b : c);
    }
    private static bool Same(double x, double y) => double.IsFinite(x) && double.IsFinite(y) && Math.Abs(x - y) < 0.5;

    /// <summary>Triangles of the context meshes in grey, brighter the higher their top vertex
    /// lies within the frame's z range.</summary>
    public static List<ShareTriangle> ContextTriangles(IEnumerable<ShareMesh> meshes, ShareBounds frame)
    {
        var list = new List<ShareTriangle>();
        // A flat or empty frame uses span 1 to avoid dividing by zero; z outside the frame is
        // clamped by the brightness range below.
        double lo = frame.IsEmpty ? 0 : frame.MinZ, span = frame.IsEmpty || frame.MaxZ - frame.MinZ < 1e-6 ? 1 : frame.MaxZ - frame.MinZ;
        foreach (var mesh in meshes)
        {
            var v = mesh.Vertices;
            for (int ti = 0; ti < mesh.TriangleCount; ti++)
            {
                int i0 = mesh.Triangles[3 * ti], i1 = mesh.Triangles[3 * ti + 1], i2 = mesh.Triangles[3 * ti + 2];
                double zMax = Math.Max(v[3 * i0 + 2], Math.Max(v[3 * i1 + 2], v[3 * i2 + 2]));
                // E.g. zMax halfway through the frame: 150 + 70 * 0.5 = 185.
                byte g = (byte)Math.Clamp(150 + 70 * (zMax - lo) / span, 150, 225); // brightness ~150..225
                // The blue channel is raised by 4 to give the grey a slight cool tint; Math.Min
                // keeps it within a byte.
                var c = new ShareColor(g, g, (byte)Math.Min(255, g + 4));
                list.Add(new ShareTriangle(
                    v[3 * i0], v[3 * i0 + 1], v[3 * i0 + 2], v[3 * i1], v[3 * i1 + 1], v[3 * i1 + 2],
                    v[3 * i2], v[3 * i2 + 1], v[3 * i2 + 2], c, c, c));
            }
        }
        return list;
    }

    /// <summary>Invariant number formatting for hand-written wire JSON.</summary>
    public static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
