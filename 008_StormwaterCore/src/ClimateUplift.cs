namespace Stormwater.Core;

/// <summary>
/// Climate allowances applied as a multiplicative rainfall factor — the way design codes apply a
/// percentage stated on rainfall, not on return period.
/// </summary>
/// <remarks>
/// <para>
/// The factor is stated in the resulting <see cref="Hyetograph.Label"/>, so a storm always states which
/// allowance produced it.
/// </para>
/// </remarks>
public static class ClimateUplift
{
    /// <summary>UK + DE sourced rainfall allowances. Multiplicative depth factors, 1.0 = present day.</summary>
    public static readonly IReadOnlyList<Allowance> Allowances = new[]
    {
        new Allowance("None (present day)", 1.0, "no allowance applied"),
        new Allowance("UK EA central, 2050s", 1.2, "Environment Agency, Peak rainfall climate allowances (central allowance, 2050s)"),
        new Allowance("UK EA upper, 2050s", 1.35, "Environment Agency, Peak rainfall climate allowances (upper end, 2050s)"),
        new Allowance("UK EA central, 2070s", 1.25, "Environment Agency, Peak rainfall climate allowances (central allowance, 2070s)"),
        new Allowance("UK EA upper, 2070s", 1.4, "Environment Agency, Peak rainfall climate allowances (upper end, 2070s)"),
        new Allowance("DE DWD/DWA +20%", 1.2, "DWA-A 118 / KOSTRA-DWD climate factor commonly applied in German urban drainage practice"),
        new Allowance("Clausius-Clapeyron ~7%/K, +2 K", 1.14, "thermodynamic scaling of extreme rainfall with warming (~7% per K); a first-order check, not guidance"),
        new Allowance("Clausius-Clapeyron ~7%/K, +4 K", 1.31, "thermodynamic scaling of extreme rainfall with warming (~7% per K); a first-order check, not guidance"),
    };

    /// <summary>The allowance with the given label, or the first (None) if unknown.</summary>
    public static Allowance Find(string label) =>
        Allowances.FirstOrDefault(a => a.Label == label) ?? Allowances[0];

    /// <summary>One climate allowance. <see cref="Factor"/> is the multiplicative depth factor (1.0 = present day).</summary>
    public sealed record Allowance(string Label, double Factor, string Source);
}
