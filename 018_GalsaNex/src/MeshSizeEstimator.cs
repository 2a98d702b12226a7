namespace GalsaNex;

// Cell-count estimate for a mesh: background cells plus refined volumes and surface shells.
public static class MeshSizeEstimator
{
    /// <summary>Shell layers per refined surface.</summary>
    public const double SurfaceShellCells = 3;

    /// <summary>Factor applied to the raw sum.</summary>
    public const double CalibrationFactor = 1.0;

    /// <summary>Where the reported number sits inside the estimated range.</summary>
    public const double SpreadLow = 0.54;
    /// <summary>
    /// Example: an estimate of 1000000 gives the range 540000 to 1870000.
    /// </summary>
    public const double SpreadHigh = 1.87;

    /// <param name="backgroundCells">Cells of the background mesh.</param>
    /// <param name="volumes">Refined volumes with their cellSize.</param>
    /// <param name="surfaces">Surface pieces with their cellSize.</param>
    public static long Estimate(
        long backgroundCells,
        IEnumerable<RefinedVolume>? volumes = null,
        IEnumerable<RefinedSurface>? surfaces = null)
        => (long)Math.Round(Sum(backgroundCells, volumes, surfaces) * CalibrationFactor);

    /// <summary>The raw sum before calibration.</summary>
    public static double Sum(
        long backgroundCells,
        IEnumerable<RefinedVolume>? volumes = null,
        IEnumerable<RefinedSurface>? surfaces = null)
    {
        // A negative background count is treated as zero.
        var total = (double)Math.Max(0, backgroundCells);
        if (volumes is not null)
            foreach (var v in volumes)
                if (v.Volume > 0 && v.CellSize > 0)
                    total += v.Volume / (v.CellSize * v.CellSize * v.CellSize);
        if (surfaces is not null)
            foreach (var s in surfaces)
                if (s.Area > 0 && s.CellSize > 0)
                    total += SurfaceShellCells * s.Area / (s.CellSize * s.CellSize);
        return total;
    }

    /// <summary>Low..high spread around <paramref name="estimate"/>; (0,0) for a non-positive estimate.</summary>
    public static (long low, long high) Range(long estimate)
        => estimate <= 0
            ? (0, 0)
            : ((long)Math.Round(estimate * SpreadLow / CalibrationFactor),
               (long)Math.Round(estimate * SpreadHigh / CalibrationFactor));

    /// <param name="Volume">m³.</param>
    public readonly record struct RefinedVolume(double Volume, double CellSize);
    /// <param name="Area">m² of the surface piece.</param>
    public readonly record struct RefinedSurface(double Area, double CellSize);
}
