using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using GUI;
using GalsaNex;
using Newtonsoft.Json;
using Rhino.Geometry;

namespace Outdoor
{
    public partial class OutdoorCase : IProbeTarget, IEngineConfiguredCase, IStreamlineTarget, IRunnableCase, ICaseInfo, ICheckableGeometry, IUserExtrasHost
    {
        // GUI.ICaseInfo (case registry/summary).
        public string CaseName => Name;
        public string CaseKind => "Outdoor";
        public Mesh? DisplayMesh => BuildingMesh;   // terrain-only cases show no preview (deliberate)
        public Box DomainBox => Domain;

        // ICheckableGeometry — the Check panel's survey; same terrain-only exclusion as DisplayMesh.
        Mesh? ICheckableGeometry.CheckBuildingMesh => BuildingMesh;
        IReadOnlyList<Mesh> ICheckableGeometry.CheckTreeMeshes =>
            MeshCase.PorousTrees.Count > 0 ? [.. MeshCase.PorousTrees.Select(t => t.Geometry)] : [];
        string ICheckableGeometry.CheckCaseDir => StudyDir;

        /// <summary>
        /// Create a new Outdoor Case with a single mesh.
        /// </summary>
        public OutdoorCase(string name, string workDir, OutdoorMeshCase meshCase, List<OutdoorDirectionCase> directionCases)
            : this(name, workDir, new List<OutdoorMeshCase> { meshCase }, directionCases)
        {
        }

        /// <summary>
        /// Root folder that holds the study's shared mesh cases and per-direction cases.
        /// One mesh can drive several directions, so each mesh track gets its own <c>mesh_DDD</c> folder
        /// and each direction its own <c>case_DDD</c> folder (<see cref="DirectionCaseName"/>) at the study root.
        /// </summary>
        public string StudyDir => Path.Combine(WorkDir, Name);

        // IUserExtrasHost — the study's extras, adopted by every case at write.
        public IReadOnlyList<string> ExtrasRegions => Array.Empty<string>();
        public string ExtrasLimitations => string.Empty;

        public IReadOnlyList<string> ExtrasRegionDirs => MeshCases.Select(c => c.CaseDir).ToList();
        public IReadOnlyList<string> PreflightDirectories =>
            MeshCases.Select(c => c.CaseDir).Concat(DirectionCases.Select(c => c.CaseDir)).ToList();
        public IReadOnlyList<string> ExtrasFunctionDirs => DirectionCases.Select(c => c.CaseDir).ToList();

        /// <summary>
        /// The first (primary) mesh case. New code should use <see cref="MeshCases"/>.
        /// </summary>
        public OutdoorMeshCase MeshCase => MeshCases[0];
        public Box Domain => MeshCase.Domain;
        public Box Refinement => MeshCase.Refinement;
        public Mesh? BuildingMesh => MeshCase.BuildingMesh;
        public Mesh? TerrainMesh => MeshCase.TerrainMesh;
        public Plane OutdoorPlane => MeshCase.OutdoorPlane;

        /// <summary>
        /// Write all cases and run files to disk.
        /// </summary>
        public string WriteAll(bool parallel = true, int? cpuCount = null, string probeName = "probes", bool writeRunScripts = true)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"--- WIND STUDY '{Name}' WRITING LOGS ---");
            Directory.CreateDirectory(StudyDir);

            // Push the study's extras onto every case (mesh cases too). Adopt, not overlay: the case
            // keeps the study's set and must not inherit whatever a previous write left behind.
            if (!Extras.IsEmpty)
            {
                foreach (var meshCase in MeshCases) meshCase.Extras.Adopt(Extras);
                foreach (var directionCase in DirectionCases) directionCase.Extras.Adopt(Extras);
            }

            foreach (var meshCase in MeshCases)
            {
                sb.AppendLine($"-- mesh case ({meshCase.Name}) --");
                sb.AppendLine(meshCase.WriteCase());
                // Runs after WriteCase so leftover runner files from older layouts are removed
                // from the freshly written mesh folder.
                DeleteLegacyTopoSetRunners(meshCase);
            }

            foreach (var directionCase in DirectionCases)
            {
                sb.AppendLine($"-- direction case ({directionCase.Name}) --");
                sb.AppendLine(directionCase.WriteCase());
            }

            if (writeRunScripts)
                sb.AppendLine(WriteRunScripts(parallel, cpuCount, probeName));

            // The study identity file — lets a later Grasshopper session load this study and audit it.
            try { global::GalsaNex.StudyManifest.Save(StudyDir, BuildManifest(Engine)); }
            catch (Exception ex) { sb.AppendLine($"Study manifest skipped: {ex.Message}"); }
            return sb.ToString();
        }

        /// <summary>
        /// Measure the study's worst blockage for the Check panel. Null when the study has nothing to measure against.
        /// </summary>
        public (BlockageRatios Ratios, string Scope, string Levers)? ComputeBlockage()
        {
            // A cylinder domain looks the same from every direction: the building's horizontal diagonal
            // against the cylinder's diameter.
            if (MeshCase is CylinderMeshCase cylinder)
            {
                var mesh = cylinder.BuildingMesh;
                if (mesh is null || mesh.Vertices.Count == 0) return null;
                var bb = mesh.GetBoundingBox(true);
                // The horizontal diagonal of the bounding box is the widest face the building can
                // show to any wind direction; a 30 by 40 footprint gives 50.
                double worstWidth = Math.Sqrt(
                    (bb.Max.X - bb.Min.X) * (bb.Max.X - bb.Min.X) + (bb.Max.Y - bb.Min.Y) * (bb.Max.Y - bb.Min.Y));
                var sizing = cylinder.Cylinder.Sizing;
                // Domain height is measured from the lowest terrain inside the cylinder when
                // sizing knows it, else from the floor, so raised terrain does not count as open
                // height.
                double domainHeight = sizing is null ? cylinder.Cylinder.Height : sizing.Top - (sizing.TerrainMinInside ?? sizing.Floor);
                return (BlockageCheck.Evaluate(worstWidth, bb.Max.Z - bb.Min.Z, 2 * cylinder.Cylinder.Radius, domainHeight),
                    "cylinder, all directions", "increase the Cylinder Domain's Outer Radius and/or Height");
            }

            // The worst direction's ratios: the building in each mesh's own plane against that mesh's domain.
            BlockageRatios worst = default; string? worstLabel = null;
            foreach (var meshCase in MeshCases)
            {
                var mesh = meshCase.BuildingMesh;
                if (mesh is null || mesh.Vertices.Count == 0) continue;
                // The box is taken in each mesh's own wind-aligned plane, so its X is the frontal
                // width and Z the height, matching the domain's X and Z extents.
                var bb = mesh.GetBoundingBox(meshCase.OutdoorPlane);
                var ratios = BlockageCheck.Evaluate(bb.Max.X - bb.Min.X, bb.Max.Z - bb.Min.Z,
                    meshCase.Domain.X.Length, meshCase.Domain.Z.Length);
                // Only the frontal ratio picks the worst direction; lateral and vertical ratios
                // come from that same direction and are not maximised on their own.
                if (worstLabel is null || ratios.Frontal > worst.Frontal) { worst = ratios; worstLabel = $"worst direction: {meshCase.Name}"; }
            }

            return worstLabel is null ? null : (worst, worstLabel, "increase the Box Domain's Side/Top Extension");
        }

        /// <summary>
        /// Worst-case upstream Reynolds number across all directions, from the inlet profile's speed at building top
        /// and the building height (nu = 1.5e-5). Returns null if it cannot be evaluated.
        /// </summary>
        public (double MinRe, double BuildingHeight, double Uh)? ComputeReynolds()
        {
            var building = MeshCase?.BuildingMesh;
            if (building == null || building.Vertices.Count == 0 || DirectionCases.Count == 0) return null;

            var bb = building.GetBoundingBox(true);
            double building_height = bb.Max.Z - bb.Min.Z;
            if (building_height <= 0) return null;

            // The ABL profile reference sits at the original terrain (zGround, 0 when flat); without ABLConditions the
            // reference speed is used as is.
            double worstRe = double.MaxValue;
            double usedUh = 0.0;
            foreach (var outdoorDirection in DirectionCases)
            {
                // Defaults apply per direction and are used when the ABL file or a key is missing;
                // without the ABL file the reference speed is taken as the speed at building top.
                double uref = 1.0, zref = 10.0, z0 = 0.5, zGround = 0.0;
                bool hasAbl = outdoorDirection.TryGetFileContainer(new Address(TopFolder.Zero, "ABLConditions"), out var ablFile, out _);
                if (hasAbl)
                {
                    uref = ReadAblNumber(ablFile!.Foamonary, "Uref", uref);
                    zref = ReadAblNumber(ablFile!.Foamonary, "Zref", zref);
                    z0 = ReadAblNumber(ablFile!.Foamonary, "z0", z0);
                    zGround = ReadAblNumber(ablFile!.Foamonary, "zGround", zGround);
                }
                double uh = hasAbl ? AblVelocityAtHeight(uref, zref, z0, zGround, bb.Max.Z) : uref;
                // Re = H * U(H) / nu with nu = 1.5e-5 m²/s for air; a 30 m building at 10 m/s
                // gives 2.0e7. The smallest value over all directions is kept as the worst case.
                double re = building_height * uh / 1.5e-5;
                if (re < worstRe) { worstRe = re; usedUh = uh; }
            }

            // Stays at MaxValue only if no direction produced a value, which the earlier count
            // check already excludes, so this returns null only defensively.
            return worstRe == double.MaxValue ? null : (worstRe, building_height, usedUh);
        }

        /// <summary>A scalar from an ABL dictionary, or <paramref name="fallback"/> when it cannot be read.</summary>
        internal static double ReadAblNumber(global::GalsaNex.Foamonary foamonary, string key, double fallback) =>
            FoamScalar.TryRead(foamonary, key, out double value) ? value : fallback;

        /// <summary>
        /// Log-law profile velocity at world height: Uref * ln(z_eff/z0) / ln((Zref + z0)/z0), with
        /// z_eff = max(worldZ - zGround + z0, 1.000001*z0). Equals Uref at Zref above the terrain; never negative.
        /// </summary>
        internal static double AblVelocityAtHeight(double uref, double zref, double z0, double zGround, double worldZ)
        {
            // Clamps keep the logs defined: z0 must be positive and Zref above z0, otherwise ln of
            // zero or a negative ratio would yield NaN or infinity.
            z0 = Math.Max(z0, 1e-6);
            zref = Math.Max(zref, z0 + 1e-6);
            double denom = Math.Log((zref + z0) / z0);
            // Guards a near-zero denominator; after the clamps this only triggers for extreme
            // inputs, and then the reference speed is returned as is, floored at zero.
            if (Math.Abs(denom) < 1e-12) return Math.Max(uref, 0.0);
            // The effective height never drops below z0, so the log stays finite and non-negative
            // even for points at or below zGround. Example: Uref 10, Zref 10, z0 0.5, zGround 0,
            // worldZ 20 gives 10 * ln(20.5/0.5)/ln(10.5/0.5), about 12.2.
            double zEff = Math.Max(worldZ - zGround + z0, z0 * 1.000001);
            return Math.Max(uref * (Math.Log(zEff / z0) / denom), 0.0);
        }

        /// <summary>
        /// Collect the study's check-relevant facts at write time: the engine that produced it, the
        /// building envelope (terrain excluded), the domain layout, the blockage and Reynolds figures,
        /// and the per-direction ABL profile.
        /// </summary>
        public StudyManifest BuildManifest(OpenFoamEngine? engine)
        {
            double? NullableAbl(global::GalsaNex.Foamonary f, string key)
            {
                // NaN is the fallback sentinel so a missing or unreadable key becomes null in the
                // manifest rather than a made-up default.
                double v = ReadAblNumber(f, key, double.NaN);
                return double.IsNaN(v) ? null : v;
            }

            var m = new StudyManifest
            {
                Name = Name,
                Engine = engine?.ToString(),
                GalreDorVersion = GalreDorHeader.Version,
                CreatedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", global::System.Globalization.CultureInfo.InvariantCulture),
                PorousTreeCount = MeshCase?.PorousTrees?.Count,
            };

            // Building envelope: the primary mesh's building geometry (terrain lives in its own mesh).
            var building = MeshCase?.BuildingMesh;
            if (building is not null && building.Vertices.Count > 0)
            {
                var bb = building.GetBoundingBox(true);
                m.MaxBuildingHeightM = bb.Max.Z - bb.Min.Z;
                // Half of the smaller horizontal extent of the building envelope.
                m.ContextHalfWidthM = Math.Min(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) / 2.0;
            }

            // Cylinder is tested first; any other mesh case is described as a box from its domain.
            if (MeshCase is CylinderMeshCase meshCylinder)
                m.Domain = new ManifestDomain
                {
                    Shape = "Cylinder", RadiusM = meshCylinder.Cylinder.Radius,
                    HeightM = meshCylinder.Cylinder.Height, CellSizeM = meshCylinder.CellSize,
                };
            else if (MeshCase is not null)
                m.Domain = new ManifestDomain
                {
                    Shape = "Box", SizeXm = MeshCase.Domain.X.Length, SizeYm = MeshCase.Domain.Y.Length,
                    SizeZm = MeshCase.Domain.Z.Length, CellSizeM = MeshCase.CellSize,
                };

            var blockage = ComputeBlockage();
            if (blockage is not null)
                m.Blockage = new ManifestBlockage
                {
                    Frontal = blockage.Value.Ratios.Frontal, Lateral = blockage.Value.Ratios.Lateral,
                    Vertical = blockage.Value.Ratios.Vertical, Compliant = blockage.Value.Ratios.Compliant,
                    Scope = blockage.Value.Scope,
                };

            var reynolds = ComputeReynolds();
            if (reynolds is not null)
                m.Reynolds = new ManifestReynolds
                {
                    Min = reynolds.Value.MinRe, BuildingHeightM = reynolds.Value.BuildingHeight,
                    SpeedAtHeight = reynolds.Value.Uh,
                };

            m.Directions = new List<ManifestDirection>();
            foreach (var direction in DirectionCases)
            {
                var one = new ManifestDirection
                {
                    Degrees = direction.DirectionDegrees,
                    CaseName = direction.Name,
                };
                if (direction.TryGetFileContainer(new Address(TopFolder.Zero, "ABLConditions"), out var abl, out _))
                {
                    one.Uref = NullableAbl(abl!.Foamonary, "Uref");
                    one.Z0 = NullableAbl(abl!.Foamonary, "z0");
                    one.ZGround = NullableAbl(abl!.Foamonary, "zGround");
                }
                m.Directions.Add(one);
            }
            // The user-facing intent as last applied — carried for provenance.
            m.WindConditions = WindConditions;
            var firstDirection = DirectionCases.Count > 0 ? DirectionCases[0] : null;
            if (firstDirection is not null && firstDirection.TryGetFileContainer(new Address(TopFolder.Zero, "ABLConditions"), out var ablFile, out _))
                m.Abl = new ManifestAbl
                {
                    Uref = NullableAbl(ablFile!.Foamonary, "Uref"), Zref = NullableAbl(ablFile!.Foamonary, "Zref"),
                    Z0 = NullableAbl(ablFile!.Foamonary, "z0"), ZGround = NullableAbl(ablFile!.Foamonary, "zGround"),
                };

            // The turbulence model (k-epsilon vs k-omega-SST) — a result condition like roughness.
            if (firstDirection is not null && firstDirection.TryGetFileContainer(new Address(TopFolder.constant, "momentumTransport"), out var transportFile, out _)
                && transportFile!.Foamonary is { } transport && transport.TryGetFoamonary("RAS", out global::GalsaNex.Foamonary? ras)
                && ras!.TryGetText("model", out string? turbModel))
                m.TurbulenceModel = turbModel?.Trim();

            // The numerics configuration as the controlDict records it. A study that carries none keeps
            // NumericsLevel and NumericsWeights null.
            if (firstDirection is not null && firstDirection.TryGetFileContainer(new Address(TopFolder.system, "controlDict"), out var controlFile, out _)
                && controlFile!.Foamonary is { } control)
            {
                // A non-integer level is skipped, leaving NumericsLevel null.
                if (control.TryGetText("numericsLevel", out string? level) && int.TryParse(level?.Trim(), out int levelNumber))
                    m.NumericsLevel = levelNumber;
                NumericsWeights parsed = default;
                if (control.TryGetText("numericsWeights", out string? weights)
                    && NumericsWeights.TryParse(weights, out parsed))
                    m.NumericsWeights = parsed.ToString();
                // Run conventions: the warm-up step and the pedestrian height.
                m.WarmupEnabled = control.TryGetText("warmupIterations", out _);
                m.PedestrianHeightM = WindRunSettings.ReadPedestrianHeight(control);
            }

            return m;
        }

        /// <summary>Delete the study folder and everything written into it.</summary>
        public void Clear()
        {
            if (Directory.Exists(StudyDir))
                Directory.Delete(StudyDir, true);
        }

        /// <summary>The <c>case_DDD</c> folder name for a wind direction, in whole degrees 0–359.</summary>
        public static string DirectionCaseName(double directionDegrees)
        {
            // Normalises any angle, including negatives and values past a full turn, into 0–359
            // after rounding; for example -90 becomes 270 and 725.6 rounds to 726, giving
            // case_006. The inner % 360 can still be negative, so the +360 and second % are both
            // needed.
            int degrees = ((int)Math.Round(directionDegrees) % 360 + 360) % 360;
            return $"case_{degrees:D3}";
        }

        /// <summary>The <c>mesh_DDD</c> folder name for a wind direction, in whole degrees 0–359.</summary>
        public static string DirectionMeshName(double directionDegrees)
        {
            // Same normalisation as DirectionCaseName so a mesh folder and its direction folder
            // always agree on the degree number; 359.6 rounds to 360 and wraps to mesh_000.
            int degrees = ((int)Math.Round(directionDegrees) % 360 + 360) % 360;
            return $"mesh_{degrees:D3}";
        }

        private static IOpenFoamEngine GetEngineStatic(OpenFoamEngine engine) => OpenFoamEngines.For(engine);
        private IOpenFoamEngine GetEngine(OpenFoamEngine engine) => GetEngineStatic(engine);

        /// <summary>
        /// Whether a given execution engine is usable on this machine. The reason names what is missing and how
        /// to fix it.
        /// </summary>
        public static bool IsEngineAvailable(OpenFoamEngine engine, out string reason) =>
            GetEngineStatic(engine).IsAvailable(OpenFoamInstallProfile.SimpleWind, out reason);

        /// <summary>
        /// How a direction case's polyMesh is provisioned per engine: one mode for the Windows engine, the other for the rest.
        /// </summary>
        private static PolyMeshProvisionMode ProvisionModeFor(OpenFoamEngine engine) =>
            engine != OpenFoamEngine.BlueCFD ? PolyMeshProvisionMode.Symlink : PolyMeshProvisionMode.Copy;

        /// <summary>
        /// The direct-launch wrapper a parallel run uses, as the engine resolves it (may be null).
        /// </summary>
        private static string? MpiLauncherFor(OpenFoamEngine engine) => OpenFoamEngines.MpiLauncherFor(engine);

        private EngineRunContext ContextFor(Case caseInstance, int? cpus = null) => new(caseInstance.CaseDir, OpenFoamInstallProfile.SimpleWind)
        {
            Cpus = cpus ?? TryGetCpus(caseInstance),
            // The study folder as the host directory — the home of the mesh_DDD and case_DDD folders
            // this case drives.
            MountDir = StudyDir,
        };

        /// <summary>Max effective CPU count across cases (defaults to 1 if empty).</summary>
        private int MaxEffectiveCpus(IEnumerable<Case> cases, bool parallel, int? cpuOverride = null) =>
            cases.Select(c => EffectiveCpus(c, parallel, cpuOverride)).DefaultIfEmpty(1).Max();

        private static int TryGetCpus(Case caseInstance)
        {
            // Any failure reading the subdomain count becomes 0, letting context building go on
            // for cases without a decomposeParDict.
            try { return GetNumberOfCpus(caseInstance); }
            catch { return 0; }
        }

        public static int GetNumberOfCpus(Case caseInstance)
        {
            Address decomposeParDictAddress = new(TopFolder.system, "decomposeParDict");
            if (caseInstance.TryGetFileContainer(decomposeParDictAddress, out var decompFile, out int _) == false)
                throw new Exception($"decomposeParDict was not found in case '{caseInstance.Name}'");
            if (!decompFile!.Foamonary.TryGetText("numberOfSubdomains", out string? subdomainText))
                throw new Exception($"numberOfSubdomains not found in decomposeParDict of case '{caseInstance.Name}'");
            // Throws if the text is not an integer; callers other than TryGetCpus see that
            // exception.
            return int.Parse(subdomainText!);
        }

        private static bool PotentialFoamEnabled(Case caseInstance)
        {
            if (caseInstance.TryGetFileContainer(new Address(TopFolder.system, "controlDict"), out var controlFile, out _)
                && controlFile!.Foamonary.TryGetText("potentialFoamInit", out string? value))
                return string.Equals(value?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// The study's warm-start spec from its controlDict (a pre-warm-up study has none and gets <c>null</c> —
        /// the plan builder then omits the step).
        /// </summary>
        private static SimpleWindSteps.WindWarmup? BuildWarmup(Case caseInstance) =>
            BuildWarmup(caseInstance, null, 1.0);

        /// <summary>
        /// The study's warm-start spec, with its solvers driven by <paramref name="path"/> instead of the level the
        /// <c>controlDict</c> names, and its iteration count scaled by <paramref name="warmupScale"/>.
        /// </summary>
        private static SimpleWindSteps.WindWarmup? BuildWarmup(Case caseInstance, NumericsProfile? path,
            double warmupScale)
        {
            if (!caseInstance.TryGetFileContainer(new Address(TopFolder.system, "controlDict"), out var controlFile, out _))
                return null;
            var d = controlFile!.Foamonary;
            if (!d.TryGetText("warmupIterations", out string? iterationsText) || !int.TryParse(iterationsText?.Trim(), out int iterations) || iterations <= 0)
                return null; // absent on a pre-warm-up study; a warm-up that runs no iterations is none at all

            // The warm-up's own numerics: its weights when they parse, together with its level.
            _ = d.TryGetText("warmupNumericsLevel", out string? numericsLevelText);
            // An unparseable or missing level leaves numericsLevel at 0, which is then passed to
            // the profile resolver as is.
            _ = int.TryParse(numericsLevelText?.Trim(), out int numericsLevel);
            NumericsWeights warmupNumericsWeights = default;
            NumericsWeights? warmupIntendedWeights = d.TryGetText("warmupNumericsWeights", out string? warmupWeightsText)
                && NumericsWeights.TryParse(warmupWeightsText, out warmupNumericsWeights)
                    ? warmupNumericsWeights
                    : (NumericsWeights?)null;
            // An explicit profile from the mesh-quality plan wins over the controlDict's own
            // warm-up level and weights.
            NumericsProfile warmupPath = path ?? NumericsProfile.Resolve(numericsLevel, warmupIntendedWeights);

            _ = d.TryGetText("endTime", out string? endTime);
            _ = d.TryGetText("writeInterval", out string? writeInterval);

            // A scaled-up warm-up stays within half of the run's end time.
            if (warmupScale > 1.0)
            {
                // Scaling happens only above 1.0; the cap is half the end time, so 500 iterations
                // scaled by 3 with endTime 1000 becomes 500, not 1500.
                iterations = (int)Math.Round(iterations * warmupScale);
                // Without a positive integer endTime the scaled count is not capped.
                if (int.TryParse(endTime?.Trim(), out int end) && end > 0)
                    iterations = Math.Min(iterations, end / 2);
            }

            // Missing writeInterval defaults to 100 and missing endTime to an empty string.
            return new SimpleWindSteps.WindWarmup(iterations, endTime?.Trim() ?? "", writeInterval?.Trim() ?? "100",
                warmupPath.DivU, warmupPath.DivTurbulence,
                warmupPath.MomentumRelaxationText, warmupPath.TurbulenceRelaxationText,
                warmupPath.ConvergedNonOrthogonalCorrectors,
                TargetLaplacian(caseInstance));
        }

        /// <summary>
        /// The mesh-quality plan for one direction case: the mesh's verdict, the controlDict's requested mode (the
        /// absent-key default is <c>auto</c>), the tier that resolution lands on, and its numerics profile (null when
        /// the tier is Off).
        /// </summary>
        public MeshQualityPlan MeshQualityPlanFor(OutdoorDirectionCase directionCase)
        {
            string meshCaseDir = Path.Combine(StudyDir, directionCase.MeshCaseName);
            var verdict = MeshQualityNumerics.Read(meshCaseDir);
            string requestedMode = MeshQualityPresetMode(directionCase);
            var configuredNumerics = ConfiguredNumerics(directionCase);

            string warning = "";
            MeshQualityTier tier;
            try
            {
                tier = MeshQualityNumerics.Resolve(requestedMode, verdict, out _);
            }
            catch (ArgumentException)
            {
                // A hand-edited study's controlDict can name a value no release writes. The unknown key
                // resolves to auto and names itself on the study's own banner, and the study still starts.
                warning = $"controlDict {"meshQualityPreset"} '{requestedMode}' is not a known setting, treated as auto — ";
                requestedMode = "auto";
                tier = MeshQualityNumerics.Resolve(requestedMode, verdict, out _);
            }

            // With the tier Off no profile is built, so the case keeps its own numerics.
            var path = tier == MeshQualityTier.None ? null : MeshQualityNumerics.ProfileFor(tier, configuredNumerics);
            var rung = MeshQualityNumerics.RungFor(tier);
            string describe = MeshQualityNumerics.Describe(verdict, tier, requestedMode, configuredNumerics);
            return new MeshQualityPlan(directionCase.MeshCaseName, verdict, requestedMode, tier, path, rung, warning + describe);
        }

        /// <summary>
        /// What the last write actually applied, per direction case; empty before the study has been written.
        /// </summary>
        public IReadOnlyDictionary<string, MeshQualityPlan> AppliedMeshQualityPresets => _appliedPresets;

        /// <summary>The controlDict's requested mesh-quality preset for one case — <c>auto</c> when the key is absent.</summary>
        private static string MeshQualityPresetMode(Case caseInstance)
        {
            if (caseInstance.TryGetFileContainer(new Address(TopFolder.system, "controlDict"), out var controlFile, out _)
                && controlFile!.Foamonary.TryGetText("meshQualityPreset", out string? value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
            return "auto";
        }

        /// <summary>
        /// The study's configured numerics profile: the controlDict's weights when they parse, else its level,
        /// else level 4.
        /// </summary>
        private static NumericsProfile ConfiguredNumerics(Case caseInstance)
        {
            if (!caseInstance.TryGetFileContainer(new Address(TopFolder.system, "controlDict"), out var controlFile, out _))
                return NumericsProfile.ForLevel(4);
            var foamonary = controlFile!.Foamonary;
            NumericsWeights weights = default;
            if (foamonary.TryGetText("numericsWeights", out string? text) && NumericsWeights.TryParse(text, out weights))
                return NumericsProfile.ForWeights(weights);
            return foamonary.TryGetText("numericsLevel", out string? levelText) && int.TryParse(levelText?.Trim(), out int level)
                ? NumericsProfile.ForLevel(level)
                : NumericsProfile.ForLevel(4);
        }

        /// <summary>
        /// Resolve a direction case's mesh-quality preset and record it. With the tier Off the case keeps its own
        /// numerics; otherwise the plan's profile is re-stamped before the run, its rung may force the potential-flow
        /// initialisation, and the warm-up is built from the plan's profile and scale.
        /// </summary>
        private void ApplyMeshQualityPlan(OutdoorDirectionCase directionCase, List<string> cmds, ref bool potentialFoam, out SimpleWindSteps.WindWarmup? warmup)
        {
            var plan = MeshQualityPlanFor(directionCase);
            // Recorded per direction name, overwriting an earlier plan for the same case.
            _appliedPresets[directionCase.Name] = plan;
            // The on-disk record is written for every mode except off, including when auto
            // resolves to the Off tier.
            if (plan.Mode != "off")
                MeshQualityNumerics.WriteRecord(directionCase.CaseDir, plan.Verdict, plan.Tier, plan.Mode);
            if (plan.Tier == MeshQualityTier.None)
            {
                warmup = BuildWarmup(directionCase);
                return;
            }

            // Restamp commands go into the command list before the simulation steps, so the preset
            // numerics are in place when the solver starts.
            cmds.AddRange(NumericsEscalation.RestampCommands(plan.Profile, "run_00r_numerics_preset.txt"));
            // The rung can only switch potential-flow initialisation on, never off.
            potentialFoam = potentialFoam | plan.Rung.ForcePotentialFoam;
            warmup = BuildWarmup(directionCase, plan.Profile, plan.Rung.WarmupScale);
        }

        /// <summary>True once a previous run has left a solved time directory (above 0) in this direction case.</summary>
        private static bool HasSolvedField(Case caseInstance)
        {
            string caseDir = caseInstance.CaseDir;
            if (!Directory.Exists(caseDir)) return false;
            try
            {
                var scopes = new List<string> { caseDir };
                // Decomposed runs keep their time folders under processorN, so those are searched
                // as well as the case root.
                scopes.AddRange(Directory.GetDirectories(caseDir, "processor*"));
                foreach (string scope in scopes)
                {
                    foreach (string dir in Directory.GetDirectories(scope))
                    {
                        // Only folders named as a positive time count; 0, constant and system are
                        // skipped.
                        if (!double.TryParse(Path.GetFileName(dir), NumberStyles.Float, CultureInfo.InvariantCulture, out double t) || t <= 0)
                            continue;
                        // A time folder counts as solved only when it holds U, plain or gzipped.
                        if (File.Exists(Path.Combine(dir, "U")) || File.Exists(Path.Combine(dir, "U.gz")))
                            return true;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return false;
        }

        /// <summary>
        /// The laplacianSchemes default-discretization string of the case's <c>fvSchemes</c> — <c>null</c> when it
        /// carries none.
        /// </summary>
        private static string? TargetLaplacian(Case caseInstance) =>
            caseInstance.TryGetFileContainer(new Address(TopFolder.system, "fvSchemes"), out var schemes, out _) &&
            schemes!.Foamonary.TryGetFoamonary("laplacianSchemes", out var laplacian) && laplacian is not null &&
            laplacian.TryGetText("default", out string? text) && !string.IsNullOrWhiteSpace(text)
                ? text.Trim()
                : null;

        /// <summary>
        /// A step-completion line for a run script, engine-appropriately.
        /// </summary>
        private static string DoneLine(OpenFoamEngine engine, string label, bool headless) =>
            ScriptConventions.DoneLine(engine, label, headless);

        /// <summary>Script file name with the engine's extension.</summary>
        private static string ScriptName(OpenFoamEngine engine, string baseName) => ScriptConventions.ScriptName(engine, baseName);

        /// <summary>
        /// Engine-appropriate case-header echo: a bare line in Windows batch, quoted in the shell scripts.
        /// </summary>
        private static string CaseHeaderEcho(OpenFoamEngine engine, string name) =>
            engine != OpenFoamEngine.BlueCFD ? $"echo \"=== {name} ===\"" : $"echo === {name} ===";

        /// <summary>
        /// Check that a generated case is on disk before a run references it.
        /// </summary>
        private static void EnsureOnDisk(Case caseInstance)
        {
            if (!Directory.Exists(caseInstance.CaseDir))
                throw new InvalidOperationException(
                    $"Case folder not found: {caseInstance.CaseDir}. Write the study first (Write input on the wind case component).");
        }

        private string Execute(OpenFoamEngine engine, EngineRunContext ctx, List<string> cmds, string scriptBase, bool headless, int timeoutMinutes)
        {
            // Uses the study's own Engine for the engine, script name and run; the engine
            // parameter is not consulted here.
            var eng = GetEngine(Engine);
            return !headless
                ? eng.RunInteractive(ctx, cmds, ScriptName(Engine, scriptBase))
                : eng.RunHeadless(ctx, cmds, timeoutMinutes, ScriptName(Engine, scriptBase + "_headless"));
        }

        /// <summary>
        /// Leaves one core free, with at least one subdomain even on a single-core machine.
        /// </summary>
        public static int AutoSubdomainCount() => Math.Max(1, GalsaNex.Node.MachineCores.Available() - 1);

        /// <summary>
        /// Estimated cell count from the current mesh settings (before running). 0 if it cannot be estimated.
        /// </summary>
        public long EstimatedCells
        {
            get
            {
                // The estimate comes from the primary mesh only.
                try { return MeshCases.Count == 0 ? 0L : MeshCases[0].EstimateCellCount(); }
                catch (Exception) { return 0L; } // any failure in estimating
            }
        }

        /// <summary>
        /// Actual written mesh cell count, once the mesh has been generated (0 if not yet meshed).
        /// </summary>
        public long MeshedCells
        {
            get
            {
                try
                {
                    return MeshCases.Count > 0 && PolyMeshInfo.TryReadCellCount(MeshCases[0].CaseDir, out long c, "") ? c : 0L;
                }
                catch (Exception) { return 0L; } // any failure in reading
            }
        }

        /// <summary>The effective parallel CPU count for the run (the first direction case), or 0 if it cannot be determined.</summary>
        public int PlannedCpus(bool parallel)
        {
            if (!parallel) return 1;
            try
            {
                Case? first = DirectionCases.Count > 0 ? DirectionCases[0] : MeshCases.Count > 0 ? MeshCases[0] : null;
                return first == null ? 0 : EffectiveCpus(first, true);
            }
            catch (Exception) { return 0; } // any failure in estimating
        }

        /// <summary>
        /// Get the number of CPUs to use for a parallel run.
        /// Uses the CPU count in decomposeParDict (persisted as numberOfSubdomains).
        /// </summary>
        private int EffectiveCpus(Case caseInstance, bool parallel, int? cpuOverride = null)
        {
            if (!parallel) return 1;

            // Explicit override from Wind Run
            if (cpuOverride is > 1) return cpuOverride.Value;

            // Fallback: dictionary numberOfSubdomains
            int cpus = GetNumberOfCpus(caseInstance);
            if (cpus > 1) return cpus;

            // Nothing explicit: pick one for this machine at run time — a direction case from its mesh,
            // else from the mesh case's estimated cell count.
            return caseInstance is OutdoorDirectionCase direction
                ? DecompositionAdvisor.AutoCpusFor(Path.Combine(StudyDir, direction.MeshCaseName))
                : DecompositionAdvisor.AutoMeshingCpusFor(caseInstance.CaseDir,
                    caseInstance is OutdoorMeshCase meshCase ? meshCase.EstimateCellCount() : 0L);
        }

        private static void ApplyCpuCount(Case caseInstance, int cpus)
        {
            var decompAddress = new Address(TopFolder.system, "decomposeParDict");
            // Updates the in-memory entry and then rewrites the file, so the solver's
            // decomposition matches the count passed to the steps.
            new Entry(decompAddress, new EntryKey("numberOfSubdomains"), cpus.ToString()).Modify(caseInstance);
            if (caseInstance.TryGetFileContainer(decompAddress, out var decompFile, out _) == true)
                decompFile!.Write(caseInstance.CaseDir);
        }

        private List<string> BuildMeshingCommands(OpenFoamEngine engine, bool parallel, bool headless, int? cpuCount = null)
        {
            var cmds = new List<string>(GetEngine(Engine).GetEnvPreamble(ContextFor(MeshCases[0])));
            for (int i = 0; i < MeshCases.Count; i++)
            {
                var meshCase = MeshCases[i];
                // The first case needs no cd because the run context already starts in
                // MeshCases[0]; later ones must change directory.
                if (i > 0) cmds.Add(ChangeDirectoryCommand(engine, meshCase));
                if (MeshCases.Count > 1) cmds.Add(CaseHeaderEcho(engine, meshCase.Name));

                int cpus = EffectiveCpus(meshCase, parallel, cpuCount);
                if (parallel) ApplyCpuCount(meshCase, cpus);

                // Parallel steps are used only when more than one CPU is in play; one CPU runs
                // serially even with parallel requested.
                foreach (var step in SimpleWindSteps.GetMeshingSteps(cpus, parallel && cpus > 1, false, MpiLauncherFor(Engine),
                    SimpleWindSteps.WriteFlowRegionDict(meshCase.CaseDir)))
                    cmds.AddRange(step.Commands);
            }
            cmds.Add(DoneLine(Engine, "MESHING", headless));
            return cmds;
        }

        /// <summary>
        /// Assemble the Cp-zone step (topoSet) over every mesh case carrying cell zones, run separately from meshing.
        /// </summary>
        private List<string> BuildTopoSetCommands(OpenFoamEngine engine, bool headless)
        {
            var envCtx = ContextFor(MeshCase);
            var cmds = new List<string>(GetEngine(Engine).GetEnvPreamble(envCtx));
            for (int i = 0; i < MeshCases.Count; i++)
            {
                var meshCase = MeshCases[i];
                // Mesh cases without cell zones add no commands, but the done line is still
                // written.
                if (!meshCase.HasCellZones) continue;
                if (i > 0) cmds.Add(ChangeDirectoryCommand(engine, meshCase));
                if (MeshCases.Count > 1) cmds.Add(CaseHeaderEcho(engine, meshCase.Name));
                // Output is appended, so re-runs add to the same log file.
                cmds.Add(TopoSetUtility(engine) + " 2>&1 | tee -a 05_topoSet.txt");
            }
            cmds.Add(DoneLine(Engine, "TOPOSET", headless));
            return cmds;
        }

        private List<string> BuildSimulationCommands(int simIndex, OpenFoamEngine engine, bool parallel, bool headless, int? cpuCount = null)
        {
            var dc = DirectionCases[simIndex];
            var envCtx = ContextFor(dc);
            var cmds = new List<string>(GetEngine(Engine).GetEnvPreamble(envCtx));
            int cpus = EffectiveCpus(dc, parallel, cpuCount);
            if (parallel) ApplyCpuCount(dc, cpus);

            bool potentialFoam = PotentialFoamEnabled(dc);
            ApplyMeshQualityPlan(dc, cmds, ref potentialFoam, out var warmup);
            foreach (var step in SimpleWindSteps.GetSimulationSteps(cpus, parallel && cpus > 1, ProvisionModeFor(engine), MpiLauncherFor(Engine),
                dc.MeshCaseName, potentialFoam, warmup,
                // A fresh field only when no solved time is on disk yet.
                !HasSolvedField(dc)))
                cmds.AddRange(step.Commands);
            cmds.Add(DoneLine(Engine, "SIMULATION", headless));
            return cmds;
        }

        private List<string> BuildAllSimulationsCommands(OpenFoamEngine engine, bool parallel, bool headless, int? cpuCount = null)
        {
            var cmds = new List<string>(GetEngine(Engine).GetEnvPreamble(ContextFor(DirectionCases[0])));
            for (int i = 0; i < DirectionCases.Count; i++)
            {
                var dc = DirectionCases[i];
                if (i > 0) cmds.Add(ChangeDirectoryCommand(engine, dc));
                cmds.Add(CaseHeaderEcho(engine, dc.Name));

                int cpus = EffectiveCpus(dc, parallel, cpuCount);
                if (parallel) ApplyCpuCount(dc, cpus);

                bool potentialFoam = PotentialFoamEnabled(dc);
                ApplyMeshQualityPlan(dc, cmds, ref potentialFoam, out var warmup);
                // Always passes a fresh field, unlike the single-direction build, which checks the
                // disk.
                foreach (var step in SimpleWindSteps.GetSimulationSteps(cpus, parallel && cpus > 1, ProvisionModeFor(engine), MpiLauncherFor(Engine), dc.MeshCaseName, potentialFoam, warmup, true))
                    cmds.AddRange(step.Commands);
            }
            cmds.Add(DoneLine(Engine, "ALL SIMULATIONS", headless));
            return cmds;
        }

        public string RunMeshing(OpenFoamEngine engine, bool parallel, bool headless = false, int timeoutMinutes = 120, int? cpuCount = null)
        {
            Util.ValidateIdentifier(Name);
            foreach (var mc in MeshCases) EnsureOnDisk(mc);
            // Solved times from the old mesh are removed first, since they would no longer fit the
            // new mesh.
            foreach (var dc in DirectionCases) WipeSolvedTimes(dc);
            // Per-inlet ground fields come from the old mesh and are cleared for the same reason.
            ClearInletGroundFields();
            var cmds = BuildMeshingCommands(engine, parallel, headless, cpuCount);
            return Execute(engine, ContextFor(MeshCases[0], MaxEffectiveCpus(MeshCases, parallel, cpuCount)), cmds, "Meshing", headless, timeoutMinutes);
        }

        /// <summary>
        /// Remove the solved time directories a previous run left behind before re-meshing.
        /// Numeric directories only; 0 is kept.
        /// </summary>
        private static void WipeSolvedTimes(Case caseInstance)
        {
            if (!Directory.Exists(caseInstance.CaseDir)) return;
            foreach (string dir in Directory.EnumerateDirectories(caseInstance.CaseDir))
            {
                string name = Path.GetFileName(dir);
                // Time 0 holds the initial conditions and is kept; non-numeric folders such as
                // constant and system are never touched.
                if (name == "0" || !double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    continue;
                try { Directory.Delete(dir, true); }
                catch { /* a run in progress or another app holds the directory — the next wipe retries */ }
            }
        }

        /// <summary>
        /// The per-run record of applied profiles (<see cref="ApplyInletGroundFields"/>).
        /// </summary>
        public IReadOnlyList<InletGroundFieldReport> AppliedInletGroundFields => _appliedInletGroundFields;

        /// <summary>
        /// Generate the per-inlet ground profile fields for these direction cases from their own mesh cases, right
        /// before the solve, replacing any earlier record. Each case resolves its mesh through its meshCaseName.
        /// </summary>
        internal string ApplyInletGroundFields(IEnumerable<OutdoorDirectionCase> cases)
        {
            // Replaces the record rather than appending, so it only ever shows the last run's
            // cases.
            _appliedInletGroundFields.Clear();
            _appliedInletGroundFields.AddRange(InletGroundField.Apply(cases.Select(dc => ((Case)dc, Path.Combine(StudyDir, dc.MeshCaseName)))));
            var note = new StringBuilder();
            foreach (var report in _appliedInletGroundFields)
                note.AppendLine(report.Describe());
            return note.ToString();
        }

        /// <summary>
        /// Remove the per-inlet ground profile fields from all direction cases so they fall back to the uniform value.
        /// Returns the number of fields removed.
        /// </summary>
        internal int ClearInletGroundFields()
        {
            _appliedInletGroundFields.Clear();
            return DirectionCases.Sum(dc => InletGroundField.Delete(dc.CaseDir));
        }

        /// <summary>
        /// Create the Cp calculation zones (topoSet) in every mesh case that asks for them.
        /// Runs after meshing, before the simulation.
        /// </summary>
        public string RunTopoSet(bool headless = false, int timeoutMinutes = 30)
        {
            Util.ValidateIdentifier(Name);
            foreach (var meshCase in MeshCases) { EnsureOnDisk(meshCase); DeleteLegacyTopoSetRunners(meshCase); }
            var cmds = BuildTopoSetCommands(Engine, headless);
            return Execute(Engine, ContextFor(MeshCase), cmds, TopoSetScriptBase, headless, timeoutMinutes);
        }

        /// <summary>The executable name for 'topoSet', engine-appropriate.</summary>
        private static string TopoSetUtility(OpenFoamEngine engine) =>
            engine != OpenFoamEngine.BlueCFD ? "topoSet" : "topoSet.exe";

        /// <summary>Base name of the topoSet run script (TopoSet.sh / TopoSet_headless.bat ...).</summary>
        private const string TopoSetScriptBase = "TopoSet";

        /// <summary>Remove runner files from earlier builds that wrote them into the mesh case.</summary>
        private static void DeleteLegacyTopoSetRunners(Case meshCase)
        {
            foreach (string fileName in new[] { "TopoSet.bat", "TopoSet_headless.bat" })
            {
                string path = Path.Combine(meshCase.CaseDir, fileName);
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// Run a single direction case (index) on its already meshed mesh case.
        /// </summary>
        public string RunSimulation(int directionIndex, OpenFoamEngine engine, bool parallel, bool headless = false, int timeoutMinutes = 240, int? cpuCount = null)
        {
            Util.ValidateIdentifier(Name);
            var dc = DirectionCases[directionIndex];
            EnsureOnDisk(dc);
            // Direction cases read their mesh through a link to the mesh case, which must exist
            // before the launch.
            ProvisionPolyMeshJunction(engine, dc);
            // The inlet ground profiles are refreshed from the on-disk mesh before the launch.
            return ApplyInletGroundFields([dc]) + Execute(engine, ContextFor(dc, EffectiveCpus(dc, parallel, cpuCount)), BuildSimulationCommands(directionIndex, engine, parallel, headless, cpuCount), "Running", headless, timeoutMinutes);
        }

        private void ProvisionPolyMeshJunction(OpenFoamEngine engine, OutdoorDirectionCase directionCase)
        {
            // Only Windows hosts with a non-Windows engine get a junction here; other combinations
            // provision the link inside the run scripts.
            if (!OperatingSystem.IsWindows() || engine == OpenFoamEngine.BlueCFD) return;
            PolyMeshJunction.Ensure(directionCase.CaseDir, Path.Combine(StudyDir, directionCase.MeshCaseName), out _);
        }

        /// <summary>
        /// Run all direction cases in one session, each with its own decomposition.
        /// </summary>
        public string RunAllSimulations(OpenFoamEngine engine, bool parallel, bool headless = false, int timeoutMinutes = 12 * 60, int? cpuCount = null)
        {
            Util.ValidateIdentifier(Name);
            if (DirectionCases.Count == 0) throw new InvalidOperationException("Study has no direction cases.");
            foreach (var dc in DirectionCases) { EnsureOnDisk(dc); ProvisionPolyMeshJunction(engine, dc); }

            // The inlet ground fields are applied before Execute runs, from the mesh already on
            // disk.
            return ApplyInletGroundFields(DirectionCases) + Execute(engine, ContextFor(DirectionCases[0], MaxEffectiveCpus(DirectionCases, parallel, cpuCount)),
                BuildAllSimulationsCommands(engine, parallel, headless, cpuCount), "RunningAll", headless, timeoutMinutes);
        }

        // ---- Generated-run scripts (no in-app execution) ----

        /// <summary>
        /// Write generated OpenFOAM run scripts into the study's <c>Scripts</c> folder so the case can be
        /// inspected and run later from a shell, without executing anything in the app.
        ///
        /// Windows (<see cref="OpenFoamEngine.BlueCFD"/>) gets .bat scripts; the other engines get
        /// equivalent shell scripts. Nothing is executed here.
        /// </summary>
        public string WriteRunScripts(bool parallel, int? cpuCount = null, string probeName = "probes")
        {
            Util.ValidateIdentifier(Name);
            if (string.IsNullOrWhiteSpace(probeName))
                probeName = "probes";
            Util.ValidateIdentifier(probeName);
            foreach (var meshCase in MeshCases) EnsureOnDisk(meshCase);
            foreach (var direction in DirectionCases) EnsureOnDisk(direction);

            // The scripts re-mesh and cannot re-derive the per-face ground fields, so remove them: each inlet then
            // uses its per-direction zGround.
            int stubsRemoved = ClearInletGroundFields();

            string scriptDir = Path.Combine(StudyDir, "Scripts");
            Directory.CreateDirectory(scriptDir);

            var eng = GetEngine(Engine);
            var sb = new StringBuilder();
            sb.AppendLine($"--- WROTE RUN SCRIPTS ({Engine}) ---");
            sb.AppendLine($"Scripts folder: {scriptDir}");
            if (stubsRemoved > 0)
                sb.AppendLine("Removed " + stubsRemoved + " per-face zGround file(s): the scripts re-mesh and cannot " +
                    "re-read the mesh, so each inlet uses its per-direction zGround (Simulate in Wind Run writes them from the mesh).");

            string meshScript = Path.Combine(scriptDir, ScriptName(Engine, "01_Mesh"));
            eng.WriteRunScript(ContextFor(MeshCase, MaxEffectiveCpus(MeshCases, parallel, cpuCount)), meshScript,
                BuildMeshingCommands(Engine, parallel, false, cpuCount));
            sb.AppendLine($"  {Path.GetFileName(meshScript)}");

            if (MeshCase.HasCellZones)
            {
                string tsScript = Path.Combine(scriptDir, ScriptName(Engine, "02_CreateZones"));
                eng.WriteRunScript(ContextFor(MeshCase), tsScript, BuildTopoSetCommands(Engine, false));
                sb.AppendLine($"  {Path.GetFileName(tsScript)}");
            }

            for (int i = 0; i < DirectionCases.Count; i++)
            {
                var dc = DirectionCases[i];
                string simScript = Path.Combine(scriptDir, ScriptName(Engine, $"03_Simulate_{dc.Name}"));
                eng.WriteRunScript(ContextFor(dc, EffectiveCpus(dc, parallel, cpuCount)), simScript, BuildSimulationCommands(i, Engine, parallel, false, cpuCount));
                sb.AppendLine($"  {Path.GetFileName(simScript)}");
            }
            if (DirectionCases.Count > 1)
            {
                string allSimScript = Path.Combine(scriptDir, ScriptName(Engine, "04_SimulateAll"));
                eng.WriteRunScript(ContextFor(DirectionCases[0], MaxEffectiveCpus(DirectionCases, parallel, cpuCount)), allSimScript, BuildAllSimulationsCommands(Engine, parallel, false, cpuCount));
                sb.AppendLine($"  {Path.GetFileName(allSimScript)}");
            }

            // Post-process scripts: one per probe dictionary per direction; stale ones are removed first.
            string soScriptExt = Path.GetExtension(ScriptName(Engine, "script"));
            // Deletes old post-process scripts first, so probe sets that were renamed or removed
            // leave nothing behind.
            foreach (var staleScript in Directory.EnumerateFiles(scriptDir, $"05_PostProcess_*{soScriptExt}"))
                File.Delete(staleScript);
            for (int i = 0; i < DirectionCases.Count; i++)
            {
                var dc = DirectionCases[i];
                foreach ((string dictName, string scriptBase) in ProbeScriptSet(dc, probeName))
                {
                    string soScript = Path.Combine(scriptDir, ScriptName(Engine, scriptBase));
                    eng.WriteRunScript(ContextFor(dc), soScript, BuildProbeScriptCommands(dc, Engine, dictName));
                    sb.AppendLine($"  {Path.GetFileName(soScript)}  (probe set: {dictName})");
                }
            }

            if (Engine == OpenFoamEngine.BlueCFD)
            {
                string junctionScript = Path.Combine(scriptDir, "00_LinkPolyMesh.bat");
                File.WriteAllText(junctionScript, BuildLinkPolyMeshBat());
                sb.AppendLine($"  {Path.GetFileName(junctionScript)}");
                string coresScript = Path.Combine(scriptDir, "SetCores.bat");
                File.WriteAllText(coresScript, BuildSetCoresBat());
                sb.AppendLine($"  {Path.GetFileName(coresScript)}");
            }

            // Master run-all script: runs meshing, zones, simulation, and post-processing in order.
            string runAllName = ScriptName(Engine, "RunAll");
            File.WriteAllText(Path.Combine(scriptDir, runAllName), BuildRunAllScript(Engine));
            sb.AppendLine($"  {runAllName}  (master — runs everything in order)");
            return sb.ToString();
        }

        // mklink is batch-only: junction each direction case's polyMesh to its own mesh_DDD case.
        private string BuildLinkPolyMeshBat()
        {
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("setlocal EnableExtensions");
            sb.AppendLine("cd /d \"%~dp0..\"");
            sb.AppendLine("echo Junctioning polyMesh into each direction case...");
            foreach (var c in DirectionCases)
            {
                string meshPath = $@"%~dp0..\{c.MeshCaseName}\constant\polyMesh";
                sb.AppendLine($"if not exist \"{c.Name}\\constant\" mkdir \"{c.Name}\\constant\"");
                sb.AppendLine($"if exist \"{c.Name}\\constant\\polyMesh\" rmdir /s /q \"{c.Name}\\constant\\polyMesh\"");
                sb.AppendLine($"mklink /J \"{c.Name}\\constant\\polyMesh\" \"{meshPath}\" >nul && " +
                    $"(echo   {c.Name} linked) || (echo   {c.Name} FAILED)");
            }
            sb.AppendLine("echo Done.");
            sb.AppendLine("pause");
            return sb.ToString();
        }

        private static string BuildSetCoresBat()
        {
            return "@echo off\r\n" +
                "setlocal\r\n" +
                ":ask\r\n" +
                "set /p \"cores=Enter number of cores: \"\r\n" +
                "if \"%cores%\"==\"\" goto ask\r\n" +
                "echo Updating decomposeParDict and batch files to use %cores% cores...\r\n" +
                "powershell -Command \"$cores = $env:cores; Get-ChildItem -Path '%~dp0..' -Recurse | Where-Object { $_.Name -eq 'decomposeParDict' -or $_.Extension -eq '.bat' } | ForEach-Object { (Get-Content $_.FullName) -replace 'numberOfSubdomains\\s+\\d+;', ('numberOfSubdomains ' + $cores + ';') -replace '-np\\s+\\d+', ('-np ' + $cores) | Set-Content $_.FullName }\"\r\n" +
                "echo Done.\r\n" +
                "pause\r\n";
        }

        /// <summary>Master script that runs meshing, zones, simulation and post-processing in order.</summary>
        private string BuildRunAllScript(OpenFoamEngine engine)
        {
            var scriptNames = new List<string>();
            scriptNames.Add(ScriptName(Engine, "01_Mesh"));
            if (MeshCase.HasCellZones) scriptNames.Add(ScriptName(Engine, "02_CreateZones"));
            // With more than one direction the combined script replaces the per-direction ones, so
            // no direction runs twice.
            if (DirectionCases.Count > 1)
                scriptNames.Add(ScriptName(Engine, "04_SimulateAll"));
            else
                foreach (var dc in DirectionCases)
                    scriptNames.Add(ScriptName(Engine, $"03_Simulate_{dc.Name}"));
            foreach (var dc in DirectionCases)
                foreach ((_, string scriptBase) in ProbeScriptSet(dc,
                             "probes"))    // generic base for the completion list; script writes use actual names
                    scriptNames.Add(ScriptName(Engine, scriptBase));

            if (engine == OpenFoamEngine.BlueCFD)
            {
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("cd /d \"%~dp0\"");
                sb.AppendLine("echo ========================================");
                sb.AppendLine("echo  GalreDor RunAll — Mesh + Simulate + PostProcess");
                sb.AppendLine("echo ========================================");
                sb.AppendLine();
                foreach (var sn in scriptNames)
                {
                    sb.AppendLine($"echo --- {Path.GetFileNameWithoutExtension(sn)} ---");
                    sb.AppendLine($"call \"{sn}\"");
                    sb.AppendLine("if errorlevel 1 (");
                    sb.AppendLine($"  echo FAILED at {Path.GetFileNameWithoutExtension(sn)}");
                    sb.AppendLine("  pause");
                    sb.AppendLine("  exit /b 1");
                    sb.AppendLine(")");
                    sb.AppendLine();
                }
                sb.AppendLine("echo ========================================");
                sb.AppendLine("echo  ALL DONE");
                sb.AppendLine("echo ========================================");
                sb.AppendLine("pause");
                return sb.ToString();
            }
            else
            {
                var sb = new StringBuilder();
                sb.AppendLine("#!/bin/bash");
                // set -e stops the master script at the first failing step, like the errorlevel
                // check in the batch version.
                sb.AppendLine("set -e");
                sb.AppendLine("SCRIPT_DIR=\"$(cd \"$(dirname \"${BASH_SOURCE[0]}\")\" && pwd)\"");
                sb.AppendLine("echo '========================================'");
                sb.AppendLine("echo ' GalreDor RunAll — Mesh + Simulate + PostProcess'");
                sb.AppendLine("echo '========================================'");
                sb.AppendLine();
                foreach (var sn in scriptNames)
                {
                    sb.AppendLine($"echo '--- {Path.GetFileNameWithoutExtension(sn)} ---'");
                    sb.AppendLine($"bash \"$SCRIPT_DIR/{sn}\"");
                    sb.AppendLine();
                }
                sb.AppendLine("echo '========================================'");
                sb.AppendLine("echo ' ALL DONE'");
                sb.AppendLine("echo '========================================'");
                return sb.ToString();
            }
        }

        /// <summary>Each probe dictionary of a case becomes its own script; a single-dictionary case keeps the
        /// un-numbered name; none falls back to the given probe name.</summary>
        private static IEnumerable<(string DictName, string ScriptBase)> ProbeScriptSet(OutdoorDirectionCase dc, string fallbackName)
        {
            var names = ProbeFunctionObject.FindProbeDictNames(dc.CaseDir);
            // No dictionary still yields one script, which itself reports the missing dictionary
            // and exits cleanly.
            if (names.Count == 0) return [(fallbackName, $"05_PostProcess_{dc.Name}")];
            if (names.Count == 1) return [(names[0], $"05_PostProcess_{dc.Name}")];
            // Several dictionaries are numbered from 01 in discovery order, so script names shift
            // if dictionaries are added or removed.
            return names.Select((name, index) => (name, $"05_PostProcess_{index + 1:D2}_{dc.Name}"));
        }

        /// <summary>
        /// Commands for a <c>05_PostProcess_*</c> script:
        /// check the probe dictionary and a solved field exist, run <c>foamPostProcess -func ...</c>, and mark
        /// completion. The field check refuses to post-process timestep 0 — an unsolved case would otherwise fail
        /// deep inside OpenFOAM far from the cause.
        /// </summary>
        private List<string> BuildProbeScriptCommands(OutdoorDirectionCase directionCase, OpenFoamEngine engine, string probeName)
        {
            var envCtx = ContextFor(directionCase);
            var cmds = new List<string>(GetEngine(Engine).GetEnvPreamble(envCtx));
            // Outside the Windows engine the script provisions the case's polyMesh itself.
            if (engine != OpenFoamEngine.BlueCFD)
                cmds.AddRange(SimpleWindSteps.GetPolyMeshProvisionCommands(ProvisionModeFor(engine), directionCase.MeshCaseName));
            // No probe dictionary means no post step was requested — report it instead of running.
            cmds.Add(engine == OpenFoamEngine.BlueCFD
                ? $"if not exist \"system\\{probeName}\" (echo No probe dictionary system\\{probeName} in this case. Add points with the Probe component in Grasshopper and re-run Write Run Scripts. & exit /b 0)"
                : $"[ -f \"system/{probeName}\" ] || {{ echo \"No probe dictionary system/{probeName} in this case. Add points with the Probe component in Grasshopper and re-run Write Run Scripts.\"; exit 0; }}");

            // Stop with a message when no solved timestep above 0 exists.
            if (engine == OpenFoamEngine.BlueCFD)
            {
                cmds.Add("set \"EDDY_HAS_RESULT=\"");
                // Folder names starting 1-9 or "0." match positive times and never the bare 0
                // folder.
                cmds.Add("for /d %%d in ([1-9]* 0.*) do if exist \"%%d\\U\" set \"EDDY_HAS_RESULT=1\"");
                cmds.Add("if not defined EDDY_HAS_RESULT (echo No solved timestep greater than 0. Run the simulation before post-processing. & exit /b 0)");
            }
            else
            {
                cmds.Add("EDDY_HAS_RESULT=; for d in [1-9]* 0.*; do if [ -d \"$d\" ] && [ -f \"$d/U\" ]; then EDDY_HAS_RESULT=1; break; fi; done; [ -n \"$EDDY_HAS_RESULT\" ] || { echo \"No solved timestep greater than 0. Run the simulation before post-processing.\"; exit 0; }");
            }

            cmds.Add(ProbeFunctionObject.PostProcessCommand(probeName, "", "foamPostProcess", null));
            cmds.Add(DoneLine(Engine, "POSTPROCESS", false));
            return cmds;
        }

        private string ChangeDirectoryCommand(OpenFoamEngine engine, Case caseInstance) => engine switch
        {
            OpenFoamEngine.BlueCFD => $"cd \"{caseInstance.CaseDir}\"",
            OpenFoamEngine.WSL => $"cd '{WslEngine.ToWslPath(caseInstance.CaseDir)}'",
            _ => $"cd /case/{caseInstance.Name}",
        };

        #region IRunnableCase (slider-driven batch)

        string IRunnableCase.RunMeshing(bool parallel, bool headless, int timeoutMinutes) =>
            RunMeshing(Engine, parallel, headless, timeoutMinutes);

        string IRunnableCase.RunSimulation(bool parallel, int directionIndex, bool headless, int timeoutMinutes) =>
            directionIndex < 0
                ? RunAllSimulations(Engine, parallel, headless, timeoutMinutes)
                : RunSimulation(directionIndex, Engine, parallel, headless, timeoutMinutes);

        int IRunnableCase.DirectionCount => DirectionCases.Count;
        IReadOnlyList<string> IRunnableCase.DirectionLabels => DirectionCases.Select(c => c.Name).ToList();

        bool IRunnableCase.IsEngineAvailable(out string reason) => IsEngineAvailable(Engine, out reason);

        /// <summary>
        /// A headless checkMesh on the primary mesh case; on the named region when one is given.
        /// </summary>
        string IRunnableCase.RunCheckMesh(string? regionName, int timeoutMinutes)
        {
            if (!string.IsNullOrEmpty(regionName)) Util.ValidateIdentifier(regionName);
            var engine = GetEngine(Engine);
            var ctx = ContextFor(MeshCase);
            var cmds = new List<string>(engine.GetEnvPreamble(ctx));
            // The region name is checked as an identifier first, since it goes straight into the
            // command line.
            cmds.Add(string.IsNullOrEmpty(regionName) ? "checkMesh" : $"checkMesh -region {regionName}");
            return engine.RunHeadless(ctx, cmds, timeoutMinutes);
        }

        string IRunnableCase.RunMeshAndSimulate(bool parallel, int directionIndex, int timeoutMinutes)
        {
            Util.ValidateIdentifier(Name);
            foreach (var mc in MeshCases) EnsureOnDisk(mc);
            foreach (var dc in DirectionCases) EnsureOnDisk(dc);
            // This run re-meshes: wipe the per-inlet profiles so each case's base ground wins.
            ClearInletGroundFields();

            var work = directionIndex >= 0
                ? new[] { (directionIndex, DirectionCases[directionIndex]) }
                : DirectionCases.Select((c, i) => (i, c)).ToArray();

            // The context takes the largest CPU count across meshing and simulation, so one
            // session covers both phases.
            int maxCpus = Math.Max(MaxEffectiveCpus(MeshCases, parallel), MaxEffectiveCpus(work.Select(t => (Case)t.Item2), parallel));
            var envCtx = ContextFor(MeshCases[0], maxCpus);
            var cmds = new List<string>(GetEngine(Engine).GetEnvPreamble(envCtx));
            for (int i = 0; i < MeshCases.Count; i++)
            {
                var meshCase = MeshCases[i];
                if (i > 0) cmds.Add(ChangeDirectoryCommand(Engine, meshCase));
                if (MeshCases.Count > 1) cmds.Add(CaseHeaderEcho(Engine, meshCase.Name));

                int cpus = EffectiveCpus(meshCase, parallel);
                if (parallel) ApplyCpuCount(meshCase, cpus);

                foreach (var step in SimpleWindSteps.GetMeshingSteps(cpus, parallel && cpus > 1, false, MpiLauncherFor(Engine),
                    SimpleWindSteps.WriteFlowRegionDict(meshCase.CaseDir)))
                    cmds.AddRange(step.Commands);
                if (meshCase.HasCellZones)
                {
                    cmds.Add(TopoSetUtility(Engine) + " 2>&1 | tee -a 05_topoSet.txt");
                }
            }

            // This run applies no mesh-quality preset: clear the previous record.
            _appliedPresets.Clear();

            foreach (var (i, dc) in work)
            {
                cmds.Add(ChangeDirectoryCommand(Engine, dc));
                cmds.Add(CaseHeaderEcho(Engine, dc.Name));

                int cpus = EffectiveCpus(dc, parallel);
                if (parallel) ApplyCpuCount(dc, cpus);

                foreach (var step in SimpleWindSteps.GetSimulationSteps(cpus, parallel && cpus > 1, ProvisionModeFor(Engine), MpiLauncherFor(Engine), dc.MeshCaseName,
                    PotentialFoamEnabled(dc), BuildWarmup(dc), true))
                    cmds.AddRange(step.Commands);
            }
            cmds.Add(DoneLine(Engine, "MESH + SIMULATION", false));

            return Execute(Engine, envCtx, cmds, "RunAll", false, timeoutMinutes);
        }

        #endregion

        /// <summary>Detected default — Windows engine on Windows, the container engine elsewhere.</summary>
        public static OpenFoamEngine DefaultEngine => OperatingSystem.IsWindows() ? OpenFoamEngine.BlueCFD : OpenFoamEngine.Containerized;

        #region IStreamlineTarget (typed streamlines generator + post-processing)

        /// <summary>Absolute paths of the result directories (OpenFOAM cases) this target owns.</summary>
        public IReadOnlyList<string> CaseDirs => DirectionCases.Select(c => c.CaseDir).ToList();

        public IReadOnlyList<string> SubResultLabels => DirectionCases.Select(c => c.Name).ToList();
        public IReadOnlyList<string> AvailableRegions => [""]; // outdoor study uses the default region

        /// <summary>
        /// Execute a probing post-process in the given direction case. Writes the
        /// <c>system/&lt;probeName&gt;</c> probe function-object dict and runs
        /// <c>foamPostProcess -func</c> — <b>decomposed</b> when the case is decomposed and the
        /// requested fields exist on disk. Interactive in the visible console.
        /// </summary>
        public string RunProbe(string caseDir, string region, string probeName,
            IReadOnlyList<double[]> points, IReadOnlyList<string> fields, InterpolationScheme scheme, string? time)
            => RunProbeOnCase(StudyDir, caseDir, region, probeName, points, fields, scheme, Engine, time);

        // Shared instance/stub probe routine. caseDir is any solved case; studyDir is the folder mounted as the host directory.
        internal static string RunProbeOnCase(string studyDir, string caseDir, string region, string probeName,
            IReadOnlyList<double[]> points, IReadOnlyList<string> fields, InterpolationScheme scheme, OpenFoamEngine engine, string? time)
        {
            Util.ValidateIdentifier(probeName);
            if (!string.IsNullOrEmpty(region)) Util.ValidateIdentifier(region);
            foreach (var f in fields) Util.ValidateIdentifier(f);

            // A timestep-0 value is stale or pre-run, never a model result. Refuse before touching the engine.
            if (double.TryParse((time ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double selectedTime) && selectedTime <= 0.0)
                throw new InvalidOperationException("Cannot post-process timestep 0. Run the simulation and select a solved timestep greater than 0.");

            // Probe a decomposed case rank-parallel when it qualifies; the advice says why it could not be planned.
            global::GalsaNex.DecomposedProbePlan? decomposed = null;
            string? decomposedAdvice = null;
            if (DecomposedProbing.ShouldProbeDecomposed(caseDir, time))
                DecomposedProbing.TryPlan(caseDir, region, fields, time, out decomposed, out decomposedAdvice);

            // Without a decomposed plan the case itself must hold a solved time above 0.
            if (decomposed is null && !HasPositiveResultTime(caseDir))
                throw new InvalidOperationException(
                    $"No solved timestep greater than 0. Run the simulation before post-processing.{(decomposedAdvice is null ? "" : " " + decomposedAdvice)}");

            ProbeFunctionObject.Write(caseDir, probeName, fields, points, scheme);

            var eng = GetEngineStatic(engine);
            int probeCpus = 0;
            // The probe runs serially or in parallel only without a decomposed plan; probeCpus is
            // set by ShouldRunParallel.
            bool parallel = decomposed is null && ProbeFunctionObject.ShouldRunParallel(caseDir, points.Count, time, out probeCpus);
            var ctx = new EngineRunContext(caseDir, OpenFoamInstallProfile.SimpleWind)
            {
                MountDir = studyDir, Cpus = decomposed?.Ranks ?? (parallel ? probeCpus : 0)
            };
            var cmds = new List<string>(eng.GetEnvPreamble(ctx));
            // A Cp probe first computes the Cp field from its function dictionary.
            if (fields.Any(f => string.Equals(f, "Cp", StringComparison.OrdinalIgnoreCase))
                && EnsureCpFuncDict(caseDir))
                cmds.Add(decomposed is null
                    ? ProbeFunctionObject.PostProcessCommand("Cp", "", "foamPostProcess", time)
                    : ProbeFunctionObject.DecomposedPostProcessCommand("Cp", "", "foamPostProcess", decomposed, MpiLauncherFor(engine)));
            if (decomposed is not null)
                cmds.Add(ProbeFunctionObject.DecomposedPostProcessCommand(probeName, region, "foamPostProcess", decomposed, MpiLauncherFor(engine)));
            else
                cmds.AddRange(ProbeFunctionObject.PostProcessCommands(probeName, region, "foamPostProcess", time,
                    parallel ? probeCpus : 1, MpiLauncherFor(engine)));
            cmds.Add(DoneLine(engine, "PROBING", false));
            return eng.RunInteractive(ctx, cmds, ScriptName(engine, "Probe_" + probeName));
        }

        /// <summary>
        /// Execute a streamlines function-object post-processing run in the given direction case.
        /// Writes the <c>system/&lt;name&gt;</c> streamlines dict and runs
        /// <c>foamPostProcess -func</c>, decomposed when the case is decomposed.
        /// </summary>
        public string RunStreamlines(string caseDir, string? region, string name, Foamonary dict, string? time)
            => RunStreamlinesOnCase(StudyDir, caseDir, region, name, dict, Engine, time);

        /// <summary>Instance/stub streamlines run on any solved case; studyDir provides its parent mounted directory.</summary>
        internal static string RunStreamlinesOnCase(string studyDir, string caseDir,
            string? region, string name, Foamonary dict, OpenFoamEngine engine, string? time)
        {
            Util.ValidateIdentifier(name);
            if (!string.IsNullOrEmpty(region)) Util.ValidateIdentifier(region!);

            if (double.TryParse((time ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double selectedTime) && selectedTime <= 0.0)
                throw new InvalidOperationException("Cannot post-process timestep 0. Run the simulation and select a solved timestep greater than 0.");

            var cmds = StreamlinesFunctionObject.PostProcessCommands(caseDir, name, region,
                StreamlinesFunctionObject.TrackedFields(dict, name), time, "foamPostProcess", MpiLauncherFor(engine),
                out int ranks, out var plan, out string? failure);
            // A null command list means no plan could be made; the failure text becomes the
            // exception message.
            if (cmds is null) throw new InvalidOperationException(failure);

            // The dictionary is written only after planning succeeds, so a failed plan leaves the
            // case unchanged.
            StreamlinesFunctionObject.WriteDict(caseDir, name, dict);

            var eng = GetEngineStatic(engine);
            var ctx = new EngineRunContext(caseDir, OpenFoamInstallProfile.SimpleWind)
            {
                MountDir = studyDir, Cpus = ranks
            };
            var fullCmds = new List<string>(eng.GetEnvPreamble(ctx));
            fullCmds.AddRange(cmds);
            fullCmds.Add(DoneLine(engine, "STREAMLINES", false));
            return eng.RunInteractive(ctx, fullCmds, ScriptName(engine, "Streamlines_" + name));
        }

        /// <summary>
        /// True only for a case that contains a directory whose name parses to a simulation time greater than zero,
        /// so constant/system/0 alone do not count as solved.
        /// </summary>
        private static bool HasPositiveResultTime(string caseDir)
        {
            if (!Directory.Exists(caseDir)) return false;
            foreach (var dir in Directory.EnumerateDirectories(caseDir))
            {
                // Unlike HasSolvedField this does not require a U file or look inside processor
                // folders.
                if (double.TryParse(Path.GetFileName(dir), NumberStyles.Float, CultureInfo.InvariantCulture, out double t) && t > 0)
                    return true;
            }
            return false;
        }

        /// <summary>Ensure <c>system/Cp</c> exists: rebuild it from the <c>pressureCoefficients</c> entry of the case's
        /// controlDict functions block with calcTotal off and result Cp, and write it via
        /// <see cref="global::GalsaNex.DictionaryContainer"/>. False when it cannot be built.</summary>
        private static bool EnsureCpFuncDict(string caseDir)
        {
            var cpPath = Path.Combine(caseDir, "system", "Cp");
            // An existing system/Cp is kept as is and never rebuilt.
            if (File.Exists(cpPath)) return true;
            var controlPath = Path.Combine(caseDir, "system", "controlDict");
            if (!File.Exists(controlPath)) return false;
            try
            {
                var controlDict = Util.ParseOFDictionaryNew(File.ReadAllLines(controlPath));
                if (!controlDict.TryGetFoamonary("functions", out var functions) || functions is null) return false;
                if (!functions.TryGetFoamonary("pressureCoefficients", out var source) || source is null) return false;
                // Keep the source function's reference values; override only calcTotal and result.
                var cp = source;
                cp.Remove("calcTotal"); cp.AddValue("calcTotal", "false");
                cp.Remove("result"); cp.AddValue("result", "Cp");
                new DictionaryContainer(new Address(TopFolder.system, "Cp"), cp).Write(caseDir);
                return File.Exists(cpPath);
            }
            catch { return false; }
        }
        #endregion

        /// <summary>
        /// The mesh-quality preset for one direction case: the mesh's verdict, the controlDict's requested mode, the
        /// resolved tier, its numerics profile (null when Off), its rung, and the banner text.
        /// </summary>
        public sealed record MeshQualityPlan(string MeshName, MeshQualityVerdict Verdict, string Mode,
            MeshQualityTier Tier, NumericsProfile? Profile, NumericsEscalation.Rung Rung, string Banner);
    }
}
