namespace GalsaNex;

/// <summary>Options for OpenFOAM log parsing: the rolling-window length and the total iteration count for progress.</summary>
public sealed class OpenFOAMLogParseOptions
{
    /// <summary>
    /// Null when no total iteration count is set.
    /// </summary>
    public double? TotalIterations { get; set; }
    public int RollingWindow { get; set; } = 5;
}
