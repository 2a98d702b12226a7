namespace GalsaNex.Site.Context;

/// <summary>
/// A building footprint: a ring of horizontal positions in site metres, with a base height.
/// </summary>
/// <remarks>
/// In its own coordinates rather than geographic, because the extruded <see cref="ContextBuilding.Solid"/>
/// carries the same outline: drawing the solid, this ring, or measuring from them cannot
/// disagree, where a geographic ring would be rounded differently each time it was
/// re-projected. <see cref="SiteFrame"/> owns that round trip.
/// </remarks>
public sealed record ContextFootprint(
    (double X, double Y)[] Ring,
    double? HeightM,
    string HeightKind,
    string Source,
    string? Id
)
{
    /// <summary>Height is unknown and nothing was applied - the footprint is extruded flat.</summary>
    public const string NoHeight = "none";

    /// <summary>Height is unknown and the request's fallback height was applied.</summary>
    public const string Fallback = "fallback";

    /// <summary>
    /// Height is a <em>prediction</em> rather than a measurement. Kept distinct from measured
    /// heights because the two must be reported and weighted differently - a prediction is
    /// not a survey.
    /// </summary>
    public const string Predicted = "predicted";
}
