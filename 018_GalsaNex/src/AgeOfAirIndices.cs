namespace GalsaNex;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// The layout's air-age indices and the reference time they are expressed
/// against.
/// </summary>
public sealed record AgeOfAirIndices(
    double NominalTimeConstantS,
    double RoomMeanAgeS,
    double BreathingZoneMeanAgeS,
    IReadOnlyList<double> LocalAirChangeIndex,
    double AirChangeEfficiencyPct,
    double AirChangeEffectiveness,
    double ExhaustAgeRatio,
    double ReferenceAgeS,
    [property: JsonPropertyName("referenceType")] AgeReference Reference)
{
    /// <summary>Symbol of the reference time: τe (exhaust age) or τn = V/Q (nominal time constant).</summary>
    [JsonIgnore]
    public string ReferenceSymbol => Reference switch
    {
        AgeReference.ExhaustAge => "τe",
        _ => "τn",
    };

    /// <summary>Display form of the reference time, e.g. "indices referenced to τe = 230 s (flux-weighted exhaust age; τn = V/Q = 240 s)".</summary>
    [JsonIgnore]
    public string ReferenceDescription =>
        Reference switch
        {
            AgeReference.ExhaustAge => FormattableString.Invariant($"indices referenced to τe = {ReferenceAgeS:0} s (flux-weighted exhaust age; τn = V/Q = {NominalTimeConstantS:0} s)"),
            _ => FormattableString.Invariant($"indices referenced to τn = V/Q = {NominalTimeConstantS:0} s (no exhaust age given)"),
        };
}
