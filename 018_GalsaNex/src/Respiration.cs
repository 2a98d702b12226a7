namespace GalsaNex;

/// <summary>
/// What exhaling does at a mouth, as numbers a boundary condition can be given: how fast the occupant
/// pushes the breath out through the opening, together with the CO2 that breath carries.
/// </summary>
public static class Respiration
{
    /// <summary>
    /// Peak volumetric flow of a breath, in m³/s.
    ///
    /// The standard sinusoidal waveform has a peak of minute volume times π, so peak = minute volume × π
    /// / 60. The waveform is an assumption, which is why the TIDAL VOLUME and the FREQUENCY are also in
    /// <see cref="BreathingBoundary"/>: the volume per breath is exact (minute volume / breaths per
    /// minute), so a time-resolved run can be driven by a different pulse with the same total and a
    /// different peak.
    /// </summary>
    public static double PeakFlowM3PerSecond(double breathingFlowLitrePerMinute)
    {
        // A zero or negative minute volume would give a zero or reversed breath, so it is refused.
        if (breathingFlowLitrePerMinute <= 0)
            throw new ArgumentOutOfRangeException(nameof(breathingFlowLitrePerMinute), "minute volume must be > 0");
        // Litres per minute to m³/s divides by 60 000; 7.2 l/min gives π · 7.2 / 60 000 ≈ 3.77e-4
        // m³/s.
        return Math.PI * breathingFlowLitrePerMinute / 60000.0;
    }

    /// <summary>
    /// Peak velocity through an opening of the stated AREA, in m/s.
    /// </summary>
    public static double PeakVelocity(double breathingFlowLitrePerMinute, double mouthAreaM2)
    {
        if (mouthAreaM2 <= 0)
            throw new ArgumentOutOfRangeException(nameof(mouthAreaM2), "mouth area must be > 0");
        // With the 2 cm default mouth (4e-4 m²) and 7.2 l/min, the peak is about 0.94 m/s.
        return PeakFlowM3PerSecond(breathingFlowLitrePerMinute) / mouthAreaM2;
    }

    /// <summary>Tidal volume per breath, in litres.</summary>
    public static double TidalVolumeLitres(double breathingFlowLitrePerMinute, double breathsPerMinute)
    {
        if (breathsPerMinute <= 0)
            throw new ArgumentOutOfRangeException(nameof(breathsPerMinute), "breathing rate must be > 0");
        // Default 7.2 l/min at 12 breaths a minute gives 0.6 l per breath.
        return breathingFlowLitrePerMinute / breathsPerMinute;
    }

    /// <summary>
    /// The whole BREATHING boundary for one occupant, at a mouth of the stated area — which is what ties
    /// the numbers together, so the peak velocity and the exhaled CO2 are fixed by the same minute volume.
    /// </summary>
    public static BreathingBoundary ForOccupant(BreathingOccupant occupant, double mouthAreaM2)
    {
        // CO2 generation depends on age, met and sex, while concentration also needs the minute
        // volume, passed to ExhaledPpm.
        var generation = OccupantCo2.Generation(occupant.AgeYears, occupant.Met, occupant.Sex);
        return new BreathingBoundary(
            ExhaledCo2Ppm:    generation.ExhaledPpm(occupant.BreathingFlowLitrePerMinute),
            PeakVelocityMs:   PeakVelocity(occupant.BreathingFlowLitrePerMinute, mouthAreaM2),
            TidalVolumeLitres: TidalVolumeLitres(occupant.BreathingFlowLitrePerMinute, occupant.BreathsPerMinute),
            FrequencyHz:      occupant.BreathsPerMinute / 60.0);
    }
}
