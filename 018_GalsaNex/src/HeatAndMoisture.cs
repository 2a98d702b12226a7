using System;
using System.Collections.Generic;

namespace GalsaNex;

/// <summary>
/// A diurnal / seasonal schedule: a signal over time, defined by
/// (time [s], value) points. This is what makes a climate a function
/// <c>f(t)</c> instead of a single fixed number.
///
/// Example:
///
///     HamClimate climate = new(293.15, 1200, 8, 1e-8)
///     {
///         TemperatureSchedule = HamSchedule.Staircase(24, 3600.0,
///             [(0, 280.15), (8, 290.15), (17, 280.15)])
///     };
/// </summary>
public sealed record HamSchedule(IReadOnlyList<(double SecondsSinceStart, double Value)> Points)
{
    /// <summary>
    /// The (time, value) points of the schedule.
    /// </summary>
    public IReadOnlyList<(double SecondsSinceStart, double Value)> Points { get; init; } = Points;

    /// <summary>
    /// A staircase of <paramref name="steps"/> steps, each
    /// <paramref name="stepSeconds"/> long.
    ///
    /// At step i two points are written, both carrying the value in force at
    /// that step: one at time i*stepSeconds and one at
    /// i*stepSeconds + stepSeconds - 1. The value changes at each
    /// breakpoint step and is held otherwise. A closing point at
    /// steps*stepSeconds repeats the last value.
    /// </summary>
    public static HamSchedule Staircase(
        int steps,
        double stepSeconds,
        IReadOnlyList<(int Step, double Value)> breakpoints)
    {
        // Zero steps would yield a single closing point, which fails Validate's two-point minimum.
        if (steps <= 0)
        {
            throw new ArgumentException(
                "A staircase needs at least one step.");
        }

        if (stepSeconds <= 0.0)
        {
            throw new ArgumentException(
                "stepSeconds must be > 0.");
        }

        // Without any breakpoint there is no value to hold, and breakpoints[0] below would throw.
        if (breakpoints.Count == 0)
        {
            throw new ArgumentException(
                "A staircase needs at least one breakpoint.");
        }

        // Step 0 is required so the first pair of points already carries a chosen value rather
        // than a default.
        if (breakpoints[0].Step != 0)
        {
            throw new ArgumentException(
                "The first breakpoint must be at step 0 — otherwise the "
                + "schedule has no value at t = 0.");
        }

        // Breakpoints must strictly increase. Duplicates or a reversed order are rejected here
        // rather than silently skipped by the fill loop.
        for (int i = 1; i < breakpoints.Count; i++)
        {
            if (breakpoints[i].Step <= breakpoints[i - 1].Step)
            {
                throw new ArgumentException(
                    "Breakpoint steps must strictly increase "
                    + $"({breakpoints[i - 1].Step} then {breakpoints[i].Step}).");
            }
        }

        // Breakpoints are sorted at this point, so checking only the last one bounds every step to
        // the range 0 to steps - 1.
        if (breakpoints[^1].Step >= steps)
        {
            throw new ArgumentException(
                $"Breakpoint at step {breakpoints[^1].Step} is past the last step ({steps - 1}).");
        }

        // The capacity is two points per step plus one closing point. Staircase(24, 3600.0, ...)
        // yields 49 points, the last at t = 86400.
        List<(double, double)> pointsList = new(2 * steps + 1);

        // start with the value at breakpoints[0].Step
        int next = 0;
        double current = breakpoints[0].Value;

        // The value carries over from step to step. With breakpoints (0, 280.15), (8, 290.15) and
        // (17, 280.15), steps 0 to 7 hold 280.15, steps 8 to 16 hold 290.15, and steps 17 to 23
        // hold 280.15.
        for (int step = 0; step < steps; step++)
        {
            // This works because breakpoint steps strictly increase, so at most one breakpoint can
            // match a step, and next always points at the earliest unused one.
            if (next < breakpoints.Count && breakpoints[next].Step == step)
            {
                current = breakpoints[next++].Value;
            }

            pointsList.Add((
                (double)(step * stepSeconds),
                current));

            // The second point sits one second before the next step starts, so values jump between
            // steps instead of ramping. With stepSeconds 3600 and step 8, the points are at 28800
            // and 32399.
            pointsList.Add((
                (double)(step * stepSeconds + stepSeconds - 1),
                current));
        }

        // the closing point at t = steps * stepSeconds holds the last value
        pointsList.Add((steps * stepSeconds, current));

        return new(pointsList);
    }

    /// <summary>
    /// Checks that a schedule is usable: at least two points and strictly
    /// increasing times.
    /// </summary>
    public void Validate(string what)
    {
        // Fewer than two points gives no time interval to span.
        if (Points.Count < 2)
        {
            throw new ArgumentException(
                what + ": a schedule needs at least two points.");
        }

        for (int i = 1; i < Points.Count; i++)
        {
            // Equal times are rejected as well as decreasing ones, so each time maps to one value.
            if (Points[i].SecondsSinceStart
                <= Points[i - 1].SecondsSinceStart)
            {
                throw new ArgumentException(
                    $"{what}: schedule times must strictly increase "
                    + $"({Points[i - 1].SecondsSinceStart} then "
                    + $"{Points[i].SecondsSinceStart}).");
            }
        }
    }

    /// <summary>
    /// This is the time of the last point. For a staircase, that is the closing point at steps *
    /// stepSeconds.
    /// </summary>
    public double EndSeconds => Points[^1].SecondsSinceStart;
}

/// <summary>
/// The climate on one side of the wall: ambient temperature and vapour
/// pressure, the heat and vapour transfer coefficients, rain flux, radiation
/// and rain temperature.
///
/// <para>
/// Each channel may also carry a <see cref="HamSchedule"/> —
/// <c>f(t)</c> instead of one fixed number, chosen by a call like:
/// </para>
///
///     HamClimate climate = new(293.15, 1200, 8, 1e-8)
///     {
///         TemperatureSchedule = HamSchedule.Staircase(24, 3600.0,
///             [(0, 280.15), (8, 290.15), (17, 280.15)])
///     };
/// </summary>
public sealed record HamClimate(
    double TemperatureK,
    double VapourPressure,
    double HeatTransferCoeff,
    double VapourTransferCoeff,
    double RainFlux = 0.0,
    double Radiation = 0.0,
    double RainTemperatureK = 283.15)
{
    /// <summary>
    /// An ambient air temperature schedule, or <see langword="null"/> for none.
    /// </summary>
    public HamSchedule? TemperatureSchedule { get; init; } = null;

    /// <summary>
    /// A vapour pressure schedule, or <see langword="null"/> for none.
    /// </summary>
    public HamSchedule? VapourPressureSchedule { get; init; } = null;

    /// <summary>
    /// A heat transfer coefficient schedule, or <see langword="null"/> for
    /// none.
    /// </summary>
    public HamSchedule? HeatTransferSchedule { get; init; } = null;

    /// <summary>
    /// A vapour transfer coefficient schedule, or <see langword="null"/> for
    /// none.
    /// </summary>
    public HamSchedule? VapourTransferSchedule { get; init; } = null;

    /// <summary>
    /// A rain mass flux schedule, or <see langword="null"/> for none.
    /// </summary>
    public HamSchedule? RainFluxSchedule { get; init; } = null;

    /// <summary>
    /// A radiation schedule, or <see langword="null"/> for none.
    /// </summary>
    public HamSchedule? RadiationSchedule { get; init; } = null;

    /// <summary>
    /// A rain temperature schedule, or <see langword="null"/> for none.
    /// </summary>
    public HamSchedule? RainTemperatureSchedule { get; init; } = null;

    /// <summary>
    /// The channels, each with its name, schedule and constant value:
    /// <see cref="TemperatureSchedule"/> is Tambient,
    /// <see cref="HeatTransferSchedule"/> is alpha,
    /// <see cref="VapourTransferSchedule"/> is beta,
    /// <see cref="VapourPressureSchedule"/> is pv_o,
    /// <see cref="RainFluxSchedule"/> is gl,
    /// <see cref="RadiationSchedule"/> is rad, and
    /// <see cref="RainTemperatureSchedule"/> is rainTemp.
    /// </summary>
    internal IEnumerable<(string Name,
        HamSchedule? Schedule,
        double Constant)> Channels()
    {
        // Each entry pairs a name with the channel's schedule and its constant, so the schedule is
        // set or null per channel. Validate walks this list, so a channel added here is checked
        // for well-formed times automatically.
        yield return ("Tambient",
            TemperatureSchedule,
            TemperatureK);

        yield return ("alpha",
            HeatTransferSchedule,
            HeatTransferCoeff);

        yield return ("beta",
            VapourTransferSchedule,
            VapourTransferCoeff);

        yield return ("pv_o",
            VapourPressureSchedule,
            VapourPressure);

        yield return ("gl",
            RainFluxSchedule,
            RainFlux);

        yield return ("rad",
            RadiationSchedule,
            Radiation);

        yield return ("rainTemp",
            RainTemperatureSchedule,
            RainTemperatureK);
    }

    /// <summary>
    /// Rejects values that explain a wrong solve: a Celsius number mistaken
    /// for kelvin, sign errors, and schedules with out-of-order times.
    /// </summary>
    public void Validate(string side)
    {
        // The upper bound 1000 K catches values far outside any climate. The lower bound rejects
        // zero and negative values, such as a negative Celsius reading entered as kelvin.
        if (TemperatureK <= 0.0 || TemperatureK > 1000.0)
        {
            throw new ArgumentException(
                $"{side} climate: temperature {TemperatureK} K is not "
                + "physical (did a °C value miss the Kelvin conversion?).");
        }

        // A vapour pressure of zero is allowed (dry air), but the transfer coefficients must be
        // strictly positive.
        if (VapourPressure < 0.0
            || HeatTransferCoeff <= 0.0
            || VapourTransferCoeff <= 0.0)
        {
            throw new ArgumentException(
                $"{side} climate: p_v must be >= 0, α and β > 0.");
        }

        // every schedule is checked for well-formedness, the temperature one
        // also for physical values
        foreach ((string name, HamSchedule? schedule, _) in Channels())
        {
            // A null schedule means the channel uses its constant, so it is skipped.
            schedule?.Validate($"{side} climate, {name}");
        }

        // Only the temperature schedule gets a range check. Other schedules are checked for time
        // order alone, and a scheduled value outside 0 to 1000 K is reported together with its
        // time.
        if (TemperatureSchedule is not null)
        {
            foreach ((double at, double value) in TemperatureSchedule.Points)
            {
                if (value <= 0.0 || value > 1000.0)
                {
                    throw new ArgumentException(
                        $"{side} climate: scheduled temperature {value} K at "
                        + $"t = {at} s is not physical (a °C value that "
                        + "missed the conversion?).");
                }
            }
        }
    }
}
