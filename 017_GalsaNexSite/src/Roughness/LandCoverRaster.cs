namespace GalsaNex.Site.Roughness;

/// <summary>±HalfM WorldCover classes, north-up rows; NaN = no data.</summary>
public sealed record LandCoverRaster(float[,] Classes, double HalfM)
{
    /// <summary>Land-cover class at site (x, east, y, north); null outside the window or over no-data.</summary>
    public int? ClassAt(double x, double y)
    {
        int n = Classes.GetLength(0);
        // Pixels are treated as areas, n of them across 2·HalfM, unlike terrain nodes, which sit
        // on the edges.
        double scale = 2 * HalfM / n;
        // Rows run north-up, so y is measured down from +HalfM.
        int row = (int)Math.Floor((HalfM - y) / scale);
        int col = (int)Math.Floor((x + HalfM) / scale);
        if (row < 0 || col < 0 || row >= n || col >= n) return null;
        float v = Classes[row, col];
        // A class value that is not an integer is truncated.
        return float.IsNaN(v) ? null : (int)v;
    }
}
