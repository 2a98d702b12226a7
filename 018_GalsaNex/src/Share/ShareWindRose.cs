#pragma warning disable CS1591
using System;
using System.Linq;

namespace GalsaNex.Share
{
  /// <summary>
  /// A wind rose in a share pack: directions, sector frequencies, wind-speed bin edges and the
  /// speed histogram of each sector.
  /// </summary>
  public sealed class ShareWindRose
  {
    public string Title { get; set; } = "Wind rose";
    public string Source { get; set; } = "";

    /// <summary>Direction of each sector in degrees.</summary>
    public double[] Directions { get; set; } = Array.Empty<double>();

    /// <summary>Frequency of each sector.</summary>
    public double[] Frequencies { get; set; } = Array.Empty<double>();

    /// <summary>Wind-speed bin edges (m/s) shared by every sector.</summary>
    public double[] SpeedBinEdges { get; set; } = Array.Empty<double>();

    /// <summary>Rows parallel to <see cref="Directions"/>: the speed histogram of each sector.</summary>
    public double[][] Histogram { get; set; } = Array.Empty<double[]>();

    /// <summary>Fraction of observations recorded as calm.</summary>
    public double CalmFraction { get; set; }

    /// <summary>
    /// Builds a wind rose from evaluated wind conditions. Arrays are copied with Clone, so later
    /// edits to the conditions do not change the rose.
    /// </summary>
    public static ShareWindRose FromWindConditions(WindConditions wc, string title = null)
    {
      if (wc == null) throw new ArgumentNullException(nameof(wc));
      var station = wc.Station;
      // The source joins only the non-blank station fields, e.g. "Name · Period" when the provider
      // is missing. It is empty when there is no station.
      string source = station == null ? "" :
        string.Join(" · ", new[] { station.Name, station.Provider, station.Period }
          .Where(s => !string.IsNullOrWhiteSpace(s)));
      return new ShareWindRose
      {
        Title = title ?? "Wind rose",
        Source = source,
        Directions = wc.Sectors.Select(s => s.Direction).ToArray(),
        Frequencies = wc.Sectors.Select(s => s.Frequency).ToArray(),
        SpeedBinEdges = (double[])(wc.SpeedBinEdges ?? Array.Empty<double>()).Clone(),
        Histogram = wc.Sectors.Select(s => (double[])(s.SpeedHistogram ?? Array.Empty<double>()).Clone()).ToArray(),
        CalmFraction = wc.CalmFraction,
      };
    }
  }
}
#pragma warning restore CS1591
