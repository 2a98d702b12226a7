using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>
///     Acceptance thresholds for the dispersion statistics. Each threshold is optional; a missing one
///     is not checked, and a statistic that is <c>NaN</c> fails any threshold set on it.
/// </summary>
public sealed record DispersionAcceptance
{
    /// <summary>The CWE quality bands: FAC2 >= 0.5, NMSE < 4, |FB| <= 0.3, q >= 0.66.</summary>
    public static DispersionAcceptance CweQualityBands { get; } = new()
    {
        Name = "CWE quality bands (FAC2>=0.5, NMSE<4, |FB|<=0.3, q>=0.66)",
        MinFac2 = 0.5,
        MaxNmse = 4,
        MaxAbsFb = 0.3,
        MinHitRate = 0.66
    };

    /// <summary>The thresholds Hanna and Chang proposed for urban fields.</summary>
    public static DispersionAcceptance HannaChang2012Urban { get; } = new()
    {
        Name = "Hanna & Chang 2012 urban (FAC2>=0.3, NMSE<6, |FB|<0.67, NAD<0.5)",
        MinFac2 = 0.3,
        MaxNmse = 6,
        MaxAbsFb = 0.67,
        MaxNad = 0.50
    };

    /// <summary>
    /// Any threshold left null is not checked. A record with none set passes every score.
    /// </summary>
    public string Name { get; init; } = "custom";
    public double? MinFac2 { get; init; }
    public double? MaxNmse { get; init; }
    public double? MaxAbsFb { get; init; }
    public double? MinHitRate { get; init; }

    /// <summary>The upper bound on NAD, exclusive.</summary>
    public double? MaxNad { get; init; }

    /// <summary>True when every supplied threshold passes; otherwise <paramref name="failures" /> lists each miss.</summary>
    public bool Passes(DispersionScore score, out IReadOnlyList<string> failures)
    {
        var misses = new List<string>();
        var culture = CultureInfo.InvariantCulture;

        // Each test is a negated comparison, so a NaN statistic counts as a miss rather than
        // slipping through.
        if (MinFac2 is { } minFac2 && !(score.Fac2 >= minFac2))
            misses.Add(string.Create(culture, $"FAC2 {score.Fac2.ToString("F3", culture)} < {minFac2}"));
        // The NMSE bound is exclusive: a score exactly at MaxNmse fails.
        if (MaxNmse is { } maxNmse && !(score.Nmse < maxNmse))
            misses.Add(string.Create(culture, $"NMSE {score.Nmse.ToString("F3", culture)} >= {maxNmse}"));
        // The FB bound is inclusive and applies to the magnitude, so a model that overpredicts and
        // one that underpredicts are treated alike.
        if (MaxAbsFb is { } maxFb && !(Math.Abs(score.Fb) <= maxFb))
            misses.Add(string.Create(culture, $"|FB| {Math.Abs(score.Fb).ToString("F3", culture)} > {maxFb}"));
        if (MinHitRate is { } minHit && !(score.HitRate >= minHit))
            misses.Add(string.Create(culture, $"q {score.HitRate.ToString("F3", culture)} < {minHit}"));
        // The NAD bound is exclusive, like the NMSE bound.
        if (MaxNad is { } maxNad && !(score.Nad < maxNad))
            misses.Add(string.Create(culture, $"NAD {score.Nad.ToString("F3", culture)} >= {maxNad}"));

        // The list is handed back even when empty, so callers can always enumerate it.
        failures = misses;
        return misses.Count == 0;
    }

    /// <summary>A one-line verdict naming the standard, the score, and what missed if anything did.</summary>
    public string Describe(DispersionScore score)
    {
        var passed = Passes(score, out var failures);
        var report = new StringBuilder();
        // The score's ToString supplies the statistics, and each miss goes on its own indented
        // line below.
        report.Append(passed ? "PASS " : "FAIL ").Append(Name).Append(": ").Append(score);
        foreach (var failure in failures)
            report.Append("\n  - ").Append(failure);

        return report.ToString();
    }
}
