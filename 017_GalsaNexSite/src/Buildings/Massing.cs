using Clipper2Lib;
using GalsaNex.Site.Terrain;

namespace GalsaNex.Site.Buildings;

/// <summary>
/// An upright volume: footprint ring extruded between two heights, with the ground
/// height it was seated on.
/// </summary>
public sealed record Prism(
    (double X, double Y)[] Ring,
    double BaseZ,
    double TopZ,
    double GroundRefZ
);

/// <summary>
/// Footprints rendered as solids: each building sunk into the ground from just under
/// the lowest terrain node it covers. Footprints can be clipped to the core window
/// first.
/// </summary>
public static class Massing
{
    public const double MinHeightM = 0.5;

    /// <summary>Footprint clipped to the core square: the largest piece, or null if
    /// nothing remains.</summary>
    public static (double X, double Y)[]? ClipToCore((double X, double Y)[] ring, double halfM)
    {
        var pr = new PathD(ring.Length);
        foreach (var (x, y) in ring) pr.Add(new PointD(x, y));
        var box = new PathsD { Clipper.MakePath([-halfM, -halfM, halfM, -halfM, halfM, halfM, -halfM, halfM]) };
        // Precision 3 rounds the clipped vertices to a millimetre when the units are metres.
        var pieces = Clipper.Intersect(new PathsD { pr }, box, FillRule.NonZero, precision: 3);
        PathD? best = null;
        double bestArea = 0;
        foreach (var piece in pieces)
        {
            var a = Clipper.Area(piece);
            if (a > bestArea) (best, bestArea) = (piece, a);
        }
        // Of several disjoint pieces, only the largest is kept. A sliver under 1e-6 square units
        // counts as nothing remaining.
        return best is null || best.Count < 3 || bestArea < 1e-6
            ? null
            : [.. best.Select(p => (p.x, p.y))];
    }

    /// <summary>
    /// Seats each footprint on the terrain: the ground reference is the median of the
    /// terrain nodes inside the footprint, the top is that reference plus the building
    /// height, and the base is the lowest of those nodes minus depth.
    /// </summary>
    public static List<Prism> Seat(
        IEnumerable<((double X, double Y)[] Ring, double HeightM)> footprints,
        TerrainGrid terrain, double depth = 20)
    {
        double gi(int at) => terrain.NodeCoordinate(at);
        int bound(double by) => terrain.NodeAtOrAfter(by);
        var N = terrain.N;
        var result = new List<Prism>();
        foreach (var (ring, height) in footprints)
        {
            var minX = ring.Min(p => p.X); var maxX = ring.Max(p => p.X);
            var minY = ring.Min(p => p.Y); var maxY = ring.Max(p => p.Y);
            // One node of padding on each side, clamped to [0, N), so nodes on the box edge are
            // still tested.
            var i0 = Math.Max(bound(minX) - 1, 0); var i1 = Math.Min(bound(maxX) + 1, N);
            var j0 = Math.Max(bound(minY) - 1, 0); var j1 = Math.Min(bound(maxY) + 1, N);
            // Skip footprints lying wholly outside the grid.
            if (i1 <= i0 || j1 <= j0) continue;
            var seeds = new List<float>();
            for (var j = j0; j < j1; j++)
            {
                for (var i = i0; i < i1; i++)
                    if (Contains(ring, gi(i), gi(j))) seeds.Add(terrain.Z[j, i]);
            }
            if (seeds.Count == 0)
            {
                // Thinner than a node: seed the nodes at its vertices.
                foreach (var (x, y) in ring)
                    seeds.Add(terrain.Z[Math.Clamp(bound(y) - 1, 0, N - 1), Math.Clamp(bound(x) - 1, 0, N - 1)]);
            }
            seeds.Sort();
            var n = seeds.Count;
            // Median of the seeds. For example, seeds 3, 4, 6, 9 give (4 + 6) / 2 = 5.
            var roofZ = n % 2 == 1 ? seeds[n / 2] : (seeds[n / 2 - 1] + seeds[n / 2]) / 2.0;
            // The base sits under the lowest covered node, so the solid reaches below the ground
            // everywhere under its footprint. The top is measured from the median.
            result.Add(new Prism(ring, seeds[0] - depth, roofZ + height, roofZ));
        }
        return result;
    }

    /// <summary>Horizontal ray crossing test.</summary>
    internal static bool Contains((double X, double Y)[] ring, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
        {
            var (xi, yi) = ring[i]; var (xj, yj) = ring[j];
            // The half-open test yi > y != yj > y counts a vertex lying exactly on the ray once.
            // It also skips horizontal edges, so the division by zero never happens.
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }
}
