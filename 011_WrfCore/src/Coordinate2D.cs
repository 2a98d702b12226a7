using System.Globalization;

namespace Wrf.Core;

/// <summary>A planar point in the units of whatever projection is in use.</summary>
public readonly struct Coordinate2D
{
    /// <summary>
    /// No range checks; the values are taken in the projection's units as given.
    /// </summary>
    public Coordinate2D(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale, e.g.
    /// "Coordinate2D(x=1.5, y=2)".
    /// </summary>
    public override string ToString() => string.Format(
        CultureInfo.InvariantCulture,
        "{0}(x={1}, y={2})",
        nameof(Coordinate2D),
        X,
        Y);
}

/// <summary>
/// A geographic point. Longitude and latitude are in decimal degrees.
/// </summary>
public readonly struct LonLat
{
    /// <summary>
    /// No range check on longitude or latitude; out-of-range degrees are stored as given.
    /// </summary>
    public LonLat(double lon, double lat)
    {
        Lon = lon;
        Lat = lat;
    }

    public double Lon { get; }
    public double Lat { get; }

    public override string ToString() => string.Format(
        CultureInfo.InvariantCulture,
        "{0}(lon={1}, lat={2})",
        nameof(LonLat),
        Lon,
        Lat);
}
