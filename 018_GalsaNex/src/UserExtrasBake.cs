/*
 * Writes user refinement regions and function objects straight into a generated case's files on
 * disk. `Apply` reads each snappyHexMeshDict and the controlDict as text and upserts one member
 * per extra through `ControlDictFunctions.UpsertMember`. It writes a file back only when its text
 * changed, and counts those writes in `changed`. Each region's mesh also goes to
 * `constant/triSurface` as an ASCII STL.
 */
using System.Text;

namespace GalsaNex
{
    /// <summary>
    /// Commits a finalised <see cref="UserCaseExtras"/> into an already generated case directory,
    /// editing its snappyHexMeshDict and controlDict files as text and writing one STL per region.
    /// </summary>
    public static class UserExtrasBake
    {
        /// <summary>Every file a snappyHexMesh case may carry: <c>system/snappyHexMeshDict</c> or
        /// one per region, <c>.bak</c> copies excluded.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> SnappyDicts(string caseDir)
        {
            string systemDir = System.IO.Path.Combine(caseDir, "system");
            if (!System.IO.Directory.Exists(systemDir))
                return System.Array.Empty<string>();
            // The wildcard matches both a single `snappyHexMeshDict` and per-region ones such as
            // `snappyHexMeshDict.air`. Ordinal sorting fixes the order, e.g.
            // `snappyHexMeshDict.air`, `snappyHexMeshDict.terrain`, `snappyHexMeshDict.veg`.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(System.IO.Directory.GetFiles(systemDir, "snappyHexMeshDict*"), p => !p.EndsWith(".bak", System.StringComparison.OrdinalIgnoreCase)), p => p, System.StringComparer.Ordinal));
        }

        public static System.Collections.Generic.IReadOnlyList<string> ControlDicts(string caseDir)
        {
            string path = System.IO.Path.Combine(caseDir, "system", "controlDict");
            // Only the single `system/controlDict` is considered; a missing file yields an empty
            // list, so no function object is written.
            return System.IO.File.Exists(path) ? new[] { path } : System.Array.Empty<string>();
        }

        /// <summary>
        /// Writes the extras into every snappyHexMeshDict and controlDict present.
        /// </summary>
        /// <param name="changed">How many files the operation changed.</param>
        public static string Apply(string caseDir, UserCaseExtras extras, out int changed)
        {
            changed = 0;
            StringBuilder log = new StringBuilder();
            // Null or empty extras, or a missing case directory, return an empty log with
            // `changed` left at zero.
            if (extras == null || extras.IsEmpty || !System.IO.Directory.Exists(caseDir))
                return log.ToString();

            if (extras.Regions.Count > 0)
            {
                System.Collections.Generic.IReadOnlyList<string> dicts = SnappyDicts(caseDir);
                // Only a note is logged here; the STL files below are still written.
                if (dicts.Count == 0)
                    log.AppendLine($"No snappyHexMeshDict in {System.IO.Path.GetFileName(caseDir)} — no region applied.");

                foreach (string path in dicts)
                {
                    string before = System.IO.File.ReadAllText(path);
                    string text = before;
                    foreach (UserRefinementRegion region in extras.Regions)
                    {
                        // Each region gets one member under `geometry` and one under
                        // `refinementRegions`. Every upsert works on the text returned by the
                        // previous one.
                        text = ControlDictFunctions.UpsertMember(text, "geometry", region.Name, region.GeometryText());
                        text = ControlDictFunctions.UpsertMember(text, "refinementRegions", region.Name, region.RefinementRegionText());
                    }
                    // When the upserts leave the text unchanged, the file is neither rewritten nor
                    // counted.
                    if (text != before)
                    {
                        System.IO.File.WriteAllText(path, text);
                        ++changed;
                        log.AppendLine($"Updated {System.IO.Path.GetFileName(path)}");
                    }
                }

                // One STL per region in constant/triSurface, where snappyHexMesh looks for "<region>.stl".
                string triSurface = System.IO.Path.Combine(caseDir, "constant", "triSurface");
                System.IO.Directory.CreateDirectory(triSurface);
                foreach (UserRefinementRegion region in extras.Regions)
                {
                    if (region.Mesh != null)
                    {
                        // STL writes do not add to `changed`, which counts only dictionary files.
                        region.Mesh.WriteASCIISTL(System.IO.Path.Combine(triSurface, $"{region.Name}.stl"));
                        log.AppendLine($"Wrote {region.Name}.stl");
                    }
                }
            }

            if (extras.Functions.Count > 0)
            {
                foreach (string path in ControlDicts(caseDir))
                {
                    string before = System.IO.File.ReadAllText(path);
                    string text = before;
                    foreach (UserFunctionObject function in extras.Functions)
                    {
                        // `FunctionKey` appends `_region` when the same name is recorded for
                        // another region, e.g. `probes` in `air` and `veg` become `probes_air` and
                        // `probes_veg`. `BlockText(key)` heads the block with that same key.
                        string key = extras.FunctionKey(function);
                        // Both parsed and verbatim bodies go inline into `functions` as complete
                        // block text; no sidecar include is written on this path.
                        text = ControlDictFunctions.UpsertMember(text, "functions", key, function.BlockText(key));
                    }
                    if (text != before)
                    {
                        System.IO.File.WriteAllText(path, text);
                        ++changed;
                        log.AppendLine($"Updated {System.IO.Path.GetFileName(path)}");
                    }
                }
            }

            return log.ToString();
        }
    }
}
