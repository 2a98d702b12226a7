namespace GalsaNex.Visualization;

/// <summary>How the samples in one hex cell merge into a single value.</summary>
public enum HexAggregate
{
    /// <summary>
    /// Mean is zero, so a default aggregate averages.
    /// </summary>
    Mean,
    Max,
    Min,
    Sum,
    Count
}
