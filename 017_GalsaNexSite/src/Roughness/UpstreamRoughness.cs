using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalsaNex.Site.Raster;

namespace GalsaNex.Site.Roughness;

/// <summary>
/// The land cover upwind of a site, read from ESA WorldCover and turned
/// into one z0 value per wind direction.
/// </summary>
/// <remarks>
/// Each direction is scored as the log-mean z0 of the WorldCover classes in a
/// sector of <see cref="HalfAngleDeg"/> either side of it, reaching from the
/// domain edge (<see cref="DomainHalfM"/>) out to <see cref="FetchM"/> beyond
/// it. A sector with no data behind it scores null rather than a guess.
/// </remarks>
public static class UpstreamRoughness
{
    /// <summary>The public bucket holding the WorldCover 2021 v200 map tiles; <c>GALREDOR_WORLDCOVER_URL</c> points it at another server.</summary>
    public static readonly string Bucket = Environment.GetEnvironmentVariable("GALREDOR_WORLDCOVER_URL") ?? "https://esa-worldcover.s3.eu-central-1.amazonaws.com/v200/2021/map";

    /// <summary>Half-width of the site domain; the upwind scan starts here.</summary>
    public const double DomainHalfM = 1300;

    /// <summary>
    /// Reach of the upwind sector beyond the domain edge.
    /// </summary>
    public const double FetchM = 3000;

    /// <summary>Half-width of each upwind sector, in degrees.</summary>
    public const double HalfAngleDeg = 15;

    /// <summary>How finely the sector is sampled. WorldCover is 10 m, so this
    /// is one sample a pixel: finer only repeats the same ones.</summary>
    public const double ResM = 10;

    /// <summary>
    /// z0 for a class WorldCover ships but the table doesn't name, so an
    /// unexpected code doesn't make a direction drop out.
    /// </summary>
    public const double Z0Unknown = 0.03;

    /// <summary>The directions scored, every 11.25 degrees around the compass.</summary>
    public static readonly double[] Directions = Enumerable.Range(0, 32).Select(i => i * 11.25).ToArray();

    /// <summary>
    /// The WorldCover classes: the name used for each code and the z0 in
    /// metres assigned to it. Every consumer reads this table rather than a
    /// copy, so a change here reaches all of them.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, (string Name, double Z0)> Classes
        = new Dictionary<int, (string Name, double Z0)>
        {
            [10] = ("tree", 1.0),
            [20] = ("shrub", 0.25),
            [30] = ("grass", 0.03),
            [40] = ("crop", 0.10),
            [50] = ("built", 0.50),
            [60] = ("bare", 0.005),
            [70] = ("snow", 0.001),
            [80] = ("water", 0.0002),
            [90] = ("wetland", 0.03),
            [95] = ("mangrove", 0.5),
            [100] = ("moss", 0.01),
        };

    /// <summary>
    /// The key a direction is stored under: three integer digits and up to
    /// two decimals, culture-invariant.
    /// </summary>
    public static string Key(double direction)
        => direction.ToString("000.##", CultureInfo.InvariantCulture);

    /// <summary>ESA names its tiles by the lower-left corner of a 3 degree
    /// block: latitude two wide, longitude three, each signed.</summary>
    public static string TileName(double lat, double lon)
    {
        // Floor rather than truncation, so negative coordinates round down: latitude -1 gives
        // block -3, named S03.
        var fLat = (int)Math.Floor(lat / 3.0) * 3;
        var fLon = (int)Math.Floor(lon / 3.0) * 3;
        return (fLat >= 0 ? "N" : "S") + Math.Abs(fLat).ToString("00", CultureInfo.InvariantCulture)
             + (fLon >= 0 ? "E" : "W") + Math.Abs(fLon).ToString("000", CultureInfo.InvariantCulture);
    }

    public static string TileUrl(string tile)
        => $"{Bucket}/ESA_WorldCover_10m_2021_v200_{tile}_Map.tif";

    /// <summary>Fetch and score all directions, with the report of what
    /// they were drawn on.</summary>
    public static async Task<(Dictionary<string, double?> Z0, RoughnessReport Report)> FetchAsync(
        SiteFrame site,
        Func<string, IRangeSource>? open = null,
        CancellationToken ct = default)
    {
        var (z0, report, _) = await FetchWithRasterAsync(site, open, ct).ConfigureAwait(false);
        return (z0, report);
    }

    /// <summary>Fetch and score all directions, also returning the raster
    /// they were scored on.</summary>
    public static async Task<(Dictionary<string, double?> Z0, RoughnessReport Report, LandCoverRaster Raster)> FetchWithRasterAsync(
        SiteFrame site,
        Func<string, IRangeSource>? open = null,
        CancellationToken ct = default)
    {
        // The domain plus the full upwind fetch on every side.
        var half = UpstreamRoughness.DomainHalfM + UpstreamRoughness.FetchM;
        var (raster, tiles) = await ReadRasterAsync(site, half, open, ct).ConfigureAwait(false);

        var report = new RoughnessReport
        {
            InnerM = DomainHalfM,
            OuterM = half,
            HalfAngleDeg = HalfAngleDeg,
            Tiles = tiles,
            FracNoData = FractionNoData(raster),
        };

        var z0 = new Dictionary<string, double?>();
        foreach (var d in Directions)
        {
            var k = Key(d);
            var (value, shares) = Sector(raster, DomainHalfM, d);
            z0[k] = value;
            if (shares is not null)
                report.SectorClassFraction[k] = shares;
        }
        return (z0, report, raster);
    }

    /// <summary>
    /// Mosaic the tiles covering the square and sample it; also return the
    /// names of the tiles that were read, in ordinal order.
    /// </summary>
    public static async Task<(LandCoverRaster Raster, List<string> Tiles)> ReadRasterAsync(
        SiteFrame site,
        double halfM,
        Func<string, IRangeSource>? open = null,
        CancellationToken ct = default)
    {
        open ??= tile => new HttpRangeSource(TileUrl(tile));

        // Samples across the square at ResM spacing; halfM 4300 gives 860 by 860.
        var n = (int)Math.Round(2 * halfM / ResM);
        // The tiles under the square's four corners.
        var (west, south, east, north) = site.Bounds(halfM);
        // The square spans at most four 3-degree tiles, and only if it straddles a tile edge;
        // Distinct collapses the rest.
        var tiles = new[] { (south, west), (south, east), (north, west), (north, east) }
            .Select(p => TileName(p.Item1, p.Item2))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();

        var tiffs = new List<GeoTiff>();
        var used = new List<string>();
        try
        {
            foreach (var tile in tiles)
            {
                // A tile that isn't published is skipped; the others still
                // cover their part of the square.
                try
                {
                    tiffs.Add(await GeoTiff.OpenAsync(open(tile), ct).ConfigureAwait(false));
                    used.Add(tile);
                }
                catch (RasterNotPublishedException) { }
            }
            // Only when every tile was unpublished is the whole read an error.
            if (tiffs.Count == 0)
                throw new RasterNotPublishedException($"no WorldCover tile covers ({site.Lat:0.####}, {site.Lon:0.####})");

            // Nearest-neighbour sampling keeps class codes intact: a class
            // interpolated across a boundary is one none of its neighbours is.
            var codes = await Nearest.ReadAsync(tiffs, west, south, east, north, n, n, ct).ConfigureAwait(false);
            return (new LandCoverRaster(codes, halfM), used);
        }
        finally
        {
            // Tiles are disposed on every path, including cancellation and the all-missing throw.
            foreach (var tiff in tiffs) tiff.Dispose();
        }
    }

    /// <summary>Fraction of raster pixels with no class, so the report
    /// carries its own caveat.</summary>
    public static double FractionNoData(LandCoverRaster raster)
    {
        long nan = 0;
        var a = raster.Classes;
        for (var i = a.GetLowerBound(0); i <= a.GetUpperBound(0); i++)
            for (var j = a.GetLowerBound(1); j <= a.GetUpperBound(1); j++)
                if (float.IsNaN(a[i, j])) nan++;
        // NaN marks no-data, the same test Sector uses to skip pixels.
        return (double)nan / raster.Classes.Length;
    }

    /// <summary>
    /// Log-mean z0 over absorbing area in the sector around <paramref name="direction"/>
    /// between <paramref name="innerM"/> and the raster edge, and the share of
    /// that area each class takes. z0 is null where the sector is all no-data.
    /// </summary>
    public static (double? Z0, Dictionary<string, double>? Shares) Sector(
        LandCoverRaster raster, double innerM, double direction)
    {
        var a = raster.Classes;
        var halfM = raster.HalfM;
        var n = a.GetLength(0);
        // Pixel size in metres; with halfM 4300 and n 860 this is 10.
        var pxM = 2 * halfM / n;
        // Normalised to 0 to 360 so a negative or over-full direction lands in the same sector.
        direction = (direction % 360 + 360) % 360;

        double sum = 0;
        long count = 0;
        var byClass = new SortedDictionary<int, long>();
        for (var i = 0; i < n; i++)
        {
            // Rows run north to south, so row 0 is the top edge; pixel centres sit half a pixel
            // in.
            var north = halfM - (i + 0.5) * pxM;
            for (var j = 0; j < n; j++)
            {
                var east = (j + 0.5) * pxM - halfM;
                var d = Math.Sqrt(east * east + north * north);
                // Only the annulus from innerM to halfM counts; corners of the square beyond halfM
                // are dropped so every direction reaches the same distance.
                if (d < innerM || d > halfM) continue;

                // Atan2(east, north) is a compass bearing clockwise from north, matching how
                // directions are given.
                var b = Math.Atan2(east, north) * 180.0 / Math.PI;
                // Signed bearing difference folded into -180 to 180, so a sector at 0 also takes
                // pixels at 350; bearing 350 against direction 5 gives -15, inside the half-angle.
                var delta = ((b - direction + 180) % 360 + 360) % 360 - 180;
                if (Math.Abs(delta) > HalfAngleDeg) continue;

                var cell = a[i, j];
                if (float.IsNaN(cell)) continue;

                var code = (int)cell;
                // Every pixel weighs the same, so this mean is over area; a code outside the table
                // takes Z0Unknown rather than dropping the pixel.
                sum += Math.Log(Classes.TryGetValue(code, out var c) ? c.Z0 : Z0Unknown);
                count++;
                byClass[code] = byClass.GetValueOrDefault(code) + 1;
            }
        }

        // An all no-data sector scores null, not a default, so callers can tell missing from
        // smooth.
        if (count == 0) return (null, null);
        return (
            Math.Round(Math.Exp(sum / count), 4),
            byClass.ToDictionary(kv => Classes.TryGetValue(kv.Key, out var c) ? c.Name : $"class{kv.Key}",
                                 kv => Math.Round(kv.Value / (double)count, 3)));
    }
}

/// <summary>
/// What the upwind scan ran over, how much of it had no data and where the
/// land cover came from, so the numbers carry their source.
/// </summary>
public sealed class RoughnessReport
{
    [System.Text.Json.Serialization.JsonPropertyName("ok")] public bool Ok { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("error")] public string? Error { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("method")]
    public string Method { get; set; } = "log-mean z0 of WorldCover classes in an upwind sector";

    [System.Text.Json.Serialization.JsonPropertyName("source")]
    public string Source { get; set; } = "esa-worldcover-2021-v200";

    [System.Text.Json.Serialization.JsonPropertyName("inner_m")] public double InnerM { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("outer_m")] public double OuterM { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("half_angle_deg")] public double HalfAngleDeg { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tiles")] public List<string> Tiles { get; set; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("frac_nodata")] public double FracNoData { get; set; }

    /// <summary>Per direction, the share of classified area each class takes.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("sector_class_fraction")]
    public Dictionary<string, Dictionary<string, double>> SectorClassFraction { get; set; } = new();
}
