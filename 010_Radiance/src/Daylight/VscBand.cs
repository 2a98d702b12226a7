namespace Radiance.Daylight;

/// <summary>
/// Vertical sky component classification bands used by BREEAM and other schemes.
/// </summary>
public enum VscBand
{
    /// <summary>
    /// VSC &lt; 5%: heavy obstruction, often impossible to meet prescribed daylight factor.
    /// </summary>
    OftenImpossible,

    /// <summary>
    /// VSC 5–10%: very difficult.
    /// </summary>
    VeryDifficult,

    /// <summary>
    /// VSC 10–20%: special measures (glazing, shading) usually required.
    /// </summary>
    SpecialMeasures,

    /// <summary>
    /// VSC ≥ 20%: conventional daylight provision achievable.
    /// </summary>
    Conventional
}
