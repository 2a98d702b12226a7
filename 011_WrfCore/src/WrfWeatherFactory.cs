using System;
using System.Collections.Generic;
using System.Linq;
using GalsaNex;

namespace Wrf.Core;

/// <summary>The outcome of packing a <see cref="WrfSiteSeries"/> into a <see cref="Weather"/>.</summary>
public sealed class WrfWeatherResult
{
    internal WrfWeatherResult(
        Weather weather, int startIndex, int filledHours, int skippedHours, double utcOffsetHours, WrfSiteSeries series)
    {
        Weather = weather;
        StartIndex = startIndex;
        FilledHours = filledHours;
        SkippedHours = skippedHours;
        UtcOffsetHours = utcOffsetHours;
        Series = series;
    }

    /// <summary>The year-long weather product.</summary>
    public Weather Weather { get; }

    /// <summary>Zero-based index of the first filled hour of the year.</summary>
    public int StartIndex { get; }

    /// <summary>1-based.</summary>
    public int StartHourOfYear => StartIndex + 1;

    public int FilledHours { get; }
    public int SkippedHours { get; }

    /// <summary>Hours east of UTC the caller asked for (or derived, from longitude/15 when unspecified);
    /// negative west of UTC.</summary>
    public double UtcOffsetHours { get; }

    public WrfSiteSeries Series { get; }

    public override string ToString() =>
        $"HOY {StartHourOfYear}..{StartHourOfYear + FilledHours - 1} (UTC{UtcOffsetHours:+0.#;-0.#;+0})";
}

/// <summary>
/// Builds the native <see cref="Weather"/> product from a <see cref="WrfSiteSeries"/>.
/// </summary>
public static class WrfWeatherFactory
{
    /// <summary>Hours in a non-leap year.</summary>
    public const int HoursPerYear = 8760;

    /// <summary>
    /// Packs <paramref name="series"/> into an 8760-length <see cref="Weather"/> at hour-of-year slots
    /// given by each record's <c>TimeUtc</c> shifted by <paramref name="utcOffsetHours"/>.
    ///
    /// When unspecified, the offset falls back to longitude / 15° rounded to whole hours. Hours that fall
    /// outside the year, or on February 29, are skipped and counted.
    /// </summary>
    public static WrfWeatherResult Build(WrfSiteSeries series, double? utcOffsetHours = null)
    {
        if (series == null) throw new ArgumentNullException(nameof(series));
        if (series.Count == 0) throw new ArgumentException("The series has no records.", nameof(series));

        // Longitude divided by 15 and rounded. For example, −122.4° gives −8.16, which rounds to
        // −8 hours.
        var offset = utcOffsetHours ?? Math.Round(series.Cell.Center.Lon / 15);
        var weather = NewWeather(series, offset);

        var indices = new List<int>(series.Count);
        int skipped = 0;
        foreach (var record in series.Records)
        {
            // The hour slots are in local standard time. A UTC frame at 00Z with offset −8 lands
            // on the previous day at 16:00.
            var local = record.TimeUtc.AddHours(offset);
            int idx = HourOfYearIndex(local);
            // HourOfYearIndex never goes past 8759. −1, which is February 29, is the only skip,
            // and any year's timestamps map into the same 8760 slots.
            if (idx < 0 || idx >= HoursPerYear) { skipped++; continue; } // outside the year
            Fill(weather, idx, record, local);
            // Two records mapping to the same slot overwrite each other but are both counted as
            // filled.
            indices.Add(idx);
        }

        if (indices.Count == 0)
            throw new InvalidOperationException(
                "No WRF hour mapped into the 8760-hour year. Check the run's dates.");

        // StartIndex is the lowest slot filled, not the slot of the first record.
        return new WrfWeatherResult(weather, indices.Min(), indices.Count, skipped, offset, series);
    }

    private static Weather NewWeather(WrfSiteSeries series, double offset)
    {
        var weather = new Weather();
        weather.Latitude = series.Cell.Center.Lat;
        weather.Longitude = series.Cell.Center.Lon;
        weather.TimeZone = offset;
        weather.Location = $"WRF {series.Cell.Center.Lat:F3}N {series.Cell.Center.Lon:F3}E";

        // Hours with no WRF record stay NaN, so a consumer can tell them apart from real zeros.
        weather.DryBulbTemp = Filled(double.NaN);
        weather.DewPointTemp = Filled(double.NaN);
        weather.RelativeHumidity = Filled(double.NaN);
        weather.AbsoluteHumidity = Filled(double.NaN);
        weather.Pressure = Filled(double.NaN);
        weather.WindSpeed = Filled(double.NaN);
        // Unfilled direction slots are 0, not NaN, because the array holds int.
        weather.WindDirection = new int[HoursPerYear];
        weather.DirectNormalRadiation = Filled(double.NaN);
        weather.DiffuseHorizontalRadiation = Filled(double.NaN);
        weather.GHorRadiation = Filled(double.NaN);
        weather.HorRadiation = Filled(double.NaN);
        weather.NormalRadiation = Filled(double.NaN);
        weather.SkyRadiation = Filled(double.NaN);
        weather.TotalSkyCover = Filled(double.NaN);
        weather.OpaqSkyCover = Filled(double.NaN);

        weather.Year = new int[HoursPerYear];
        weather.Month = new int[HoursPerYear];
        weather.Day = new int[HoursPerYear];
        weather.Hour = new int[HoursPerYear];
        weather.Minute = new int[HoursPerYear];

        // The solar lists are appended to, not assigned. They assume a new Weather starts with
        // empty lists.
        weather.SolarElevation.AddRange(Enumerable.Repeat(0d, HoursPerYear));
        weather.SolarAzi.AddRange(Enumerable.Repeat(0d, HoursPerYear));

        return weather;
    }

    private static void Fill(Weather weather, int index, WrfSiteRecord record, DateTime local)
    {
        weather.DryBulbTemp[index] = record.DryBulbC;
        weather.DewPointTemp[index] = record.DewPointC;
        weather.RelativeHumidity[index] = record.RelativeHumidityPercent;
        weather.AbsoluteHumidity[index] = Psychrometrics.AbsoluteHumidityAsWeatherDefinesIt(record.DryBulbC, record.RelativeHumidityPercent);
        weather.Pressure[index] = record.PressurePa;
        weather.WindSpeed[index] = record.WindSpeedMetresPerSecond;
        weather.WindDirection[index] = (int)Math.Round(record.WindDirectionDegrees);

        weather.DirectNormalRadiation[index] = record.DirectNormalWm2;
        weather.DiffuseHorizontalRadiation[index] = record.DiffuseHorizontalWm2;
        weather.GHorRadiation[index] = record.GlobalHorizontalWm2;
        weather.HorRadiation[index] = record.GlobalHorizontalWm2;
        weather.NormalRadiation[index] = record.DirectNormalWm2;

        // Missing longwave becomes 0 rather than NaN in the sky radiation column.
        weather.SkyRadiation[index] = double.IsNaN(record.LongwaveDownWm2) ? 0 : record.LongwaveDownWm2;

        // Sky cover in tenths.
        weather.TotalSkyCover[index] = record.TotalSkyCoverFraction * 10;
        // Opaque cover is set equal to total cover, since only one cloud estimate is available.
        weather.OpaqSkyCover[index] = record.TotalSkyCoverFraction * 10;

        weather.Year[index] = local.Year;
        weather.Month[index] = local.Month;
        weather.Day[index] = local.Day;
        weather.Hour[index] = local.Hour;
        weather.Minute[index] = local.Minute;

        // Solar elevation is clamped at the horizon, and the azimuth is zero while the sun is down.
        weather.SolarElevation[index] = Math.Max(0, record.SolarAltitudeDegrees);
        // Azimuth is only written while the sun is above the horizon, matching the clamped
        // elevation.
        weather.SolarAzi[index] = record.SolarAltitudeDegrees > 0 ? record.SolarAzimuthDegrees : 0;
    }

    /// <summary>
    /// Maps a local-time timestamp to its slot in the 8760-hour year: February 29 has no
    /// slot (returns <c>-1</c>), and every other day past February in a leap year shifts back by one day's
    /// worth of hours to account for the skipped 29th.
    /// </summary>
    public static int HourOfYearIndex(DateTime local)
    {
        // February 29 has no slot in the 8760-hour year, so its 24 hours are dropped.
        if (local.Month == 2 && local.Day == 29) return -1;
        var dayOfYear = local.DayOfYear;
        // For example, 1 March of a leap year has DayOfYear 61, and 60 after the shift, which
        // gives index 1416, the same as in a common year.
        if (System.DateTime.IsLeapYear(local.Year) && local.Month > 2) dayOfYear -= 1;
        return (dayOfYear - 1) * 24 + local.Hour;
    }

    private static double[] Filled(double value)
    {
        var result = new double[HoursPerYear];
        Array.Fill(result, value);
        return result;
    }
}
