namespace GalsaNex.Site.Terrain;

/// <summary>Sampled ground: Z[0] is the southernmost row (y = -HalfM); +y is north, +x east.</summary>
public sealed record TerrainGrid(float[,] Z, double HalfM, string Source, double CentreElevationM)
{
    /// <summary>
    /// The grid is assumed square, so N also serves as the column count.
    /// </summary>
    public int N => Z.GetLength(0);

    /// <summary>Least knot index whose coordinate ≥ v, clamped to [0, N] (N = out of band).</summary>
    public int NodeAtOrAfter(double v)
        => Math.Clamp((int)Math.Ceiling((v + HalfM) * (N - 1) / (2 * HalfM) - 1e-12), 0, N);

    /// <summary>Coordinate of grid node i along either axis; the nodes span [-HalfM, +HalfM]
    /// at a pitch of 2·HalfM/(N-1).</summary>
    public double NodeCoordinate(int i) => -HalfM + 2 * HalfM * i / (N - 1);

    /// <summary>
    /// This gives all-zero heights with a centre elevation of 0.
    /// </summary>
    public static TerrainGrid Flat(int n, double halfM, string source) => new(new float[n, n], halfM, source, 0);
}
