namespace GalsaNex;

/// <summary>Series thermal resistance — the theoretical U-value baseline CHT results are checked against.</summary>
public static class ChtUValue
{
    /// <summary>U = 1 / (R_si + Σ thickness_i/lambda_i + R_se).</summary>
    public static double SeriesResistance(IEnumerable<(double thickness, double lambda)> layers,
        double rsi = 0.13, double rse = 0.04)
    {
        // Surface resistances are added once, outside the layer sum, so an empty layer list still
        // gives U = 1/0.17 ≈ 5.88 W/m²K.
        var r = rsi + rse + layers.Sum(l =>
        {
            if (l.thickness <= 0 || l.lambda <= 0)
                throw new ArgumentException("Layer thickness and conductivity must be > 0.");
            // Example: 0.2 m at λ 0.5 gives 0.4; with the defaults R = 0.57 and U ≈ 1.75 W/m²K.
            return l.thickness / l.lambda;
        });
        return 1.0 / r;
    }

    /// <summary>Experimental U from a measured heat flux across a ΔT.</summary>
    public static double FromFlux(double heatFluxWPerM2, double deltaTK)
    {
        // A near-zero ΔT would blow the ratio up, so anything under 1e-9 K is treated as zero.
        if (Math.Abs(deltaTK) < 1e-9)
            throw new ArgumentException("ΔT is zero — U-value is undefined.");
        // The sign of flux and ΔT depends on direction, so only the magnitude is returned.
        return Math.Abs(heatFluxWPerM2 / deltaTK);
    }
}
