namespace GalsaNex;

using System;

/// <summary>Occupant body mass, basal metabolic rate and CO₂ generation rate for one age/activity/sex group.</summary>
public readonly record struct OccupantCo2Result(double MassKg, double BmrMjPerDay, double Co2LitrePerSecond)
{
    /// <summary>CO₂ volume fraction if the generated CO₂ were diluted in the given breathing flow in litres per minute; multiply by 10⁶ for ppm.</summary>
    public double ExhaledVolumeFraction(double breathingFlowLitrePerMinute)
    {
        // Zero or negative flow would make the fraction infinite or negative.
        if (breathingFlowLitrePerMinute <= 0) throw new ArgumentOutOfRangeException(nameof(breathingFlowLitrePerMinute));
        // Converts L/min to L/s so both rates share units. Example: 0.0052 L/s in 7.2 L/min (0.12
        // L/s) gives 0.0433, about 43 300 ppm.
        return Co2LitrePerSecond / (breathingFlowLitrePerMinute / 60.0); // V̇CO2 / Q̇ = CO2 volume fraction
    }

    /// <summary>Ppm version of <see cref="ExhaledVolumeFraction"/>.</summary>
    public double ExhaledPpm(double breathingFlowLitrePerMinute) =>
        1e6 * ExhaledVolumeFraction(breathingFlowLitrePerMinute);
}

/// <summary>
/// Occupant CO₂ generation rate and body data by age group, activity
/// level and sex.
/// </summary>
public static class OccupantCo2
{
    /// <summary>Default breathing flow: 7.2 L/min.</summary>
    public const double DefaultBreathingFlowLitrePerMinute = 7.2;

    /// <summary>Occupant data for the age group containing <paramref name="ageYears"/> at one of the tabulated <see cref="MetLevels"/>, averaged over male and female when sex is <see cref="OccupantSex.Average"/>.</summary>
    public static OccupantCo2Result Generation(double ageYears, double met, OccupantSex sex = OccupantSex.Average)
    {
        // Ages 0 and 100 are both accepted; 100 falls in the last row, whose bound is infinite.
        if (ageYears is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(ageYears), "age must be 0-100 years");
        // met must match a tabulated level to within 1e-9; values between levels are not
        // interpolated and throw.
        var col = Array.FindIndex(MetLevels, m => Math.Abs(m - met) < 1e-9);
        if (col < 0) throw new ArgumentOutOfRangeException(nameof(met), "met must be one of " + string.Join(", ", MetLevels));
        if (sex == OccupantSex.Average)
        {
            // The average is taken of male and female values in the same age row and met column,
            // field by field, including mass and BMR.
            var m = Row(Male, ageYears, col);
            var f = Row(Female, ageYears, col);
            return new((m.mass + f.mass) / 2, (m.bmr + f.bmr) / 2, (m.co2 + f.co2) / 2);
        }
        var r = Row(sex == OccupantSex.Male ? Male : Female, ageYears, col);
        return new(r.mass, r.bmr, r.co2);
    }

    private static (double mass, double bmr, double co2) Row(
        (double maxAge, double mass, double bmr, double[] co2)[] table, double age, int metIndex)
    {
        // Rows must stay in ascending maxAge order; the first row whose bound exceeds the age
        // wins, so age 3 falls in the 3–6 row.
        foreach (var (maxAge, mass, bmr, co2) in table)
            if (age < maxAge) return (mass, bmr, co2[metIndex]);
        // Not reached with the current tables, since the last bound is infinite; it covers a table
        // without that closing row.
        var last = table[^1];
        return (last.mass, last.bmr, last.co2[metIndex]);
    }

    /// <summary>Du Bois body surface area (m²) from height in centimetres and mass in kilograms: A = 0.007184·h^0.725·m^0.425.</summary>
    public static double BodySurfaceArea(double heightCm, double massKg)
    {
        if (heightCm <= 0) throw new ArgumentOutOfRangeException(nameof(heightCm));
        if (massKg <= 0) throw new ArgumentOutOfRangeException(nameof(massKg));
        // Example: 175 cm and 70 kg give about 1.85 m².
        return 0.007184 * Math.Pow(heightCm, 0.725) * Math.Pow(massKg, 0.425);
    }

    /// <summary>Tabulated activity levels: 1, 1.2, 1.4, 1.6, 2, 3, 4 met.</summary>
    public static readonly double[] MetLevels = { 1, 1.2, 1.4, 1.6, 2, 3, 4 };

    // Male table: rows are exclusive age upper bounds (years);
    // mass kg; BMR MJ/d; CO2 rate L/s at MetLevels.
    private static readonly (double, double, double, double[])[] Male =
    {
        (1, 8.00, 1.86, new[] { 0.0009, 0.0011, 0.0013, 0.0014, 0.0018, 0.0027, 0.0036 }),
        (3, 12.8, 3.05, new[] { 0.0015, 0.0018, 0.0021, 0.0024, 0.0030, 0.0044, 0.0059 }),
        (6, 18.8, 3.90, new[] { 0.0019, 0.0023, 0.0026, 0.0030, 0.0038, 0.0057, 0.0075 }),
        (11, 31.9, 5.14, new[] { 0.0025, 0.0030, 0.0035, 0.0040, 0.0050, 0.0075, 0.0100 }),
        (16, 57.6, 7.02, new[] { 0.0034, 0.0041, 0.0048, 0.0054, 0.0068, 0.0102, 0.0136 }),
        (21, 77.3, 7.77, new[] { 0.0037, 0.0045, 0.0053, 0.0060, 0.0075, 0.0113, 0.0150 }),
        (30, 84.9, 8.24, new[] { 0.0039, 0.0048, 0.0056, 0.0064, 0.0080, 0.0120, 0.0160 }),
        (40, 87.0, 7.83, new[] { 0.0037, 0.0046, 0.0053, 0.0061, 0.0076, 0.0114, 0.0152 }),
        (50, 90.5, 8.00, new[] { 0.0038, 0.0046, 0.0054, 0.0062, 0.0077, 0.0116, 0.0155 }),
        (60, 89.5, 7.95, new[] { 0.0038, 0.0046, 0.0054, 0.0062, 0.0077, 0.0116, 0.0154 }),
        (70, 89.5, 6.84, new[] { 0.0033, 0.0040, 0.0046, 0.0053, 0.0066, 0.0099, 0.0133 }),
        (80, 83.9, 6.57, new[] { 0.0031, 0.0038, 0.0045, 0.0051, 0.0064, 0.0095, 0.0127 }),
        (double.PositiveInfinity, 76.1, 6.19, new[] { 0.0030, 0.0036, 0.0042, 0.0048, 0.0060, 0.0090, 0.0120 }),
    };

    // Female table, same conventions.
    private static readonly (double, double, double, double[])[] Female =
    {
        (1, 7.70, 1.75, new[] { 0.0008, 0.0010, 0.0012, 0.0014, 0.0017, 0.0025, 0.0034 }),
        (3, 12.3, 2.88, new[] { 0.0014, 0.0017, 0.0020, 0.0022, 0.0028, 0.0042, 0.0056 }),
        (6, 18.3, 3.59, new[] { 0.0017, 0.0021, 0.0024, 0.0028, 0.0035, 0.0052, 0.0070 }),
        (11, 31.7, 4.73, new[] { 0.0023, 0.0027, 0.0032, 0.0037, 0.0046, 0.0069, 0.0092 }),
        (16, 55.9, 6.03, new[] { 0.0029, 0.0035, 0.0041, 0.0047, 0.0058, 0.0088, 0.0117 }),
        (21, 65.9, 6.12, new[] { 0.0029, 0.0036, 0.0042, 0.0047, 0.0059, 0.0089, 0.0119 }),
        (30, 71.9, 6.49, new[] { 0.0031, 0.0038, 0.0044, 0.0050, 0.0063, 0.0094, 0.0126 }),
        (40, 74.8, 6.08, new[] { 0.0029, 0.0035, 0.0041, 0.0047, 0.0059, 0.0088, 0.0118 }),
        (50, 77.1, 6.16, new[] { 0.0029, 0.0036, 0.0042, 0.0048, 0.0060, 0.0090, 0.0119 }),
        (60, 77.5, 6.17, new[] { 0.0030, 0.0036, 0.0042, 0.0048, 0.0060, 0.0090, 0.0120 }),
        (70, 76.8, 5.67, new[] { 0.0027, 0.0033, 0.0038, 0.0044, 0.0055, 0.0082, 0.0110 }),
        (80, 70.8, 5.45, new[] { 0.0026, 0.0032, 0.0037, 0.0042, 0.0053, 0.0079, 0.0106 }),
        (double.PositiveInfinity, 64.1, 5.19, new[] { 0.0025, 0.0030, 0.0035, 0.0040, 0.0050, 0.0075, 0.0101 }),
    };
}
