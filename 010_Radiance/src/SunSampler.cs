using GalsaNex;

namespace Radiance;

/// <summary>
/// Samples the sun's arc over a time window and returns the directions worth tracing. The solar
/// math itself lives in <see cref="SolarGeometry.calcSolarPosition"/> — this class only decides
/// when to sample and what to throw away (night hours, sub-horizon "twilight"), and hands back
/// <see cref="SunSample"/>s rather than bare vectors.
/// </summary>
public static class SunSampler
{
    /// <summary>Valid values of <c>timestep</c> — how many samples per hour. 60 is one a minute.</summary>
    public static readonly int[] ValidTimesteps = [1, 2, 3, 4, 5, 6, 10, 12, 15, 20, 30, 60];
    public const int HoursPerYear = 8760;

    /// <summary>Epoch for an imported weather file's hour-of-year indexing.</summary>
    /// <remarks>
    /// Weather rows are stamped by hour-of-year index (0..8759), not by a real date. Those
    /// indices are converted back to a <c>DateTime</c> on a fixed reference year starting from
    /// Jan 1.
    /// </remarks>
    public static readonly DateTime WeatherHourZero = new(2001, 1, 1);

    /// <summary>
    /// The sun positions for every <paramref name="timestep"/>-th sample of every hour that the
    /// sun is up in <c>[from, to)</c> — i.e. the times the daylight analyses would otherwise test
    /// individually. Each comes back as the direction to the sun and how long that sample stands
    /// for (<paramref name="timestep"/> per hour).
    /// </summary>
    /// <param name="timestep">Samples per hour — one of <see cref="ValidTimesteps"/>.</param>
    /// <param name="northDegrees">Compass bearing of world +Y.</param>
    /// <param name="daylightSaving">
    /// <see cref="SolarGeometry.calcSolarPosition"/> works in Standard Time. Pass <c>true</c>
    /// when the inputs are read off a daylight-saving clock; one hour is then taken off each
    /// sample time before the sun is placed.
    /// </param>
    /// <param name="elevationCutoffDeg">Samples at or below this elevation are dropped.</param>
    public static IReadOnlyList<SunSample> Sample(
        double latitude,
        double longitude,
        double timeZone,
        DateTime from,
        DateTime to,
        int timestep,
        double northDegrees = 0.0,
        bool daylightSaving = false,
        double elevationCutoffDeg = 0.0)
    {
        // Only the bounds 1..60 are checked here, so a value outside ValidTimesteps such as 7 or
        // 45 is accepted; 7 gives a step of 1/7 hour and samples drift off whole minutes.
        if (timestep < 1)
            throw new ArgumentOutOfRangeException(nameof(timestep), "at least one sample per hour");
        if (timestep > 60)
            throw new ArgumentOutOfRangeException(nameof(timestep), "at most one sample per minute");

        // An empty or reversed window is rejected rather than returning an empty list.
        if (to <= from)
            throw new ArgumentException("'to' must be after 'from'", nameof(to));

        var geometry = new SolarGeometry();
        // Every kept sample carries this as its Hours, so a timestep of 4 gives 0.25 hours each
        // and TotalHours counts daylight in quarter hours.
        double hoursPerSample = 1.0 / timestep;
        var step = TimeSpan.FromHours(hoursPerSample);

        // Sample at the middle of each window, not at its edge, so every point is weighted by
        // the time it actually stands for.
        var offset = TimeSpan.FromHours(hoursPerSample / 2.0);

        var samples = new List<SunSample>();

        // The loop stops at the last step starting before 'to', so a partial final window is still
        // sampled at its middle even if that middle lies past 'to'.
        for (DateTime t = from; t < to; t += step)
        {
            DateTime middle = t + offset;

            // See the note on daylightSaving in the doc comment.
            DateTime standard = daylightSaving ? middle.AddHours(-1.0) : middle;

            (double azimuth, double elevation) = geometry.calcSolarPosition(
                latitude, longitude,
                standard.Year, standard.Month, standard.Day,
                standard.Hour, standard.Minute, standard.Second,
                timeZone);

            // Using <= means a cutoff of 0 also drops a sun exactly on the horizon.
            if (elevation <= elevationCutoffDeg)
                continue;

            SunVector vector = SolarGeometry.RotateForNorth(
                SolarGeometry.SunVectorFrom(elevation, azimuth), northDegrees);

            samples.Add(new SunSample(
                new Vec3(vector.X, vector.Y, vector.Z),
                hoursPerSample,
                middle, elevation, azimuth));
        }

        return samples;
    }

    /// <summary>
    /// The sun positions for the listed hours of an imported weather file for one site.
    /// <c>hoys</c> are hour-of-year indices (0..8759); <c>hoys == null or Count == 0</c> means
    /// the whole year. Out-of-range hours are dropped and counted in <paramref name="outOfRange"/>.
    /// </summary>
    public static List<SunSample> FromWeatherSite(
        double latitude, double longitude, double timeZone,
        IReadOnlyList<int>? hoys, int timestep, double northDegrees,
        out int outOfRange)
    {
        if (timestep < 1)
            throw new ArgumentOutOfRangeException(nameof(timestep), "at least one sample per hour");
        if (timestep > 60)
            throw new ArgumentOutOfRangeException(nameof(timestep), "at most one sample per minute");

        outOfRange = 0;
        // A null or empty list falls back to all 8760 hours; duplicate hours in the list are
        // sampled again, not merged.
        IEnumerable<int> range = hoys is { Count: > 0 } ? hoys : Enumerable.Range(0, HoursPerYear);
        var geometry = new SolarGeometry();
        double hoursPerSample = 1.0 / timestep;
        var samples = new List<SunSample>();
        foreach (int hoy in range)
        {
            // Out-of-range hours are skipped instead of thrown so one bad index does not lose the
            // rest of the list.
            if (hoy < 0 || hoy >= HoursPerYear)
            {
                outOfRange++;
                continue;
            }
            for (int s = 0; s < timestep; s++)
            {
                // Each hour is split into timestep equal parts sampled at their middles; hour 12
                // at timestep 4 gives 12:07:30, 12:22:30, 12:37:30 and 12:52:30 on the reference
                // year.
                DateTime when = WeatherHourZero.AddHours(hoy + (s + 0.5) * hoursPerSample);

                (double azimuth, double elevation) = geometry.calcSolarPosition(
                    latitude, longitude,
                    when.Year, when.Month, when.Day,
                    when.Hour, when.Minute, when.Second,
                    timeZone);
                // This path has no cutoff parameter and no daylight-saving shift; weather hours
                // are taken as standard time and only the horizon is used.
                if (elevation <= 0.0)
                    continue;

                SunVector vector = SolarGeometry.RotateForNorth(
                    SolarGeometry.SunVectorFrom(elevation, azimuth), northDegrees);

                samples.Add(new SunSample(
                    new Vec3(vector.X, vector.Y, vector.Z),
                    hoursPerSample,
                    when, elevation, azimuth));
            }
        }

        return samples;
    }

    /// <summary>
    /// The sun positions by replaying one site's hour-of-year period from an imported weather
    /// file. HOYs are clamped to 0..8759.
    /// </summary>
    public static List<SunSample> FromWeatherPeriod(
        double latitude, double longitude, double timeZone,
        int startHour, int endHour, int timestep, double northDegrees)
    {
        // endHour is exclusive, so startHour 0 and endHour 24 replay the first day's 24 hours.
        int start = Math.Max(0, startHour);
        int end = Math.Min(HoursPerYear, endHour);
        if (end <= start)
            return [];

        // The clamped range cannot hold out-of-range hours, so the count is discarded.
        return FromWeatherSite(latitude, longitude, timeZone,
            Enumerable.Range(start, end - start).ToList(),
            timestep, northDegrees, out _);
    }

    /// <summary>
    /// The sun positions at specific instants — for render poses or playback, where the
    /// <see cref="DateTime"/>s are already known. Instants at which the sun stands at or below
    /// <paramref name="elevationCutoffDeg"/> are dropped; each kept sample stands for
    /// <paramref name="hoursPerSample"/>.
    /// </summary>
    public static IReadOnlyList<SunSample> SampleAt(
        double latitude,
        double longitude,
        double timeZone,
        IEnumerable<DateTime> instants,
        double hoursPerSample = 1.0,
        double northDegrees = 0.0,
        bool daylightSaving = false,
        double elevationCutoffDeg = 0.0)
    {
        if (instants == null)
            throw new ArgumentNullException(nameof(instants));

        var geometry = new SolarGeometry();
        var samples = new List<SunSample>();
        foreach (DateTime when in instants)
        {
            // Unlike Sample, instants are used as given, with no half-step shift to a window
            // middle.
            DateTime standard = daylightSaving ? when.AddHours(-1.0) : when;

            (double azimuth, double elevation) = geometry.calcSolarPosition(
                latitude, longitude,
                standard.Year, standard.Month, standard.Day,
                standard.Hour, standard.Minute, standard.Second,
                timeZone);

            if (elevation <= elevationCutoffDeg)
                continue;

            SunVector vector = SolarGeometry.RotateForNorth(
                SolarGeometry.SunVectorFrom(elevation, azimuth), northDegrees);

            samples.Add(new SunSample(new Vec3(vector.X, vector.Y, vector.Z),
                hoursPerSample, when, elevation, azimuth));
        }
        return samples;
    }

    /// <summary>Total clock-time the set stands for, in hours.</summary>
    /// <remarks>
    /// Each sample stands for its own <see cref="SunSample.Hours"/>.
    /// </remarks>
    public static double TotalHours(IReadOnlyList<SunSample>? samples)
    {
        if (samples == null) return 0.0;
        double total = 0.0;
        for (int i = 0; i < samples.Count; i++)
            total += samples[i].Hours;
        return total;
    }
}
