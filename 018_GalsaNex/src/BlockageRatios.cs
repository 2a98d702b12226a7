using System;

namespace GalsaNex;

/// <summary>Blockage ratios ahead, beside and above in a solver domain.</summary>
public readonly record struct BlockageRatios(
    double Frontal,
    double Lateral,
    double Vertical)
{
    /// <summary>True when every ratio is within its blockage limit.</summary>
    public bool Compliant =>
        Frontal <= BlockageCheck.FrontalLimit &&
        Lateral <= BlockageCheck.DirectionalLimit &&
        Vertical <= BlockageCheck.DirectionalLimit;

    /// <summary>One-line human-readable summary, e.g. when reporting a sweep to the user.</summary>
    public string Summary() =>
        $"frontal {Pct(Frontal)}% (≤3%), lateral {Pct(Lateral)}% (≤17%), " +
        $"vertical {Pct(Vertical)}% (≤17%)";

    // Sub-10% ratios keep one decimal (e.g. 2.5%) so small ratios are not rounded to
    // whole percents.
    internal static string Pct(double v) =>
        (v * 100).ToString(v * 100 < 10 ? "0.#" : "0",
            System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Shared blockage-limit logic for solver jobs.
/// </summary>
public static class BlockageCheck
{
    /// <summary>Frontal ratio limit (inclusive), as a fraction of the domain cross-section.</summary>
    public const double FrontalLimit = 0.03;

    /// <summary>Lateral and vertical ratio limit (inclusive), as a fraction.</summary>
    public const double DirectionalLimit = 0.17;

    /// <summary>
    /// Computes how much of a wind-tunnel domain a frontage occupies. Ratios are fractions:
    /// frontal = (w·h)/(domainWidth·domainHeight), lateral = w/domainWidth,
    /// vertical = h/domainHeight. Negative frontage dimensions are clamped to zero. A
    /// non-positive domain dimension is rejected, because the ratios would be meaningless.
    /// </summary>
    public static BlockageRatios Evaluate(
        double frontageWidth, double frontageHeight, double domainWidth, double domainHeight)
    {
        // A zero or negative domain dimension would divide by zero or flip the sign of every
        // ratio, so it fails loudly instead of returning a misleading result.
        if (domainWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(domainWidth), "Domain width must be > 0.");
        if (domainHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(domainHeight), "Domain height must be > 0.");
        // Clamping rather than throwing lets a degenerate frontage report zero blockage, which is
        // always compliant.
        if (frontageWidth < 0) frontageWidth = 0;
        if (frontageHeight < 0) frontageHeight = 0;

        // Example: a 20 by 30 frontage in a 400 by 300 domain gives frontal 600/120000 = 0.005,
        // lateral 0.05 and vertical 0.1.
        return new BlockageRatios(
            Frontal: frontageWidth * frontageHeight / (domainWidth * domainHeight),
            Lateral: frontageWidth / domainWidth,
            Vertical: frontageHeight / domainHeight);
    }
}
