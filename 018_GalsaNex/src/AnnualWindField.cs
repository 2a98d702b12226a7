namespace GalsaNex;

/// <summary>A whole year of a multi-point wind field: probes × hours.</summary>
/// <remarks>The stores are float32, one year-long row per probe.</remarks>
public sealed class AnnualWindField
{
    public AnnualWindField(float[][] speeds, double[][]? points = null, string? quantity = null, double? peakFactor = null)
    {
        // A null speed array becomes empty, giving 0 probes and 0 hours.
        Speeds = speeds ?? Array.Empty<float[]>();
        Points = points;
        // A blank quantity falls back to the wind speed label.
        Quantity = string.IsNullOrWhiteSpace(quantity) ? "Wind Speed (m/s)" : quantity;
        PeakFactor = peakFactor;
    }
    /// <summary>The gusting field's peak factor, if any.</summary>
    public double? PeakFactor { get; }
    public float[][] Speeds { get; }
    public double[][]? Points { get; }
    public string Quantity { get; }
    public int ProbeCount => Speeds.Length;
    /// <summary>
    /// Hours are read off the first row alone, so all rows are expected to share its length. A null
    /// first row gives 0.
    /// </summary>
    public int HourCount => Speeds.Length == 0 || Speeds[0] == null ? 0 : Speeds[0].Length;
    public override string ToString() => $"{Quantity}: {ProbeCount} probes × {HourCount} h";
}
