using System;
using System.Collections.Generic;

namespace Stormwater.Core;

/// <summary>
/// A design storm over time: rainfall intensity per fixed-length block.
/// </summary>
public sealed class Hyetograph
{
    /// <summary>mm/h, in order. A block may be zero.</summary>
    public IReadOnlyList<double> IntensitiesMmPerHour { get; }

    /// <summary>How long each block lasts, in seconds.</summary>
    public double BlockSeconds { get; }

    /// <summary>For the report: a return period, a named event, whatever was typed.</summary>
    public string Label { get; }

    public double DurationSeconds => IntensitiesMmPerHour.Count * BlockSeconds;

    /// <summary>Total depth over the event.</summary>
    public double TotalDepthMm
    {
        get
        {
            double sum = 0.0;
            foreach (double i in IntensitiesMmPerHour) sum += i;
            // Sum of mm/h over blocks times block hours gives mm. E.g. 12 blocks of 60 s at 30
            // mm/h: 360 * 60 / 3600 = 6 mm.
            return sum * BlockSeconds / 3600.0;
        }
    }

    public double PeakIntensityMmPerHour
    {
        get
        {
            double peak = 0.0;
            // Starts at zero, so an all-zero storm reports a peak of zero.
            foreach (double i in IntensitiesMmPerHour) if (i > peak) peak = i;
            return peak;
        }
    }

    /// <param name="intensitiesMmPerHour">One entry per block, at least one.</param>
    /// <param name="blockSeconds">Block length, in seconds.</param>
    public Hyetograph(IReadOnlyList<double> intensitiesMmPerHour, double blockSeconds, string label = "")
    {
        if (intensitiesMmPerHour == null || intensitiesMmPerHour.Count == 0)
            throw new ArgumentException("A hyetograph needs at least one block.", nameof(intensitiesMmPerHour));
        if (blockSeconds <= 0.0) throw new ArgumentOutOfRangeException(nameof(blockSeconds));
        // The list is held as given, not copied here.
        IntensitiesMmPerHour = intensitiesMmPerHour;
        BlockSeconds = blockSeconds;
        Label = label;
    }

    /// <summary>
    /// Rainfall intensity, in metres per second, at elapsed time <paramref name="seconds"/>. Zero before the
    /// storm starts and after it ends.
    /// </summary>
    public double IntensityAt(double seconds)
    {
        // A storm runs over [0, Duration); the instant it ends already counts as dry.
        if (seconds < 0.0 || seconds >= DurationSeconds) return 0.0;
        int block = (int) (seconds / BlockSeconds);
        // Guards the cast against rounding that could land one past the last block.
        if (block < 0 || block >= IntensitiesMmPerHour.Count) return 0.0;
        // mm/h to m/s: divide by 1000 then by 3600. E.g. 36 mm/h is 1e-5 m/s.
        return IntensitiesMmPerHour[block] / 1000.0 / 3600.0;
    }

    /// <summary>
    /// Rainfall depth, in metres, delivered over the time interval (fromSeconds, toSeconds].
    /// </summary>
    public double DepthBetween(double fromSeconds, double toSeconds)
    {
        if (toSeconds <= fromSeconds) return 0.0;
        // The interval is clamped to the storm, so time outside it adds no depth.
        double a = Math.Max(0.0, fromSeconds);
        double b = Math.Min(DurationSeconds, toSeconds);
        if (b <= a) return 0.0;
        double depth = 0.0;
        int first = (int) (a / BlockSeconds);
        // The small offset keeps an end that falls exactly on a block boundary from reaching into
        // the next block.
        int last = Math.Min(IntensitiesMmPerHour.Count - 1, (int) ((b - 1e-12) / BlockSeconds));
        for (int block = first; block <= last; block++)
        {
            double s = block * BlockSeconds, e = s + BlockSeconds;
            // Only the part of each block inside the interval counts; partial first and last
            // blocks are prorated.
            double overlap = Math.Min(b, e) - Math.Max(a, s);
            if (overlap > 0.0) depth += IntensitiesMmPerHour[block] / 1000.0 / 3600.0 * overlap;
        }
        return depth;
    }

    public static Hyetograph Uniform(double intensityMmPerHour, double durationSeconds,
        double blockSeconds = 60.0)
    {
        if (intensityMmPerHour < 0.0) throw new ArgumentOutOfRangeException(nameof(intensityMmPerHour));
        if (durationSeconds <= 0.0) throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        // The block count is rounded and at least one, then block length is stretched so the
        // blocks span the duration exactly. E.g. 125 s at 60 s blocks gives 2 blocks of 62.5 s.
        int blocks = Math.Max(1, (int) Math.Round(durationSeconds / blockSeconds));
        var values = new double[blocks];
        Array.Fill(values, intensityMmPerHour);
        return new Hyetograph(values, durationSeconds / blocks,
            $"Uniform {intensityMmPerHour:0.#} mm/h for {durationSeconds / 60.0:0.#} min");
    }

    /// <summary>Every block scaled by the same factor, leaving the timing untouched.</summary>
    public Hyetograph Scaled(double factor, string? label = null)
    {
        if (factor < 0.0) throw new ArgumentOutOfRangeException(nameof(factor));
        var values = new double[IntensitiesMmPerHour.Count];
        // A factor of zero is allowed and yields a storm with no rain.
        for (int i = 0; i < values.Length; i++) values[i] = IntensitiesMmPerHour[i] * factor;
        return new Hyetograph(values, BlockSeconds, label ?? $"{Label} ×{factor:0.##}");
    }
}
