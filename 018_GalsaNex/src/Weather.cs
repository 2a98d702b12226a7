using System.Globalization;

namespace GalsaNex;

/// <summary>
/// One weather year read from an EPW (EnergyPlus weather) file: the header's site, every hourly
/// column of the record, and the series derived from them (absolute humidity, humidity ratio, and
/// the sun's elevation and azimuth at the instant <see cref="SampleAt"/> picks in each hour).
/// The hourly arrays are aligned index for index, the 0th element being the first row of the file.
/// </summary>
public class Weather
{
    /// <summary>An EPW has eight header lines before its hourly rows.</summary>
    public const int HeaderLines = 8;

    public string? epwFilePath { get; set; }
    public string? Location { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>Hours from GMT, east positive.</summary>
    public double TimeZone { get; set; }

    /// <summary>Where in each hour the solar position was sampled.</summary>
    public SolarSampleAt SampleAt { get; set; } = SolarSampling.Default;

    public int[]? Year { get; set; }
    public int[]? Month { get; set; }
    public int[]? Day { get; set; }
    /// <summary>1..24, the hour ending at it, as the EPW writes it.</summary>
    public int[]? Hour { get; set; }
    public int[]? Minute { get; set; }
    public string[]? Timestamp { get; set; }
    public string[]? DataSourceFlags { get; set; }

    public double[]? DryBulbTemp { get; set; }
    public double[]? DewPointTemp { get; set; }
    public double[]? RelativeHumidity { get; set; }
    public double[]? Pressure { get; set; }
    /// <summary>Extraterrestrial horizontal radiation (Wh/m2).</summary>
    public double[]? HorRadiation { get; set; }
    /// <summary>Extraterrestrial direct normal radiation (Wh/m2).</summary>
    public double[]? NormalRadiation { get; set; }
    /// <summary>Horizontal infrared radiation intensity from the sky (Wh/m2).</summary>
    public double[]? SkyRadiation { get; set; }
    /// <summary>Global horizontal radiation (Wh/m2).</summary>
    public double[]? GHorRadiation { get; set; }
    public double[]? DirectNormalRadiation { get; set; }
    public double[]? DiffuseHorizontalRadiation { get; set; }
    public double[]? GlobalHorizontalIlluminance { get; set; }
    public double[]? DirectNormalIlluminance { get; set; }
    public double[]? DiffuseHorizontalIlluminance { get; set; }
    public double[]? ZenithLuminance { get; set; }
    public int[]? WindDirection { get; set; }
    public double[]? WindSpeed { get; set; }
    public double[]? TotalSkyCover { get; set; }
    public double[]? OpaqSkyCover { get; set; }
    public double[]? Visibility { get; set; }
    public double[]? CeilingHeight { get; set; }
    public int[]? PresentWeatherObservation { get; set; }
    public string[]? PresentWeatherCodes { get; set; }
    public double[]? PrecipitableWater { get; set; }
    public double[]? AerosolOpticalDepth { get; set; }
    public double[]? SnowDepth { get; set; }
    public double[]? DaysSinceLastSnowfall { get; set; }
    public double[]? Albedo { get; set; }
    public double[]? LiquidPrecipitationDepth { get; set; }
    public double[]? LiquidPrecipitationQuantity { get; set; }

    /// <summary>Vapour density (kg/m3), derived from dry bulb and relative humidity.</summary>
    public double[]? AbsoluteHumidity { get; set; }
    /// <summary>kg water per kg dry air at standard pressure, derived from dry bulb and relative humidity.</summary>
    public double[]? HumidityRatio { get; set; }

    /// <summary>Degrees above the horizon; 0 while the sun is down.</summary>
    public List<double> SolarElevation { get; } = new();
    /// <summary>Degrees clockwise from north; 0 while the sun is down.</summary>
    public List<double> SolarAzi { get; } = new();

    /// <summary>An empty record for a producer that fills the series itself.</summary>
    public Weather()
    {
    }

    public Weather(string path) : this(path, SolarSampling.Default)
    {
    }

    public Weather(string path, SolarSampleAt sampleAt)
    {
        epwFilePath = path;
        SampleAt = sampleAt;
        var lines = File.ReadAllLines(path);
        if (lines.Length == 0 || !lines[0].StartsWith("LOCATION", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("The file does not start with an EPW LOCATION header.");

        var location = lines[0].Split(',');
        Location = Field(location, 1).Trim();
        Latitude = Number(location, 6);
        Longitude = Number(location, 7);
        TimeZone = Number(location, 8);

        var rows = lines.Skip(HeaderLines).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Split(',')).ToArray();
        int n = rows.Length;
        Year = new int[n]; Month = new int[n]; Day = new int[n]; Hour = new int[n]; Minute = new int[n];
        Timestamp = new string[n]; DataSourceFlags = new string[n];
        DryBulbTemp = new double[n]; DewPointTemp = new double[n]; RelativeHumidity = new double[n]; Pressure = new double[n];
        HorRadiation = new double[n]; NormalRadiation = new double[n]; SkyRadiation = new double[n];
        GHorRadiation = new double[n]; DirectNormalRadiation = new double[n]; DiffuseHorizontalRadiation = new double[n];
        GlobalHorizontalIlluminance = new double[n]; DirectNormalIlluminance = new double[n];
        DiffuseHorizontalIlluminance = new double[n]; ZenithLuminance = new double[n];
        WindDirection = new int[n]; WindSpeed = new double[n]; TotalSkyCover = new double[n]; OpaqSkyCover = new double[n];
        Visibility = new double[n]; CeilingHeight = new double[n];
        PresentWeatherObservation = new int[n]; PresentWeatherCodes = new string[n];
        PrecipitableWater = new double[n]; AerosolOpticalDepth = new double[n]; SnowDepth = new double[n];
        DaysSinceLastSnowfall = new double[n]; Albedo = new double[n];
        LiquidPrecipitationDepth = new double[n]; LiquidPrecipitationQuantity = new double[n];
        AbsoluteHumidity = new double[n]; HumidityRatio = new double[n];

        for (int i = 0; i < n; i++)
        {
            var f = rows[i];
            if (f.Length < 22)
                throw new FormatException($"EPW row {HeaderLines + i + 1} has {f.Length} fields; an hourly row has 35.");
            Year[i] = Integer(f, 0); Month[i] = Integer(f, 1); Day[i] = Integer(f, 2);
            Hour[i] = Integer(f, 3); Minute[i] = Integer(f, 4);
            Timestamp[i] = $"{f[0].Trim()}.{f[1].Trim()}.{f[2].Trim()} {f[3].Trim()}";
            DataSourceFlags[i] = Field(f, 5);
            DryBulbTemp[i] = Number(f, 6);
            DewPointTemp[i] = Number(f, 7);
            RelativeHumidity[i] = Number(f, 8);
            Pressure[i] = Number(f, 9);
            HorRadiation[i] = Number(f, 10);
            NormalRadiation[i] = Number(f, 11);
            SkyRadiation[i] = Number(f, 12);
            GHorRadiation[i] = Number(f, 13);
            DirectNormalRadiation[i] = Number(f, 14);
            DiffuseHorizontalRadiation[i] = Number(f, 15);
            GlobalHorizontalIlluminance[i] = Number(f, 16);
            DirectNormalIlluminance[i] = Number(f, 17);
            DiffuseHorizontalIlluminance[i] = Number(f, 18);
            ZenithLuminance[i] = Number(f, 19);
            WindDirection[i] = Integer(f, 20);
            WindSpeed[i] = Number(f, 21);
            TotalSkyCover[i] = Number(f, 22);
            OpaqSkyCover[i] = Number(f, 23);
            Visibility[i] = Number(f, 24);
            CeilingHeight[i] = Number(f, 25);
            PresentWeatherObservation[i] = Integer(f, 26);
            PresentWeatherCodes[i] = Field(f, 27).Trim().Trim('\'');
            PrecipitableWater[i] = Number(f, 28);
            AerosolOpticalDepth[i] = Number(f, 29);
            SnowDepth[i] = Number(f, 30);
            DaysSinceLastSnowfall[i] = Number(f, 31);
            Albedo[i] = Number(f, 32);
            LiquidPrecipitationDepth[i] = Number(f, 33);
            LiquidPrecipitationQuantity[i] = Number(f, 34);

            AbsoluteHumidity[i] = AbsoluteHumidityOf(DryBulbTemp[i], RelativeHumidity[i]);
            HumidityRatio[i] = MoistAir.HumidityRatio(DryBulbTemp[i], RelativeHumidity[i]);

            var (elevation, azimuth) = SolarPosition(Year[i], Month[i], Day[i], Hour[i]);
            SolarElevation.Add(elevation > 0 ? elevation : 0);
            SolarAzi.Add(elevation > 0 ? azimuth : 0);
        }
    }

    /// <summary>
    /// Vapour density (kg/m3): Magnus vapour pressure over water (hPa) times 2.1674 over the
    /// temperature in kelvin, divided by 10.
    /// </summary>
    static double AbsoluteHumidityOf(double temperatureC, double relativeHumidityPercent)
    {
        var vapourPressure = 6.112 * Math.Exp(17.67 * temperatureC / (temperatureC + 243.5)) * relativeHumidityPercent / 100;
        return vapourPressure * 2.1674 / (273.15 + temperatureC) / 10;
    }

    /// <summary>
    /// Solar elevation (degrees, negative below the horizon) and azimuth (degrees clockwise from
    /// north) at the site for the instant of the EPW hour that <see cref="SampleAt"/> picks, in the
    /// file's standard time (NOAA solar position equations).
    /// </summary>
    (double Elevation, double Azimuth) SolarPosition(int year, int month, int day, int epwHour)
    {
        month = Math.Clamp(month, 1, 12);
        // A typical year mixes source years; a stamp the year cannot hold (29 February) is placed
        // in a leap year, which moves the sun by nothing that matters.
        int y = year >= 1 && year <= 9998 && day <= DateTime.DaysInMonth(year, month) ? year : 2000;
        day = Math.Clamp(day, 1, DateTime.DaysInMonth(y, month));
        var (hour, minute) = SolarSampling.ClockFor(epwHour, SampleAt);
        var utc = new DateTime(y, month, day).AddHours(hour).AddMinutes(minute).AddHours(-TimeZone);

        return SunAt(Latitude, Longitude, utc);
    }

    /// <summary>
    /// Solar elevation and azimuth (degrees, azimuth clockwise from north) at a place and UTC
    /// instant, by the NOAA solar position equations.
    /// </summary>
    public static (double Elevation, double Azimuth) SunAt(double latitude, double longitude, DateTime utc)
    {
        double jd = utc.ToOADate() + 2415018.5;
        double t = (jd - 2451545.0) / 36525;
        double rad = Math.PI / 180;
        double meanLong = Mod(280.46646 + t * (36000.76983 + t * 0.0003032), 360);
        double meanAnomaly = 357.52911 + t * (35999.05029 - 0.0001537 * t);
        double eccentricity = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
        double centre = Math.Sin(meanAnomaly * rad) * (1.914602 - t * (0.004817 + 0.000014 * t))
                        + Math.Sin(2 * meanAnomaly * rad) * (0.019993 - 0.000101 * t)
                        + Math.Sin(3 * meanAnomaly * rad) * 0.000289;
        double omega = 125.04 - 1934.136 * t;
        double apparentLong = meanLong + centre - 0.00569 - 0.00478 * Math.Sin(omega * rad);
        double obliquity = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60) / 60
                           + 0.00256 * Math.Cos(omega * rad);
        double declination = Math.Asin(Math.Sin(obliquity * rad) * Math.Sin(apparentLong * rad));
        double yv = Math.Pow(Math.Tan(obliquity / 2 * rad), 2);
        double equationOfTime = 4 / rad * (yv * Math.Sin(2 * meanLong * rad)
                                           - 2 * eccentricity * Math.Sin(meanAnomaly * rad)
                                           + 4 * eccentricity * yv * Math.Sin(meanAnomaly * rad) * Math.Cos(2 * meanLong * rad)
                                           - 0.5 * yv * yv * Math.Sin(4 * meanLong * rad)
                                           - 1.25 * eccentricity * eccentricity * Math.Sin(2 * meanAnomaly * rad));
        double trueSolarMinutes = Mod(utc.TimeOfDay.TotalMinutes + equationOfTime + 4 * longitude, 1440);
        double hourAngle = (trueSolarMinutes / 4 - 180) * rad;
        double lat = latitude * rad;
        double cosZenith = Math.Clamp(Math.Sin(lat) * Math.Sin(declination)
                                      + Math.Cos(lat) * Math.Cos(declination) * Math.Cos(hourAngle), -1, 1);
        double zenith = Math.Acos(cosZenith);
        double azimuth = 0;
        double denominator = Math.Cos(lat) * Math.Sin(zenith);
        if (Math.Abs(denominator) > 1e-9)
        {
            azimuth = Math.Acos(Math.Clamp((Math.Sin(lat) * cosZenith - Math.Sin(declination)) / denominator, -1, 1)) / rad;
            // Afternoon hours lie west of south, morning hours east of it.
            azimuth = hourAngle > 0 ? Mod(azimuth + 180, 360) : Mod(540 - azimuth, 360);
        }
        return (90 - zenith / rad, azimuth);
    }

    static double Mod(double value, double modulus)
    {
        var r = value % modulus;
        return r < 0 ? r + modulus : r;
    }

    static string Field(string[] fields, int index) => index < fields.Length ? fields[index] : "";

    /// <summary>A column the row does not hold, or cannot be read as a number, is NaN.</summary>
    static double Number(string[] fields, int index) =>
        double.TryParse(Field(fields, index), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

    static int Integer(string[] fields, int index)
    {
        var v = Number(fields, index);
        return double.IsNaN(v) ? 0 : (int)Math.Round(v);
    }
}
