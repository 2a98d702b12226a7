namespace Wrf.Core;

/// <summary>
/// Projects between geographic lon/lat and a plane in metres east/north of the wrfout centre.
///
/// For a wrfout produced with MAP_PROJ = 1 (Lambert conformal conic) the file's global attributes carry
/// TRUELAT1/TRUELAT2, STAND_LON and MOAD_CEN_LAT, so projection reuses <see cref="WrfProjection"/>.
/// Otherwise a plain degree-to-metre scale around the centre is used.
/// </summary>
public sealed class WrfModelSpace
{
    // Fallback degree->metre scales, used only when the wrfout declares no Lambert projection attributes.
    private readonly double _lonScale;
    private readonly double _latScale;

    // Lambert projection and the projected centre.
    private readonly WrfProjection? _projection;
    private readonly Coordinate2D _origin;

    private WrfModelSpace(WrfProjection? projection, LonLat centre)
    {
        _projection = projection;
        Centre = centre;

        // Model coordinates are measured from the projected centre, so the centre maps to (0, 0).
        if (projection != null)
            _origin = projection.ToXy(centre);
        else
        {
            // Metres per degree of latitude; a degree of longitude shrinks by cos(latitude). At
            // 60° latitude that gives about 55,589 m per degree.
            _latScale = 111177.4733520388;
            _lonScale = _latScale * Math.Cos(centre.Lat * Math.PI / 180.0);
        }
    }

    /// <summary>The degree origin mapped to (0, 0).</summary>
    public LonLat Centre { get; }

    /// <summary>
    /// Read the projection WRF wrote into this file. The centre is CEN_LAT/CEN_LON, falling back to the
    /// grid's own bounding-box midpoint when those attributes are missing.
    /// </summary>
    public static WrfModelSpace From(WrfFile file, WrfGrid grid)
        => new WrfModelSpace(LambertFromAttributes(file), CentreOf(file, grid));

    /// <summary>
    /// CEN_LAT/CEN_LON when both are present, otherwise the midpoint of the grid's extent.
    /// </summary>
    private static LonLat CentreOf(WrfFile file, WrfGrid grid)
    {
        var lat = file.GlobalAttributeDouble("CEN_LAT");
        var lon = file.GlobalAttributeDouble("CEN_LON");
        // Both attributes are required; if either is missing, the extent midpoint is used for
        // both.
        if (lat != null && lon != null) return new LonLat(lon.Value, lat.Value);

        var (min, max) = grid.Extent();
        return new LonLat((min.Lon + max.Lon) / 2, (min.Lat + max.Lat) / 2);
    }

    /// <summary>
    /// Lambert conformal conic parameters if the wrfout declares the projection. Null (falls back to the
    /// plain lat/lon scale) unless MAP_PROJ is 1 and all four parameters are present.
    /// </summary>
    private static WrfProjection? LambertFromAttributes(WrfFile file)
    {
        var mapProj = file.GlobalAttributeDouble("MAP_PROJ");
        // Only Lambert (MAP_PROJ 1) is projected; a missing or non-numeric MAP_PROJ compares
        // unequal to 1 and takes the fallback.
        if (mapProj != 1) return null;

        var truelat1 = file.GlobalAttributeDouble("TRUELAT1");
        var truelat2 = file.GlobalAttributeDouble("TRUELAT2");
        var standLon = file.GlobalAttributeDouble("STAND_LON");
        var moadCenLat = file.GlobalAttributeDouble("MOAD_CEN_LAT");
        if (truelat1 == null || truelat2 == null || standLon == null || moadCenLat == null) return null;

        // MOAD_CEN_LAT, the outermost domain's centre latitude, is the projection origin, so nests
        // share the parent's projection.
        return WrfProjection.CreateLambert(truelat1.Value, truelat2.Value,
            new LonLat(standLon.Value, moadCenLat.Value), Ellipsoid.WrfSphere);
    }

    /// <summary>Metres east/north of <see cref="Centre"/>.</summary>
    public Coordinate2D ToModel(LonLat lonLat)
    {
        if (_projection != null)
        {
            var xy = _projection.ToXy(lonLat);
            return new Coordinate2D(xy.X - _origin.X, xy.Y - _origin.Y);
        }

        // The fallback is a local flat approximation; its error grows with distance from the
        // centre.
        return new Coordinate2D((lonLat.Lon - Centre.Lon) * _lonScale, (lonLat.Lat - Centre.Lat) * _latScale);
    }
}
