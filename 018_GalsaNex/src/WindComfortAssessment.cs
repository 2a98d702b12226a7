using System;
using System.Collections.Generic;

namespace GalsaNex;

public static partial class WindComfortAssessment
{
    /// <summary>
    /// The speed [m/s] one probe exceeds for the table's comfort time fraction over the hours of
    /// <paramref name="set"/>, in the speed the comfort rows test; <see cref="WindComfort.Classify(IReadOnlyList{WindComfortThreshold}, double)"/>
    /// turns it into the class. A comfort row holds over the set exactly when this speed is within
    /// its threshold. <paramref name="hadData"/> is false when no hour of the set lies in the series.
    /// </summary>
    static double Measured(float[] mean, float[]? gust, IReadOnlyList<WindComfortThreshold> table,
                           int[] set, double peakFactor, out bool hadData)
    {
        // The first comfort row stands for the table's comfort rows, which share one time fraction.
        WindComfortThreshold reference = table[0];
        foreach (var th in table)
            if (th.Operator == ComfortOperator.Smaller) { reference = th; break; }

        var speeds = new List<double>(set.Length);
        foreach (int h in set)
        {
            if (h < 0 || h >= mean.Length || (gust is not null && h >= gust.Length)) continue;
            double u = mean[h], g = gust is null ? u : gust[h];
            double s = reference.Reference switch
            {
                SpeedReference.HourlyMean => u,
                // Both the mean and the GEM speed must pass, so the worse of the two is tested.
                SpeedReference.MeanAndGemWorse => Math.Max(u, g / 1.85),
                _ => WindComfort.ReferenceSpeed(reference.Reference, u, g, peakFactor),
            };
            // A NaN speed counts as below every threshold.
            speeds.Add(double.IsNaN(s) ? double.NegativeInfinity : s);
        }
        hadData = speeds.Count > 0;
        if (!hadData) return double.NaN;

        // A comfort row holds while fewer than fraction × n hours exceed it, that is while the
        // k-th highest speed, k = ⌈fraction × n⌉, is within the threshold.
        int k = (int)Math.Ceiling(reference.TimeFraction * speeds.Count);
        if (k <= 0) return double.PositiveInfinity;
        speeds.Sort();
        return speeds[speeds.Count - Math.Min(k, speeds.Count)];
    }
}
