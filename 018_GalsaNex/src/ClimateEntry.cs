using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex;

/// <summary>One catalogued weather record.</summary>
public sealed record ClimateEntry(
    string Key, string Name, string Country, string Region,
    string Wmo, string Dataset, ClimateSource Source,
    double Latitude, double Longitude, double Elevation, double TimeZone,
    string ClimateZone, string Koppen,
    double HeatingDb99, double CoolingDb1, double Hdd, double HddBase, double Cdd, double CddBase,
    string PeriodOfRecord, string Provider, string Path)
{
    /// <summary>The bare hosting-server address a download is read from; <c>GALREDOR_ONEBUILDING_URL</c> and
    /// <c>GALREDOR_ENERGYPLUS_URL</c> point them at other servers.</summary>
    public static string PrefixFor(ClimateSource source) => source switch
    {
        ClimateSource.OneBuilding => Environment.GetEnvironmentVariable("GALREDOR_ONEBUILDING_URL") ?? "https://climate.onebuilding.org/",
        ClimateSource.EnergyPlus => Environment.GetEnvironmentVariable("GALREDOR_ENERGYPLUS_URL") ?? "https://energyplus-weather.s3.amazonaws.com/",
        _ => "",
    };

    /// <summary>Only the published and global catalogues download; a local record is on disk already.</summary>
    public bool IsRemote => Source is ClimateSource.OneBuilding or ClimateSource.EnergyPlus;

    /// <summary>
    /// The full address of the file, built from the bare <see cref="Path"/> and the bare
    /// <see cref="PrefixFor(ClimateSource)"/>. Local records have no address.
    /// </summary>
    public string Url => Source switch
    {
        ClimateSource.OneBuilding => PrefixFor(Source) + Path,
        ClimateSource.EnergyPlus => PrefixFor(Source) + EscapePath(Path),
        _ => Path,
    };

    /// <summary>The path with each segment percent-escaped.</summary>
    public static string EscapePath(string path) =>
        string.Join("/", (path ?? "").Split('/').Select(Uri.EscapeDataString));

    /// <summary>The catalogue a record came from, as the page shows it.</summary>
    public string SourceLabel => LabelFor(Source);

    public static string LabelFor(ClimateSource source) => source switch
    {
        ClimateSource.OneBuilding => "onebuilding",
        ClimateSource.EnergyPlus => "EnergyPlus",
        ClimateSource.Local => "local",
        ClimateSource.Morphed => "morphed",
        _ => "",
    };

    /// <summary>The coverage stripped of its record period.</summary>
    public string DatasetFamily
    {
        get
        {
            int cut = PeriodCut(Dataset);
            // Dataset[..cut] runs only when cut >= 0, which PeriodCut never returns for a null
            // dataset; null falls to the empty string.
            return cut >= 0 ? Dataset[..cut] : Dataset ?? "";
        }
    }

    /// <summary>The record period a coverage ends with.</summary>
    public string DatasetPeriod
    {
        // Skips the dot itself: for "2A002.2011-2025" the cut is 5 and this yields "2011-2025".
        get { int cut = PeriodCut(Dataset); return cut >= 0 ? Dataset[(cut + 1)..] : ""; }
    }

    /// <summary>The first year the coverage's record period covers; NaN when it does not name one.</summary>
    public double PeriodFrom => PeriodYears(DatasetPeriod).From;

    /// <summary>The last. Equal to <see cref="PeriodFrom"/> for a single year; NaN when unnamed.</summary>
    public double PeriodTo => PeriodYears(DatasetPeriod).To;

    /// <summary>
    /// The years a record period covers, as "2011-2025" or a lone "2024". Both NaN where the period
    /// is unnamed; the second is NaN where the last year cannot be read.
    /// </summary>
    private static (double From, double To) PeriodYears(string period)
    {
        if (string.IsNullOrEmpty(period)) return (double.NaN, double.NaN);
        var parts = period.Split('-');
        // NumberStyles.None rejects signs, spaces and separators, so " 2011" or "+2011" give NaN
        // rather than a year.
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int from))
            return (double.NaN, double.NaN);
        // parts[^1] takes the last piece, so "2011-2015-2025" reads as 2011 to 2025; a trailing
        // dash leaves an empty last piece and a NaN end year.
        return parts.Length == 1
            ? (from, from)
            : int.TryParse(parts[^1], NumberStyles.None, CultureInfo.InvariantCulture, out int to)
                ? (from, to)
                : (from, double.NaN);
    }

    /// <summary>The index of a dataset's period separator, or -1 when it names none.</summary>
    /// <remarks>The dot must be followed by a digit, so <c>2A002.2011-2025</c> yields <c>2A002</c>
    /// and <c>2011-2025</c>; a name without one passes through whole.</remarks>
    private static int PeriodCut(string dataset)
    {
        if (string.IsNullOrEmpty(dataset)) return -1;
        int cut = dataset.IndexOf('.');
        // A dot at index 0 or at the end, or one not followed by a digit, is taken as part of the
        // name, so "v1.x" stays whole; only the first dot is tested.
        return cut > 0 && cut < dataset.Length - 1 && char.IsDigit(dataset[cut + 1]) ? cut : -1;
    }

    /// <summary>The code of an ASHRAE 169 zone, split off from its other parts.</summary>
    public string ZoneCode => ZoneParts(ClimateZone)[0];

    /// <summary>
    /// Each getter re-splits the zone string; none caches the result.
    /// </summary>
    public string ZoneThermal => ZoneParts(ClimateZone)[1];
    public string ZoneMoisture => ZoneParts(ClimateZone)[2];

    /// <summary>
    /// An ASHRAE 169 zone broken into its three parts, or three empty strings for one that does not
    /// apply (<c>**</c>). A second part reading "could not be determined" is left empty.
    /// </summary>
    private static string[] ZoneParts(string zone)
    {
        var parts = new string[3] { "", "", "" };
        if (string.IsNullOrWhiteSpace(zone)) return parts;
        // Splitting on " - " rather than on "-" keeps hyphens inside a part intact; TrimEntries
        // drops stray spaces around each piece.
        string[] split = zone.Split(" - ", StringSplitOptions.TrimEntries);
        // Checked before copying so a "**" zone yields no code at all rather than "**".
        if (split[0] == "**") return parts;
        // Parts past the third are dropped; missing ones stay empty, so the getters above can
        // index 0 to 2 without a bounds check.
        for (int i = 0; i < split.Length && i < 3; i++) parts[i] = split[i];
        if (parts[1].Contains("could not be determined", StringComparison.OrdinalIgnoreCase))
            parts[1] = "";
        return parts;
    }

    /// <summary>The place as a person writes it: name, region, country.</summary>
    public string DisplayName =>
        string.IsNullOrEmpty(Region) ? $"{Name}, {Country}" : $"{Name}, {Region}, {Country}";

    /// <summary>A record with co-ordinates; "0, 0" counts as none.</summary>
    public bool HasPosition => Math.Abs(Latitude) > 1e-6 || Math.Abs(Longitude) > 1e-6;

    /// <summary>Great-circle distance in kilometres; NaN where there is no position to measure from or to.</summary>
    public double DistanceKm(double latitude, double longitude)
    {
        // Only this record's position is checked; the point passed in is measured even when it is
        // 0, 0.
        if (!HasPosition) return double.NaN;
        const double r = 6371.0;
        double dLat = (latitude - Latitude) * Math.PI / 180;
        double dLon = (longitude - Longitude) * Math.PI / 180;
        // Haversine form: h is the squared half-chord, e.g. one degree of latitude gives about
        // 111.2 km.
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(Latitude * Math.PI / 180) * Math.Cos(latitude * Math.PI / 180)
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Rounding can push the root slightly above 1 for antipodal points; clamping keeps Asin
        // from returning NaN.
        return 2 * r * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>What the catalogue can say about the record beyond its position.</summary>
    public string Note()
    {
        // Order here fixes the order in the joined note.
        var notes = new List<string>();
        if (!string.IsNullOrWhiteSpace(Provider)) notes.Add(Provider);
        if (!string.IsNullOrWhiteSpace(PeriodOfRecord)) notes.Add(PeriodOfRecord);
        if (!string.IsNullOrWhiteSpace(Wmo)) notes.Add("WMO " + Wmo);
        if (!HasPosition) notes.Add("position not published");
        // Always added, even for a zero zone: 0 prints as "GMT+0", -3.5 as "GMT-3.5", 5.75 as
        // "GMT+5.8" because the format keeps one decimal.
        notes.Add("GMT" + (TimeZone >= 0 ? "+" : "") + TimeZone.ToString("0.#", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(ClimateZone)) notes.Add("ASHRAE " + ClimateZone);
        if (!string.IsNullOrWhiteSpace(Koppen)) notes.Add("Köppen " + Koppen);
        // NaN marks a missing design temperature; any other value, 0 included, is shown.
        if (!double.IsNaN(HeatingDb99)) notes.Add($"99% heating {HeatingDb99.ToString("0.#", CultureInfo.InvariantCulture)} °C");
        if (!double.IsNaN(CoolingDb1)) notes.Add($"1% cooling {CoolingDb1.ToString("0.#", CultureInfo.InvariantCulture)} °C");
        return string.Join(" · ", notes);
    }
}
