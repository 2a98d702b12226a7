namespace Radiance.PetHoeppe;

/// <summary>
/// Represents the sex of a person.
/// </summary>
public enum Sex
{
    /// <summary>
    /// Male
    /// </summary>
    Male,

    /// <summary>
    /// Female
    /// </summary>
    Female,

    /// <summary>
    /// Mean of Male and Female
    /// </summary>
    Average
}
