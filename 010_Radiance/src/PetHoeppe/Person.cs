/*
 * Immutable positional records carry a person, environment and clothing into a thermal-comfort
 * calculation and carry its result back out.
 */
using System.Collections.Generic;

namespace Radiance.PetHoeppe;

public record Person(
    int Age,
    Sex Sex,
    double HeightM,
    double WeightKg,
    BodyPosition Position,
    double MetabolicRateW);

public record Environment(
    double AirTemperatureC,
    double MeanRadiantTemperatureC,
    double RelativeHumidityPercent,
    double WindSpeedMs,
    double Pressure,
    Climate Climate);

public record Clothing(double InsulationClo);

/// <summary>
/// Details is a mutable dictionary, so record equality compares it by reference.
/// </summary>
public record PETResult(
    double PET,
    string ThermalStress,
    string ComfortLevel,
    Dictionary<string, double> Details);
