/*
 * Holds the user's LBM run choices that Execute and ComputeDomainBox read. ToString prints them as
 * one invariant-culture line, with zero timings shown as auto.
 */
using System.Globalization;

namespace LBM;

/// <summary>User settings for an LBM run.</summary>
public sealed class LBMRunSettings
{
    /// <summary>Warm-up time in seconds; zero or less means automatic.</summary>
    public double WarmupSeconds { get; set; }

    /// <summary>Averaging time in seconds; zero or less means automatic.</summary>
    public double AveragingSeconds { get; set; }

    public bool UseGpu { get; set; }

    public LBMRuntimeKind Runtime { get; set; }

    /// <summary>
    /// Execute throws and ComputeDomainBox returns null unless this is positive.
    /// </summary>
    public double GridSpacing { get; set; } = 1.0;

    /// <summary>
    /// Execute clamps negative values to zero.
    /// </summary>
    public double InflowDirectionJitterDegrees { get; set; } = 5.0;

    public double VegetationDragPerMeter { get; set; } = 0.25;

    /// <summary>
    /// Values below one run a single case.
    /// </summary>
    public int EnsembleRuns { get; set; } = 1;

    public double ProbeHeight { get; set; } = 1.5;

    public double ProbeSpacing { get; set; } = 2.0;

    /// <summary>
    /// These four factors multiply the geometry height to size the domain margins, unless a domain
    /// override gives metres.
    /// </summary>
    public double UpstreamFactor { get; set; } = 5.0;

    public double DownstreamFactor { get; set; } = 10.0;

    public double SideFactor { get; set; } = 5.0;

    public double TopFactor { get; set; } = 3.0;

    public string Image { get; set; } = "";

    public override string ToString()
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        string warmup = WarmupSeconds > 0.0 ? WarmupSeconds.ToString(inv) + " s" : "auto";
        string averaging = AveragingSeconds > 0.0 ? AveragingSeconds.ToString(inv) + " s" : "auto";
        string ensemble = EnsembleRuns > 1 ? $", ensemble={EnsembleRuns}" : "";
        return $"LBM: dx={GridSpacing.ToString(inv)} m, warmup={warmup}, " +
               $"avg={averaging}, probe z={ProbeHeight.ToString(inv)} m " +
               $"@ {ProbeSpacing.ToString(inv)} m, {(UseGpu ? "GPU" : "CPU")}, runtime={Runtime}{ensemble}";
    }
}
