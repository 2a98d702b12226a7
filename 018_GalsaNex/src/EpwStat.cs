/*
 * Extracts a short climate summary from the text of an EPW statistics report: the ASHRAE and
 * Köppen climate type names, plus annual heating degree-days (base 18 °C) and cooling degree-days
 * (base 10 °C). Parse runs each regex over the whole text and adds to the ASHRAE name the first
 * clause of the line after it, through DescriptionAfter. Values that are missing come back as
 * empty strings or NaN, so nothing here throws on odd input.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalsaNex;

public static class EpwStat
{
    static readonly Regex AshraeRe = new(@"Climate type\s+""([^""]+)""\s*\(ASHRAE", RegexOptions.Compiled);
    /// <summary>
    /// The dot in "K.ppen", and the optional character in "18.?C" and "10.?C" below, let the umlaut
    /// and the degree sign match whatever single character they decoded to.
    /// </summary>
    static readonly Regex KoppenRe = new(@"Climate type\s+""([^""]+)""\s*\(K.ppen", RegexOptions.Compiled);
    static readonly Regex HddRe = new(@"-\s*(-?[\d]+)\s+annual\s+\(wthr file\)\s+heating degree-days\s+\(18.?C", RegexOptions.Compiled);
    static readonly Regex CddRe = new(@"-\s*(-?[\d]+)\s+annual\s+\(wthr file\)\s+cooling degree-days\s+\(10.?C", RegexOptions.Compiled);

    public static Summary Parse(string text)
    {
        // Blank input gives the same result as text with no matches: empty names and NaN
        // degree-days.
        if (string.IsNullOrWhiteSpace(text)) return new Summary("", "", double.NaN, double.NaN);

        string zone = AshraeRe.Match(text) is { Success: true } a ? a.Groups[1].Value.Trim() : "";
        string koppen = KoppenRe.Match(text) is { Success: true } k ? k.Groups[1].Value.Trim() : "";

        if (zone.Length > 0)
        {
            string desc = DescriptionAfter(text, AshraeRe);
            // Example: after the match, the next line "- Mixed Humid, more text" is trimmed, loses
            // its dash and is cut at the comma, so zone "4A" becomes "4A - Mixed Humid".
            if (desc.Length > 0) zone = $"{zone} - {desc}";
        }

        return new Summary(zone, koppen, Number(HddRe, text), Number(CddRe, text));
    }

    static string DescriptionAfter(string text, Regex regex)
    {
        Match m = regex.Match(text);
        if (!m.Success) return "";
        // Reads only the line that follows the one holding the match; if the match is on the last
        // line, nothing is appended.
        int nl = text.IndexOf('\n', m.Index);
        if (nl < 0) return "";
        int end = text.IndexOf('\n', nl + 1);
        string rest = end >= 0 ? text[(nl + 1)..end] : text[(nl + 1)..];
        rest = rest.Trim().TrimStart('-').Trim();
        int comma = rest.IndexOf(',');
        // The check is comma > 0, so a line that starts with a comma is kept whole.
        if (comma > 0) rest = rest[..comma];
        // Lines that start with "**" or "Note" count as not being a description.
        if (rest.StartsWith("**", StringComparison.Ordinal) || rest.StartsWith("Note", StringComparison.OrdinalIgnoreCase)) return "";
        return rest.Trim();
    }

    static double Number(Regex regex, string text)
    {
        Match m = regex.Match(text);
        // NaN stands for a value that is absent or can't be parsed; invariant culture keeps
        // parsing independent of the machine locale.
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v : double.NaN;
    }

    public sealed record Summary(string ClimateZone, string Koppen, double Hdd18, double Cdd10);
}
