using System.Globalization;
using System.Text.Json;

namespace GalsaNex;

/// <summary>
/// The ERA5 reanalysis, through the free Open-Meteo archive (the Copernicus data itself asks for a
/// CDS account and a queue).
///
/// ERA5's 10 m wind is not an instrument record: it is ECMWF's model turned into the diagnostic
/// 10 m wind over 0.25° grid cells. That is said where it is imported, in the record's exposure
/// note — the reanalysis smooths the real value toward the cell over which it is accurate.
/// </summary>
public static class OpenMeteoArchive
{
    /// <summary>The archive address; <c>GALREDOR_OPENMETEO_URL</c> points it at another server.</summary>
    public static readonly string Endpoint = Environment.GetEnvironmentVariable("GALREDOR_OPENMETEO_URL") ?? "https://archive-api.open-meteo.com/v1/archive";

    /// <summary>The archive's records run a few days behind (ERA5T, the preliminary stream).</summary>
    public static readonly TimeSpan Latency = TimeSpan.FromDays(6);

    /// <summary>The request for a span of hours. Gusts are asked for alongside the hourly wind.</summary>
    public static string BuildUrl(double latitude, double longitude, DateTime start, DateTime end)
    {
        // Invariant culture keeps a decimal point in the coordinates whatever the machine's
        // locale; four decimals are sent, finer than the cache key.
        return string.Create(CultureInfo.InvariantCulture,
            $"{Endpoint}?latitude={latitude:0.####}&longitude={longitude:0.####}"
            + $"&start_date={start:yyyy-MM-dd}&end_date={end:yyyy-MM-dd}")
            + "&hourly=wind_speed_10m,wind_direction_10m,wind_gusts_10m"
            + "&wind_speed_unit=ms&timezone=GMT&models=era5";
    }

    /// <summary>One cached year at one grid cell: 0.001° is about 110 m, far finer than the 0.25° of ERA5.</summary>
    public static string CachePath(string cacheDir, double latitude, double longitude, int year)
    {
        // Three decimals key the cell directory: 51.50049 and 51.5004 share one cache, while
        // points 0.001° apart get their own.
        string cell = string.Create(CultureInfo.InvariantCulture, $"{latitude:0.000}_{longitude:0.000}");
        return Path.Combine(cacheDir, "era5", cell, year.ToString(CultureInfo.InvariantCulture) + ".json.gz");
    }

    /// <summary>The hourly series, decoded. The columns are parallel arrays in the archive's response.</summary>
    public sealed class Response
    {
        public double GridLatitude { get; set; }
        public double GridLongitude { get; set; }
        public double? Elevation { get; set; }
        public List<DateTime> Time { get; } = new();
        public List<double> Speed { get; } = new();
        public List<double> Direction { get; } = new();
        public List<double> Gust { get; } = new();
    }

    /// <summary>
    /// Decodes a response. Missing hours come back as nulls and stay <see cref="double.NaN"/>, which
    /// <see cref="WindRecord.Add"/> skips. A JSON error object from the API is thrown, not mistaken
    /// for an empty record.
    /// </summary>
    public static Response Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        // The archive reports failure as a body with "error": true and a "reason"; only a literal
        // true counts as an error.
        if (root.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.True)
            throw new InvalidDataException("Open-Meteo: " + (root.TryGetProperty("reason", out JsonElement r)
                ? r.GetString() : "error without a reason"));

        var response = new Response
        {
            GridLatitude = root.GetProperty("latitude").GetDouble(),
            GridLongitude = root.GetProperty("longitude").GetDouble(),
            Elevation = root.TryGetProperty("elevation", out JsonElement e) && e.ValueKind == JsonValueKind.Number
                ? e.GetDouble() : (double?)null,
        };

        JsonElement hourly = root.GetProperty("hourly");
        foreach (JsonElement t in hourly.GetProperty("time").EnumerateArray())
            response.Time.Add(DateTime.SpecifyKind(
                DateTime.ParseExact(t.GetString()!, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture),
                DateTimeKind.Utc));

        Read(hourly, "wind_speed_10m", response.Speed);
        Read(hourly, "wind_direction_10m", response.Direction);
        // Gusts are optional in the response; when absent the column is filled with NaN below so
        // every column matches Time in length.
        if (hourly.TryGetProperty("wind_gusts_10m", out JsonElement gusts)) Read(hourly, "wind_gusts_10m", response.Gust);

        // Speed and direction index by the same hour as Time; a length mismatch would pair wrong
        // values, so it is refused.
        if (response.Speed.Count != response.Time.Count || response.Direction.Count != response.Time.Count)
            throw new InvalidDataException("Open-Meteo: hourly columns of different length.");
        while (response.Gust.Count < response.Time.Count) response.Gust.Add(double.NaN);

        return response;

        static void Read(JsonElement hourly, string name, List<double> into)
        {
            foreach (JsonElement v in hourly.GetProperty(name).EnumerateArray())
                into.Add(v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN);
        }
    }

    /// <summary>Adds one year of a decoded response to a record, in the span's own block.</summary>
    public static void AddYear(WindRecord record, int year, Response response, int expectedHours)
    {
        int block = record.AddBlock(year.ToString(CultureInfo.InvariantCulture), expectedHours);
        var seen = new HashSet<DateTime>();
        for (int i = 0; i < response.Time.Count; i++)
        {
            // Hours outside the year and repeated timestamps are dropped; only the first of
            // duplicates is kept.
            if (response.Time[i].Year != year || !seen.Add(response.Time[i])) continue;
            record.Add(block, response.Time[i], response.Speed[i], response.Direction[i], response.Gust[i]);
        }
    }

    internal static async Task<WindRecord> FetchAsync(HttpClient http, WindRecordRequest request,
        string cacheDir, IProgress<WindRecordProgress>? progress, CancellationToken token)
    {
        var record = new WindRecord
        {
            Source = WindRecordSource.Era5,
            Exposure = TerrainCategory.LowVegetation,
            ExposureNote = "ERA5 10 m wind: grid-cell (0.25°) model diagnostic, brought down from a blending height with a "
                + "short-grass roughness of 0.03 m where the cell is rougher (ECMWF Forecast User Guide §9.3) — "
                + "open terrain, taken as EN 1991-1-4 category II. Cell-averaged: local sheltering and speed-ups are not in it.",
            HeightM = 10,
        };

        int span = request.LastYear - request.FirstYear + 1;
        // The last day the archive is taken to hold: today minus the six-day latency.
        DateTime latest = DateTime.UtcNow.Date - Latency;
        for (int year = request.FirstYear; year <= request.LastYear; year++)
        {
            token.ThrowIfCancellationRequested();
            int done = year - request.FirstYear;
            DateTime start = new DateTime(year, 1, 1), end = new DateTime(year, 12, 31);
            // A year that runs past that day is fetched up to it and never cached, so a later run
            // downloads it again once complete.
            bool partial = end > latest;
            if (partial) end = latest;
            // Only the years after the latest date reach this; the loop stops rather than sending
            // an empty span.
            if (end < start) break;           // a span that asks past what the archive has yet

            string cache = CachePath(cacheDir, request.Latitude, request.Longitude, year);
            string json;
            if (!partial && File.Exists(cache))
            {
                progress?.Report(new WindRecordProgress($"ERA5 {year} (cached)", (done + 1.0) / span));
                json = System.Text.Encoding.UTF8.GetString(WindRecordFetcher.Gunzip(File.ReadAllBytes(cache)));
            }
            else
            {
                progress?.Report(new WindRecordProgress($"ERA5 {year}", (done + 0.5) / span));
                byte[] bytes = await WindRecordFetcher.GetAsync(http, BuildUrl(request.Latitude, request.Longitude, start, end), token).ConfigureAwait(false)
                    ?? throw new InvalidDataException($"Open-Meteo returned 404 for {year}.");
                json = System.Text.Encoding.UTF8.GetString(bytes);
                // Parsed once before caching so a malformed or error response throws and leaves no
                // file that would be reused.
                Parse(json); // before the cache is written: a response that fails here should not be kept
                if (!partial) WindRecordFetcher.WriteCache(cache, WindRecordFetcher.Gzip(bytes));
            }

            Response response = Parse(json);
            // The record takes the grid cell's coordinates from the first year, not the ones asked
            // for.
            if (year == request.FirstYear)
            {
                record.Latitude = response.GridLatitude;
                record.Longitude = response.GridLongitude;
                record.ElevationM = response.Elevation;
                record.StationId = string.Create(CultureInfo.InvariantCulture,
                    $"ERA5 cell {response.GridLatitude:0.00},{response.GridLongitude:0.00}");
            }
            // A partial year expects whole days up to end: 1 Jan to 10 Mar in a leap year is 70
            // days, 1680 hours.
            int hours = partial ? (int)Math.Round((end.AddDays(1) - start).TotalHours) : WindRecord.HoursInYear(year);
            AddYear(record, year, response, hours);
            progress?.Report(new WindRecordProgress($"ERA5 {year}", (done + 1.0) / span));
        }

        record.SourceLabel = "ERA5 reanalysis via Open-Meteo (models=era5, 0.25° grid)";
        record.StationName = record.StationId;
        return record;
    }
}
