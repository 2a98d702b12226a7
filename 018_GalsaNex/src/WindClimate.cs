using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaNex;

/// <summary>
/// Directional wind climate at a <b>specific site</b>: a table of direction
/// sectors per <see cref="AnnualPeriod">period</see>. It can be
/// transfer-corrected from a source station to the site, and it carries
/// per-sector Weibull fits.
///
/// <para>
/// Calm hours (below <see cref="CalmThresholdMs"/>) are their own category and
/// never a sector. Hours with a speed but no direction are counted
/// (<see cref="WindClimatePeriod.UndirectedHours"/>) but not attributed to a
/// sector. Tables missing from <see cref="Periods"/> are derived from
/// <see cref="Basis"/> on demand through <see cref="WindClimateBuilder"/>.
/// </para>
///
/// <para>
/// Serialises to a self-describing JSON document tagged with <see cref="Schema"/>.
/// </para>
/// </summary>
public sealed class WindClimate
{
    /// <summary>The schema/version string carried by the JSON file.</summary>
    public const string SchemaName = "galredor-wind-climate/1";

    /// <summary>Hours per average (365.25-day) year — the denominator for "hours per year".</summary>
    public const double HoursPerYear = 8766d;

    /// <summary>The five periods every climate always carries.</summary>
    public static readonly AnnualPeriod[] StandardPeriods =
    [
        AnnualPeriod.Year, AnnualPeriod.Winter, AnnualPeriod.Spring, AnnualPeriod.Summer, AnnualPeriod.Autumn
    ];

    /// <summary>Speed-band edges of the stacked rose, m/s.</summary>
    public static readonly double[] RoseBandEdges = [2.0, 4.0, 6.0, 8.0, 10.0, 15.0];

    /// <summary>Stable, indented JSON — hand-inspectable, diff-able, schema-checkable.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Checked on load against SchemaName. A default-constructed climate already carries the
    /// current schema.
    /// </summary>
    public string Schema { get; set; } = SchemaName;

    /// <summary>Human label, e.g. station name, station id and record span.</summary>
    public string Name { get; set; } = "";

    /// <summary>Directional resolution, e.g. 24 (15°) or 36 (10°).</summary>
    public int SectorCount { get; set; } = 36;

    /// <summary>Below this a reading belongs to the calm category, not a direction.</summary>
    public double CalmThresholdMs { get; set; } = 0.5;

    /// <summary>Height the speeds refer to (m).</summary>
    public double ReferenceHeightM { get; set; } = 10d;

    public WindClimateProvenance Provenance { get; set; } = new();

    /// <summary>Source station → site relation; <c>null</c> when not set.</summary>
    public WindSite? Site { get; set; }

    /// <summary>
    /// Transfer ratio currently applied to the speeds — 1.0 with no transfer.
    /// </summary>
    public double TransferFactor { get; set; } = 1d;

    /// <summary>Which standard produced <see cref="TransferFactor"/>, or <c>null</c>.</summary>
    public string? TransferStandard { get; set; }

    /// <summary>Terrain category names the transfer went between, when known.</summary>
    public string? SourceTerrain { get; set; }
    public string? SiteTerrain { get; set; }

    /// <summary>
    /// Speed (m/s) the Weibull fits are truncated at; scaled along with the speeds
    /// by a transfer.
    /// </summary>
    public double TruncationMs { get; set; }

    /// <summary>The stored period tables.</summary>
    public List<WindClimatePeriod> Periods { get; set; } = [];

    /// <summary>
    /// The observations the statistics came from, used to derive period tables
    /// on demand; <c>null</c> when the file carries only the stored tables.
    /// </summary>
    public WindClimateBasis? Basis { get; set; }

    /// <summary>A DOI/report reference carried with a site's own measurement.</summary>
    public string? Citation { get; set; }

    /// <summary>
    /// This value is computed from other properties, so it is not written to the document.
    /// </summary>
    [JsonIgnore]
    public bool HasTransfer => !string.IsNullOrEmpty(TransferStandard)
                               && Math.Abs(TransferFactor - 1d) > 1e-9;

    /// <summary>
    /// This value follows from SectorCount and is not serialised.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<double> Directions =>
        Enumerable.Range(0, SectorCount).Select(i => i * 360d / SectorCount).ToList();

    /// <summary>The table for a period. A <see cref="Basis"/>-carrying climate
    /// derives any of them on first request (<see cref="WindClimateBuilder.ComputePeriod"/>),
    /// cached — the "tables computed on demand" behaviour.</summary>
    public WindClimatePeriod For(AnnualPeriod period)
    {
        // A stored table always wins over a derivable one, even when a basis is present.
        var have = Periods.FirstOrDefault(p => p.Period == period);
        if (have is not null) return have;
        if (Basis is null)
            throw new InvalidOperationException(
                $"{Name} carries no {AnnualPeriods.Label(period)} table and no per-year basis to derive one from.");
        // Only tables missing from Periods reach this point. Each derived period is computed once
        // and then cached until a transfer clears the cache. GetOrAdd may run the factory more
        // than once under contention, but only one result is kept.
        return _derived.GetOrAdd(period,
            p => WindClimateBuilder.ComputePeriod(this, p, null));
    }

    /// <summary>Whether the period is available — stored, or derivable from the basis.</summary>
    public bool Has(AnnualPeriod period) =>
        Basis is not null || Periods.Any(p => p.Period == period);

    /// <summary>
    /// The hemisphere-safe seasonal label: "Summer (Jun-Aug)" in the north,
    /// "Winter (Jun-Aug)" in the south. The calendar months never move; the
    /// season's name does.
    /// </summary>
    public static string SeasonName(AnnualPeriod period, double latitude)
    {
        if (period == AnnualPeriod.Year) return "Year";
        // Any negative latitude counts as southern, and 0° counts as northern.
        bool south = latitude < 0;
        var calendar = period switch
        {
            AnnualPeriod.Winter => "Dec-Feb",
            AnnualPeriod.Spring => "Mar-May",
            AnnualPeriod.Summer => "Jun-Aug",
            AnnualPeriod.Autumn => "Sep-Nov",
            _ => (string?)null,
        };
        // Any period other than the five standard ones keeps its ordinary label, with no month
        // range.
        if (calendar is null) return AnnualPeriods.Label(period);
        var named = period switch
        {
            AnnualPeriod.Winter => south ? "Summer" : "Winter",
            AnnualPeriod.Spring => south ? "Autumn" : "Spring",
            AnnualPeriod.Summer => south ? "Winter" : "Summer",
            _ => south ? "Spring" : "Autumn",
        };
        return $"{named} ({calendar})";
    }

    /// <summary>Period tables derived from <see cref="Basis"/> by <see cref="For"/>;
    /// cleared when a transfer is applied.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<AnnualPeriod, WindClimatePeriod>
        _derived = new();

    // ------------------------------------------------------------------
    // Source → site transfer
    // ------------------------------------------------------------------

    /// <summary>
    /// Apply the EN 1991-1-4:2005+A1:2010 terrain factor. The new factor is
    /// divided by the current <see cref="TransferFactor"/> before it scales the
    /// speeds, so repeated applications do not compound. The Weibull scale c and
    /// the truncation point scale too, so the tail stays consistent with the means.
    /// </summary>
    public WindClimate ApplyEn1991Transfer(TerrainCategory sourceTerrain,
                                           TerrainCategory siteTerrain, double heightM)
    {
        double factor = WindClimateTransfer.En1991Factor(sourceTerrain, siteTerrain, heightM);
        // Dividing by the factor already applied makes each call move from the current state to
        // the new target. For example, a climate at ×1.2 asked for ×0.9 scales by 0.75, ending at
        // 0.9 of the source speeds rather than 1.08. TransferFactor must never be zero here, or
        // the ratio becomes infinite.
        double f = factor / TransferFactor;   // ratio relative to the factor already applied
        foreach (var p in Periods)
        foreach (var s in p.Sectors)
        {
            s.MeanSpeed *= f;
            s.MaxSpeed *= f;
            if (s.WeibullC.HasValue) s.WeibullC = s.WeibullC.Value * f;
        }
        // The truncation point is scaled by the same ratio as c, so Survival() sees the tail in
        // the same units as the scaled fits.
        TruncationMs *= f;
        TransferFactor = factor;
        // Derived tables were built from the basis, not from Periods, so they are dropped here and
        // rebuilt on the next For() call at the current state.
        _derived.Clear();                     // scaled means → derived tables recomputed
        TransferStandard = "EN 1991-1-4:2005+A1:2010";
        SourceTerrain = sourceTerrain.ToString();
        SiteTerrain = siteTerrain.ToString();
        ReferenceHeightM = heightM;
        return this;
    }

    // ------------------------------------------------------------------
    // Presentation / consumer helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// The rose expressed as one row per direction with stacked speed-band columns
    /// (percent of all available hours).
    /// </summary>
    public (List<string> Bands, double[][] Frequencies) RoseFrequencies(
        AnnualPeriod period, double[]? edges = null)
    {
        // The band edges are in m/s and are expected in ascending order.
        edges ??= RoseBandEdges;
        var p = For(period);
        var bands = new List<string>();
        double lo = 0;
        foreach (var edge in edges)
        {
            // Labels are built from the same edges as the columns, so bands[k] always names
            // row[k]. Six edges give seven labels and seven columns.
            bands.Add(string.Create(CultureInfo.InvariantCulture, $"{lo:0.#}-{edge:0.#} m/s"));
            lo = edge;
        }
        bands.Add(string.Create(CultureInfo.InvariantCulture, $"≥ {lo:0.#} m/s"));

        var frequencies = new double[p.Sectors.Count][];
        for (int i = 0; i < p.Sectors.Count; i++)
        {
            var s = p.Sectors[i];
            var row = new double[edges.Length + 1];
            // Sectors without both fit parameters, or with zero probability, leave their row all
            // zeros. Their hours are then missing from the stacked total rather than spread across
            // bands.
            if (s.WeibullC.HasValue && s.WeibullK.HasValue && s.Probability > 0)
            {
                // P(band) from the fitted survival function S(v) = P(U > v),
                // scaled by this sector's probability: band = S(lo) − S(hi), and
                // the tail beyond the last edge is S(last edge).
                double prev = 1d;
                for (int k = 0; k < edges.Length; k++)
                {
                    double cdf = WindClimateWeibull.Survival(edges[k], s.WeibullK.Value,
                                                             s.WeibullC.Value, TruncationMs);
                    // The bands telescope. Their sum plus the tail equals 100·Probability, so a
                    // row adds up to the sector's share in percent. The edges must ascend, or a
                    // band comes out negative.
                    row[k] = 100d * s.Probability * (prev - cdf);
                    prev = cdf;
                }
                // The final column is the open-ended band above the last edge. It matches the "≥"
                // label added after the edge loop.
                row[edges.Length] = 100d * s.Probability * prev;
            }
            frequencies[i] = row;
        }
        return (bands, frequencies);
    }

    /// <summary>One-line descriptor for dashboards and logs.</summary>
    public string Summary()
    {
        // Only a stored Year table is read here, so Summary() never triggers a derivation from the
        // basis. A climate with no stored Year omits the calm part.
        var year = Periods.FirstOrDefault(p => p.Period == AnnualPeriod.Year);
        var sb = new System.Text.StringBuilder(Name);
        sb.Append(string.Create(CultureInfo.InvariantCulture, $" · {SectorCount} sectors"));
        if (year is not null)
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $" · calm {100d * year.CalmFraction:0.#}%"));
        if (HasTransfer)
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $" · ×{TransferFactor:0.###} ({SourceTerrain}→{SiteTerrain})"));
        return sb.ToString();
    }

    /// <summary>
    /// The per-sector table as Markdown: probability, hours, mean and max speed,
    /// and the tail fit.
    /// </summary>
    public string SectorTableMarkdown(AnnualPeriod period)
    {
        var p = For(period);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("| Sector (° from N) | p (%) | Hours | Mean U (m/s) | Max U (m/s) | Weibull c (m/s) | Weibull k | Fit |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|");
        foreach (var s in p.Sectors)
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"| {s.Direction:0.#} | {100d * s.Probability:0.00} | {s.Hours} | {s.MeanSpeed:0.00} | {s.MaxSpeed:0.0} | {FormatOrNotAvailable(s.WeibullC)} | {FormatOrNotAvailable(s.WeibullK)} | {s.Fit} |"));
        return sb.ToString();
    }

    internal static string FormatOrNotAvailable(double? v) => v.HasValue
        ? v.Value.ToString("0.00", CultureInfo.InvariantCulture) : "n/a";

    /// <summary>Markdown report: provenance, per-year coverage, tables.</summary>
    public string ToMarkdown(bool allPeriods = false)
    {
        var sb = new System.Text.StringBuilder();
        // Provenance can be null after JSON load if the document sets it to null explicitly, so a
        // blank instance is used instead.
        var prov = Provenance ?? new WindClimateProvenance();
        sb.AppendLine($"# Wind climate — {Name}");
        sb.AppendLine();
        sb.AppendLine($"Source: {prov.SourceLabel}");
        if (!string.IsNullOrEmpty(Citation))
            sb.AppendLine($"Citation: {Citation}");
        // NaN is the "not set" default for Latitude, so the location line is written only when a
        // position was recorded.
        if (!double.IsNaN(prov.Latitude))
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"Location: {prov.Latitude:0.####}, {prov.Longitude:0.####}" +
                $"{(prov.ElevationM is { } el ? ", " + el.ToString("0", CultureInfo.InvariantCulture) + " m a.s.l." : "")}, speeds at {prov.HeightM:0.#} m"));
        if (Site?.DistanceToStationKm is { } d)
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Site: {d:0.#} km from the source location"));
        if (!string.IsNullOrEmpty(prov.ExposureNote))
            sb.AppendLine($"Exposure: {prov.ExposureNote}");
        foreach (var n in prov.Notes ?? new List<string>())
            sb.AppendLine($"Note: {n}");

        if (prov.Years.Count > 0)
        {
            var used = prov.Years.Where(y => y.Used).ToList();
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"Record: {prov.Coverage} — {used.Count} of {prov.Years.Count} year-blocks used, " +
                $"{used.Sum(y => y.ValidHours) / HoursPerYear:0.#} years of valid hours"));
            var dropped = prov.Years.Where(y => !y.Used).ToList();
            if (dropped.Count > 0)
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Dropped (< {100 * prov.MinCompleteness:0} % complete): ") +
                              string.Join(", ", dropped.Select(y => string.Create(CultureInfo.InvariantCulture, $"{y.Label} {100 * y.Completeness:0} %"))));
        }

        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Calm: < {CalmThresholdMs:0.##} m/s (its own category, never a sector); " +
            $"Weibull fits truncated at {TruncationMs:0.###} m/s"));
        sb.AppendLine(HasTransfer
            ? string.Create(CultureInfo.InvariantCulture,
                $"Transfer: {TransferStandard}, {SourceTerrain} → {SiteTerrain} at {ReferenceHeightM:0.#} m, ×{TransferFactor:0.###}")
            : "Transfer: none (source speeds)");
        sb.AppendLine();

        // Without allPeriods only the Year table is written. Each period goes through For(), so it
        // may be derived on demand and throws when neither a stored table nor a basis exists.
        foreach (var period in allPeriods ? StandardPeriods : new[] { AnnualPeriod.Year })
        {
            var p = For(period);
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"## {p.Name} — {p.ValidHours} h, calm {100d * p.CalmFraction:0.#} %" +
                $"{(p.UndirectedHours > 0 ? ", " + p.UndirectedHours.ToString(CultureInfo.InvariantCulture) + " h without a direction (excluded)" : "")}"));
            sb.AppendLine();
            sb.Append(SectorTableMarkdown(period));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // JSON
    // ------------------------------------------------------------------

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static WindClimate FromJson(string json)
    {
        // A JSON literal null deserialises to null and is reported as an empty document.
        var model = JsonSerializer.Deserialize<WindClimate>(json, JsonOptions)
                    ?? throw new InvalidDataException("Empty wind-climate document.");
        // The comparison is ordinal and exact, so a different version suffix is rejected rather
        // than read with a possibly different layout.
        if (!string.Equals(model.Schema, SchemaName, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Not a wind-climate document (schema '{model.Schema}', expected '{SchemaName}').");
        return model;
    }

    public override string ToString() => "Wind climate: " + Summary();
}

/// <summary>One period table: the sectors plus the bookkeeping around them.</summary>
public sealed class WindClimatePeriod
{
    public AnnualPeriod Period { get; set; }
    public string? Name { get; set; }
    /// <summary>Hours entering the statistics.</summary>
    public int ValidHours { get; set; }
    /// <summary>Calm hours — below the threshold; their own category, never a sector.</summary>
    public int CalmHours { get; set; }
    /// <summary>Hours with a speed but no direction — excluded from the sectors.</summary>
    public int UndirectedHours { get; set; }
    /// <summary>Calm share of the period's hours.</summary>
    public double CalmFraction { get; set; }
    public List<WindClimateSector> Sectors { get; set; } = [];
}

/// <summary>One direction sector of one period.</summary>
public sealed class WindClimateSector
{
    /// <summary>Sector centre, degrees from north (meteorological convention).</summary>
    public double Direction { get; set; }
    /// <summary>
    /// Hours in which the wind blew from this sector. Calm and undirected hours are never counted
    /// here.
    /// </summary>
    public int Hours { get; set; }
    /// <summary>Fraction of the period's available hours that blow from this sector.</summary>
    public double Probability { get; set; }
    public double MeanSpeed { get; set; }
    public double MaxSpeed { get; set; }
    public double? WeibullC { get; set; }
    public double? WeibullK { get; set; }
    /// <summary>The fit method used for this sector, or "none".</summary>
    public string Fit { get; set; } = "none";
    /// <summary>Why the sector carries this fit, or none, when not already evident.</summary>
    public string? FitNote { get; set; }
}

/// <summary>
/// Where the record came from — kept in the JSON so a number's provenance
/// survives being handed around.
/// </summary>
public sealed class WindClimateProvenance
{
    /// <summary>Source of the record — free text.</summary>
    public string? Source { get; set; }
    public string SourceLabel { get; set; } = "";
    public string? StationId { get; set; }
    public string? StationName { get; set; }
    /// <summary>
    /// NaN means no position is known, and the Markdown report tests for it.
    /// </summary>
    public double Latitude { get; set; } = double.NaN;
    public double Longitude { get; set; } = double.NaN;
    public double? ElevationM { get; set; }
    /// <summary>Station exposure flag, or null.</summary>
    public string? Exposure { get; set; }
    public string? ExposureNote { get; set; }
    /// <summary>Anemometer height (m) the speeds already refer to.</summary>
    public double HeightM { get; set; } = 10d;
    public string? Coverage { get; set; }
    public bool LocalTime { get; set; }
    /// <summary>
    /// A fraction of a year's expected hours. Year-blocks below it are listed as dropped in the
    /// report.
    /// </summary>
    public double MinCompleteness { get; set; } = 0.5;
    public DateTime BuiltUtc { get; set; }
    public List<WindClimateYear> Years { get; set; } = [];
    public List<string> Notes { get; set; } = [];
}

/// <summary>Hours found versus expected for one record year, and whether it was used.</summary>
public sealed class WindClimateYear
{
    public string? Label { get; set; }
    public int ExpectedHours { get; set; }
    public int ValidHours { get; set; }
    /// <summary>
    /// ValidHours divided by ExpectedHours, a fraction between 0 and 1. The report shows it as a
    /// percentage.
    /// </summary>
    public double Completeness { get; set; }
    public bool Used { get; set; }
}

/// <summary>
/// How confident the record is about the extreme-wind tail at a probe speed:
/// the exceedance probability with its band, the expected exceedances, and a
/// verdict with a plain-language statement.
/// </summary>
public sealed class TailConfidence
{
    /// <summary>Which probe this entry describes.</summary>
    public int Probe { get; set; }
    /// <summary>Class whose allowance sets the probe speed.</summary>
    public string? ClassLetter { get; set; }
    /// <summary>Activity of the class.</summary>
    public string? Activity { get; set; }
    /// <summary>Probe speed (m/s).</summary>
    public double ThresholdMs { get; set; }
    public double Allowance { get; set; }
    public SpeedReference? Reference { get; set; }
    /// <summary>Probability of exceeding the probe: point estimate and band.</summary>
    public double Probability { get; set; }
    /// <summary>
    /// NaN until a band has been computed.
    /// </summary>
    public double Lower { get; set; } = double.NaN;
    public double Upper { get; set; } = double.NaN;
    public double Level { get; set; }
    /// <summary>Expected exceedances of the probe per year, and over the whole record.</summary>
    public double ExpectedHoursPerYear { get; set; }
    public double ExpectedHoursInRecord { get; set; }
    /// <summary>The allowance verdict.</summary>
    public string? Verdict { get; set; }
    /// <summary>True when the probe speed is within the range the tail actually fitted.</summary>
    public bool Resolved { get; set; }
    /// <summary>Plain-language statement of the band and its implications.</summary>
    public string? Statement { get; set; }
}
