namespace Radiance;

/// <summary>An 8-bit RGB colour — one step along an analysis ramp.</summary>
public readonly record struct RampColor(int R, int G, int B);

/// <summary>
/// Maps a 0..1 fraction of an analysis range onto the run's gradient-ramp colours.
/// </summary>
public static class ViewColorRamp
{
    /// <summary>The ramp names, in the UI's order — pass one to <see cref="For"/>.</summary>
    public static readonly string[] Names = ["Blue → Yellow", "Viridis", "Grayscale"];

    private static readonly RampColor[] ViridisStops =
    [
        new(68, 1, 84), new(72, 40, 120), new(62, 74, 137), new(49, 104, 142),
        new(38, 130, 142), new(31, 158, 137), new(53, 183, 121), new(109, 205, 89),
        new(180, 222, 44), new(253, 231, 37),
    ];

    /// <summary>The colour a gradient ramp gives a point whose value sits at 0..1 of the range.</summary>
    public static RampColor For(double fraction, string scheme)
    {
        // Any name that matches neither of these, including null, falls back to blue → yellow.
        if (string.Equals(scheme, Names[1], StringComparison.OrdinalIgnoreCase))
            return Viridis(fraction);
        if (string.Equals(scheme, Names[2], StringComparison.OrdinalIgnoreCase))
            return Grayscale(fraction);
        return BlueYellow(fraction);
    }

    /// <summary>Blue → yellow, the default ramp.</summary>
    public static RampColor BlueYellow(double fraction)
    {
        double f = Clamp01(fraction);
        if (f < 0.5)
        {
            // dark blue (30,60,120) → mid (230,200,160)
            double t = f / 0.5;
            // Truncation to int keeps each channel within 0..255 because f is clamped first.
            return new RampColor((int)(30 + t * 200), (int)(60 + t * 140), (int)(120 + t * 40));
        }
        else
        {
            // mid (230,200,160) → yellow (255,255,40)
            double t = (f - 0.5) / 0.5;
            return new RampColor((int)(230 + t * 25), (int)(200 + t * 55), (int)(160 - t * 120));
        }
    }

    /// <summary>Viridis, sampled at ten stops — the usual perceptually-uniform data colours.</summary>
    public static RampColor Viridis(double fraction)
    {
        // Ten stops make nine spans, so fraction 0.5 lands at 4.5, halfway between the fifth and
        // sixth stops.
        double f = Clamp01(fraction) * (ViridisStops.Length - 1);
        int lo = (int)Math.Floor(f);
        // At fraction 1 lo is already the last stop; hi is capped so the index stays in range and
        // t is 0.
        int hi = Math.Min(ViridisStops.Length - 1, lo + 1);
        double t = f - lo;
        RampColor a = ViridisStops[lo], b = ViridisStops[hi];
        return new RampColor(
            (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>Black-to-white; dark end kept off pure black so edges still read.</summary>
    public static RampColor Grayscale(double fraction)
    {
        // Grey runs from 30 at fraction 0 to 255 at fraction 1.
        int v = (int)Math.Round(30.0 + Clamp01(fraction) * 225.0);
        return new RampColor(v, v, v);
    }

    private static double Clamp01(double f)
    {
        // NaN maps to the low end instead of passing through Min and Max unchanged.
        if (double.IsNaN(f))
            return 0.0;
        return Math.Min(1.0, Math.Max(0.0, f));
    }
}
