using System.Globalization;

namespace Radiance;

/// <summary>
/// The named levels the settings panel offers for the MRT accuracy parameters.
/// Order is ascending in cost, so an index read back from a combo box maps straight to a level.
/// </summary>
public enum MrtQuality {
    /// <summary>
    /// Declaration order is relied on by FromIndex, Names and Menu; new levels must keep ascending
    /// cost and Reference last.
    /// </summary>
    Draft,
    Fast,
    Standard,
    Accurate,
    High,
    Reference
}

/// <summary>
/// The MRT accuracy parameters one run flag group is made of (<c>-ab</c>, <c>-ad</c>,
/// <c>-lw</c>, plus the finer discretization the sun receives).
/// </summary>
/// <param name="AmbientBounces">Interreflection bounces (-ab).</param>
/// <param name="AmbientDivisions">Sky vault divisions (-ad).</param>
/// <param name="LimitWeight">Ambient limit weight (-lw).</param>
/// <param name="SunAmbientDivisions">The sun-disc sample budget: it sits far above the diffuse
/// discretization because the disc is small and its luminance sits far above the rest of the sky.</param>
public readonly struct MrtQualityParameters {
    public MrtQualityParameters(int ambientBounces, int ambientDivisions, double limitWeight, int sunAmbientDivisions)
    {
        AmbientBounces = ambientBounces;
        AmbientDivisions = ambientDivisions;
        LimitWeight = limitWeight;
        SunAmbientDivisions = sunAmbientDivisions;
    }

    /// <summary>
    /// One quarter of the inverse division count, e.g. 2000 divisions give 0.000125.
    /// </summary>
    public static double LimitWeightFor(int ambientDivisions) => 1.0 / (4d * ambientDivisions);
    public int AmbientBounces { get; }
    public int AmbientDivisions { get; }
    public double LimitWeight { get; }
    public int SunAmbientDivisions { get; }

    /// <summary>The sun-disc limit weight, scaling as <c>0.256 / -as</c>
    /// (256 -> 0.001, 512 -> 0.0005, 1024 -> 0.00025).</summary>
    public double SunLimitWeight => 0.256 / SunAmbientDivisions;
    public string LimitWeightFlag => Flag(LimitWeight);
    public string SunLimitWeightFlag => Flag(SunLimitWeight);

    /// <summary>
    /// Invariant culture keeps '.' as the separator in any locale; the fixed pattern writes 0.00003
    /// as "0.00003" rather than "3E-05" and drops trailing zeros.
    /// </summary>
    internal static string Flag(double limitWeight) =>
        limitWeight.ToString("0.############", CultureInfo.InvariantCulture);

    public override string ToString() =>
        $"-ab {AmbientBounces} -ad {AmbientDivisions} -lw {LimitWeightFlag} (sun -ad {SunAmbientDivisions})";
}

/// <summary>
/// What each <see cref="MrtQuality"/> level runs, and what it is expected to cost in accuracy
/// against the Reference level.
/// </summary>
public static class MrtQualityPresets {

    /// <summary>The MRT parameters a level stands for.</summary>
    public static MrtQualityParameters For(MrtQuality quality) {
        switch (quality) {
            // Divisions rise and limit weight falls together up the levels; the sun budget stays
            // at 256 until High.
            case MrtQuality.Draft:    return new MrtQualityParameters(ambientBounces: 1, ambientDivisions:   512, limitWeight:    0.0005,  sunAmbientDivisions: 256);
            case MrtQuality.Fast:     return new MrtQualityParameters(ambientBounces: 2, ambientDivisions:  1024, limitWeight:   0.00025,  sunAmbientDivisions: 256);
            case MrtQuality.Standard: return new MrtQualityParameters(ambientBounces: 3, ambientDivisions:  2000, limitWeight:    0.0001,  sunAmbientDivisions: 256);
            case MrtQuality.Accurate: return new MrtQualityParameters(ambientBounces: 5, ambientDivisions:  4096, limitWeight:    0.00006, sunAmbientDivisions: 256);
            case MrtQuality.High:     return new MrtQualityParameters(ambientBounces: 8, ambientDivisions:  8192, limitWeight:    0.00003, sunAmbientDivisions: 512);
            case MrtQuality.Reference:return new MrtQualityParameters(ambientBounces: 12, ambientDivisions: 10000, limitWeight: 0.000025, sunAmbientDivisions: 1024);
            // Values outside the enum fall back to Standard, as they do in DeparturePercent, Name
            // and Describe.
            default:                  return For(MrtQuality.Standard);
        }
    }

    /// <summary>Expected deviation of a level from Reference, in percent.</summary>
    public static double DeparturePercent(MrtQuality quality) {
        switch (quality) {
            // These figures are repeated in the Describe text; change both together.
            case MrtQuality.Draft:return 10.0;
            case MrtQuality.Fast:return 4.0;
            case MrtQuality.Standard:return 2.0;
            case MrtQuality.Accurate:return 1.4;
            case MrtQuality.High:return 0.9;
            case MrtQuality.Reference:return 0.0;
            default: return 2.0;
        }
    }

    /// <summary>Index mapping back to a level - combo boxes list them in declaration order.</summary>
    public static MrtQuality FromIndex(int index) =>
        (MrtQuality)Math.Max(0, Math.Min((int)MrtQuality.Reference, index));

    public static string Name(MrtQuality quality) {
        switch (quality) {
            case MrtQuality.Draft: return "Draft";
            case MrtQuality.Fast: return "Fast";
            case MrtQuality.Standard: return "Standard";
            case MrtQuality.Accurate: return "Accurate";
            case MrtQuality.High: return "High";
            case MrtQuality.Reference: return "Reference";
            default: return "Standard";
        }
    }

    public static string[] Names() {
        // Declaration order, so Names()[i] matches FromIndex(i).
        var all = (MrtQuality[])Enum.GetValues(typeof(MrtQuality));
        var names = new string[all.Length];
        for (int i = 0; i < all.Length; i++) names[i] = Name(all[i]);
        return names;
    }

    /// <summary>Inverse of <see cref="Name"/>; unknown names read as Standard.</summary>
    public static MrtQuality FromName(string name) {
        if (!string.IsNullOrWhiteSpace(name))
            foreach (MrtQuality q in Enum.GetValues(typeof(MrtQuality)))
                if (string.Equals(Name(q), name.Trim(), StringComparison.OrdinalIgnoreCase)) return q;
        return MrtQuality.Standard;
    }

    public static string Describe(MrtQuality quality) {
        switch (quality) {
            case MrtQuality.Draft: return "sky and sun only, no interreflection — about 10% off Reference";
            case MrtQuality.Fast: return "one reflection, for iterating — about 4% off";
            case MrtQuality.Standard: return "the historical default — about 2% off";
            case MrtQuality.Accurate: return "street-canyon interreflection converging — about 1.4% off";
            case MrtQuality.High: return "deep canyons and high-albedo facades — about 0.9% off";
            case MrtQuality.Reference: return "validation runs — the yardstick the others are measured against";
            default: return "the historical default";
        }
    }

    public static string Menu() {
        var sb = new System.Text.StringBuilder();
        foreach (MrtQuality quality in Enum.GetValues(typeof(MrtQuality)))
            sb.AppendLine($"{(int)quality} {Name(quality)}: {Describe(quality)}  [{For(quality)}]");
        return sb.ToString().TrimEnd();
    }
}
