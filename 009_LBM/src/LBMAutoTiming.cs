using System;

namespace LBM;

/// <summary>
/// Auto-timing: warmup and averaging-window durations referenced to the domain's
/// flow-through time.
/// </summary>
/// <remarks>
/// <para>
/// Flow-through time <c>T = domain length (world X) / engine reference speed</c>.
/// Warmup = <see cref="WarmupFlowThroughs"/> (2) <c>x T</c>, clamped to
/// &gt;= <see cref="MinWarmupSeconds"/> (60 s). Averaging window =
/// <see cref="AveragingFlowThroughs"/> (4) <c>x T</c>, clamped to
/// &gt;= <see cref="MinAveragingSeconds"/> (120 s).
/// </para>
/// <para>
/// An explicit setting (&gt; 0) is never overridden — auto only fills in an
/// unset/non-positive value.
/// </para>
/// </remarks>
public static class LBMAutoTiming
{
    public const double WarmupFlowThroughs = 2.0;
    public const double AveragingFlowThroughs = 4.0;
    public const double MinWarmupSeconds = 60.0;
    public const double MinAveragingSeconds = 120.0;

    /// <summary>Flow-through time <c>T</c> = <paramref name="domainLengthX"/> / <paramref name="referenceSpeed"/> (> 0 each).</summary>
    public static double FlowThroughSeconds(double domainLengthX, double referenceSpeed)
    {
        // Both guards throw rather than clamp, so a zero speed never produces an infinite
        // flow-through time.
        if (domainLengthX <= 0) throw new ArgumentException("Domain length must be positive.", nameof(domainLengthX));
        if (referenceSpeed <= 0) throw new ArgumentException("Reference speed must be positive.", nameof(referenceSpeed));
        return domainLengthX / referenceSpeed;
    }

    /// <summary>
    /// Resolve auto-warmup/averaging: a positive explicit setting wins unchanged,
    /// otherwise the auto formula with its <c>60 s</c> / <c>120 s</c> minimum.
    /// </summary>
    /// <param name="warmupSetting">0 or less = auto.</param>
    /// <param name="averagingSetting">0 or less = auto.</param>
    /// <param name="domainLengthX">Domain length along X (m).</param>
    /// <param name="referenceSpeed">Engine reference speed (m/s).</param>
    public static (double WarmupSeconds, double AveragingSeconds) Resolve(double warmupSetting, double averagingSetting, double domainLengthX, double referenceSpeed)
    {
        var flowThroughSeconds = FlowThroughSeconds(domainLengthX, referenceSpeed);
        // Example: a 600 m domain at 5 m/s gives T = 120 s, so warmup is 240 s and averaging 480
        // s; at 20 m/s T = 30 s and both minimums (60 s, 120 s) apply instead.
        var warmup = warmupSetting > 0
            ? warmupSetting
            : Math.Max(MinWarmupSeconds, WarmupFlowThroughs * flowThroughSeconds);
        var averaging = averagingSetting > 0
            ? averagingSetting
            : Math.Max(MinAveragingSeconds, AveragingFlowThroughs * flowThroughSeconds);
        return (warmup, averaging);
    }
}
