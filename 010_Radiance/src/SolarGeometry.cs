using GalsaNex;

namespace Radiance;

/// <summary>
/// Sun position at a site and clock time (NOAA solar position equations, standard time), the
/// direction vector it gives, and the hour-of-year calendar the annual solvers index by.
/// Azimuth is measured clockwise from north; world +Y is north until <see cref="RotateForNorth"/>
/// turns it.
/// </summary>
public sealed class SolarGeometry
{
    static readonly int[] DaysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

    /// <summary>
    /// Solar azimuth (degrees clockwise from north) and elevation (degrees, negative below the
    /// horizon) at a site for a clock time in the zone <paramref name="timeZone"/> (hours east of
    /// UTC). <paramref name="daylightSavingHours"/> is taken off the clock first.
    /// </summary>
    public (double Azimuth, double Elevation) calcSolarPosition(
        double latitude, double longitude, int year, int month, int day,
        int hour, int minute, int second, double timeZone, double daylightSavingHours = 0)
    {
        month = Math.Clamp(month, 1, 12);
        int y = year >= 1 && year <= 9998 ? year : 2001;
        day = Math.Clamp(day, 1, DateTime.DaysInMonth(y, month));
        var utc = new DateTime(y, month, day).AddHours(hour).AddMinutes(minute).AddSeconds(second)
            .AddHours(-timeZone - daylightSavingHours);

        var (elevation, azimuth) = Weather.SunAt(latitude, longitude, utc);
        return (azimuth, elevation);
    }

    /// <summary>
    /// Hour of a 365-day year (0..8759) to its month (0-based, 0..11), day of month (1-based) and
    /// hour of day (0..23).
    /// </summary>
    public void HourOfYear_To_MDH(int hourOfYear, ref int month, ref int day, ref int hour)
    {
        int h = Math.Clamp(hourOfYear, 0, 8759);
        int dayOfYear = h / 24;
        hour = h % 24;
        int m = 0;
        while (dayOfYear >= DaysInMonth[m]) { dayOfYear -= DaysInMonth[m]; m++; }
        month = m;
        day = dayOfYear + 1;
    }

    /// <summary>
    /// One sun direction per month and hour of day (slot month * 24 + hour, 288 slots): the mean
    /// direction of that month's hours whose sun stands above <paramref name="minElevationDeg"/>.
    /// Slots with no such hour are <see cref="SunVector.Zero"/>.
    /// </summary>
    public SunVector[] GetMonthlyRepresentativeSunVectors(
        IReadOnlyList<double> elevation, IReadOnlyList<double> azimuth, double minElevationDeg)
    {
        var sum = new double[12 * 24 * 3];
        int mon = 0, day = 0, hr = 0;
        int hours = Math.Min(Math.Min(elevation.Count, azimuth.Count), 8760);
        for (int i = 0; i < hours; i++)
        {
            if (elevation[i] <= minElevationDeg) continue;
            HourOfYear_To_MDH(i, ref mon, ref day, ref hr);
            var v = SunVectorFrom(elevation[i], azimuth[i]);
            int s = (mon * 24 + hr) * 3;
            sum[s] += v.X; sum[s + 1] += v.Y; sum[s + 2] += v.Z;
        }
        var slots = new SunVector[12 * 24];
        for (int k = 0; k < slots.Length; k++)
        {
            double x = sum[k * 3], y = sum[k * 3 + 1], z = sum[k * 3 + 2];
            double len = Math.Sqrt(x * x + y * y + z * z);
            slots[k] = len > 0 ? new SunVector(x / len, y / len, z / len) : SunVector.Zero;
        }
        return slots;
    }

    /// <summary>Unit vector towards the sun; +Y is north, +X east, +Z up.</summary>
    public static SunVector SunVectorFrom(double elevationDeg, double azimuthDeg)
    {
        double el = elevationDeg * Math.PI / 180, az = azimuthDeg * Math.PI / 180;
        return new SunVector(Math.Cos(el) * Math.Sin(az), Math.Cos(el) * Math.Cos(az), Math.Sin(el));
    }

    /// <summary>
    /// Turns a direction given with north on +Y into the model, whose true north lies
    /// <paramref name="northDegrees"/> counter-clockwise from +Y.
    /// </summary>
    public static SunVector RotateForNorth(SunVector v, double northDegrees)
    {
        if (northDegrees == 0) return v;
        double a = northDegrees * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        return new SunVector(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
    }
}
