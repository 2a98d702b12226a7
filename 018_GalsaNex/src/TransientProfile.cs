namespace GalsaNex;

/// <summary>
/// The time controls a transient run writes, resolved ONCE: every value is either given or a
/// default that is flagged, so the log can say what was applied.
/// </summary>
public sealed class TransientProfile
{
    /// <summary>Default run duration, s.</summary>
    public const double DefaultDuration = 600.0;

    /// <summary>Default maximum Courant number.</summary>
    public const double DefaultMaxCourant = 2.0;

    /// <summary>Default initial time step, s; adjustTimeStep changes it during the run.</summary>
    public const double DefaultTimeStepSeed = 0.01;

    /// <summary>Number of writes over the run: the write interval is the duration divided by it.</summary>
    public const int WritesPerRun = 20;

    /// <summary>Fraction of the run used as averaging window when none is given.</summary>
    public const double DefaultWindowFraction = 0.5;

    public double Duration { get; private init; }
    public double TimeStep { get; private init; }
    public double MaxCourant { get; private init; }

    /// <summary>A tenth of the write interval, never below the initial time step.</summary>
    public double MaxDeltaT { get; private init; }
    public double AveragingWindow { get; private init; }
    public double WriteInterval { get; private init; }
    public string DdtScheme { get; private init; } = null!;
    public int OuterCorrectors { get; private init; }
    public int Correctors { get; private init; }
    public int NonOrthogonalCorrectors { get; private init; }
    public bool DurationWasDefaulted { get; private init; }
    public bool AveragingWindowWasDefaulted { get; private init; }

    public static TransientProfile Resolve(double duration, double timeStep, double maxCourant, double averagingWindow, int numericsLevel)
    {
        var profile = NumericsProfile.ForLevel(numericsLevel);
        // This is written as !(x > 0) so that zero, negative and NaN inputs all take the default.
        var durationDefaulted = !(duration > 0.0);
        var resolvedDuration = durationDefaulted ? DefaultDuration : duration;
        var averagingDefaulted = !(averagingWindow > 0.0);
        // With no window given it is half the run: 600 s gives 300 s. A given window is capped at
        // the duration.
        var resolvedWindow = averagingDefaulted ? resolvedDuration / 2.0 : Math.Min(averagingWindow, resolvedDuration);
        // The default 600 s run writes every 30 s.
        var writeInterval = resolvedDuration / WritesPerRun;
        // With adjustTimeStep on, deltaT is only the initial step.
        var seedStep = timeStep > 0 ? timeStep : DefaultTimeStepSeed;
        // Defaults: 600 s, 30 s writes, maxDeltaT max(0.01, 3) = 3 s, maxCo 2.
        return new TransientProfile
        {
            Duration = resolvedDuration,
            TimeStep = seedStep,
            MaxCourant = maxCourant > 0 ? maxCourant : DefaultMaxCourant,
            MaxDeltaT = Math.Max(seedStep, writeInterval / 10.0),
            AveragingWindow = resolvedWindow,
            WriteInterval = writeInterval,
            // backward on numerics levels up to 3, Euler above.
            DdtScheme = profile.Level <= 3 ? "backward" : "Euler",
            OuterCorrectors = profile.Level <= 3 ? 2 : 3,
            Correctors = 2,
            NonOrthogonalCorrectors = profile.NonOrthogonalCorrectors,
            DurationWasDefaulted = durationDefaulted,
            AveragingWindowWasDefaulted = averagingDefaulted,
        };
    }

    /// <summary>A time value in the writers' own vocabulary: G9, no trailing zeros.</summary>
    public static string Num(double value) => value.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);

    public string Summary =>
        $"transient URANS: {Num(Duration)} s, ddt {DdtScheme}, maxCo {Num(MaxCourant)}, " +
        $"deltaT seed {Num(TimeStep)} s (adjusting), averaging window {Num(AveragingWindow)} s, {WritesPerRun} writes";
}
