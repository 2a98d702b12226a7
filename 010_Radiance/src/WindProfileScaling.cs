namespace Radiance;

/// <summary>
/// Log-law wind scaling from pedestrian probe height to UTCI's 10 m reference height.
/// </summary>
public static class WindProfileScaling
{
    public const double Utci10mReferenceHeight = 10.0;
    public const double PedestrianProbeHeight = 1.8;
    /// <summary>
    /// With the defaults the multiplier is ln(1000)/ln(180) ≈ 6.908/5.193 ≈ 1.33. Roughness must
    /// stay above zero and below 1.8 m to keep the multiplier finite and positive.
    /// </summary>
    public const double DefaultRoughnessLength = 0.01;

    /// <summary>Multiplier from probe height to UTCI's 10 m reference (log-law, z₀ = 0.01 m by default).</summary>
    public static double PedestrianTo10mMultiplier(double roughnessLength = DefaultRoughnessLength) =>
        Math.Log(Utci10mReferenceHeight / roughnessLength)
        / Math.Log(PedestrianProbeHeight / roughnessLength);
}
