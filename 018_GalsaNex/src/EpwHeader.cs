namespace GalsaNex;

/// <summary>EPW weather header parser. Header only (the LOCATION and DESIGN CONDITIONS lines),
/// so the heating and cooling design dry-bulb temperatures are read without scanning the hourly rows.</summary>
public sealed record EpwHeader(
    string City, string State, string Country, string DataSource, string Wmo,
    double Latitude, double Longitude, double TimeZone, double Elevation,
    double HeatingDb99, double CoolingDb1)
{
    public static EpwHeader? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Line endings are normalized first, so CRLF, lone CR and LF files all split the same way.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // LOCATION,City,State,Country,DataSource,WMO,Lat,Lon,TimeZone,Elevation
        // — a leading UTF-8 BOM, spaces and tabs are ignored.
        string? raw = lines.FirstOrDefault(l => l.TrimStart('\uFEFF', ' ', '\t').StartsWith("LOCATION,", StringComparison.OrdinalIgnoreCase));
        if (raw is null) return null;
        // The same trim is applied again here so that field 0 lines up and later fields are not
        // shifted.
        string[] f = raw.TrimStart('\uFEFF', ' ', '\t').Split(',');
        // Fewer than ten fields means the location is incomplete, so the whole header is rejected.
        if (f.Length < 10) return null;

        (double heat, double cool) = ParseDesignConditions(lines.FirstOrDefault(l => l.TrimStart().StartsWith("DESIGN CONDITIONS,", StringComparison.OrdinalIgnoreCase)));

        return new EpwHeader(
            Clean(f[1]), Clean(f[2]), Clean(f[3]), Clean(f[4]), Clean(f[5]),
            Num(f[6]), Num(f[7]), Num(f[8]), Num(f[9]), heat, cool);
    }

    /// <summary>Reads the first Heating and Cooling groups of the DESIGN CONDITIONS line: the value
    /// three fields after the first "Heating" label and five fields after the first "Cooling" label.
    /// NaN where a group is missing.</summary>
    internal static (double Heating, double Cooling) ParseDesignConditions(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return (double.NaN, double.NaN);
        string[] f = line.Split(',');
        double heat = double.NaN, cool = double.NaN;
        for (int i = 0; i < f.Length; i++)
        {
            string p = f[i].Trim();
            // The NaN check locks in the first match, but a later Heating label still overwrites
            // it if the first value itself parsed to NaN.
            if (double.IsNaN(heat) && p.Equals("Heating", StringComparison.OrdinalIgnoreCase) && i + 3 < f.Length)
                heat = Num(f[i + 3]);
            else if (double.IsNaN(cool) && p.Equals("Cooling", StringComparison.OrdinalIgnoreCase) && i + 5 < f.Length)
                cool = Num(f[i + 5]);
        }
        return (heat, cool);
    }

    /// <summary>Trimmed field; a lone "-" or "_" placeholder reads as empty.</summary>
    private static string Clean(string? field)
    {
        string value = (field ?? "").Trim();
        return value == "-" || value == "_" ? "" : value;
    }

    /// <summary>Invariant-culture number, NaN when the field does not parse.</summary>
    private static double Num(string? field) =>
        double.TryParse((field ?? "").Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : double.NaN;
}
