/*
 * Builds a height grid from triangles by testing each sample centre against each triangle's
 * barycentric weights, keeping the highest interpolated height where triangles overlap. The
 * constructor rasterises every triangle once, after which the grid is only read, and
 * TrySampleHeight maps a point to the sample square that contains it. A parallel hit flag
 * separates covered samples from uncovered ones, whose height stays 0.
 */
namespace Stormwater.Core;

/// <summary>
/// One face of a triangulated surface, as three 3D corners.
/// </summary>
public readonly struct Triangle
{
    public readonly double Ax, Ay, Az;
    public readonly double Bx, By, Bz;
    public readonly double Cx, Cy, Cz;

    public Triangle(double ax, double ay, double az, double bx, double by, double bz, double cx, double cy, double cz)
    {
        Ax = ax; Ay = ay; Az = az;
        Bx = bx; By = by; Bz = bz;
        Cx = cx; Cy = cy; Cz = cz;
    }
}

/// <summary>
/// A regular grid of heights rasterised from triangles: each sample centre inside a triangle takes
/// the height interpolated on it, and where triangles overlap the highest one wins.
/// </summary>
/// <remarks>
/// Samples that no triangle covers are left empty and reported by <see cref="MissedSamples"/>;
/// there is no hole-filling.
/// </remarks>
public sealed class TriangleHeightField : IHeightSampler
{
    /// <summary>
    /// Sample (col, row) spans x from _x0 + col·_sampleSize to the next multiple, and the point
    /// tested against triangles is its centre.
    /// </summary>
    private readonly double _x0;
    private readonly double _y0;
    private readonly double _sampleSize;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Row-major, index row × _width + col; a sample's _z means something only where _hit is true.
    /// </summary>
    private readonly float[] _z;
    private readonly bool[] _hit;

    public TriangleHeightField(IEnumerable<Triangle> triangles, double x0, double y0, double sampleSize, int width, int height)
    {
        if (sampleSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleSize));
        }

        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        _x0 = x0;
        _y0 = y0;
        _sampleSize = sampleSize;
        _width = width;
        _height = height;
        _z = new float[width * height];
        _hit = new bool[width * height];

        // The max rule makes the result independent of triangle order.
        foreach (Triangle t in triangles)
        {
            Rasterize(t);
        }
    }

    /// <summary>
    /// The number of samples that no triangle covers.
    /// </summary>
    public int MissedSamples
    {
        get
        {
            int missed = 0;
            foreach (bool hit in _hit)
            {
                if (!hit)
                {
                    missed++;
                }
            }

            return missed;
        }
    }

    public bool TrySampleHeight(double x, double y, out double z)
    {
        // Floor rather than truncation, so points just left of or below the origin give −1 and are
        // rejected instead of landing in sample 0. Example: _x0 10, size 2, x 13.9 → col 1.
        int col = (int)Math.Floor((x - _x0) / _sampleSize);
        int row = (int)Math.Floor((y - _y0) / _sampleSize);

        if (col < 0 || col >= _width || row < 0 || row >= _height)
        {
            z = 0;
            return false;
        }

        int index = row * _width + col;
        z = _z[index];
        // An uncovered sample returns false with z 0.
        return _hit[index];
    }

    private void Rasterize(Triangle t)
    {
        // Twice the signed area of the triangle; near 0 the weights would blow up.
        double denominator = (t.Bx - t.Ax) * (t.Cy - t.Ay) - (t.Cx - t.Ax) * (t.By - t.Ay);
        if (Math.Abs(denominator) < 1e-12)
        {
            return;                                    // degenerate (collinear)
        }

        double minX = Math.Min(t.Ax, Math.Min(t.Bx, t.Cx));
        double maxX = Math.Max(t.Ax, Math.Max(t.Bx, t.Cx));
        double minY = Math.Min(t.Ay, Math.Min(t.By, t.Cy));
        double maxY = Math.Max(t.Ay, Math.Max(t.By, t.Cy));

        // The box is widened by half a sample each way and clamped to the grid; if it lies wholly
        // outside, the loops do not run.
        int col0 = (int)Math.Floor((minX - _x0) / _sampleSize - 0.5);
        int col1 = (int)Math.Ceiling((maxX - _x0) / _sampleSize + 0.5);
        int row0 = (int)Math.Floor((minY - _y0) / _sampleSize - 0.5);
        int row1 = (int)Math.Ceiling((maxY - _y0) / _sampleSize + 0.5);

        if (col0 < 0)
        {
            col0 = 0;
        }

        if (row0 < 0)
        {
            row0 = 0;
        }

        if (col1 > _width - 1)
        {
            col1 = _width - 1;
        }

        if (row1 > _height - 1)
        {
            row1 = _height - 1;
        }

        double inverseDenominator = 1.0 / denominator;

        for (int row = row0; row <= row1; row++)
        {
            double y = _y0 + (row + 0.5) * _sampleSize;
            int rowBase = row * _width;

            for (int col = col0; col <= col1; col++)
            {
                double x = _x0 + (col + 0.5) * _sampleSize;

                // Barycentric weights of the centre for A, B and C. Example: A(0,0,0), B(2,0,0),
                // C(0,2,4), centre (0.5,0.5): denominator 4, w0 0.5, w1 0.25, w2 0.25, height 1.
                double w0 = ((t.Bx - x) * (t.Cy - y) - (t.Cx - x) * (t.By - y)) * inverseDenominator;
                double w1 = ((t.Cx - x) * (t.Ay - y) - (t.Ax - x) * (t.Cy - y)) * inverseDenominator;
                double w2 = 1.0 - w0 - w1;

                // The small negative tolerance counts a centre on a shared edge as inside both
                // triangles, so seams leave no gaps.
                if (w0 < -1e-9 || w1 < -1e-9 || w2 < -1e-9)
                {
                    continue;
                }

                float height = (float)(w0 * t.Az + w1 * t.Bz + w2 * t.Cz);
                int index = rowBase + col;

                // Max overlay.
                if (!_hit[index] || height > _z[index])
                {
                    _z[index] = height;
                    _hit[index] = true;
                }
            }
        }
    }
}
