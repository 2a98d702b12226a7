using System;
using System.Threading;
using System.Threading.Tasks;
using Radiance.PetHoeppe;

namespace Radiance;

/// <summary>
/// Annual PET: one Physiological Equivalent Temperature trace per target, from
/// the ISO-7726 solve (Höppe 1999).
/// </summary>
/// <remarks>
/// <para>
/// Sequential per probe, warm-started. PET is a root-find on the
/// body-temperature state (<see cref="PETCalculator.SolveForStableTemperatures"/>),
/// and the solution one hour apart is close, so hour <c>h</c> starts from
/// hour <c>h-1</c>'s state and its PET bracket is centred on hour
/// <c>h-1</c>'s PET.
/// </para>
/// <para>
/// Probes are independent, so parallel over them. Within a probe the chain is
/// causal and runs in hour order.
/// </para>
/// </remarks>
public static class PetAnnual
{
    /// <summary>Per-hour mean radiant temperature and wind speed at one probe.</summary>
    public delegate (double Mrt, double Wind) SampleSource(int probe, int hour);

    /// <summary>Tolerance of the PET bisection, in °C.</summary>
    public const double BisectionTolerance = 1e-4;

    /// <summary>
    /// Half-width of the warm-started root bracket, in °C, around the previous
    /// hour's PET.
    /// </summary>
    /// <remarks>
    /// If a step escapes, the bracket is doubled until it covers the full
    /// -40 .. 60 °C range, so this trades speed only, never the solution.
    /// </remarks>
    private const double InitialBracketHalfWidth = 3.0;

    public static float[][] Solve(
        int probeCount,
        Func<int, int> hoursForProbe,
        SampleSource sample,
        double[] airTempC,
        double[] relHumidityPct,
        double pressureHPa,
        Person person,
        Clothing clothing,
        Climate climate,
        Action<int>? progress = null,
        CancellationToken cancellation = default)
    {
        if (sample == null) throw new ArgumentNullException(nameof(sample));
        if (airTempC == null) throw new ArgumentNullException(nameof(airTempC));
        if (relHumidityPct == null) throw new ArgumentNullException(nameof(relHumidityPct));

        // Bound every read of the climate by what actually exists.
        var weatherHours = Math.Min(airTempC.Length, relHumidityPct.Length);

        var results = new float[probeCount][];
        var completed = 0;

        // Each probe writes only its own slot in results, so the parallel writes need no lock. On
        // cancellation, Parallel.For throws instead of returning a partial array.
        Parallel.For(0, probeCount, new ParallelOptions { CancellationToken = cancellation }, p =>
        {
            // A null hoursForProbe means every probe spans the whole weather length; a probe never
            // runs past that length.
            var hours = Math.Min(hoursForProbe?.Invoke(p) ?? weatherHours, weatherHours);
            var out1 = new float[hours];

            // Each probe's chain has its own warm-start state; this must be local to the lambda,
            // or threads would share and corrupt it.
            var guess = PETCalculator.ColdStartGuess;

            // `prev` is the probe's PET at the hour just solved; `NaN` at the
            // start and after any discontinuity, where the next solve falls
            // back to the full range.
            var prev = double.NaN;

            for (var h = 0; h < hours; h++)
            {
                // Per-hour, not per-probe: at 8760 h a probe is tens of
                // milliseconds, and the cancellation must show in the UI.
                if ((h & 0xFF) == 0) cancellation.ThrowIfCancellationRequested();

                var ta = airTempC[h];
                var rh = relHumidityPct[h];
                var (mrt, wind) = sample(p, h);

                // A gap in any input yields NaN for that hour and resets prev, so the next hour
                // searches the full range again. guess is kept and can still warm-start.
                if (!double.IsFinite(ta) || !double.IsFinite(rh) || !double.IsFinite(mrt) || !double.IsFinite(wind))
                {
                    out1[h] = float.NaN;
                    prev = double.NaN;
                    continue;
                }

                // The solver updates guess by ref, so the next hour starts from this hour's
                // body-temperature state.
                var pet = SolveOne(person, clothing, climate, ta, mrt, rh, wind, pressureHPa, ref guess, prev);
                out1[h] = (float)pet;
                prev = pet;
            }

            results[p] = out1;
            // completed is shared across threads; the count passed to progress is the number of
            // probes finished, not a probe index.
            var done = Interlocked.Increment(ref completed);
            progress?.Invoke(done);
        });

        return results;
    }

    /// <summary>
    /// Solves one hour's PET, warm-started from the previous hour.
    /// </summary>
    /// <remarks>
    /// <paramref name="guess"/> is the body-temperature state to start from and
    /// receives the solved state (or the cold-start state after a failure).
    /// A non-finite <paramref name="prevPet"/> searches the full -40 .. 60 °C
    /// range; otherwise the bracket starts at ±<see cref="InitialBracketHalfWidth"/>
    /// around it.
    /// </remarks>
    public static double SolveOne(
        Person person, Clothing clothing, Climate climate,
        double ta, double mrt, double rh, double wind, double pressureHPa,
        ref (double, double, double) guess, double prevPet)
    {
        // Each call builds its own calculator, so concurrent probes share no solver state.
        var calc = new PETCalculator(person, new PetHoeppe.Environment(ta, mrt, rh, wind, pressureHPa, climate), clothing);

        (double, double, double) start;
        try
        {
            start = calc.SolveForStableTemperatures(guess);
        }
        catch (MathNet.Numerics.NonConvergenceException)
        {
            // The warm start is the suspect: retry from the cold start.
            try
            {
                start = calc.SolveForStableTemperatures(PETCalculator.ColdStartGuess);
            }
            catch (MathNet.Numerics.NonConvergenceException)
            {
                // Exhausted regardless of the start: leave the state
                // cold-started rather than carrying what may be a
                // non-finite state into the next hour.
                guess = PETCalculator.ColdStartGuess;
                return double.NaN;
            }
        }

        // A solve can return without throwing and still hold a non-finite state; that state is
        // handled like a failure so it is not passed on.
        if (!double.IsFinite(start.Item1) || !double.IsFinite(start.Item2) || !double.IsFinite(start.Item3))
        {
            guess = PETCalculator.ColdStartGuess;
            return double.NaN;
        }

        guess = start;

        if (!double.IsFinite(prevPet)) return calc.SolveForPetBisection(start, -40.0, 60.0, BisectionTolerance);

        var half = InitialBracketHalfWidth;
        while (true)
        {
            var lo = Math.Max(-40.0, prevPet - half);
            var hi = Math.Min(60.0, prevPet + half);

            var pet = calc.SolveForPetBisection(start, lo, hi, BisectionTolerance);
            // Positive infinity is how the bisection reports that the root lies outside [lo, hi].
            if (!double.IsPositiveInfinity(pet)) return pet;

            // Escaped the hour bracket; widen geometrically until it meets the
            // fixed -40 .. 60 °C range.
            if (lo <= -40.0 && hi >= 60.0) return double.NaN;
            // Starting from ±3, the bracket grows to ±6, ±12 and so on. Clamping ends the loop
            // once both ends reach -40 and 60, which takes at most about six widenings.
            half *= 2.0;
        }
    }
}
