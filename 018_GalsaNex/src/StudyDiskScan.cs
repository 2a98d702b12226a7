/*
 * Builds a read-only summary of a study folder from what is on disk. Scan turns every mesh*
 * subfolder into a MeshScan, using its cell count and its 06_checkMesh.txt log. It turns every
 * case_* subfolder into a DirectionScan through ScanDirection, which reads the solver log, the
 * last residual segment, 0/ABLConditions, the 0/U and 0/nut patch types, the 0/zGround.* values,
 * constant/momentumTransport, controlDict and decomposeParDict. A file that is absent or fails to
 * parse leaves its own fields null or empty instead of stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using static GalsaNex.OpenFOAMLogParser;

namespace GalsaNex
{
    /// <summary>
    /// One direction case's headline facts, distilled from its own folder: the inlet speed, the y+ envelope, whether its
    /// solver log converged, and the version that wrote it. Degrees are parsed off the case name.
    /// </summary>
    public sealed class DirectionScan
    {
        public string CaseDir { get; init; }
        public string CaseName { get; init; }
        /// <summary>
        /// Null when the case name has no number after its last underscore.
        /// </summary>
        public double? Degrees { get; init; }
        /// <summary>
        /// FoamVersion, SolverLog and YPlus are all parsed from the same run_01_foamRun.txt in the
        /// case folder.
        /// </summary>
        public FoamVersion FoamVersion { get; init; }
        public OpenFOAMLogStatus SolverLog { get; init; }
        public IReadOnlyList<YPlusPatch> YPlus { get; init; }
        /// <summary>
        /// Residuals come from the last residual segment of the case. Plateau and Divergence are
        /// derived from it and are null whenever it is null.
        /// </summary>
        public ResidualsData Residuals { get; init; }
        public PlateauResult Plateau { get; init; }
        public DivergenceResult Divergence { get; init; }

        // Numbers off the case's own 0/ABLConditions.
        public double? Uref { get; init; }
        public double? Zref { get; init; }
        public double? Z0 { get; init; }
        // The ABLConditions zGround; the per-face values live in
        // PerFaceGroundMin/PerFaceGroundMax/PerFaceGroundFaces off the 0/zGround.<patch> files.
        public double? ZGround { get; init; }
        /// <summary>
        /// Min and max cover the values of all zGround patch files pooled together; both are null
        /// when PerFaceGroundFaces is 0.
        /// </summary>
        public double? PerFaceGroundMin { get; init; }
        public double? PerFaceGroundMax { get; init; }
        public int PerFaceGroundFaces { get; init; }

        // Settings read off the case files.
        public string TurbulenceModel { get; init; }
        public string InletVelocityType { get; init; }
        public string GroundNutType { get; init; }
        public string BuildingNutType { get; init; }
        public int? NumericsLevel { get; init; }
        /// <summary>
        /// Holds the parsed weights as rendered by their ToString, not the raw controlDict text.
        /// </summary>
        public string NumericsWeights { get; init; }
        /// <summary>
        /// True whenever controlDict has a warmupIterations key, whatever its value.
        /// </summary>
        public bool WarmupEnabled { get; init; }

        // Off system/controlDict; both stay empty when the case does not record them.
        public double? EndTime { get; init; }
        public double? PedestrianHeight { get; init; }

        // Off system/decomposeParDict.
        public string DecompositionMethod { get; init; }
        /// <summary>
        /// Null when numberOfSubdomains is absent or not an integer.
        /// </summary>
        public int? Subdomains { get; init; }
    }

    /// <summary>
    /// One mesh run inside a study and its -checkMesh verdict: cell count, worst non-orthogonality, worst skewness.
    /// </summary>
    public sealed class MeshScan
    {
        public string MeshDir { get; init; }
        public string MeshName { get; init; }
        /// <summary>
        /// Null when the cell count cannot be read; CheckMesh is parsed from 06_checkMesh.txt
        /// inside MeshDir.
        /// </summary>
        public long? CellCount { get; init; }
        public OpenFOAMLogParser.CheckMeshSummary CheckMesh { get; init; }
    }

    public sealed class StudyScan
    {
        public string StudyDir { get; init; }
        public string StudyName { get; init; }
        /// <summary>
        /// Both lists default to empty arrays, so a study folder that does not exist still yields
        /// empty lists rather than null.
        /// </summary>
        public IReadOnlyList<MeshScan> Meshes { get; init; } = Array.Empty<MeshScan>();
        public IReadOnlyList<DirectionScan> Directions { get; init; } = Array.Empty<DirectionScan>();
    }

    /// <summary>
    /// Reads the facts about a study off the study folder itself: every mesh*/ directory and every case_*/ directory,
    /// each reduced to a headline summary (cell count + -checkMesh verdict, inlet/y+ envelope, log convergence, per-face
    /// ground values, residual state with plateau and divergence detection). Read-only.
    /// </summary>
    public static class StudyDiskScan
    {
        public const string SolverLogName = "run_01_foamRun.txt";
        public const string CheckMeshLogName = "06_checkMesh.txt";

        public static StudyScan Scan(string studyDir)
        {
            // A blank or missing folder returns a scan that holds only the directory and its name.
            if (string.IsNullOrWhiteSpace(studyDir) || !Directory.Exists(studyDir))
                return new StudyScan { StudyDir = studyDir, StudyName = SafeName(studyDir) };

            var meshes = new List<MeshScan>();
            // Ordering compares whole paths as text, so case_10 sorts before case_2.
            foreach (var meshDir in Directory.GetDirectories(studyDir, "mesh*").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                meshes.Add(new MeshScan
                {
                    MeshDir = meshDir,
                    MeshName = Path.GetFileName(meshDir),
                    CellCount = PolyMeshInfo.TryReadCellCount(meshDir, out var cells) ? cells : null,
                    CheckMesh = OpenFOAMLogParser.ParseCheckMeshLog(Path.Combine(meshDir, CheckMeshLogName)),
                });
            }

            var directions = new List<DirectionScan>();
            foreach (var caseDir in Directory.GetDirectories(studyDir, "case_*").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                directions.Add(ScanDirection(caseDir));

            return new StudyScan { StudyDir = studyDir, StudyName = SafeName(studyDir), Meshes = meshes, Directions = directions };
        }

        // Collects the values of every 0/zGround.<patch> file; files that read back nothing contribute nothing.
        private static double[] PerFaceGround(string caseDir)
        {
            var zeroDir = Path.Combine(caseDir, "0");
            if (!Directory.Exists(zeroDir)) return Array.Empty<double>();
            var all = new List<double>();
            foreach (var file in Directory.EnumerateFiles(zeroDir, "zGround.*"))
            {
                // The patch name is the file-name suffix, so 0/zGround.ground gives patch ground.
                // Values from every patch go into one array.
                var patch = Path.GetFileName(file).Substring("zGround.".Length);
                var v = InletGroundField.ReadBack(caseDir, patch);
                if (v != null) all.AddRange(v);
            }
            return all.ToArray();
        }

        /// <summary>
        /// Assembles one DirectionScan. Each source is read on its own, so a bad file blanks only
        /// its own fields.
        /// </summary>
        private static DirectionScan ScanDirection(string caseDir)
        {
            var logPath = Path.Combine(caseDir, SolverLogName);
            var faceGround = PerFaceGround(caseDir);

            ResidualsData residuals = null;
            // Only the final entry returned by ForCase is parsed. IO, format, overflow and
            // argument errors leave residuals null; any other exception propagates out of the
            // scan.
            var segments = ResidualSegments.ForCase(caseDir);
            if (segments.Count > 0)
            {
                try
                {
                    residuals = Residuals.Parse(segments[segments.Count - 1]);
                }
                catch (Exception e) when (e is IOException || e is FormatException || e is OverflowException || e is ArgumentException) { }
            }

            // Inlet/ground numbers come from 0/ABLConditions; 0/U and 0/nut give the patch types.
            var ablConditions = ReadDict(Path.Combine(caseDir, "0", "ABLConditions"));
            var velocityField = ReadDict(Path.Combine(caseDir, "0", "U"));
            var nutField = ReadDict(Path.Combine(caseDir, "0", "nut"));
            var momentumTransport = ReadDict(Path.Combine(caseDir, "constant", "momentumTransport"));

            string turbulenceModel = null;
            // The model comes from the model entry inside the RAS sub-dictionary; a case without a
            // RAS block leaves it null.
            if (momentumTransport != null &&
                momentumTransport.TryGetFoamonary("RAS", out var ras) &&
                ras.TryGetText("model", out var rawModel)) turbulenceModel = rawModel?.Trim();

            // The numerics settings, the warmup switch and endTime live in system/controlDict.
            int? numericsLevel = null;
            string numericsWeights = null;
            bool warmupEnabled = false;
            double? endTime = null;
            var controlDict = ReadDict(Path.Combine(caseDir, "system", "controlDict"));

            var pedestrianHeight = WindRunSettings.ReadPedestrianHeight(controlDict);
            if (controlDict != null)
            {
                // A level that is missing or not an integer stays null, and weights are kept only
                // when NumericsWeights.TryParse accepts them.
                if (controlDict.TryGetText("numericsLevel", out var rawLevel) &&
                    int.TryParse(rawLevel?.Trim(), out var level)) numericsLevel = level;

                if (controlDict.TryGetText("numericsWeights", out var rawWeights) &&
                    GalsaNex.NumericsWeights.TryParse(rawWeights, out var weights)) numericsWeights = weights.ToString();

                warmupEnabled = controlDict.TryGetText("warmupIterations", out _); // missing key = disabled; any value = enabled

                // endTime is parsed with the invariant culture, so 2000 and 1e3 read the same way
                // on any locale.
                if (controlDict.TryGetText("endTime", out var rawEnd) &&
                    double.TryParse(rawEnd?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedEnd)) endTime = parsedEnd;
            }

            // decomposeParDict is a per-case file, so the scan reads THIS case's own dict.
            string decompositionMethod = null;
            int? subdomains = null;
            // Each key is handled separately, so a readable method with an unparsable count still
            // reports the method.
            var decomposeDict = ReadDict(Path.Combine(caseDir, "system", "decomposeParDict"));
            if (decomposeDict != null)
            {
                if (decomposeDict.TryGetText("method", out var rawMethod)) decompositionMethod = rawMethod?.Trim();
                if (decomposeDict.TryGetText("numberOfSubdomains", out var rawSubdomains) &&
                    int.TryParse(rawSubdomains?.Trim(), out var parsedSubdomains)) subdomains = parsedSubdomains;
            }

            // Plateau and Divergence are computed only when residuals were parsed. Patch types are
            // looked up under patches named exactly inlet, ground and building.
            var scan = new DirectionScan
            {
                CaseDir = caseDir,
                CaseName = Path.GetFileName(caseDir),
                Degrees = ParseDirectionDegrees(Path.GetFileName(caseDir)),
                FoamVersion = OpenFOAMLogParser.ParseFoamVersion(logPath),
                SolverLog = OpenFOAMLogParser.ParseSimulationLog(logPath),
                YPlus = OpenFOAMLogParser.ParseYPlusLog(logPath),
                Residuals = residuals,
                Plateau = residuals != null ? Residuals.DetectPlateau(residuals) : null,
                Divergence = residuals != null ? Residuals.DetectDivergence(residuals) : null,
                Uref = AblNumber(ablConditions, "Uref"),
                Zref = AblNumber(ablConditions, "Zref"),
                Z0 = AblNumber(ablConditions, "z0"),
                ZGround = AblNumber(ablConditions, "zGround"),
                PerFaceGroundMin = faceGround.Length == 0 ? null : faceGround.Min(),
                PerFaceGroundMax = faceGround.Length == 0 ? null : faceGround.Max(),
                PerFaceGroundFaces = faceGround.Length,
                InletVelocityType = PatchType(velocityField, "inlet"),
                GroundNutType = PatchType(nutField, "ground"),
                BuildingNutType = PatchType(nutField, "building"),
                TurbulenceModel = turbulenceModel,
                NumericsLevel = numericsLevel,
                NumericsWeights = numericsWeights,
                WarmupEnabled = warmupEnabled,
                EndTime = endTime,
                PedestrianHeight = pedestrianHeight,
                DecompositionMethod = decompositionMethod,
                Subdomains = subdomains,
            };
            return scan;
        }

        /// <summary>The number after the last underscore of a case name, e.g. "case_&lt;deg&gt;".</summary>
        public static double? ParseDirectionDegrees(string caseName)
        {
            // Examples: case_22.5 gives 22.5, and case_north gives null. A name with no underscore
            // gives null, and case_ with nothing after the underscore fails to parse and gives
            // null.
            if (string.IsNullOrWhiteSpace(caseName)) return null;
            var last = caseName.LastIndexOf('_');
            if (last < 0) return null;
            return double.TryParse(caseName.Substring(last + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        /// <summary>
        /// Returns null when the file is absent or when reading or parsing throws for any reason,
        /// so every caller has to handle null.
        /// </summary>
        private static Foamonary ReadDict(string path)
        {
            if (!File.Exists(path)) return null;
            try { return Util.ParseOFDictionaryNew(File.ReadAllLines(path)); }
            catch { return null; }
        }

        /// <summary>
        /// Turns the success flag from FoamScalar.TryRead into a nullable value.
        /// </summary>
        private static double? AblNumber(Foamonary dict, string key) => FoamScalar.TryRead(dict, key, out var v) ? v : null;

        /// <summary>
        /// Walks from boundaryField to the named patch and then to its type entry, returning null
        /// at the first missing or null step. Otherwise it returns the trimmed type text.
        /// </summary>
        private static string PatchType(Foamonary? field, string patch)
        {
            if (field == null || !field.TryGetFoamonary("boundaryField", out var bf) || bf == null) return null;
            if (!bf.TryGetFoamonary(patch, out var p) || p == null) return null;
            return p.TryGetText("type", out var t) ? t?.Trim() : null;
        }

        /// <summary>
        /// Trailing separators are trimmed first because Path.GetFileName returns an empty string
        /// for a path that ends in one; with the trim, /runs/studyA/ gives studyA.
        /// </summary>
        private static string SafeName(string dir) =>
            string.IsNullOrWhiteSpace(dir) ? "" : Path.GetFileName(dir.TrimEnd('/', '\\'));
    }
}
