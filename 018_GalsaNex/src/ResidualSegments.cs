using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GalsaNex;

/// <summary>
///     Finds the residual files a case wrote under <c>postProcessing</c>, one per run directory.
///     When a solve is restarted, the new run writes its residuals into a directory named after the time it
///     started from, and the earlier directories are kept beside it. Reading every one of them, oldest first,
///     gives the whole residual curve rather than just the newest run's tail.
///     Two layouts are understood: the classic one (<c>postProcessing/residuals/&lt;time&gt;/residuals</c>) and
///     one scoped by region (<c>postProcessing/&lt;region&gt;/residuals_&lt;region&gt;/&lt;time&gt;/residuals</c>).
/// </summary>
public static class ResidualSegments
{
    /// <summary>
    ///     The on-disk residual files to stitch for a case, oldest run first. Within each run directory the
    ///     file with the highest restart number wins, and on a tie the most recently written one. Pass the
    ///     region too when there is one.
    /// </summary>
    public static IReadOnlyList<string> ForCase(string caseDir, string? region = null)
    {
        // A blank or whitespace-only case directory yields an empty list rather than a path built
        // on nothing.
        if (string.IsNullOrWhiteSpace(caseDir)) return Array.Empty<string>();
        var postProcessing = Path.Combine(caseDir, "postProcessing");
        var root = ResolveRoot(postProcessing, region);
        if (root == null || !Directory.Exists(root)) return Array.Empty<string>();

        var runs = new List<(double start, string file)>();
        foreach (var dir in Directory.GetDirectories(root))
        {
            string? chosen = null;
            // Starts below the 0 that a plain residuals file scores, so the first file with a
            // suffix of 0 or more is always taken.
            var chosenNumber = -1;
            var chosenWritten = DateTime.MinValue;
            foreach (var file in Directory.GetFiles(dir))
            {
                var name = Path.GetFileName(file);
                // Case-insensitive prefix, so "residuals", "residuals.dat" and "residuals_2.dat"
                // all count; other files in the run directory are ignored.
                if (!name.StartsWith("residuals", StringComparison.OrdinalIgnoreCase)) continue;
                var number = RestartSuffix(file);
                var written = File.GetLastWriteTimeUtc(file);
                // A higher restart number wins outright; on an equal number the strictly newer
                // write wins, and an exact tie keeps the file seen first.
                if (number < chosenNumber) continue;
                if (number == chosenNumber && written <= chosenWritten) continue;
                chosenNumber = number;
                chosenWritten = written;
                chosen = file;
            }

            // Run directories with no residual file add nothing.
            if (chosen == null) continue;
            // A directory name that is not a number gets start 0, so it sorts among the earliest
            // runs.
            var start = double.TryParse(Path.GetFileName(dir), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) ? d : 0;
            runs.Add((start, chosen));
        }

        // List.Sort is not stable, so runs with equal starts (e.g. two unparsable names) come out
        // in no fixed order.
        runs.Sort((a, b) => a.start.CompareTo(b.start));
        var files = new List<string>(runs.Count);
        foreach (var run in runs) files.Add(run.file);
        return files;
    }

    /// <summary>The directory <see cref="ForCase" /> reads the run directories from.</summary>
    /// <remarks>
    ///     With a region, only the region's own locations are tried: the scoped directory, a plain
    ///     <c>residuals</c> inside the region's directory, and the classic <c>residuals_&lt;region&gt;</c>.
    ///     Without one, the classic <c>residuals</c> directory is used, or else the single scoped one there is.
    /// </remarks>
    static string? ResolveRoot(string postProcessing, string? region)
    {
        if (!Directory.Exists(postProcessing)) return null;

        if (!string.IsNullOrWhiteSpace(region))
        {
            // Order matters: the first existing candidate wins, so a scoped directory shadows a
            // collapsed or classic one.
            foreach (var candidate in new[]
                         {
                             Path.Combine(postProcessing, region, "residuals_" + region), // scoped
                             Path.Combine(postProcessing, region, "residuals"), // one owner, collapsed
                             Path.Combine(postProcessing, "residuals_" + region) // classic
                         })
                if (Directory.Exists(candidate))
                    return candidate;
            // With a region, never fall back to the unscoped classic directory, which could hold
            // another region's residuals.
            return null;
        }

        var classic = Path.Combine(postProcessing, "residuals");
        if (Directory.Exists(classic)) return classic;

        // No region asked for and nothing classic: either a single unscoped owner or an ambiguous pile. Take it
        // only when there is exactly one candidate — guessing between owners is how two regions' residuals end
        // up stitched into one curve.
        var scoped = new List<string>();
        // Only one level deep: any "residuals*" directory directly inside an owner directory
        // counts.
        foreach (var directory in Directory.GetDirectories(postProcessing))
        foreach (var match in Directory.GetDirectories(directory, "residuals*"))
            scoped.Add(match);
        return scoped.Count == 1 ? scoped[0] : null;
    }

    /// <summary>
    ///     The restart number inside a residual file's stem: <c>residuals_4.dat</c> → 4, plain
    ///     <c>residuals</c> → 0.
    /// </summary>
    public static int RestartSuffix(string filePath)
    {
        var stem = Path.GetFileNameWithoutExtension(filePath);
        var underscore = stem.LastIndexOf('_');
        // The extension goes first: "residuals_4.dat" gives stem "residuals_4", so 4;
        // "residuals_final" gives 0 because "final" is not a number.
        return underscore >= 0 && int.TryParse(stem[(underscore + 1)..], out var number) ? number : 0;
    }
}
