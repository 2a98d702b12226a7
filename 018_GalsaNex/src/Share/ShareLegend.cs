using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex.Share;

/// <summary>
/// One class of a categorical legend, such as a wind-comfort class: the value it
/// stands for, the label the legend shows, its colour and an optional description.
/// </summary>
public sealed record ShareClass(double Value, string Label, ShareColor Color, string Description = "");

/// <summary>
/// How to paint a layer's values, independent of the data itself.
///
/// Continuous legends are colour ramps over a min/max; categorical legends are a
/// small set of discrete classes, each its own colour, such as the wind-comfort bands.
/// </summary>
public sealed class ShareLegend
{
    public ShareLegendKind Kind { get; init; }

    public string Title { get; init; } = "";
    public string Units { get; init; } = "";

    public IReadOnlyList<ShareColor> Stops { get; init; } = Ramps.Viridis;
    public double Min { get; init; }
    public double Max { get; init; }

    public IReadOnlyList<ShareClass> Classes { get; init; } = Array.Empty<ShareClass>();

    /// <summary>
    /// Builds a continuous legend. An empty pack (no finite range at all) gets a
    /// 0–1 legend instead of an inverted one.
    /// </summary>
    public static ShareLegend Continuous(double min, double max, string units = "",
        IReadOnlyList<ShareColor>? stops = null, string title = "")
    {
        // Checked before the swap, so an infinite end falls back to 0–1 rather than producing an
        // unbounded ramp.
        if (!double.IsFinite(min) || !double.IsFinite(max)) { min = 0; max = 1; }
        // Reversed bounds are swapped rather than rejected, so the ramp always runs from Min to
        // Max.
        if (max < min) (min, max) = (max, min);
        return new ShareLegend
        {
            Kind = ShareLegendKind.Continuous,
            Min = min, Max = max, Units = units ?? "",
            Stops = stops ?? Ramps.Viridis,
            Title = title ?? "",
        };
    }

    /// <summary>Convenience for the host, which has values and units but not a range.</summary>
    public static ShareLegend ContinuousOver(IEnumerable<double> values, string units = "",
        IReadOnlyList<ShareColor>? stops = null)
    {
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        foreach (var v in values ?? Array.Empty<double>())
            if (double.IsFinite(v))
            {
                if (v < min) min = v;
                if (v > max) max = v;
            }
        // Min is still +infinity only when no finite value was seen, including for a null or empty
        // sequence.
        if (double.IsPositiveInfinity(min)) { min = 0; max = 1; }
        // A flat field such as all 3.0 becomes 3–4, so every value samples the first stop rather
        // than dividing by zero.
        if (max - min < 1e-12) max = min + 1;     // one colour everywhere is still viewable
        return Continuous(min, max, units, stops);
    }

    /// <summary>
    /// A categorical legend over the given classes, in order. Colours are the
    /// caller's.
    /// </summary>
    public static ShareLegend Categorical(IReadOnlyList<ShareClass> classes, string title = "")
    {
        // Rejected here so that ClassOf and Entries always have at least one class to work with.
        if (classes == null || classes.Count == 0)
            throw new ArgumentException("A categorical legend needs at least one class.");
        return new ShareLegend
        {
            Kind = ShareLegendKind.Categorical,
            Classes = classes,
            Title = title ?? "",
        };
    }

    /// <summary>
    /// The comfort classes as the viewer should look: lowest first, one colour per
    /// class, in the chosen palette. Valid for any number of criteria too, because
    /// the palette sweeps the whole range rather than indexing a fixed list.
    /// <see cref="ComfortPalette.ClassColor"/> documents the anchors.
    /// </summary>
    public static ShareLegend FromComfortCriteria(WindComfortCriteria criteria,
        string scheme = "Classic")
    {
        if (criteria == null) throw new ArgumentNullException(nameof(criteria));
        var thresholds = criteria.Thresholds;
        var classes = new List<ShareClass>(thresholds.Count);
        for (int i = 0; i < thresholds.Count; i++)
            classes.Add(new ShareClass(
                thresholds[i].Cat,
                $"{thresholds[i].ClassLetter} — {thresholds[i].Activity}",
                ComfortPalette.ClassColor(i, thresholds.Count, scheme),
                criteria.TableLines().ElementAt(i)));
        return Categorical(classes, criteria.Name);
    }

    /// <summary>Colour for a value, or null for no-data / off-scale that gets no colour.</summary>
    public ShareColor? ColorOf(double value)
    {
        // NaN and infinities get no colour in either kind of legend, so the caller decides how a
        // gap looks.
        if (!double.IsFinite(value)) return null;
        if (Kind == ShareLegendKind.Categorical)
        {
            var c = ClassOf(value);
            return c?.Color;
        }
        // A legend with Max equal to Min samples the first stop for every value.
        double t = Max > Min ? (value - Min) / (Max - Min) : 0.0;
        return Ramps.Sample(Stops, t);
    }

    /// <summary>The class of a categorical value, or null when unclassified.</summary>
    public ShareClass? ClassOf(double value)
    {
        if (Kind != ShareLegendKind.Categorical || !double.IsFinite(value)) return null;
        foreach (var c in Classes)
            if (Math.Abs(c.Value - value) < 0.5) return c;
        return null;
    }

    /// <summary>
    /// The legend rows, top to bottom: classes by label, or ramp ticks by value.
    /// This is what lets the legend off the map and the map itself stay in step.
    /// </summary>
    public IReadOnlyList<(string Label, ShareColor Color)> Entries(int ticks = 5)
    {
        if (Kind == ShareLegendKind.Categorical)
            return Classes.Select(c => (c.Label, c.Color)).ToList();

        var rows = new List<(string, ShareColor)>();
        // At least two ticks, so the divisor ticks − 1 is never zero.
        ticks = Math.Max(2, ticks);
        for (int i = 0; i < ticks; i++)
        {
            double f = (double)i / (ticks - 1);
            // With Min 0, Max 10 and five ticks the values are 0, 2.5, 5, 7.5 and 10.
            double value = Min + (Max - Min) * i / (ticks - 1);
            rows.Add(($"{FormatValue(value)}" + (string.IsNullOrEmpty(Units) ? "" : " " + Units),
                      Ramps.Sample(Stops, f)));
        }
        return rows;
    }

    public static string FormatValue(double v)
    {
        if (!double.IsFinite(v)) return "–";
        double a = Math.Abs(v);
        // Fewer decimals for larger magnitudes: 123.4 shows as "123", 12.34 as "12.3", 0.12345 as
        // "0.123".
        string fmt = a >= 100 ? "0" : a >= 10 ? "0.#" : a >= 1 ? "0.##" : "0.###";
        return v.ToString(fmt, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Named colour ramps. Sampling clamps t and does linear interpolation; an empty
/// ramp samples as NoData.
/// </summary>
public static class Ramps
{
    /// <summary>Perceptually uniform, colour-blind safe; the default for results.</summary>
    public static readonly IReadOnlyList<ShareColor> Viridis =
    [
        ShareColor.FromHex("#440154"), ShareColor.FromHex("#482878"), ShareColor.FromHex("#3e4989"),
        ShareColor.FromHex("#31688e"), ShareColor.FromHex("#26828e"), ShareColor.FromHex("#1f9e89"),
        ShareColor.FromHex("#35b779"), ShareColor.FromHex("#6ece58"), ShareColor.FromHex("#b5de2b"),
        ShareColor.FromHex("#fde725"),
    ];

    /// <summary>Blue–red, for signed quantities such as pressure, with white at the midpoint.</summary>
    public static readonly IReadOnlyList<ShareColor> Diverging =
    [
        ShareColor.FromHex("#2166ac"), ShareColor.FromHex("#67a9cf"), ShareColor.FromHex("#d1e5f0"),
        ShareColor.FromHex("#f7f7f7"), ShareColor.FromHex("#fddbc7"), ShareColor.FromHex("#ef8a62"),
        ShareColor.FromHex("#b2182b"),
    ];

    /// <summary>Linear interpolation over the stops; t is clamped to [0,1].</summary>
    public static ShareColor Sample(IReadOnlyList<ShareColor> stops, double t)
    {
        if (stops == null || stops.Count == 0) return ShareColor.NoData;
        // NaN would survive Clamp and reach the integer cast, so it is mapped to the first stop
        // here.
        if (stops.Count == 1 || double.IsNaN(t)) return stops[0];
        t = Math.Clamp(t, 0, 1);
        double pos = t * (stops.Count - 1);
        // At t = 1 the index i is the last stop and j is clamped to it, so the lerp factor is
        // zero.
        int i = (int)Math.Floor(pos), j = Math.Min(i + 1, stops.Count - 1);
        return ShareColor.Lerp(stops[i], stops[j], pos - i);
    }
}

/// <summary>
/// The wind-comfort colour sets, one colour per class.
///
/// Each set is a short list of anchors; the classes are spread evenly across
/// them, so any number of criteria classes can share one set.
/// </summary>
public static class ComfortPalette
{
    /// <summary>The display names, in the order the viewer offers them.</summary>
    public static readonly string[] Schemes = ["Classic", "Colorblind Safe", "Muted"];

    // Classic: green through yellow and orange to red, ending in purple.
    internal static readonly ShareColor[] ClassicAnchors =
    [
        new(0x2E, 0x8A, 0x3F),
        new(0x9A, 0xC2, 0x44),
        new(0xF4, 0xD7, 0x50),
        new(0xEE, 0x94, 0x42),
        new(0xD6, 0x42, 0x33),
        new(0x7A, 0x20, 0x58),
    ];

    // Colour-blind safe: the Okabe–Ito hues, which are pairwise distinct under the
    // common deficiencies.
    internal static readonly ShareColor[] ColorblindSafeAnchors =
    [
        new(0x00, 0x72, 0xB2),   // blue
        new(0x56, 0xB4, 0xE9),   // sky
        new(0xF0, 0xE4, 0x42),   // yellow
        new(0xE6, 0x9F, 0x00),   // orange
        new(0xD5, 0x5E, 0x00),   // vermilion
        new(0x00, 0x00, 0x00),   // black
    ];

    // Muted: desaturated and earthier tones for presentation.
    internal static readonly ShareColor[] MutedAnchors =
    [
        new(0x8D, 0xB2, 0x94),
        new(0xBA, 0xC8, 0x8E),
        new(0xDE, 0xD2, 0x98),
        new(0xE0, 0xB4, 0x8C),
        new(0xCD, 0x89, 0x80),
        new(0x98, 0x6E, 0x84),
    ];

    /// <summary>
    /// The colour of the class at <paramref name="classIndex"/> (0 = lowest) when
    /// <paramref name="classCount"/> classes share the scheme.
    /// </summary>
    public static ShareColor ClassColor(int classIndex, int classCount, string scheme)
    {
        // An out-of-range index or an empty class count gets NoData instead of throwing.
        if (classIndex < 0 || classCount <= 0 || classIndex >= classCount) return ShareColor.NoData;

        // Scheme names are matched case-insensitively, and any unknown name falls back to Classic.
        var anchors = (scheme ?? "").Trim().ToLowerInvariant() switch
        {
            "colorblind safe" => ColorblindSafeAnchors,
            "muted" => MutedAnchors,
            _ => ClassicAnchors,
        };

        // Classes spread evenly over the anchors: with 4 classes and 6 anchors, class 1 sits at
        // 1/3 × 5 ≈ 1.67, between anchors 1 and 2.
        double position = classCount == 1 ? 0 : (double)classIndex / (classCount - 1);
        double scaled = position * (anchors.Length - 1);
        int i = (int)Math.Floor(scaled);
        int j = Math.Min(i + 1, anchors.Length - 1);
        double f = scaled - i;
        return new ShareColor(
            (byte)(int)Math.Round(anchors[i].R + (anchors[j].R - anchors[i].R) * f),
            (byte)(int)Math.Round(anchors[i].G + (anchors[j].G - anchors[i].G) * f),
            (byte)(int)Math.Round(anchors[i].B + (anchors[j].B - anchors[i].B) * f));
    }
}
