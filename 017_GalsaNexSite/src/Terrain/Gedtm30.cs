using GalsaNex.Site.Raster;

namespace GalsaNex.Site.Terrain;

/// <summary>
/// GEDTM30 bare-earth elevation from the OpenGeoHub public bucket, read as a cloud-optimized
/// GeoTIFF: only the byte ranges of the site window are fetched.
/// </summary>
public static class Gedtm30
{
    /// <summary>The raster's address; <c>GALREDOR_GEDTM30_URL</c> points it at another server.</summary>
    public static readonly string Url = Environment.GetEnvironmentVariable("GALREDOR_GEDTM30_URL") ?? "https://s3.opengeohub.org/global/dtm/v1.2/gedtm_rf_m_30m_s_20060101_20151231_go_epsg.4326.3855_v1.2.tif";

    /// <summary>Bilinear-resample the site window, then zero it at the centre node; the centre
    /// elevation is kept as CentreElevationM. No-data nodes (sea) take the window mean.</summary>
    public static async Task<TerrainGrid> FetchAsync(SiteFrame site, double halfM, int n,
        IRangeSource? source = null, CancellationToken ct = default)
    {
        // Only the default source reads from the public bucket. Tests can pass their own range
        // source.
        source ??= new HttpRangeSource(Url);
        using var tiff = await GeoTiff.OpenAsync(source, ct).ConfigureAwait(false);
        var (minX, minY, maxX, maxY) = site.Bounds(halfM);
        var z = await Resample.BilinearAsync(tiff, minX, minY, maxX, maxY, n, n, ct).ConfigureAwait(false);

        double sum = 0; long wet = 0;
        foreach (float v in z) if (!float.IsNaN(v)) { sum += v; wet++; }
        // Without this check, an all-no-data window would produce a NaN mean and spread it across
        // the whole grid.
        if (wet == 0) throw new InvalidDataException("GEDTM30: window is all no-data");
        float mean = (float)(sum / wet);
        // Raster row 0 is north; our row 0 is south (y = -half).
        var grid = new float[n, n];
        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++)
            {
                // The rows are flipped here so that callers can index row 0 as south.
                float v = z[n - 1 - r, c];
                grid[r, c] = float.IsNaN(v) ? mean : v;
            }
        // For even n, n/2 is the node just north and east of the true centre. Every height ends up
        // relative to it, so that node reads exactly 0.
        float centre = grid[n / 2, n / 2];
        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++) grid[r, c] -= centre;
        return new TerrainGrid(grid, halfM, "gedtm30", centre);
    }
}
