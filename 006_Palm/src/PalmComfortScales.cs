using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Palm;

/// <summary>
/// The thermal-stress bands of PALM's biometeorology outputs (UTCI, PET, perceived temperature), so a
/// comfort map reads as shares of the area in each band.
/// </summary>
public static class PalmComfortScales
{
    // Lower bounds (°C) of each band, coldest first; the first band is open below.
    private static readonly (double From, string Band)[] Utci =
    [
        (double.NegativeInfinity, "extreme cold stress"), (-40, "very strong cold stress"), (-27, "strong cold stress"),
        (-13, "moderate cold stress"), (0, "slight cold stress"), (9, "no thermal stress"), (26, "moderate heat stress"),
        (32, "strong heat stress"), (38, "very strong heat stress"), (46, "extreme heat stress"),
    ];

    private static readonly (double From, string Band)[] Pet =
    [
        (double.NegativeInfinity, "extreme cold stress"), (4, "strong cold stress"), (8, "moderate cold stress"),
        (13, "slight cold stress"), (18, "no thermal stress"), (23, "slight heat stress"), (29, "moderate heat stress"),
        (35, "strong heat stress"), (41, "extreme heat stress"),
    ];

    private static readonly (double From, string Band)[] PerceivedTemperature =
    [
        (double.NegativeInfinity, "extreme cold stress"), (-39, "strong cold stress"), (-26, "moderate cold stress"),
        (-13, "slight cold stress"), (0, "comfortable"), (20, "slight heat stress"), (26, "moderate heat stress"),
        (32, "strong heat stress"), (38, "extreme heat stress"),
    ];

    /// <summary>
    /// "UTCI: 60% moderate heat stress · 40% strong heat stress" — the share of unmasked cells in each band,
    /// largest first; null for a variable without a comfort scale or a field without values.
    /// </summary>
    public static string? Describe(string variable, IReadOnlyList<double> values)
    {
        var name = (variable ?? string.Empty).ToLowerInvariant();
        var (label, scale) = name.Contains("utci") ? ("UTCI", Utci)
            : name.Contains("pet") ? ("PET", Pet)
            : name.Contains("perct") ? ("perceived temperature", PerceivedTemperature)
            : (null, null);
        if (scale == null) return null;

        var valid = values.Where(v => !double.IsNaN(v)).ToList();
        if (valid.Count == 0) return null;
        var shares = valid
            .GroupBy(v => scale.Last(b => v >= b.From).Band)
            .Select(g => (Band: g.Key, Share: (double)g.Count() / valid.Count))
            .OrderByDescending(s => s.Share)
            .Select(s => string.Format(CultureInfo.InvariantCulture, "{0:0}% {1}", s.Share * 100, s.Band));
        return $"{label}: {string.Join(" · ", shares)}";
    }
}
