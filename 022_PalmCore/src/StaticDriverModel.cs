namespace Palm.Core;

/// <summary>
/// A static driver rasterized onto a <see cref="PalmDomain"/>: every 2-D field holds
/// CellsY × CellsX values, row by row in y with x fastest; fill values mark cells without a class.
/// </summary>
public sealed class StaticDriverModel
{
    public required PalmDomain Domain { get; init; }

    /// <summary><c>origin_time</c> of the driver.</summary>
    public string OriginTime { get; init; } = PalmDefaults.OriginDateTime;

    /// <summary>Terrain height above the lowest terrain point (m).</summary>
    public required float[] Zt { get; init; }

    /// <summary>How far the terrain was lowered so that its lowest point is z = 0 (the driver's origin_z).</summary>
    public double TerrainShift { get; init; }

    /// <summary>Cells the terrain input did not cover, filled with the flat base.</summary>
    public int TerrainMissedCells { get; init; }

    public required float[] Buildings2D { get; init; }
    public required int[] BuildingId { get; init; }
    public required sbyte[] BuildingTypeField { get; init; }
    public int BuildingCells { get; init; }

    public required sbyte[] VegetationTypeField { get; init; }
    public required sbyte[] PavementTypeField { get; init; }
    public required sbyte[] WaterTypeField { get; init; }
    public required sbyte[] SoilTypeField { get; init; }
    public int VegetationCells { get; init; }
    public int PavementCells { get; init; }
    public int WaterCells { get; init; }

    /// <summary>Vegetation, pavement and water fractions, 3 × CellsY × CellsX.</summary>
    public required float[] SurfaceFraction { get; init; }

    /// <summary>Heights of the leaf-area-density levels; empty without a canopy.</summary>
    public float[] ZladLevels { get; init; } = [];

    /// <summary>Leaf area density, ZladLevels × CellsY × CellsX.</summary>
    public float[] Lad { get; init; } = [];

    /// <summary>Columns holding leaves.</summary>
    public int TreeColumns { get; init; }

    public bool HasCanopy => TreeColumns > 0 && ZladLevels.Length > 0;
}
