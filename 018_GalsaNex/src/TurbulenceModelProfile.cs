namespace GalsaNex;

/// <summary>
/// The RANS turbulence model a wind field is solved with, resolved once with the field names
/// and dictionary keys that depend on it.
/// </summary>
public sealed class TurbulenceModelProfile
{
    /// <summary>The supported simulationType values; realizableKE is first.</summary>
    public static readonly string[] Models = [ "realizableKE", "kEpsilon", "RNGkEpsilon", "kOmegaSST" ];

    public string Model { get; private init; }
    public string Label { get; private init; }

    /// <summary>True for the omega-family models.</summary>
    public bool IsKOmega { get; private init; }

    /// <summary>The model's second turbulence field — epsilon or omega.</summary>
    public string SecondField => IsKOmega ? "omega" : "epsilon";

    /// <summary>The lower-bound key of the second field: "epsilonMin" or "omegaMin".</summary>
    public string StabilizationMinKey => IsKOmega ? "omegaMin" : "epsilonMin";

    /// <summary>True for the omega-family models.</summary>
    public bool KOmegaInletIsUniform => IsKOmega;

    /// <summary>The atmospheric boundary layer omega profile:
    /// omega = u*/(kappa*sqrt(cMu)*(z - zGround + z0)) with u* = kappa*Uref/log((zRef+z0)/z0);
    /// the height above ground is never taken below z0.</summary>
    public static double AblOmega(double z, double uref, double zref, double z0, double kappa = 0.41, double cmu = 0.09, double zGround = 0.0)
    {
        // Example: Uref 10, zRef 10, z0 0.1 gives u* = 4.1/ln(101) ≈ 0.888, and at z = 10 omega ≈
        // 0.888/(0.41·0.3·10.1) ≈ 0.715.
        var uStar = kappa * uref / Math.Log((zref + z0) / z0);
        // The floor at z0 means points at or below ground get the omega of height zero instead of
        // a negative or infinite one.
        return uStar / (kappa * Math.Sqrt(cmu) * Math.Max(z - zGround + z0, z0));
    }

    /// <summary>The residual fields listed for the model.</summary>
    public string ResidualFields => IsKOmega ? "(p U k omega)" : "(p U k epsilon)";

    /// <summary>
    /// Matching is exact and case-sensitive. Null or any unknown name falls back to realizableKE.
    /// </summary>
    public static TurbulenceModelProfile For(string model) => model switch
    {
        "kOmegaSST" => new TurbulenceModelProfile { Model = "kOmegaSST", Label = "SST k-ω", IsKOmega = true },
        "kEpsilon" => new TurbulenceModelProfile { Model = "kEpsilon", Label = "Standard k-ε", IsKOmega = false },
        "RNGkEpsilon" => new TurbulenceModelProfile { Model = "RNGkEpsilon", Label = "RNG k-ε", IsKOmega = false },
        _ => new TurbulenceModelProfile { Model = "realizableKE", Label = "Realizable k-ε", IsKOmega = false },
    };
}
