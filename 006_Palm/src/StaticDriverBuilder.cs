using System;
using System.Collections.Generic;
using System.Linq;
using GalsaNex;
using Palm.Core;
using Stormwater.Core;

namespace Palm;

/// <summary>The scene PALM Case rasterizes onto its domain, in model space.</summary>
public sealed class StaticDriverInputs
{
    public PalmDomain Domain { get; init; } = null!;
    public IReadOnlyList<Triangle> Terrain { get; init; } = [];

    /// <summary>One triangle list per building; the list index + 1 is its building id.</summary>
    public IReadOnlyList<IReadOnlyList<Triangle>> Buildings { get; init; } = [];

    /// <summary>One closed triangle list per tree crown.</summary>
    public IReadOnlyList<IReadOnlyList<Triangle>> TreeCrowns { get; init; } = [];

    public IReadOnlyList<Triangle> VegetationSurfaces { get; init; } = [];
    public IReadOnlyList<Triangle> PavementSurfaces { get; init; } = [];
    public IReadOnlyList<Triangle> WaterSurfaces { get; init; } = [];
    public IReadOnlyList<PalmLandCoverPatch> LandCover { get; init; } = [];
    public sbyte BuildingType { get; init; } = PalmVocabulary.DefaultBuildingType;
    public sbyte VegetationType { get; init; } = PalmVocabulary.DefaultVegetationType;
    public sbyte PavementType { get; init; } = PalmVocabulary.DefaultPavementType;
    public sbyte WaterType { get; init; } = PalmVocabulary.DefaultWaterType;

    /// <summary>The vegetation class of ground no input claims.</summary>
    public sbyte GroundDefaultVegetation { get; init; } = PalmVocabulary.DefaultVegetationType;

    public sbyte SoilType { get; init; } = PalmVocabulary.DefaultSoilType;

    /// <summary>Leaf area density inside tree crowns (m² m⁻³).</summary>
    public double LeafAreaDensity { get; init; } = 2.0;
}

/// <summary>
/// Rasterizes a <see cref="StaticDriverInputs"/> scene onto the domain's cell centres: the terrain (lowered
/// so its lowest point is z = 0), building heights above it, leaf area density inside tree crowns, and one
/// surface class per open cell — the ground default, then the land-cover patches (largest first, so the
/// smaller, more specific ones win), then the painted vegetation, pavement and water.
/// </summary>
public static class StaticDriverBuilder
{
    private const float FillFloat = -9999f;
    private const int FillInt = -9999;
    private const sbyte FillByte = -127;

    public static StaticDriverModel Build(StaticDriverInputs inputs)
    {
        var d = inputs?.Domain ?? throw new ArgumentException("The static driver needs a PALM Domain.");
        if (d.Dx != d.Dy)
            throw new ArgumentException("The static driver is rasterized on square cells; the domain's dx and dy differ.");
        int nx = d.CellsX, ny = d.CellsY, n = nx * ny;
        double size = d.Dx, x0 = d.OriginXModel, y0 = d.OriginYModel;
        TriangleHeightField Field(IEnumerable<Triangle> triangles) => new(triangles, x0, y0, size, nx, ny);
        double CentreX(int i) => x0 + (i + 0.5) * size;
        double CentreY(int j) => y0 + (j + 0.5) * size;

        // Terrain, in model z; cells it misses take the flat base (its lowest point).
        var ground = new double[n];
        var terrainHit = new bool[n];
        int terrainMissed = 0;
        double shift = 0;
        if (inputs.Terrain.Count > 0)
        {
            var terrain = Field(inputs.Terrain);
            double lowest = double.PositiveInfinity;
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    if (terrain.TrySampleHeight(CentreX(i), CentreY(j), out var z))
                    {
                        ground[j * nx + i] = z;
                        terrainHit[j * nx + i] = true;
                        lowest = Math.Min(lowest, z);
                    }
            shift = double.IsPositiveInfinity(lowest) ? 0 : lowest;
            for (int c = 0; c < n; c++)
                if (!terrainHit[c]) { ground[c] = shift; terrainMissed++; }
        }
        var zt = ground.Select(z => (float)(z - shift)).ToArray();

        // Buildings: roof height above the ground; where two overlap the higher roof wins.
        var buildings2D = Enumerable.Repeat(FillFloat, n).ToArray();
        var buildingId = Enumerable.Repeat(FillInt, n).ToArray();
        for (int b = 0; b < inputs.Buildings.Count; b++)
        {
            var roof = Field(inputs.Buildings[b]);
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    int c = j * nx + i;
                    if (!roof.TrySampleHeight(CentreX(i), CentreY(j), out var top)) continue;
                    var height = (float)(top - ground[c]);
                    if (height > 0 && height > buildings2D[c])
                    {
                        buildings2D[c] = height;
                        buildingId[c] = b + 1;
                    }
                }
        }
        var isBuilding = buildingId.Select(id => id != FillInt).ToArray();
        int buildingCells = isBuilding.Count(x => x);

        // Tree crowns: leaves on every level whose centre lies between the crown's underside and top.
        var columns = new List<(int Cell, double Bottom, double Top)>();
        foreach (var crown in inputs.TreeCrowns)
        {
            var top = Field(crown);
            // The underside is the highest surface of the crown turned upside down.
            var underside = Field(crown.Select(t => new Triangle(t.Ax, t.Ay, -t.Az, t.Bx, t.By, -t.Bz, t.Cx, t.Cy, -t.Cz)));
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    if (top.TrySampleHeight(CentreX(i), CentreY(j), out var zTop)
                        && underside.TrySampleHeight(CentreX(i), CentreY(j), out var negBottom))
                    {
                        int c = j * nx + i;
                        columns.Add((c, Math.Max(0, -negBottom - ground[c]), zTop - ground[c]));
                    }
        }
        float[] zlad = [];
        float[] lad = [];
        int treeColumns = 0;
        double tallest = columns.Count == 0 ? 0 : columns.Max(col => col.Top);
        if (tallest > 0)
        {
            // PALM's zlad levels: the surface, then the centres of the dz layers, (k − ½)·dz.
            int levels = (int)Math.Ceiling(tallest / d.Dz) + 1;
            zlad = Enumerable.Range(0, levels).Select(k => k == 0 ? 0f : (float)((k - 0.5) * d.Dz)).ToArray();
            lad = Enumerable.Repeat(FillFloat, levels * n).ToArray();
            var leafy = new bool[n];
            foreach (var (cell, bottom, top) in columns)
                for (int k = 1; k < levels; k++)
                    if (zlad[k] >= bottom && zlad[k] <= top)
                    {
                        lad[k * n + cell] = (float)inputs.LeafAreaDensity;
                        leafy[cell] = true;
                    }
            treeColumns = leafy.Count(x => x);
            if (treeColumns == 0) { zlad = []; lad = []; }
        }

        // Surface classes: the ground default, land cover, then the painted surfaces.
        var kind = new PalmSurfaceKind[n];
        var type = Enumerable.Repeat(inputs.GroundDefaultVegetation, n).ToArray();
        var dem = new Dem(nx, ny, size, x0, y0);
        var rings = inputs.LandCover.Select(p => p.RingXY).ToList();
        foreach (var index in LandCoverRoughness.OrderMostSpecificFirst(rings).Reverse())
        {
            var patch = inputs.LandCover[index];
            PolygonRaster.Fill(dem, patch.RingXY, c => { kind[c] = patch.Kind; type[c] = patch.TypeId; });
        }
        foreach (var (surfaces, surfaceKind, surfaceType) in new[]
                 {
                     (inputs.VegetationSurfaces, PalmSurfaceKind.Vegetation, inputs.VegetationType),
                     (inputs.PavementSurfaces, PalmSurfaceKind.Pavement, inputs.PavementType),
                     (inputs.WaterSurfaces, PalmSurfaceKind.Water, inputs.WaterType),
                 })
        {
            if (surfaces.Count == 0) continue;
            var paint = Field(surfaces);
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    if (paint.TrySampleHeight(CentreX(i), CentreY(j), out _))
                    {
                        kind[j * nx + i] = surfaceKind;
                        type[j * nx + i] = surfaceType;
                    }
        }

        var vegetation = Enumerable.Repeat(FillByte, n).ToArray();
        var pavement = Enumerable.Repeat(FillByte, n).ToArray();
        var water = Enumerable.Repeat(FillByte, n).ToArray();
        var soil = Enumerable.Repeat(FillByte, n).ToArray();
        var buildingType = Enumerable.Repeat(FillByte, n).ToArray();
        var fraction = Enumerable.Repeat(FillFloat, 3 * n).ToArray();
        int vegetationCells = 0, pavementCells = 0, waterCells = 0;
        for (int c = 0; c < n; c++)
        {
            // A building cell is all building: no surface class, soil or fraction.
            if (isBuilding[c]) { buildingType[c] = inputs.BuildingType; continue; }
            for (int layer = 0; layer < 3; layer++) fraction[layer * n + c] = layer == (int)kind[c] ? 1f : 0f;
            switch (kind[c])
            {
                case PalmSurfaceKind.Vegetation: vegetation[c] = type[c]; soil[c] = inputs.SoilType; vegetationCells++; break;
                case PalmSurfaceKind.Pavement: pavement[c] = type[c]; soil[c] = inputs.SoilType; pavementCells++; break;
                default: water[c] = type[c]; waterCells++; break;
            }
        }

        return new StaticDriverModel
        {
            Domain = d,
            Zt = zt,
            TerrainShift = shift,
            TerrainMissedCells = terrainMissed,
            Buildings2D = buildings2D,
            BuildingId = buildingId,
            BuildingTypeField = buildingType,
            BuildingCells = buildingCells,
            VegetationTypeField = vegetation,
            PavementTypeField = pavement,
            WaterTypeField = water,
            SoilTypeField = soil,
            VegetationCells = vegetationCells,
            PavementCells = pavementCells,
            WaterCells = waterCells,
            SurfaceFraction = fraction,
            ZladLevels = zlad,
            Lad = lad,
            TreeColumns = treeColumns,
        };
    }
}
