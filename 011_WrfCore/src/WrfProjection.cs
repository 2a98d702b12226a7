namespace Wrf.Core;

/// <summary>The figure of the earth a projection is computed on.</summary>
public sealed class Ellipsoid
{
    public Ellipsoid(double semiMajorAxis, double semiMinorAxis)
    {
        SemiMajorAxis = semiMajorAxis;
        SemiMinorAxis = semiMinorAxis;
    }

    public double SemiMajorAxis { get; }
    public double SemiMinorAxis { get; }

    /// <summary>The sphere of radius 6370 km that WRF and WPS compute every projection on.</summary>
    public static Ellipsoid WrfSphere { get; } = new(6_370_000.0, 6_370_000.0);
}

/// <summary>
/// The map projections WPS places its grids with, on a sphere of the ellipsoid's semi-major axis (WRF's
/// own convention): Lambert conformal conic, Mercator, polar stereographic, and the regular lat-lon grid,
/// whose plane coordinates are the degrees themselves.
/// </summary>
public sealed class WrfProjection
{
    private const double Deg = Math.PI / 180.0;

    private readonly MapProjectionType _type;
    private readonly double _radius;
    private readonly double _lon0;
    // Lambert: cone constant n, F and rho0. Mercator: scale at the true latitude in _n.
    // Polar: hemisphere sign in _f and the scale (1 + |sin truelat1|) in _n.
    private readonly double _n;
    private readonly double _f;
    private readonly double _rho0;

    private WrfProjection(MapProjectionType type, double radius, double lon0, double n, double f, double rho0)
    {
        _type = type;
        _radius = radius;
        _lon0 = lon0;
        _n = n;
        _f = f;
        _rho0 = rho0;
    }

    public MapProjectionType Type => _type;

    /// <summary>Lambert conformal conic with standard parallels <paramref name="trueLat1"/> and
    /// <paramref name="trueLat2"/>, central meridian <c>origin.Lon</c> and origin latitude <c>origin.Lat</c>.</summary>
    public static WrfProjection CreateLambert(double trueLat1, double trueLat2, LonLat origin, Ellipsoid ellipsoid)
    {
        double p1 = trueLat1 * Deg, p2 = trueLat2 * Deg;
        // Equal standard parallels make the tangent cone, where the general formula divides zero by zero.
        var n = Math.Abs(trueLat1 - trueLat2) < 1e-9
            ? Math.Sin(p1)
            : Math.Log(Math.Cos(p1) / Math.Cos(p2)) / Math.Log(Math.Tan(Math.PI / 4 + p2 / 2) / Math.Tan(Math.PI / 4 + p1 / 2));
        var f = Math.Cos(p1) * Math.Pow(Math.Tan(Math.PI / 4 + p1 / 2), n) / n;
        var rho0 = ellipsoid.SemiMajorAxis * f / Math.Pow(Math.Tan(Math.PI / 4 + origin.Lat * Deg / 2), n);
        return new WrfProjection(MapProjectionType.Lambert, ellipsoid.SemiMajorAxis, origin.Lon, n, f, rho0);
    }

    /// <summary>The projection a WPS domain of the given type is laid out in.</summary>
    internal static WrfProjection Create(MapProjectionType type, double? trueLat1, double? trueLat2, double? standLon,
        LonLat center, Ellipsoid ellipsoid)
    {
        var lon0 = standLon ?? center.Lon;
        switch (type)
        {
            case MapProjectionType.Lambert:
                var t1 = trueLat1 ?? center.Lat;
                return CreateLambert(t1, trueLat2 ?? t1, new LonLat(lon0, center.Lat), ellipsoid);
            case MapProjectionType.Mercator:
                return new WrfProjection(type, ellipsoid.SemiMajorAxis, center.Lon, Math.Cos((trueLat1 ?? 0) * Deg), 0, 0);
            case MapProjectionType.PolarStereographic:
                var t = trueLat1 ?? (center.Lat >= 0 ? 90 : -90);
                return new WrfProjection(type, ellipsoid.SemiMajorAxis, lon0, 1 + Math.Abs(Math.Sin(t * Deg)), t >= 0 ? 1 : -1, 0);
            default:
                return new WrfProjection(MapProjectionType.LatLon, ellipsoid.SemiMajorAxis, 0, 0, 0, 0);
        }
    }

    /// <summary>Plane coordinates of a point: metres, or degrees for a lat-lon grid.</summary>
    public Coordinate2D ToXy(LonLat lonLat)
    {
        var phi = lonLat.Lat * Deg;
        var dLon = NormalizeDegrees(lonLat.Lon - _lon0) * Deg;
        switch (_type)
        {
            case MapProjectionType.Lambert:
                var rho = _radius * _f / Math.Pow(Math.Tan(Math.PI / 4 + phi / 2), _n);
                return new Coordinate2D(rho * Math.Sin(_n * dLon), _rho0 - rho * Math.Cos(_n * dLon));
            case MapProjectionType.Mercator:
                return new Coordinate2D(_radius * _n * dLon, _radius * _n * Math.Log(Math.Tan(Math.PI / 4 + phi / 2)));
            case MapProjectionType.PolarStereographic:
                var r = _radius * _n * Math.Tan(Math.PI / 4 - _f * phi / 2);
                return new Coordinate2D(r * Math.Sin(dLon), -_f * r * Math.Cos(dLon));
            default:
                return new Coordinate2D(lonLat.Lon, lonLat.Lat);
        }
    }

    /// <summary>The inverse of <see cref="ToXy"/>.</summary>
    public LonLat ToLonLat(Coordinate2D xy)
    {
        switch (_type)
        {
            case MapProjectionType.Lambert:
                var dy = _rho0 - xy.Y;
                var rho = Math.Sign(_n) * Math.Sqrt(xy.X * xy.X + dy * dy);
                var theta = Math.Atan2(Math.Sign(_n) * xy.X, Math.Sign(_n) * dy);
                var phi = 2 * Math.Atan(Math.Pow(_radius * _f / rho, 1 / _n)) - Math.PI / 2;
                return new LonLat(NormalizeDegrees(_lon0 + theta / _n / Deg), phi / Deg);
            case MapProjectionType.Mercator:
                return new LonLat(NormalizeDegrees(_lon0 + xy.X / (_radius * _n) / Deg),
                    (2 * Math.Atan(Math.Exp(xy.Y / (_radius * _n))) - Math.PI / 2) / Deg);
            case MapProjectionType.PolarStereographic:
                var r = Math.Sqrt(xy.X * xy.X + xy.Y * xy.Y);
                var lat = _f * (Math.PI / 2 - 2 * Math.Atan(r / (_radius * _n)));
                return new LonLat(NormalizeDegrees(_lon0 + Math.Atan2(xy.X, -_f * xy.Y) / Deg), lat / Deg);
            default:
                return new LonLat(xy.X, xy.Y);
        }
    }

    private static double NormalizeDegrees(double degrees)
    {
        degrees %= 360.0;
        return degrees > 180 ? degrees - 360 : degrees < -180 ? degrees + 360 : degrees;
    }
}
