namespace GalsaNex; // shared through GlobalUsings

/// <summary>
/// Height of the terrain at any point, from the extracted terrain surface, so that a slice along a
/// wind direction can be lifted off the ground rather than cutting through it.
///
/// <para>Built once per case render and then walked: the points along a slice are ordered, which is exactly
/// the case a grid of buckets pays off in, and the triangles already live on a spatial grid.</para>
/// </summary>
public sealed class SurfaceHeightIndex
{
    /// <summary>
    /// Corner k of triangle t sits at 9*t + 3*k; only x and y are used to find a triangle, and z
    /// only to interpolate the height.
    /// </summary>
    private readonly double[] _tris; // nine doubles per triangle: x y z for each vertex
    private readonly double _x0, _y0, _cell;
    private readonly int _nx, _ny;
    private readonly List<int>[] _buckets;

    /// <param name="triangles">Nine doubles per triangle: <c>x y z</c> of each corner.</param>
    public SurfaceHeightIndex(double[] triangles)
    {
        _tris = triangles ?? throw new ArgumentNullException(nameof(triangles));
        int count = triangles.Length / 9;
        // With no triangles the grid stays empty, so HeightAt answers NaN everywhere instead of
        // dividing by a zero count.
        if (count == 0) { _buckets = []; _cell = 1; _nx = _ny = 0; return; }

        // The grid covers the surface's own extent in plan.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        double area = 0;
        for (int t = 0; t < count; ++t)
        {
            for (int v = 0; v < 3; ++v)
            {
                minX = Math.Min(minX, triangles[9 * t + 3 * v]); maxX = Math.Max(maxX, triangles[9 * t + 3 * v]);
                minY = Math.Min(minY, triangles[9 * t + 3 * v + 1]); maxY = Math.Max(maxY, triangles[9 * t + 3 * v + 1]);
            }
            // Cross2 is the doubled signed plan area, so Abs is needed because corners may wind
            // either way.
            area += Math.Abs(Cross2(t));
        }

        // Bucket edge from the mean triangle area: too coarse and each bucket holds many triangles to test;
        // too fine and the grid costs more than it saves.
        _cell = Math.Max(Math.Sqrt(Math.Max(area, 1e-9) / count), 1e-3);
        _x0 = minX;
        _y0 = minY;
        // The +1 gives the maximum coordinate a bucket of its own. An extent of 25 with a cell of
        // 10 gives ceil(2.5) + 1 = 4 columns.
        _nx = Math.Max(1, (int)Math.Ceiling((maxX - minX) / _cell) + 1);
        _ny = Math.Max(1, (int)Math.Ceiling((maxY - minY) / _cell) + 1);
        _buckets = new List<int>[_nx * _ny];

        for (int t = 0; t < count; ++t)
        {
            double tMinX = double.MaxValue, tMinY = double.MaxValue, tMaxX = double.MinValue, tMaxY = double.MinValue;
            for (int v = 0; v < 3; ++v)
            {
                tMinX = Math.Min(tMinX, triangles[9 * t + 3 * v]); tMaxX = Math.Max(tMaxX, triangles[9 * t + 3 * v]);
                tMinY = Math.Min(tMinY, triangles[9 * t + 3 * v + 1]); tMaxY = Math.Max(tMaxY, triangles[9 * t + 3 * v + 1]);
            }
            // A triangle goes into every bucket its plan bounding box touches, so one triangle may
            // be listed many times. Empty buckets stay null.
            for (int r = Row(tMinY); r <= Row(tMaxY); ++r)
                for (int c = Col(tMinX); c <= Col(tMaxX); ++c)
                    (_buckets[r * _nx + c] ??= []).Add(t);
        }
    }

    private double Cross2(int t)
        => (_tris[9 * t + 3] - _tris[9 * t]) * (_tris[9 * t + 7] - _tris[9 * t + 1])
         - (_tris[9 * t + 4] - _tris[9 * t + 1]) * (_tris[9 * t + 6] - _tris[9 * t]);

    /// <summary>
    /// Points beyond the extent are clamped to an edge bucket; the barycentric test then rejects
    /// them, so they still give NaN.
    /// </summary>
    private int Col(double x) => Math.Clamp((int)Math.Floor((x - _x0) / _cell), 0, _nx - 1);
    private int Row(double y) => Math.Clamp((int)Math.Floor((y - _y0) / _cell), 0, _ny - 1);

    /// <summary>
    /// Surface height at (x, y), or NaN where no triangle of the surface lies under the point.
    /// </summary>
    public double HeightAt(double x, double y)
    {
        if (_buckets.Length == 0) return double.NaN;
        var candidates = _buckets[Row(y) * _nx + Col(x)];
        if (candidates == null) return double.NaN;

        foreach (int ti in candidates)
        {
            double ax = _tris[9 * ti], ay = _tris[9 * ti + 1];
            double bx = _tris[9 * ti + 3], by = _tris[9 * ti + 4];
            double cx = _tris[9 * ti + 6], cy = _tris[9 * ti + 7];
            double den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            // A triangle standing vertically in plan has no usable weights and can never supply a
            // height.
            if (Math.Abs(den) < 1e-12) continue;                         // degenerate in plan
            double wa = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / den;
            double wb = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / den;
            double wc = 1 - wa - wb;
            const double eps = -1e-9;                                   // tolerant of a point on an edge
            // The slightly negative bound lets a point on a shared edge match either neighbour, so
            // it does not fall through the crack between them. The first triangle that matches
            // wins.
            if (wa < eps || wb < eps || wc < eps) continue;
            // Linear interpolation of the corner z values, with weights summing to 1.
            return wa * _tris[9 * ti + 2] + wb * _tris[9 * ti + 5] + wc * _tris[9 * ti + 8];
        }
        return double.NaN;
    }
}
