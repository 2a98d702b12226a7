/*
 * Computes annual hourly mean radiant temperature at a set of probes, leaving the results on the
 * probes. BuildViewFactorModel gathers surface polygons and occlusion meshes, keeps transmissive
 * tree crowns out of the opaque scene, adds sky dome patches and solves occlusion-tested view
 * factors into an MrtVfModel. ComputeShortwave then fills probe shortwave either through a
 * Radiance DDS run (scene and sensor files, native or container engine, matrices mapped back) or
 * through a direct raycast with monthly sun vectors, attenuating by crowns in both cases and
 * storing that transmission on the model. RunEnergyPlusThermal can map EnergyPlus surface
 * temperatures onto the polygons. ComputeLongwaveAndTotal reads those temperatures and the stored
 * canopy, so the stages must run in this order, all reporting to one MrtRunLog, each inside its
 * own percent window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using GalsaNex;
using CancellationToken = System.Threading.CancellationToken;

namespace Radiance
{
    /// <summary>
    /// Mean radiant temperature pipeline: view factors, shortwave radiation (direct
    /// raycast or Radiance), optional EnergyPlus surface temperatures, then longwave
    /// and total MRT. Each stage reports its progress inside its own window of one
    /// shared bar.
    /// </summary>
    public static class MrtAnalysis
    {
        /// <summary>
        /// Prefix marking an engine output line as a progress percentage; ForwardEngineOutput
        /// parses the text after it, and any other line is passed to the log unchanged.
        /// </summary>
        private const string ProgressSentinel = "GALREDOR_PROGRESS ";

        /// <summary>Assembles the model, solves the view factors, the shortwave radiation,
        /// optionally the EnergyPlus surface temperatures, and the longwave and total MRT.</summary>
        /// <returns>The sky dome mesh; the probes hold the results.</returns>
        public static Rhino.Geometry.Mesh Run(
            IReadOnlyList<MrtSurface> surfaces,
            IReadOnlyList<RadProbe> probes,
            GalsaNex.Weather weather,
            MrtSettings settings,
            string workDir = null,
            string epwPath = null,
            CancellationToken ct = default)
        {
            // One log serves every stage, so the progress bar moves forward across the whole run
            // instead of restarting at each stage.
            var log = new MrtRunLog();
            // The overall bar is split into windows: view factors 0–38, shortwave 38–70, surface
            // temperatures 70–82, longwave and total 82–100.
            var model = BuildViewFactorModel(surfaces, probes, settings, log, ct, 0, 38);
            ComputeShortwave(model, weather, settings, workDir, epwPath, log, ct, 38, 70);
            // Checked again between stages, so a cancel during shortwave stops the run before
            // EnergyPlus is launched.
            ct.ThrowIfCancellationRequested();
            // EnergyPlus runs only when the setting is on and both a work folder and an EPW path
            // are given; when it does not run, the 70–82 window is still claimed so the bar keeps
            // moving forward.
            if (settings.ComputeSurfaceTemperatureEnergyPlus && !string.IsNullOrWhiteSpace(workDir) && !string.IsNullOrWhiteSpace(epwPath))
            {
                log.Stage("Computing surface temperatures (EnergyPlus)", 70, 82);
                RunEnergyPlusThermal(model, settings, workDir, epwPath, log, ct);
            }
            else
            {
                log.Stage("Surface temperatures", 70, 82);
                log.Detail("EnergyPlus is off — longwave will use ambient air temperature");
            }
            // Reads model.Canopy set by ComputeShortwave and any polygon temperatures mapped by
            // EnergyPlus, which is why this stage comes last.
            ComputeLongwaveAndTotal(model, weather, log, ct, 82, 100);
            log.Finish();
            // Results live on the probes; only the dome mesh is returned, so it can be displayed.
            return model.SkyDome;
        }

        /// <summary>Builds the view-factor model (no solar/longwave yet): geometry prep,
        /// sky dome, occlusion testing and the view-factor sweep.</summary>
        public static MrtVfModel BuildViewFactorModel(
            IReadOnlyList<MrtSurface> surfaces,
            IReadOnlyList<RadProbe> probes,
            MrtSettings settings,
            MrtRunLog log,
            CancellationToken ct = default, int winFrom = 0, int winTo = 100)
        {
            // Maps a fraction of this stage's window to an overall percent: with the 0–38 window
            // from Run, P(0.16) = round(6.08) = 6 and P(0.92) = round(34.96) = 35.
            int P(double r) => winFrom + (int)Math.Round((winTo - winFrom) * r);

            log.Stage("Assembling geometry", P(0.0), P(0.08));
            var occlusionMesh = new Rhino.Geometry.Mesh();
            var opaqueMesh = new Rhino.Geometry.Mesh();
            // Each group keeps the crown's triangles as flat x,y,z doubles together with its
            // optics, for CanopyTransmission.
            var canopyGroups = new List<(IReadOnlyList<double> Triangles, CanopyOptics Optics)>();
            var polys = new List<RadPolygon>();
            // Every surface's polygons join the model, even those without an occlusion mesh; only
            // surfaces with a mesh can block rays.
            foreach (MrtSurface surface in surfaces)
            {
                polys.AddRange(surface.Polys);
                if (surface.OcclusionMesh == null) continue;
                // The full occlusion mesh includes the crowns, while opaqueMesh gets only
                // non-crown meshes.
                occlusionMesh.Append(surface.OcclusionMesh);
                if (surface.IsTransmissiveCanopy)
                {
                    // Crowns transmit: they stay out of the opaque scene.
                    canopyGroups.Add((FlattenTriangles(surface.OcclusionMesh), surface.Canopy));
                    // Polygons carry the canopy optics; opaque surfaces are reset to null so a
                    // surface reused from an earlier run does not keep an old tag.
                    foreach (RadPolygon poly in surface.Polys) poly.Canopy = surface.Canopy;
                    continue;
                }
                opaqueMesh.Append(surface.OcclusionMesh);
                foreach (RadPolygon poly in surface.Polys) poly.Canopy = null;
            }
            // Distinct folds crowns with identical optics into one description in the log.
            if (canopyGroups.Count > 0)
                log.Detail($"{canopyGroups.Count:N0} tree surface(s) transmit radiation (SOLWEIG canopy: " +
                    string.Join("; ", canopyGroups.Select(g => DescribeOptics(g.Optics)).Distinct()) + ")");
            log.Detail($"{surfaces.Count:N0} surface(s) -> {polys.Count:N0} radiation polygons");
            log.Detail($"occlusion mesh {occlusionMesh.Faces.Count:N0} faces; {probes.Count:N0} probes");

            log.Stage($"Building sky dome (subdivision {settings.SkyDomeSubdivisions})", P(0.08), P(0.16));
            // Sky patches are ordinary polygons appended after the surface polygons, so the same
            // sweep yields each probe's view factors to the sky.
            var (skyPatches, skyDome) = RadIngest.BuildSkyDome(occlusionMesh, settings.SkyDomeSubdivisions);
            polys.AddRange(skyPatches);
            log.Detail($"{skyPatches.Count:N0} sky patches -> {polys.Count:N0} polygons in the model");

            // Built on the full mesh, crowns included, so the view-factor sweep treats crowns as
            // blocking; transmission through them is added in the shortwave stage.
            IOcclusionTester tester = RadIngest.BuildOcclusionTester(occlusionMesh, out string engine);
            log.Detail("occlusion engine: " + engine);
            // Shared sky visibility is used only when it is requested and the tester is not the
            // Embree one.
            bool sharedSky = settings.SharedSkyVisibility && !(tester is EmbreeOcclusionTester);
            if (settings.SharedSkyVisibility && !sharedSky)
                log.Detail("shared sky visibility: off (Embree packet rays are faster and exact)");

            // Kept so the progress callback can report against the start of the sweep window.
            int sweepFrom = P(0.16);
            log.Stage("Computing view factors", sweepFrom, P(0.92));
            log.Detail($"{probes.Count:N0} probes x {polys.Count:N0} polygons, occlusion-tested");
            ct.ThrowIfCancellationRequested();
            var solver = new ViewFactorSolver(probes, polys)
            {
                OcclusionSkipBelow = settings.ViewFactorOcclusionSkipBelow,
                SharedSkyVisibility = sharedSky
            };
            // The callback turns probes done into a fraction; Math.Max(1, total) keeps a run with
            // zero probes at 0 instead of dividing by zero.
            solver.BuildVFToProbes(tester, ct, (done, total) =>
            {
                double fraction = (double)done / Math.Max(1, total);
                log.Advance(sweepFrom, fraction);
                log.Detail($"{done:N0}/{total:N0} probes ({fraction:P0})");
            });
            log.Detail("aggregating polygon-specific visibility");
            log.Stage("Computing material-specific view factors", P(0.92), winTo);
            // Runs after the base sweep, aggregating the per-polygon view factors by material.
            solver.BuildVFToProbesByMaterial();
            log.Detail("surface types in model: " + string.Join(", ", solver.UniqueSurfaceTypesInModel));
            (tester as IDisposable)?.Dispose();

            // With no crowns the opaque mesh is the full mesh itself; a probe list already of type
            // List is reused, not copied, so the model and the caller share it.
            return new MrtVfModel
            {
                Surfaces = surfaces,
                Probes = probes as List<RadProbe> ?? new List<RadProbe>(probes),
                Polys = polys,
                OcclusionMesh = occlusionMesh,
                OpaqueOcclusionMesh = canopyGroups.Count > 0 ? opaqueMesh : occlusionMesh,
                CanopyGroups = canopyGroups,
                SkyDome = skyDome,
                SkyDomeSubdivisions = settings.SkyDomeSubdivisions
            };
        }

        /// <summary>
        /// Each vertex from MeshToTriangles adds three consecutive doubles, so six vertices give
        /// eighteen values in x,y,z order.
        /// </summary>
        private static List<double> FlattenTriangles(Rhino.Geometry.Mesh mesh)
        {
            List<Vec3> vertices = RadIngest.MeshToTriangles(mesh);
            var flat = new List<double>(vertices.Count * 3);
            foreach (Vec3 vertex in vertices)
            {
                flat.Add(vertex.X);
                flat.Add(vertex.Y);
                flat.Add(vertex.Z);
            }
            return flat;
        }

        /// <summary>Owner-facing label for a canopy's optics: in-leaf and out-of-leaf
        /// transmission, the leaf season, and how the leaves' temperature is taken.</summary>
        public static string DescribeOptics(CanopyOptics o)
        {
            // A positive leaf area density switches the label to Beer-Lambert; otherwise the fixed
            // transmittance is shown as a percent, e.g. 0.35 becomes "35%" and 0.355 "35.5%".
            string inLeaf = o.LeafAreaDensity > 0.0
                ? $"Beer-Lambert LAD {o.LeafAreaDensity:0.##} m2/m3 in leaf"
                : $"{o.LeafOnTransmittance:0.#%} in leaf";
            // Evergreen wins over dates; explicit days are shown only when both the leaf-on and
            // leaf-off day are set, otherwise the hemisphere-based season is named.
            string season = o.Evergreen
                ? "evergreen"
                : (o.LeafOnDay is int leafOn && o.LeafOffDay is int leafOff
                    ? $"in leaf days {leafOn}-{leafOff}"
                    : "SOLWEIG season by hemisphere");
            // The last part states whether leaves are taken at air temperature or at the surface
            // temperature.
            return $"{inLeaf}, {o.LeafOffTransmittance:0.#%} out of leaf, {season}, " +
                (o.LeafTemperatureIsAir ? "leaves at air temperature" : "leaf temperature from the surface");
        }

        /// <summary>Summary of the transmissive tree surfaces for the owner, or null
        /// when there are none.</summary>
        public static (bool, string)? DescribeCanopy(IEnumerable<MrtSurface> surfaces, bool radiance)
        {
            // A null sequence or null entries are tolerated; with no transmissive crowns the
            // method returns null instead of an empty text.
            List<MrtSurface> crowns = surfaces?.Where(s => s != null && s.IsTransmissiveCanopy).ToList();
            if (crowns == null || crowns.Count == 0) return null;

            string text = $"{crowns.Count} tree surface(s) transmit radiation (SOLWEIG canopy): " +
                string.Join("; ", crowns.Select(c => DescribeOptics(c.Canopy)).Distinct()) + ".";
            // Both returns carry false as the first element; the radiance flag only decides
            // whether the Radiance notes are appended.
            if (!radiance) return (false, text);

            text += " Radiance reflections are on: the crowns are partially transparent in the Radiance scene " +
                "(one scene per leaf state, so the run costs up to two extra traced passes per state), the direct " +
                "sun is traced without them and attenuated hour by hour exactly as on the raycast path, and the " +
                "longwave sees the sky through them.";
            // The Beer-Lambert note is added only when at least one crown uses a leaf area
            // density.
            if (crowns.Any(c => c.Canopy.LeafAreaDensity > 0.0))
                text += " Beer-Lambert crowns (leaf area density) are exact for the direct sun; for the sky and " +
                    "reflections Radiance uses the crown's mean-chord transmittance exp(-0.5 LAD 4V/S), which needs " +
                    "closed crown meshes.";
            return (false, text);
        }

        public static void ComputeShortwave(MrtVfModel model,
            GalsaNex.Weather weather, MrtSettings settings,
            string workDir, string epwPath, MrtRunLog log,
            CancellationToken ct = default, int winFrom = 0, int winTo = 100)
        {
            // The solar elevation, direct normal and diffuse horizontal series must all cover the
            // full year; a missing series counts as length zero.
            MrtSolver.RequireFullYear(new[] { weather.SolarElevation?.Count ?? 0,
                                              weather.DirectNormalRadiation?.Length ?? 0,
                                              weather.DiffuseHorizontalRadiation?.Length ?? 0 });
            ct.ThrowIfCancellationRequested();

            // Start clean: a rebuild must never stack a second transmission.
            model.Canopy = null;
            foreach (var probe in model.Probes) probe.CanopySkyVf = null;

            // With reflections on, Radiance computes both direct and diffuse; the raycast branch
            // below runs only when this setting is off.
            if (settings.ComputeReflectionsAndDiffuseRadiation)
            {
                log.Stage("Computing shortwave radiation (Radiance DDS)", winFrom, winTo);
                CanopyTransmission canopy = null;
                if (model.CanopyGroups.Count > 0)
                {
                    // Leaf states over the year depend on latitude, so the same crowns give
                    // different transmission in each hemisphere.
                    canopy = new CanopyTransmission(model.CanopyGroups, weather.Latitude);
                    log.Detail($"[canopy] {canopy.GroupCount} crown group(s), {canopy.StateCount} leaf state(s) over " +
                        $"the year at latitude {weather.Latitude:0.##}; Radiance traces the crowns partially " +
                        "transparent, the direct sun without them, then attenuates it by the crowns per hour");
                    // This tester uses the opaque mesh only, so crowns do not block; CanopySky
                    // then applies the crowns' transmission to the sky each probe sees, which the
                    // longwave stage uses.
                    var canopyTester = RadIngest.BuildOcclusionTester(model.OpaqueOcclusionMesh, out string canopyEngine);
                    log.Detail("[canopy] sky seen through crowns, for the longwave (occlusion engine: " + canopyEngine + ")");
                    CanopySky.Compute(model.Probes, model.Polys, canopyTester, canopy, ct);
                    (canopyTester as IDisposable)?.Dispose();
                }
                // model.Canopy is set only after the Radiance run returns, so an engine failure
                // leaves it null from the reset above.
                RunRadianceDdsShortwave(model.Surfaces, model.Probes, weather,
                    workDir, epwPath, settings, log, winFrom, winTo, ct, canopy);
                model.Canopy = canopy;
                return;
            }

            // Raycast path (no reflections): monthly representative sun vectors.
            log.Stage("Computing shortwave radiation (direct raycast, no reflections)", winFrom, winTo);
            log.Detail("monthly representative sun vectors; Radiance reflections are off");
            var solarGeometry = new SolarGeometry();
            SunVector[] representatives = solarGeometry.GetMonthlyRepresentativeSunVectors(
                weather.SolarElevation, weather.SolarAzi, 3.0);

            // Stays null without crowns, which makes the raycast use the full mesh and skip all
            // canopy attenuation.
            CanopyTransmission raycastCanopy = null;
            if (model.CanopyGroups.Count > 0)
            {
                raycastCanopy = new CanopyTransmission(model.CanopyGroups, weather.Latitude);
                log.Detail($"[canopy] {raycastCanopy.GroupCount} crown group(s), {raycastCanopy.StateCount} leaf state(s) over " +
                    $"the year at latitude {weather.Latitude:0.##}; sun and sky are tested against the opaque " +
                    "scene, then attenuated by the crowns");
            }
            // With crowns the rays test only the opaque mesh and the crowns act as attenuation;
            // without them the full mesh is used.
            var tester = RadIngest.BuildOcclusionTester(
                raycastCanopy != null ? model.OpaqueOcclusionMesh : model.OcclusionMesh, out string engine);
            log.Detail("occlusion engine: " + engine);
            if (raycastCanopy != null)
            {
                log.Detail("[canopy] sky seen through crowns");
                CanopySky.Compute(model.Probes, model.Polys, tester, raycastCanopy, ct);
            }
            // The same 0.2 value is also passed to DdsResultMapper.Map in the Radiance path.
            MrtSolver.ComputeDirectShortwave(model.Probes, representatives,
                weather.SolarElevation, weather.DirectNormalRadiation,
                weather.DiffuseHorizontalRadiation, tester, 0.2,
                raycastCanopy);
            (tester as IDisposable)?.Dispose();

            // Run-scoped, not cached on the surface: a later run without the
            // canopy must not read a stale transmission.
            model.Canopy = raycastCanopy;
        }

        /// <summary>Longwave + total MRT. Needs a completed shortwave stage.</summary>
        public static void ComputeLongwaveAndTotal(MrtVfModel model,
            GalsaNex.Weather weather, MrtRunLog log,
            CancellationToken ct = default, int winFrom = 0, int winTo = 100)
        {
            // Same window mapping as the view-factor stage: with the 82–100 window, P(0.55) = 82 +
            // round(9.9) = 92.
            int P(double r) => winFrom + (int)Math.Round((winTo - winFrom) * r);
            // Dry bulb, dew point, opaque sky cover and relative humidity must all cover the full
            // year; a missing series counts as zero.
            MrtSolver.RequireFullYear(new[] { weather.DryBulbTemp?.Length ?? 0,
                                              weather.DewPointTemp?.Length ?? 0,
                                              weather.OpaqSkyCover?.Length ?? 0,
                                              weather.RelativeHumidity?.Length ?? 0 });
            ct.ThrowIfCancellationRequested();

            log.Stage("Computing longwave MRT", winFrom, P(0.55));
            // The sky temperature series feeds the longwave exchange with the sky polygons.
            var sky = new SkyTemperatureModel(
                weather.DewPointTemp, weather.DryBulbTemp,
                weather.OpaqSkyCover, weather.RelativeHumidity,
                true, SkyTemperatureModel.CalculationType.ClarkAllen,
                null);
            log.Detail("sky temperature: Clark-Allen from dew point, dry bulb and opaque sky cover");
            // model.Canopy comes from ComputeShortwave, so shortwave has to run first for the
            // crowns to match the current run.
            MrtSolver.ComputeLongWaveMrt(model.Probes, model.Polys, sky.Temperature,
                weather.DryBulbTemp, model.Canopy);
            log.Stage("Computing total MRT", P(0.55), winTo);
            // Totals combine the shortwave and longwave results already on the probes.
            MrtSolver.ComputeMrtTotal(model.Probes);
            log.Detail($"{model.Probes.Count:N0} probes x 8760 h");
        }

        /// <summary>
        /// One-shot shortwave, longwave and total solve on a built model. It does not
        /// run EnergyPlus: surface temperatures come only from the separate
        /// <see cref="RunEnergyPlusThermal"/> stage.
        /// </summary>
        public static void SolveMrt(MrtVfModel model, GalsaNex.Weather weather,
            MrtSettings settings, string workDir, string epwPath,
            MrtRunLog log = null, CancellationToken ct = default)
        {
            // A caller without a log still gets one, so every stage can report progress.
            log ??= new MrtRunLog();
            // Without EnergyPlus the bar splits 0–75 for shortwave and 75–100 for longwave and
            // total.
            ComputeShortwave(model, weather, settings, workDir, epwPath, log, ct, 0, 75);
            ComputeLongwaveAndTotal(model, weather, log, ct, 75, 100);
            log.Finish();
        }

        /// <summary>
        /// Turns an engine's progress line into overall progress inside the stage
        /// window; every other line goes to the log as it is.
        /// </summary>
        private static void ForwardEngineOutput(
            MrtRunLog log, string line, int stageFrom, int stageTo)
        {
            // Engines can hand a null line at end of stream; it is ignored.
            if (line == null) return;
            if (line.StartsWith(ProgressSentinel, StringComparison.Ordinal)
                && double.TryParse(
                       line.AsSpan(ProgressSentinel.Length),
                       NumberStyles.Any,
                       CultureInfo.InvariantCulture,
                       out double percent))
            {
                // Percent is clamped to 0–100 and scaled into the window: in 38–70, 50 gives 38 +
                // 32 × 0.5 = 54, and 150 clamps to 70. Text after the prefix that does not parse
                // falls through to Raw.
                double overall = stageFrom + ((stageTo - stageFrom) * Math.Clamp(percent, 0.0, 100.0) / 100.0);
                log.OverallPercent((int)overall);
                return;
            }
            log.Raw(line);
        }

        /// <summary>
        /// Radiance DDS run: writes the scene and sensors under <c>mrt/Rad/</c>, runs
        /// the annual simulation with the native or the containerized engine, and maps
        /// the annual total and direct irradiance matrices onto the probes.
        /// </summary>
        private static void RunRadianceDdsShortwave(
            IReadOnlyList<MrtSurface> surfaces, IReadOnlyList<RadProbe> probes,
            GalsaNex.Weather weather, string workDir, string epwPath,
            MrtSettings settings, MrtRunLog log,
            int winFrom, int winTo, CancellationToken ct = default,
            CanopyTransmission canopy = null)
        {
            bool useContainer = settings.UseContainerEngines;

            // Both inputs are checked before any file is written, so a misconfigured run fails
            // without partial output.
            if (string.IsNullOrWhiteSpace(workDir))
                throw new InvalidOperationException("Radiance reflections/diffuse radiation is enabled but no work folder was supplied.");
            if (string.IsNullOrWhiteSpace(epwPath) || !File.Exists(epwPath))
                throw new InvalidOperationException("Radiance reflections/diffuse radiation is enabled but the EPW was not found: " + epwPath);

            // Engines receive the mrt folder; scene and sensors are written in its Rad subfolder.
            string radWork = Path.Combine(workDir, "mrt");
            string radDir = Path.Combine(radWork, "Rad");
            log.Detail($"writing Radiance scene and {probes.Count:N0} sensors to {radDir}");
            // BuildRadianceCanopyPlan can still return null when no crown has faces, and then the
            // variant count is 0 and the plain mapping path runs.
            RadianceCanopy.Plan plan = canopy != null ? BuildRadianceCanopyPlan(surfaces, canopy) : null;
            int variantCount = plan?.VariantCount ?? 0;
            if (plan != null) log.Detail(
                $"[canopy] {plan.Crowns.Count} crown surface(s) -> {variantCount} Radiance scene variant(s) " +
                $"over {canopy.StateCount} leaf state(s); each variant adds two traced passes and two annual " +
                "multiplies");
            // The plan decides which crown variants are written into the scene files.
            RadIngest.WriteSceneFiles(surfaces, radDir, plan);
            RadIngest.WriteSensorsPts(probes, Path.Combine(radDir, "sensors.pts"));

            // Quality presets are Radiance parameter strings; the effective
            // parameters are recorded in the log.
            MrtQualityParameters quality = settings.ResolveRadianceQuality();
            // Default of one chunk; each engine replaces it with the chunk count it actually used.
            int chunkCount = 1;
            log.Detail($"engine: {(useContainer ? "container image" : "native Radiance install")}; quality {MrtQualityPresets.Name(settings.RadianceQuality)} [{quality}]");
            log.Detail($"parallelism: {RadianceParallelism.Describe(settings.RadianceParallelism, probes.Count, Environment.ProcessorCount)}; timeout {settings.EngineTimeoutMinutes} min");
            // Either engine is checked for availability first and throws with its own detail text
            // instead of falling back to the other.
            if (useContainer)
            {
                var container = new RadiationContainerEngine();
                if (!container.IsAvailable(out string containerDetail))
                    throw new InvalidOperationException(
                        "Containerized engine selected for Radiance but no container engine is available: " + containerDetail);
                // Engine output is forwarded through ForwardEngineOutput with this stage's window,
                // so progress lines move the shared bar.
                container.RunDdsContainer(radWork, epwPath, probes.Count, 0, settings.EngineTimeoutMinutes,
                    quality, ct, line => ForwardEngineOutput(log, line, winFrom, winTo),
                    settings.RadianceParallelism, variantCount);
                chunkCount = container.LastChunkCount;
            }
            else
            {
                var native = new RadianceEngine();
                if (!native.IsAvailable(out string nativeDetail))
                    throw new InvalidOperationException(
                        "Radiance reflections/diffuse radiation is enabled but Radiance is not available: " + nativeDetail);
                native.RunDdsNative(radWork, epwPath, probes.Count, 0, settings.EngineTimeoutMinutes,
                    quality, ct, line => ForwardEngineOutput(log, line, winFrom, winTo),
                    settings.RadianceParallelism, variantCount);
                chunkCount = native.LastChunkCount;
            }

            // Crown runs have several scene variants and need per-hour composition; plain runs
            // read one total and one direct matrix per chunk.
            if (plan != null) MapRadianceCanopyResults(probes, weather, radWork, chunkCount, plan, log, ct);
            else
            {
                log.Detail($"reading annual irradiance matrices ({chunkCount} chunk(s))");
                var totalChunks = new List<float[][]>(chunkCount);
                var directChunks = new List<float[][]>(chunkCount);
                // Relative paths from RadianceDdsSteps use '/', converted to the platform
                // separator before combining.
                for (int chunk = 0; chunk < chunkCount; chunk++)
                {
                    totalChunks.Add(DdsIllReader.Read(Path.Combine(radWork,
                        RadianceDdsSteps.AnnualTotalIllFor(chunk, chunkCount).Replace('/', Path.DirectorySeparatorChar))));
                    directChunks.Add(DdsIllReader.Read(Path.Combine(radWork,
                        RadianceDdsSteps.AnnualDirIllFor(chunk, chunkCount).Replace('/', Path.DirectorySeparatorChar))));
                }
                // Chunks are joined across sensors, giving per hour one value per probe, as the
                // mapping message shows (hours × probes).
                float[][] ill = RadianceSensorChunks.Concatenate(totalChunks);
                float[][] direct = RadianceSensorChunks.Concatenate(directChunks);
                // Checked before ill[0] is read below, so an empty result fails with a clear
                // message.
                if (ill.Length == 0 || direct.Length == 0)
                    throw new InvalidOperationException("Radiance DDS produced no illuminance matrices; check the Radiance log.");
                log.Detail($"mapping {ill.Length:N0} h x {ill[0].Length:N0} probes onto the probe set");
                DdsResultMapper.Map(probes, ill, direct, weather.SolarElevation, 0.2);
            }
        }

        /// <summary>
        /// Crown indices refer to positions in the surfaces list, so they stay aligned with the
        /// scene written for the same list.
        /// </summary>
        private static RadianceCanopy.Plan BuildRadianceCanopyPlan(
            IReadOnlyList<MrtSurface> surfaces, CanopyTransmission canopy)
        {
            var crowns = new List<RadianceCanopy.Crown>();
            for (int i = 0; i < surfaces.Count; i++)
            {
                MrtSurface surface = surfaces[i];
                // Null surfaces, non-crown surfaces and crowns with an empty mesh are skipped.
                if (surface == null || !surface.IsTransmissiveCanopy || surface.OcclusionMesh.Faces.Count == 0) continue;
                // Only Beer-Lambert crowns need the crown's mean chord length.
                double meanChord = surface.Canopy.LeafAreaDensity <= 0.0 ? 0.0
                    : RadianceCanopy.MeanChordLength(FlattenTriangles(surface.OcclusionMesh));
                crowns.Add(new RadianceCanopy.Crown(i, surface.Canopy, meanChord));
            }
            // With no qualifying crowns, null sends RunRadianceDdsShortwave down the plain mapping
            // path.
            return crowns.Count == 0 ? null : RadianceCanopy.BuildPlan(canopy, crowns);
        }

        private static void MapRadianceCanopyResults(IReadOnlyList<RadProbe> probes,
            GalsaNex.Weather weather, string caseDir, int chunkCount, RadianceCanopy.Plan plan,
            MrtRunLog log, CancellationToken ct)
        {
            log.Detail($"reading annual irradiance matrices ({chunkCount} chunk(s), {plan.VariantCount} crown variant(s)); " +
                "attenuating the direct sun by the crowns hour by hour");
            // Returns the composed total and direct matrices, how many probe-hours lacked a sun
            // bin, and whether the run's sun matrix could be read.
            var (ill, direct, misses, sunKnown) = RadianceCanopy.ReadAndCompose(caseDir, chunkCount, plan, probes, weather, ct);
            if (!sunKnown) log.Detail(
                "[canopy] the run's sun matrix could not be read (missing, or not the sun-only -d matrix this build writes); " +
                "the direct is attenuated along the Reinhart bin nearest GalreDor's own solar position (one bin off for " +
                "~1 hour in 6)");
            if (misses > 0) log.Detail(
                $"[canopy] {misses:N0} probe-hour(s) carried direct sun but no sun bin " +
                "(no sun in the hour's sky-matrix column, or below the fallback's horizon); left unattenuated");
            log.Detail($"mapping {ill.Length:N0} h x {ill[0].Length:N0} probes onto the probe set");
            // Once composed, the matrices are mapped exactly as in the run without crowns.
            DdsResultMapper.Map(probes, ill, direct, weather.SolarElevation, 0.2);
        }

        /// <summary>
        /// Runs EnergyPlus on the already-built model's surfaces and maps the outside
        /// face temperatures back onto its polygons.
        /// </summary>
        public static void RunEnergyPlusThermal(MrtVfModel model, MrtSettings settings,
            string workDir, string epwPath, MrtRunLog log, CancellationToken ct = default)
        {
            // model.Polys also includes the sky patches added during the view-factor build.
            IReadOnlyList<MrtSurface> surfaces = model.Surfaces;
            List<RadPolygon> polys = model.Polys;

            log.Detail("collapsing shading geometry");
            // Returns null when no non-sky surface has a mesh; the log then reports zero shading
            // polygons.
            List<Vec3[]> shading = BuildShadingPolygons(surfaces, settings.SmallFaceCutoff);
            log.Detail($"{shading?.Count ?? 0:N0} shading polygons " +
                       $"(small-face cutoff {settings.SmallFaceCutoff} m²)");

            // The setting is a percent, divided by 100 for the builder: 90 becomes 0.9.
            log.Detail($"selecting thermal surfaces (top {settings.CumulativeViewFactorCutoffPercentile}% by cumulative view factor, from {polys.Count:N0} polygons)");
            EpJsonBuilder.BuildResult built = EpJsonBuilder.Build(polys,
                settings.CumulativeViewFactorCutoffPercentile / 100.0,
                settings.SmallFaceCutoff, shading);

            foreach (string note in built.Warnings) log.Detail("[EP] " + note);
            // Ambient-only model (no qualifying surfaces): skip EnergyPlus entirely.
            if (built.SurfaceCount == 0)
            {
                log.Detail("[EP] no qualifying surfaces for the thermal model — skipping EnergyPlus");
                return;
            }

            // Output goes to the Ep folder under the work folder; the container path expects the
            // results file there under the fixed run name.
            string runOut = Path.Combine(workDir, "Ep");
            EpRunPeriod period = settings.EnergyPlusRunPeriod;
            string jsonFile = EpJsonBuilder.WriteEpJsonFile(built, runOut, "EddySim", period);
            log.Detail($"[EP] wrote {built.SurfaceCount:N0}-surface model to {jsonFile}");
            // A partial run period is logged, since surfaces stay ambient outside it.
            if (period != null && !period.IsFullYear)
                log.Detail($"[EP] run period {period} ({period.HourCount:N0} h) — surfaces are ambient outside it");

            log.Detail($"[EP] running EnergyPlus on {built.SurfaceCount:N0} surfaces ({(settings.UseContainerEngines ? "container" : "native")})");
            string eso;
            // A missing engine throws rather than continuing with ambient temperatures.
            if (settings.UseContainerEngines)
            {
                var container = new RadiationContainerEngine();
                if (!container.IsAvailable(out string eplusContainerDetail))
                    throw new InvalidOperationException(
                        "EnergyPlus surface temperatures are enabled (high fidelity) but the container engine is not available: " +
                        eplusContainerDetail + " Silently falling back to ambient temperatures is not acceptable for a " +
                        "high-fidelity run — install Podman or Docker, or disable the E+ option.");
                // The container receives the work folder and only the file name; the results path
                // is built locally from runOut.
                container.RunEnergyPlusContainer(workDir, Path.GetFileName(jsonFile), epwPath, "EddySim",
                    settings.EngineTimeoutMinutes, ct, Console.WriteLine);
                eso = Path.Combine(runOut, "EddySimout.eso");
            }
            else
            {
                var engine = new EnergyPlusEngine();
                if (!engine.IsAvailable(out string eplusDetail))
                    throw new InvalidOperationException(
                        "EnergyPlus surface temperatures are enabled (high fidelity) but EnergyPlus is not available: " +
                        eplusDetail + " Install it via the Install Engines component, enable the containerized " +
                        "engine, or disable the E+ option — silent ambient fallback would misrepresent the result.");
                // The native engine returns the path of its results file itself.
                eso = engine.RunNative(workDir, jsonFile, epwPath, "EddySim", settings.EngineTimeoutMinutes, ct, Console.WriteLine);
            }

            List<EsoResult> esoResults = EsoReader.LoadEsoFile(eso);
            // A missing or empty result set stops the run instead of keeping ambient temperatures.
            if (esoResults == null || esoResults.Count == 0)
                throw new InvalidOperationException("EnergyPlus produced no usable surface temperatures (" + eso + ") — check the E+ log in the Ep/ folder. A high-fidelity run must not silently continue with ambient temperatures.");

            // Only the outside face temperature variable is mapped; passing the period limits it
            // to those hours. The count is compared with the built surface count in the log.
            int mapped = EsoResultMapper.Map(polys, esoResults,
                "Surface Outside Face Temperature", period);
            log.Detail($"[EP] mapped surface temperatures to {mapped:N0}/{built.SurfaceCount:N0} polygons");
            // Recorded on the model so the results can say where surface temperatures came from
            // and over which period.
            model.SurfaceTempSource =
                $"EnergyPlus ({(settings.UseContainerEngines ? "container" : "native")}), {mapped:N0} polygons" +
                (period != null && !period.IsFullYear ? $", {period} only (ambient otherwise)" : "");
        }

        private static List<Vec3[]> BuildShadingPolygons(
            IReadOnlyList<MrtSurface> surfaces,
            double smallFaceCutoff)
        {
            var shadingMesh = new Rhino.Geometry.Mesh();
            foreach (var surface in surfaces)
            {
                // Sky-type surfaces are excluded, so only physical geometry shades the EnergyPlus
                // model.
                if (surface.Type == RadiationSurfaceType.Sky) continue;
                if (surface.OcclusionMesh != null) shadingMesh.Append(surface.OcclusionMesh);
            }
            // Null, not an empty list, tells the caller there is no shading geometry.
            if (shadingMesh.Faces.Count == 0) return null;

            // Non-planar quads are split into triangles before small faces are merged by the area
            // cutoff.
            shadingMesh.Faces.ConvertNonPlanarQuadsToTriangles(0, RhinoMath.UnsetValue, 0);
            shadingMesh.CollapseFacesByArea(smallFaceCutoff, 10_000);

            var shading = new List<Vec3[]>();
            for (int i = 0; i < shadingMesh.Faces.Count; i++)
            {
                var face = shadingMesh.Faces[i];
                // Quads become four-vertex polygons and triangles three-vertex polygons, in face
                // vertex order.
                Vec3[] polygon = face.IsQuad
                    ? new[] { RadIngest.V(shadingMesh.Vertices[face.A]), RadIngest.V(shadingMesh.Vertices[face.B]), RadIngest.V(shadingMesh.Vertices[face.C]), RadIngest.V(shadingMesh.Vertices[face.D]) }
                    : new[] { RadIngest.V(shadingMesh.Vertices[face.A]), RadIngest.V(shadingMesh.Vertices[face.B]), RadIngest.V(shadingMesh.Vertices[face.C]) };
                shading.Add(polygon);
            }
            return shading;
        }
    }
}
