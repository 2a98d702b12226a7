using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Display;
using GalsaNex;
using GUI;
using GalreDorIcons = GUI.GalreDorIcons;

namespace Radiance.Component
{
    /// <summary>
    /// MRT analysis at every sensor, hour by hour. MRT = shortwave + longwave.
    /// 
    /// Shortwave is a direct raycast by default. With MRT Settings -> Radiance Reflections the
    /// Radiance DDS chain adds diffuse sky and interreflection off the surroundings, returning
    /// annual total and direct illuminance per sensor.
    /// 
    /// Longwave is weighted by view factors traced from each sensor against the scene and the sky dome.
    /// 
    /// Surface <b>temperatures</b> come from EnergyPlus (MRT Settings -> EnergyPlus Surfaces), not
    /// Radiance. With it off, every surrounding surface is assumed to sit at air temperature.
    /// The sky temperature is always Clark-Allen from dew point, dry bulb, opaque cloud cover and
    /// relative humidity; it needs no engine.
    /// 
    /// Runs on a background thread; results are cached by a hash of the inputs.
    /// </summary>
    public class MrtRunComponent : GH_BeautifulComponent
    {
        // Scratch root when no Working Directory is given and the Radiance DDS run needs a
        // writable directory.
        private static readonly string DefaultMrtRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GalreDor", "MRT");

        // Dome preview, cached by subdivision level and the model extents.
        private Mesh _cachedDome;
        private List<(Mesh Mesh, Color Color, double Transparency)> _domeBands;
        private string _domeKey;

        // Saved with the document; the dome encloses the whole model, so it starts off.
        private bool _showDome;
        private const string ShowDomeKey = "ShowSkyDome";


        // Cached probes wrappers and result for output without re-running.
        // The result is ONE whole-field object, not a separate answer per sensor.
        private List<GH_ObjectWrapper> _cachedProbes;
        private MrtResult _cachedResult;
        // Async state. Solve() must not block, so the analysis runs on a background task and a
        // ProgressDialog owns it.
        private bool _running;
        private string _pendingError;
        private bool _pendingCanceled;
        private ProgressDialog _progressDialog;

        // Persisted-count versioning for input-list changes; see InputLayoutMigration.
        // Layouts older than the current one are reordered on Read.
        private readonly InputLayoutMigration _layout;
        private const string LayoutVersionKey = "MrtInputLayoutVersion";
        private const int CurrentLayoutVersion = 3;

        // Output list versioning: outputs removed since earlier layouts have their saved wires
        // dropped on Read, and the count is reported on the next solve.
        private const string OutputLayoutVersionKey = "MrtOutputLayoutVersion";
        private const int CurrentOutputLayoutVersion = 3;
        private readonly OutputLayoutMigration _outputLayout;


        private int _droppedOutputs;

        // The friendly name written when no Project is given, shared with a wind case in the
        // same document so the two studies agree. Serialized, so the next open still has it.
        private string _autoProject;
        private const string AutoProjectKey = "AutoProject";

        // Input order, v1.
        private static readonly string[] LayoutV1Order = new[]
            { "Surfaces", "Sensors", "EPW", "Settings", "Working Directory", "Run", "Engine", "Hours of Year", "Project" };

        // Input order, v2: the two roots (Working Directory, Project) first, then the geometry,
        // then the run inputs, then Run last.
        private static readonly string[] LayoutV2Order = new[]
            { "Working Directory", "Project", "Surfaces", "Sensors", "EPW", "Settings", "Engine", "Hours of Year", "Run" };

        // Output order, v1 and v2.
        private static readonly string[] OutputLayoutV1Order = new[]
            { "Points", "MRT", "Sky Dome", "Probes", "Result" };
        private static readonly string[] OutputLayoutV2Order = new[]
            { "Points", "Sky Dome", "Probes", "Result" };

        public MrtRunComponent()
            : base("MRT",
                  "MRT",
                    "Mean radiant temperature at each sensor, hour by hour. MRT = shortwave + longwave.\n\n" +
                    "SHORTWAVE — what the sensor absorbs from sun and sky. Either a direct raycast (default, pure C#) or the Radiance DDS chain (MRT Settings -> Radiance Reflections), which adds diffuse sky and interreflection off the surroundings. Radiance returns annual total and direct illuminance per sensor, which are mapped onto the probes' shortwave series.\n\n" +
                    "LONGWAVE — what the sensor exchanges with everything around it, weighted by view factors traced from each sensor against the scene and the sky dome.\n\n" +
                    "SURFACE TEMPERATURES come from ENERGYPLUS, not Radiance — Radiance is a light transport engine and computes no temperatures at all. With MRT Settings -> EnergyPlus Surfaces on, GalreDor builds an epJSON from the polygons that actually matter to the sensors (those inside the cumulative view-factor percentile and above the small-face cutoff; everything else is demoted to a shading surface), runs EnergyPlus against the EPW, and maps the surface-specific temperatures out of the ESO back onto the geometry. With it off, every surrounding surface is simply assumed to sit at air temperature.\n\n" +
                    "SKY TEMPERATURE is always Clark-Allen from dew point, dry bulb, opaque cloud cover and relative humidity — it needs no engine.\n\n" +
                    GalreDorCitations.Method(GalreDorCitations.Surfer, GalreDorCitations.DecoupledToolkit),
                    "GalreDor", "06 | MRT")
        {
            _layout = new InputLayoutMigration(this);
            _outputLayout = new OutputLayoutMigration(this);
            // The Sky Dome output's own preview stays hidden; the component draws the banded dome.
            if (Params.Output.Count > 0 && Params.Output[0] is IGH_PreviewObject dome)
                dome.Hidden = true;
        }

        /// <summary>
        /// Draws the generated sky dome as one mesh per colour band, so each can carry
        /// its OWN transparency.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.DrawViewportMeshes(args);
            // Nothing is drawn while the dome is toggled off, even if bands from an earlier solve
            // remain.
            if (Locked || Hidden || !_showDome || _domeBands == null) return;

            foreach (var (mesh, color, transparency) in _domeBands)
                args.Display.DrawMeshShaded(mesh, GetDomeMaterial(color, transparency));
        }

        /// <summary>
        /// Display materials are cached by colour and transparency.
        /// </summary>
        private readonly Dictionary<(int Color, int Transparency), DisplayMaterial> _domeMaterials = new();
        private DisplayMaterial GetDomeMaterial(Color color, double transparency)
        {
            // Transparency is keyed in thousandths, so 0.3004 and 0.3 share a material while 0.301
            // does not.
            var key = (color.ToArgb(), (int)Math.Round(transparency * 1000));
            if (_domeMaterials.TryGetValue(key, out var cached)) return cached;
            var material = new DisplayMaterial(color, transparency)
            {
                IsTwoSided = true, // a dome's inside is the one that matters
                BackDiffuse = color,
                BackTransparency = transparency
            };
            _domeMaterials[key] = material;
            return material;
        }

        // The dome is sized against the bounding box of every occlusion surface.
        private void UpdateSkyDomePreview(IReadOnlyList<MrtSurface> surfaces, MrtSettings settings)
        {
            // Clearing the key too means turning the dome back on always rebuilds it rather than
            // trusting stale bands.
            if (!_showDome) { _cachedDome = null; _domeBands = null; _domeKey = null; return; }

            var box = BoundingBox.Unset;
            foreach (var surface in surfaces)
                if (surface?.OcclusionMesh != null && surface.OcclusionMesh.Vertices.Count > 0)
                {
                    var b = surface.OcclusionMesh.GetBoundingBox(false);
                    if (b.IsValid) box = box.IsValid ? BoundingBox.Union(box, b) : b;
                }
            // With no valid occlusion mesh there is nothing to enclose, so the preview and its key
            // are cleared and the Sky Dome output receives null.
            if (!box.IsValid) { _cachedDome = null; _domeBands = null; _domeKey = null; return; }

            // Five levels when no settings are connected, then clamped to what SkyDomeLevels
            // accepts.
            var subdivs = SkyDomeLevels.Clamp(settings?.SkyDomeSubdivisions ?? 5);

            // Extents are keyed to three decimals, so a model moving by less than 0.0005 in every
            // coordinate reuses the cached dome.
            var key = $"{subdivs}|{box.Min.X:F3},{box.Min.Y:F3},{box.Min.Z:F3}" +
                      $"|{box.Max.X:F3},{box.Max.Y:F3},{box.Max.Z:F3}";
            // The dome is rebuilt only when subdivision level or extents change; a null cached
            // dome forces a rebuild even on a matching key.
            if (_domeKey == key && _cachedDome != null) return;

            _cachedDome = RadIngest.BuildSkyDomeMesh(box, subdivs);

            // Twenty-four colour bands, each its own mesh, so DrawViewportMeshes can give each its
            // own transparency.
            _domeBands = RadIngest.BuildSkyDomePreviewBands(_cachedDome, 24);
            _domeKey = key;
        }

        public override Guid ComponentGuid => new Guid("E9D4C5F3-6071-4283-CD44-4F5A6B7C8D93");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon
        {
            get
            {
                var icon = GalreDorIcons.For(Name);
                if (icon != null) return icon;
                // Falls back to the embedded image when no named icon exists; a missing resource
                // gives no icon rather than throwing.
                var bytes = Radiance.Properties.Resources.Eddy_MRT_System;
                if (bytes == null) return null;
                return new Bitmap(new MemoryStream(bytes));
            }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Optional. When the Radiance DDS run is enabled (MRT Settings -> Radiance Reflections),
            // the run writes under it; left blank it falls back to the scratch root. Ignored
            // entirely when MRT Settings -> Radiance Reflections is off.
            pManager.AddTextParameter("Working Directory", "Dir",
                "Root for everything this run writes. Used for the Radiance DDS run (only when reflections/diffuse radiation is enabled) and, with a Project, as its parent folder.",
                GH_ParamAccess.item);
            // Input indices are positional; the Settings, Engine and Run indices below depend on
            // this exact registration order, which must match the current layout version.
            pManager[0].Optional = true;

            pManager.AddTextParameter("Project", "Project",
                    "Optional project name. This run's working files and result cache live under <Working Directory>/<Project>/ instead of being mixed in with every other study — so one project's results can be found, copied or cleared on their own. Spaces and characters a folder name cannot hold are replaced (container mounts reject spaces).\n\nLeave it blank and a friendly name is generated the same way a wind case's is (e.g. \"swift-otter-fjord-lantern\"). It is saved with the document, so re-running writes to the same folder — and a wind case in the same file shares the name, so the two studies sit in same-named folders under their own roots.",
                    GH_ParamAccess.item);
            pManager[1].Optional = true;

            pManager.AddGenericParameter("Surfaces", "S",
                "Tagged radiation surfaces (MRT Surface). Branches are flattened — everything wired here forms one scene.",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter("Sensors", "P",
                "Sensor probes (MRT Sensors). Branches are flattened.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter("EPW", "W",
                "Path to the EPW weather file.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Settings", "C",
                    "MRT settings (optional). Leave unconnected for the fast pure-C# path — direct-raycast shortwave, ambient surface temperatures, no external engine. Connecting MRT Settings turns on the high-fidelity Radiance and EnergyPlus engines, which its own defaults enable and which take considerably longer.",
                    GH_ParamAccess.item);
            // Surfaces, Sensors and EPW at indices 2 to 4 stay required.
            pManager[5].Optional = true;
            // Native or containerized engine. The persisted value is the item TEXT; a saved
            // "Docker" is shown as Containerized. Named "Engine" because it governs the Radiance
            // AND EnergyPlus runs together.
            pManager.AddParameter(new GH_DropdownParam(
                 new[] { "Native", "Containerized" },
                 "Engine",
                "Engine",
                "Run Radiance/EnergyPlus natively or via the bundled radiance-energyplus container image (Podman or Docker). Only relevant when MRT Settings enables Radiance Reflections or EnergyPlus Surfaces.",
                this, null, "Native", null, false, null,
                s => s switch
                {
                    "Native" => "🖥 Native",
                    "Containerized" or "Docker" => "📦 Containerized",
                    _ => s
                },
                false, false, GH_ParamAccess.item, false, true, false));
            pManager[6].Optional = true;
            pManager.AddParameter(new GH_ToggleParam("Run", "R",
                "Run the MRT analysis.", this, false));
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Sky Dome", "D",
                    "The generated sky dome, shaded from a deep zenith to a pale horizon as vertex colours. Cosmetic — it carries no result. EMPTY unless \"Show sky dome\" is enabled in the right-click menu: the dome encloses the whole model, so it is off by default and is not built at all while off.",
                    GH_ParamAccess.item);
            pManager.AddGenericParameter("Probes", "X", "Solved probes (for UTCI component).",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Result", "R",
                    "The whole solved MRT field as ONE item — every probe's full year. Feed it to Deconstruct MRT for probe-specific statistics or a chosen hour's tree, and to UTCI (Simulation), which reads it without any tree being built.",
                    GH_ParamAccess.item);
        }

        protected override void Solve(IGH_DataAccess da)
        {
            if (_droppedOutputs > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"{_droppedOutputs} output(s) were removed from this component and their wires " +
                    "dropped. The MRT tree is now Result: feed it to Deconstruct MRT for a chosen " +
                    "hour's tree or probe-specific statistics, and to UTCI, which reads Result " +
                    "directly. Points is now Deconstruct MRT's Points (aligned to the values) or " +
                    "MRT Sensors' Points (available without a run).");
                _droppedOutputs = 0;
            }

            string workingDirectory = null;
            da.GetData(0, ref workingDirectory);
            string project = null;
            da.GetData(1, ref project);
            da.GetDataTree(2, out GH_Structure<IGH_Goo> surfacesTree);
            da.GetDataTree(3, out GH_Structure<IGH_Goo> sensorsTree);

            var surfaceWrappers = GooFlatten.Wrappers(surfacesTree);
            var sensorWrappers = GooFlatten.Wrappers(sensorsTree);

            // Nothing to do while either input is unconnected or empty.
            if (surfaceWrappers.Count == 0 || sensorWrappers.Count == 0) return;

            string epw = null;
            da.GetData(4, ref epw);
            GH_ObjectWrapper settingsWrapper = null;
            da.GetData(5, ref settingsWrapper);
            string engineMode = "Native"; // GH_DropdownParam carries the item as string
            da.GetData(6, ref engineMode);

            bool run = false;
            da.GetData(7, ref run);

            // A blank project is not "no project": a friendly name takes the blank case's place,
            // on disk and in the cache key alike. It is surfaced, never silent.
            if (string.IsNullOrWhiteSpace(project))
            {
                // With no owning document the Guid.Empty id is used, so such components all draw
                // the same shared name.
                var docId = OnPingDocument()?.DocumentID ?? Guid.Empty;
                // The saved name wins; only a component with none yet asks for the shared one, and
                // Adopt then registers it so a wind case in the same document picks it up.
                _autoProject ??= SessionName.Shared(docId); // the shared name first, so the two agree
                SessionName.Adopt(docId, _autoProject);
                project = _autoProject;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"No project name given — using \"{_autoProject}\". It is saved with the " +
                    "document, so re-running writes to the same folder.");
            }
            var paths = MrtProjectPaths.Resolve(workingDirectory, project, DefaultMrtRoot);
            var cacheDir = paths.CacheDirectory;
            var resultDir = paths.HasProject ? paths.WorkingDirectory : null;
            // Compared ordinally against the trimmed input, so a name that only lost surrounding
            // whitespace is not reported as rewritten.
            if (paths.HasProject && !string.Equals(paths.Name, project?.Trim(), StringComparison.Ordinal))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Project name written to disk as \"{paths.Name}\" — spaces and characters a folder name cannot hold were replaced.");

            var surfaces = new List<MrtSurface>();
            foreach (var gw in surfaceWrappers)
                if (gw?.Value is MrtSurface s) surfaces.Add(s);

            var probes = new List<RadProbe>();
            foreach (var gw in sensorWrappers)
                if (gw?.Value is RadProbe p) probes.Add(p);

            // Wrappers present but none of the expected type means the wrong kind of object is
            // wired, which is an error rather than silence.
            if (surfaces.Count == 0) { Error("No valid surfaces."); return; }
            if (probes.Count == 0) { Error("No valid sensors."); return; }

            // The dome is built before the !run guard below, so the output shows it even when
            // Run is not set.
            var settings = settingsWrapper?.Value as MrtSettings;
            UpdateSkyDomePreview(surfaces, settings);
            // Set before the run branch, so the dome output is filled (or null when off) on every
            // solve that gets this far.
            da.SetData(0, _cachedDome);

            // A note for what is worth knowing, a warning for what changed a real answer.
            if (MrtAnalysis.DescribeCanopy(surfaces, settings?.ComputeReflectionsAndDiffuseRadiation ?? false) is var canopy && canopy.HasValue)
                AddRuntimeMessage(canopy.Value.Item1 ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark, canopy.Value.Item2);

            // Run inputs are checked BEFORE the run -- a bad input that costs nothing to find
            // should cost nothing to find.
            if (run)
            {
                // The toggle is reset before the in-flight check, so a click during a run is
                // consumed and not replayed once it ends.
                ResetToggle("Run");

                // The dome output is already set and inputs already read; an early return here
                // leaves Probes and Result empty for this solve.
                if (_running) return; // a run is already in flight; ignore further toggles

                if (string.IsNullOrWhiteSpace(epw) || !File.Exists(epw))
                { Error($"EPW file not found: {epw}"); return; }

                if (settingsWrapper?.Value is MrtSettings s)
                {
                    settings = s.Clone();
                }
                else
                {
                    if (settingsWrapper?.Value != null)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            "Settings input is not an MRT Settings object; using defaults.");
                    // Leaner than a default MrtSettings -- nothing connected means nothing heavy.
                    settings = new MrtSettings() { ComputeReflectionsAndDiffuseRadiation = false, ComputeSurfaceTemperatureEnergyPlus = false };
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "No MRT Settings connected — running the fast pure-C# path: direct-raycast " +
                        "shortwave, ambient surface temperatures, no Radiance or EnergyPlus. " +
                        "Connect MRT Settings for the high-fidelity engines (its own defaults turn both on).");
                }

                // "Containerized" (or its historical "Docker") dropdown value -> container engines;
                // anything else (incl. "Native") -> native toolchain.
                settings.UseContainerEngines = engineMode.Equals("Containerized", StringComparison.OrdinalIgnoreCase)
                                            || engineMode.Equals("Docker", StringComparison.OrdinalIgnoreCase);
                // The hash is taken before the EPW is parsed, so it reflects the file as found on
                // disk at this moment.
                var inputHash = ComputeInputHash(surfaces, probes, epw,
                    settings.ComputeReflectionsAndDiffuseRadiation, settings.SkyDomeSubdivisions,
                    settings.ComputeSurfaceTemperatureEnergyPlus ? settings.EnergyPlusRunPeriod : null);

                Weather weather;
                try { weather = new Weather(epw); }
                catch (Exception ex) { Error($"Failed to parse EPW: {ex.Message}"); return; }

                // Radiance needs a writable directory only when DDS is on; otherwise it can stay null.
                if (settings.ComputeReflectionsAndDiffuseRadiation && string.IsNullOrWhiteSpace(workingDirectory))
                    workingDirectory = DefaultMrtRoot;
                // A Project gives the working files their own folder.
                var workDir = resultDir ?? workingDirectory;
                if (resultDir != null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Writing to {resultDir}");

                // Run off-thread under a progress dialog; the outcome is committed and the
                // component re-solved when it finishes.
                _running = true;
                _pendingError = null;
                _pendingCanceled = false;

                // Captured so the completion callback reads the same list the task filled, not a
                // later solve's local.
                var runProbes = probes;
                _progressDialog = new ProgressDialog(
                    cts => Task.Run(() => MrtAnalysis.Run(
                        surfaces, runProbes, weather, settings, workDir, epw, cts.Token), cts.Token),
                    "MRT Analysis",
                    (canceled, error) =>
                    {
                        // The callback clears the in-flight flag before storing the outcome;
                        // ExpireSolution then re-solves with Run off, taking the else branch that
                        // reports it.
                        _running = false;
                        _progressDialog = null;

                        if (canceled)
                            _pendingCanceled = true;
                        else if (error != null)
                            _pendingError = error.Message;
                        else
                        {
                            var wrappedList = new List<GH_ObjectWrapper>(runProbes.Count);
                            for (int i = 0; i < runProbes.Count; i++)
                                wrappedList.Add(new GH_ObjectWrapper(runProbes[i]));
                            _cachedProbes = wrappedList;
                            _cachedResult = MrtResult.FromProbes(runProbes);
                            // Written only on success, so a canceled or failed run leaves any
                            // earlier cache file and cached result in place.
                            WriteCache(cacheDir, inputHash, runProbes);
                        }

                        ExpireSolution(true);
                    },
                    1000);
                _progressDialog.Show();
            }
            else
            {
                // Execution states before cached results.
                if (_running)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "MRT analysis running…");
                    return;
                }
                // An error is raised once and cleared, so the next ordinary re-solve no longer
                // shows it.
                if (_pendingError != null)
                {
                    Error($"MRT run failed: {_pendingError}");
                    _pendingError = null;
                }
                if (_pendingCanceled)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Analysis canceled.");
                    _pendingCanceled = false;
                }
                // Probes and Result are set together from the last successful run; neither is
                // emitted alone.
                if (_cachedResult != null)
                {
                    da.SetDataList(1, _cachedProbes);
                    da.SetData(2, _cachedResult);
                    return;
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Click Run to compute.");
            }
        }

        // 64-bit FNV-1a over the inputs that change the answer; used as the cache key.
        private static string ComputeInputHash(
            IReadOnlyList<MrtSurface> surfaces,
            IReadOnlyList<RadProbe> probes,
            string epw,
            bool reflections,
            int skyDomeSubdivisions,
            EpRunPeriod runPeriod)
        {
            // FNV-1a 64-bit offset basis; each byte is XORed in and then multiplied by the FNV
            // prime, so the order of folding is part of the key. Reordering surfaces, polygons or
            // probes gives a different hash and a cache miss.
            ulong h = 14695981039346656037UL;
            void Fold(byte[] p) { foreach (var b in p) { h ^= b; h *= 1099511628211UL; } }
            void D(double v) => Fold(BitConverter.GetBytes(v));
            void L(long v) => Fold(BitConverter.GetBytes(v));

            // Counts are folded before each list so that, say, one surface with four polygons
            // cannot collide with two surfaces of two polygons whose values happen to line up.
            L(surfaces.Count);
            foreach (var s in surfaces)
            {
                L(s.Polys.Count);
                // Only centroid and area go into the key; a polygon reshaped around the same
                // centroid with the same area hashes the same.
                foreach (var p in s.Polys) { D(p.Centroid.X); D(p.Centroid.Y); D(p.Centroid.Z); D(p.Area); }
            }
            L(probes.Count);
            foreach (var p in probes) { D(p.Point.X); D(p.Point.Y); D(p.Point.Z); }

            // Engine mode and the EnergyPlus switch itself are not folded here, only the run
            // period when it is on; a Native and a Containerized run of the same inputs share one
            // key.
            L(reflections ? 1 : 0);
            L(skyDomeSubdivisions);
            // A run covering less than the full year answers a different question, so it must not
            // share a cache entry with the whole-year run. A full-year period folds nothing.
            if (runPeriod is { IsFullYear: false })
            {
                L(runPeriod.StartDayOfYear);
                L(runPeriod.EndDayOfYear);
            }

            if (!string.IsNullOrEmpty(epw) && File.Exists(epw))
            {
                var fi = new FileInfo(epw);
                // The EPW is keyed by length and write time, not content, so editing the file in
                // place refreshes the key but copying it with its timestamp kept does not.
                L(fi.Length);
                L(fi.LastWriteTimeUtc.Ticks);
                // Folds the file name char by char without the byte-wise path, so each char's low
                // 16 bits are XORed in whole. Two EPWs with equal length and write time but
                // different names still key apart.
                foreach (var c in Path.GetFileName(epw)) { h ^= c; h *= 1099511628211UL; }
            }

            return h.ToString("x16");
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Show sky dome", (_, _) =>
            {
                _showDome = !_showDome;
                ExpireSolution(true);
            }, true, _showDome).ToolTipText =
                    "Draw the sky dome used for the view-factor solve, see-through and shaded from a deep zenith to a pale horizon. Off by default because it encloses the whole model. The Sky Dome output carries the mesh only while this is on.";
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            var ok = base.Write(writer);
            writer.SetBoolean(ShowDomeKey, _showDome);
            writer.SetInt32(LayoutVersionKey, CurrentLayoutVersion);
            writer.SetInt32(OutputLayoutVersionKey, CurrentOutputLayoutVersion);
            if (_autoProject != null) writer.SetString(AutoProjectKey, _autoProject);
            return ok;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            var ok = base.Read(reader);
            if (reader.ItemExists(AutoProjectKey)) _autoProject = reader.GetString(AutoProjectKey);
            // A document with no saved flag reads as shown; only a saved false hides the dome. New
            // components still start hidden because the field defaults to false.
            _showDome = !reader.ItemExists(ShowDomeKey) || reader.GetBoolean(ShowDomeKey);

            // Orders come from the constants above; the mapping lives in the migration helpers.
            try
            {
                // A document with no layout key predates versioning and is treated as v1; one
                // already at v3 is left untouched.
                int v = reader.ItemExists(LayoutVersionKey) ? reader.GetInt32(LayoutVersionKey) : 1;
                if (v < 2) _layout.Migrate(LayoutV1Order);
                else if (v < 3) _layout.Migrate(LayoutV2Order);

                int ov = reader.ItemExists(OutputLayoutVersionKey) ? reader.GetInt32(OutputLayoutVersionKey) : 1;
                // The count of dropped output wires is kept until the next Solve reports it and
                // resets it to zero.
                if (ov < 2) _droppedOutputs = _outputLayout.Migrate(reader, OutputLayoutV1Order);
                else if (ov < 3) _droppedOutputs = _outputLayout.Migrate(reader, OutputLayoutV2Order);
            }
            // Migration is cosmetic; never fail deserialization over it.
            catch (Exception) { }

            // Surfaces and Sensors take trees; restore that access after Read.
            foreach (var p in Params.Input)
                if (p.Name == "Surfaces" || p.Name == "Sensors")
                    p.Access = GH_ParamAccess.tree;

            return ok;
        }

        // Binary round-trip for RadProbe: version and count header, then per probe 7 doubles
        // (point X/Y/Z, normal X/Y/Z, area), an int count and the MRT floats.
        private static void WriteCache(string cacheDir, string hash, IReadOnlyList<RadProbe> probes)
        {
            try
            {
                Directory.CreateDirectory(cacheDir);
                using var w = new BinaryWriter(File.Create(Path.Combine(cacheDir, $"{hash}.mrtcache")));
                // Format version first; TryLoadCache rejects any file whose first int is not 1.
                w.Write(1);
                w.Write(probes.Count);
                foreach (var p in probes)
                {
                    w.Write(p.Point.X); w.Write(p.Point.Y); w.Write(p.Point.Z);
                    w.Write(p.Normal.X); w.Write(p.Normal.Y); w.Write(p.Normal.Z);
                    w.Write(p.Area);
                    var a = p.Mrt;
                    w.Write(a.Count);
                    // Each probe carries its own MRT length, so probes with series of different
                    // lengths still round-trip.
                    for (int i = 0; i < a.Count; i++) w.Write(a[i]);
                }
            }
            catch { /* cache is best-effort */ }
        }

        private static bool TryLoadCache(string cacheDir, string hash,
            out List<Point3d> pts, out MrtResult result, out List<GH_ObjectWrapper> wrapped)
        {
            pts = null; result = null; wrapped = null;
            try
            {
                var path = Path.Combine(cacheDir, $"{hash}.mrtcache");
                if (!File.Exists(path)) return false;
                using var r = new BinaryReader(File.OpenRead(path));
                // A mismatched version returns false rather than misreading the layout.
                if (r.ReadInt32() != 1) return false;
                int n = r.ReadInt32();
                pts = new List<Point3d>(n);
                wrapped = new List<GH_ObjectWrapper>(n);
                var cached = new List<RadProbe>(n);
                for (int i = 0; i < n; i++)
                {
                    double px = r.ReadDouble(), py = r.ReadDouble(), pz = r.ReadDouble();
                    double nx = r.ReadDouble(), ny = r.ReadDouble(), nz = r.ReadDouble();
                    double a = r.ReadDouble();
                    int len = r.ReadInt32();
                    var mrt = new float[len];
                    for (int j = 0; j < len; j++) mrt[j] = r.ReadSingle();
                    var mp = new RadProbe { Point = new Vec3(px, py, pz), Normal = new Vec3(nx, ny, nz), Area = a, Mrt = mrt };
                    cached.Add(mp);
                    wrapped.Add(new GH_ObjectWrapper(mp));
                    pts.Add(new Point3d(px, py, pz));
                }
                result = MrtResult.FromProbes(cached);
                return true;
            }
            catch { pts = null; result = null; wrapped = null; return false; }
        }
    }
}
