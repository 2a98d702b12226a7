/*
 * Converts between MapProjectionType values and text. ToNamelist gives one canonical name per type
 * and throws for any other value. TryParse reads each canonical name back, along with the aliases
 * and numeric codes listed in its cases.
 */
namespace Wrf.Core;

/// <summary>String names and aliases for a <see cref="MapProjectionType"/>.</summary>
public static class MapProjectionNames
{
    public const string Lambert = "lambert";
    public const string Mercator = "mercator";
    public const string Polar = "polar";
    public const string LatLon = "lat-lon";

    public static string ToNamelist(MapProjectionType type) => type switch
    {
        MapProjectionType.Lambert => Lambert,
        MapProjectionType.Mercator => Mercator,
        MapProjectionType.PolarStereographic => Polar,
        MapProjectionType.LatLon => LatLon,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown map projection."),
    };

    public static bool TryParse(string? value, out MapProjectionType type)
    {
        // Set before any check so the out value is assigned on every return. On false it still
        // reads Lambert, so callers must test the returned bool.
        type = MapProjectionType.Lambert;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Case and surrounding whitespace are ignored; for example " LCC " becomes "lcc" and
        // parses as Lambert.
        switch (value.Trim().ToLowerInvariant())
        {
            case Lambert or "lcc" or "1":
                type = MapProjectionType.Lambert;
                return true;
            case Polar or "stere" or "2":
                type = MapProjectionType.PolarStereographic;
                return true;
            case Mercator or "merc" or "3":
                type = MapProjectionType.Mercator;
                return true;
            case LatLon or "lat_lon" or "latlon" or "6":
                type = MapProjectionType.LatLon;
                return true;
            default:
                return false;
        }
    }

}
