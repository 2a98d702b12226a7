namespace GalsaNex;

/// <summary>
/// What breathing into a room IS, as the numbers a mouth boundary condition is given: the CO2 in the
/// exhaled air, the peak speed of the breath through the opening, and the size and rate of the breaths.
///
/// Carries no write logic of its own; anything that builds a mouth boundary condition gets this and does
/// the writing in its own language.
/// </summary>
public readonly record struct BreathingBoundary(
    /// <summary>
    /// CO2 in the exhaled air, in ppm: the <see cref="OccupantCo2"/> generation rate spread over the
    /// occupant's minute volume.
    /// </summary>
    double ExhaledCo2Ppm,

    /// <summary>
    /// Peak velocity through the opening, in m/s, ASSUMING the standard waveform: peak flow = minute
    /// volume × π / 60, divided by the mouth area.
    /// </summary>
    double PeakVelocityMs,

    /// <summary>Tidal volume per breath, in litres. Minute volume divided by breaths per minute.</summary>
    double TidalVolumeLitres,

    /// <summary>Breaths per second. Together with <see cref="TidalVolumeLitres"/> this SIZES the waveform.</summary>
    double FrequencyHz
);
