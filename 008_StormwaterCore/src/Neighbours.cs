namespace Stormwater.Core;

/// <summary>
/// The eight-neighbour template shared by the routing passes, so they cannot disagree about adjacency.
/// </summary>
public static class Neighbours
{
    /// <summary>Sentinel for a cell with nowhere to go: a pit or a basin floor.</summary>
    public const int NoDirection = -1;

    /// <summary>
    /// Column offset per direction: East, NE, North, NW, West, SW, South, SE.
    /// North is +row — north is up throughout this model.
    /// </summary>
    public static readonly int[] Dx = { 1, 1, 0, -1, -1, -1, 0, 1 };

    /// <summary>Row offset per direction: East, NE, North, NW, West, SW, South, SE. North is +row.</summary>
    public static readonly int[] Dy = { 0, 1, 1, 1, 0, -1, -1, -1 };

    /// <summary>
    /// Distance per direction in cell units: 1 for a cardinal step, √2 for a diagonal.
    /// </summary>
    public static readonly double[] Distance =
    {
        1, Math.Sqrt(2), 1, Math.Sqrt(2), 1, Math.Sqrt(2), 1, Math.Sqrt(2)
    };

    /// <summary>The four cardinal directions.</summary>
    public static readonly int[] Cardinals = { 0, 2, 4, 6 };
}
