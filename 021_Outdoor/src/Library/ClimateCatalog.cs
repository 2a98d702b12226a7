/*
 * Turns a ClimateIndex into a sorted table of climate files, one row per station, and draws a map
 * for the chosen row. The constructor sorts stations by name and then key, indexes them by key,
 * and builds each row with cells in the order of the Col constants. GlyphFor builds a map on
 * demand and caches up to sixteen of them. Each map holds base-map layers clipped to a window,
 * neighbour pins, and a callback that rebuilds the map for a new view. Psychrometrics is created
 * on first use and looks stations up through Station. The site position adds a distance, a site
 * pin and a caption part only when both latitude and longitude are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalsaNex;
using Wrf.Core;
using GUI.Library;

namespace Outdoor.Library;

/// <summary>
/// The climate-file catalogue: columns, station map glyph and psychrometrics for the
/// library reader (<see cref="GUI.Library.ILibraryCatalog"/>).
/// </summary>
public sealed class ClimateCatalog : ILibraryCatalog
{
    // ---- columns ------------------------------------------------------------
    private const int ColState = 0;
    /// <summary>
    /// These indices must match the order of Columns and of the cell array built in Row; the
    /// internal accessors at the end expose them for building filters.
    /// </summary>
    private const int ColSource = 1;
    private const int ColDataset = 2;
    private const int ColFrom = 3;
    private const int ColTo = 4;
    private const int ColZone = 5;
    private const int ColThermal = 6;
    private const int ColMoisture = 7;
    private const int ColElevation = 8;
    private const int ColHdd = 9;
    private const int ColCdd = 10;
    private const int ColDistance = 11;

    /// <summary>
    /// How many other stations the map draws around the chosen one.
    /// </summary>
    private const int MapNeighbours = 400;

    /// <summary>
    /// Caps _glyphCache: when sixteen glyphs are held, adding another removes whichever key the
    /// dictionary enumerates first.
    /// </summary>
    private const int GlyphCacheLimit = 16;

    private readonly ClimateIndex _index;
    /// <summary>
    /// The optional site position; distance cells, the site pin and the caption's distance part
    /// need both values to be present.
    /// </summary>
    private readonly double? _siteLat;
    private readonly double? _siteLon;
    /// <summary>
    /// Case-insensitive key lookup used by BuildGlyph and Station; with duplicate keys, the later
    /// entry in sorted order wins.
    /// </summary>
    private readonly Dictionary<string, ClimateEntry> _byKey;
    private ClimatePsychrometrics? _psychrometrics;
    private readonly Dictionary<string, LibraryGlyph> _glyphCache = new(StringComparer.OrdinalIgnoreCase);

    // One tone per source and per climate zone.
    private static int[] TonesFor(ClimateEntry e) => [(int)e.Source, ClimateZonePalette.IndexOf(e.ClimateZone)];

    /// <summary>
    /// The schemes must stay in the same order as the indices TonesFor returns: source first, then
    /// climate zone.
    /// </summary>
    private static readonly IReadOnlyList<LibraryToneScheme> ToneSchemes =
    [
        new("source", [
            ("onebuilding", 0xFF7A8592u),
            ("EnergyPlus", 0xFF2E86ABu),
            ("local", 0xFF8A6BA8u),
            ("morphed", 0xFFC87A2Eu),
        ]),
        new("climate zone", ClimateZonePalette.Zones.Select(z => (z.Item1, z.Item2)).ToList()),
    ];

    public IReadOnlyList<LibraryColumn> Columns { get; } =
    [
        new("State", Unit: "", Format: "", Width: 60),
        new("Source", Unit: "", Format: "", Width: 90),
        new("Dataset", Unit: "", Format: "", Width: 80),
        new("From", Unit: "", Format: "0", Width: 60),
        new("To", Unit: "", Format: "0", Width: 60),
        new("Zone", Unit: "", Format: "", Width: 50),
        new("Thermal", Unit: "", Format: "", Width: 90),
        new("Moisture", Unit: "", Format: "", Width: 70),
        new("Elevation", Unit: "m", Format: "0", Width: 80),
        new("HDD", Unit: "K·d, 18 °C", Format: "0", Width: 90),
        new("CDD", Unit: "K·d, 10 °C", Format: "0", Width: 90),
        new("Distance", Unit: "km", Format: "0.#", Width: 80),
    ];

    private ClimateCatalog(ClimateIndex index, double? siteLat, double? siteLon)
    {
        _index = index;
        _siteLat = siteLat;
        _siteLon = siteLon;

        // Sorting by key after name gives stations with the same name a fixed order, so the row
        // order is the same on every build.
        var entries = index.Entries.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList();
        _byKey = new Dictionary<string, ClimateEntry>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<LibraryEntry>(entries.Count);
        foreach (var e in entries)
        {
            // Duplicate keys still produce two rows in Entries, but _byKey keeps only the last
            // one, so both rows map to that station.
            _byKey[e.Key] = e;
            rows.Add(Row(e, siteLat, siteLon));
        }

        Entries = rows;
    }

    /// <summary>
    /// A null index yields an empty catalogue rather than an exception.
    /// </summary>
    public static ClimateCatalog For(ClimateIndex? index, double? siteLat = null, double? siteLon = null) =>
        new(index ?? new ClimateIndex([]), siteLat, siteLon);

    /// <summary>
    /// The first entry whose name starts with Istanbul (with <c>İ</c> read as <c>I</c>).
    /// </summary>
    public string? DefaultKey => Entries
        .FirstOrDefault(e => e.DisplayName.Replace('İ', 'I').StartsWith("Istanbul", StringComparison.OrdinalIgnoreCase))
        ?.Key;

    public string Title => "Climate files";
    public string GroupHeader => "Country";
    public IReadOnlyList<LibraryEntry> Entries { get; }
    public LibraryEntry? Find(string? key) => LibraryCatalogs.FindByKey(Entries, key);

    public bool HasGlyphPane => true;
    /// <summary>
    /// Created on first access and reused; it resolves keys through Station.
    /// </summary>
    public IPsychrometricSource Psychrometrics => _psychrometrics ??= new ClimatePsychrometrics(Station, null);

    /// <summary>
    /// The map glyph for a row, cached by key; the oldest entry goes once the cache is full.
    /// </summary>
    public LibraryGlyph? GlyphFor(LibraryEntry? entry)
    {
        if (entry == null) return null;
        // Failed builds are not cached, so a row that yields null is rebuilt on every call.
        if (_glyphCache.TryGetValue(entry.Key, out var cached)) return cached;
        var built = BuildGlyph(entry);
        if (built != null)
        {
            if (_glyphCache.Count >= GlyphCacheLimit) _glyphCache.Remove(_glyphCache.Keys.First());
            _glyphCache[entry.Key] = built;
        }
        return built;
    }

    private LibraryGlyph? BuildGlyph(LibraryEntry? entry)
    {
        // A row whose key this catalogue does not hold gets no glyph.
        if (entry == null || !_byKey.TryGetValue(entry.Key, out var station)) return null;
        if (!station.HasPosition)
        {
            // An unlocated station has nowhere to draw.
            return new LibraryGlyph(GlyphKind.Map, default, 0.5, 0.5, null, 0d,
                new LibraryMap([], 0, 0, 1.0, [], "The publisher did not state where this station is.", null, null, null, null, null, null, null));
        }

        // The window is derived from the station and, when known, the site.
        return new LibraryGlyph(GlyphKind.Map, default, 0.5, 0.5, null, 0d,
            BuildMap(station, ClimateMapWindow.For(station, _siteLat, _siteLon, 1.3)));
    }

    private LibraryMap BuildMap(ClimateEntry station, ClimateMapWindow window)
    {
        var sw = new LonLat(window.WestLon, window.SouthLat);
        var ne = new LonLat(window.EastLon, window.NorthLat);

        // Turns clipped base-map rings into LibraryPoint lists and drops rings with fewer than two
        // points, which cannot form a line.
        List<IReadOnlyList<LibraryPoint>> Clip(params string[] layers)
        {
            var rings = new List<IReadOnlyList<LibraryPoint>>();
            foreach (var layer in layers)
            foreach (var r in WrfBaseMap.Clip(layer, sw, ne)) { if (r.Count >= 2) rings.Add(r.Select(p => new LibraryPoint(p.Lon, p.Lat)).ToList()); }

            return rings;
        }

        var water = Clip("coast", "lake");
        var borders = Clip("country", "state");

        var outlines = new List<IReadOnlyList<LibraryPoint>>();
        // Land polygons keep their hole flag, so the renderer can cut holes out of filled areas.
        var land = WrfBaseMap.LandIn(sw, ne).Select(r => new LibraryFill(r.Points.Select(p => new LibraryPoint(p.Lon, p.Lat)).ToList(), r.Hole)).ToList();

        // Urban areas only once the view spans 15° or less.
        var urban = new List<IReadOnlyList<LibraryPoint>>();
        // Below this span the map draws urban outlines; wider views leave the urban list empty.
        if (window.SpanDegrees <= 15d)
            foreach (var ring in WrfBaseMap.Clip("urban", sw, ne))
                if (ring.Count >= 2) urban.Add(ring.Select(p => new LibraryPoint(p.Lon, p.Lat)).ToList());

        // Neighbour pins are unlabelled and carry their source index and a tone per scheme, which
        // lets them be coloured by either scheme.
        var pins = window.Neighbours(_index, station, MapNeighbours)
            .Select(other => new LibraryPin(other.Longitude, other.Latitude, "", false, (int)other.Source, other.Key, TonesFor(other)))
            .ToList();
        // The site, when known, unlabelled apart from its name.
        if (_siteLat is { } siteLat && _siteLon is { } siteLon)
            pins.Add(new LibraryPin(siteLon, siteLat, "site", false, 0, null, null));
        // The chosen station is added after the neighbours and the site, labelled with its name
        // and flagged true.
        pins.Add(new LibraryPin(station.Longitude, station.Latitude, station.Name, true, 0, station.Key, null));

        var labels = new List<LibraryCountryLabel>();
        // Country names are shown only for spans from 5° to 60°. A label is flagged when its ISO
        // code matches the station's country, ignoring case.
        if (window.SpanDegrees is >= 5.0 and <= 60.0)
            foreach (var label in WrfBaseMap.CountryLabelsIn(sw, ne))
                labels.Add(new LibraryCountryLabel(label.Name, label.At.Lon, label.At.Lat, label.LabelRank, string.Equals(label.IsoA3, station.Country, StringComparison.OrdinalIgnoreCase)));

        // The callback rebuilds the whole map around the same station for a new centre, span and
        // aspect, so every pan or zoom re-clips the layers and re-queries the neighbours.
        return new LibraryMap(outlines, window.CenterLon, window.CenterLat, window.SpanDegrees, pins, Caption(station),
            ToneSchemes, urban, (lon, lat, span, aspect) => BuildMap(station, ClimateMapWindow.At(lon, lat, span, aspect)), land, water, borders, labels);
    }

    /// <summary>The station a pin asked to travel to — <c>null</c> if it is gone.</summary>
    public ClimateEntry? Station(string? key) => key != null && _byKey.TryGetValue(key.Trim(), out var e) ? e : null;

    /// <summary>
    /// The cell array must follow the Col constant order. The station's Name becomes the row's
    /// display name and Country its group.
    /// </summary>
    private static LibraryEntry Row(ClimateEntry entry, double? siteLat, double? siteLon)
    {
        // Without a full site position the distance is NaN. With one, a station 12.34 km away
        // stores 12.34, which the "0.#" format shows as 12.3.
        double distanceKm = siteLat is { } lat && siteLon is { } lon ? entry.DistanceKm(lat, lon) : double.NaN;
        return new LibraryEntry(entry.Key, entry.Country, entry.Note(), entry.Url,
            [entry.Region, entry.SourceLabel, entry.DatasetFamily, entry.PeriodFrom, entry.PeriodTo, entry.ZoneCode, entry.ZoneThermal, entry.ZoneMoisture, entry.Elevation, entry.Hdd, entry.Cdd, distanceKm],
            null, null, entry.Name);
    }

    /// <summary>
    /// For example, a station at latitude −33.9, longitude 18.6 and elevation 46 m, 12.34 km from
    /// the site, gives "33.9° S 18.6° E · 46 m · 12.3 km from site".
    /// </summary>
    private string Caption(ClimateEntry station)
    {
        var parts = new List<string> { $"{Math.Abs(station.Latitude).ToString("0.###", CultureInfo.InvariantCulture)}° {(station.Latitude >= 0 ? "N" : "S")} {Math.Abs(station.Longitude).ToString("0.###", CultureInfo.InvariantCulture)}° {(station.Longitude >= 0 ? "E" : "W")}" };
        // A NaN elevation leaves out the metres part instead of printing "NaN m".
        if (!double.IsNaN(station.Elevation)) parts.Add(station.Elevation.ToString("0", CultureInfo.InvariantCulture) + " m");
        if (_siteLat is { } lat && _siteLon is { } lon) parts.Add(station.DistanceKm(lat, lon).ToString("0.#", CultureInfo.InvariantCulture) + " km from site");
        return string.Join(" · ", parts);
    }

    // The raw cell value, for building filters; unit and format stay the widget's job.
    internal static object? Cell(LibraryEntry row, int column) => row.Cell(column);
    /// <summary>
    /// These accessors let filter code address cells without depending on the private constants.
    /// </summary>
    internal static int DistanceColumn => ColDistance;
    internal static int StateColumn => ColState;
    internal static int SourceColumn => ColSource;
    internal static int DatasetColumn => ColDataset;
    internal static int FromColumn => ColFrom;
    internal static int ToColumn => ColTo;
    internal static int ZoneColumn => ColZone;
    internal static int ElevationColumn => ColElevation;
    internal static int HddColumn => ColHdd;
    internal static int CddColumn => ColCdd;
}
