namespace Radiance;

/// <summary>
/// Threshold values the BRE and EN 17037 sunlight criteria are graded against. The values
/// are taken from secondary literature.
/// </summary>
public sealed class SunlightThresholds
{
    /// <summary>
    /// Each read builds a new instance, so changing the returned object never alters the defaults
    /// used elsewhere.
    /// </summary>
    public static SunlightThresholds Default => new SunlightThresholds();

    /// <summary>EN 17037 reference date, 21 March.</summary>
    public (int Month, int Day) En17037Date { get; set; } = (3, 21);
    /// <summary>
    /// Minimum, medium and high are graded against these hours on En17037Date. The level switch
    /// falls back to minimum for any other value.
    /// </summary>
    public double En17037MinimumHours { get; set; } = 1.5;
    public double En17037MediumHours { get; set; } = 3.0;
    public double En17037HighHours { get; set; } = 4.0;

    /// <summary>BRE annual probable sunlight hours limb — fraction of the total available hours in the year.</summary>
    public double ApshAnnualFraction { get; set; } = 0.25;
    /// <summary>BRE annual probable sunlight hours limb — fraction of the total available hours in the year, to be received between 21 Sep and 21 Mar.</summary>
    public double ApshWinterFraction { get; set; } = 0.05;
    /// <summary>Winter window start, 21 September.</summary>
    public (int Month, int Day) WinterFrom { get; set; } = (9, 21);
    /// <summary>Winter window end, 21 March.</summary>
    public (int Month, int Day) WinterTo { get; set; } = (3, 21);

    /// <summary>BRE noticeable-loss test — the retained-sunlight fraction below which a loss becomes material.</summary>
    public double LossRetainedFraction { get; set; } = 0.80;
    /// <summary>BRE noticeable-loss test — the drop in sunlight, as a fraction of the reference value, above which a loss becomes material.</summary>
    public double LossAbsoluteFraction { get; set; } = 0.04;

    /// <summary>
    /// BRE two hours on ground, measured on 21 March.
    /// </summary>
    public (int Month, int Day) AmenityDate { get; set; } = (3, 21);
    /// <summary>
    /// Compared with &gt;=, so a point at exactly 2.0 h passes.
    /// </summary>
    public double AmenityHours { get; set; } = 2.0;
    /// <summary>Fraction of the measured area that must reach <see cref="AmenityHours"/>.</summary>
    public double AmenityAreaFraction { get; set; } = 0.5;
}

/// <summary>
/// One criterion's verdict, together with the <c>Notes</c> that show how it was reached.
/// </summary>
public sealed class ComplianceResult
{
    /// <summary>What was measured, e.g. <c>"EN 17037 sunlight exposure"</c>.</summary>
    public string Metric { get; init; } = "";

    /// <summary>The criterion in words, e.g. <c>"at least 1.5 h on 21 March"</c>.</summary>
    public string Criterion { get; init; } = "";

    /// <summary>The number that was actually compared — the best point's value, the passing area fraction, or the retained fraction for a loss test.</summary>
    public double Value { get; init; }

    /// <summary>What <see cref="Value"/> was compared against, in <see cref="Unit"/>.</summary>
    public double Threshold { get; init; }

    public string Unit { get; init; } = "";

    public bool Passes { get; init; }

    /// <summary>Per-point verdicts where the test has them, otherwise empty.</summary>
    public bool[] PointPasses { get; init; } = Array.Empty<bool>();

    /// <summary>
    /// Every assumption, source caveat and arithmetic step.
    /// </summary>
    public List<string> Notes { get; } = new List<string>();

    public override string ToString()
        => $"{Metric}: {Value:0.##} {Unit} vs {Threshold:0.##} {Unit} — {(Passes ? "PASS" : "FAIL")}";
}

public static class SunlightCompliance
{
    private const string Provenance =
        "Thresholds are secondary-sourced — see SunlightThresholds. Design aid, not a report.";

    /// <summary>
    /// EN 17037 daylight provision — direct sunlight exposure. <c>sunHoursOnDate</c> is the
    /// per-point sunlit duration on the chosen date, which is normally
    /// <see cref="SunlightThresholds.En17037Date"/>. The verdict is on the best point.
    /// </summary>
    public static ComplianceResult En17037SunlightExposure(
        IReadOnlyList<double> sunHoursOnDate,
        SunlightThresholds thresholds = null,
        En17037Level level = En17037Level.Minimum)
    {
        if (sunHoursOnDate == null) throw new ArgumentNullException(nameof(sunHoursOnDate));
        var t = thresholds ?? SunlightThresholds.Default;
        double target;
        switch (level)
        {
            case En17037Level.Medium: target = t.En17037MediumHours; break;
            case En17037Level.High: target = t.En17037HighHours; break;
            default: target = t.En17037MinimumHours; break;
        }

        // Each point is compared with >= target. The overall verdict comes from the best point
        // alone, so one qualifying point is enough to pass.
        var pass = sunHoursOnDate.Select(h => h >= target).ToArray();
        // With no points the best value is 0, which passes only if the target is 0 or less.
        var best = sunHoursOnDate.Count == 0 ? 0.0 : sunHoursOnDate.Max();
        var r = new ComplianceResult
        {
            Metric = "EN 17037 sunlight exposure (" + level.ToString().ToLowerInvariant() + ")",
            Criterion = $"at least {target:0.##} h on {t.En17037Date.Month:00}-{t.En17037Date.Day:00}",
            Value = best,
            Threshold = target,
            Unit = "h",
            Passes = best >= target,
            PointPasses = pass,
        };
        r.Notes.Add($"{pass.Count(p => p)} of {pass.Length} reference points reach the target.");
        r.Notes.Add("Verdict is 'any point qualifies', per the one-habitable-room recommendation.");
        r.Notes.Add(Provenance);
        return r;
    }

    /// <summary>
    /// BRE annual probable sunlight hours — two limbs, annual and winter, both of which must
    /// pass at the same point. Both targets are fractions of the available annual hours.
    /// The verdict passes when any point satisfies both limbs.
    /// </summary>
    public static ComplianceResult Apsh(
        IReadOnlyList<double> annualSunHours,
        IReadOnlyList<double> winterSunHours,
        double availableAnnualHours,
        double availableWinterHours,
        SunlightThresholds thresholds = null)
    {
        if (annualSunHours == null) throw new ArgumentNullException(nameof(annualSunHours));
        if (winterSunHours == null) throw new ArgumentNullException(nameof(winterSunHours));
        if (winterSunHours.Count != annualSunHours.Count)
            throw new ArgumentException("winter and annual series must cover the same points", nameof(winterSunHours));

        var t = thresholds ?? SunlightThresholds.Default;
        // Both targets scale with availableAnnualHours. For example, 1500 available hours give 375
        // h annual and 75 h winter. availableWinterHours only appears in the notes.
        var annualTarget = t.ApshAnnualFraction * availableAnnualHours;
        var winterTarget = t.ApshWinterFraction * availableAnnualHours;
        var pass = new bool[annualSunHours.Count];
        for (int i = 0; i < pass.Length; i++)
            pass[i] = annualSunHours[i] >= annualTarget && winterSunHours[i] >= winterTarget;

        // Value reports the highest annual hours, which need not belong to a point that passes
        // both limbs.
        var best = annualSunHours.Count == 0 ? 0.0 : annualSunHours.Max();
        var r = new ComplianceResult
        {
            Metric = "BRE annual probable sunlight hours",
            Criterion = $"at least {t.ApshAnnualFraction:P0} of APSH annually " +
                        $"and {t.ApshWinterFraction:P0} in winter",
            Value = best,
            Threshold = annualTarget,
            Unit = "h",
            Passes = pass.Any(p => p),
            PointPasses = pass,
        };
        r.Notes.Add($"Annual target {annualTarget:0.#} h, winter target {winterTarget:0.#} h.");
        r.Notes.Add($"Available: {availableAnnualHours:0.#} h annually, {availableWinterHours:0.#} h in winter.");
        r.Notes.Add($"{pass.Count(p => p)} of {pass.Length} points satisfy BOTH limbs.");
        r.Notes.Add(Provenance);
        return r;
    }

    /// <summary>
    /// BRE amenity overshadowing. <c>cellAreas</c> weights each point by the area it
    /// represents; when null every point counts equally, which is only right for a uniform
    /// grid and is noted in the output.
    /// </summary>
    public static ComplianceResult AmenityOvershadowing(
        IReadOnlyList<double> sunHoursOnDate,
        IReadOnlyList<double> cellAreas = null,
        SunlightThresholds thresholds = null)
    {
        if (sunHoursOnDate == null) throw new ArgumentNullException(nameof(sunHoursOnDate));
        if (cellAreas != null && cellAreas.Count != sunHoursOnDate.Count)
            throw new ArgumentException("one area per point, or none", nameof(cellAreas));

        var t = thresholds ?? SunlightThresholds.Default;
        var pass = sunHoursOnDate.Select(h => h >= t.AmenityHours).ToArray();

        double passArea = 0, totalArea = 0;
        for (int i = 0; i < pass.Length; i++)
        {
            // Without areas, each point weighs 1, so the fraction becomes a count of passing
            // points over all points.
            double a = cellAreas != null ? cellAreas[i] : 1.0;
            totalArea += a;
            if (pass[i]) passArea += a;
        }

        // With no points or zero total area, the fraction is 0 and the test fails unless the
        // required fraction is 0 or less.
        var fraction = totalArea > 0 ? passArea / totalArea : 0.0;
        var r = new ComplianceResult
        {
            Metric = "BRE amenity overshadowing",
            Criterion = $"at least {t.AmenityAreaFraction:P0} of the area receives " +
                        $"{t.AmenityHours:0.##} h on {t.AmenityDate.Month:00}-{t.AmenityDate.Day:00}",
            Value = fraction,
            Threshold = t.AmenityAreaFraction,
            Unit = "fraction",
            Passes = fraction >= t.AmenityAreaFraction,
            PointPasses = pass,
        };
        r.Notes.Add($"{passArea:0.#} of {totalArea:0.#} area units reach {t.AmenityHours:0.##} h.");
        if (cellAreas == null)
            r.Notes.Add("Cell areas were not supplied — every point counted equally, which is only correct for a uniform grid.");
        r.Notes.Add(Provenance);
        return r;
    }

    /// <summary>
    /// BRE noticeable-loss test. The loss is material only when BOTH limbs trip:
    /// the retained fraction falls below the threshold AND the absolute drop, measured
    /// against the reference value, exceeds the second threshold.
    /// </summary>
    public static ComplianceResult LossTest(
        double before,
        double after,
        double reference,
        SunlightThresholds thresholds = null,
        string metricName = "BRE loss test")
    {
        var t = thresholds ?? SunlightThresholds.Default;
        // With nothing before, nothing can be lost, so the retained fraction is taken as 1. With
        // no positive reference, the absolute limb is 0 and never trips.
        var retained = before > 0 ? after / before : 1.0;
        var absolute = reference > 0 ? (before - after) / reference : 0.0;
        // The loss is material only when both limbs trip. A large relative loss on a small base,
        // or a large absolute drop that still keeps 80%, is not material on its own.
        var material = retained < t.LossRetainedFraction && absolute > t.LossAbsoluteFraction;

        return new ComplianceResult
        {
            Metric = metricName,
            Criterion = $"loss is material when retained < {t.LossRetainedFraction:P0} " +
                         $"AND the drop exceeds {t.LossAbsoluteFraction:P0} of the reference",
            Value = retained,
            Threshold = t.LossRetainedFraction,
            Unit = "retained fraction",
            Passes = !material,
            Notes =
            {
                $"Before {before:0.##}, after {after:0.##}: retained {retained:P1}, " +
                $"absolute drop {absolute:P1} of reference {reference:0.##}.",
                material
                    ? "Both limbs tripped — the loss is material."
                    : "At least one limb was not tripped — the loss is not material.",
                Provenance,
            }
        };
    }

    /// <summary>
    /// True when a local date falls in the 21 Sep to 21 Mar winter window.
    /// </summary>
    public static bool IsInWinterWindow(DateTime local, SunlightThresholds thresholds = null)
    {
        var t = thresholds ?? SunlightThresholds.Default;
        // The date is encoded as month * 100 + day, so 21 Sep becomes 921. The comparisons ignore
        // the year, and both end dates are inclusive.
        int d = local.Month * 100 + local.Day;
        int from = t.WinterFrom.Month * 100 + t.WinterFrom.Day;
        int to = t.WinterTo.Month * 100 + t.WinterTo.Day;

        // The window wraps the year end: 21 Sep … 31 Dec, then 1 … 21 Mar.
        return from <= to ? d >= from && d <= to : d >= from || d <= to;
    }
}
