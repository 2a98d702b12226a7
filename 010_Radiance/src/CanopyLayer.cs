using GalsaNex;

namespace Radiance;

/// <summary>
/// Optical settings of a seasonal tree canopy: crown transmittance in and out
/// of leaf, the leaf-on / leaf-off calendar and an optional leaf area density
/// for a Beer-Lambert path. Defaults are SOLWEIG's deciduous values.
/// </summary>
/// <remarks>
/// Without configured leaf dates the SOLWEIG window (day 98 - day 299) is used
/// in the northern hemisphere and a window shifted by half a year in the
/// southern hemisphere. Evergreen canopies are always in leaf.
/// </remarks>
public sealed record CanopyOptics
{
    /// <summary>SOLWEIG leaf-on crown transmittance.</summary>
    public const double SolweigLeafOnTransmittance = 0.03;

    /// <summary>SOLWEIG leaf-off crown transmittance.</summary>
    public const double SolweigLeafOffTransmittance = 0.5;

    /// <summary>SOLWEIG leaf-on onset: day 98 = 8 April.</summary>
    public const int SolweigLeafOnDay = 98;

    /// <summary>SOLWEIG leaf-off onset: day 299 = 26 October.</summary>
    public const int SolweigLeafOffDay = 299;

    /// <summary>Extinction coefficient of the Beer-Lambert path used when
    /// <see cref="LeafAreaDensity"/> is set.</summary>
    public const double ExtinctionG = 0.5;

    /// <summary>
    /// SOLWEIG defaults: leaf-on and leaf-off transmittance, leaf temperature
    /// taken as air temperature.
    /// </summary>
    public CanopyOptics() =>
        (LeafOnTransmittance, LeafOffTransmittance, LeafTemperatureIsAir)
            = (SolweigLeafOnTransmittance, ExtinctionG, true);

    /// <summary>
    /// The default SOLWEIG canopy optics.
    /// </summary>
    public static CanopyOptics Solweig { get; } = new();

    /// <summary>Canopy transmittance while in leaf.</summary>
    public double LeafOnTransmittance { get; init; }

    /// <summary>Canopy transmittance while out of leaf.</summary>
    public double LeafOffTransmittance { get; init; }

    /// <summary>Leaf-on onset, day of year; null uses the default window.</summary>
    public int? LeafOnDay { get; init; }

    /// <summary>Leaf-off onset, day of year.</summary>
    public int? LeafOffDay { get; init; }

    /// <summary>Evergreen canopy: always in leaf.</summary>
    public bool Evergreen { get; init; }

    /// <summary>Crown leaf area density per metre of path for leaf-on crossings;
    /// zero = crossing-based transmittance only.</summary>
    public double LeafAreaDensity { get; init; }

    /// <summary>
    /// Leaf temperature is taken as the air temperature. On by default.
    /// </summary>
    public bool LeafTemperatureIsAir { get; init; } = true;

    /// <summary>True when no crossing passes anything - zero transmittance on both
    /// legs and no leaf density.</summary>
    public bool IsOpaque => LeafOnTransmittance <= 0d
        && LeafOffTransmittance <= 0d && LeafAreaDensity <= 0d;

    /// <summary>The leaf window (on, off) as days of year.</summary>
    public (int On, int Off) LeafWindow(double latitude)
    {
        // Custom dates are used only when both are set. If only one date is set, the default
        // window applies.
        if (LeafOnDay is { } on && LeafOffDay is { } off)
            return (Clamp(on), Clamp(off));

        // In the southern hemisphere the window runs from Wrap(280) = 280 to Wrap(481) = 116, so
        // on > off and the season wraps across the turn of the year.
        return latitude >= 0d ? (SolweigLeafOnDay, SolweigLeafOffDay)
                              : (Wrap(280), Wrap(481));
    }

    /// <summary>Whether a day of year falls in leaf at this latitude.</summary>
    public bool InLeaf(int dayOfYear, double latitude)
    {
        if (Evergreen) return true;

        var (on, off) = LeafWindow(latitude);
        return CanopyLayer.InLeafWindow(dayOfYear, on, off);
    }

    /// <summary>Transmission through crown crossings, given leaf state; when
    /// in leaf and LeafAreaDensity > 0, uses Beer-Lambert exp(-k·L) with
    /// k = ExtinctionG × density and L the path length.</summary>
    public double Transmission(bool inLeaf, int crossings, double pathLength)
    {
        // A path with no crossings passes everything, even for an opaque canopy.
        if (crossings <= 0) return 1d;
        if (inLeaf && LeafAreaDensity > 0d)
            return Math.Exp(-ExtinctionG * LeafAreaDensity * Math.Max(0d, pathLength));

        double leaf = inLeaf ? LeafOnTransmittance : LeafOffTransmittance;
        if (leaf <= 0d) return 0d;
        if (leaf >= 1d) return 1d;
        // The exponent is crossings/2 because a crown is entered and left once per pass. Two
        // crossings with leaf transmittance 0.03 give 0.03.
        return double.Pow(leaf, crossings / 2.0);
    }

    static int Clamp(int day) => day < 1 ? 1 : (day > 365 ? 365 : day);

    // Wraps a day count past the end of the year back into 1..365.
    static int Wrap(int day) => (day - 1) % 365 + 1;
}

/// <summary>
/// A translucent canopy layer: each crown crossing of a ray multiplies its
/// importance by the layer's transmittance, and a leaf window decides the
/// season.
/// </summary>
public sealed class CanopyLayer
{
    public ShadowBvh Bvh { get; }

    /// <summary>Fraction of ray importance passed through per crown crossing.</summary>
    public double Transmittance { get; }

    /// <summary>Calendar start of leaf (inclusive), day of year.</summary>
    public int LeafOnDayOfYear { get; }

    /// <summary>Calendar end of leaf (inclusive), day of year.</summary>
    public int LeafOffDayOfYear { get; }

    /// <summary>Evergreen canopy: always in leaf.</summary>
    public bool Evergreen { get; }

    /// <summary>Builds a leaf window; null dates mean evergreen canopy (always in leaf).</summary>
    public CanopyLayer(ShadowBvh bvh, double transmittance,
        int? leafOnDayOfYear = null, int? leafOffDayOfYear = null)
    {
        Bvh = bvh ?? throw new ArgumentNullException(nameof(bvh));
        if (transmittance < 0 || transmittance > 1)
            throw new ArgumentOutOfRangeException(nameof(transmittance), "transmittance is a fraction, 0-1");
        Transmittance = transmittance;
        // If either date is missing the canopy counts as evergreen. The clamped defaults 1 and 365
        // then describe a window covering the whole year.
        Evergreen = leafOnDayOfYear is null || leafOffDayOfYear is null;
        LeafOnDayOfYear = Clamp(leafOnDayOfYear ?? 1);
        LeafOffDayOfYear = Clamp(leafOffDayOfYear ?? 365);
    }

    /// <summary>From a whole-crown transmittance; each crossing passes its
    /// square root.</summary>
    public static CanopyLayer FromCrownTransmittance(ShadowBvh bvh,
        double crownTransmittance, int? leafOnDayOfYear = null, int? leafOffDayOfYear = null)
    {
        if (crownTransmittance < 0 || crownTransmittance > 1)
            throw new ArgumentOutOfRangeException(nameof(crownTransmittance), "a fraction, 0-1");
        // A whole-crown value of 0.25 gives 0.5 per crossing, so one pass in and out of a crown
        // (two crossings) passes 0.25.
        return new CanopyLayer(bvh, double.Sqrt(crownTransmittance), leafOnDayOfYear, leafOffDayOfYear);
    }

    /// <summary>
    /// Whether the given date falls in leaf; an unset date counts as in leaf.
    /// </summary>
    public bool InLeaf(DateTime local)
    {
        if (Evergreen) return true;
        // default(DateTime) means no date was given, and it counts as in leaf.
        if (local == default) return true;
        return InLeafWindow(local.DayOfYear, LeafOnDayOfYear, LeafOffDayOfYear);
    }

    // on <= off is a leaf-on window inside the year; on > off wraps
    // across the turn of the year.
    public static bool InLeafWindow(int dayOfYear, int leafOnDay, int leafOffDay)
    {
        // Day 366 of a leap year is treated as day 365, so it lands inside the clamped window
        // range.
        int d = Math.Min(365, dayOfYear);
        if (leafOnDay > leafOffDay)
            return d >= leafOnDay || d <= leafOffDay;
        return d >= leafOnDay && d <= leafOffDay;
    }

    /// <summary>Transmission factor for a ray leaving origin along ray:
    /// 1 without crossings, Transmittance^crossings otherwise.</summary>
    public double Transmission(Vec3 origin, in ShadowBvh.SunRay ray, double epsilon = 1e-4)
    {
        // Full transmittance skips the BVH hit count entirely.
        if (Transmittance >= 1d) return 1d;
        int crossings = Bvh.CountHits(origin, ray, epsilon);
        if (crossings == 0) return 1d;
        // This check comes after the crossing count, so a ray that misses an opaque canopy still
        // returns 1.
        if (Transmittance <= 0d) return 0d;
        return double.Pow(Transmittance, crossings);
    }

    static int Clamp(int day) => day < 1 ? 1 : (day > 365 ? 365 : day);
}
