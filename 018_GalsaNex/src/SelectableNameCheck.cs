using System;
using System.Collections.Generic;
using System.IO;

namespace GalsaNex
{
    /// <summary>
    /// Checks that every selectable model name a written case names is one the installed toolchain
    /// actually registers — an unregistered or misspelt name makes the solver abort at start-up.
    /// <para>
    /// <b>It runs no toolchain.</b> The valid names come from <see cref="FoamToC"/>; when those
    /// have not been read, the check is recorded as skipped rather than passed.
    /// </para>
    /// </summary>
    public static class SelectableNameCheck
    {
        private const string Check = "selectable-names";

        // The 'solver' entry of controlDict is not checked against the selection tables.
        private static bool SkipHere(string fileName, string key)
            => string.Equals(fileName, "controlDict", StringComparison.Ordinal)
            && string.Equals(key, "solver", StringComparison.Ordinal);

        /// <summary>
        /// Examine the case's <c>constant/</c> and <c>system/</c> dictionaries against
        /// <paramref name="toc"/>, recording into <paramref name="report"/>.
        /// </summary>
        public static void Run(string caseDir, FoamToC? toc, PreflightReport report)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));

            // Without readable selection tables no name can be judged, so the check is skipped
            // rather than passed.
            if (toc == null || !toc.IsAvailable)
            {
                // An honest skip — never a false "looks fine".
                report.MarkSkipped(Check, toc?.UnavailableReason ?? "the engine's selection tables have not been read");
                return;
            }
            if (string.IsNullOrEmpty(caseDir) || !Directory.Exists(caseDir))
            {
                report.MarkSkipped(Check, "no case directory");
                return;
            }

            int scanned = 0, named = 0;
            foreach (string dir in new[] { "constant", "system" })
            {
                string full = Path.Combine(caseDir, dir);
                if (!Directory.Exists(full)) continue;

                foreach (string file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                {
                    // polyMesh holds nothing a user names (and is large); skip it outright.
                    if (file.Contains(Path.DirectorySeparatorChar + "polyMesh" + Path.DirectorySeparatorChar,
                                      StringComparison.Ordinal))
                        continue;
                    // Every file found is counted as scanned, even one CheckFile later skips for
                    // size or read errors.
                    scanned++;
                    named += CheckFile(caseDir, file, toc, report);
                }
            }

            if (scanned == 0)
            {
                report.MarkSkipped(Check, "no dictionaries found");
                return;
            }
            report.MarkChecked(Check + " · " + named + " model " + (named == 1 ? "name" : "names") + " in " + scanned + " dictionaries");
        }

        private static int CheckFile(string caseDir, string file, FoamToC toc, PreflightReport report)
        {
            string[] lines;
            try
            {
                var info = new FileInfo(file);
                // Files over 2 MiB are skipped and contribute no names.
                if (info.Length > 2 * 1024 * 1024) return 0;   // not a dictionary worth reading
                lines = Util.CleanLinesForParsing(File.ReadAllLines(file));
            }
            catch { return 0; }

            string fileName = Path.GetFileName(file);
            string where = Relative(caseDir, file);

            int count = 0;
            foreach (string line in lines)
            {
                if (!TrySplitWordEntry(line, out string key, out string value)) continue;
                // Only controlDict's solver entry is excluded; a solver key in any other file is
                // still checked.
                if (SkipHere(fileName, key)) continue;

                bool? selectable = toc.IsSelectable(value, key);
                // Null means the tables have no verdict for this key, and the entry is neither
                // counted nor reported.
                if (selectable == null) continue;   // no verdict for this entry
                count++;
                if (!selectable.Value)
                {
                    IReadOnlyList<string> near = toc.Suggest(key, value, 3);
                    IReadOnlyList<string> valid = toc.Table(key);
                    string tail = near.Count > 0 ? "Did you mean " + Join(near, " or ") + "? " : string.Empty;
                    // The full list is shown only for eight or fewer valid types; longer tables
                    // give just the count.
                    tail += valid.Count <= 8
                        ? "Valid " + key + " types are: (" + string.Join(" ", valid) + ")."
                        : "This toolchain registers " + valid.Count + " " + key + " types.";
                    report.Add(PreflightSeverity.Error, Check,
                        "'" + value + "' is not a registered " + key + ", so the solver aborts at start-up.",
                        tail, where);
                }
            }
            return count;
        }

        /// <summary>
        /// Split a dictionary entry of the form <c>key value;</c> into its two bare words.
        /// Returns false for sub-dictionaries, listings, comments and anything that is not a
        /// plain two-word entry.
        /// </summary>
        internal static bool TrySplitWordEntry(string line, out string key, out string value)
        {
            // On every false return both outs are null, though the signature declares them
            // non-null.
            key = null; value = null;
            if (string.IsNullOrEmpty(line)) return false;
            string t = line.Trim();
            if (!t.EndsWith(";", StringComparison.Ordinal)) return false;
            t = t.Substring(0, t.Length - 1).Trim();

            int space = t.IndexOfAny(new[] { ' ', '\t' });
            if (space <= 0) return false;

            string k = t.Substring(0, space).Trim();
            string v = t.Substring(space + 1).Trim();
            // Both words must be bare identifiers, so quoted strings, numbers and paths are
            // rejected: "type kEpsilon;" splits, "nu 1e-05;" does not.
            if (!IsBareWord(k) || !IsBareWord(v)) return false;

            key = k; value = v;
            return true;
        }

        private static bool IsBareWord(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // The first character must be a letter, so a name starting with a digit or underscore
            // is not a bare word.
            if (!char.IsLetter(s[0])) return false;
            foreach (char c in s)
            {
                if (!char.IsLetterOrDigit(c) && c != '_') return false;
            }
            return true;
        }

        private static string Join(IReadOnlyList<string> items, string last)
        {
            // One item is quoted alone; otherwise the last item is joined with the given word,
            // e.g. 'a', 'b' or 'c'.
            if (items.Count == 1) return "'" + items[0] + "'";
            var quoted = new List<string>();
            foreach (string i in items) quoted.Add("'" + i + "'");
            return string.Join(", ", quoted.GetRange(0, quoted.Count - 1)) + last + quoted[quoted.Count - 1];
        }

        private static string Relative(string caseDir, string file)
        {
            try { return Path.GetRelativePath(caseDir, file).Replace(Path.DirectorySeparatorChar, '/'); }
            catch { return Path.GetFileName(file); }
        }
    }
}
