using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Wrf.Core;

/// <summary>
/// Serialises a <see cref="Namelist"/> back into Fortran namelist text
/// (<c>namelist.wps</c> / <c>namelist.input</c>).
/// </summary>
/// <remarks>
/// The output is <c>key = value</c> with single spaces, list elements comma-space separated
/// (<c>value, value</c>), <c>.true.</c>/<c>.false.</c> logicals, and single-quoted strings
/// with doubled internal quotes.
/// </remarks>
public static class NamelistWriter
{
    /// <summary>The line terminator used regardless of platform, so files written on Windows
    /// are the same bytes as ones written on Linux.</summary>
    public const string LineEnding = "\n";

    /// <summary>Serialises <paramref name="namelist"/> to text, groups in insertion order
    /// separated by a blank line, each closed with <c>/</c>.</summary>
    public static string Write(Namelist namelist)
    {
        var sb = new StringBuilder();
        var first = true;
        foreach (var groupName in namelist.GroupNames)
        {
            if (!first)
            {
                sb.Append(LineEnding);
            }
            first = false;

            var group = namelist[groupName];
            sb.Append('&').Append(groupName).Append(LineEnding);
            foreach (var key in group.Keys)
            {
                sb.Append(key).Append(" = ");
                AppendValue(sb, group[key]);
                sb.Append(LineEnding);
            }
            sb.Append('/').Append(LineEnding);
        }

        // Folded to a single trailing newline by WriteToFile rather than here, because callers
        // embedding the text (tests, clipboard, reports) must not get a mutated copy.
        if (sb.Length >= LineEnding.Length)
        {
            sb.Length -= LineEnding.Length;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes <paramref name="namelist"/> to disk as UTF-8 without a byte-order mark, with a
    /// trailing newline.
    /// </summary>
    public static void WriteToFile(Namelist namelist, string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // The newline removed in Write is added back here, so the file ends in exactly one '\n'.
        File.WriteAllText(path, Write(namelist) + LineEnding, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    // -- Value serialisation --

    internal static void AppendValue(StringBuilder sb, NamelistValue value)
    {
        // A scalar has a count of one and prints with no separator; list elements are joined with
        // ", ".
        for (var i = 0; i < value.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            AppendScalar(sb, value.Kind, value.RawItem(i));
        }
    }

    private static void AppendScalar(StringBuilder sb, NamelistValueKind kind, object item)
    {
        switch (kind)
        {
            case NamelistValueKind.String:
                // Fortran's escape for an embedded quote is doubling it.
                sb.Append('\'').Append(((string)item).Replace("'", "''")).Append('\'');
                break;
            case NamelistValueKind.Integer:
                sb.Append(Convert.ToInt64(item, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                break;
            case NamelistValueKind.Real:
                sb.Append(FormatReal(Convert.ToDouble(item, CultureInfo.InvariantCulture)));
                break;
            case NamelistValueKind.Logical:
                sb.Append((bool)item ? ".true." : ".false.");
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown namelist value kind.");
        }
    }

    /// <summary>
    /// A real literal WRF's READ accepts: the round-trip string of the value, lower-case
    /// exponent, and always a decimal point, so a whole-number real is not read back as an
    /// integer.
    /// </summary>
    internal static string FormatReal(double value)
    {
        // NaN and infinity have no Fortran literal spelling, so fail at write time rather
        // than emit a token WRF's READ rejects.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value,
                "A namelist cannot carry NaN or infinity — Fortran has no spelling for either.");
        }

        // "R" gives the shortest string that parses back to the same double, so no precision is
        // lost on a write-and-read cycle.
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        if (text.Contains('E'))
        {
            text = text.Replace("E", "e");
            var e = text.IndexOf('e');
            var mantissa = text[..e];
            // A mantissa without a point gets ".0": 1E+20 is written as 1.0e+20.
            if (!mantissa.Contains('.'))
            {
                text = mantissa + ".0" + text[e..];
            }
            return text;
        }
        if (!text.Contains('.'))
        {
            // A whole-number real such as 18000 is written as 18000.0, so reading it back gives
            // Real, not Integer.
            text += ".0";
        }
        return text;
    }
}
