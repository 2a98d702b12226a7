namespace GalsaNex;

/// <summary>
/// One breathing occupant: age, metabolic rate, sex, minute volume in litres per minute and breaths
/// per minute.
/// </summary>
public readonly record struct BreathingOccupant(
    double AgeYears,
    double Met,
    OccupantSex Sex = OccupantSex.Average,
    double BreathingFlowLitrePerMinute = 7.2,
    double BreathsPerMinute = 12)
{
    /// <summary>A seated adult of 35 years at 1.2 met with the default breathing.</summary>
    public static BreathingOccupant SedentaryAdult => new(35, 1.2, OccupantSex.Average, 7.2, 12);
}
