using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace GalsaNex
{
    /// <summary>
    /// Structural validation of a written case — everything OpenFOAM checks at start-up, so a
    /// defect is reported in seconds rather than after a queue wait, a decomposition and a
    /// start-up that aborts on the first bad line.
    ///
    /// <para>
    /// <b>Read before you add a check.</b> A check belongs here only if <i>OpenFOAM itself</i>
    /// aborts on the condition, or if it would fail a run. Advisory formatting rules do not
    /// belong here.
    /// </para>
    /// </summary>
    public static class CasePreflight
    {
        /// <summary>How far along the case is. Some missing pieces are expected at an early stage.</summary>
        public enum Stage
        {
            /// <summary>Freshly written — the mesh does not exist yet.</summary>
            Written,
            /// <summary>Meshing has been attempted.</summary>
            Meshing,
            /// <summary>About to solve — everything must be present.</summary>
            Solving
        }

        // A quoted #include directive at the start of a line.
        private static readonly Regex IncludeDirective =
            new Regex(@"^\s*#include\s+""([^""]+)""", RegexOptions.Compiled);

        /// <summary>
        /// Run every structural check against a written case directory.
        /// </summary>
        public static PreflightReport Run(string caseDir, Stage stage = Stage.Written, FoamToC? toc = null)
        {
            var report = new PreflightReport();
            // With no directory there is nothing to check, so this is the only finding and nothing
            // is marked checked or skipped.
            if (string.IsNullOrEmpty(caseDir) || !Directory.Exists(caseDir))
            {
                report.Add(PreflightSeverity.Error, "case", "the case directory does not exist.",
                    "Write the case before checking it.");
                return report;
            }

            // Each check records its own finding or skip, so a failure in one does not stop the
            // others.
            CheckControlDict(caseDir, stage, report);
            CheckMesh(caseDir, stage, report);
            CheckIncludes(caseDir, report);

            // A split mesh is checked per region — each region has its own boundary file and its
            // own 0/<region>/ field directory. A single-region case is checked once at the root.
            IReadOnlyList<string> regions = PolyMeshBoundary.Regions(caseDir);
            // No region directories means a single-region case, checked at the root with an empty
            // region name.
            if (regions.Count == 0)
                BoundaryFieldCheck.Run(caseDir, string.Empty, report);
            else
                foreach (string region in regions)
                    BoundaryFieldCheck.Run(caseDir, region, report);

            SelectableNameCheck.Run(caseDir, toc, report);

            return report;
        }

        // ---------------------------------------------------------------- controlDict

        private static void CheckControlDict(string caseDir, Stage stage, PreflightReport report)
        {
            const string check = "controlDict";
            string path = Path.Combine(caseDir, "system", "controlDict");
            if (!File.Exists(path))
            {
                report.Add(PreflightSeverity.Error, check, "system/controlDict is missing.",
                    "Every OpenFOAM utility reads it first — nothing will run. Re-write the case.");
                return;
            }

            string[] lines;
            // A controlDict that exists but cannot be read is skipped, not reported as missing.
            try { lines = Util.CleanLinesForParsing(File.ReadAllLines(path)); }
            catch (Exception ex) { report.MarkSkipped(check, "unreadable (" + ex.GetType().Name + ")"); return; }

            // Key/value assignments in file order — the first occurrence of a key is kept.
            var top = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Only lines ending in ';' count as assignments, so keys inside sub-dictionaries
                // are gathered too; the first one found is kept.
                if (!line.EndsWith(";", StringComparison.Ordinal)) continue;
                line = line.Substring(0, line.Length - 1).Trim();
                int space = line.IndexOfAny(new[] { ' ', '\t' });
                if (space <= 0) continue;
                string key = line.Substring(0, space).Trim();
                if (!top.ContainsKey(key)) top[key] = line.Substring(space + 1).Trim();
            }

            if (!top.ContainsKey("solver") && !top.ContainsKey("application"))
                report.Add(PreflightSeverity.Warning, check,
                    "controlDict names neither a 'solver' (OpenFOAM 11+) nor an 'application' (10 and earlier).",
                    "foamRun will not know what to run. Check the case template.", "system/controlDict");

            // Compared only at the solving stage and only when both times parse as
            // invariant-culture numbers; a word value such as latestTime is left alone.
            if (stage == Stage.Solving
                && TryTime(top, "startTime", out double start) && TryTime(top, "endTime", out double end)
                && end <= start)
                report.Add(PreflightSeverity.Warning, check,
                    "endTime (" + top["endTime"] + ") is not after startTime (" + top["startTime"] + ").",
                    "The solver writes the initial state and stops. Raise endTime.", "system/controlDict");

            report.MarkChecked(check);
        }

        private static bool TryTime(IReadOnlyDictionary<string, string> values, string key, out double time)
        {
            time = 0;
            return values.TryGetValue(key, out string? text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out time);
        }

        // ---------------------------------------------------------------- mesh

        private static void CheckMesh(string caseDir, Stage stage, PreflightReport report)
        {
            const string check = "mesh";
            var regions = PolyMeshBoundary.Regions(caseDir);
            bool hasMesh = PolyMeshBoundary.TryRead(caseDir, out _, "")
                        || regions.Count > 0;

            // A decomposed case keeps its mesh under processor*/ — still a mesh.
            bool decomposed = Directory.Exists(caseDir)
                && System.Linq.Enumerable.Any(
                    Directory.EnumerateDirectories(caseDir, "processor*"));

            // A root mesh or any region mesh counts as meshed, whatever the stage.
            if (hasMesh || regions.Count > 0)
            {
                report.MarkChecked(check + (regions.Count > 0 ? " · " + regions.Count + " regions" : ""));
                return;
            }

            // Before solving a missing mesh is never an error, even for a decomposed case.
            if (stage != Stage.Solving)
            {
                // Early pre-flight on a fresh case: silence is honest — the case legitimately
                // has no mesh until OpenFOAM has had the chance to refine or convert one.
                report.MarkSkipped(check, "not meshed yet, which is expected before meshing");
                return;
            }
            if (decomposed)
            {
                report.Add(PreflightSeverity.Note, check,
                    "the case root has no mesh, but processor*/ directories do — this is a decomposed case.",
                    "Nothing to do; reconstructPar is only needed to read results serially.");
                report.MarkChecked(check + " · decomposed");
                return;
            }
            report.Add(PreflightSeverity.Error, check,
                "there is no mesh — constant/polyMesh does not exist.",
                "Run meshing before solving; decomposePar aborts on a missing 'points' file.");
        }

        // ---------------------------------------------------------------- includes

        private static void CheckIncludes(string caseDir, PreflightReport report)
        {
            const string check = "includes";
            int scanned = 0, resolved = 0;

            foreach (string directory in new[] { "0", "constant", "system" })
            {
                string full = Path.Combine(caseDir, directory);
                if (!Directory.Exists(full)) continue;

                foreach (string file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                {
                    // polyMesh files are large and hold no #include, so they are left unscanned.
                    if (file.Contains(Path.DirectorySeparatorChar + "polyMesh" + Path.DirectorySeparatorChar,
                                      StringComparison.Ordinal))
                        continue;

                    string[] lines;
                    try
                    {
                        // Files over 2 MiB, and any that cannot be read, are neither scanned nor
                        // counted.
                        if (new FileInfo(file).Length > 2 * 1024 * 1024) continue;
                        lines = File.ReadAllLines(file);
                    }
                    catch { continue; }
                    scanned++;

                    foreach (string raw in lines)
                    {
                        // Only quoted #include is matched; #includeEtc and other directives are
                        // not checked here.
                        Match m = IncludeDirective.Match(raw);
                        if (!m.Success) continue;
                        string target = m.Groups[1].Value;
                        // A quoted #include is accepted when it resolves beside the including file
                        // or at the case root.
                        string beside = Path.Combine(Path.GetDirectoryName(file) ?? caseDir!, target);
                        string parallelRoot = Path.Combine(caseDir, target);
                        if (File.Exists(beside) || File.Exists(beside + ".gz")
                            || File.Exists(parallelRoot) || File.Exists(parallelRoot + ".gz"))
                        {
                            resolved++;
                            continue;
                        }
                        report.Add(PreflightSeverity.Error, check,
                            "includes \"" + target + "\", which does not exist beside it or at the case root.",
                            "OpenFOAM aborts reading the file. Check the component that writes " + target + " ran.",
                            Relative(caseDir, file));
                    }
                }
            }

            // No readable dictionary under 0/, constant/ or system/ counts as skipped, not passed.
            if (scanned == 0) { report.MarkSkipped(check, "no dictionaries to scan"); return; }
            report.MarkChecked(check + " · " + resolved + " resolved");
        }

        private static string Relative(string caseDir, string file)
        {
            try { return Path.GetRelativePath(caseDir, file).Replace(Path.DirectorySeparatorChar, '/'); }
            catch { return Path.GetFileName(file); }
        }
    }
}
