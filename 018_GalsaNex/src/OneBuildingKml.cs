/*
 * Reads a OneBuilding KML location index into climate entries. Parse removes characters that XML
 * forbids, loads the document, and passes each Placemark in the root's default namespace to
 * ParsePlacemark. Almost every field is pulled with regexes from the HTML-like description: zip
 * URL, WMO id, elevation, time zone, climate zone, design temperatures, degree-days, period of
 * record and provider. Country, state, city and provider are split from the zip file name;
 * latitude and longitude come from the coordinates element. Placemarks without a description, a
 * URL under the OneBuilding prefix, or parseable coordinates are dropped. Regions lists the
 * per-region index files under the same prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalsaNex;

public static class OneBuildingKml
{
    public static IReadOnlyList<ClimateEntry> ParseFile(string kmlPath) => Parse(File.ReadAllText(kmlPath));

    public static IReadOnlyList<ClimateEntry> Parse(string kml)
    {
        var list = new List<ClimateEntry>();
        // XDocument.Parse throws on malformed XML; nothing here catches it, so the caller gets the
        // exception.
        XDocument doc = XDocument.Parse(StripInvalidXmlChars(kml));
        if (doc.Root == null) return list;
        // Names are looked up in the root's default namespace, so a file that declares none still
        // works with the empty namespace.
        XNamespace ns = doc.Root.GetDefaultNamespace();

        foreach (XElement placemark in doc.Descendants(ns + "Placemark"))
        {
            ClimateEntry e = ParsePlacemark(placemark, ns);
            if (e != null) list.Add(e);
        }
        return list;
    }

    static ClimateEntry ParsePlacemark(XElement placemark, XNamespace ns)
    {
        string description = placemark.Element(ns + "description")?.Value;
        if (string.IsNullOrEmpty(description)) return null;

        Match urlM = UrlRe.Match(description);
        if (!urlM.Success) return null;
        string url = urlM.Groups[1].Value;
        string prefix = ClimateEntry.PrefixFor(ClimateSource.OneBuilding);
        // A URL outside the prefix drops the placemark; the rest of the URL is kept as the
        // relative zip path, the last constructor argument.
        if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;

        string zipRelative = url[prefix.Length..];
        string fileBase = Path.GetFileNameWithoutExtension(zipRelative);
        var (country, state, city, provider) = SplitFileBase(fileBase);

        // KML orders coordinates as longitude, latitude and an optional altitude.
        string coordsText = placemark.Descendants(ns + "coordinates").FirstOrDefault()?.Value?.Trim();
        if (coordsText == null) return null;
        string[] parts = coordsText.Split(',');
        if (parts.Length < 2 || !TryNumber(parts[0], out double lon) || !TryNumber(parts[1], out double lat)) return null;
        // The description's Elevation wins; the coordinate altitude is only the fallback, and NaN
        // results when neither parses.
        double elevation = Number(ElevRe, description, parts.Length >= 3 && TryNumber(parts[2], out double el) ? el : double.NaN);

        string wmo = WmoRe.Match(description) is { Success: true } wm ? wm.Groups[1].Value.Trim() : "";
        Match dd = DegreeDayRe.Match(description);
        // Both degree-days come from one match that needs HDD18 and CDD10 together, so if the pair
        // isn't found, both are NaN.
        double hdd = dd.Success && TryNumber(dd.Groups[1].Value, out double h) ? h : double.NaN;
        double cdd = dd.Success && TryNumber(dd.Groups[2].Value, out double c) ? c : double.NaN;

        return new ClimateEntry(
            fileBase, city, country, state, wmo, provider,
            ClimateSource.OneBuilding,
            lat, lon, elevation,
            Number(TzRe, description, 0), Text(ZoneRe, description), "",
            Number(HeatRe, description, double.NaN),
            Number(CoolRe, description, double.NaN),
            hdd, 18, cdd, 10,
            PeriodOfRecord(description), Provider(description), zipRelative);
    }

    internal static (string country, string state, string city, string provider) SplitFileBase(string fileBase)
    {
        if (string.IsNullOrWhiteSpace(fileBase)) return ("", "", "", "");
        var tokens = fileBase.Split('_');
        if (tokens.Length == 1) return ("", "", StripWmo(tokens[0]), "");
        if (tokens.Length == 2) return (tokens[0], "", StripWmo(tokens[1]), "");
        string country = tokens[0];
        string provider = tokens[^1];
        string city = tokens[^2];
        // Middle tokens are joined back with underscores, so a state that itself contains
        // underscores survives.
        string state = tokens.Length > 3 ? string.Join('_', tokens[1..^2]) : "";
        return (country, state, StripWmo(city), provider);
    }

    static string StripWmo(string core)
    {
        string name = core ?? "";
        int dot = name.LastIndexOf('.');
        // A trailing dot-segment of four or more digits is removed as a station id; "Town.12"
        // keeps its digits and becomes "Town 12".
        if (dot > 0 && dot < name.Length - 1)
        {
            string tail = name[(dot + 1)..];
            if (tail.Length >= 4 && tail.All(char.IsDigit)) name = name[..dot];
        }
        return name.Replace('.', ' ');
    }

    static string PeriodOfRecord(string description)
    {
        Match m = RecordRe.Match(description);
        if (!m.Success) return "";
        // The year count is optional: "#years=[15] Period of Record=2007-2021" gives "15 years,
        // 2007-2021", and without the tag just "2007-2021".
        string years = m.Groups[1].Success ? m.Groups[1].Value + " years, " : "";
        return years + m.Groups[2].Value;
    }

    static string Provider(string description)
    {
        Match src = SourceRe.Match(description);
        Match prov = ProviderRe.Match(description);
        var chips = new List<string>();
        // A table-row provider is preferred over "Data Source", and the text from " - #years" on
        // is cut off; the list never holds more than one item.
        if (prov.Success)
        {
            string full = prov.Groups[1].Value.Trim();
            int dash = full.IndexOf(" - #years", StringComparison.Ordinal);
            chips.Add(dash > 0 ? full[..dash] : full);
        }
        else if (src.Success) chips.Add(src.Groups[1].Value.Trim());
        return string.Join(" ", chips).Trim();
    }

    static double Number(Regex regex, string text, double fallback)
    {
        Match m = regex.Match(text);
        // Returns the fallback when the pattern is missing or its capture doesn't parse.
        return m.Success && TryNumber(m.Groups[1].Value, out double v) ? v : fallback;
    }

    static string Text(Regex regex, string text)
    {
        Match m = regex.Match(text);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    static bool TryNumber(string text, out double value) =>
        double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    internal static string StripInvalidXmlChars(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Keeps only the XML 1.0 character ranges. Surrogate code units fall outside them, so
            // characters beyond the Basic Multilingual Plane are removed as well.
            if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Display name and KML index URL for each of the seven OneBuilding regions, all built on the
    /// same prefix the placemark URLs are checked against.
    /// </summary>
    public static IReadOnlyList<(string Name, string Url)> Regions { get; } = new (string, string)[]
    {
        ("Region 1 — Africa", ClimateEntry.PrefixFor(ClimateSource.OneBuilding) + "sources/Region1_Africa_TMYx_EPW_Processing_locations.kml"),
        ("Region 2 — Asia", ClimateEntry.PrefixFor(ClimateSource.OneBuilding) + "sources/Region2_Asia_TMYx_EPW_Processing_locations.kml"),
        ("Region 3 — South America", ClimateEntry.PrefixFor(ClimateSource.OneBuilding) + "sources/Region3_South_America_TMYx_EPW_Processing_locations.kml"),
        ("Region 4 — North and Central America", ClimateEntry.PrefixFor(ClimateSource.OneBuilding) + "sources/Region4_USA_TMYx_EPW_Processing_locations.kml"),
        ("Region 5 — Southwest Pacific", ClimateEntry.PrefixFor(ClimateSource.OneBuilding) + "sources/Region5_Southwest_Pacific_TMYx_EPW_Processing_locations.kml"),
        ("Region 6 — Europe", ClimateEntry.PrefixFor(ClimateSource.OneBuilding) + "sources/Region6_Europe_TMYx_EPW_Processing_locations.kml"),
        ("Region 7 — Antarctica", ClimateEntry.PrefixFor(ClimateSource.OneBuilding) + "sources/Region7_Antarctica_TMYx_EPW_Processing_locations.kml")
    };

    static readonly Regex TitleRe = new(@"<b>([^<]+)</b>", RegexOptions.Compiled);
    static readonly Regex WmoRe = new(@"WMO\s*<b>([^<]+)</b>", RegexOptions.Compiled);
    /// <summary>
    /// The URL has to end in ".zip" with no whitespace inside it; the first such match in the
    /// description is used.
    /// </summary>
    static readonly Regex UrlRe = new(@"URL\s+(https?://\S+\.zip)", RegexOptions.Compiled);
    static readonly Regex ElevRe = new(@"Elevation\s*<b>\s*(-?[\d.]+)\s*</b>", RegexOptions.Compiled);
    static readonly Regex TzRe = new(@"Time Zone \{GMT\s*<b>\s*([-+]?[\d.]+)\s*</b>", RegexOptions.Compiled);
    static readonly Regex ZoneRe = new(@"Climate Zone\s*<b>([^<]+)</b>", RegexOptions.Compiled);
    static readonly Regex HeatRe = new(@"99% Heating DB\s*<b>\s*(-?[\d.]+)\s*C\s*</b>", RegexOptions.Compiled);
    static readonly Regex CoolRe = new(@"1% Cooling DB\s*<b>\s*(-?[\d.]+)\s*C\s*</b>", RegexOptions.Compiled);
    static readonly Regex DegreeDayRe = new(@"HDD18\s*<b>\s*(-?[\d.]+)\s*</b>\s*,\s*CDD10\s*<b>\s*(-?[\d.]+)\s*</b>", RegexOptions.Compiled);
    /// <summary>
    /// The bold tag is optional; the capture runs to the next tag or line break.
    /// </summary>
    static readonly Regex SourceRe = new(@"Data Source\s*(?:<b>)?\s*([^<\r\n]+)", RegexOptions.Compiled);
    static readonly Regex RecordRe = new(@"(?:#years=\[(\d+)\]\s*)?Period of Record\s*=\s*([\d\-]+)", RegexOptions.Compiled);
    /// <summary>
    /// Matches the first table cell whose text holds one of these source tags; the lazy quantifiers
    /// keep it inside a single cell.
    /// </summary>
    static readonly Regex ProviderRe = new(@"<tr><td>([^<]*?(?:NCEI|ISD|ERA5|SRC|TMY)[^<]*?)</td>", RegexOptions.Compiled);
}
