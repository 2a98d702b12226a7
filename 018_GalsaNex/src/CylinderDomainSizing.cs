using System;
using System.Globalization;

namespace GalsaNex;

/// <summary>
/// Decides how tall and wide the cylinder's flow domain has to be.
///
/// <para>Without terrain the height is the building's own (<c>6 * dimZ</c> above its
/// base) or the explicit height. With terrain, the ground inside the ring sets the
/// floor, and the automatic height keeps <see cref="TerrainClearanceHeights"/>
/// building heights of air above the highest ground inside it.</para>
///
/// <para>A height of <c>-1</c> auto-sizes.</para>
///
/// <para><b>Pure</b>: takes geometry, returns dimensions; no file access, no process
/// runs, and it never prints. The caller reports what it did.</para>
/// </summary>
public static class CylinderDomainSizing
{
    /// <summary>Air kept between the lowest terrain and the model floor.</summary>
    public const double FloorClearance = 1.0;

    /// <summary>How far above the highest ground the cylinder top must sit, in
    /// building height (dimZ) multiples.</summary>
    public const double TerrainClearanceHeights = 5.0;

    /// <summary>Most passes that let the terrain dictate the height. The loop stops
    /// earlier once the outer radius no longer changes.</summary>
    private const int MaxPasses = 8;

    /// <summary>
    /// Plans the domain without the ground, or with it.
    /// <para>Without <paramref name="terrainWithin"/> the height is the building's
    /// <c>6 * dimZ</c>, or the explicit height.</para>
    /// <para>With it, each pass asks for the lowest and highest ground inside the
    /// current outer radius, places floor and top from it and re-plans the radius,
    /// until the radius settles. One more lookup at the settled radius confirms the
    /// floor and top. An explicit height that leaves less than one vertical cell of air
    /// above the highest ground is rejected with an <see cref="ArgumentException"/>.</para>
    /// </summary>
    public static CylinderSizing Size(
        double buildingMinZ, double dimX, double dimY, double dimZ,
        double noTerrainFloor,
        Func<double, (double LowestZ, double HighestZ)?> terrainWithin,
        double coreBlockSize, double sizeInnerRect, double sizeOuterCirc,
        double sizeHeight, double radialMultiplier)
    {
        // Any positive height counts as explicit; -1, zero or any negative value auto-sizes.
        bool terrainFreeHeight = sizeHeight > 0;
        double buildingTop = buildingMinZ + 6.0 * dimZ;

        // Floor and top begin as the building's own.
        double floorZ = noTerrainFloor;
        // Without terrain an explicit height stacks on the no-terrain floor, and the auto top is
        // 6·dimZ above the building's base.
        double topZ = terrainFreeHeight ? floorZ + sizeHeight : buildingTop;

        // Plan without the ground first; the terrain passes below re-plan it.
        var (outer, inner, vertex) = Plan(dimX, dimY, dimZ, topZ - floorZ,
            coreBlockSize, sizeInnerRect, sizeOuterCirc, radialMultiplier);

        (double LowestZ, double HighestZ)? observed = null;
        // Stays false when no terrain is seen, so the side-switching flag is never set without
        // ground.
        bool stillGrowing = false;
        if (terrainWithin != null)
        {
            // The ground inside the ring sets the height, and the height sets the ring.
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                // An empty ring returns null; on the first pass that leaves floor, top and
                // observed at the building's own values.
                var obs = terrainWithin(outer);
                if (obs is null)
                    break;                                      // nothing in the ring

                observed = obs;
                // Explicit heights never report Grew, so only auto-sized domains can end up
                // needing side switching.
                var (f, t, grew)            = Place(obs.Value, terrainFreeHeight, sizeHeight, buildingTop, dimZ);
                floorZ = f; topZ = t; stillGrowing = grew;

                // Plan uses the span from the lowest ground, not from the floor, so the one-metre
                // floor clearance does not feed back into the radius.
                double before = outer;
                (outer, inner, vertex)      = Plan(dimX, dimY, dimZ, topZ - obs.Value.LowestZ,
                    coreBlockSize, sizeInnerRect, sizeOuterCirc, radialMultiplier);
                // Relative tolerance with a floor of 1, so radii under a metre are compared
                // absolutely at 1e-9. If MaxPasses runs out first, the last plan is kept
                // unconverged.
                if (Math.Abs(outer - before) <= 1e-9 * Math.Max(1.0, outer))
                    break;                                      // converged
            }

            // One more lookup at the final radius; the floor never rises and the
            // automatic top never drops because of it.
            if (observed is { } last)
            {
                // If the ring at the settled radius turns out empty, the last seen terrain stands
                // in for it.
                var confirmed = terrainWithin(outer) ?? last;
                observed = confirmed;

                var (f, t, grewHigh)  = Place(confirmed, terrainFreeHeight, sizeHeight, buildingTop, dimZ);
                // A wider ring can reveal lower ground, so only a lower floor is taken, never a
                // higher one.
                floorZ    = Math.Min(floorZ, f);
                // An explicit top is recomputed from the confirmed lowest ground; an auto top only
                // ever rises.
                topZ      = terrainFreeHeight ? t : Math.Max(topZ, t);
                // Any auto top above the building's own top counts as grown, even if this lookup
                // alone did not raise it.
                stillGrowing = !terrainFreeHeight && (stillGrowing || grewHigh || topZ > buildingTop + 1e-9);

                // An explicit height must leave at least one vertical cell of air above the terrain.
                double span = topZ - floorZ;
                // Cell size is twice the inner-rectangle cell (inner / vertex). Example: inner 35,
                // vertex 10 gives 7 m; span 100 gives 14 cells of about 7.14 m. The Max(1, ...)
                // keeps a span under one cell from dividing by zero.
                double verticalCell = span / Math.Max(1, (int)(span / (2.0 * (inner / vertex))));
                // Negative when the explicit top lies under the highest ground.
                double airAboveTerrain = topZ - confirmed.HighestZ;
                if (terrainFreeHeight && airAboveTerrain < verticalCell)
                {
                    // Suggested height covers the terrain relief plus the larger of 5·dimZ and two
                    // cells, measured from the lowest ground.
                    double needed = confirmed.HighestZ - confirmed.LowestZ
                        + Math.Max(TerrainClearanceHeights * dimZ, 2.0 * verticalCell);
                    // Invariant culture keeps the decimal point fixed in the message whatever the
                    // machine locale.
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                        "The cylinder's Height {0:0.#} m (above the lowest ground inside it, {1:0.#} m) puts its top at {2:0.#} m, {3} the highest terrain inside the domain ({4:0.#} m) — less than one vertical cell ({5:0.#} m) of air, so snappyHexMesh cannot keep the flow region there, and the space under the terrain can end up meshed instead. Set Height to at least {6:0} m, or -1 for the automatic height.",
                        sizeHeight, confirmed.LowestZ, topZ,
                        airAboveTerrain < 0 ? "below" : "barely above",
                        confirmed.HighestZ, verticalCell, Math.Ceiling(needed)));
                }
            }
        }
        // Includes the floor clearance under the lowest ground when terrain was seen.
        double height = topZ - floorZ;

        // A cylinder whose automatic height was grown by the terrain has its sides switched.
        return new CylinderSizing(
            Floor: floorZ,
            Height: height,
            Radius: outer,
            SizeInnerR: inner,
            DivsRadial: vertex,
            TerrainMinInside: observed?.LowestZ,
            TerrainMaxInside: observed?.HighestZ,
            HeightIsExplicit: terrainFreeHeight,
            TopRaisedForTerrain: !terrainFreeHeight && stillGrowing);
    }

    /// <summary>Where the cylinder's floor and top go, given what is known of the
    /// ground. Pure, and shared by every pass and the final lookup.
    /// <para>The floor sits <see cref="FloorClearance"/> under the lowest ground.</para>
    /// <para>Explicit height (<c>&gt; 0</c>): the top is that height above the lowest
    /// ground.</para>
    /// <para>Auto (<c>-1</c>): the top leaves <see cref="TerrainClearanceHeights"/>·dimZ
    /// above the highest ground, and never sits below the building's own top;
    /// <c>Grew</c> tells whether the terrain raised it.</para></summary>
    private static (double FloorZ, double TopZ, bool Grew) Place(
        (double LowestZ, double HighestZ) terrain, bool explicitHeight,
        double sizeHeight, double buildingTop, double dimZ)
    {
        // The floor always sits FloorClearance below the lowest ground, whatever the height mode.
        double floor = terrain.LowestZ - FloorClearance;
        if (explicitHeight)
            return (floor, terrain.LowestZ + sizeHeight, false);

        // Example: highest ground 12, dimZ 10 gives a terrain top of 62; with a building top of 60
        // the top is 62 and Grew is true.
        double terrainTop = terrain.HighestZ + TerrainClearanceHeights * dimZ;
        return (floor, Math.Max(buildingTop, terrainTop), terrainTop > buildingTop);
    }

    /// <summary>The outer radius, the inner rectangle and the vertex count for a given
    /// height.
    /// <para><c>outer = sizeOuterCirc</c> when given, otherwise
    /// <c>max(sqrt(l² + w²)·dimZ·100/3/height/2, 15.5·dimZ + w)</c>.</para>
    /// <para><c>inner = sizeInnerRect</c> when given, otherwise <c>0.35·outer</c>.</para>
    /// <para><c>vertices = max(1, inner / coreBlockSize · radialMultiplier)</c>.</para>
    /// <para>The outer radius is then floored at 1.1 times the diagonal of the inner
    /// square.</para></summary>
    public static (double Outer, double Inner, int VertexCount) Plan(
        double dimX, double dimY, double dimZ, double height, double coreBlockSize,
        double sizeInnerRect, double sizeOuterCirc, double radialMultiplier)
    {
        double outer;
        if (sizeOuterCirc > 0)
            outer = sizeOuterCirc;
        else
        {
            // Example: l 20, w 15, dimZ 10, height 60 gives 25·10·100/3/60/2 ≈ 69.4. A height of
            // zero makes this infinite.
            double byAspect    = Math.Sqrt(dimX * dimX + dimY * dimY) * dimZ * 100.0 / 3.0 / height / 2.0;
            // Only dimY enters here, so the radius is not symmetric in the footprint's axes.
            double byClearance = 15.5 * dimZ + dimY;
            outer = Math.Max(byAspect, byClearance);
        }

        double inner = sizeInnerRect > 0 ? sizeInnerRect : outer * 0.35;
        // Truncates toward zero before the floor of 1; a zero coreBlockSize makes the division
        // infinite.
        int vertexCount = Math.Max(1, (int)(inner / coreBlockSize * radialMultiplier));

        // This floor can only raise outer, including an explicit sizeOuterCirc, so the returned
        // outer may exceed what was asked.
        double floor = Math.Sqrt(2.0 * inner * inner) * 1.1;
        if (outer < floor) outer = floor;

        return (outer, inner, vertexCount);
    }
}
