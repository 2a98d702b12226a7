/*
 * Produces a probes function object for a case, either as a standalone dictionary written under
 * system/ or as inline text for controlDict, and builds the postProcess shell commands that run
 * it. TimeArg turns the time selection into a command-line option for both the serial and the
 * decomposed command builders. ShouldRunParallel reads the subdomain count through
 * TryReadSubdomains and checks for processor directories, so a caller can choose between the
 * single serial command and the decompose, parallel-run and cleanup sequence from
 * PostProcessCommands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex
{
    public static class ProbeFunctionObject
    {
        public const string FoamPostProcess = "foamPostProcess";
        /// <summary>Below this many probe points, <see cref="ShouldRunParallel"/> keeps the probe serial - the serial probe wins on start-up cost.</summary>
        public const int ParallelProbeMinPoints = 500;

        /// <summary>
        /// Nests the probe entries under one key named probeName in a fresh root. Coordinates are
        /// printed with the invariant culture, so the point 1.5, 2, 0.25 becomes (1.5 2 0.25) on
        /// any locale. Each point needs at least three components, and any beyond the third are
        /// ignored.
        /// </summary>
        public static Foamonary BuildDict(string probeName, IReadOnlyList<string> fields, IReadOnlyList<double[]> points, InterpolationScheme scheme)
        {
            var dict = new Foamonary();
            dict.AddValue("type", "probes");
            dict.AddValue("libs", "(\"libsampling.so\")");
            dict.AddValue("writeControl", "writeTime");
            dict.AddValue("interpolationScheme", scheme.ToString());
            // Field names are joined with single spaces, so U and p give ( U p ).
            dict.AddValue("fields", "( " + string.Join(" ", fields) + " )");

            var locations = new Foamist();
            foreach (var p in points)
                locations.AddValue($"({p[0].ToString(CultureInfo.InvariantCulture)} {p[1].ToString(CultureInfo.InvariantCulture)} {p[2].ToString(CultureInfo.InvariantCulture)})");
            dict.AddFoamist("probeLocations", locations);

            var root = new Foamonary();
            root.AddFoamanary(probeName, dict);
            return root;
        }

        /// <summary>
        /// Lists the files directly under caseDir/system whose text has a line that starts with the
        /// file's own name followed by an opening brace, and that also contain a type probes; entry
        /// anywhere. For example, a file probes1 holding probes1 { type probes; ... } is listed.
        /// Files that throw on reading are skipped. A missing system folder gives an empty list,
        /// and the result is sorted case-insensitively.
        /// </summary>
        public static IReadOnlyList<string> FindProbeDictNames(string caseDir)
        {
            var systemDir = Path.Combine(caseDir, "system");
            if (!Directory.Exists(systemDir)) return Array.Empty<string>();
            var found = new List<string>();
            foreach (var file in Directory.EnumerateFiles(systemDir))
            {
                var name = Path.GetFileName(file);
                try
                {
                    var text = File.ReadAllText(file);
                    if (Regex.IsMatch(text, @"(^|\n)\s*" + Regex.Escape(name) + @"\s*\{") &&
                        Regex.IsMatch(text, @"\btype\s+probes\s*;")) found.Add(name);
                }
                catch { }
            }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found;
        }

        public static void WriteDict(string caseDir, string probeName, Foamonary dict)
            => new DictionaryContainer(new Address(TopFolder.system, probeName), dict).Write(caseDir);

        public static void Write(string caseDir, string probeName, IReadOnlyList<string> fields, IReadOnlyList<double[]> points, InterpolationScheme scheme)
            => WriteDict(caseDir, probeName, BuildDict(probeName, fields, points, scheme));

        /// <summary>
        /// Renders the dict the way it sits inside controlDict functions{} (scalars as plain key values, vectors as parenthesized lists).
        /// </summary>
        public static string BuildInlineFunctionText(string probeName, IReadOnlyList<string> fields, IReadOnlyList<double[]> points, InterpolationScheme scheme)
        {
            // Emits the same entries as BuildDict, in fixed order with hand-aligned padding, so a
            // change to either method needs the matching change in the other.
            var sb = new StringBuilder();
            sb.Append(probeName).Append('\n').Append("{\n");
            sb.Append("    type            probes;\n");
            sb.Append("    libs            ").Append("(\"libsampling.so\")").Append(";\n");
            sb.Append("    writeControl    writeTime;\n");
            sb.Append("    interpolationScheme ").Append(scheme).Append(";\n");
            sb.Append("    fields          ( ").Append(string.Join(" ", fields)).Append(" );\n");
            sb.Append("    probeLocations\n    (\n");
            foreach (var p in points)
                sb.Append("        (").Append(p[0].ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(p[1].ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(p[2].ToString(CultureInfo.InvariantCulture)).Append(")\n");
            sb.Append("    );\n}");
            return sb.ToString();
        }

        /// <summary>
        /// Every argument fragment carries its own trailing space, so an empty fragment leaves no
        /// gap. Probe probes1 with no region and no time gives postProcess -func probes1
        /// -latestTime, piped into tee on postProcess.log; region air inserts -region air before
        /// -func.
        /// </summary>
        public static string PostProcessCommand(string probeName, string region, string executable = "postProcess", string? time = null)
        {
            var regionArg = string.IsNullOrEmpty(region) ? "" : $"-region {region} ";
            var timeArg = TimeArg(time);
            return $"{executable} {regionArg}-func {probeName} {timeArg}2>&1 | tee -a \"postProcess.log\"";
        }

        /// <summary>
        /// Returns an option string ending in a space, or nothing at all. A numeric value is
        /// trimmed and quoted, so " 0.5" becomes -time "0.5". Text that matches neither keyword and
        /// does not parse as an invariant-culture number throws ArgumentException before any
        /// command is built.
        /// </summary>
        private static string TimeArg(string? time)
        {
            // Default latestTime; "all" passes no time option so every time is sampled.
            if (string.IsNullOrEmpty(time) || string.Equals(time, "latestTime", StringComparison.OrdinalIgnoreCase)) return "-latestTime ";
            if (string.Equals(time, "all", StringComparison.OrdinalIgnoreCase)) return "";
            var value = time.Trim();
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                throw new ArgumentException($"Invalid probe time '{time}': expected empty (latest), 'latestTime', 'all', or a number.", nameof(time));
            return $"-time \"{value}\" ";
        }

        /// <summary>
        /// The command sequence for one probe: the one-liner <see cref="PostProcessCommand"/> for a serial run,
        /// or decomposePar + parallel postProcess + removal of the processor directories for a decomposed case.
        /// </summary>
        public static IReadOnlyList<string> PostProcessCommands(string probeName, string region, string executable = "postProcess", string? time = null, int subdomains = 1, string mpiLauncher = "mpirun")
        {
            // One subdomain or fewer, including the 0 that comes from an unreadable
            // decomposeParDict, yields the one-entry serial list.
            if (subdomains <= 1) return new[] { PostProcessCommand(probeName, region, executable, time) };
            var regionArg = string.IsNullOrEmpty(region) ? "" : $"-region {region} ";
            // The time option is resolved before the list is built, so an invalid time throws
            // without producing a partial sequence. decomposePar and the parallel run receive the
            // same option, so both act on the same times.
            var timeArg = TimeArg(time);
            // The order matters: decomposePar -force creates the processor directories that the
            // parallel run reads, and the last step deletes every processor* directory in the
            // case.
            return new[]
            {
                $"decomposePar -force {timeArg}2>&1 | tee -a \"postProcess.log\"",
                $"{SimpleWindSteps.Mpi(mpiLauncher, subdomains)} {executable} {regionArg}-func {probeName} {timeArg}-parallel 2>&1 | tee -a \"postProcess.log\"",
                "rm -rf processor*",
            };
        }

        /// <summary>
        /// One command sampling the plan's times across every processor directory with -parallel;
        /// a collated plan adds <c>-fileHandler collated</c>.
        /// </summary>
        public static string DecomposedPostProcessCommand(string funcName, string region, string executable, DecomposedProbePlan plan, string mpiLauncher = "mpirun")
        {
            // A null plan, fewer than one rank or an empty time list each throw before any text is
            // built. Only the parallel run step is emitted, and the plan's TimeSelector is always
            // passed quoted to -time.
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (plan.Ranks < 1) throw new ArgumentException($"A decomposed probe needs at least one rank; the plan carries {plan.Ranks}.", nameof(plan));
            if (plan.Times == null || plan.Times.Count == 0)
                throw new ArgumentException("A decomposed probe plan must name at least one time.", nameof(plan));
            var regionArg = string.IsNullOrEmpty(region) ? "" : $"-region {region} ";
            var timeArg = $"-time \"{plan.TimeSelector}\" ";
            var collatedArg = plan.Collated ? "-fileHandler collated " : "";
            return $"{SimpleWindSteps.Mpi(mpiLauncher, plan.Ranks)} {executable} {regionArg}-func {funcName} {timeArg}{collatedArg}-parallel 2>&1 | tee -a \"postProcess.log\"";
        }

        /// <summary>
        /// Runs the probe in parallel only when several subdomains exist, the point count reaches
        /// <see cref="ParallelProbeMinPoints"/>, the selection is not "all", and no processor directory exists yet.
        /// </summary>
        public static bool ShouldRunParallel(string caseDir, int pointCount, string? time, out int subdomains)
        {
            // subdomains is assigned first, so the caller gets the count even when the answer is
            // false. With 4 subdomains, 800 points, a null time and no processor directories the
            // result is true; the same case with 300 points gives false.
            subdomains = TryReadSubdomains(caseDir);
            if (subdomains <= 1) return false;
            if (pointCount < ParallelProbeMinPoints) return false;
            if (string.Equals((time ?? "").Trim(), "all", StringComparison.OrdinalIgnoreCase)) return false;
            // A case that already has processor directories stays serial, because the parallel
            // sequence forces a fresh decomposition and then deletes every processor* directory.
            return !HasProcessorDirs(caseDir);
        }

        /// <summary>
        /// Returns 0 when the file is absent, the key is missing, the value is not an integer, or
        /// reading or parsing throws. Callers treat 0 and 1 alike as serial.
        /// </summary>
        public static int TryReadSubdomains(string caseDir)
        {
            var path = Path.Combine(caseDir, "system", "decomposeParDict");
            if (!File.Exists(path)) return 0;
            try
            {
                var dict = Util.ParseOFDictionaryNew(File.ReadAllLines(path));
                if (dict.TryGetText("numberOfSubdomains", out var raw) &&
                    int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                    return n;
            }
            catch { }
            return 0;
        }

        private static bool HasProcessorDirs(string caseDir)
        {
            try { return Directory.EnumerateDirectories(caseDir, "processor*").Any(); }
            // An unreadable case dir is treated as having processor directories.
            catch { return true; }
        }
    }
}
