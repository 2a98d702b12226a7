using System;
using System.Collections.Generic;

namespace GUI.Library;

/// <summary>
/// Where a wind-speed distribution is drawn: frequency (%) up the y axis, speed (m/s) along x,
/// both starting at zero.
/// </summary>
public sealed class WindSpeedLayout
{
    private readonly double _x;
    private readonly double _y;
    private readonly double _w;
    private readonly double _h;

    public double MaxSpeed { get; }
    public double MaxFrequency { get; }
    public IReadOnlyList<double> SpeedTicks { get; }
    public IReadOnlyList<double> FrequencyTicks { get; }

    public sealed record Caption(string Text, double X, double Y, double Width, double Height);

    public WindSpeedLayout(double x, double y, double width, double height, double maxSpeed, double maxFrequency)
    {
        _x = x;
        _y = y;
        _w = Math.Max(1, width);
        _h = Math.Max(1, height);

        // Tick step is 2, 5 or 10 m/s by range: a 14 m/s maximum takes step 5 and an axis ending
        // at 15.
        int speedStep = maxSpeed > 30 ? 10 : maxSpeed > 12 ? 5 : 2;
        // At least one step and at least 1 m/s, so a zero or negative maximum still gives a 2 m/s
        // axis and no division by zero in At.
        MaxSpeed = Math.Max(speedStep, Math.Ceiling(Math.Max(1, maxSpeed) / speedStep) * speedStep);
        double frequencyStep = FrequencyStep(maxFrequency);
        // A 7.3 % peak takes step 2 and an axis ending at 8 %; 0.1 is the floor for an empty
        // distribution.
        MaxFrequency = Math.Max(frequencyStep, Math.Ceiling(Math.Max(0.1, maxFrequency) / frequencyStep) * frequencyStep);

        var speeds = new List<double>();
        // The epsilon keeps the last tick when MaxSpeed is an exact multiple of the step; no tick
        // is made at zero.
        for (int speed = speedStep; speed <= MaxSpeed + 1e-9; speed += speedStep)
            speeds.Add(speed);
        SpeedTicks = speeds;

        var frequencies = new List<double>();
        for (double f = frequencyStep; f <= MaxFrequency + 1e-9; f += frequencyStep)
            frequencies.Add(f);
        FrequencyTicks = frequencies;
    }

    /// <summary>The point for a speed (m/s) and a frequency (%).</summary>
    public (double X, double Y) At(double speed, double frequency)
    {
        // Inputs are clamped to the plot, so off-range speeds or frequencies land on the frame,
        // never outside it.
        double u = Math.Min(1, Math.Max(0, speed / MaxSpeed));
        double v = Math.Min(1, Math.Max(0, frequency / MaxFrequency));
        return (_x + u * _w, _y + _h - v * _h);
    }

    /// <summary>A bar's rectangle — full width the bin covers, from a zero line whatever it contains.</summary>
    public (double X, double Y, double Width, double Height) Bar(WindSpeedBar bar)
    {
        var (x0, y0) = At(bar.FromMetresPerSecond, bar.Frequency);
        var (x1, y1) = At(bar.FromMetresPerSecond + bar.Width, 0);
        // Bars are at least 1 px wide and never of negative height.
        return (x0, y0, Math.Max(1, x1 - x0), Math.Max(0, y1 - y0));
    }

    /// <summary>The fitted curve, sampled into `samples` points across the whole speed axis.</summary>
    public IReadOnlyList<(double X, double Y)> Curve(WindSpeedDistribution distribution, int samples = 180)
    {
        // Returns samples + 1 points so both axis ends are included; with no fit the list is
        // empty.
        var points = new List<(double X, double Y)>(samples + 1);
        if (distribution is null || !distribution.HasFit)
            return points;
        for (int i = 0; i <= samples; i++)
        {
            double speed = MaxSpeed * i / samples;
            points.Add(At(speed, distribution.DensityAt(speed)));
        }
        return points;
    }

    /// <summary>
    /// The captions that are true of this climate, placed by the CurveLabels policy: each caption
    /// offers candidate positions beside its speed near the top of the plot, and one that does not
    /// fit is left off.
    /// </summary>
    public IReadOnlyList<Caption> PlaceCaptions(WindSpeedDistribution distribution, double plotTop,
        Func<string, (double Width, double Height)> measure)
    {
        if (distribution is null || measure is null)
            return Array.Empty<Caption>();

        var texts = new List<string>();
        var candidates = new List<CurveLabels.Candidate>();

        void Add(string text, double speed)
        {
            // Captions with a NaN or off-axis speed are dropped before measuring.
            if (double.IsNaN(speed) || speed < 0 || speed > MaxSpeed)
                return;
            var (width, height) = measure(text);
            double ax = At(speed, 0).X;

            // The label stands beside its own speed at the top of the plot, to either side, on one
            // of three levels.
            var anchors = new List<CurveLabels.Anchor>();
            for (int level = 0; level < 3; level++)
            {
                // Three stacked levels, each a caption height plus 4 px apart, starting 2 px below
                // the plot top.
                double lineY = plotTop + 2 + height + 1 + level * (height + 4);
                anchors.Add(new CurveLabels.Anchor(ax - 1, lineY, false));
                anchors.Add(new CurveLabels.Anchor(ax + 1, lineY, true));
            }
            // The candidate index is its position in texts, which is how placed results find their
            // text again.
            candidates.Add(new CurveLabels.Candidate(texts.Count, anchors, width, height));
            texts.Add(text);
        }

        if (distribution.CalmHours > 0)
            // Calm has no place on a speed axis that starts at zero, so it is named at the left end
            // of the axis instead.
            Add("calm", 0.5);
        if (distribution.HasFit)
        {
            Add("most frequent " + distribution.ModeSpeed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                distribution.ModeSpeed);
            Add("most energy " + distribution.PeakEnergySpeed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                distribution.PeakEnergySpeed);
        }

        // Candidates that fit nowhere are left out, so fewer captions may come back than were
        // offered.
        var placed = CurveLabels.Place(candidates, -1, 3, 5, 3);
        var captions = new List<Caption>(candidates.Count);
        foreach (var p in placed)
            captions.Add(new Caption(texts[p.Index], p.X, p.Y, p.Width, p.Height));
        return captions;
    }

    public static string FrequencyLabel(double percent) =>
        percent.ToString(percent < 1 ? "0.0" : "0.#", System.Globalization.CultureInfo.InvariantCulture) + " %";

    private static double FrequencyStep(double maxFrequency)
    {
        // The smallest step giving at most six ticks, e.g. 11 % takes step 2 and 13 % step 2.5;
        // above 60 % the step is 20.
        foreach (double step in new[] { 0.2, 0.5, 1, 2, 2.5, 5, 10 })
            if (maxFrequency <= step * 6)
                return step;
        return 20;
    }
}
