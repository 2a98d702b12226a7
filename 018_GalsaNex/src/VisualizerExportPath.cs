using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalsaNex
{
    /// <summary>
    /// Resolving where a visualizer CSV gets written, from the strings the
    /// path chain produced. Strings are trimmed and classified by content:
    /// absolute, or not.
    ///
    /// Resolution depends on what arrived alongside:
    ///   - an absolute path → a .csv path is exact; a folder gets
    ///     `<folder>/<file>.csv` (default name from the folder);
    ///   - a file name + a case directory → `<dir>/<file>.csv`;
    ///   - the case alone → `<case>/<case>_visualizer.csv`;
    ///   - a bare file name with no case directory → a problem, not a guess
    ///     about where the user wanted it.
    /// </summary>
    public static class VisualizerExportPath
    {
        /// <returns>The path, or null with <paramref name="problem"/> set.</returns>
        public static string? Resolve(string? caseDir, string? caseName,
                                      IEnumerable<string>? strings, out string? problem)
        {
            problem = null;
            string? name = null;       // the visualizer's file name, if the chain named one
            string? directory = null;  // an absolute folder, if the chain reached one
            foreach (var raw in strings ?? Enumerable.Empty<string>())
            {
                // Order matters: a later absolute string overrides an earlier one, and likewise
                // for names.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string t = raw.Trim();
                // Whatever is not rooted is taken as a file name, including relative paths with
                // folders.
                if (Path.IsPathRooted(t)) directory = t;
                else name = t;
            }

            if (directory != null)                                 // an exact destination
            {
                // An absolute path ending in .csv is returned as is, and any file name from the
                // chain is ignored.
                if (directory.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    return directory;
                // E.g. "/out/runs/" with no name gives "/out/runs/runs_visualizer.csv".
                string file = name ?? TrailingLeaf(directory) + "_visualizer";
                return Path.Combine(directory, WithCsvExtension(file));
            }
            if (caseDir != null)                                   // relative / default: into the case
            {
                // The case name is preferred; without it the last folder of the case directory is
                // used.
                string file = name ?? (string.IsNullOrEmpty(caseName)
                    ? TrailingLeaf(caseDir) : caseName!) + "_visualizer";
                return Path.Combine(caseDir, WithCsvExtension(file));
            }
            if (name != null)
            {
                problem = "\"" + name + "\" is a file name with nowhere to go — " +
                          "also wire the Wind Study (its case folder is the default location) " +
                          "or give an absolute path.";
                return null;
            }
            problem = "No file path — wire a .csv path, a folder, a file name plus the " +
                      "Wind Study, or the Wind Study alone.";
            return null;
        }

        /// <summary>"…/galredor_visualizer/" → "galredor_visualizer".</summary>
        public static string TrailingLeaf(string path)
        {
            string leaf = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar,
                                                        Path.AltDirectorySeparatorChar));
            // Used when the path has no leaf, such as a bare root.
            return string.IsNullOrEmpty(leaf) ? "galredor" : leaf;
        }

        private static string WithCsvExtension(string fileName) =>
            fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? fileName : fileName + ".csv";
    }
}
