using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace GalsaNex;

/// <summary>
/// NOAA's Integrated Surface Data, Lite version — one small text file per station and per year, in
/// fixed columns, with measured wind every hour (and pressure and temperature with it). No account,
/// no token, no key: the files behind NCEI's open ISD service. The tree and the station list
/// (<c>isd-history.csv</c>) are at https://www.ncei.noaa.gov/pub/data/noaa/isd-lite/.
/// </summary>
public static class IsdLite
{
    /// <summary>The tree's root; <c>GALREDOR_ISD_URL</c> points it at another server.</summary>
    static readonly string Root = Environment.GetEnvironmentVariable("GALREDOR_ISD_URL") ?? "https://www.ncei.noaa.gov/pub/data/noaa";
    public static readonly string BaseUrl = Root + "/isd-lite";
    public static readonly string HistoryUrl = Root + "/isd-history.csv";

    /// <summary>How old the cached copy of the station list may be before it is fetched again.</summary>
    public static readonly TimeSpan HistoryRefreshAfter = TimeSpan.FromDays(30);

    public static string YearUrl(string stationId, int year)
        => string.Create(CultureInfo.InvariantCulture, $"{BaseUrl}/{year}/{stationId}-{year}.gz");

    public static string CachePath(string cacheDir, string stationId, int year)
        => Path.Combine(cacheDir, "isd", stationId, year.ToString(CultureInfo.InvariantCulture) + ".gz");

    public static string MissingMarker(string cacheDir, string stationId, int year)
        => CachePath(cacheDir, stationId, year) + ".missing";

    public static string HistoryPath(string cacheDir)
        => Path.Combine(cacheDir, "isd", "isd-history.csv");

    /// <summary>
    /// The station list. <c>isd-history.csv</c> carries quoted station names with commas in them,
    /// so the quotes are honoured while splitting.
    /// </summary>
    public static List<IsdStation> ParseHistory(TextReader reader)
    {
        List<IsdStation> stations = [];
        string? line = reader.ReadLine();
        if (line is null || !line.Contains("USAF"))
            throw new InvalidDataException("isd-history.csv: no header row.");

        while ((line = reader.ReadLine()) is not null)
        {
            List<string> f = SplitQuoted(line);
            // Rows with too few fields or no numeric latitude and longitude are dropped.
            if (f.Count < 11 || !TryNum(f[6], out double lat) || !TryNum(f[7], out double lon))
                continue;
            if (lat == 0 && lon == 0)
                continue;                   // the conventional "no position"
            stations.Add(new IsdStation
            {
                Usaf = f[0], Wban = f[1], Name = f[2], Country = f[3], Icao = f[5],
                Latitude = lat, Longitude = lon,
                ElevationM = TryNum(f[8], out double elev) && elev > -999 ? elev : null,
                Begin = TryDate(f[9]), End = TryDate(f[10]),
            });
        }

        return stations;
    }

    /// <summary>Stations within <paramref name="maxKm"/> of the point, nearest first, at most <paramref name="limit"/>.</summary>
    public static List<(IsdStation Station, double Km, double Coverage)> Nearest(
        IEnumerable<IsdStation> stations, double latitude, double longitude,
        int firstYear, int lastYear, double maxKm = 100, double minCoverage = 0.5, int limit = 10)
    => [.. stations
        .Select(s => (Station: s, Km: WindSite.DistanceKm(latitude, longitude, s.Latitude, s.Longitude) ?? double.MaxValue,
                      Coverage: s.Coverage(firstYear, lastYear)))
        .Where(x => x.Km <= maxKm && x.Coverage >= minCoverage)
        .OrderBy(x => x.Km)
        .Take(limit)];

    /// <summary>
    /// One ISD-Lite year (already unzipped), hour by hour; a line with an unreadable timestamp is
    /// skipped — so an hour that NOAA left out is simply absent.
    /// </summary>
    public static void AddYear(WindRecord record, int year, TextReader reader, int expectedHours)
    {
        // Each year becomes its own block whose expected hours count toward coverage, even when
        // few lines arrive.
        int block = record.AddBlock(year.ToString(CultureInfo.InvariantCulture), expectedHours);
        HashSet<DateTime> seen = [];

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            string[] f = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            // Fewer than nine columns, a different year, a month outside 1..12 or an hour outside
            // 0..23 drops the line before any DateTime is built.
            if (f.Length < 9 || !int.TryParse(f[0], out int y) || !int.TryParse(f[1], out int mo)
                || !int.TryParse(f[2], out int day) || !int.TryParse(f[3], out int hh)
                || y != year || mo is < 1 or > 12 || hh is < 0 or > 23)
                continue;
            // Day is checked against the real month length, so 31 April or 29 February in a
            // non-leap year is skipped rather than throwing.
            if (day < 1 || day > DateTime.DaysInMonth(y, mo))
                continue;

            DateTime time = new(y, mo, day, hh, 0, 0, DateTimeKind.Utc);
            // Only the first line for an hour is kept, so a repeated timestamp cannot add a second
            // sample for the same hour.
            if (!seen.Add(time))
                continue;               // a duplicated hour makes a lying sample count

            // Wind direction is whole degrees, wind speed tenths of m/s; -9999 is the missing mark.
            int.TryParse(f[7], out int dir);
            int.TryParse(f[8], out int tenths);
            // Tenths of m/s: 57 becomes 5.7 m/s. An unparsable field leaves 0, read as calm from
            // due north rather than as missing.
            double speed = tenths == -9999 ? double.NaN : tenths / 10.0;
            double direction = dir == -9999 ? double.NaN : dir;
            record.Add(block, time, speed, direction, double.NaN);
        }
    }

    /// <summary>
    /// The ISD-Lite part: find the station, screen the candidates, download the years. Called
    /// from <see cref="WindRecordFetcher"/>.
    /// </summary>
    internal static async Task<WindRecord> FetchAsync(
        HttpClient http, WindRecordRequest request, string cacheDir, IProgress<WindRecordProgress>? progress, CancellationToken token)
    {
        string? stationId = request.StationId;
        IsdStation? station = null;
        double? distanceKm = null;
        List<string> skipped = [];

        progress?.Report(new WindRecordProgress("ISD station list", 0));
        List<IsdStation> stations = await LoadHistoryAsync(http, cacheDir, token).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(stationId))
        {
            // Nearest first, and on to the next one if this station's own file carries no wind —
            // an urban site may sit next to an airport whose measurements are in another network.
            List<(IsdStation Station, double Km, double Coverage)> candidates = Nearest(
                stations, request.Latitude, request.Longitude,
                request.FirstYear, request.LastYear, request.MaxStationDistanceKm, minCoverage: 0.5, limit: 8);
            if (candidates.Count == 0)
                throw new InvalidDataException(string.Create(CultureInfo.InvariantCulture,
                    $"No ISD station within {request.MaxStationDistanceKm:0} km of {request.Latitude:0.###}, " +
                    $"{request.Longitude:0.###} covers at least half of {request.FirstYear}-{request.LastYear}. " +
                    $"Use ERA5, widen the distance or the years."));

            foreach ((IsdStation s, double km, _) in candidates)
            {
                // The screening year is the last requested year, or the station's end year if
                // earlier, so a closed station is probed where it still had data.
                int yr = Math.Min(request.LastYear, s.End?.Year ?? request.LastYear);
                progress?.Report(new WindRecordProgress($"ISD screening {s.Id} {yr}", 0));
                byte[]? probe = await ReadYearAsync(http, cacheDir, s.Id, yr, token).ConfigureAwait(false);
                WindRecord probeRecord = new();
                // A year that could not be downloaded still adds an empty block, so its expected
                // hours make the probe fail on coverage.
                if (probe is null) probeRecord.AddBlock(yr.ToString(CultureInfo.InvariantCulture), WindRecord.HoursInYear(yr));
                else using (StringReader r = new(Encoding.ASCII.GetString(WindRecordFetcher.Gunzip(probe)))) AddYear(probeRecord, yr, r, WindRecord.HoursInYear(yr));

                // The first candidate whose probe year passes is taken; the rejected ones are kept
                // as notes for the record.
                string? problem = WindContentProblem(probeRecord);
                if (problem is null) { station = s; distanceKm = km; break; }
                skipped.Add(string.Create(CultureInfo.InvariantCulture, $"Skipped ISD {s.Id} {s.Name} ({km:0.#} km): {problem} in {yr}."));
            }
            if (station is null)
                throw new InvalidDataException(
                    $"None of the {candidates.Count} ISD stations within {request.MaxStationDistanceKm:0} km measures wind usably: "
                    + string.Join(" ", skipped) + " Use ERA5, or widen the distance.");
            stationId = station.Id;
        }
        else
        {
            // Match is case-insensitive and on the trimmed id; an id not in the list is still
            // fetched, with no position or name.
            station = stations.FirstOrDefault(s => string.Equals(s.Id, stationId.Trim(), StringComparison.OrdinalIgnoreCase));
            stationId = stationId.Trim();
            if (station is not null)
                distanceKm = WindSite.DistanceKm(request.Latitude, request.Longitude, station.Latitude, station.Longitude);
        }
        WindRecord record = new()
        {
            Source = WindRecordSource.Isd,
            StationId = stationId,
            StationName = station?.Name,
            Latitude = station?.Latitude ?? double.NaN,
            Longitude = station?.Longitude ?? double.NaN,
            ElevationM = station?.ElevationM,
            // The station's anemometer is on a flat airport, not in the site's buildings;
            // on the same EN 1991-1-4 terrain scale as every other source.
            Exposure = TerrainCategory.LowVegetation,
            ExposureNote = "Airport/synoptic anemometer at 10 m: WMO siting is open terrain (z0 ≈ 0.03 m), taken as EN 1991-1-4 category II unless the station's surroundings say otherwise — set Source Terrain if they do.",
            HeightM = 10,
            SourceLabel = "NOAA ISD-Lite " + stationId
                        + (station is not null ? $" {station.Name} ({station.Country})" : "")
                        + (distanceKm is double dKm ? string.Create(CultureInfo.InvariantCulture, $", {dKm:0.#} km from the site") : ""),
        };
        record.Notes.AddRange(skipped);

        int total = request.LastYear - request.FirstYear + 1;
        for (int year = request.FirstYear; year <= request.LastYear; year++)
        {
            token.ThrowIfCancellationRequested();
            int done = year - request.FirstYear;
            // Progress runs 0..1 over the years: with 4 years, the second year reports 0.375 while
            // loading and 0.5 when done.
            progress?.Report(new WindRecordProgress($"ISD {stationId} {year}", (done + 0.5) / total));

            byte[]? gz = await ReadYearAsync(http, cacheDir, stationId, year, token).ConfigureAwait(false);
            // A year with no file adds an empty block, so the gap counts against coverage instead
            // of vanishing.
            if (gz is null)
                record.AddBlock(year.ToString(CultureInfo.InvariantCulture), WindRecord.HoursInYear(year));
            else
                using (StringReader r = new(Encoding.ASCII.GetString(WindRecordFetcher.Gunzip(gz))))
                    AddYear(record, year, r, WindRecord.HoursInYear(year));

            progress?.Report(new WindRecordProgress($"ISD {stationId} {year}", (done + 1.0) / total));
        }

        return record;
    }

    /// <summary>
    /// An ISD station quite often measures nothing at all, or only rounds to zero (an aviation
    /// anemometer in a log zeroes the minimum and calms). Worth refusing rather than producing a
    /// "wind rose" of calm.
    /// </summary>
    public static string? WindContentProblem(WindRecord year)
    {
        // Coverage is judged against expected hours, not present lines; an empty record yields a
        // problem rather than a division by zero.
        int expected = year.Blocks.Sum(b => b.ExpectedHours);
        int present = 0, moving = 0;
        for (int i = 0; i < year.Count; i++)
            if (year.IsValid(i))
            {
                present++;
                if (year.Speed[i] > 0) moving++;
            }
        // At least half the expected hours must carry wind: 8760 expected needs 4380 valid hours.
        if (expected == 0 || present < 0.5 * expected)
            return string.Create(CultureInfo.InvariantCulture, $"only {100.0 * present / Math.Max(1, expected):0} % of the hours carry wind");
        // At least half the valid hours must be above 0 m/s; present is nonzero here, as expected
        // was nonzero and the first test passed.
        if (moving < 0.5 * present)
            return string.Create(CultureInfo.InvariantCulture, $"only {100.0 * moving / present:0} % of its wind hours are above 0 m/s");
        return null;
    }

    /// <summary>
    /// One year's file: a local copy if there is one, otherwise the network (and a file that
    /// could not be downloaded is remembered, so it is not asked for again).
    /// </summary>
    private static async Task<byte[]?> ReadYearAsync(HttpClient http, string cacheDir, string stationId, int year, CancellationToken token)
    {
        string path = CachePath(cacheDir, stationId, year);
        string missing = MissingMarker(cacheDir, stationId, year);
        // The current year is never read from or written to the cache, because its file still
        // grows; every call for it goes to the network.
        bool currentYear = year >= DateTime.UtcNow.Year;
        if (!currentYear && File.Exists(path))      // the in-progress year changes as new hours are added — never serve it from cache
            return File.ReadAllBytes(path);
        // A missing marker stops a year that failed once from being asked for again; remove the
        // .missing file to retry it.
        if (!currentYear && File.Exists(missing))
            return null;

        byte[]? bytes = await WindRecordFetcher.GetAsync(http, YearUrl(stationId, year), token).ConfigureAwait(false);
        if (!currentYear)
        {
            if (bytes is not null) WindRecordFetcher.WriteCache(path, bytes);
            else WindRecordFetcher.WriteCache(missing, []);
        }
        return bytes;
    }

    private static async Task<List<IsdStation>> LoadHistoryAsync(HttpClient http, string cacheDir, CancellationToken token)
    {
        string path = HistoryPath(cacheDir);
        // The list is fetched when absent or older than thirty days.
        if (!File.Exists(path) || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > HistoryRefreshAfter)
        {
            try
            {
                byte[]? bytes = await WindRecordFetcher.GetAsync(http, HistoryUrl, token).ConfigureAwait(false);
                if (bytes is not null)
                {
                    using StringReader probe = new(Encoding.UTF8.GetString(bytes));
                    // A stale copy beats no copy: the list changes a few lines a day, not its shape.
                    if (ParseHistory(probe).Count > 1000)
                        WindRecordFetcher.WriteCache(path, bytes);
                }
            }
            catch (Exception) when (File.Exists(path) && !token.IsCancellationRequested)
            { }
        }

        if (!File.Exists(path))
            throw new InvalidDataException("Could not download NOAA's isd-history.csv.");
        using StreamReader reader = new(path);
        return ParseHistory(reader);
    }

    /// <summary>CSV with double-quoted fields; commas inside quotes do not split.</summary>
    private static List<string> SplitQuoted(string line)
    {
        List<string> fields = [];
        StringBuilder sb = new();
        bool quoted = false;
        foreach (char c in line)
        {
            // A quote toggles quoting and is itself dropped, so quoted commas stay inside one
            // field.
            if (c == '"')
                quoted = !quoted;
            else if (c == ',' && !quoted)
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else sb.Append(c);
        }
        // The last field is added after the loop, so a trailing comma yields an empty final field
        // and an empty line yields one field.
        fields.Add(sb.ToString());
        return fields;
    }

    private static bool TryNum(string s, out double v)
        => double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private static DateTime? TryDate(string s)
        => DateTime.TryParseExact(s?.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;
}
