using System.Data.Common;
using DuckDB.NET.Data;

namespace GalsaNex.Site.Buildings;

/// <summary>
/// A building footprint with its published height, in metres, its source
/// classification and the published height variance.
/// </summary>
public sealed record GbaBuilding(
    (double East, double North)[] Ring,
    double? HeightM,
    string? Source,
    double? Variance
);

/// <summary>
/// A 5 by 5 degree GlobalBuildingAtlas tile that has not been published.
/// </summary>
public sealed class GbaTileNotPublishedException : Exception
{
    public GbaTileNotPublishedException(string tile)
        : base($"GlobalBuildingAtlas publishes no tile {tile}") { }
}

/// <summary>
/// Reads GlobalBuildingAtlas footprints by selecting the window against the parquet
/// file over HTTP inside DuckDB. There is no download step: DuckDB's httpfs reads the
/// tile URL directly, and the bounding-box predicate limits the rows returned.
/// Geometry arrives as WKB in the query result.
/// </summary>
public static class Gba
{
    public const string TileBase = "https://data.source.coop/tge-labs/globalbuildingatlas-lod1";

    public const double QueryMarginM = 16.0;

    public static string TileFor(double lat, double lon)
    {
        string Lon(int v) => (v >= 0 ? "e" : "w") + Math.Abs(v).ToString("000", System.Globalization.CultureInfo.InvariantCulture);
        string Lat(int v) => (v >= 0 ? "n" : "s") + Math.Abs(v).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        // Floor rather than truncation, so negative coordinates fall into the tile to their west
        // or south. For example, lon -3.2 gives w = -5, not 0.
        var w = (int)Math.Floor(lon / 5) * 5;
        var s = (int)Math.Floor(lat / 5) * 5;
        // The name lists the west, north, east and south edges. For example, lat 52.1, lon 4.3
        // gives e000_n55_e005_n50.
        return $"{Lon(w)}_{Lat(s + 5)}_{Lon(w + 5)}_{Lat(s)}";
    }

    public static string TileUrl(double lat, double lon)
        => $"{TileBase}/{TileFor(lat, lon)}.parquet";

    /// <summary>
    /// Buildings whose bounding box meets the window: one entry for every exterior
    /// ring of at least four vertices, in local coordinates.
    /// </summary>
    public static List<GbaBuilding> Fetch(SiteFrame site, double halfM,
        string? tileUrl = null, int timeoutSeconds = 300)
    {
        string F(double i) => i.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        var (left, bottom, right, top) = site.Bounds(halfM);
        var url = tileUrl ?? TileUrl(site.Lat, site.Lon);
        // The URL is pasted into the SQL string literal, so a quote would end the literal early.
        if (url.Contains('\'')) throw new ArgumentException("tile url contains a quote", nameof(tileUrl));

        using var con = new DuckDBConnection("DataSource=:memory:");
        con.Open();
        void Sql(string sql) { using var c = con.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
        Sql("SET memory_limit='1GB'; SET threads=2;");
        Sql("INSTALL httpfs; LOAD httpfs; INSTALL spatial; LOAD spatial;");
        // DuckDB takes this setting in milliseconds, while the parameter is in seconds.
        Sql($"SET http_timeout={timeoutSeconds * 1000};");

        var results = new List<GbaBuilding>();
        using var cmd = con.CreateCommand();
        // The bbox test uses strict inequalities, so a building whose box only touches the window
        // edge is left out.
        cmd.CommandText = $@"SELECT ST_AsWKB(geometry) AS g, height, source, var
FROM read_parquet('{url}')
WHERE bbox.xmin < {F(right)} AND bbox.xmax > {F(left)}
  AND bbox.ymin < {F(top)} AND bbox.ymax > {F(bottom)}";
        try
        {
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (r.IsDBNull(0)) continue;
                using var s = r.GetStream(0);
                var wkb = new byte[s.Length];
                s.ReadExactly(wkb);
                double? height = r.IsDBNull(1) ? null : Convert.ToDouble(r.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                var source = r.IsDBNull(2) ? null : Convert.ToString(r.GetValue(2), System.Globalization.CultureInfo.InvariantCulture);
                double? variance = r.IsDBNull(3) ? null : Convert.ToDouble(r.GetValue(3), System.Globalization.CultureInfo.InvariantCulture);
                foreach (var ring in Wkb.ExteriorRings(wkb))
                {
                    // A closed ring repeats its first vertex, so fewer than four points cannot
                    // enclose an area.
                    if (ring.Length < 4) continue;
                    // WKB vertices are read as (Lat, Lon) pairs and passed through in that order.
                    var local = ring.Select(p => site.ToLocal(p.Lat, p.Lon)).ToArray();
                    results.Add(new GbaBuilding(local, height, source, variance));
                }
            }
        }
        catch (Exception e) when (e.Message.Contains("404"))
        {
            throw new GbaTileNotPublishedException(TileFor(site.Lat, site.Lon));
        }
        return results;
    }
}
