/*
 * Turns installer activity into progress fractions and display strings, with no state kept between
 * calls. GitClone matches a git progress line for one of five phases and maps its percent into
 * that phase's fixed slice of 0..1 through Span. Bytes renders sizes in binary units, and
 * DownloadLine and WrittenLine wrap it into status text. DirectoryBytes sums the sizes of the
 * files under a folder.
 */
using System.Text.RegularExpressions;

namespace GalreDor.Setup;

/// <summary>Progress-line parsing and size formatting for the installer's visible stages.</summary>
public static class InstallProgress
{
    /// <summary>
    /// Only these five phases with a one-to-three digit percent match; any other git output makes
    /// GitClone return null.
    /// </summary>
    private static readonly Regex GitPercent = new(
        @"(?<phase>Receiving objects|Resolving deltas|Counting objects|Compressing objects|Updating files):\s+(?<pct>\d{1,3})%",
        RegexOptions.Compiled);

    public static double Span(double start, double end, double fraction)
    {
        // NaN is handled first because Math.Max and Math.Min would carry it through.
        if (double.IsNaN(fraction))
        {
            fraction = 0;
        }

        fraction = Math.Max(0, Math.Min(1, fraction));
        return start + (end - start) * fraction;
    }

    public static double? GitClone(string? line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return null;
        }

        var match = GitPercent.Match(line);
        if (!match.Success)
        {
            return null;
        }

        // "Receiving objects: 50%" gives 0.5, so Span returns 0.10 + 0.80 * 0.5 = 0.50; a percent
        // above 100 is clamped to the slice's end.
        var pct = int.Parse(match.Groups["pct"].Value, System.Globalization.CultureInfo.InvariantCulture) / 100.0;
        return match.Groups["phase"].Value switch
        {
            "Counting objects" => Span(0.00, 0.05, pct),
            "Compressing objects" => Span(0.05, 0.10, pct),
            "Receiving objects" => Span(0.10, 0.90, pct),
            "Resolving deltas" => Span(0.90, 0.98, pct),
            _ => Span(0.98, 1.00, pct),
        };
    }

    public static string Bytes(long bytes)
    {
        const double Mb = 1024.0 * 1024;
        const double Gb = Mb * 1024;
        // Thresholds are powers of 1024, so 1,572,864 bytes prints "1.5 MB".
        return bytes >= Gb
            ? (bytes / Gb).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
            : bytes >= Mb
                ? (bytes / Mb).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB"
                : bytes >= 1024
                    ? (bytes / 1024.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB"
                    : bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " B";
    }

    public static string DownloadLine(string what, long received, long? total)
    {
        var line = $"Downloading {what} · {Bytes(received)}";
        // A null, zero or negative total leaves out the "of" part.
        return total is > 0 ? $"{line} of {Bytes(total.Value)}" : line;
    }

    public static long DirectoryBytes(string? directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return 0;
        }

        long total = 0;
        try
        {
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            // An explicit stack walks the tree without recursion; the empty catches skip
            // unreadable files and folders, so the total counts only what could be read.
            var pending = new Stack<string>();
            pending.Push(directory);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(current))
                    {
                        try
                        {
                            total += new FileInfo(file).Length;
                        }
                        catch
                        {
                        }
                    }

                    foreach (var child in Directory.EnumerateDirectories(current))
                    {
                        pending.Push(child);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return total;
    }

    public static string WrittenLine(string what, long bytes) => $"{what} · {Bytes(bytes)} written";
}
