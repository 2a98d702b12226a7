namespace GalsaNex; // shared through GlobalUsings

/// <summary>
/// The building blocks of one snappyRefinement region: the <c>geometry{}</c> member that names a
/// surface's STL, and the <c>refinementRegions{}</c> member whose <c>mode</c> grades the mesh by
/// one of three things:
///
/// <c>inside</c>   — a body: every cell the STL encloses is refined.
/// <c>outside</c>  — the open domain around the STL is refined.
/// <c>distance</c> — a corridor: <c>levels ((d level))</c>, cells within distance d of the surface
///                   are refined to the given level.
/// </summary>
public static class SnappyRefinementRegion
{
    public static readonly string[] Modes = ["inside", "outside", "distance"];

    /// <summary>
    /// Uses the invariant culture with up to six decimals and no trailing zeros: 2.5 gives "2.5"
    /// and 1/3 gives "0.333333".
    /// </summary>
    private static string F(double v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The STL member a region names — shared by the editor panel and the defaults seeder.</summary>
    public static string GeometryMember(string name, bool closed)
    {
        string type = closed ? "closedTriSurfaceMesh" : "triSurfaceMesh";
        // Braces are doubled because this is an interpolated string; the output has single braces.
        return $"{name}\n{{\n    type            {type};\n    file            \"{name}.stl\";\n}}";
    }

    public static string RefinementRegionMember(string name, string mode, int level, double distance)
    {
        // Any unrecognised mode, null included, is written as inside.
        string m = mode is "distance" or "outside" ? mode : "inside";
        // Inside and outside ignore the distance, so a huge distance stands in for "unbounded"
        // beside the level.
        string levels = m == "distance" ? $"(({F(distance)} {level}))" : $"((1e15 {level}))";
        return $"{name}\n{{\n    mode            {m};\n    levels          {levels};\n}}";
    }
}
