using System;
using System.Collections.Generic;
using System.Linq;

namespace Wrf.Core;

/// <summary>One GFS input file to fetch for WPS: where it lives and the hour it is valid for.</summary>
public sealed class WrfMetFile
{
    internal WrfMetFile(string url, string fileName, DateTime validTimeUtc, int forecastHour)
    {
        Url = url;
        FileName = fileName;
        ValidTimeUtc = validTimeUtc;
        ForecastHour = forecastHour;
    }

    public string Url { get; }
    public string FileName { get; }
    public DateTime ValidTimeUtc { get; }
    public int ForecastHour { get; }

    public override string ToString() => $"{FileName} valid {ValidTimeUtc:yyyy-MM-dd HH:mm}Z";
}

/// <summary>
/// Plans the operational GFS files on NOMADS that cover a time window, and explains when a window can't be
/// served from there. Builds addresses only; it does not download anything.
/// </summary>
public static class NomadsGfsClient
{
    /// <summary>Where the files are served. The setting GALREDOR_NOMADS_URL points it elsewhere.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("GALREDOR_NOMADS_URL") is { Length: > 0 } url
            ? url.TrimEnd('/') + "/"
            : "https://nomads.ncep.noaa.gov/pub/data/nccf/com/gfs/prod/";

    /// <summary>The WPS variable table that matches GFS GRIB2 files.</summary>
    public const string Vtable = "Vtable.GFS";

    /// <summary>The hours (UTC) at which a GFS cycle starts.</summary>
    public static IReadOnlyList<int> Cycles { get; } = new[] { 0, 6, 12, 18 };

    /// <summary>How long NOMADS keeps operational GFS output.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(10);

    /// <summary>How long a cycle takes to finish posting its files.</summary>
    public static readonly TimeSpan CycleLatency = TimeSpan.FromHours(5);

    /// <summary>
    /// Lists the forecast files from the latest cycle at or before <paramref name="startUtc"/> that cover the
    /// window every <paramref name="intervalHours"/> hours.
    /// </summary>
    public static IReadOnlyList<WrfMetFile> Plan(
        DateTime startUtc, DateTime endUtc, int intervalHours = 6, string resolution = "0p25")
    {
        if (endUtc < startUtc) throw new ArgumentException("The window ends before it starts.", nameof(endUtc));
        if (intervalHours <= 0)
            throw new ArgumentOutOfRangeException(nameof(intervalHours), intervalHours, "Must be positive.");

        var cycle = LatestCycleAtOrBefore(startUtc);
        var files = new List<WrfMetFile>();
        // The end is rounded up so a window ending partway between files still gets a file at or
        // after endUtc.
        var lastHour = (int)Math.Ceiling((endUtc - cycle).TotalHours);
        // The start is rounded down and then steps by intervalHours from there. Hours are counted
        // from the cycle, not aligned to multiples of the interval.
        for (var hour = (int)Math.Floor((startUtc - cycle).TotalHours); hour <= lastHour; hour += intervalHours)
        {
            // Hours are never negative in practice, since the cycle is at or before startUtc.
            if (hour < 0) continue;
            var validTime = cycle.AddHours(hour);
            var name = $"gfs.t{cycle.Hour:00}z.pgrb2.{resolution}.f{hour:000}";
            var url = $"{BaseUrl}gfs.{cycle:yyyyMMdd}/{cycle.Hour:00}/atmos/{name}";
            // The local file name carries the cycle date and hour because NOMADS names repeat
            // across days.
            files.Add(new WrfMetFile(url, $"gfs.{cycle:yyyyMMdd}{cycle.Hour:00}.{name}", validTime, hour));
        }

        if (files.Count == 0)
            throw new InvalidOperationException("The window produced no GFS files — check the start and end times.");

        return files;
    }

    /// <summary>The start of the latest GFS cycle at or before <paramref name="utc"/>.</summary>
    public static DateTime LatestCycleAtOrBefore(DateTime utc)
        => utc.Date.AddHours(Cycles.Where(c => c <= utc.Hour).Max());

    /// <summary>
    /// Why a window starting at <paramref name="startUtc"/> can't be served from NOMADS at
    /// <paramref name="nowUtc"/>, or null if it can.
    /// </summary>
    public static string? WindowUnavailable(DateTime startUtc, DateTime nowUtc)
    {
        var age = nowUtc - startUtc;
        // Retention is measured from the window start. Later files in the window could still be
        // younger.
        if (age > Retention)
            return $"NOMADS keeps only about {Retention.TotalDays:0} days of operational GFS, and {startUtc:yyyy-MM-dd} is {age.TotalDays:0} days ago. Use the NCAR RDA archive " +
                   "for historical dates — it needs a free account.";

        // This compares only the start, so an end date more than 16 days ahead is not caught.
        if (startUtc > nowUtc.AddDays(16))
            return "GFS forecasts run 16 days ahead; that start date is beyond the forecast range.";

        var cycle = LatestCycleAtOrBefore(startUtc);
        // A cycle less than CycleLatency old may still be posting. A start up to six hours after
        // the cycle can fall here.
        if (nowUtc - cycle < CycleLatency)
            return $"The {cycle:HH}z cycle of {cycle:yyyy-MM-dd} started {(nowUtc - cycle).TotalHours:0.#} h ago and takes about {CycleLatency.TotalHours:0} h to finish posting. Its files may not all be on " +
                   "NOMADS yet — wait, or start from the previous cycle.";

        return null;
    }
}
