using System.Globalization;

namespace GalsaNex
{
    /// <summary>
    /// Builds and locates a <c>streamlines</c> functionObject dict (and its
    /// particle-track output). The generator emits
    /// `functions { streamlines { ... } }`, and the tracks land at
    /// postProcessing/.../&lt;name&gt;/&lt;time&gt;/tracks.vtk.
    /// </summary>
    public static class StreamlinesFunctionObject
    {
        /// <summary>
        /// A `lineUniform` seed sample set: <paramref name="nPoints"/> release points spaced evenly
        /// between <paramref name="seedStart"/> and <paramref name="seedEnd"/>.
        /// </summary>
        public static Foamonary BuildDict(
            string name,
            IReadOnlyList<string> fields,
            StreamlineDirection direction,
            double[] seedStart,
            double[] seedEnd,
            int nPoints,
            int lifeTime = 10000, int nSubCycle = 5)
        {
            // lineUniform releases nPoints evenly spaced along the segment, including its end
            // points.
            Foamonary seedSampleSet = new();
            seedSampleSet.AddValue("type", "lineUniform");
            seedSampleSet.AddValue("axis", "xyz");
            seedSampleSet.AddValue("start", Triple(seedStart));
            seedSampleSet.AddValue("end", Triple(seedEnd));
            // Invariant culture keeps the number free of locale group separators.
            seedSampleSet.AddValue("nPoints", nPoints.ToString(CultureInfo.InvariantCulture));

            return BuildDictCore(name, fields, direction, seedSampleSet, lifeTime, nSubCycle);
        }

        /// <summary>
        /// A `points` seed sample set: the release points exactly as the caller
        /// gave them, so nothing is seeded outside the caller's set.
        /// </summary>
        public static Foamonary BuildDict(
            string name,
            IReadOnlyList<string> fields,
            StreamlineDirection direction,
            IReadOnlyList<double[]> seedPoints,
            int lifeTime = 10000, int nSubCycle = 5)
        {
            // Emit one triple per point.
            Foamist points = new();
            // Points must have at least three components; any extra components are ignored.
            foreach (double[] p in seedPoints)
                points.AddValue(Triple(p));
            Foamonary seedSampleSet = new();
            seedSampleSet.AddValue("type", "points");
            seedSampleSet.AddValue("axis", "xyz");
            // "ordered yes" keeps the points in the order given.
            seedSampleSet.AddValue("ordered", "yes");
            seedSampleSet.AddFoamist("points", points);

            return BuildDictCore(name, fields, direction, seedSampleSet, lifeTime, nSubCycle);
        }

        /// <summary>
        /// Assemble a streamlines functionObject dict around a caller-supplied seedSampleSet.
        /// The core OpenFOAM streamlines options only.
        /// </summary>
        private static Foamonary BuildDictCore(
            string name,
            IReadOnlyList<string> fields,
            StreamlineDirection direction,
            Foamonary seedSampleSet,
            int lifeTime,
            int nSubCycle)
        {
            Foamonary streamlines = new();
            streamlines.AddValue("type", "streamlines");
            // The streamlines functionObject lives in libfieldFunctionObjects.so.
            streamlines.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
            // Tracks are written only at write times, which FindTracksFile relies on when it looks
            // for time folders.
            streamlines.AddValue("writeControl", "writeTime");
            // VTK output is what StreamlineTracksVtk parses; the writer must also stay in ASCII,
            // since the parser rejects BINARY.
            streamlines.AddValue("setFormat", "vtk");
            // Names the velocity field the particles follow.
            streamlines.AddValue("U", "U");
            // Relies on the enum member names matching the OpenFOAM keywords.
            streamlines.AddValue("direction", direction.ToString());
            // The names are joined unchecked, so a name containing a space or bracket corrupts the
            // list.
            streamlines.AddValue("fields", "( " + string.Join(" ", fields) + " )");
            streamlines.AddValue("lifeTime", lifeTime.ToString(CultureInfo.InvariantCulture));
            streamlines.AddValue("nSubCycle", nSubCycle.ToString(CultureInfo.InvariantCulture));
            streamlines.AddValue("cloudName", "particleTracks");
            streamlines.AddFoamanary("seedSampleSet", seedSampleSet);

            Foamonary root = new();
            // Wrapped under name so the result can sit inside a functions block keyed by that
            // name.
            root.AddFoamanary(name, streamlines);
            return root;
        }

        /// <summary>
        /// string.Create applies the invariant culture to the interpolated holes, giving "(1.5 0
        /// 2)" under any locale.
        /// </summary>
        private static string Triple(double[] p) =>
            string.Create(CultureInfo.InvariantCulture, $"({p[0]} {p[1]} {p[2]})");

        /// <summary>The fields the dict's `fields ( ... )` line asks for, with `U` always
        /// present first. The dict handed in is parsed directly.</summary>
        public static IReadOnlyList<string> TrackedFields(Foamonary dict, string name)
        {
            // U is always first so that StreamlineTrack.Speeds has its field even when the dict
            // does not list it.
            List<string> set = ["U"];
            if (dict == null)
                return set;

            // Use the child named <name> when present, otherwise the dict itself.
            Foamonary streamlines = dict;
            // Accepts either the root dict from BuildDict or the inner streamlines dict.
            if (!string.IsNullOrEmpty(name) && dict.TryGetFoamonary(name, out Foamonary? child) && child != null)
                streamlines = child;

            string fieldsLine;
            if (streamlines.TryGetText("fields", out fieldsLine) && fieldsLine != null)
            {
                // Splitting on brackets and whitespace turns "( U p k )" into U, p, k.
                foreach (string tok in fieldsLine.Split(['(', ')', ' ', '\t'],
                         StringSplitOptions.RemoveEmptyEntries))
                {
                    // Skips duplicates, so listing U again does not repeat it.
                    if (!set.Contains(tok))
                        set.Add(tok);
                }
            }
            return set;
        }

        /// <summary>
        /// Post-process command for the dict. MPI-decomposed whenever a decomposed
        /// plan can be made, otherwise a plain post-process command. Returns null
        /// (with <paramref name="reason"/> set) when there are no solved results
        /// to extract from.
        /// </summary>
        public static IReadOnlyList<string>? PostProcessCommands(
            string caseDir,
            string name,
            string region,
            IReadOnlyList<string>? fields,
            string time,
            string executable,
            string mpiLauncher,
            out int mpiRanks,
            out DecomposedProbePlan? decomposed,
            out string? reason)
        {
            mpiRanks = 0;
            decomposed = null;
            reason = null;

            string? planAbort = null;
            // A decomposed plan is tried only when the case looks decomposed for this time.
            if (DecomposedProbing.ShouldProbeDecomposed(caseDir, time))
            {
                DecomposedProbing.TryPlan(caseDir, region, fields, time, out decomposed, out planAbort);
            }

            // A decomposed plan takes priority and skips the solved-results check below.
            if (decomposed != null)
            {
                mpiRanks = decomposed.Ranks;
                string command = ProbeFunctionObject.DecomposedPostProcessCommand(
                    name, region, executable, decomposed, mpiLauncher);
                return [command];
            }

            // Reached when there is no plan; any planning failure message is appended to the
            // reason.
            if (!ProbeCaseReadiness.HasSolvedResults(caseDir))
            {
                reason = "No solved timestep greater than 0. Run the simulation before post-processing." +
                         (planAbort == null ? "" : " " + planAbort);
                return null;
            }

            // A single serial command.
            return [ProbeFunctionObject.PostProcessCommand(name, region, executable, time)];
        }

        public static void WriteDict(string caseDir, string name, Foamonary dict)
        {
            // The dict is written under system/ with the given name.
            DictionaryContainer system = new(new Address(TopFolder.system, name), dict);
            system.Write(caseDir);
        }

        /// <summary>
        /// Locate tracks.vtk for the (name, region) pair under
        /// postProcessing/&lt;region&gt;/&lt;name&gt;/&lt;time&gt;/tracks.vtk (the time folder is the
        /// latest one holding the file, or the requested time). Returns null if the file is absent.
        /// </summary>
        public static string? FindTracksFile(string caseDir, string name, string region = "", string? time = null)
        {
            string root = Path.Combine(caseDir, "postProcessing");
            if (!string.IsNullOrEmpty(region))
                root = Path.Combine(root, region);
            root = Path.Combine(root, name);
            if (!Directory.Exists(root))
                return null;

            // An explicit time is matched numerically against the folder names.
            bool wantsLatest = string.IsNullOrEmpty(time) || string.Equals(time, "latestTime", StringComparison.OrdinalIgnoreCase);
            double wanted = 0;
            // An unparseable time returns null instead of falling back to the latest.
            if (!wantsLatest && !double.TryParse(time!.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out wanted))
                return null;

            string? latest = null;
            double newest = double.NegativeInfinity;
            foreach (string dir in Directory.EnumerateDirectories(root))
            {
                // Folders whose names are not numbers are skipped.
                if (!double.TryParse(Path.GetFileName(dir), NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
                    continue;

                string file = Path.Combine(dir, "tracks.vtk");
                // Time folders without a tracks.vtk never count, even when they are newer.
                if (!File.Exists(file))
                    continue;

                if (wantsLatest)
                {
                    if (t > newest)
                    {
                        newest = t;
                        latest = file;
                    }
                }
                else if (Math.Abs(t - wanted) < 1e-12)
                {
                    return file;
                }
            }
            return wantsLatest ? latest : null;
        }
    }
}
