namespace Radiance.PetHoeppe;

/// <summary>
/// Specifies the thermal regime for mode-aware PET categorization.
/// </summary>
public enum Climate
{
    /// <summary>
    /// Western Europe convention: symmetric thresholds around the 18-23 °C optimum band.
    /// </summary>
    Temperate,

    /// <summary>
    /// Asian / humid-tropical convention: neutral band shifted to 26-30 °C.
    /// </summary>
    Humid,
}

/// <summary>
/// Body posture affecting the effective radiation area (f_eff) in PET calculations.
/// </summary>
public enum BodyPosition
{
    /// <summary>
    /// The individual is standing.
    /// </summary>
    Standing,
    /// <summary>
    /// The individual is sitting.
    /// </summary>
    Sitting,
    /// <summary>
    /// The individual is crouching.
    /// </summary>
    Crouching
}
