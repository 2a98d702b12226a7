using System;
using System.Collections.Generic;

namespace Wrf.Core;

/// <summary>How much of the horizontal solar radiation is direct.</summary>
public enum SolarSplitMethod
{
    /// <summary>WRF's own beam/diffuse diagnostics, <c>SWDDNI</c> and <c>SWDDIF</c>, when the radiation scheme
    /// wrote them. Not every run carries both.
    /// <see cref="WrfSiteExtractor.Extract"/> falls back to <see cref="Erbs"/> when either is absent.</summary>
    WrfDiagnostics,

    /// <summary>Erbs' correlation on the hourly clearness index <c>SWDOWN / (I_sc * E0 * sin(altitude))</c>.
    /// Works from horizontal irradiance alone.</summary>
    Erbs,

    /// <summary>Treats all of <c>SWDOWN</c> as diffuse (<c>BEAM = 0</c>).</summary>
    AllDiffuse,
}

/// <summary>How total sky cover is derived for the weather file.</summary>
public enum CloudCoverMethod
{
    /// <summary>
    /// Cloud fraction from WRF's <c>CLDFRA</c>. <c>Extract</c> falls back to <see cref="ClearnessIndex"/> when
    /// the variable is absent.
    /// </summary>
    CloudFraction,

    /// <summary>
    /// Solar-only, from <c>SWDOWN</c> against clear-sky irradiance. Hours without a usable clear-sky value, the
    /// nights among them, are filled by <see cref="CloudCover.FillNight"/>.
    /// </summary>
    ClearnessIndex,
}

/// <summary>One WRF grid cell followed through a frame series: the raw state plus every derived quantity a
/// surface weather file needs. SI units throughout, to match the WRF output itself.</summary>
public sealed class WrfSiteRecord
{
    /// <summary>The valid time of the hour, in UTC (<c>DateTimeKind.Utc</c>).</summary>
    public required DateTime TimeUtc { get; init; }

    /// <summary>2 m air temperature (WRF <c>T2</c>).</summary>
    public required double DryBulbC { get; init; }

    /// <summary>Relative humidity **over water**, percent; see
    /// <see cref="Psychrometrics.RelativeHumidityPercent"/>.</summary>
    public required double RelativeHumidityPercent { get; init; }

    /// <summary>2 m water-vapour mixing ratio (WRF <c>Q2</c>), kg/kg.</summary>
    public required double MixingRatioKgPerKg { get; init; }

    /// <summary>Surface pressure (WRF <c>PSFC</c>), Pa.</summary>
    public required double PressurePa { get; init; }

    /// <summary>Dew point at screen level, degrees Celsius.</summary>
    public required double DewPointC { get; init; }

    /// <summary>10 m wind speed, m/s (earth-relative — see <see cref="Psychrometrics.WindFromComponents"/>).</summary>
    public required double WindSpeedMetresPerSecond { get; init; }

    /// <summary>10 m wind meteorological direction: degrees clockwise from north, the direction the wind blows
    /// **from**.</summary>
    public required double WindDirectionDegrees { get; init; }

    /// <summary>Downwelling shortwave at the surface (WRF <c>SWDOWN</c>), W/m2 — horizontal, not direct-normal.</summary>
    public required double GlobalHorizontalWm2 { get; init; }

    /// <summary>Direct normal irradiance, W/m2: WRF <c>SWDDNI</c>, or whatever the decomposition produced.</summary>
    public required double DirectNormalWm2 { get; init; }

    /// <summary>Diffuse horizontal irradiance, W/m2: WRF <c>SWDDIF</c>, or the decomposition's residual.</summary>
    public required double DiffuseHorizontalWm2 { get; init; }

    /// <summary>Downwelling longwave (WRF <c>GLW</c>), W/m2. NaN if the run didn't write it.</summary>
    public required double LongwaveDownWm2 { get; init; }

    /// <summary>Solar altitude above the horizon, degrees, from <see cref="SolarDecomposition.SolarPosition"/>.</summary>
    public required double SolarAltitudeDegrees { get; init; }

    /// <summary>Solar azimuth, degrees clockwise from north.</summary>
    public required double SolarAzimuthDegrees { get; init; }

    /// <summary>Planetary boundary layer height (WRF <c>PBLH</c>), m. NaN if the scheme didn't write it.</summary>
    public required double BoundaryLayerHeightM { get; init; }

    /// <summary>Friction velocity (WRF <c>UST</c>), m/s. NaN if the scheme didn't write it.</summary>
    public required double FrictionVelocityMetresPerSecond { get; init; }

    /// <summary>Model terrain height (WRF <c>HGT</c>), m. NaN if the run didn't write it.</summary>
    public required double TerrainHeightM { get; init; }

    /// <summary>Total sky cover, fraction [0, 1], set by <see cref="WrfSiteExtractor.Extract"/>.</summary>
    public double TotalSkyCoverFraction { get; internal set; }

    /// <summary>
    /// Used only for logging; it shows the UTC time with a Z suffix and leaves out radiation other
    /// than GHI.
    /// </summary>
    public override string ToString() =>
        $"{TimeUtc:yyyy-MM-dd HH:mm}Z  {DryBulbC:F1} degC  {RelativeHumidityPercent:F0} %  {WindSpeedMetresPerSecond:F1} m/s from {WindDirectionDegrees:F0} deg  " +
        $"GHI {GlobalHorizontalWm2:F0} W/m2";
}

/// <summary>The outcome of <see cref="WrfSiteExtractor.Extract"/>: one grid cell followed through a run.</summary>
public sealed class WrfSiteSeries
{
    /// <summary>
    /// Only Extract builds a series, so every series holds at least one record and StartUtc and
    /// EndUtc never index an empty list.
    /// </summary>
    internal WrfSiteSeries(
        LonLat requestedSite,
        WrfSiteCell cell,
        SolarSplitMethod splitMethod,
        CloudCoverMethod cloudCoverMethod,
        IReadOnlyList<WrfSiteRecord> records)
    {
        // The list is kept as passed, not copied. Extract hands over its own list and keeps no
        // reference to it afterwards.
        RequestedSite = requestedSite;
        Cell = cell;
        SplitMethod = splitMethod;
        CloudCoverMethod = cloudCoverMethod;
        Records = records;
    }

    /// <summary>The coordinate the caller asked for — not the snapped grid-cell centre, which is <see cref="Cell"/>.Center.</summary>
    public LonLat RequestedSite { get; }

    /// <summary>
    /// The snapped grid cell whose values every record holds; its Center, not RequestedSite, is
    /// used for sun position and for the weather file's coordinates.
    /// </summary>
    public WrfSiteCell Cell { get; }

    /// <summary>The decomposition actually used — if <see cref="SolarSplitMethod.WrfDiagnostics"/> was requested
    /// but the run has no <c>SWDDNI</c>/<c>SWDDIF</c>, <c>Extract</c> falls back to
    /// <see cref="SolarSplitMethod.Erbs"/> and reports that here, silently, rather than throwing.</summary>
    public SolarSplitMethod SplitMethod { get; }

    /// <summary>
    /// The sky-cover method actually used. It becomes ClearnessIndex when CloudFraction was asked
    /// for and the first frame has no CLDFRA.
    /// </summary>
    public CloudCoverMethod CloudCoverMethod { get; }

    /// <summary>One record per <c>WrfRun</c> frame, in the run's own order.</summary>
    public IReadOnlyList<WrfSiteRecord> Records { get; }

    /// <summary>
    /// Count is always at least one for a series built by Extract, which rejects a run with no
    /// frames.
    /// </summary>
    public int Count => Records.Count;
    /// <summary>
    /// Records keep the run's frame order, so StartUtc and EndUtc are the first and last frames,
    /// not the earliest and latest times, if that order is not chronological.
    /// </summary>
    public DateTime StartUtc => Records[0].TimeUtc;
    public DateTime EndUtc => Records[^1].TimeUtc;

    public override string ToString() =>
        $"{Count} hours at {Cell.Center} ({Cell.DistanceMetres:F0} m from the site), " +
        $"{StartUtc:yyyy-MM-dd HH:mm}-{EndUtc:HH:mm} UTC, {SplitMethod} split";
}
