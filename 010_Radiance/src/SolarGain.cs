namespace Radiance;

/// <summary>
/// Short-wave gain of a standing person as an MRT increment (the SolarCal effective radiant
/// field, ASHRAE 55 appendix C): beam weighted by the projected-area factor of the sun's elevation
/// (Underwood and Ward), diffuse sky light and ground-reflected light each over half the body.
/// The body's fraction of area exposed cancels between the radiant field and the exchange.
/// </summary>
public static class SolarGain
{
    /// <summary>Short-wave absorptivity of skin and clothing.</summary>
    const double ShortWaveAbsorptivity = 0.7;
    /// <summary>Long-wave emissivity of the body.</summary>
    const double LongWaveEmissivity = 0.95;
    /// <summary>Radiative heat transfer coefficient of the body, W/m2K.</summary>
    const double RadiativeCoefficient = 6.012;
    const double Scale = ShortWaveAbsorptivity / (LongWaveEmissivity * RadiativeCoefficient);

    /// <summary>Projected-area factor of a standing person for a sun at that elevation.</summary>
    static double ProjectedAreaFactor(double elevationDeg)
    {
        double h = Math.Clamp(elevationDeg, 0, 90);
        return 0.308 * Math.Cos(Math.PI / 180 * h * (0.998 - h * h / 50000));
    }

    /// <summary>
    /// Per hour the coefficient of the beam normal irradiance (zero with the sun down), and the
    /// hour-independent coefficients of the diffuse sky and of the total horizontal irradiance
    /// reflected by the ground: dMRT = I_dn kDir + I_diff kDiff + I_th kRefl.
    /// </summary>
    public static double[] PrecomputeStandingCoefficients(IReadOnlyList<double> solarElevation,
        out double kDiff, out double kRefl, double groundReflectance = 0.2)
    {
        var kDir = new double[solarElevation.Count];
        for (int h = 0; h < kDir.Length; h++)
            kDir[h] = solarElevation[h] > 0 ? ProjectedAreaFactor(solarElevation[h]) * Scale : 0;
        kDiff = 0.5 * Scale;
        kRefl = 0.5 * groundReflectance * Scale;
        return kDir;
    }

    /// <summary>
    /// The MRT increment per hour and sensor from horizontal total and direct irradiance (W/m2):
    /// the beam normal is the direct over the sine of the elevation, the diffuse the total less
    /// the direct.
    /// </summary>
    public static float[][] ComputeStandingFromHorizontal(IReadOnlyList<double> solarElevation,
        float[][] totalIll, float[][] dirIll, double groundReflectance = 0.2)
    {
        double[] kDir = PrecomputeStandingCoefficients(solarElevation, out double kDiff, out double kRefl, groundReflectance);
        var result = new float[totalIll.Length][];
        Parallel.For(0, totalIll.Length, h =>
        {
            float[] total = totalIll[h];
            float[] direct = h < dirIll.Length ? dirIll[h] : Array.Empty<float>();
            double sinAlt = h < kDir.Length && kDir[h] > 0 ? Math.Sin(Math.PI / 180 * solarElevation[h]) : 0;
            var row = new float[total.Length];
            for (int p = 0; p < row.Length; p++)
            {
                double dir = p < direct.Length ? direct[p] : 0;
                double beam = sinAlt > 0 ? dir / sinAlt : 0;
                double diffuse = Math.Max(0, total[p] - dir);
                row[p] = (float)(beam * (h < kDir.Length ? kDir[h] : 0) + diffuse * kDiff + total[p] * kRefl);
            }
            result[h] = row;
        });
        return result;
    }
}
