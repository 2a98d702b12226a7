namespace GalsaNex.Share;

/// <summary>
/// One drawn triangle: its three vertex positions and the colour at each vertex.
/// </summary>
public readonly record struct ShareTriangle(
    double X0, double Y0, double Z0, double X1, double Y1, double Z1,
    double X2, double Y2, double Z2, ShareColor C0, ShareColor C1, ShareColor C2,
    // Raw values at the three vertices (NaN: unavailable).
    double V0 = double.NaN, double V1 = double.NaN, double V2 = double.NaN)
{
    /// <summary>
    /// Only V0 is tested; the constructor paths that set values set all three together, so NaN in
    /// V0 means none are set.
    /// </summary>
    public bool HasValues => !double.IsNaN(V0);
}
