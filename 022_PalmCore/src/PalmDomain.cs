namespace Palm.Core;

/// <summary>
/// The Cartesian grid a PALM-4U run is computed on: cells in x, y and z, their spacing, the site's
/// latitude/longitude and where the grid's lower-left corner sits in the Rhino model.
/// </summary>
public sealed class PalmDomain
{
    public PalmDomain(int nx, int ny, int nz, double dx, double dy, double dz,
                      double latitude, double longitude, double originX, double originY)
    {
        if (nx <= 0) throw new ArgumentOutOfRangeException(nameof(nx), nx, "Cells X must be at least 1.");
        if (ny <= 0) throw new ArgumentOutOfRangeException(nameof(ny), ny, "Cells Y must be at least 1.");
        if (nz <= 0) throw new ArgumentOutOfRangeException(nameof(nz), nz, "Cells Z must be at least 1.");
        if (!(dx > 0)) throw new ArgumentOutOfRangeException(nameof(dx), dx, "Cell Size must be positive.");
        if (!(dy > 0)) throw new ArgumentOutOfRangeException(nameof(dy), dy, "Cell Size must be positive.");
        if (!(dz > 0)) throw new ArgumentOutOfRangeException(nameof(dz), dz, "Vertical Spacing must be positive.");
        if (!(latitude >= -90 && latitude <= 90)) throw new ArgumentOutOfRangeException(nameof(latitude), latitude, "Latitude must lie in [-90, 90].");
        if (!(longitude >= -180 && longitude <= 180)) throw new ArgumentOutOfRangeException(nameof(longitude), longitude, "Longitude must lie in [-180, 180].");

        CellsX = nx;
        CellsY = ny;
        CellsZ = nz;
        Dx = dx;
        Dy = dy;
        Dz = dz;
        OriginLatitude = latitude;
        OriginLongitude = longitude;
        OriginXModel = originX;
        OriginYModel = originY;
    }

    public int CellsX { get; }
    public int CellsY { get; }
    public int CellsZ { get; }
    public double Dx { get; }
    public double Dy { get; }
    public double Dz { get; }

    /// <summary>PALM's <c>nx</c>: the last grid index, one less than the cell count.</summary>
    public int NamelistNx => CellsX - 1;

    /// <summary>PALM's <c>ny</c>: the last grid index, one less than the cell count.</summary>
    public int NamelistNy => CellsY - 1;

    /// <summary>PALM's <c>nz</c>: the number of vertical levels.</summary>
    public int NamelistNz => CellsZ;

    /// <summary>Latitude of the lower-left corner (the driver's <c>origin_lat</c>).</summary>
    public double OriginLatitude { get; }

    /// <summary>Longitude of the lower-left corner (the driver's <c>origin_lon</c>).</summary>
    public double OriginLongitude { get; }

    /// <summary>Model-space x of the lower-left corner.</summary>
    public double OriginXModel { get; }

    /// <summary>Model-space y of the lower-left corner.</summary>
    public double OriginYModel { get; }

    public double WidthX => CellsX * Dx;
    public double WidthY => CellsY * Dy;
    public double HeightZ => CellsZ * Dz;

    public long CellCount => (long)CellsX * CellsY * CellsZ;

    /// <summary>Cell-centre distances from the origin in x, as the driver's <c>x</c> axis.</summary>
    public float[] XCoordinates() => Centres(CellsX, Dx);

    /// <summary>Cell-centre distances from the origin in y, as the driver's <c>y</c> axis.</summary>
    public float[] YCoordinates() => Centres(CellsY, Dy);

    private static float[] Centres(int count, double spacing)
    {
        var values = new float[count];
        for (int i = 0; i < count; i++) values[i] = (float)((i + 0.5) * spacing);
        return values;
    }
}
