/*
 * Declares six enumerations with explicit integer values starting at zero, naming options for
 * boundaries, breaklines, buildings, hazard bands, soil groups and storm patterns.
 */
namespace Stormwater.Core;

public enum BoundaryMode
{
    Open = 0,
    Closed = 1,
}

public enum BreaklineMode
{
    Offset = 0,
    Elevation = 1,
    Wall = 2,
}

public enum BuildingMode
{
    Walls = 0,
    RoofToGrade = 1,
}

public enum HazardBand
{
    None = 0,
    Low = 1,
    Moderate = 2,
    Significant = 3,
    Extreme = 4,
}

public enum SoilGroup
{
    A = 0,
    B = 1,
    C = 2,
    D = 3,
}

public enum StormPattern
{
    Uniform = 0,
    AlternatingBlock = 1,
    Chicago = 2,
}
