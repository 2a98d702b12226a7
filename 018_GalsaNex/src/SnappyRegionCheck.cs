using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalsaNex;

/// <summary>
///     Reads what a finished snappyHexMesh leaves behind — the patch sizes in the boundary file and the
///     tail of <c>03_snappyHexMesh.txt</c> — into the sentences the page reports, instead of a pass word that is
///     true whenever the log exists.
/// </summary>
public static class SnappyRegionCheck
{
    /// <summary>What to say about a finished snappyHexMesh: the outer box patch kept faces, or expected patches
    /// were removed as zero-sized. Empty when neither happened or meshing has not finished.</summary>
    public static IReadOnlyList<string> Check(string caseDir, IEnumerable<string> expectedPatches,
        string snappyLogName = "03_snappyHexMesh.txt", string backgroundPatch = "background")
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(caseDir)) return result;
        var log = Path.Combine(caseDir, snappyLogName);
        var boundary = Path.Combine(caseDir, "constant", "polyMesh", "boundary");
        // Both files are needed; with either missing there is nothing to judge.
        if (!File.Exists(log) || !File.Exists(boundary)) return result;

        string text;
        string boundaryText;
        try
        {
            text = File.ReadAllText(log);
            boundaryText = File.ReadAllText(boundary);
        }
        catch (IOException)
        {
            // A read failure yields no sentences, not a false alarm.
            return result;
        }

        // Only once meshing has finished, and only while the boundary was not rewritten well after the log.
        if (!text.Contains("Finished meshing")) return result;
        // Five seconds of slack. A boundary written later than that belongs to a later step, so
        // its face counts no longer describe this run.
        if (File.GetLastWriteTimeUtc(boundary) > File.GetLastWriteTimeUtc(log).AddSeconds(5)) return result;

        var faces = PatchFaces(boundaryText);
        // A missing background patch, or one with zero faces, says nothing.
        if (faces.TryGetValue(backgroundPatch, out var outer) && outer > 0)
            result.Add(
                $"The mesh reaches the outer blockMesh box (patch '{backgroundPatch}' kept {outer} faces): " +
                "snappyHexMesh meshed the space OUTSIDE the room. locationInMesh is outside the room, or the room surfaces are not closed."
            );

        // A patch absent from the boundary file counts as zero-sized, the same as nFaces 0.
        var empty = expectedPatches.Where(p => !faces.TryGetValue(p, out var n) || n == 0).ToList();
        if (empty.Count > 0)
            result.Add(
                $"snappyHexMesh removed {string.Join(", ", empty)} as zero-sized: the mesh kept only the region around " +
                $"locationInMesh, and {(empty.Count == 1 ? "that surface does not" : "those surfaces do not")} touch it." +
                (KeptCells(text) is { } kept ? $" {kept} cells were kept." : "") +
                " If the room's walls are among them, locationInMesh sits in a sealed pocket or inside an obstacle — set Location In Mesh to a point in the room's air."
            );

        return result;
    }

    /// <summary>The patches in a boundary file with their face counts. Later duplicates win.</summary>
    public static IReadOnlyDictionary<string, long> PatchFaces(string boundaryText)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        // A name at the start of a line, then its brace, then nFaces before any nested brace. E.g.
        // "walls { type wall; nFaces 120; ... }" gives walls = 120. An nFaces after a nested
        // sub-dictionary is not found.
        foreach (Match match in Regex.Matches(boundaryText,
                     @"(?m)^\s*([A-Za-z_][\w.:-]*)\s*\{[^{}]*?\bnFaces\s+(\d+)\s*;", RegexOptions.Singleline))
            counts[match.Groups[1].Value] = long.Parse(match.Groups[2].Value);
        return counts;
    }

    /// <summary>“Selected for keeping: 9620 cells” — worth quoting next to a zero-sized patch: it shows how
    /// little region locationInMesh kept.</summary>
    static long? KeptCells(string snappyLog)
    {
        // The last match in the log is the one that counts.
        var match = Regex.Match(snappyLog, @"Selected for keeping\s*:\s*(\d+)\s*cells", RegexOptions.RightToLeft);
        // RightToLeft makes this the last occurrence in the log.
        return match.Success ? long.Parse(match.Groups[1].Value) : null;
    }
}
