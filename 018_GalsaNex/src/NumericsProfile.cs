using System;
using System.Globalization;
using GalsaNex.Deploy;

namespace GalsaNex;

/// <summary>
/// The numerics knobs for a steady, coupled, incompressible simpleFoam case: the discretization schemes, the
/// under-relaxation factors, the non-orthogonal correctors, the linear-solver tolerances and the potentialFoam
/// warm-up — at five named levels, 1 (most accurate) .. 5 (most robust), or blended from a weight vector.
/// </summary>
public sealed class NumericsProfile
{
    /// <summary>Sort key: higher = more robust / less accurate.</summary>
    public int Level { get; private init; }

    /// <summary>True for the named points; false for a blend.</summary>
    public bool IsNamedPoint { get; private init; }

    /// <summary>The weight vector this profile was resolved from.</summary>
    public NumericsWeights Weights { get; private init; }

    /// <summary>
    /// For named points this is also the banner. WithPathOf and WithHardenedPath build theirs from
    /// BannerText.
    /// </summary>
    public string Label { get; private init; }

    /// <summary>
    /// Compared ordinally across rungs, so the exact string is what must stay fixed.
    /// </summary>
    public string DivU { get; private init; }

    /// <summary>div() for k, epsilon and omega as one entry, e.g. "bounded Gauss limitedLinear 1".</summary>
    public string DivTurbulence { get; private init; }

    /// <summary>
    /// Gradient scheme. Read <see cref="EffectiveGradSchemes"/> rather than this field — null means the
    /// built-in default.
    /// </summary>
    public string? GradSchemes { get; private init; }

    /// <summary>
    /// DiscretizationIsConstant compares this, so a null GradSchemes and an explicit "Gauss linear"
    /// count as the same scheme.
    /// </summary>
    public string EffectiveGradSchemes => GradSchemes ?? "Gauss linear";

    /// <summary>laplacianSchemes scheme, e.g. "corrected", "uncorrected", "limited 0.5".</summary>
    public string LaplacianScheme { get; private init; }

    /// <summary>Under-relaxation of p.</summary>
    public double PressureRelaxation { get; private init; }

    /// <summary>Under-relaxation of U.</summary>
    public double MomentumRelaxation { get; private init; }

    /// <summary>
    /// The text forms feed the foamDictionary commands, hence invariant culture: 0.6 is always
    /// "0.6", never "0,6".
    /// </summary>
    public string PressureRelaxationText => Num(PressureRelaxation);

    public string MomentumRelaxationText => Num(MomentumRelaxation);

    /// <summary>Under-relaxation of every turbulence equation (k, epsilon, omega).</summary>
    public double TurbulenceRelaxation { get; private init; }

    public string TurbulenceRelaxationText => Num(TurbulenceRelaxation);

    /// <summary>
    /// There is no separate equation factor. This is the momentum factor under another name.
    /// </summary>
    public double EquationRelaxation => MomentumRelaxation;

    public string EquationRelaxationText => MomentumRelaxationText;

    /// <summary>SIMPLE correctors on a not-yet-converged solution.</summary>
    public int NonOrthogonalCorrectors { get; private init; }

    /// <summary>Correctors once residualControl is met.</summary>
    public int ConvergedNonOrthogonalCorrectors { get; private init; }

    /// <summary>Pressure and momentum linear-solve tolerances.</summary>
    public double PressureRelTol { get; private init; }

    public double MomentumRelTol { get; private init; }

    public string PressureRelTolText => Num(PressureRelTol);

    public string MomentumRelTolText => Num(MomentumRelTol);

    /// <summary>Fraction of a step's iteration budget the potentialFoam warm-up may use.</summary>
    public double WarmupFraction { get; private init; }

    /// <summary>
    /// Anything not ending in "Gauss upwind" counts as second order, so "bounded Gauss upwind" is
    /// false and an empty DivU is false.
    /// </summary>
    public bool IsSecondOrder => !string.IsNullOrEmpty(DivU) &&
                                 !DivU.TrimEnd().EndsWith("Gauss upwind", StringComparison.Ordinal);

    /// <summary>
    /// At most three decimals with trailing zeros dropped: 0.3333 → "0.333", 0.50 → "0.5".
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // ── The three corners ────────────────────────────────────────────

    private static NumericsProfile AccuracyCorner() => new()
    {
        Level = 1, IsNamedPoint = true, Weights = NumericsWeights.AccuracyCorner,
        Label = "1 - Most accurate (least robust)",
        DivU = "bounded Gauss linearUpwindV grad(U)", DivTurbulence = "bounded Gauss limitedLinear 1",
        LaplacianScheme = "corrected",
        PressureRelaxation = 0.6, MomentumRelaxation = 0.85, TurbulenceRelaxation = 0.7,
        NonOrthogonalCorrectors = 1, ConvergedNonOrthogonalCorrectors = 0,
        PressureRelTol = 0.01, MomentumRelTol = 0.1, WarmupFraction = 0.15,
    };

    /// <summary>
    /// Each call builds a new instance, so callers can't alter a shared corner.
    /// </summary>
    private static NumericsProfile RobustnessCorner() => new()
    {
        Level = 5, IsNamedPoint = true, Weights = NumericsWeights.RobustnessCorner,
        Label = "5 - Most robust (least accurate)",
        DivU = "bounded Gauss upwind", DivTurbulence = "bounded Gauss upwind", LaplacianScheme = "limited 0.5",
        PressureRelaxation = 0.3, MomentumRelaxation = 0.5, TurbulenceRelaxation = 0.25,
        NonOrthogonalCorrectors = 3, ConvergedNonOrthogonalCorrectors = 2,
        PressureRelTol = 0.01, MomentumRelTol = 0.1, WarmupFraction = 0.15,
    };

    /// <summary>
    /// Not a named point despite Level 4, so its banner is the weights description, not this Label.
    /// ForCorner also falls back here for any unlisted corner.
    /// </summary>
    private static NumericsProfile SpeedCorner() => new()
    {
        Level = 4, IsNamedPoint = false, Weights = NumericsWeights.SpeedCorner,
        Label = "Speed corner",
        DivU = "bounded Gauss upwind", DivTurbulence = "bounded Gauss upwind", LaplacianScheme = "limited 0.5",
        PressureRelaxation = 0.4, MomentumRelaxation = 0.6, TurbulenceRelaxation = 0.6,
        NonOrthogonalCorrectors = 1, ConvergedNonOrthogonalCorrectors = 0,
        PressureRelTol = 0.05, MomentumRelTol = 0.2, WarmupFraction = 0.05,
    };

    /// <summary>The profile at one corner of the weight space.</summary>
    public static NumericsProfile ForCorner(NumericsCorner corner) => corner switch
    {
        NumericsCorner.Accuracy => AccuracyCorner(),
        NumericsCorner.Robustness => RobustnessCorner(),
        _ => SpeedCorner(),
    };

    /// <summary>
    /// The numerics profile at a named level, 1 (most accurate) .. 5 (most robust); other levels are clamped
    /// into that range.
    /// </summary>
    public static NumericsProfile ForLevel(int level) => Math.Clamp(level, 1, 5) switch
    {
        1 => AccuracyCorner(),
        2 => new NumericsProfile
        {
            Level = 2, IsNamedPoint = true, Weights = NumericsWeights.ForLevel(2), Label = "2 - Accurate",
            DivU = "bounded Gauss limitedLinearV 1", DivTurbulence = "bounded Gauss limitedLinear 1",
            LaplacianScheme = "corrected",
            PressureRelaxation = 0.5, MomentumRelaxation = 0.75, TurbulenceRelaxation = 0.6,
            NonOrthogonalCorrectors = 2, ConvergedNonOrthogonalCorrectors = 1,
            PressureRelTol = 0.01, MomentumRelTol = 0.1, WarmupFraction = 0.15,
        },
        3 => new NumericsProfile
        {
            Level = 3, IsNamedPoint = true, Weights = NumericsWeights.ForLevel(3), Label = "3 - Balanced",
            DivU = "bounded Gauss limitedLinearV 0.5", DivTurbulence = "bounded Gauss limitedLinear 0.5",
            LaplacianScheme = "corrected",
            PressureRelaxation = 0.45, MomentumRelaxation = 0.7, TurbulenceRelaxation = 0.5,
            NonOrthogonalCorrectors = 2, ConvergedNonOrthogonalCorrectors = 1,
            PressureRelTol = 0.01, MomentumRelTol = 0.1, WarmupFraction = 0.05,
        },
        5 => RobustnessCorner(),
        _ => new NumericsProfile
        {
            Level = 4, IsNamedPoint = true, Weights = NumericsWeights.ForLevel(4), Label = "4 - Robust (current default)",
            DivU = "bounded Gauss upwind", DivTurbulence = "bounded Gauss upwind", LaplacianScheme = "limited 0.5",
            PressureRelaxation = 0.4, MomentumRelaxation = 0.6, TurbulenceRelaxation = 0.6,
            NonOrthogonalCorrectors = 2, ConvergedNonOrthogonalCorrectors = 1,
            PressureRelTol = 0.01, MomentumRelTol = 0.1, WarmupFraction = 0.1,
        },
    };

    /// <summary>
    /// Convenience overload that wraps the three numbers in NumericsWeights before resolving.
    /// </summary>
    public static NumericsProfile ForWeights(double accuracy, double robustness, double speed) =>
        ForWeights(new NumericsWeights(accuracy, robustness, speed));

    /// <summary>
    /// The numerics profile for a weight vector: a named level where the vector snaps to one; otherwise the path
    /// knobs blended linearly between the three corners, with the DISCRETIZATION taken from the vector's region.
    /// </summary>
    public static NumericsProfile ForWeights(NumericsWeights weights)
    {
        // Weighted sum of the three corner values. For weights (0.5, 0.5, 0), p relaxation =
        // 0.5·0.6 + 0.5·0.3 = 0.45.
        double Lerp(NumericsWeights w, double atA, double atR, double atS) =>
            w.Accuracy * atA + w.Robustness * atR + w.Speed * atS;
        // Rounds halves away from zero, so 2.5 correctors become 3, where the default banker's
        // rounding would give 2.
        int RoundInt(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

        var w = weights.Normalized;
        // A snapped vector returns the named level exactly, with no blending.
        if (w.SnappedLevel is int snap) return ForLevel(snap);

        var laminarAccurate = AccuracyCorner();
        var robust = RobustnessCorner();
        var speed = SpeedCorner();
        // Schemes come whole from one corner, so a blend never mixes scheme strings from different
        // corners.
        var discretization = ForCorner(w.Region);
        // Level holds the nearest named level so blends still sort by robustness.
        var nearest = w.NearestLevel(out _);
        return new NumericsProfile
        {
            Level = nearest, IsNamedPoint = false, Weights = w, Label = $"{w.Describe()} (nearest level {nearest})",
            DivU = discretization.DivU, DivTurbulence = discretization.DivTurbulence,
            GradSchemes = discretization.GradSchemes, LaplacianScheme = discretization.LaplacianScheme,
            PressureRelaxation = Num3(Lerp(w, laminarAccurate.PressureRelaxation, robust.PressureRelaxation, speed.PressureRelaxation)),
            MomentumRelaxation = Num3(Lerp(w, laminarAccurate.MomentumRelaxation, robust.MomentumRelaxation, speed.MomentumRelaxation)),
            TurbulenceRelaxation = Num3(Lerp(w, laminarAccurate.TurbulenceRelaxation, robust.TurbulenceRelaxation, speed.TurbulenceRelaxation)),
            NonOrthogonalCorrectors = RoundInt(Lerp(w, laminarAccurate.NonOrthogonalCorrectors, robust.NonOrthogonalCorrectors, speed.NonOrthogonalCorrectors)),
            ConvergedNonOrthogonalCorrectors = RoundInt(Lerp(w, laminarAccurate.ConvergedNonOrthogonalCorrectors, robust.ConvergedNonOrthogonalCorrectors, speed.ConvergedNonOrthogonalCorrectors)),
            PressureRelTol = Num3(Lerp(w, laminarAccurate.PressureRelTol, robust.PressureRelTol, speed.PressureRelTol)),
            MomentumRelTol = Num3(Lerp(w, laminarAccurate.MomentumRelTol, robust.MomentumRelTol, speed.MomentumRelTol)),
            WarmupFraction = Num3(Lerp(w, laminarAccurate.WarmupFraction, robust.WarmupFraction, speed.WarmupFraction)),
        };
    }

    /// <summary>
    /// This profile's discretization with another profile's path — relaxation, correctors, tolerances and warm-up.
    /// </summary>
    public NumericsProfile WithPathOf(NumericsProfile? path) => path is null
        ? this
        : new NumericsProfile
        {
            Level = Level, IsNamedPoint = false, Weights = Weights,
            Label = $"{BannerText} · path {path.BannerText}",
            DivU = DivU, DivTurbulence = DivTurbulence, GradSchemes = GradSchemes, LaplacianScheme = LaplacianScheme,
            PressureRelaxation = path.PressureRelaxation,
            MomentumRelaxation = path.MomentumRelaxation,
            TurbulenceRelaxation = path.TurbulenceRelaxation,
            NonOrthogonalCorrectors = path.NonOrthogonalCorrectors,
            ConvergedNonOrthogonalCorrectors = path.ConvergedNonOrthogonalCorrectors,
            PressureRelTol = path.PressureRelTol, MomentumRelTol = path.MomentumRelTol,
            WarmupFraction = path.WarmupFraction,
        };

    /// <summary>
    /// The hardened path: under-relaxation scaled down (never below a tenth), the warm-up lengthened (capped at half
    /// the step) and optionally the correctors held at their unconverged count. The discretization is untouched.
    /// </summary>
    public NumericsProfile WithHardenedPath(double relaxationScale, double warmupScale, bool holdCorrectors)
    {
        // Two decimals here, against three in Num3, e.g. 0.5 × 2/3 → 0.33.
        static double Two(double v) => Math.Round(v, 2);

        // The scale is clamped to [0.1, 1], so it can only damp. A scale of 1.5 acts as 1, and
        // 0.05 acts as 0.1.
        var relaxation = Math.Clamp(relaxationScale, 0.1, 1.0);
        // A warm-up scale below 1 counts as 1, so hardening never shortens the warm-up.
        var warmup = Math.Max(1.0, warmupScale);
        // With nothing to harden, the same instance comes back, keeping its Label and
        // IsNamedPoint.
        if (relaxation >= 1.0 && warmup <= 1.0 && !holdCorrectors) return this;

        return new NumericsProfile
        {
            Level = Level, IsNamedPoint = false, Weights = Weights,
            Label = $"{BannerText} · hardened (relaxation ×{Num(relaxation)}, warm-up ×{Num(warmup)})",
            DivU = DivU, DivTurbulence = DivTurbulence, GradSchemes = GradSchemes, LaplacianScheme = LaplacianScheme,
            PressureRelaxation = Two(PressureRelaxation * relaxation),
            MomentumRelaxation = Two(MomentumRelaxation * relaxation),
            TurbulenceRelaxation = Two(TurbulenceRelaxation * relaxation),
            NonOrthogonalCorrectors = NonOrthogonalCorrectors,
            ConvergedNonOrthogonalCorrectors = holdCorrectors ? NonOrthogonalCorrectors : ConvergedNonOrthogonalCorrectors,
            PressureRelTol = PressureRelTol, MomentumRelTol = MomentumRelTol,
            WarmupFraction = Math.Min(0.5, Math.Round(WarmupFraction * warmup, 3)),
        };
    }

    /// <summary>The profile for explicit weights when given, otherwise for the level.</summary>
    public static NumericsProfile Resolve(int level, NumericsWeights? weights) =>
        weights is { } w ? ForWeights(w) : ForLevel(level);

    /// <summary>
    /// Derived profiles are never named points, so they show the weights and the approximate level
    /// instead of their Label.
    /// </summary>
    public string BannerText => IsNamedPoint ? Label : $"{Weights.Describe()} · ≈ {Level}";

    /// <summary>
    /// Blended values are stored rounded to three decimals, matching what Num prints.
    /// </summary>
    internal static double Num3(double v) => Math.Round(v, 3);
}
