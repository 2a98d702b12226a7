/*
 * Builds paths for exported chart files, writes SVG text as ASCII-only UTF-8, and opens the export
 * folder through the shell. For picks a folder, falling back to one under the user profile,
 * creates it, and builds one stem from a sanitized name, a kind and, unless the filter covers the
 * whole year, a slug of its label. The SVG and PNG paths share that stem. WriteSvg passes text
 * through AsciiSvg first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GUI.Library;

public static class ChartExport
{
    /// Fallback folder for exported charts.
    public static string DefaultFolder =>
        Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            "GalreDor",
            "Charts");

    public static Target For(string folder, string name, string kind, PsychrometricFilter filter)
    {
        folder = string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder;
        Directory.CreateDirectory(folder);
        var file = Sanitize(name, "chart") + "-" + kind;
        // Example: name "Site A", kind "psy" and filter label "Jun – Aug" give the stem "Site
        // A-psy-jun-aug".
        if (filter is not null && !filter.IsWholeYear) file += "-" + Slug(filter.Label);
        var stem = Path.Combine(folder, file);
        return new(stem + ".svg", stem + ".png");
    }

    /// Saves diagram.
    public static void WriteSvg(string path, string svg) =>
        File.WriteAllText(path, AsciiSvg(svg), new UTF8Encoding(false));

    /// Makes diagram file independent of how text file is opened.
    ///
    /// String -> ASCII-only SVG text.
    public static string AsciiSvg(string svg)
    {
        svg ??= "";
        var output = new StringBuilder(svg.Length + 64);
        // The XML declaration is added only when missing, so a document that already has one does
        // not get a second.
        if (!svg.StartsWith("<?xml", StringComparison.Ordinal))
            output.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        for (var i = 0; i < svg.Length; i++)
        {
            var c = svg[i];
            if (c < 128) output.Append(c);
            else
            {
                // A valid surrogate pair becomes one code point, and i skips its low half; a lone
                // surrogate is written as its own value.
                var codePoint = char.IsHighSurrogate(c)
                    && i + 1 < svg.Length && char.IsLowSurrogate(svg[i + 1])
                    ? char.ConvertToUtf32(c, svg[++i]) : (int)c;
                // Writes a decimal character reference, so 'é' becomes "&#233;" and the file holds
                // only ASCII.
                output.Append("&#").Append(codePoint).Append(';');
            }
        }
        return output.ToString();
    }

    /// Opens the folder in Finder or Explorer.
    ///
    /// String -> Error message, or null when the folder was opened.
    public static string? OpenFolder(string folder)
    {
        try
        {
            folder = string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder;
            Directory.CreateDirectory(folder);
            // With UseShellExecute the shell opens the folder in the file browser; any failure,
            // including folder creation, returns the exception message instead of throwing.
            Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true });
            return null;
        }
        catch (System.Exception error) { return error.Message; }
    }

    public static string Sanitize(string? name, string fallback)
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        var chars = name.Trim().ToCharArray();
        // Each invalid character becomes an underscore, so the name keeps its length.
        foreach (var bad in Path.GetInvalidFileNameChars())
            for (var i = 0; i < chars.Length; i++) if (chars[i] == bad) chars[i] = '_';
        return new string(chars);
    }

    public static string Slug(string label)
    {
        var output = new StringBuilder();
        foreach (var c in (label ?? "").ToLowerInvariant())
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') output.Append(c);
            else if (output.Length > 0 && output[^1] != '-') output.Append('-');
        // Runs of other characters collapse to one hyphen. None is added at the start, and a
        // trailing one is trimmed here.
        return output.ToString().Trim('-');
    }

    public sealed record Target(string SvgPath, string PngPath);
}
