using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Wrf.Core;

/// <summary>
/// Follows one grid cell through a run of WRF history files and produces a <see cref="WrfSiteSeries"/> — the
/// per-hour state and derived weather-file quantities that <see cref="WrfWeatherFactory"/> then packs into a
/// weather product. Everything here is pure computation on an already-opened run: no file writing, no
/// environment checks.
///
/// - No hard-coded hour cap: a run is however many frames it is (<see cref="WrfSiteSeries.Count"/>).
/// - Required variables are checked on every frame, with a clear error.
/// - The solar decomposition and cloud-cover method are selected by enums, decided once from the first frame.
/// </summary>
public static class WrfSiteExtractor
{
    /// <summary>The variables this pipeline cannot produce a usable weather file without. Everything else
    /// (<c>PBLH</c>, <c>UST</c>, <c>GLW</c>, <c>HGT</c>, <c>SINALPHA</c>/<c>COSALPHA</c>, <c>CLDFRA</c>, <c>SWDDNI</c>/<c>SWDDIF</c>)
    /// degrades gracefully to NaN/fallback instead of failing.</summary>
    public static readonly IReadOnlyList<string> RequiredVariables =
        ["T2", "Q2", "PSFC", "U10", "V10", "SWDOWN", "XLAT", "XLONG"];

    /// <summary>
    /// Reads each frame of <paramref name="run"/> at the grid cell closest to
    /// <paramref name="site"/>, deriving every requested weather-file quantity. Frames are read sequentially.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="site"/> is outside the run's domain.</exception>
    /// <exception cref="InvalidOperationException">a required variable is missing from a frame.</exception>
    public static WrfSiteSeries Extract(
        WrfRun run, LonLat site,
        SolarSplitMethod splitMethod = SolarSplitMethod.Erbs,
        CloudCoverMethod cloudCoverMethod = CloudCoverMethod.ClearnessIndex)
    {
        // This rejects an empty run up front. Otherwise cell would remain null and the series
        // constructor would get no records.
        if (run.Count == 0) throw new ArgumentException("The run has no frames.", nameof(run));

        var records = new List<WrfSiteRecord>(run.Count);
        WrfSiteCell? cell = null;
        var effectiveSplitMethod = splitMethod;
        var effectiveCloudMethod = cloudCoverMethod;

        foreach (var frame in run.Frames)
        {
            // Each frame is disposed before the next is opened, so only one file is held open at a
            // time.
            using var file = frame.Open();

            if (cell == null)
            {
                // The domain and the method fallbacks are decided once, from the first frame, and hold for
                // the whole run — a WRF run's grid never moves.
                var grid = WrfGrid.From(file);
                // Snapping a point outside the domain to an edge cell would quietly give weather
                // for a different place, so it throws instead.
                if (!grid.Contains(site))
                {
                    var (min, max) = grid.Extent();
                    throw new ArgumentOutOfRangeException(
                        nameof(site), site, $"The site is outside the WRF domain, which spans " +
                        $"{min.Lon:F3}..{max.Lon:F3} E, {min.Lat:F3}..{max.Lat:F3} N. Re-run WRF with a domain that covers it.");
                }
                cell = grid.NearestCell(site);

                // The fallback is decided on the first frame only. A later frame without SWDDNI or
                // SWDDIF would fail inside ReadFrame when it reads them.
                if (splitMethod == SolarSplitMethod.WrfDiagnostics && (!file.Has("SWDDNI") || !file.Has("SWDDIF")))
                    effectiveSplitMethod = SolarSplitMethod.Erbs;
                if (cloudCoverMethod == CloudCoverMethod.CloudFraction && !file.Has("CLDFRA"))
                    effectiveCloudMethod = CloudCoverMethod.ClearnessIndex;
            }

            // Checked on every frame, since a trimmed file anywhere in the run must stop the
            // extraction.
            var missing = RequiredVariables.Where(v => !file.Has(v)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException(
                    $"{Path.GetFileName(frame.Path)} is missing {string.Join(", ", missing)}. " +
                    "These are standard wrfout fields; the file may be a met_em or a trimmed copy.");

            // cell is set on the first pass, so .Value cannot throw here.
            records.Add(ReadFrame(file, frame.TimeUtc, cell.Value, effectiveSplitMethod));
        }

        // Runs after all frames are read because FillNight carries values across the whole series.
        // With CloudFraction nothing is assigned here and sky cover stays 0.
        ApplyCloudCover(records, effectiveCloudMethod);
        return new WrfSiteSeries(site, cell!.Value, effectiveSplitMethod, effectiveCloudMethod, records);
    }

    private static void ApplyCloudCover(IReadOnlyList<WrfSiteRecord> records, CloudCoverMethod method)
    {
        // Only ClearnessIndex is computed here. With CloudFraction the records keep their default
        // sky cover of 0.
        if (method != CloudCoverMethod.ClearnessIndex) return;

        // Hours at night or with low sun get null from FromClearnessIndex, because Haurwitz gives
        // 20 W/m2 or less.
        var clearCloudy = records.Select(r => CloudCover.FromClearnessIndex(
            r.GlobalHorizontalWm2, CloudCover.HaurwitzClearSky(r.SolarAltitudeDegrees))).ToList();
        // Indices line up one-to-one with records, which is what the assignment loop relies on.
        var filled = CloudCover.FillNight(clearCloudy);
        for (var i = 0; i < records.Count; i++) records[i].TotalSkyCoverFraction = filled[i];
    }

    private static WrfSiteRecord ReadFrame(WrfFile file, DateTime timeUtc, WrfSiteCell cell, SolarSplitMethod splitMethod)
    {
        var y = cell.Y;
        var x = cell.X;

        var dryBulbKelvin = file.ReadField2D("T2")[y, x];
        var mixingRatio = file.ReadField2D("Q2")[y, x];
        var pressurePa = file.ReadField2D("PSFC")[y, x];

        // T2 is in kelvin. Every derived humidity quantity expects °C.
        var dryBulbC = dryBulbKelvin - 273.15;
        var relativeHumidity = Psychrometrics.RelativeHumidityPercent(mixingRatio, pressurePa, dryBulbC);

        var uGrid = file.ReadField2D("U10")[y, x];
        var vGrid = file.ReadField2D("V10")[y, x];
        // With no rotation fields, the grid is taken as already aligned with north (sin 0, cos 1).
        var sinAlpha = file.TryReadField2D("SINALPHA", out var sinField) ? sinField[y, x] : 0;
        var cosAlpha = file.TryReadField2D("COSALPHA", out var cosField) ? cosField[y, x] : 1;
        var (eastward, northward) = Psychrometrics.ToEarthRelative(uGrid, vGrid, sinAlpha, cosAlpha);
        var (windSpeed, windDirection) = Psychrometrics.WindFromComponents(eastward, northward);

        var globalHorizontal = file.ReadField2D("SWDOWN")[y, x];
        // Sun position is computed at the snapped cell centre, so it matches the coordinates
        // written into the weather file.
        var solar = SolarDecomposition.SolarPosition(timeUtc, cell.Center);

        double directNormal, diffuseHorizontal;
        switch (splitMethod)
        {
            // This is reached only if the first frame had both fields. It reads them on every
            // frame without checking.
            case SolarSplitMethod.WrfDiagnostics:
                directNormal = file.ReadField2D("SWDDNI")[y, x];
                diffuseHorizontal = file.ReadField2D("SWDDIF")[y, x];
                break;
            case SolarSplitMethod.AllDiffuse:
                directNormal = 0;
                diffuseHorizontal = globalHorizontal;
                break;
            default:
                (directNormal, diffuseHorizontal) = SolarDecomposition.Erbs(
                    globalHorizontal, solar.AltitudeDegrees, timeUtc.DayOfYear);
                break;
        }

        return new WrfSiteRecord
        {
            TimeUtc = timeUtc,
            DryBulbC = dryBulbC,
            RelativeHumidityPercent = relativeHumidity,
            MixingRatioKgPerKg = mixingRatio,
            PressurePa = pressurePa,
            DewPointC = Psychrometrics.DewPointC(dryBulbC, relativeHumidity),
            WindSpeedMetresPerSecond = windSpeed,
            WindDirectionDegrees = windDirection,
            GlobalHorizontalWm2 = globalHorizontal,
            DirectNormalWm2 = directNormal,
            DiffuseHorizontalWm2 = diffuseHorizontal,
            LongwaveDownWm2 = file.TryReadField2D("GLW", out var glw) ? glw[y, x] : double.NaN,
            SolarAltitudeDegrees = solar.AltitudeDegrees,
            SolarAzimuthDegrees = solar.AzimuthDegrees,
            BoundaryLayerHeightM = file.TryReadField2D("PBLH", out var pblh) ? pblh[y, x] : double.NaN,
            FrictionVelocityMetresPerSecond = file.TryReadField2D("UST", out var ust) ? ust[y, x] : double.NaN,
            TerrainHeightM = file.TryReadField2D("HGT", out var hgt) ? hgt[y, x] : double.NaN,
        };
    }
}
