using System.Collections.Generic;

namespace GalsaNex;

/// <summary>
/// The ASHRAE 241 index gate — the <b>carried tracer's</b> supply-vs-exhaust flow cross-check — as a
/// single value. <see cref="Withheld"/> is <c>true</c> when the indices are not trustworthy (the exhaust
/// check failed, a flow slipped by ~1000×, or the piston-flow bound was exceeded).
/// </summary>
/// <param name="Check">The supply-vs-exhaust cross-check result.</param>
/// <param name="Slip">A "Supply Flow looks off by 1000" notice, or <c>null</c>.</param>
/// <param name="PistonBound">A "carried εa height above the 100 % piston-flow bound" notice, or <c>null</c>.</param>
public sealed record IndexVerdict(ExhaustCheck Check, string? Slip, string? PistonBound)
{
    /// <summary>The indices are withheld — the exhaust check failed, a flow slipped by ~1000×, or εa exceeded the piston-flow bound.</summary>
    public bool Withheld => Check.WithholdsIndices || Slip is not null || PistonBound is not null;

    /// <summary>Why the indices are withheld, or <c>null</c> when they're trusted.</summary>
    public string? Reason =>
        !Check.WithholdsIndices
            ? Slip is not null ? "Supply Flow looks off by 1000"
            : PistonBound is not null ? "εa above the 100 % piston-flow bound"
            : null
        : "the exhaust check failed";

    /// <summary>The notice for the withheld case — the exhaust check's message, or the slip, or the piston-bound notice.</summary>
    public string? Message => Check.WithholdsIndices ? Check.Message : Slip ?? PistonBound;
}

/// <summary>
/// Everything <see cref="Infection.Assess"/> needs — the inputs of the well-mixed spot estimate — gathered
/// into one record instead of a forty-parameter method. <see cref="InfectionRiskResult"/> returns the
/// matching response envelope.
/// </summary>
/// <remarks>
/// Every field defaults to the calculator's own defaults.
/// </remarks>
public sealed record InfectionRiskInput
{
    /// <summary>Room volume (V), metres³ — or <c>null</c> to derive it from <see cref="Occupants"/> and a floor area per person.</summary>
    public double? RoomVolumeM3 { get; init; }

    /// <summary>Outdoor-air ventilation (Q_oa), L/s — or <c>null</c> to derive it.</summary>
    public double? OutdoorAirLps { get; init; }

    /// <summary>Recirculating air cleaning (Q_ac), L/s.</summary>
    public double AirCleaningLps { get; init; }

    /// <summary>Space type (ASHRAE 62.1 Table 6-1) — supplies the floor area per person when the volume is derived.</summary>
    public string SpaceType { get; init; } = Ashrae241.Office.Label;

    /// <summary>Occupants in the room.</summary>
    public int Occupants { get; init; } = 10;

    /// <summary>Vocalizing activity (talking/singing)? Else breathing.</summary>
    public bool GroupVocalization { get; init; }

    /// <summary>Infectors (I) sharing the space.</summary>
    public double Infectors { get; init; } = 1;

    /// <summary>Quanta emission rate / infector, quanta/hr (RQ) — the dominant uncertainty.</summary>
    public double QuantaPerHourPerInfector { get; init; } = 25;

    /// <summary>Breathing rate (B), m³/hr.</summary>
    public double BreathingRateM3PerHour { get; init; } = 0.54;

    /// <summary>Exposure duration, hours.</summary>
    public double ExposureHours { get; init; } = 1;

    /// <summary>The viral tracer, one entry per carried organism. Empty = gases only.</summary>
    public IReadOnlyList<double> ViralTracer { get; init; } = [];

    /// <summary>Emitter-source rate, per second — or <c>null</c> when not given.</summary>
    public double? EmitterRatePerS { get; init; }

    /// <summary>Emitter volume proxy (≈ vapor-plume volume), m³.</summary>
    public IReadOnlyList<double> EmitterVolumeM3 { get; init; } = [];

    /// <summary>The case emitter volume <c>V*</c>, m³ — the basis for the exhaust-tracer scaling.</summary>
    public double? CaseEmitterVolumeM3 { get; init; }

    /// <summary>Exhaust-tracer decay-rate constants, 1/min.</summary>
    public IReadOnlyList<double> ExhaustTracer { get; init; } = [];

    /// <summary>The carried-flow families, m³/s — e.g. <c>[HVAC outlet, task air, movement plume]</c>.</summary>
    public IReadOnlyList<double> CarriedFlowM3PerS { get; init; } = [];
}

/// <summary>
/// What <see cref="Infection.Assess"/> returns — the bundle the UI renders directly. "No data" is
/// <c>null</c>.
/// </summary>
/// <seealso cref="InfectionRiskInput"/>
/// <seealso cref="WellMixedRisk"/>
public sealed record InfectionRiskResult
{
    /// <summary>Notices from the assessment.</summary>
    public IReadOnlyList<AssessmentMessage> Messages { get; init; } = [];

    /// <summary>The well-mixed scenario the answer is computed from.</summary>
    public WellMixedScenario? Scenario { get; init; }

    /// <summary>The well-mixed infection estimate — quanta concentration, inhaled dose, expected cases.</summary>
    public WellMixedRisk? WellMixed { get; init; }

    /// <summary>The space's ASHRAE 241 context.</summary>
    public Ashrae241Space? Space { get; init; }

    /// <summary>The ASHRAE 241 indices.</summary>
    public Ashrae241Check? Ashrae241 { get; init; }

    /// <summary>The carried tracer's derived flows.</summary>
    public TracerFlow? TracerFlow { get; init; }

    /// <summary>The exhaust-tracer scaling drilldown.</summary>
    public TracerScaling? Scaling { get; init; }

    /// <summary>The spatial drilldown.</summary>
    public SpatialRisk? Spatial { get; init; }

    /// <summary>The spatial summary.</summary>
    public string? Summary { get; init; }

    /// <summary>The overview framing of the same risk.</summary>
    public InfectionAssessment? Assessment { get; init; }

    /// <summary>The risk-band banner, or <c>""</c> when none.</summary>
    public string? Banner { get; init; } = "";
}
