using System;

namespace Wrf.Core;

/// <summary>
/// Solar position and Erbs' diffuse/direct decomposition, computed here so a weather file needs no external
/// wrapper.
/// </summary>
public static class SolarDecomposition
{
    /// <summary>Solar constant, W/m2.</summary>
    public const double SolarConstant = 1367.0;

    /// <summary>
    /// Splits total horizontal irradiance into direct normal (beam) and diffuse horizontal
    /// (day-of-year dependent clearness index Kd), using Erbs' correlation:
    /// <code>
    ///     DFFS = GHI * (1 - 0.09 * Kd)    if Kd &lt;= 0.22
    ///          = GHI * (0.9511 - 0.1604 * Kd + 4.388 * Kd^2 - 16.638 * Kd^3 + 12.336 * Kd^4)
    ///                                    if 0.22 &lt; Kd &lt;= 0.8
    ///          = GHI * 0.165             if Kd &gt; 0.8
    ///     DIR  = (GHI - DFFS) / sin(SOLALT)    if SOLALT &gt; 2 degrees, else 0
    /// </code>
    /// </summary>
    public static (double DirectNormal, double DiffuseHorizontal) Erbs(
        double globalHorizontal, double solarAltitudeDegrees, int dayOfYear)
    {
        // Below 2° of altitude sin(alt) is under 0.035, and dividing by it would blow up DNI. All
        // the irradiance is treated as diffuse, and a negative GHI becomes 0.
        if (globalHorizontal <= 0 || solarAltitudeDegrees <= 2)
            return (0, Math.Max(0, globalHorizontal));

        var sinAlt = Math.Sin(solarAltitudeDegrees * Math.PI / 180);
        var extraterrestrial = SolarConstant * EarthSunDistanceFactor(dayOfYear) * sinAlt;
        // This guards the kd division; with altitude above 2° it should not trigger.
        if (extraterrestrial <= 1e-6) return (0, globalHorizontal);

        // For example GHI 500 W/m2 at 30° altitude near day 1 gives extraterrestrial ≈
        // 1367·1.033·0.5 ≈ 706, so kd ≈ 0.71.
        var kd = globalHorizontal / extraterrestrial;
        double diffuse;
        // The variable holds the diffuse fraction, not W/m2. It is multiplied by GHI below.
        if (kd <= 0.22) diffuse = 1 - 0.09 * kd;
        else if (kd <= 0.8) diffuse = 0.9511 - 0.1604 * kd + 4.388 * Math.Pow(kd, 2)
                                      - 16.638 * Math.Pow(kd, 3) + 12.336 * Math.Pow(kd, 4);
        else diffuse = 0.165;

        // The quartic can leave [0, 1] near its band edges. Clamping keeps DHI between 0 and GHI.
        diffuse = Math.Clamp(diffuse, 0, 1);
        var diffuseHorizontal = globalHorizontal * diffuse;
        var direct = (globalHorizontal - diffuseHorizontal) / sinAlt;

        // Direct can never exceed the extraterrestrial beam. Hand the excess back to diffuse so
        // the two outputs still sum to the original GHI.
        var extraterrestrialDirect = SolarConstant * EarthSunDistanceFactor(dayOfYear);
        // Capping DNI at the top-of-atmosphere beam and then recomputing diffuse keeps
        // DNI·sin(alt) + DHI = GHI.
        if (direct > extraterrestrialDirect)
        {
            direct = extraterrestrialDirect;
            diffuseHorizontal = Math.Max(0, globalHorizontal - direct * sinAlt);
        }

        return (direct, diffuseHorizontal);
    }

    /// <summary>Earth–sun distance correction, 1 + 0.033·cos(2π·d/365).</summary>
    public static double EarthSunDistanceFactor(int dayOfYear)
        => 1.0 + 0.033 * Math.Cos(2 * Math.PI * dayOfYear / 365.0);

    /// <summary>
    /// Solar altitude and azimuth at a site and UTC time, NOAA form: geometric mean anomaly/longitude/obliquity,
    /// eccentricity, equation of time, declination, hour angle and zenith.
    /// </summary>
    /// <returns>
    /// Altitude (degrees above the horizon, negative at night — deliberately NOT clamped) and azimuth
    /// (degrees clockwise from **north**).
    /// </returns>
    public static (double AltitudeDegrees, double AzimuthDegrees) SolarPosition(DateTime utc, LonLat site)
    {
        // C#'s % keeps the sign of the dividend, so Mod adds the modulus back to bring negative
        // results into [0, modulus).
        static double Mod360(double value) => Mod(value, 360);
        static double Mod(double value, double modulus)
        {
            var result = value % modulus;
            return result < 0 ? result + modulus : result;
        }

        // Julian centuries since J2000.0 (JD 2451545.0). Every orbital term below is a polynomial
        // in this value.
        var julianCentury = (ToJulianDay(utc) - 2451545.0) / 36525;
        var geomMeanLongSun = Mod360(280.46646 + julianCentury * (36000.76983 + julianCentury * 0.0003032));
        var geomMeanAnomaly = 357.52911 + julianCentury * (35999.05029 - 0.0001537 * julianCentury);
        var eccentEarthOrbit = 0.016708634 - julianCentury * (0.000042037 + 0.0000001267 * julianCentury);
        var sunEqCtr = Math.Sin(geomMeanAnomaly * Math.PI / 180) * (1.914602 - julianCentury * (0.004817 + 0.000014 * julianCentury))
                       + Math.Sin(2 * geomMeanAnomaly * Math.PI / 180) * (0.019993 - 0.000101 * julianCentury)
                       + Math.Sin(3 * geomMeanAnomaly * Math.PI / 180) * 0.000289;
        var sunTrueLong = geomMeanLongSun + sunEqCtr;
        var omega = 125.04 - 1934.136 * julianCentury;
        var sunAppLong = sunTrueLong - 0.00569 - 0.00478 * Math.Sin(omega * Math.PI / 180);
        var meanObliqElig = 23 + (26 + ((21.448 - julianCentury * (46.815 + julianCentury * (0.00059 - julianCentury * 0.001813)))) / 60) / 60;
        var oblCorr = meanObliqElig + 0.00256 * Math.Cos(omega * Math.PI / 180);
        var sunDec = Math.Asin(Math.Sin(oblCorr * Math.PI / 180) * Math.Sin(sunAppLong * Math.PI / 180)) * 180 / Math.PI;
        var varY = Math.Tan(oblCorr / 2 * Math.PI / 180) * Math.Tan(oblCorr / 2 * Math.PI / 180);
        // The constant is 4·180/π, which turns radians of equation of time into minutes.
        var eqtime = 229.18311805232929 * (varY * Math.Sin(2 * geomMeanLongSun * Math.PI / 180)
                                           - 2 * eccentEarthOrbit * Math.Sin(geomMeanAnomaly * Math.PI / 180)
                                           + 4 * eccentEarthOrbit * varY * Math.Sin(geomMeanAnomaly * Math.PI / 180) * Math.Cos(2 * geomMeanLongSun * Math.PI / 180)
                                           - 0.5 * varY * varY * Math.Sin(4 * geomMeanLongSun * Math.PI / 180)
                                           - 1.25 * eccentEarthOrbit * eccentEarthOrbit * Math.Sin(2 * geomMeanAnomaly * Math.PI / 180));
        // The longitude adds 4 minutes per degree east. Mod keeps true solar time in [0, 1440)
        // minutes.
        var trueSolarTime = Mod(utc.TimeOfDay.TotalMinutes + eqtime + 4 * site.Lon, 1440);
        // trueSolarTime is never negative after Mod, so this yields hourAngle = tst/4 − 180, with
        // solar noon at 0. The first branch never runs.
        var hourAngle = trueSolarTime / 4 < 0 ? trueSolarTime / 4 + 180 : trueSolarTime / 4 - 180;
        var latRad = site.Lat * Math.PI / 180;
        var decRad = sunDec * Math.PI / 180;
        var cosZenith = Math.Sin(latRad) * Math.Sin(decRad) + Math.Cos(latRad) * Math.Cos(decRad) * Math.Cos(hourAngle * Math.PI / 180);
        // Rounding can push cosZenith slightly outside [−1, 1], and Acos would then return NaN.
        cosZenith = Math.Clamp(cosZenith, -1, 1);
        var zenith = Math.Acos(cosZenith) * 180 / Math.PI;
        double azimuth = 0;
        var denominator = Math.Cos(latRad) * Math.Sin(zenith * Math.PI / 180);
        // At the poles, or with the sun at the zenith, the azimuth is undefined and stays 0.
        if (Math.Abs(denominator) > 1e-9)
        {
            azimuth = Math.Acos(Math.Clamp((Math.Sin(latRad) * cosZenith - Math.Sin(decRad)) / denominator, -1, 1)) * 180 / Math.PI;
            // Morning hours (hourAngle ≤ 0) mirror the angle to the east side. Both branches end
            // up measured clockwise from north.
            azimuth = hourAngle > 0 ? Mod360(azimuth + 180) : Mod360(540 - azimuth);
        }

        return (90 - zenith, azimuth);
    }

    /// <summary>
    /// Meeus's Gregorian Julian-day formula. It treats the DateTime as UTC whatever its Kind is.
    /// </summary>
    private static double ToJulianDay(DateTime utc)
    {
        var year = utc.Year;
        var month = utc.Month;
        var day = utc.Day + utc.TimeOfDay.TotalDays;
        // January and February count as months 13 and 14 of the previous year, so the leap day
        // falls at the end of the counted year.
        if (month <= 2) { year -= 1; month += 12; }
        var a = Math.Floor(year / 100.0);
        var b = 2 - a + Math.Floor(a / 4.0);
        return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
    }
}
