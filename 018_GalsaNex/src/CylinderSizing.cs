namespace GalsaNex;

/// <summary>
/// Resolved cylinder domain sizing: floor, height, radius, inner core size, radial divisions and
/// the terrain extremes inside the domain.
/// </summary>
public sealed record CylinderSizing(
    double Floor,
    double Height,
    double Radius,
    double SizeInnerR,
    int DivsRadial,
    double? TerrainMinInside,
    double? TerrainMaxInside,
    bool HeightIsExplicit,
    bool TopRaisedForTerrain)
{
    public double Top => Floor + Height;
    /// <summary>
    /// Null when no terrain lies inside the domain; otherwise the gap from the highest terrain
    /// point to the top.
    /// </summary>
    public double? TopClearance => TerrainMaxInside is { } z ? Top - z : null;
}
