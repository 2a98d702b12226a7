namespace Radiance.PetHoeppe;

/// <summary>
/// Shared physical constants for PET calculations.
/// </summary>
public static class PetConstants
{
    /// <summary>Stefan-Boltzmann constant (W/m²K⁴).</summary>
    public const double StefanBoltzmann = 5.67e-8;

    /// <summary>Specific heat of water evaporation (J/kg).</summary>
    public const double WaterEvaporationEnergy = 2.42e6;

    /// <summary>Specific heat capacity of air (J/(kg·K)).</summary>
    public const double SpecificHeatOfAir = 1010.0;

    /// <summary>Specific heat capacity of blood (J/(kg·K)).</summary>
    public const double BloodSpecificHeat = 3640.0;

    /// <summary>Emissivity of bare skin.</summary>
    public const double SkinEmissivity = 0.99;

    /// <summary>Emissivity of clothing.</summary>
    public const double ClothingEmissivity = 0.95;

    /// <summary>Standard atmospheric pressure for pressure-correction in wind speed estimation (hPa).</summary>
    public const double StandardPressureHPa = 1013.25;
}
