namespace GalsaNex;

/// <summary>The geographic window an interactive map draws around a climate station: a centre, a
/// span in degrees of latitude, and the resulting south/north/west/east bounds. Station markers and
/// map crops are positioned by this formula, so a change here moves where pins land.</summary>
public sealed record ClimateMapWindow(double CenterLon, double CenterLat,
    double SpanDegrees, double SouthLat, double NorthLat, double WestLon, double EastLon)
{
    /// <summary>The smallest span <see cref="For"/> produces.</summary>
    public const double MinSpanDegrees = 1;
    /// <summary>
    /// The constants are independent: the zoom-in floor is 0.05, yet For clamps any site span up to
    /// at least MinSpanDegrees, so a station and a site never frame below 1°.
    /// </summary>
    public const double MaxSpanDegrees = 45, DefaultSpanDegrees = 4, DefaultAspect = 1.3;
    /// <summary>The zoom-out ceiling: 45° square.</summary>
    public const double MaxZoomOutDegrees = 45;
    /// <summary>The zoom-in floor: a 0.05° square. <see cref="At"/> clamps to it, and it also bounds
    /// the cosine divisor so the longitude span stays finite near the poles.</summary>
    public const double MaxZoomInDegrees = 0.05;

    /// <summary>The window for a station, optionally framing a project site as well. Without a site
    /// the station is centred at the default span; with one, the window is centred between the two
    /// points and sized to show both. Returns null for a missing station or one without a position.</summary>
    public static ClimateMapWindow? For(ClimateEntry? station, double? siteLat = null, double? siteLon = null, double aspect = DefaultAspect)
    {
        if (station is null || !station.HasPosition) return null;
        double latitude = station.Latitude, longitude = station.Longitude, span = DefaultSpanDegrees;
        if (siteLat is double projectLat && siteLon is double projectLon)
        {
            latitude = (station.Latitude + projectLat) / 2;
            longitude = (station.Longitude + projectLon) / 2;
            // Span = 2.6 × max(|Δlat|, |Δlon·cos φ|/aspect), so both points fit with a margin.
            double dLat = Math.Abs(projectLat - station.Latitude);
            // The cosine uses the site latitude, not the midpoint, and is floored at 0.05 so a
            // site at a pole cannot divide the longitude span to zero or infinity.
            double dLon = Math.Abs(projectLon - station.Longitude)
                        * Math.Max(ClimateMapWindow.MaxZoomInDegrees, Math.Cos(projectLat * Math.PI / 180)) / Math.Max(0.2, aspect);
            // For example, a station at (50, 10) and a site at (51, 12) with aspect 1.3 give dLat
            // 1 and dLon ≈ 2 × 0.629 / 1.3 ≈ 0.97, so the span is 2.6.
            span = 2.6 * Math.Max(dLat, dLon);
        }
        // For clamps to [1, 45] and At then clamps again to [0.05, 45], so a span passed straight
        // to At can go below 1°.
        span = Math.Clamp(span, MinSpanDegrees, MaxSpanDegrees);
        return At(longitude, latitude, span, aspect);
    }

    /// <summary>The pure window builder for a final centre, span and aspect ratio.</summary>
    public static ClimateMapWindow At(double centerLon, double centerLat, double spanDegrees, double aspect = DefaultAspect)
    {
        double span = Math.Clamp(spanDegrees, ClimateMapWindow.MaxZoomInDegrees, MaxSpanDegrees);
        // The centre latitude is clamped so the window stays within ±90°.
        double clampedLat = Math.Clamp(centerLat, -Math.Max(0, 90 - span / 2), Math.Max(0, 90 - span / 2));
        // Only the centre wraps into [-180, 180]; West and East can still fall outside that range
        // near the antimeridian, and Contains compares them without wrapping.
        double lon = centerLon;
        while (lon > 180) lon -= 360;
        while (lon < -180) lon += 360;
        double halfLat = span / 2;
        // For example, span 4, aspect 1.3 and centre latitude 60 give a half width of 4 × 1.3 / 2
        // / 0.5 = 5.2°.
        double halfLon = span * Math.Max(0.2, aspect) / 2 / Math.Max(ClimateMapWindow.MaxZoomInDegrees, Math.Cos(clampedLat * Math.PI / 180));
        return new ClimateMapWindow(lon, clampedLat, span, clampedLat - halfLat, clampedLat + halfLat, lon - halfLon, lon + halfLon);
    }

    /// <summary>True when a point sits inside the window.</summary>
    public bool Contains(double latitude, double longitude)
        => latitude >= SouthLat && latitude <= NorthLat && longitude >= WestLon && longitude <= EastLon;

    /// <summary>Stations that fall inside this window, excluding the given station. When more than
    /// <paramref name="max"/> fall inside, the nearest to the centre are kept.</summary>
    public IReadOnlyList<ClimateEntry> Neighbours(ClimateIndex index, ClimateEntry? station, int max)
    {
        // A null index or a non-positive max returns an empty list instead of throwing.
        if (index is null || max <= 0) return Array.Empty<ClimateEntry>();
        var inside = new List<ClimateEntry>();
        foreach (ClimateEntry entry in index.Entries)
        {
            if (!entry.HasPosition) continue;
            // The station is skipped by key, ignoring case, so a duplicate entry with the same key
            // is skipped too.
            if (station is not null && string.Equals(entry.Key, station.Key, StringComparison.OrdinalIgnoreCase)) continue;
            if (Contains(entry.Latitude, entry.Longitude)) inside.Add(entry);
        }
        // When the count fits, the list keeps index order and no distances are computed.
        if (inside.Count <= max) return inside;
        return inside
            .OrderBy(e => e.DistanceKm(CenterLat, CenterLon))
            .ThenBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }
}
