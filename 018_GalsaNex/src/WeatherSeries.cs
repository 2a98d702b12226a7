/*
 * Describes each hourly or per-file value of a Weather as a named entry holding a getter delegate,
 * so callers can pick values by name at run time and read them through a typed accessor.
 * WeatherSeriesCatalog builds one static array of these entries when the type is first used. It
 * derives the name list, the default selection and a case-insensitive name index from that array.
 * A caller resolves a name with Get, checks Kind, then calls the accessor matching that kind
 * against a loaded Weather. Each read calls the getter again, and the series itself keeps nothing
 * between calls.
 */
namespace GalsaNex;

/// <summary>
/// A catalogue of the series a Weather exposes, in a form a component can
/// browse by name at run time. Each entry carries a display name, a short
/// nickname, a description and the kind of value it returns, so a dropdown of
/// series and an axis of a chart both read from one place.
///
/// The hourly series are aligned index for index, the 0th element being the
/// first hour of the file; "Hour of Year" is that index itself.
/// </summary>
public sealed class WeatherSeries {
    /// <summary>
    /// The lookup key: Get, Contains and InCatalogOrder match against this, ignoring case, and
    /// never against NickName.
    /// </summary>
    public string Name { get; }
    public string NickName { get; }
    public string Description { get; }
    /// <summary>
    /// Decides which accessor returns data, because each typed accessor only succeeds when the
    /// getter's value has the element type it casts to.
    /// </summary>
    public WeatherSeriesKind Kind { get; }

    /// <summary>
    /// True for single-value series (location and file properties). IsItem is
    /// derived from the kind rather than taken as a parameter, so a series
    /// cannot say it is an item with a numeric kind.
    /// </summary>
    public bool IsItem => Kind == WeatherSeriesKind.NumberItem || Kind == WeatherSeriesKind.TextItem;

    /// <summary>
    /// Invoked afresh on every accessor call; for Hour of Year this builds a new index array each
    /// time.
    /// </summary>
    readonly Func<Weather, object> _get;
    /// <summary>
    /// Internal, so entries are created through the catalogue's factories; the arguments are stored
    /// as given, with no checks.
    /// </summary>
    internal WeatherSeries(string name, string nickName, string description, WeatherSeriesKind kind,
        Func<Weather, object> get) {
        Name = name;
        NickName = nickName;
        Description = description;
        Kind = kind;
        _get = get;
    }

    /// <summary>
    /// Returns an empty list rather than null when the getter yields null or a list of another
    /// element type. Wind Direction, an Integer series, gives an empty result here and its values
    /// only through GetIntegers.
    /// </summary>
    public IReadOnlyList<double> GetNumbers(Weather weather) =>
        _get(weather) as IReadOnlyList<double> ?? Array.Empty<double>();

    /// <summary>
    /// Hour of Year, Month, Day, Hour, Wind Direction and the present-weather indicator are read
    /// here; Hour of Year is built with ToArray, so its int array always passes this cast.
    /// </summary>
    public IReadOnlyList<int> GetIntegers(Weather weather) =>
        _get(weather) as IReadOnlyList<int> ?? Array.Empty<int>();

    public IReadOnlyList<string> GetTexts(Weather weather) =>
        _get(weather) as IReadOnlyList<string> ?? Array.Empty<string>();

    /// <summary>The raw value, untyped — a double for NumberItem, a string for
    /// TextItem.</summary>
    public object GetItem(Weather weather) => _get(weather);
}

/// <summary>
/// Static catalogue whose name list, default selection and name index are each computed once from
/// _all when the type is first used.
/// </summary>
public static class WeatherSeriesCatalog {
    /// <summary>Every series, in presentation order: a dropdown lists this way.</summary>
    public static IReadOnlyList<WeatherSeries> All => _all;

    /// <summary>
    /// A null name gives false instead of reaching the dictionary, whose lookup would throw on a
    /// null key; matching ignores case, so "wind speed" is found.
    /// </summary>
    public static bool Contains(string name) => name is not null && _byName.ContainsKey(name);

    /// <summary>
    /// Returns null for a null or unknown name; nicknames such as "Temp" are not keys and also give
    /// null.
    /// </summary>
    public static WeatherSeries? Get(string name) =>
        name is not null && _byName.TryGetValue(name, out var s) ? s : null;

    /// <summary>Resolves a set of names to the series names, preserving
    /// CATALOGUE order rather than input order, dropping anything unknown.</summary>
    public static List<string> InCatalogOrder(IEnumerable<string> names) {
        // A null sequence gives an empty list rather than an exception.
        if (names is null) return new();
        // Null entries are dropped and the set ignores case, so names differing only in case
        // collapse to one.
        var wanted = new HashSet<string>(names.Where(n => n is not null), StringComparer.OrdinalIgnoreCase);
        // Walks the catalogue, not the input, so output follows catalogue order and catalogue
        // spelling: {"wind speed", "Temp", "Dry Bulb Temperature", "WIND SPEED"} gives ["Dry Bulb
        // Temperature", "Wind Speed"], with "Temp" dropped because it is a nickname.
        return _all.Where(s => wanted.Contains(s.Name)).Select(s => s.Name).ToList();
    }

    /// <summary>
    /// Hour count for the Hour of Year series: the dry-bulb length when that value is present,
    /// otherwise the timestamp length, otherwise 0, which also covers a null weather. A present but
    /// empty dry-bulb value gives 0 without trying timestamps. With 8760 hours the index runs 0 to
    /// 8759.
    /// </summary>
    static int HourCount(Weather? w) => w?.DryBulbTemp?.Length ?? w?.Timestamp?.Length ?? 0;

    // Factories, one per kind.
    static WeatherSeries Numbers(string name, string nick, string desc, Func<Weather, object> get) =>
        new(name, nick, desc, WeatherSeriesKind.Number, get);
    /// <summary>
    /// Each factory fixes the kind beside the getter; nothing checks that the getter's value
    /// matches that kind, so a mismatch only shows as empty lists from the typed accessors.
    /// </summary>
    static WeatherSeries Integers(string name, string nick, string desc, Func<Weather, object> get) =>
        new(name, nick, desc, WeatherSeriesKind.Integer, get);
    static WeatherSeries Texts(string name, string nick, string desc, Func<Weather, object> get) =>
        new(name, nick, desc, WeatherSeriesKind.Text, get);
    /// <summary>
    /// The two item kinds hold one value per file, and IsItem is true only for them.
    /// </summary>
    static WeatherSeries NumberItem(string name, string nick, string desc, Func<Weather, object> get) =>
        new(name, nick, desc, WeatherSeriesKind.NumberItem, get);
    static WeatherSeries TextItem(string name, string nick, string desc, Func<Weather, object> get) =>
        new(name, nick, desc, WeatherSeriesKind.TextItem, get);

    /// <summary>
    /// Declared before Names, DefaultSelection and _byName because static initializers run in text
    /// order and those read _all; placed below them, they would see null and the type would fail to
    /// initialize. Order here is presentation order. The first six entries, dry bulb through solar
    /// azimuth, form DefaultSelection, so inserting near the top changes the default.
    /// </summary>
    static readonly WeatherSeries[] _all = {
        // ---- per-hour readings -------------------------------------------------
        Numbers("Dry Bulb Temperature", "Temp",
            "Hourly dry-bulb temperature (deg C).",
            w => w.DryBulbTemp),
        Numbers("Relative Humidity", "Humidity",
            "Hourly relative humidity (%).",
            w => w.RelativeHumidity),
        Numbers("Wind Speed", "Wind",
            "Hourly wind speed (m/s).",
            w => w.WindSpeed),
        Integers("Wind Direction", "Direction",
            "Hourly wind direction (deg clockwise from north; 0 means calm).",
            w => w.WindDirection),
        Numbers("Solar Elevation", "Elevation",
            "Hourly solar elevation (deg above the horizon). Night hours are 0, not negative — the sun is either up or it is not, and downstream components read 0 as night.",
            w => w.SolarElevation),
        Numbers("Solar Azimuth", "Azimuth",
            "Hourly solar azimuth (deg clockwise from north), aligned hour for hour with Solar Elevation. 0 at night, where azimuth is meaningless.",
            w => w.SolarAzi),
        Numbers("Dew Point Temperature", "DewPoint",
            "Hourly dew-point temperature (deg C).",
            w => w.DewPointTemp),
        Numbers("Absolute Humidity", "AbsHumidity",
            "Hourly absolute humidity as vapour DENSITY (kg water per m3 of air), derived from temperature and relative humidity rather than read from the file. For kg water per kg dry air — what an OpenFOAM humidity field carries — use Humidity Ratio.",
            w => w.AbsoluteHumidity),
        Numbers("Atmospheric Pressure", "Pressure",
            "Hourly atmospheric station pressure (Pa).",
            w => w.Pressure),
        Numbers("Global Horizontal Radiation", "GHR",
            "Hourly global horizontal radiation (Wh/m2).",
            w => w.GHorRadiation),
        Numbers("Direct Normal Radiation", "DNR",
            "Hourly direct normal radiation (Wh/m2).",
            w => w.DirectNormalRadiation),
        Numbers("Diffuse Horizontal Radiation", "DHR",
            "Hourly diffuse horizontal radiation (Wh/m2).",
            w => w.DiffuseHorizontalRadiation),
        Numbers("Horizontal Infrared Radiation", "HIR",
            "Hourly horizontal infrared radiation intensity from the sky (Wh/m2) — the longwave term, used for sky temperature.",
            w => w.SkyRadiation),
        Numbers("Extraterrestrial Horizontal Radiation", "ETHR",
            "Hourly extraterrestrial horizontal radiation (Wh/m2) — top-of-atmosphere, for clearness indices.",
            w => w.HorRadiation),
        Numbers("Extraterrestrial Direct Normal Radiation", "ETDNR",
            "Hourly extraterrestrial direct normal radiation (Wh/m2).",
            w => w.NormalRadiation),
        Numbers("Global Horizontal Illuminance", "GHI",
            "Hourly global horizontal illuminance (lux).",
            w => w.GlobalHorizontalIlluminance),
        Numbers("Direct Normal Illuminance", "DNI",
            "Hourly direct normal illuminance (lux).",
            w => w.DirectNormalIlluminance),
        Numbers("Diffuse Horizontal Illuminance", "DHI",
            "Hourly diffuse horizontal illuminance (lux).",
            w => w.DiffuseHorizontalIlluminance),
        Numbers("Zenith Luminance", "Zenith",
            "Hourly zenith luminance (cd/m2).",
            w => w.ZenithLuminance),
        Numbers("Total Sky Cover", "SkyCover",
            "Hourly total sky cover (tenths of coverage, 0-10).",
            w => w.TotalSkyCover),
        Numbers("Opaque Sky Cover", "OpaqueCover",
            "Hourly opaque sky cover (tenths of coverage, 0-10).",
            w => w.OpaqSkyCover),
        Numbers("Visibility", "Visibility",
            "Hourly horizontal visibility (km). 9999 is the EPW missing-value code.",
            w => w.Visibility),
        Numbers("Ceiling Height", "Ceiling",
            "Hourly cloud ceiling height (m). 99999 is the EPW missing-value code.",
            w => w.CeilingHeight),
        Integers("Present Weather Observation", "WeatherObs",
            "Hourly present-weather observation indicator: 0 means the weather codes alongside it are meaningful, 9 means they are not.",
            w => w.PresentWeatherObservation),
        Texts("Present Weather Codes", "WeatherCodes",
            "Hourly present-weather code string (nine digits covering thunderstorm, rain, snow, obscuration and so on).",
            w => w.PresentWeatherCodes),
        Numbers("Precipitable Water", "PrecipWater",
            "Hourly precipitable water in the column (mm).",
            w => w.PrecipitableWater),
        Numbers("Aerosol Optical Depth", "Aerosol",
            "Hourly broadband aerosol optical depth (thousandths).",
            w => w.AerosolOpticalDepth),
        Numbers("Snow Depth", "Snow",
            "Snow depth on the ground (cm).",
            w => w.SnowDepth),
        Numbers("Days Since Last Snowfall", "SnowAge",
            "Days since the last snowfall. 88 is the EPW missing-value code.",
            w => w.DaysSinceLastSnowfall),
        Numbers("Albedo", "Albedo",
            "Ground albedo (ratio of reflected to incident solar radiation).",
            w => w.Albedo),
        Numbers("Liquid Precipitation Depth", "RainDepth",
            "Liquid precipitation depth over the accumulation period (mm).",
            w => w.LiquidPrecipitationDepth),
        Numbers("Liquid Precipitation Quantity", "RainHours",
            "Hours the liquid-precipitation depth was accumulated over (hr).",
            w => w.LiquidPrecipitationQuantity),
        Integers("Hour of Year", "HOY",
            "0-based hour-of-year index, aligned with every other series — feed it to the HOY-driven components.",
            w => Enumerable.Range(0, HourCount(w)).ToArray()),
        Integers("Month", "Month",
            "Calendar month (1-12) of each hour.",
            w => w.Month),
        Integers("Day", "Day",
            "Calendar day of month of each hour.",
            w => w.Day),
        Integers("Hour", "Hour",
            "Hour of day (1-24, as the EPW writes it).",
            w => w.Hour),
        Texts("Timestamp", "Time",
            "\"year.month.day hour\" for each hour, exactly as written in the file.",
            w => w.Timestamp),
        Texts("Data Source Flags", "Flags",
            "Per-hour data-source and uncertainty flag string, for judging how much of the record is measured rather than interpolated.",
            w => w.DataSourceFlags),
        // ---- per-file properties -----------------------------------------------
        TextItem("Location", "Location",
            "Station name from the EPW header.",
            w => w.Location),
        NumberItem("Latitude", "Lat",
            "Station latitude (deg, north positive).",
            w => w.Latitude),
        NumberItem("Longitude", "Lon",
            "Station longitude (deg, east positive).",
            w => w.Longitude),
        NumberItem("Time Zone", "TZ",
            "Station time zone (hours from GMT).",
            w => w.TimeZone),
        TextItem("EPW File", "EPW",
            "Path of the EPW the record was read from.",
            w => w.epwFilePath),
        // ---- hourly, but not an EPW column ---------------------------------------
        Numbers("Humidity Ratio", "HumRatio",
            "Hourly humidity ratio (kg water / kg dry air) at standard pressure, derived from dry bulb and relative humidity — the quantity an OpenFOAM humidity field (UMF's w, the wambient inflow table) carries. Absolute Humidity is the vapour density instead.",
            w => w.HumidityRatio),
    };

    /// <summary>Names of every series, in catalogue order.</summary>
    public static IReadOnlyList<string> Names { get; } = _all.Select(s => s.Name).ToArray();

    /// <summary>A small default selection: the first six series plus the
    /// hour-of-year index.</summary>
    public static IReadOnlyList<string> DefaultSelection { get; } = _all
        .Take(6).Select(s => s.Name).Append("Hour of Year").ToArray();

    /// <summary>
    /// Keys ignore case, so a repeated name, or two names differing only in case, make ToDictionary
    /// throw while the type initializes, and every catalogue member then fails.
    /// </summary>
    static readonly Dictionary<string, WeatherSeries> _byName =
        _all.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
}
