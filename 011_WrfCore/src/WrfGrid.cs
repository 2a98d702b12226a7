using System.IO;

namespace Wrf.Core;

/// <summary>
/// The full grid a WRF file was written with: its node latitude/longitude. The grid is structured and
/// map-projected, so a grid node's position is not constant along a grid row — reading only column/row 0
/// would leave much of the domain unmapped.
/// </summary>
public sealed class WrfGrid
{
    private readonly WrfField2D _latitude;
    private readonly WrfField2D _longitude;

    private WrfGrid(WrfField2D latitude, WrfField2D longitude)
    {
        // Latitude and longitude must cover the same nodes, or At would pair values from different
        // cells.
        if (latitude.Ny != longitude.Ny || latitude.Nx != longitude.Nx)
            throw new InvalidOperationException(
                $"XLAT is {latitude.Ny}x{latitude.Nx} but XLONG is {longitude.Ny}x{longitude.Nx}.");
        _latitude = latitude;
        _longitude = longitude;
    }

    public int Ny => _latitude.Ny;
    public int Nx => _latitude.Nx;
    public int Count => Ny * Nx;

    public static WrfGrid From(WrfFile file)
    {
        if (!file.Has("XLAT") || !file.Has("XLONG"))
            throw new InvalidOperationException(
                $"{System.IO.Path.GetFileName(file.Path)} has no XLAT/XLONG, so its cells cannot be located on the earth. " +
                "A wrfout always carries them; a met_em or a hand-trimmed file may not.");
        // Both fields go through ReadField2D, so a file holding several time frames is rejected
        // here.
        return new WrfGrid(file.ReadField2D("XLAT"), file.ReadField2D("XLONG"));
    }

    /// <summary>The node at [y, x] as longitude, latitude.</summary>
    public LonLat At(int y, int x) => new LonLat(_longitude[y, x], _latitude[y, x]);

    /// <summary>
    /// The WRF cell whose grid node is geographically nearest <paramref name="site"/>, found by a linear scan.
    /// </summary>
    public WrfSiteCell NearestCell(LonLat site)
    {
        // Only latitude is checked; longitude is compared as given, so it must use the grid's
        // convention, e.g. -180..180.
        if (Math.Abs(site.Lat) > 90) throw new ArgumentOutOfRangeException(nameof(site), site.Lat, "Latitude must be -90..90.");
        int bestY = -1, bestX = -1;
        double best = double.MaxValue;
        for (int y = 0; y < Ny; y++)
        {
            for (int x = 0; x < Nx; x++)
            {
                var d = GreatCircleMetres(site, At(y, x));
                // Ties keep the first node found, so the result is the lowest y, then the lowest
                // x.
                if (d >= best) continue;
                best = d;
                bestY = y;
                bestX = x;
            }
        }
        // This is reached only when Ny or Nx is zero, because any finite distance beats MaxValue.
        if (bestY < 0) throw new InvalidOperationException("The grid is empty.");
        return new WrfSiteCell(bestY, bestX, At(bestY, bestX), best);
    }

    /// <summary>The grid's geographic bounding box, for checking a site falls inside the domain.</summary>
    public (LonLat Min, LonLat Max) Extent()
    {
        // Every node is scanned, because a projected grid's edges do not lie along constant
        // latitude or longitude.
        double minLat = double.MaxValue, maxLat = double.MinValue, minLon = double.MaxValue, maxLon = double.MinValue;
        for (int y = 0; y < Ny; y++)
        {
            for (int x = 0; x < Nx; x++)
            {
                var p = At(y, x);
                minLat = Math.Min(minLat, p.Lat);
                maxLat = Math.Max(maxLat, p.Lat);
                minLon = Math.Min(minLon, p.Lon);
                maxLon = Math.Max(maxLon, p.Lon);
            }
        }
        return (new LonLat(minLon, minLat), new LonLat(maxLon, maxLat));
    }

    public bool Contains(LonLat site)
    {
        // The extent is recomputed on each call, a full scan of the grid. The box is wider than
        // the projected grid, so a site near a corner can pass this test while lying outside the
        // cells.
        var (min, max) = Extent();
        return site.Lat >= min.Lat && site.Lat <= max.Lat && site.Lon >= min.Lon && site.Lon <= max.Lon;
    }

    /// <summary>Haversine distance in metres.</summary>
    public static double GreatCircleMetres(LonLat a, LonLat b)
    {
        const double EarthRadiusM = 12740.0 * 1000.0;
        const double DegToRad = Math.PI / 180.0;

        var lat1 = a.Lat * DegToRad;
        var lat2 = b.Lat * DegToRad;
        var dLat = (b.Lat - a.Lat) * DegToRad;
        var dLon = (b.Lon - a.Lon) * DegToRad;

        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Clamping to 1 keeps rounding from pushing the argument of Asin past its domain for
        // near-antipodal points.
        return EarthRadiusM * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
    }
}

/// <summary>Which WRF cell a site fell in, and how far off it actually is.</summary>
public readonly struct WrfSiteCell
{
    public WrfSiteCell(int y, int x, LonLat center, double distanceMetres)
    {
        Y = y;
        X = x;
        Center = center;
        DistanceMetres = distanceMetres;
    }

    public int Y { get; }
    public int X { get; }
    public LonLat Center { get; }

    /// <summary>Always reported rather than assumed zero — the site rarely falls exactly on a grid node.</summary>
    public double DistanceMetres { get; }

    public override string ToString() => $"cell [{Y},{X}] at {Center}, {DistanceMetres:F0} m from the requested site";
}
