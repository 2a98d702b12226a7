/*
 * Holds map geometry framed by a centre and a span in degrees; At hands reframing to the supplied
 * Reframe function and yields null without one, while Contains tests points against the current
 * frame.
 */
using System;
using System.Collections.Generic;

namespace GUI.Library;

/// <summary>The bundled world-distribution geometry a distribution glyph draws inside its circle.</summary>
public sealed record LibraryMap(
    IReadOnlyList<IReadOnlyList<LibraryPoint>> Lines, double CenterLon, double CenterLat, double SpanDegrees,
    IReadOnlyList<LibraryPin> Pins, string Caption = "",
    IReadOnlyList<LibraryToneScheme> ToneSchemes = null,
    IReadOnlyList<IReadOnlyList<LibraryPoint>> Shapes = null,
    Func<double, double, double, double, LibraryMap> Reframe = null,
    IReadOnlyList<LibraryFill> Fills = null,
    IReadOnlyList<IReadOnlyList<LibraryPoint>> Water = null,
    IReadOnlyList<IReadOnlyList<LibraryPoint>> Borders = null,
    IReadOnlyList<LibraryCountryLabel> CountryLabels = null)
{
    /// <summary>The same geometry reframed to an explicit centre and span.</summary>
    public LibraryMap At(double centerLon, double centerLat, double spanDegrees, double aspect = 1.3)
        => Reframe?.Invoke(centerLon, centerLat, spanDegrees, aspect);

    public bool Contains(double lon, double lat, double aspect = 1.3)
    {
        // Latitude half-extent is half the span; a span of 20 gives ±10°.
        double latHalf = SpanDegrees / 2.0;
        // Longitude half-extent widens by aspect and by 1/cos(centre latitude), floored at 0.05
        // near the poles; span 20, aspect 1.3, latitude 60 gives 13 / 0.5 = 26°.
        double lonHalf = SpanDegrees * Math.Max(0.2, aspect) / 2.0
            / Math.Max(0.05, Math.Cos(CenterLat * Math.PI / 180.0));
        // Both bounds are inclusive, so edge points count as inside.
        return Math.Abs(lat - CenterLat) <= latHalf && Math.Abs(lon - CenterLon) <= lonHalf;
    }
}
