/*
 * Checks the weather-side library against small fixtures that the tests build themselves: a
 * one-day EPW written by WriteEpw, a folder of renamed copies for the scanner, and a loopback HTTP
 * server for the Overpass client. xUnit creates a new instance for every test, so each test gets
 * its own temporary folder from the field initialiser and loses it in Dispose. The Overpass tests
 * pair LocalServer with Options, which points the client at that server, keeps its cache inside
 * the same folder and makes every wait an already-completed task. The wind-comfort tests go from
 * single speeds, through hourly series, to a Weibull climate.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace GalsaNex.Tests;

public sealed class WeatherTests : IDisposable
{
    /// <summary>
    /// Made once per test instance; Dispose removes it with everything the test wrote, the Overpass
    /// cache included.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("weather-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>An EPW of one day (21 June 2001) at London Heathrow: 8 header lines, 24 rows of 35 fields.</summary>
    private string WriteEpw(string name, double lat = 51.478, double lon = -0.461, double tz = 0)
    {
        var sb = new StringBuilder();
        // Invariant formatting keeps the decimal point a full stop under any current culture, so
        // 51.478 is never written as 51,478 and split into two fields.
        sb.AppendLine(FormattableString.Invariant($"LOCATION,London Heathrow,ENG,GBR,ISD-TMYx,037720,{lat},{lon},{tz},25.0"));
        foreach (var header in new[] { "DESIGN CONDITIONS,0", "TYPICAL/EXTREME PERIODS,0", "GROUND TEMPERATURES,0",
                     "HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0", "COMMENTS 1,test", "COMMENTS 2,test", "DATA PERIODS,1,1,Data,Sunday,6/21,6/21" })
            sb.AppendLine(header);
        // Each row ties some values to the hour, so a column read from the wrong field shows up:
        // dry bulb is 10 + 0.5·hour (16.5 at hour 13), wind direction is 180 + hour (193) and wind
        // speed is 0.5·hour (6.5). The constant fields are distinct numbers, such as pressure
        // 101300, horizontal infrared 330, global horizontal 400, direct normal 500 and opaque sky
        // cover 3.
        for (int hour = 1; hour <= 24; hour++)
            sb.AppendLine(FormattableString.Invariant(
                $"2001,6,21,{hour},60,A7A7,{10 + hour * 0.5},8.0,60,101300,1300,1360,330,400,500,120,40000,50000,15000,3000,{180 + hour},{hour * 0.5},5,3,20.0,77777,9,999999999,15,0.10,0,88,0.20,0.0,1.0"));
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    [Fact]
    public void EpwRowsAreReadColumnByColumnWithDerivedHumidity()
    {
        // Index 12 is the thirteenth row, hour 13, which is why the hour-dependent values below
        // are 16.5, 193 and 6.5.
        var w = new Weather(WriteEpw("a.epw"));

        Assert.Equal("London Heathrow", w.Location);
        Assert.Equal(51.478, w.Latitude);
        Assert.Equal(24, w.DryBulbTemp!.Length);
        Assert.Equal(16.5, w.DryBulbTemp[12]);                 // hour 13
        Assert.Equal(193, w.WindDirection![12]);
        Assert.Equal(6.5, w.WindSpeed![12]);
        Assert.Equal(101300, w.Pressure![0]);
        Assert.Equal(400, w.GHorRadiation![0]);
        Assert.Equal(500, w.DirectNormalRadiation![0]);
        Assert.Equal(330, w.SkyRadiation![0]);
        Assert.Equal(3, w.OpaqSkyCover![0]);
        // The timestamp joins year, month and day with dots and adds the EPW hour as the file
        // writes it, 13 rather than 12.
        Assert.Equal("2001.6.21 13", w.Timestamp![12]);
        Assert.Equal(60, w.Minute![0]);
        Assert.Equal("999999999", w.PresentWeatherCodes![0]);
        Assert.Equal(1.0, w.LiquidPrecipitationQuantity![0]);
        // The ratio is not a column of the file; it must equal what MoistAir derives from the
        // row's dry bulb and relative humidity, to twelve decimals.
        Assert.Equal(MoistAir.HumidityRatio(16.5, 60), w.HumidityRatio![12], 12);
        // Vapour density at 16.5 °C and 60 % is about 8.5 g/m3.
        Assert.InRange(w.AbsoluteHumidity![12], 0.0080, 0.0090);
    }

    [Fact]
    public void SolarPositionFollowsSiteDateAndSampleInstant()
    {
        string path = WriteEpw("sun.epw");
        // IntervalEnd places each sun position at the close of its hour, so index 11, the row for
        // hour 12, is the sun at 12:00.
        var end = new Weather(path, SolarSampleAt.IntervalEnd);
        // Hour 12 ending at 12:00 GMT on the solstice, minutes before solar noon: the sun stands near
        // due south at 90 − 51.48 + 23.44 degrees.
        Assert.InRange(end.SolarElevation[11], 61.6, 62.3);
        // Due south reads 180 here and the morning sun reads 60 to 100 below, so azimuth counts
        // from north through east.
        Assert.InRange(end.SolarAzi[11], 177, 183);
        // Night hours are 0 for both angles.
        Assert.Equal(0, end.SolarElevation[0]);
        Assert.Equal(0, end.SolarAzi[0]);
        // Morning: the hour's midpoint (06:30) has the sun lower than its end (07:00), in the east.
        var mid = new Weather(path);
        Assert.Equal(SolarSampleAt.IntervalMidpoint, mid.SampleAt);
        // Index 6 is the row for hour 7, so the two samples are 06:30 and 07:00 on a rising sun.
        Assert.True(mid.SolarElevation[6] < end.SolarElevation[6]);
        Assert.InRange(end.SolarAzi[6], 60, 100);

        // The same clock in a site twelve time zones east is the other side of the day.
        var far = new Weather(WriteEpw("far.epw", lat: -33.946, lon: 151.173, tz: 10), SolarSampleAt.IntervalEnd);
        Assert.InRange(far.SolarElevation[11], 30, 34);          // Sydney's winter noon: 90 − 33.9 − 23.4
        // Near noon the azimuth sits on either side of the 0/360 seam; the window takes values
        // just below 360, and 360.1 lets 360 itself pass.
        Assert.InRange(far.SolarAzi[11], 355, 360.1);             // due north, near 0/360
    }

    [Fact]
    public void PreflightRefusesAShortYear()
    {
        // The fixture has 24 hourly rows and the refusal quotes that count; the summary still
        // opens with the LOCATION name, so the header is read even when the data is refused.
        var verdict = EpwPreflight.Check(WriteEpw("short.epw"));
        Assert.False(verdict.CanRun);
        Assert.Contains(verdict.Errors, e => e.Contains("24 hourly records"));
        Assert.StartsWith("London Heathrow", verdict.Summary);
    }

    [Fact]
    public void ScannedFolderMarksMorphOutputsByScenarioAndPeriod()
    {
        string morph = Path.Combine(_dir, "morph");
        Directory.CreateDirectory(morph);
        // WriteEpw writes into the test folder; moving the files into a subfolder means the scan
        // sees exactly these two names.
        File.Move(WriteEpw("GBR_London_Ensemble_ssp245_2050.epw"), Path.Combine(morph, "GBR_London_Ensemble_ssp245_2050.epw"));
        File.Move(WriteEpw("GBR_London_TMYx.epw"), Path.Combine(morph, "GBR_London_TMYx.epw"));

        // Scan takes a list of folders and returns the entries it recognised together with a count
        // of the files it passed over; zero means both names were parsed.
        var (entries, skipped) = LocalEpwScanner.Scan(new[] { morph });

        Assert.Equal(0, skipped);
        // Scenario and year in the name make this entry Morphed; the dataset joins scenario, year
        // and the lower-cased ensemble word, and the provider names the scenario.
        var future = Assert.Single(entries, e => e.Source == ClimateSource.Morphed);
        Assert.Equal("ssp245_2050_ensemble", future.Dataset);
        Assert.Equal("Morph Weather ssp245 Ensemble", future.Provider);
        Assert.Equal("2050", future.PeriodOfRecord);
        // A name without a scenario stays Local, and its dataset is the trailing TMYx.
        var present = Assert.Single(entries, e => e.Source == ClimateSource.Local);
        Assert.Equal("TMYx", present.Dataset);
    }

    [Fact]
    public void KMeansSeparatesTwoGroupsAndNamesAMemberAsCentroid()
    {
        // Ten points in two runs of five, 0, 0.1 … 0.4 and 10, 10.1 … 10.4, read back below
        // through X.
        var points = Enumerable.Range(0, 10)
            .Select(i => new KMpt(i, (i < 5 ? 0 : 10) + i % 5 * 0.1, 0, 0)).ToArray();

        var result = KMeans.Cluster(points, 2, 100, null, 3, 7);

        // The sizes are sorted so the assertion does not depend on which group the clustering
        // numbers first.
        Assert.Equal(new[] { 5, 5 }, result.Clusters.Select(c => c.Length).OrderBy(n => n));
        for (int c = 0; c < 2; c++)
        {
            // Every point of a cluster lies on the same side of 5, so no cluster mixes the two
            // runs.
            Assert.Single(result.Clusters[c].Select(p => p.X < 5).Distinct());
            // Centroids holds indices into points, and the point at each index must be a member of
            // the cluster it stands for.
            Assert.Contains(points[result.Centroids[c]], result.Clusters[c]);
        }
        // Each point sits at most 0.2 from its group mean.
        Assert.InRange(result.TotalDistance, 0.0, 1.3);
    }

    [Fact]
    public void JenksBreaksStartEachNaturalClass()
    {
        // Sorted, the input is 1 2 3 | 10 11 12 | 20 21 22, and each break is the smallest value
        // of its class; leading with 22 shows that the input is sorted before it is split.
        Assert.Equal(new[] { 1.0, 10, 20 },
            JenksFisher.CreateJenksFisherBreaksArray(new double[] { 22, 1, 2, 3, 10, 11, 12, 20, 21 }, 3));
        // No more distinct values than classes: every distinct value is a break.
        Assert.Equal(new[] { 1.0, 2 }, JenksFisher.CreateJenksFisherBreaksArray(new double[] { 2, 1, 1 }, 5));
    }

    /// <summary>
    /// Each case runs a single speed against the LDDC table; 2 and 3 m/s straddle the boundary
    /// between A and B.
    /// </summary>
    [Theory]
    [InlineData(2.0, "A")]
    [InlineData(3.0, "B")]
    [InlineData(9.0, "E")]    // above the 8 m/s exceedance row
    [InlineData(16.0, "S")]   // the last exceedance row that holds wins
    public void OneSpeedFallsInTheClassOfItsThresholds(double speed, string letter) =>
        Assert.Equal(letter, WindComfort.Classify(WindComfort.Thresholds(WindComfortMetric.LawsonLDDC), speed).ClassLetter);

    [Fact]
    public void WorstSeasonKeepsTheWindiestSeasonsClass()
    {
        var winter = AnnualPeriods.HourIndices(AnnualPeriod.Winter);     // 2160 hours; 5 % is 108
        // Builds a year at 1 m/s and raises the first n winter hours to 3 m/s, so only winter can
        // ever exceed the 2.5 m/s row.
        float[] Series(int windyWinterHours)
        {
            var s = Enumerable.Repeat(1f, 8760).ToArray();
            foreach (int h in winter.Take(windyWinterHours)) s[h] = 3f;
            return s;
        }
        // 0, 100, 120 and all 2160 windy hours are 0 %, 4.6 %, 5.6 % and 100 % of winter; the 5 %
        // limit falls between 100 and 120.
        var mean = new[] { Series(0), Series(100), Series(120), Series(2160) };
        // Gusts are 1.5 times the mean: 1.5 m/s in calm hours and 4.5 m/s in windy ones.
        var gust = mean.Select(m => m.Select(u => u * 1.5f).ToArray()).ToArray();

        var classes = WindComfortAssessment.ClassifyAll(WindComfortCriteria.FromMetric(WindComfortMetric.CityOfLondon),
            mean, gust, 3.5, null, out string note);

        // Frequent sitting (< 2.5 m/s) holds while fewer than 5 % of the winter hours exceed it.
        Assert.Equal(new[] { "A", "A", "B", "B" }, classes.Select(c => c!.Value.ClassLetter));
        // The note records that the worst season decided the classes; over the whole year, 120
        // hours would be only 1.4 % of 8760.
        Assert.Contains("worst season", note);
    }

    [Fact]
    public void OverpassRepliesAreJudgedEmptyAndDated()
    {
        // Only a JSON reply with an empty elements array counts as empty, so a busy page in HTML
        // is not taken for a query with no results.
        Assert.True(OverpassClient.IsEmptyResult("{\"version\":0.6,\"elements\":[]}"));
        Assert.False(OverpassClient.IsEmptyResult("{\"elements\":[{\"type\":\"node\",\"id\":1}]}"));
        Assert.False(OverpassClient.IsEmptyResult("<html>busy</html>"));

        // The data date comes from osm3s.timestamp_osm_base as UTC; a reply without that field
        // gives null.
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero),
            OverpassClient.TryReadDataTimestamp("{\"osm3s\":{\"timestamp_osm_base\":\"2024-05-01T12:00:00Z\"},\"elements\":[]}"));
        Assert.Null(OverpassClient.TryReadDataTimestamp("{\"elements\":[]}"));
    }

    [Fact]
    public async Task OverpassFetchesFromTheEndpointThenAnswersFromTheCache()
    {
        // The handler runs on the server's background task, hence the interlocked count.
        int hits = 0;
        using var server = LocalServer(out string url, body =>
        {
            Interlocked.Increment(ref hits);
            // Only a body carrying a data= field gets the one-way reply; anything else is answered
            // with an empty body.
            return (200, body.Contains("data=") ? "{\"osm3s\":{\"timestamp_osm_base\":\"2024-05-01T12:00:00Z\"},\"elements\":[{\"type\":\"way\",\"id\":5}]}" : "");
        });
        var client = new OverpassClient(Options(url));

        var first = await client.FetchAsync("[out:json];way(1,2,3,4);out;");
        // The query text is the same, so the second call is answered from the cache folder set in
        // Options.
        var second = await client.FetchAsync("[out:json];way(1,2,3,4);out;");

        Assert.Equal(OverpassSource.Network, first.Source);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero), first.OsmDataUtc);
        Assert.Equal(OverpassSource.Cache, second.Source);
        Assert.Equal(first.Json, second.Json);
        // A single hit proves that the cached answer made no second request.
        Assert.Equal(1, hits);
    }

    [Fact]
    public async Task OverpassGivesUpAfterTheAttemptBudget()
    {
        int hits = 0;
        // Every request is answered with 504.
        using var server = LocalServer(out string url, _ => { Interlocked.Increment(ref hits); return (504, "busy"); });
        var client = new OverpassClient(Options(url));

        var ex = await Assert.ThrowsAsync<OverpassException>(() => client.FetchAsync("[out:json];node;out;"));

        // Options sets no attempt count, so the two attempts are the client's own budget, and each
        // one reached the server; the notes keep the status of the failed replies.
        Assert.Equal(2, ex.Attempts);
        Assert.Equal(2, hits);
        Assert.Contains(ex.Notes, n => n.Contains("HTTP 504"));
    }

    [Fact]
    public void BundledClimateIndexReadsBack()
    {
        // The index is loaded from the assembly, and Find looks a station up by its full
        // file-style key.
        var index = ClimateIndexResource.Load();
        var heathrow = index.Find("GBR_ENG_London.Heathrow.AP.037720_TMYx.2009-2023");
        Assert.NotNull(heathrow);
        Assert.Equal(51.478, heathrow!.Latitude, 3);
        // The header's count must match the index's count, so no row is lost or added in loading.
        Assert.Equal(index.Count, ClimateIndexResource.Header!.Count);
    }

    /// <summary>
    /// A single endpoint sends every retry back to the same server, and a zero interval with a
    /// delay that completes at once lets the tests run without waiting.
    /// </summary>
    private OverpassOptions Options(string url) => new()
    {
        Endpoints = new[] { url },
        CacheDirectory = Path.Combine(_dir, "cache"),
        MinRequestInterval = TimeSpan.Zero,
        DelayAsync = static (_, _) => Task.CompletedTask,
    };

    /// <summary>An HTTP server on 127.0.0.1 answering every request with <paramref name="answer"/> of its body.</summary>
    private static HttpListener LocalServer(out string url, Func<string, (int Status, string Body)> answer)
    {
        // Binding port 0 lets the operating system pick a free port; the probe stops at once so
        // that HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = $"http://127.0.0.1:{port}/api/interpreter";
        var listener = new HttpListener();
        // An HttpListener prefix must end with a slash; the interpreter path in url falls under
        // it.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop runs until the test's using disposes the listener; GetContextAsync then throws
        // and the loop returns.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                // The whole request body is read before answering, so answer can match on its
                // text.
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var (status, text) = answer(body);
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and ends that request.
                context.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public async Task CsvWithAUtcTimeColumnReadsItsSpeedColumn()
    {
        string path = Path.Combine(_dir, "station.csv");
        // The header names carry units in parentheses, and the first column holds ISO UTC times.
        File.WriteAllText(path, "utc,wind_speed_10m (m/s),wind_direction_10m (deg)\n"
            + "2023-01-01T00:00:00Z,4.5,270\n2023-01-01T01:00:00Z,5.5,280\n");

        // Files is an existing collection, and the initialiser adds the path to it.
        var record = await WindRecordFetcher.FetchAsync(new WindRecordRequest { Source = WindRecordSource.Csv, Files = { path } });

        Assert.Equal(new[] { 4.5f, 5.5f }, record.Speed);
        Assert.Equal(new[] { 270f, 280f }, record.Direction);
    }

    [Fact]
    public void GemLegAndWalkingFastRowDecideTheProbeClass()
    {
        // 100 hours, so City of London takes one plain pass: mean 1 m/s, but GEM = gust/1.85 = 3 m/s.
        var city = WindComfortCriteria.FromMetric(WindComfortMetric.CityOfLondon);
        // The GEM leg gives 5.55 / 1.85 = 3.0 m/s, above the 2.5 m/s row, while the mean alone
        // would stay in A.
        float[] mean = Enumerable.Repeat(1f, 100).ToArray(), gust = Enumerable.Repeat(5.55f, 100).ToArray();
        var classes = WindComfortAssessment.ClassifyAll(city, [mean], [gust], 3.5, null, out _);
        Assert.Equal("B", classes[0]!.Value.ClassLetter);
        // The overload of Classify that takes lists of speeds gives the same letter as the
        // assessment path.
        Assert.Equal("B", WindComfort.Classify(city.Thresholds, mean.Select(u => (double)u).ToList(),
            gust.Select(g => (double)g).ToList()).ClassLetter);

        // Lawson General: 3 % of hours above 5.3 m/s, none above 7.6 m/s, is Walking Fast.
        var walking = Enumerable.Repeat(1f, 100).ToArray();
        // Three of the 100 hours are at 6 m/s: 3 % above 5.3 and none above 7.6.
        walking[0] = walking[1] = walking[2] = 6f;
        Assert.Equal("D", WindComfort.ClassifyAll(WindComfortMetric.LawsonGeneral, [walking])[0]!.Value.ClassLetter);
    }

    // One sector all year round, Weibull c = 2 and k = 2, so P(V > u) = e^-(u/2)^2.
    static WindClimate OneSectorClimate() => new()
    {
        SectorCount = 1,
        Periods = [new WindClimatePeriod { Period = AnnualPeriod.Year,
            Sectors = [new WindClimateSector { Direction = 0, Probability = 1, WeibullC = 2, WeibullK = 2 }] }],
    };

    [Fact]
    public void ClimateClassTestsTheMeanLegOnTheMean()
    {
        var climate = OneSectorClimate();
        // One direction with a ratio of 1.0, so the probe mean equals the reference wind.
        var ratios = new WindSpeedRatios([0.0], new double[,] { { 1.0 } }, 10, 0.5);
        var result = WindClimateComfort.ClassifyAll(WindComfort.Thresholds(WindComfortMetric.CityOfLondon),
            climate, AnnualPeriod.Year, ratios, gustFactor: 1.5);
        // The mean exceeds 2.5 m/s for e^-1.5625 = 21 % of hours and 4 m/s for e^-4 = 1.8 %: Occasional Sitting.
        Assert.Equal(Math.Exp(-1.5625), result.Exceedance[0, 0], 9);
        Assert.Equal("B", result.Categories[0]!.Value.ClassLetter);
    }

    [Fact]
    public void ClimateGustRowTestsTheGustRatioOrGustFactor()
    {
        var climate = OneSectorClimate();
        // A one-row table: Unsafe when the gust exceeds 4 m/s.
        WindComfortThreshold[] table = [new(1, 4.0, 0.0, "Unsafe", "S", ComfortOperator.Greater, SpeedReference.Gust, isSafety: true)];
        // Gust = mean 1.0 x factor 2: the gust exceeds 4 m/s when the reference exceeds 2 m/s, e^-1.
        var byFactor = WindClimateComfort.ClassifyAll(table, climate, AnnualPeriod.Year,
            new WindSpeedRatios([0.0], new double[,] { { 1.0 } }, 10, 0.5), gustFactor: 2.0);
        Assert.Equal(Math.Exp(-1), byFactor.Exceedance[0, 0], 9);
        // A gust ratio of 4 stands as it is (no factor): the reference need only exceed 1 m/s, e^-0.25.
        var byRatio = WindClimateComfort.ClassifyAll(table, climate, AnnualPeriod.Year,
            new WindSpeedRatios([0.0], new double[,] { { 1.0 } }, 10, 0.5, new double[,] { { 4.0 } }), gustFactor: 2.0);
        // The reference must exceed 4 / 4 = 1 m/s, and (1/2)^2 = 0.25.
        Assert.Equal(Math.Exp(-0.25), byRatio.Exceedance[0, 0], 9);
    }
}
