using System.Globalization;
using System.Text;

namespace Radiance;

/// <summary>
/// An EPW → WEA translation that drops hours carrying no irradiance (both direct-normal and
/// diffuse-horizontal at or below zero) and returns the indices of the hours it kept, so results
/// can be mapped back onto the full year.
/// </summary>
public static class DaylightWea
{
    const int HeaderLines = 6; // WEA header lines

    /// <summary>Writes the daylight-only WEA and returns the kept (0-based) hour indices in order.</summary>
    public static int[] Write(string epwPath, string weaPath, int hours = 8760)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(weaPath));
        if (directory != null) Directory.CreateDirectory(directory);

        // The full-year WEA goes to a temporary sibling file, which is deleted even if reading it
        // fails.
        string all = weaPath + ".all";
        EpwWeaConverter.Convert(epwPath, all);
        string[] allLines;
        try { allLines = File.ReadAllLines(all); }
        finally { File.Delete(all); }
        if (allLines.Length < HeaderLines)
            throw new InvalidDataException(epwPath + ": no WEA header came out of it");

        var kept = new List<int>();
        var sb = new StringBuilder();
        // The six header lines are copied unchanged.
        for (int h = 0; h < HeaderLines; h++) sb.Append(allLines[h]).Append('\n');
        // Only the hours actually present are read when the file holds fewer than requested.
        int end = Math.Min(hours, allLines.Length - HeaderLines);
        for (int h = 0; h < end; h++)
        {
            string line = allLines[HeaderLines + h];
            string[] cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // month day hour direct-normal diffuse-horizontal
            if (cols.Length < 5) throw new InvalidDataException($"{epwPath}: hour {h} has no radiation columns");
            double dn = double.Parse(cols[3], CultureInfo.InvariantCulture);
            double dh = double.Parse(cols[4], CultureInfo.InvariantCulture);
            // An hour is kept if either component is positive; only hours where both are at or
            // below zero are dropped. The returned indices let results be scattered back to the
            // full year.
            if (dn <= 0 && dh <= 0) continue; // night: no irradiance
            kept.Add(h);
            sb.Append(line).Append('\n');
        }
        File.WriteAllText(weaPath, sb.ToString());
        return kept.ToArray();
    }
}
