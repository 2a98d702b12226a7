using System.Globalization;

namespace GalsaNex;

/// <summary>
/// The one unit the simulation's temperature inputs are given in: degrees CELSIUS.
///
/// That the solver computes in Kelvin is a solver fact and stays one — it is what its field values,
/// its properties and its output files are in — but no input asks a person for it. Every temperature
/// a simulation is told is converted at the boundary, exactly as every length already is.
/// </summary>
public static class IndoorTemperatureInput
{
    /// <summary>
    /// The offset between the two scales, and the only thing the conversion is.
    /// </summary>
    public const double CelsiusToKelvin = 273.15;

    /// <summary>
    /// The threshold the migration of saved values keys to: a value below 150 is taken as CELSIUS and
    /// <c>285.15</c> etc. has always been Kelvin, so the two are still told apart without guessing
    /// which scale an author had in mind. A room hotter than this is not one this simulation models,
    /// and one colder is not a workable grid temperature either.
    /// </summary>
    public const double KelvinThreshold = 150.0;

    /// <summary>
    /// A Celsius value as the Kelvin the solver is handed.
    ///
    /// What a number at or above <see cref="KelvinThreshold"/> is READ AS is the one thing that must not be
    /// guessed at: every definition saved before the input changed carries Kelvin values of <c>150</c>
    /// or more, so those are taken as Kelvin still. Every temperature that is now TYPED is below it
    /// and is converted.
    /// </summary>
    public static double ToKelvin(double value, out bool readAsKelvin)
    {
        // At exactly 150 the value counts as Kelvin; 149.9 becomes 423.05 K and 21 becomes 294.15
        // K.
        readAsKelvin = value >= KelvinThreshold;
        // No lower bound is applied, so a typed value below -273.15 would give a negative Kelvin
        // temperature.
        return readAsKelvin ? value : value + CelsiusToKelvin;
    }

    /// <summary>What TAKING a value as Kelvin said about it, so the receiver has something it can show.</summary>
    public static string KelvinRemark(string input, double value) =>
        string.Format(CultureInfo.InvariantCulture,
            "{0} is in °C; {1} is {2} or more, so it was read as Kelvin ({3:0.##} °C), as definitions saved before the input changed to °C expect. Type the temperature in °C to silence this.",
            input, value, KelvinThreshold, value - CelsiusToKelvin);
}
