using System;
using System.Collections.Generic;
using System.Globalization;

namespace Radiance;

/// <summary>
/// Detects Kelvin temperatures given to a Celsius input.
/// </summary>
/// <remarks>
/// Real °C never reach 150 and the Kelvin span never falls below it, so 150 is
/// a separator with no band in between. OpenFOAM/UMF temperature fields are in
/// Kelvin, which is the usual source of the mistake.
///
/// The verdict is all-or-nothing rather than a mean: a half-converted field is
/// the realistic mistake, and a mean would call it silently correct.
/// </remarks>
public static class MrtUnits
{
    public const double KelvinThreshold = 150.0;

    public const double CelsiusToKelvin = 273.15;

    /// <summary>
    /// Classifies a stream of temperatures. Non-finite values are excluded
    /// from both counts.
    /// </summary>
    public static Verdict Classify(IEnumerable<double> values)
    {
        var celsius = 0;
        var kelvin = 0;
        foreach (var v in values)
        {
            if (!double.IsFinite(v)) continue;
            // Exactly 150 counts as Kelvin.
            if (v >= KelvinThreshold) kelvin++;
            else celsius++;
        }

        // Any finite Kelvin value alongside any Celsius value makes the input Mixed; a single
        // stray value is enough.
        return new Verdict(
            celsius == 0 && kelvin == 0 ? Reading.Empty
            : kelvin == 0 ? Reading.Celsius
            : celsius == 0 ? Reading.Kelvin
            : Reading.Mixed,
            celsius,
            kelvin);
    }

    /// <summary>
    /// Classifies a UMF target array: probe <c>p</c>, hours
    /// <c>0 .. hoursFor(p)-1</c>, value at <c>value(p, h)</c>, sampled so that
    /// roughly <paramref name="maxSamples"/> values are read in total.
    /// </summary>
    /// <remarks>
    /// The cap paces the hours of every probe alike rather than filling one in
    /// full, so a target spanning shadow and sun is heard in both.
    /// </remarks>
    public static Verdict ClassifyField(int probeCount, Func<int, int> hoursFor, Func<int, int, double> value,
        int maxSamples = 8192)
    {
        if (probeCount <= 0) return new Verdict(Reading.Empty, 0, 0);

        // Example: 8192 samples over 100 probes gives stride 81, so about 81 hours are read per
        // probe. Once there are more probes than samples, the stride stays at 1 and every probe is
        // still read once.
        var stride = Math.Max(1, maxSamples / probeCount);
        // The capacity is only a hint; the real sample can be slightly larger because each probe's
        // step is rounded up.
        var sample = new List<double>(Math.Max(probeCount, Math.Min(maxSamples, probeCount * stride)));
        for (var p = 0; p < probeCount; p++)
        {
            var hours = hoursFor(p);
            if (hours <= 0) continue;

            // Step through the hours so that about `stride` of them are read. For example, 8760
            // hours with stride 81 gives a step of 109, which reads 81 hours starting at hour 0.
            var h0 = Math.Max(1, (int)Math.Ceiling((double)hours / stride));
            for (var h = 0; h < hours; h += h0)
                sample.Add(value(p, h));
        }

        return Classify(sample);
    }

    /// <summary>Remark for a °C input that is plainly Kelvin.</summary>
    public static string KelvinWarning(string input)
        => string.Format(CultureInfo.InvariantCulture,
            "{0} is in °C, but every finite value is {1:0} or more, so the input was read as Kelvin and " +
            "converted (-{2}). OpenFOAM/UMF temperature fields are Kelvin: subtract {2} upstream, or leave " +
            "the conversion to this component — the results below are already in °C.",
            input, KelvinThreshold, CelsiusToKelvin);

    /// <summary>Error for a °C input mixing ordinary and Kelvin values.</summary>
    public static string MixedMessage(string input, Verdict verdict)
        => string.Format(CultureInfo.InvariantCulture,
            "{0} mixes units: of the values read, {1} are {2:0} or more (Kelvin) and {3} are below ({4}). " +
            "Nothing was computed. Convert the Kelvin values upstream (-{5}) so the whole input is °C.",
            input, verdict.KelvinCount, KelvinThreshold, verdict.CelsiusCount, "°C", CelsiusToKelvin);

    public enum Reading
    {
        Empty,
        Celsius,
        Kelvin,
        Mixed,
    }

    /// <summary>What the MRT input turned out to be.</summary>
    public readonly record struct Verdict(Reading Reading, int CelsiusCount, int KelvinCount)
    {
        public int FiniteCount => CelsiusCount + KelvinCount;

        /// <summary>
        /// Offset to subtract before evaluation: <see cref="CelsiusToKelvin"/>
        /// for a Kelvin input, 0 otherwise. A Mixed input is not corrected (we
        /// would convert some of it twice); see <see cref="MrtUnits"/>.
        /// </summary>
        public double OffsetToCelsius => Reading == Reading.Kelvin ? CelsiusToKelvin : 0.0;
    }
}
