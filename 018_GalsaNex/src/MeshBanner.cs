using System.Linq;
using System.Globalization;

namespace GalsaNex;

/// <summary>
/// Compact text for the mesh size: the measured cell count when a mesh exists, otherwise the
/// estimate with its band.
/// </summary>
public static class MeshBanner
{
    /// <summary>
    /// The measured cell count formatted compactly (<c>1.2M cells</c>) when it is known; otherwise
    /// the estimate from <see cref="Cells(long)"/>. Empty when neither is available.
    /// </summary>
    public static string Size(long measuredCells, long estimatedCells)
    {
        // A measured count of zero or less falls back to the estimate, so an empty mesh shows the
        // estimate instead.
        return measuredCells > 0 ? $"{Compact(measuredCells)} cells" : Cells(estimatedCells);
    }

    /// <summary>&quot;~1.1M cells (893.0k-1.3M)&quot;, or empty when there is no estimate.</summary>
    /// <remarks>
    /// The band is the one <see cref="MeshSizeEstimator.Range(long)"/> computes for the estimate.
    /// </remarks>
    public static string Cells(long estimate)
    {
        // A zero or negative estimate gives an empty string, so callers can test for empty instead
        // of null.
        if (estimate <= 0) return "";

        (long lo, long hi) = MeshSizeEstimator.Range(estimate);
        return $"~{Compact(estimate)} cells ({Compact(lo)}-{Compact(hi)})";
    }

    /// <summary>M/k suffix: 1,105,000 -&gt; "1.1M"; 893,000 -&gt; "893.0k"; 950 -&gt; "950".</summary>
    internal static string Compact(long count)
    {
        // The sign is split off so the thresholds compare magnitudes. For example, -1500 gives
        // "-1.5k".
        string sign = count < 0 ? "-" : "";
        // Math.Abs throws OverflowException for long.MinValue.
        long magnitude = Math.Abs(count);
        // Values just under a threshold can round up across it: 999,950 prints as "1000.0k", not
        // "1.0M".
        return magnitude < 1_000 ? sign + magnitude.ToString(CultureInfo.InvariantCulture)
             : magnitude < 1_000_000 ? FormattableString.Invariant($"{sign}{magnitude / 1_000.0:0.0}k")
             : FormattableString.Invariant($"{sign}{magnitude / 1_000_000.0:0.0}M");
    }
}
