namespace Radiance;

/// <summary>
/// Hourly effective sky temperature from the weather: the sky's long-wave emissivity from the
/// dew point and the opaque cloud cover (Clark and Allen, as EnergyPlus uses it), the sky
/// radiating as that emissivity times a black body at the dry-bulb temperature.
/// </summary>
public sealed class SkyTemperatureModel
{
    const double StefanBoltzmann = 5.670374419e-8;
    const double Kelvin = 273.15;

    public enum CalculationType
    {
        ClarkAllen,
    }

    /// <param name="dewPoint">Dew point, °C.</param>
    /// <param name="dryBulb">Dry bulb, °C.</param>
    /// <param name="opaqueSkyCover">Opaque sky cover, tenths (0-10).</param>
    /// <param name="relativeHumidity">Relative humidity, % (not used by Clark-Allen).</param>
    /// <param name="celsius">Report <see cref="Temperature"/> in °C (true) or K.</param>
    /// <param name="horizontalInfrared">Measured horizontal infrared (W/m²), or null; a finite
    /// positive hour of it is used instead of the model's estimate.</param>
    public SkyTemperatureModel(IReadOnlyList<double> dewPoint, IReadOnlyList<double> dryBulb,
        IReadOnlyList<double> opaqueSkyCover, IReadOnlyList<double> relativeHumidity,
        bool celsius, CalculationType type, IReadOnlyList<double> horizontalInfrared)
    {
        int n = dryBulb.Count;
        Temperature = new double[n];
        for (int h = 0; h < n; h++)
        {
            double tdb = dryBulb[h] + Kelvin;
            double ir;
            if (horizontalInfrared != null && h < horizontalInfrared.Count
                && double.IsFinite(horizontalInfrared[h]) && horizontalInfrared[h] > 0 && horizontalInfrared[h] < 9999)
                ir = horizontalInfrared[h];
            else
            {
                double tdp = dewPoint[h] + Kelvin;
                double cover = double.IsFinite(opaqueSkyCover[h]) ? Math.Clamp(opaqueSkyCover[h], 0, 10) : 0;
                double clear = 0.787 + 0.764 * Math.Log(tdp / Kelvin);
                double emissivity = clear * (1 + 0.0224 * cover - 0.0035 * cover * cover + 0.00028 * cover * cover * cover);
                ir = emissivity * StefanBoltzmann * Math.Pow(tdb, 4);
            }
            double tSky = Math.Pow(ir / StefanBoltzmann, 0.25);
            Temperature[h] = celsius ? tSky - Kelvin : tSky;
        }
    }

    /// <summary>Hourly sky temperature, °C or K as asked.</summary>
    public double[] Temperature { get; }
}
