using System.Text;
using System.Globalization;

using GalsaNex.Node;

namespace GalsaNex;

/// <summary>
/// Indoor person-exposure case: room air driven by a ventilation supply, given either as one
/// inlet surface or as several supply openings, leaving through the outlet. Optional extras
/// are bodies (sinks), volumetric momentum sources, heat and tracer sources, and walls with or
/// without a temperature or heat load.
/// </summary>
public class IndoorCaseCore : Case, IRunnableCase, IEngineConfiguredCase, IProbeTarget
{
    /// <summary>
    /// What to put in the case so it solves the buoyant thermal (fluid) solver rather than the
    /// isothermal one.
    /// </summary>
    public const string ThermalInputs =
        "a Wall Temp, an Indoor Wall with a temperature or heat load, or a Heat Source";

    public StringBuilder ModLogs { get; } = new StringBuilder();
    private readonly List<string> _writtenStls = new();
    private readonly List<SurfaceRepairOutcome> _geometryRepairs = new();
    // The supply and exhaust openings' drawn areas, and what the cutter took out of the room's walls.
    private readonly Dictionary<string, double> _drawnOpeningAreas = new Dictionary<string, double>(StringComparer.Ordinal);
    private readonly List<(string Name, double RemovedArea)> _openingCuts = new();
    // Every topoSet action the case needs, in order, written into one topoSetDict.
    private readonly List<Foamonary> _topoSetActions = new List<Foamonary>();

    /// <summary>
    /// The default setup and run engine: the bundled BlueCFD on Windows, the containerized
    /// OpenFOAM everywhere else.
    /// </summary>
    public static OpenFoamEngine DefaultEngine =>
        OperatingSystem.IsWindows() ? OpenFoamEngine.BlueCFD : OpenFoamEngine.Containerized;

    public OpenFoamEngine Engine { get; set; } = DefaultEngine;
    private static IOpenFoamEngine GetEngine(OpenFoamEngine e) => OpenFoamEngines.For(e);
    private EngineRunContext Context => new EngineRunContext(CaseDir, OpenFoamInstallProfile.SimpleWind);

    /// <summary>CPU count to use: one fewer than the cores present, and at least one.</summary>
    public static int AutoCpuCount() =>
        Math.Max(1, MachineCores.Available() - 1);

    // --- Tool-facing helpers ----------------------------------------------------

    /// <summary>Estimated cell count of the snappyHexMesh result (see <see cref="EstimateCellCount"/>).</summary>
    public long EstimatedCells => EstimateCellCount();

    /// <summary>
    /// Estimated cell count: the room volume meshed at the cell size, plus the room's surface refined to half of it.
    /// 0 when no cell size is set.
    /// </summary>
    public long EstimateCellCount()
    {
        // This stops the estimator from dividing by a zero cell size.
        if (CellSize <= 0) return 0;
        var v = RoomBounds.Volume;
        // Surface area of the bounding box, for example 2(4·3 + 4·2.5 + 3·2.5) = 59 m² for a 4 × 3
        // × 2.5 m room.
        var s = 2.0 * (RoomBounds.Size.X * RoomBounds.Size.Y
                     + RoomBounds.Size.X * RoomBounds.Size.Z
                     + RoomBounds.Size.Y * RoomBounds.Size.Z);
        var surfaceCell = CellSize / 2.0;
        return MeshSizeEstimator.Estimate(0, new[] { new MeshSizeEstimator.RefinedVolume(v, CellSize) }, new[] { new MeshSizeEstimator.RefinedSurface(s, surfaceCell) });
    }

    /// <summary>
    /// Problems with the regions the mesh was written with, checked against the surfaces the meshing
    /// dictionaries name and the background patch, from the snappyHexMesh log.
    /// </summary>
    public IReadOnlyList<string> MeshRegionProblems() =>
        SnappyRegionCheck.Check(CaseDir, AllSurfaceNames(), "03_snappyHexMesh.txt", "background");

    /// <summary>
    /// The actual cell count of the meshed case, read from the case directory; 0 when it is not available.
    /// </summary>
    public long MeshedCells => PolyMeshInfo.TryReadCellCount(CaseDir, out var cells) ? cells : 0;

    /// <summary>CPUs the mesh and solve will use for the chosen concurrency.</summary>
    public int PlannedCpus(bool parallel)
    {
        if (!parallel) return 1;
        // A failure in the advisor is reported as 0 CPUs rather than thrown.
        try { return AutoCpuCountForMesh(); }
        catch (Exception) { return 0; }
    }

    // --- Constructor -------------------------------------------------------------
    /// <param name="schemeOrder">
    /// The convection scheme order: first-order upwind or second-order (linear-upwind for
    /// velocity, limited-linear for scalars). Steady runs use the bounded form, transient runs
    /// the unbounded one.
    /// </param>
    /// <param name="thermalWallFunction">
    /// How boundary-layer heat transfer is modelled on the wall patches: the standard wall
    /// function, or Jayatilleke.
    /// </param>
    public IndoorCaseCore(
        string name,
        string workDir,
        Aabb roomBounds,
        double cellSize,
        STLMesh walls,
        STLMesh inlet,
        STLMesh outlet,
        Setting setting,
        IReadOnlyList<IndoorSink>? sinks = null,
        IReadOnlyList<IndoorMomentumSource>? momentumSources = null,
        IReadOnlyList<IndoorScalarSource>? scalarSources = null,
        double? wallTemperature = null,
        IReadOnlyList<IndoorWallPatch>? wallPatches = null,
        bool ageOfAir = false,
        double? inletTemperature = null,
        IndoorSchemeOrder schemeOrder = IndoorSchemeOrder.FirstOrder,
        IndoorThermalWallFunction thermalWallFunction = IndoorThermalWallFunction.Standard,
        IndoorTransient? transient = null,
        Vec3? locationInMesh = null,
        bool laminar = false,
        GeometryRepairMode geometryRepair = GeometryRepairMode.Safe,
        IReadOnlyList<IndoorSupplyOpening>? supplies = null,
        double? initialTemperature = null)
        : base(name, workDir)
    {
        InitialTemperature = initialTemperature;
        // Null openings are dropped, so an empty list means the supply comes from the inlet
        // surface.
        Supplies = (supplies ?? Array.Empty<IndoorSupplyOpening>()).Where(s => s != null).ToList();
        // Both forms would fight over the "inlet" patch name, because supply 0 is also written as
        // "inlet".
        if (Supplies.Count > 0 && inlet != null && inlet.Faces != null && inlet.Faces.Count > 0)
            throw new ArgumentException("Give the supply either as the inlet surface or as supply openings, not both.", nameof(inlet));
        SchemeOrder = schemeOrder;
        Laminar = laminar;
        Transient = transient;
        Extras.Adopt(setting?.Extras);
        ThermalWallFunction = thermalWallFunction;
        RoomBounds = roomBounds;
        Sinks = sinks ?? new List<IndoorSink>();
        MomentumSources = momentumSources ?? new List<IndoorMomentumSource>();
        ScalarSources = scalarSources ?? new List<IndoorScalarSource>();
        WallTemperature = wallTemperature;
        InletTemperature = inletTemperature;
        // Deduplicating here, before repair and cutting, keeps WallPatches and patchMeshes
        // index-aligned in the loops below.
        WallPatches = DedupePatches(wallPatches);
        AgeOfAir = ageOfAir;
        // A zero or negative cell size falls back to 0.25 m, so the background cell is 1 m.
        CellSize = cellSize > 0 ? cellSize : 0.25;

        // Repair first, so every later step works on the repaired surfaces.
        walls = RepairSurface("walls", walls, geometryRepair);
        // Repair happens before cutting, so the cutter and the area records see the repaired
        // surfaces.
        var supplyMeshes = Supplies.Count > 0
            ? Supplies.Select((s, i) => RepairSurface(SupplyPatchName(i), s.Mesh, geometryRepair)).ToList()
            : new[] { RepairSurface("inlet", inlet, geometryRepair) }.ToList();
        outlet = RepairSurface("outlet", outlet, geometryRepair);
        var patchMeshes = WallPatches
            .Select(p => RepairSurface(p.PatchName, p.Mesh, geometryRepair))
            .ToList();

        // Walls / perimeter — single STL named "walls" so snappy region names are stable.
        //
        // The supply and exhaust openings are cut out of the walls and the wall patches before
        // the STLs are written, so an opening is a hole in the wall rather than a surface lying
        // on it. The drawn area of each written opening is recorded for the area check.
        var exclude = supplyMeshes.Append(outlet)
            .Where(m => m is { Faces: { Count: > 0 } })
            .ToList();
        // Openings are cut from walls before any STL is written. Otherwise a supply lying on a
        // wall would be coplanar with it and snappy would pick either region.
        walls = CutOpenings("walls", walls, exclude);
        for (var i = 0; i < patchMeshes.Count; i++)
            patchMeshes[i] = CutOpenings(WallPatches[i].PatchName, patchMeshes[i], exclude);

        AddStl("walls", walls);
        for (var i = 0; i < supplyMeshes.Count; i++)
            AddStl(SupplyPatchName(i), supplyMeshes[i]);
        AddStl("outlet", outlet);
        for (var i = 0; i < WallPatches.Count; i++)
            AddStl(WallPatches[i].PatchName, patchMeshes[i]);
        // Areas are recorded only for surfaces that were actually written, since an empty mesh
        // gets no STL and the area check would then flag it as missing.
        for (var i = 0; i < supplyMeshes.Count; i++)
            if (_writtenStls.Contains(SupplyPatchName(i))) _drawnOpeningAreas[SupplyPatchName(i)] = OpeningCutter.Area(supplyMeshes[i]);
        if (_writtenStls.Contains("outlet")) _drawnOpeningAreas["outlet"] = OpeningCutter.Area(outlet);

        // Base hex mesh over the room AABB (snappyHexMesh requires an enclosing block)
        BuildBackgroundBlockMesh(roomBounds, CellSize);

        // Work out the seed now, against the surfaces just built. A stated location that is not inside the room is refused before snappyHexMesh is started.
        if (locationInMesh is Vec3 stated && !Contains(roomBounds, stated))
            throw new ArgumentOutOfRangeException(nameof(locationInMesh),
                $"Location In Mesh {stated} is outside the room's bounding box; snappyHexMesh would mesh nothing.");
        // The seed is searched against the written surfaces. A supplied point that is inside the
        // box is still used even when it falls outside the main air.
        Seed = AirSeed.Find(
            roomBounds, CellSize,
            new[] { walls, outlet }
                .Concat(supplyMeshes)
                .Concat(patchMeshes),
            locationInMesh);
        // A seed outside the main air volume is only a warning when it was searched for, not
        // supplied.
        ModLogs.AppendLine(Seed.InMainAir || Seed.Origin == AirSeedOrigin.User
            ? Seed.Description
            : "WARNING: " + Seed.Description);

        // snappyHexMesh
        BuildSnappyHexMeshDict(Seed.Point);

        // surfaceFeatures — explicit feature edge extraction
        BuildSurfaceFeaturesDict();

        // Notes carried by the supply openings are passed on as warnings.
        foreach (var n in Supplies.Where(s => s.Note != null).Select(s => s.Note!))
            ModLogs.AppendLine("WARNING: " + n);

        // Boundary conditions on 0/
        AddSupplyBoundaryConditions();
        // This needs the repaired supply meshes for each opening's area and perimeter.
        AddInletTurbulence(supplyMeshes);

        // Property modifiers from the user's settings.
        if (setting != null)
            foreach (var e in setting.Entries)
                ModLogs.AppendLine(e.Modify(this));

        // Volumetric zones and the actions that reference them
        if (HasZones) { AddZoneCellZones(); AddZoneFvModels(); }
        // topoSet collects zone actions first. AddZoneCellZones must run before it because it
        // fills _topoSetActions.
        if (NeedsTopoSet) AddTopoSetDict();

        // Thermal: the buoyant solver, selected only when a temperature input exists.  Everything else keeps the isothermal solver untouched.
        if (IsThermal) ConfigureBuoyantThermal();
        else if (InletTemperatureIgnored) ModLogs.AppendLine("WARNING: " + DescribeIgnoredInletTemperature());
        if (TransientIgnored) ModLogs.AppendLine("WARNING: " + DescribeIgnoredTransient());
        if (InitialTemperatureIgnored) ModLogs.AppendLine("WARNING: " + DescribeIgnoredInitialTemperature());

        // Buoyant cases carry the tracers with a volumetric flux, phiVolume; isothermal cases
        // keep the flux phi.
        if (UsesVolumetricFlux) AddVolumetricFlux();
        foreach (var f in DistinctScalarFields())
            if (f != "T") AddTransportedScalar(f);
        if (AgeOfAir) AddAgeOfAir();

        // Flow rates and exhaust means at the openings, and the emitter zone volumes, recorded as function objects.
        AddExhaustFunctionObjects();
        AddEmitterVolumes();

        // Laminar is applied late, so it overrides momentumTransport whatever earlier steps wrote.
        if (laminar) ApplyLaminar();

        AddResidualsFunctionObject();

        ModLogs.AppendLine(DescribeSolverMode());
    }

    /// <summary>
    /// The controlDict residuals function object: it logs the initial residual of each solved
    /// equation every iteration.
    /// </summary>
    private void AddResidualsFunctionObject()
    {
        // The buoyant solver reports p_rgh and h. The isothermal one reports p.
        var fields = IsThermal
            ? new List<string> { "p_rgh", "U", "h", "k", "epsilon" }
            : new List<string> { "p", "U", "k", "epsilon" };
        // With no turbulence model, k and epsilon are not solved, and naming them would point at
        // missing fields.
        if (Laminar) fields.RemoveAll(f => f is "k" or "epsilon");

        Foamonary fo = new Foamonary();
        fo.AddValue("type", "residuals");
        fo.AddValue("libs", "(\"libutilityFunctionObjects.so\")");
        fo.AddValue("fields", "(" + string.Join(" ", fields) + ")");
        fo.AddValue("writeControl", "timeStep");
        fo.AddValue("writeInterval", "1");

        var e = new Entry(new Address(TopFolder.system, "controlDict"),
            new EntryKey("functions", "residuals"), fo);
        ModLogs.AppendLine(e.Modify(this));
        ModLogs.AppendLine($"Residuals function object: {string.Join(" ", fields)}");
    }

    /// <summary>Whether the flow is solved laminar, with no turbulence model.</summary>
    public bool Laminar { get; }

    private void ApplyLaminar()
    {
        var e = new Entry(new Address(TopFolder.constant, "momentumTransport", false), new EntryKey("simulationType"), "laminar");
        ModLogs.AppendLine(e.Modify(this));
        ModLogs.AppendLine("Laminar: momentumTransport simulationType laminar (no turbulence model)");
    }

    /// <summary>
    /// True when the case has any temperature input at all — its own Wall Temp, a wall
    /// patch with one, or a Heat Source — and so solves the buoyant thermal (fluid) solver rather than the
    /// isothermal one. Ventilation alone is isothermal.
    /// </summary>
    public bool IsThermal =>
        WallTemperature != null ||
        WallPatches.Any(p => p.IsThermal) ||
        // A Heat Source is a source of T, so it puts the case on the buoyant path.
        ScalarSources.Any(s => string.Equals(s.Field, "T", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Stable order with later duplicates replacing the earlier, so two walls sharing a name become one patch (STL filenames differ only by case on mac/windows).
    /// </summary>
    private IReadOnlyList<IndoorWallPatch> DedupePatches(IReadOnlyList<IndoorWallPatch>? patches)
    {
        // Case-insensitive keys make two names differing only by case collapse to one patch. Their
        // STL files would otherwise overwrite each other on a case-insensitive file system.
        var byName = new Dictionary<string, IndoorWallPatch>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var p in patches ?? new List<IndoorWallPatch>())
        {
            // Empty patches are skipped before the name check, so an empty duplicate never
            // replaces a real patch.
            if (p?.Mesh == null || p.Mesh.Faces.Count == 0) continue;
            if (byName.ContainsKey(p.PatchName))
                ModLogs.AppendLine($"WARNING: wall patch name collision — '{byName[p.PatchName].PatchName}' is replaced by " +
                                   $"'{p.PatchName}' (names must differ beyond case: STL filenames are " +
                                   "case-insensitive on APFS/NTFS)");
            else order.Add(p.PatchName);
            byName[p.PatchName] = p;
        }
        // The first-seen position is kept for each name, but the content is the last one given.
        // For example, A, B, a gives [a, B].
        return order.Select(n => byName[n]).ToList();
    }

    /// <summary>
    /// Wall patch names start with "wall_"; only these and "walls" match the "wall.*" boundary
    /// entries.
    /// </summary>
    private IEnumerable<string> WallPatchNames() =>
        _writtenStls.Where(n => n == "walls" || n.StartsWith("wall_", StringComparison.Ordinal));

    private IEnumerable<string> AllSurfaceNames() =>
        WallPatchNames().Concat(_writtenStls.Where(IsOpeningSurface));

    /// <summary>A supply opening or exhaust: the surfaces snappyHexMesh refines to exactly two levels.</summary>
    private static bool IsOpeningSurface(string name) =>
        name == "inlet" || name == "outlet" ||
        name.StartsWith("inlet_", StringComparison.Ordinal);

    /// <summary>The foamRun command for this case — buoyant thermal (fluid) or isothermal (incompressibleFluid).</summary>
    private string SolverModule =>
        IsThermal
            ? "foamRun -solver fluid"
            : "foamRun -solver incompressibleFluid";

    /// <summary>The axis-aligned extents the background block is built over.</summary>
    public Aabb RoomBounds { get; }

    /// <summary>The refinement target size in metres, as given. The background cell is four times this.</summary>
    public double CellSize { get; }

    /// <summary>
    /// Where snappyHexMesh will look for air, decided from the room's own geometry before the mesh is built.
    /// </summary>
    public AirSeedResult Seed { get; }

    /// <summary>A point is inside a box when it is strictly inside, not on its boundary.</summary>
    private static bool Contains(Aabb box, Vec3 p) =>
        p.X > box.Min.X && p.X < box.Max.X &&
        p.Y > box.Min.Y && p.Y < box.Max.Y &&
        p.Z > box.Min.Z && p.Z < box.Max.Z;

    // --- Inlet (supply) air temperature ------------------------------------

    /// <summary>Static air temperature the supply delivers, in Kelvin; null means 20 degC.</summary>
    public double? InletTemperature { get; }

    /// <summary>A supply temperature only acts through the buoyant thermal path; on an isothermal run it is ignored, and the readme says so.</summary>
    public bool InletTemperatureIgnored =>
        !IsThermal && InletTemperature is { } value && Math.Abs(value - AmbientKelvin) > InletTemperatureTolerance;

    public string DescribeIgnoredInletTemperature() => string.Format(CultureInfo.InvariantCulture,
        "The inlet temperature of {0:0.#} °C is not applied: nothing else in this case is thermal, so it is solved isothermally (incompressibleFluid), which has no temperature field. Give the case " + ThermalInputs + " to solve it on the buoyant solver (foamRun -solver fluid) — a supply temperature alone has nothing to exchange heat with, and the steady answer would be a room uniformly at the supply temperature.",
        InletTemperature.GetValueOrDefault(AmbientKelvin) - 273.15);

    /// <summary>
    /// How long the run lasts, when it is to: length of time, length of a step, and how often to keep results.
    /// Null is the ordinary steady run.
    /// </summary>
    public IndoorTransient? Transient { get; }

    /// <summary>True when this case will march through time: a transient period set, and the case thermal.</summary>
    public bool IsTransient => Transient != null && IsThermal;

    /// <summary>
    /// A transient period without a temperature input is solved steady, and the readme says so.
    /// </summary>
    public bool TransientIgnored => Transient != null && !IsThermal;

    public string DescribeIgnoredTransient() =>
        $"The transient duration is not applied: a transient run is offered on the buoyant solver only, and nothing in this case is thermal, so it is solved steady and isothermal. Give the case {ThermalInputs}.";

    /// <summary>
    /// What the room is at when the run starts, in Kelvin — null is 20 °C. It becomes the uniform
    /// internal field of T; the walls, the supply and the heat sources are unchanged. On a steady
    /// run it only changes the starting guess.
    /// </summary>
    public double? InitialTemperature { get; }

    /// <summary>Whether an initial temperature would be ignored — the same rule the supply temperature follows, because a run with nothing thermal has no T field to set.</summary>
    public bool InitialTemperatureIgnored =>
        !IsThermal && InitialTemperature is { } value && Math.Abs(value - AmbientKelvin) > InletTemperatureTolerance;

    public string DescribeIgnoredInitialTemperature() => string.Format(CultureInfo.InvariantCulture,
        "The initial temperature of {0:0.#} °C is not applied: nothing else in this case is thermal, so it is solved isothermally, which has no temperature field. Give the case " + ThermalInputs + ".",
        InitialTemperature.GetValueOrDefault(AmbientKelvin) - 273.15);

    private const double AmbientKelvin = 293.15; // 20 degC

    /// <summary>Within this of the ambient a temperature is not worth a warning.</summary>
    private const double InletTemperatureTolerance = 0.05;

    /// <summary>The readme's plain statement of which solver is chosen and by what.</summary>
    public string DescribeSolverMode()
    {
        if (!IsThermal)
            return "Isothermal solve (" + SolverModule + "): no wall temperature, thermal Indoor Wall or Heat Source is set.";

        var drivers = new List<string>();
        if (WallTemperature != null) drivers.Add("Wall Temp");
        if (WallPatches.Any(p => p.IsThermal)) drivers.Add("Indoor Wall");
        if (ScalarSources.Any(s => string.Equals(s.Field, "T", StringComparison.OrdinalIgnoreCase))) drivers.Add("Heat Source");
        var time = IsTransient
            ? " Transient: " + Transient!.Summary + "."
            : " Steady: the iteration count is not time, and the answer is the settled state.";
        var start = InitialTemperature is { } t
            ? string.Format(CultureInfo.InvariantCulture,
                IsTransient
                    ? " The room starts at {0:0.#} °C."
                    : " The solve starts from {0:0.#} °C, which only changes the starting guess: a steady answer does not depend on where it starts.",
                t - 273.15)
            : "";
        return "Buoyant solve (" + SolverModule + "): gravity, p_rgh, an enthalpy equation and a perfect-gas density, so temperature differences drive the flow. Selected by: " + string.Join(", ", drivers) + "." + time + start;
    }

    /// <summary>True when mean age of air is requested.</summary>
    public bool AgeOfAir { get; }

    public IReadOnlyList<IndoorSink> Sinks { get; }
    public IReadOnlyList<IndoorMomentumSource> MomentumSources { get; }
    public IReadOnlyList<IndoorScalarSource> ScalarSources { get; }
    public double? WallTemperature { get; }
    public IReadOnlyList<IndoorWallPatch> WallPatches { get; }

    private bool HasZones => Sinks.Count + MomentumSources.Count + ScalarSources.Count > 0;
    public override string GetRegionDirectoryPath() => "IndoorAnalysis/CASE";
    protected override string ParaviewFileName => "Indoor.foam";

    /// <summary>
    /// Every surface that passed through a repair here, with what was found. Empty under GeometryRepairMode.Off.
    /// </summary>
    public IReadOnlyList<SurfaceRepairOutcome> GeometryRepairs => _geometryRepairs;

    private STLMesh? RepairSurface(string name, STLMesh? mesh, GeometryRepairMode mode)
    {
        if (mode == GeometryRepairMode.Off || mesh == null || mesh.Faces.Count == 0) return mesh;
        // Repair runs in Safe mode whatever non-Never mode was passed, with consistent orientation
        // and zero tolerance.
        var outcome = SurfaceRepairPass.Apply(name, mesh, GeometryRepairMode.Safe,
            MeshOrientation.Consistent, 0.0);
        _geometryRepairs.Add(outcome);
        if (outcome.Changed)
            foreach (var line in outcome.LogLines()) ModLogs.AppendLine(line);
        return outcome.Mesh;
    }

    /// <summary>
    /// The supply openings of this case; empty where the inlet surface is drawn instead.
    /// Each written opening gets its own boundary block.
    /// </summary>
    public IReadOnlyList<IndoorSupplyOpening> Supplies { get; }

    /// <summary>
    /// The patch a supply delivers through: "inlet" for the first, then inlet_1, inlet_2, … for the others.
    /// </summary>
    public static string SupplyPatchName(int i) => i == 0 ? "inlet" : "inlet_" + i.ToString(CultureInfo.InvariantCulture);

    /// <summary>Every supply patch that was written, in order.</summary>
    public IReadOnlyList<string> SupplyPatches =>
        _writtenStls.Where(n => n == "inlet" || n.StartsWith("inlet_", StringComparison.Ordinal)).ToList();

    /// <summary>Each supply and exhaust patch's drawn area, by patch name.</summary>
    public IReadOnlyDictionary<string, double> DrawnOpeningAreas => _drawnOpeningAreas;

    /// <summary>The openings cut out of the room's own walls: the wall, and the area in m² the cutter removed from it.</summary>
    public IReadOnlyList<(string Name, double RemovedArea)> OpeningCuts => _openingCuts;

    /// <summary>
    /// Cut the named openings out of a surface that is itself a wall, so the edge is the opening's outline.
    /// </summary>
    private STLMesh CutOpenings(string name, STLMesh? surface, IReadOnlyList<STLMesh> openings)
    {
        // With nothing to cut, the surface is returned unchanged. A null surface stays null and
        // AddStl then skips it with a warning.
        if (surface == null || surface.Faces.Count == 0 || openings.Count == 0) return surface!;
        // 0.0001 is the tolerance handed to the cutter.
        var result = OpeningCutter.Cut(surface, openings, 0.0001);
        // Only walls an opening actually lies on are recorded in OpeningCuts.
        if (result.CuttersApplied == 0) return surface;
        _openingCuts.Add((name, result.RemovedArea));
        ModLogs.AppendLine(string.Format(CultureInfo.InvariantCulture,
            "Cut {0:F4} m2 of openings out of {1} ({2} opening outline(s) on its surface)",
            result.RemovedArea, name, result.CuttersApplied));
        return result.Mesh;
    }

    /// <summary>
    /// Whether each opening's drawn area survived meshing — one entry per drawn opening, read from the snappyHexMesh log.
    /// </summary>
    public IReadOnlyList<OpeningAreaCheck.Finding> OpeningAreaFindings() =>
        OpeningAreaCheck.Check(CaseDir, DrawnOpeningAreas, "03_snappyHexMesh.txt");

    /// <summary>The same findings as problems — empty when every opening survived.</summary>
    public IReadOnlyList<string> OpeningAreaProblems() =>
        OpeningAreaCheck.Problems(OpeningAreaFindings());

    /// <summary>
    /// The flow each opening passes, as a separate boundary block per patch.
    /// </summary>
    private void AddSupplyBoundaryConditions()
    {
        var uAddr = new Address(TopFolder.Zero, "U");
        for (var i = 0; i < Supplies.Count; i++)
        {
            var patch = SupplyPatchName(i);
            // A supply whose mesh turned out empty has no patch, and a boundary entry for it would
            // name a missing patch.
            if (!_writtenStls.Contains(patch)) continue;
            Foamonary fv = new Foamonary();
            fv.AddValue("type", "flowRateInletVelocity");
            // The flux is what the equipment moves; the speed through the opening follows from the area the surface actually has.
            fv.AddValue("volumetricFlowRate", Num(Supplies[i].FlowRate));
            fv.AddValue("value", "uniform (0 0 0)");
            var e = new Entry(uAddr, new EntryKey("boundaryField", patch), fv);
            ModLogs.AppendLine(e.Modify(this));
            ModLogs.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Supply {0}: {1:G6} m3/s ({2:G5} L/s) over {3:F4} m2 drawn = {4:G4} m/s",
                patch, Supplies[i].FlowRate, 1000 * Supplies[i].FlowRate, Supplies[i].DrawnArea, Supplies[i].DrawnSpeed));
        }
    }

    /// <summary>
    /// With more than one supply patch, every 0/ file gets an entry matching the further supply
    /// patches beside its inlet entry, carrying the inlet's boundary condition.
    /// </summary>
    private void ExtendSupplyEntries()
    {
        foreach (var fc in GetFileContainers().Where(f => f.Address.TopFolder == TopFolder.Zero).ToList())
        {
            if (fc is RawContainer raw)
            {
                var text = raw.GetRawContent();
                // Earlier copies of the extra supply line are dropped first, so repeated writes do
                // not stack duplicates.
                var lines = text.Split('\n').Where(l => !l.TrimStart().StartsWith(ExtraSupplyKey, StringComparison.Ordinal)).ToList();
                var extended = new List<string>();
                foreach (var l in lines)
                {
                    extended.Add(l);
                    var t = l.TrimStart();
                    // This only matches a one-line "inlet { ... }" entry. The copy keeps its
                    // indentation and swaps the key for the inlet_N regex, so inlet_1, inlet_2, …
                    // take the inlet's condition.
                    if (t.StartsWith("inlet {", StringComparison.Ordinal) && t.EndsWith("}", StringComparison.Ordinal))
                        extended.Add(l.Substring(0, l.Length - t.Length) + ExtraSupplyKey + t.Substring("inlet".Length));
                }
                var joined = string.Join("\n", extended);
                // The container is replaced only when the text changed, so files without an inlet
                // line are left as they are.
                if (joined != text)
                {
                    RemoveFileContainer(raw);
                    AddFileContainer(new RawContainer(raw.Address, joined));
                }
            }
            else if (fc.Foamonary != null && fc.Foamonary.TryGetFoamonary("boundaryField", out var bf) && bf != null &&
                     bf.TryGetFoamonary("inlet", out var inlet) && inlet != null)
            {
                // Remove before add keeps one regex entry when this runs again on an already
                // extended dictionary.
                bf.Remove(ExtraSupplyKey);
                // A deep copy, so later edits to inlet cannot reach the inlet_N entry or the other
                // way round.
                bf.AddFoamanary(ExtraSupplyKey, DeepCopy(inlet));
            }
        }
    }

    private static Foamonary DeepCopy(Foamonary source)
    {
        // The list/dictionary kind is kept, so a copied Foamist is still written as a list.
        Foamonary copy = source is Foamist ? new Foamist() : new Foamonary();
        foreach (var kvp in source.content)
            copy.content[kvp.Key] = kvp.Value is Foamonary child ? (object)DeepCopy(child) : kvp.Value;
        return copy;
    }

    /// <summary>
    /// Turbulence at each supply patch: an intensity of 5% and a mixing length of 0.07 of the
    /// opening's hydraulic diameter, set explicitly on every supply patch.
    /// Only on the isothermal turbulent path.
    /// </summary>
    public const double InletTurbulenceIntensity = 0.05;
    public const double InletMixingLengthFraction = 0.07;

    /// <summary>The boundary entry that matches every supply patch after the first, so each carries the inlet's boundary condition.</summary>
    public const string ExtraSupplyKey = "\"inlet_[0-9]+\"";

    /// <summary>The patch group the supply patches share when there is more than one of them.</summary>
    public const string SupplyGroup = "supply";

    /// <summary>The face zone collecting the supply group's faces.</summary>
    public const string SupplyFaceZone = "supplyFaces";

    private void AddInletTurbulence(IReadOnlyList<STLMesh> inletMeshes)
    {
        // The thermal path rewrites the files itself; any k or epsilon entries added here would be
        // for the isothermal template.
        if (IsThermal) return; // the thermal path keeps its own inlet turbulence
        if (Laminar) return;   // nothing to seed: there is no turbulence equation
        var kAddr = new Address(TopFolder.Zero, "k");
        var epsAddr = new Address(TopFolder.Zero, "epsilon");
        for (var i = 0; i < inletMeshes.Count; i++)
        {
            var patch = SupplyPatchName(i);
            if (!_writtenStls.Contains(patch)) continue;
            var area = OpeningCutter.Area(inletMeshes[i]);
            var perimeter = OpeningCutter.BoundaryLength(inletMeshes[i]);
            // Hydraulic diameter D_h = 4A/P. For example, a 0.5 × 0.2 m opening has A = 0.1 and P
            // = 1.4, so D_h ≈ 0.286 m and the mixing length is 0.07·0.286 ≈ 0.02 m. With no
            // boundary edges, sqrt(A) is used instead.
            var hydraulicDiameter = perimeter > 0 ? 4 * area / perimeter : Math.Sqrt(area);
            var mixingLength = InletMixingLengthFraction * hydraulicDiameter;

            Foamonary kfv = new Foamonary();
            kfv.AddValue("type", "turbulentIntensityKineticEnergyInlet");
            kfv.AddValue("intensity", Num(InletTurbulenceIntensity));
            // These uniform values are only placeholders; the condition computes k from the
            // intensity and the local velocity.
            kfv.AddValue("value", "uniform 0.1");
            var ke = new Entry(kAddr, new EntryKey("boundaryField", patch), kfv);
            ModLogs.AppendLine(ke.Modify(this));

            Foamonary efv = new Foamonary();
            efv.AddValue("type", "turbulentMixingLengthDissipationRateInlet");
            efv.AddValue("mixingLength", Num(mixingLength));
            efv.AddValue("value", "uniform 0.01");
            var ee = new Entry(epsAddr, new EntryKey("boundaryField", patch), efv);
            ModLogs.AppendLine(ee.Modify(this));

            ModLogs.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Supply turbulence {0}: intensity {1:P0}, mixing length {2:G4} m ({3} x D_h {4:G4} m)",
                patch, InletTurbulenceIntensity, mixingLength, InletMixingLengthFraction, hydraulicDiameter));
        }
    }

    private void AddStl(string name, STLMesh? mesh)
    {
        if (mesh == null || mesh.Faces.Count == 0)
        {
            ModLogs.AppendLine($"WARNING: {name} mesh is empty — no {name}.stl will be written");
            return;
        }
        AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, name), mesh));
        // _writtenStls is the single record of which patches exist. Every later patch-dependent
        // step checks it.
        _writtenStls.Add(name);
        ModLogs.AppendLine($"Added {name}.stl ({mesh.Faces.Count} triangles)");
    }

    /// <summary>
    /// blockMeshDict 8-vertex box over the room bounding box padded by two background cells
    /// (background = 4×CellSize) all round, with the far corner moved out to whole cells.
    /// </summary>
    private void BuildBackgroundBlockMesh(Aabb bounds, double cellSize)
    {
        // The background cell is 4 × CellSize. With refinement levels 1 and 2, wall cells come to
        // 2 × and 1 × CellSize.
        var background = cellSize * 4.0;
        // Two background cells of padding keep the room surfaces away from the block boundary, so
        // none lies on the background patch.
        var pad = background * 2.0;
        var minX = bounds.Min.X - pad;
        var minY = bounds.Min.Y - pad;
        var minZ = bounds.Min.Z - pad;
        var maxX = bounds.Max.X + pad;
        var maxY = bounds.Max.Y + pad;
        var maxZ = bounds.Max.Z + pad;

        // Round up to whole cells, then move the max corner, so cells are exactly the background
        // size. For example, a 5 m span plus 2·2 m of padding with a 1 m cell gives 9 cells.
        var cellsX = Math.Max(1, (int)Math.Ceiling((maxX - minX) / background));
        var cellsY = Math.Max(1, (int)Math.Ceiling((maxY - minY) / background));
        var cellsZ = Math.Max(1, (int)Math.Ceiling((maxZ - minZ) / background));
        maxX = minX + cellsX * background;
        maxY = minY + cellsY * background;
        maxZ = minZ + cellsZ * background;

        var v = new[]
        {
            $"({Num(minX)} {Num(minY)} {Num(minZ)})",
            $"({Num(maxX)} {Num(minY)} {Num(minZ)})",
            $"({Num(maxX)} {Num(maxY)} {Num(minZ)})",
            $"({Num(minX)} {Num(maxY)} {Num(minZ)})",
            $"({Num(minX)} {Num(minY)} {Num(maxZ)})",
            $"({Num(maxX)} {Num(minY)} {Num(maxZ)})",
            $"({Num(maxX)} {Num(maxY)} {Num(maxZ)})",
            $"({Num(minX)} {Num(maxY)} {Num(maxZ)})",
        };

        Foamist verticesList = new Foamist();
        foreach (var vertex in v) verticesList.AddValue(vertex);

        Foamist cellCount = new Foamist();
        cellCount.AddValue(cellsX.ToString());
        cellCount.AddValue(cellsY.ToString());
        cellCount.AddValue(cellsZ.ToString());

        Foamist blocksList = new Foamist();
        // Vertices 0–3 are the bottom face and 4–7 the top, in blockMesh's right-handed hex order.
        blocksList.AddFoamanary("hex (0 1 2 3 4 5 6 7)", cellCount);
        blocksList.AddValue("simpleGrading (1 1 1)");

        Foamist facesList = new Foamist();
        // Each face is ordered so its normal points out of the block, as blockMesh requires for
        // boundary faces.
        facesList.AddValue("(0 4 7 3)");
        facesList.AddValue("(1 2 6 5)");
        facesList.AddValue("(0 1 5 4)");
        facesList.AddValue("(3 7 6 2)");
        facesList.AddValue("(0 3 2 1)");
        facesList.AddValue("(4 5 6 7)");

        Foamonary bgPatch = new Foamonary();
        // The background patch is a wall. It should hold no faces after snappy keeps only the
        // room's air, and MeshRegionProblems checks for that.
        bgPatch.AddValue("type", "wall");
        bgPatch.AddFoamist("faces", facesList);

        Foamist boundaryList = new Foamist();
        boundaryList.AddFoamanary("background", bgPatch);

        var bmDict = new Address(TopFolder.system, "blockMeshDict");
        ModLogs.AppendLine(new Entry(bmDict, new EntryKey("vertices"), verticesList).Modify(this));
        ModLogs.AppendLine(new Entry(bmDict, new EntryKey("blocks"), blocksList).Modify(this));
        ModLogs.AppendLine(new Entry(bmDict, new EntryKey("boundary"), boundaryList).Modify(this));
        ModLogs.AppendLine($"Background blockMesh: {cellsX}x{cellsY}x{cellsZ} cells (bgCell={background}m), padded {pad}m around room");
    }

    /// <remarks>
    /// Openings (supply and exhaust) are refined to level (2 2) as patches; every other surface
    /// to (1 2) as a wall.
    /// </remarks>
    private void BuildSnappyHexMeshDict(Vec3 seed)
    {
        Foamonary dict = new Foamonary();
        Foamonary header = new Foamonary();
        header.AddValue("version", "2.0");
        header.AddValue("format", "ascii");
        header.AddValue("class", "dictionary");
        header.AddValue("object", "snappyHexMeshDict");
        dict.AddFoamanary("FoamFile", header);
        dict.AddValue("castellatedMesh", "true");
        dict.AddValue("snap", "true");
        dict.AddValue("addLayers", "false");
        dict.AddValue("mergeTolerance", "1e-6");

        // Geometry, features, refinement surfaces and the features dictionary all use the same
        // names. An STL entry missing from one of them would break snappy's region mapping.
        var surfaceNames = AllSurfaceNames().ToList();

        Foamonary geometry = new Foamonary();
        foreach (var n in surfaceNames)
        {
            Foamonary surface = new Foamonary();
            surface.AddValue("type", "triSurfaceMesh");
            surface.AddValue("file", "\"" + n + ".stl\"");
            geometry.AddFoamanary(n, surface);
        }
        dict.AddFoamanary("geometry", geometry);

        Foamonary castCtl = new Foamonary();
        Foamist features = new Foamist();
        foreach (var n in surfaceNames)
        {
            Foamonary featEntry = new Foamonary();
            featEntry.AddValue("file", "\"" + n + ".eMesh\"");
            featEntry.AddValue("level", "2");
            // Index −1 appends the entry to the list.
            features.AddFoamanary(featEntry, -1);
        }
        castCtl.AddFoamist("features", features);

        Foamonary refSurfaces = new Foamonary();
        foreach (var n in surfaceNames)
            AddRefinementSurface(refSurfaces, n,
                level: IsOpeningSurface(n) ? "(2 2)" : "(1 2)",
                patchType: IsOpeningSurface(n) ? "patch" : "wall",
                // With several supply patches written they share one patch group.
                group: SupplyPatches.Count > 1 && (n == "inlet" || n.StartsWith("inlet_", StringComparison.Ordinal)) ? SupplyGroup : null);
        castCtl.AddFoamanary("refinementSurfaces", refSurfaces);

        // locationInMesh picks which connected region snappy keeps. It must be inside the air, not
        // inside a body or outside the walls.
        castCtl.AddValue("locationInMesh", $"({Num(seed.X)} {Num(seed.Y)} {Num(seed.Z)})");
        castCtl.AddValue("maxLocalCells", "10000000");
        castCtl.AddValue("maxGlobalCells", "20000000");
        castCtl.AddValue("minRefinementCells", "10");
        castCtl.AddValue("nCellsBetweenLevels", "3");
        castCtl.AddValue("resolveFeatureAngle", "60");
        castCtl.AddValue("allowFreeStandingZoneFaces", "false");

        dict.AddFoamanary("castellatedMeshControls", castCtl);

        Foamonary snapCtl = new Foamonary();
        snapCtl.AddValue("nSmoothPatch", "3");
        snapCtl.AddValue("tolerance", "4.0");
        snapCtl.AddValue("nSolveIter", "30");
        snapCtl.AddValue("nRelaxIter", "5");
        snapCtl.AddValue("nFeatureSnapIter", "10");
        snapCtl.AddValue("explicitFeatureSnap", "true");
        snapCtl.AddValue("multiRegionFeatureSnap", "true");
        snapCtl.AddValue("implicitFeatureSnap", "false");
        dict.AddFoamanary("snapControls", snapCtl);

        Foamonary qual = new Foamonary();
        qual.AddValue("maxNonOrtho", "65");
        qual.AddValue("maxBoundarySkewness", "20");
        qual.AddValue("maxInternalSkewness", "4");
        qual.AddValue("maxConcave", "80");
        qual.AddValue("minVol", "1e-13");
        qual.AddValue("minTetQuality", "1e-15");
        qual.AddValue("minArea", "-1");
        qual.AddValue("minTwist", "0.02");
        qual.AddValue("minDeterminant", "0.001");
        qual.AddValue("minFaceWeight", "0.05");
        qual.AddValue("minVolRatio", "0.01");
        qual.AddValue("minTriangleTwist", "-1");
        qual.AddValue("nSmoothScale", "4");
        qual.AddValue("errorReduction", "0.75");
        dict.AddFoamanary("meshQualityControls", qual);

        AddFileContainer(new DictionaryContainer(new Address(TopFolder.system, "snappyHexMeshDict"), dict));
        ModLogs.AppendLine($"Added snappyHexMeshDict with {string.Join("/", surfaceNames)} regions");
    }

    private static void AddRefinementSurface(Foamonary parent, string name, string level, string patchType, string? group = null)
    {
        Foamonary ref1 = new Foamonary();
        ref1.AddValue("level", level);
        Foamonary patchInfo = new Foamonary();
        patchInfo.AddValue("type", patchType);
        if (group != null) patchInfo.AddValue("inGroups", "(" + group + ")");
        ref1.AddFoamanary("patchInfo", patchInfo);
        parent.AddFoamanary(name, ref1);
    }

    /// <summary>
    /// surfaceFeaturesDict over every written surface, with non-manifold and open edges kept.
    /// </summary>
    private void BuildSurfaceFeaturesDict()
    {
        Foamonary dict = new Foamonary();
        Foamonary header = new Foamonary();
        header.AddValue("version", "2.0");
        header.AddValue("format", "ascii");
        header.AddValue("class", "dictionary");
        header.AddValue("object", "surfaceFeaturesDict");
        dict.AddFoamanary("FoamFile", header);

        Foamist surfComponents = new Foamist();
        foreach (var n in AllSurfaceNames()) surfComponents.AddValue("\"" + n + ".stl\"");
        dict.AddFoamist("surfaces", surfComponents);
        // Edges whose faces meet at less than 150° count as features. Open and non-manifold edges
        // are kept, so opening outlines snap sharply.
        dict.AddValue("includedAngle", "150");
        Foamonary subsetCtl = new Foamonary();
        subsetCtl.AddValue("nonManifoldEdges", "yes");
        subsetCtl.AddValue("openEdges", "yes");
        dict.AddFoamanary("subsetFeatures", subsetCtl);

        AddFileContainer(new DictionaryContainer(new Address(TopFolder.system, "surfaceFeaturesDict"), dict));
        ModLogs.AppendLine("Added surfaceFeaturesDict");
    }

    // --- Volumetric zones ---------------------------------------------------------

    private string SinkZone(int i) => $"Sink_{i}";
    private string MomZone(int i) => $"MomSrc_{i}";
    private string ScalarZone(int i) => $"ScalarSrc_{i}";

    /// <summary>
    /// The background cell a boxToCell resolves against. A zone thinner than this in any direction may select none.
    /// </summary>
    public double BackgroundCellSize => CellSize * 4;

    /// <summary>
    /// The zones too thin for boxToCell to reliably pick up — boxToCell selects on cell CENTRES, and a zone thinner than the background cell can fall between two.  Reported as a warning rather than refused.
    /// </summary>
    public IReadOnlyList<UnderResolvedZone> UnderResolvedZones()
    {
        var bg = BackgroundCellSize;
        var found = new List<UnderResolvedZone>();
        foreach (var (zone, box) in AllZones())
        {
            // The thinnest side decides. For example, with CellSize 0.25 (background 1 m), a 3 × 3
            // × 0.5 m zone is flagged.
            var thinnest = Math.Min(box.Max.X - box.Min.X, Math.Min(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
            if (thinnest < bg) found.Add(new UnderResolvedZone(zone, thinnest, bg));
        }
        return found;
    }

    public readonly record struct UnderResolvedZone(string Zone, double MinDimension, double BackgroundCell);

    /// <summary>The warning text in the one place it is worded, so every front end states it the same way.</summary>
    public static string DescribeUnderResolvedZone(UnderResolvedZone z) => string.Format(
        CultureInfo.InvariantCulture,
        "Zone '{0}' is {1:0.##} m at its thinnest against a {2:0.##} m background cell — boxToCell selects on cell CENTRES, so it may catch none and contribute nothing to the solve. Enlarge the zone, or lower Cell Size (the background cell is 4x it).",
        z.Zone, z.MinDimension, z.BackgroundCell);

    private IEnumerable<(string Zone, Aabb Box)> AllZones()
    {
        for (var i = 0; i < Sinks.Count; i++) yield return (SinkZone(i), Sinks[i].Zone);
        for (var i = 0; i < MomentumSources.Count; i++) yield return (MomZone(i), MomentumSources[i].Zone);
        for (var i = 0; i < ScalarSources.Count; i++) yield return (ScalarZone(i), ScalarSources[i].Zone);
    }

    private void AddZoneCellZones()
    {
        foreach (var z in UnderResolvedZones())
            ModLogs.AppendLine("WARNING: " + DescribeUnderResolvedZone(z));
        var steps = new List<Foamonary>();
        foreach (var (zone, b) in AllZones())
        {
            // boxToCell takes the box as two corner points written back to back.
            var set = $"({Num(b.Min.X)} {Num(b.Min.Y)} {Num(b.Min.Z)})" +
                      $"({Num(b.Max.X)} {Num(b.Max.Y)} {Num(b.Max.Z)})";

            Foamonary setStep = new Foamonary();
            setStep.AddValue("name", zone + "Set");
            setStep.AddValue("type", "cellSet");
            setStep.AddValue("action", "new");
            setStep.AddValue("source", "boxToCell");
            setStep.AddValue("box", set);
            steps.Add(setStep);

            Foamonary zoneStep = new Foamonary();
            zoneStep.AddValue("name", zone);
            zoneStep.AddValue("type", "cellZoneSet");
            zoneStep.AddValue("action", "new");
            zoneStep.AddValue("source", "setToCellZone");
            zoneStep.AddValue("set", zone + "Set");
            steps.Add(zoneStep);
        }
        _topoSetActions.AddRange(steps);
    }

    /// <summary>True when the case needs the topoSet file at all — zones of any kind, or more than one supply patch to join.</summary>
    private bool NeedsTopoSet => HasZones || SupplyPatches.Count > 1;

    private void AddTopoSetDict()
    {
        // Runs after the zone steps, so the supply face-zone actions are appended at the end of
        // the topoSet list.
        if (SupplyPatches.Count > 1)
        {
            // The supply group's faces are collected into one face zone.
            Foamonary supplySet = new Foamonary();
            supplySet.AddValue("name", "supplyFacesSet");
            supplySet.AddValue("type", "faceSet");
            supplySet.AddValue("action", "new");
            supplySet.AddValue("source", "patchToFace");
            // patchToFace selects by the patch group, so every inlet_N is caught by one name.
            supplySet.AddValue("patch", SupplyGroup);
            _topoSetActions.Add(supplySet);

            Foamonary supplyZone = new Foamonary();
            supplyZone.AddValue("name", SupplyFaceZone);
            supplyZone.AddValue("type", "faceZoneSet");
            supplyZone.AddValue("action", "new");
            supplyZone.AddValue("source", "setToFaceZone");
            supplyZone.AddValue("faceSet", "supplyFacesSet");
            _topoSetActions.Add(supplyZone);
        }

        // Written in full from the in-memory list.
        Foamist actions = new Foamist();
        foreach (var step in _topoSetActions) actions.AddFoamanary(step, -1);

        Foamonary dict = new Foamonary();
        Foamonary header = new Foamonary();
        header.AddValue("version", "2.0");
        header.AddValue("format", "ascii");
        header.AddValue("class", "dictionary");
        header.AddValue("object", "topoSetDict");
        dict.AddFoamanary("FoamFile", header);
        dict.AddFoamist("actions", actions);
        AddFileContainer(new DictionaryContainer(new Address(TopFolder.system, "topoSetDict"), dict));
    }

    /// <summary>
    /// The scalar fields a source may name, in the order they are written.
    /// </summary>
    private static readonly string[] KnownScalarFields = { "T", "CO2", "viral" };

    // --- fvModels and fvConstraints for the zones ------------------

    private void AddZoneFvModels()
    {
        // Sources of T are heat sources; the other scalars get their own sources in AddTransportedScalar.
        var heatSources = new List<(int Index, IndoorScalarSource Source)>();
        for (var i = 0; i < ScalarSources.Count; i++)
            if (string.Equals(ScalarSources[i].Field, "T", StringComparison.OrdinalIgnoreCase))
                heatSources.Add((i, ScalarSources[i]));

        // Sink porosity and heat sources share one fvModels file. Other tracers add their sources
        // to the same file later in AddTransportedScalar.
        if (Sinks.Count > 0 || heatSources.Count > 0)
        {
            var fvm = FvModels.NewDict();
            for (var i = 0; i < Sinks.Count; i++)
                FvModels.AddPorosityForce(fvm, $"sinkPorosity_{i}", SinkZone(i), Sinks[i].D, Sinks[i].F);
            foreach (var (i, s) in heatSources)
                FvModels.AddHeatSource(fvm, $"heatSource_{i}", ScalarZone(i), s.Rate);
            AddFileContainer(FvModels.Container(fvm));
        }

        if (MomentumSources.Count > 0)
        {
            var fvc = FvModels.NewConstraintsDict();
            for (var i = 0; i < MomentumSources.Count; i++)
                FvModels.AddMeanVelocityForce(fvc, $"momentumForce_{i}", MomZone(i), MomentumSources[i].Ubar);
            AddFileContainer(FvModels.ConstraintsContainer(fvc));
        }

        ModLogs.AppendLine($"Added {Sinks.Count} sink(s) (fvModels), {MomentumSources.Count} momentum source(s) (fvConstraints)");
    }

    /// <summary>The known scalar fields some source names, in KnownScalarFields' order.</summary>
    private List<string> DistinctScalarFields() =>
        KnownScalarFields
            .Where(f => ScalarSources.Any(s => string.Equals(s.Field, f, StringComparison.OrdinalIgnoreCase)))
            .ToList();

    /// <summary>
    /// Dimensions and starting value for a generated transported-scalar 0/ file, by field.
    /// </summary>
    private static (string Dims, string ValueText) ScalarSpec(string field) => field switch
    {
        "T" => ("[0 0 0 1 0 0 0]", "293"),
        _ => ("[0 0 0 0 0 0 0]", "0"),
    };

    /// <summary>
    /// Writes a transported scalar: its 0/&lt;field&gt; file, its zone sources in fvModels and a
    /// scalarTransport function object; in isothermal runs also its fvSchemes/fvSolution entries.
    /// </summary>
    private void AddTransportedScalar(string field)
    {
        var (dims, valueText) = ScalarSpec(field);

        Foamonary fv = new Foamonary();
        Foamonary header = new Foamonary();
        header.AddValue("version", "2.0");
        header.AddValue("format", "ascii");
        header.AddValue("class", "volScalarField");
        header.AddValue("object", field);
        fv.AddFoamanary("FoamFile", header);
        fv.AddValue("dimensions", dims);
        fv.AddValue("internalField", "uniform " + valueText);

        Foamonary bc = new Foamonary();
        Foamonary supply = new Foamonary();
        supply.AddValue("type", "fixedValue");
        supply.AddValue("value", "uniform " + valueText);
        // Only the "inlet" patch is written. With several supplies, WriteCase's
        // ExtendSupplyEntries copies it to inlet_N.
        bc.AddFoamanary("inlet", supply);
        Foamonary outlet = new Foamonary();
        outlet.AddValue("type", "inletOutlet");
        outlet.AddValue("inletValue", "uniform " + valueText);
        outlet.AddValue("value", "uniform " + valueText);
        bc.AddFoamanary("outlet", outlet);
        Foamonary walls = new Foamonary();
        walls.AddValue("type", "zeroGradient");
        bc.AddFoamanary("\"wall.*\"", walls);
        fv.AddFoamanary("boundaryField", bc);
        AddFileContainer(new DictionaryContainer(new Address(TopFolder.Zero, field), fv));

        // The buoyant fvSchemes and fvSolution already name CO2 and viral, and they are rewritten
        // whole.
        if (!IsThermal)
        {
            var fsAddr = new Address(TopFolder.system, "fvSchemes");
            ModLogs.AppendLine(new Entry(fsAddr, new EntryKey("divSchemes", $"div(phi,{field})"),
                "Gauss upwind").Modify(this));
            ModLogs.AppendLine(new Entry(fsAddr, new EntryKey("laplacianSchemes", $"laplacian(D{field},{field})"),
                "Gauss linear corrected").Modify(this));
            var fSolAddr = new Address(TopFolder.system, "fvSolution");
            Foamonary ss = new Foamonary();
            ss.AddValue("solver", "PBiCGStab");
            ss.AddValue("preconditioner", "DILU");
            ss.AddValue("tolerance", "1e-8");
            ss.AddValue("relTol", "0.1");
            ModLogs.AppendLine(new Entry(fSolAddr, new EntryKey("solvers", field), ss).Modify(this));
        }

        var existingCount = 0;
        Foamonary? existingFv = null;
        for (var i = 0; i < ScalarSources.Count; i++)
        {
            var s = ScalarSources[i];
            if (!string.Equals(s.Field, field, StringComparison.OrdinalIgnoreCase)) continue;
            if (existingFv == null)
            {
                // Sources are added to an fvModels already in place, so the sink and heat models
                // written earlier are kept.
                if (TryGetFileContainer(new Address(TopFolder.constant, "fvModels"), out var cfc, out _)
                    && cfc?.Foamonary != null)
                    existingFv = cfc.Foamonary;
                else
                {
                    existingFv = GalsaNex.FvModels.NewDict();
                    AddFileContainer(GalsaNex.FvModels.Container(existingFv));
                }
            }
            // The source name uses a per-field counter, while the zone uses the source's index in
            // the full list. For example, the second CO2 source may be CO2Source_1 in ScalarSrc_3.
            PollutantScalars.AddFoundationSemiImplicitSource(existingFv, $"{field}Source_{existingCount}", ScalarZone(i), field, s.Rate, "specific");
            existingCount++;
        }

        Foamonary stFo = new Foamonary();
        stFo.AddValue("type", "scalarTransport");
        stFo.AddValue("libs", "(\"libsolverFunctionObjects.so\")");
        stFo.AddValue("field", field);
        stFo.AddValue("schemesField", field);

        // On the buoyant path phi is the mass flux, so the tracer is carried by the volumetric flux phiVolume.
        if (IsThermal)
        {
            // On the buoyant solver phi is the mass flux (kg/s). A tracer carried by it would be
            // off by density.
            stFo.AddValue("phi", "phiVolume");
        }
        stFo.AddValue("diffusivity", "constant");
        // D is a constant diffusivity of 1e-5 m²/s.
        stFo.AddValue("D", "1e-5");
        stFo.AddValue("nCorr", "1");
        stFo.AddValue("writeControl", "writeTime");
        var e = new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey("functions", "scalarTransport_" + field), stFo);
        ModLogs.AppendLine(e.Modify(this));
        ModLogs.AppendLine($"Added transported scalar '{field}' ({existingCount} source(s))");

        if (field.Equals("viral", StringComparison.OrdinalIgnoreCase))
        {
            // The viral tracer's model carries a citation, noted beside the function object and beside the fvModels entry.
            string note = GalreDorCitations.Note(GalreDorCitations.AirbornePathogen);
            if (TryGetFileContainer(new Address(TopFolder.system, "controlDict"), out var ctrl, out _)) ctrl.AddNote(note);
            if (TryGetFileContainer(new Address(TopFolder.constant, "fvModels"), out var models, out _)) models.AddNote(note);
        }
    }

    // --- Mean age of air ----------------------------------------------------------

    /// <summary>
    /// Mean age of air: the age limit constraint in fvConstraints and the age function object;
    /// isothermal cases also get the scheme and solver entries.
    /// </summary>
    private void AddAgeOfAir()
    {
        var field = AgeOfAirFunctionObject.FieldName;
        var schemesKey = AgeOfAirFunctionObject.SchemesField;

        if (!IsThermal)
        {
            var fsAddr = new Address(TopFolder.system, "fvSchemes");
            ModLogs.AppendLine(new Entry(fsAddr, new EntryKey("divSchemes", $"div(phi,{schemesKey})"),
                "bounded Gauss upwind").Modify(this));
            ModLogs.AppendLine(new Entry(fsAddr, new EntryKey("laplacianSchemes", AgeOfAirFunctionObject.LaplacianSchemeKey(false)),
                "Gauss linear corrected").Modify(this));
            var fSolAddr = new Address(TopFolder.system, "fvSolution");
            Foamonary ss = new Foamonary();
            ss.AddValue("solver", "PBiCGStab");
            ss.AddValue("preconditioner", "DILU");
            ss.AddValue("tolerance", "1e-8");
            ss.AddValue("relTol", "0.1");
            ModLogs.AppendLine(new Entry(fSolAddr, new EntryKey("solvers", schemesKey), ss).Modify(this));
        }

        Foamonary ageFv;
        // An fvConstraints already written, for example for momentum sources, is extended rather
        // than replaced.
        if (TryGetFileContainer(new Address(TopFolder.system, "fvConstraints"), out var existing, out _)
            && existing?.Foamonary != null)
            ageFv = existing.Foamonary;
        else
        {
            ageFv = GalsaNex.FvModels.NewConstraintsDict();
            AddFileContainer(GalsaNex.FvModels.ConstraintsContainer(ageFv));
        }
        ageFv.AddFoamanary("limitage", AgeOfAirFunctionObject.BuildLimitAgeConstraint());

        var e = new Entry(new Address(TopFolder.system, "controlDict"),
            new EntryKey("functions", "age"),
            AgeOfAirFunctionObject.BuildFunctionObject(true, 5, 1e-05));
        ModLogs.AppendLine(e.Modify(this));
        ModLogs.AppendLine($"Added mean age of air ('{field}' field, schemesField '{schemesKey}')");
    }

    // --- Exhaust means ----------------------------------------------------------

    /// <summary>
    /// Whether the buoyant path carries the tracers with a volumetric flux rather than the mass flux.
    /// </summary>
    public bool UsesVolumetricFlux => IsThermal && ExhaustAveragedFields.Count > 0;

    /// <summary>
    /// The function objects that publish the face density rhoFace and the volumetric flux phiVolume.
    /// </summary>
    private void AddVolumetricFlux()
    {
        var fo = new Address(TopFolder.system, "controlDict");
        var e = new Entry(fo, new EntryKey("functions", "rhoFace"), ExhaustFunctionObjects.BuildFaceDensity());
        ModLogs.AppendLine(e.Modify(this));
        e = new Entry(fo, new EntryKey("functions", "phiVolume"),
            ExhaustFunctionObjects.BuildVolumetricFlux());
        ModLogs.AppendLine(e.Modify(this));
        ModLogs.AppendLine("Buoyant path: tracers and carried flows use the volumetric flux phiVolume = phi/rhoFace (m3/s), not the mass flux phi");
    }

    /// <summary>
    /// Every field averaged at the exhaust: age first when requested, then the tracers other than T.
    /// </summary>
    public IReadOnlyList<string> ExhaustAveragedFields
    {
        get
        {
            var f = new List<string>();
            if (AgeOfAir) f.Add(AgeOfAirFunctionObject.FieldName);
            foreach (var field in DistinctScalarFields())
                if (field != "T") f.Add(field);
            return f;
        }
    }

    /// <summary>
    /// Supply and exhaust flow rates, and the flux-weighted mean of each averaged field at the
    /// exhaust, as function objects. Nothing is added when no field is averaged.
    /// </summary>
    private void AddExhaustFunctionObjects()
    {
        var averaged = ExhaustAveragedFields;
        // The flow rates are written only alongside an averaged field, so a case without tracers
        // or age gets no supplyFlow either.
        if (averaged.Count == 0) return; // nothing to report in this case

        var fo = new Address(TopFolder.system, "controlDict");
        // Several supply patches are read through their shared face zone.
        var volumetricFlux = ExhaustFunctionObjects.VolumetricFlux(IsThermal);
        // Several supplies are summed over the face zone that topoSet builds. This means topoSet
        // must have run before the solve.
        if (SupplyPatches.Count > 1)
            ModLogs.AppendLine(new Entry(fo, new EntryKey("functions", "supplyFlow"),
                ExhaustFunctionObjects.BuildFaceZoneFlowRate(SupplyFaceZone, volumetricFlux)).Modify(this));
        else if (_writtenStls.Contains("inlet"))
            ModLogs.AppendLine(new Entry(fo, new EntryKey("functions", "supplyFlow"),
                ExhaustFunctionObjects.BuildFlowRate("inlet", volumetricFlux)).Modify(this));
        else ModLogs.AppendLine("WARNING: no inlet surface was written, so no supplyFlow either");
        if (!_writtenStls.Contains("outlet"))
        {
            ModLogs.AppendLine("WARNING: no outlet surface was written, so no exhaustFlow and no exhaust mean (" +
                               string.Join(", ", averaged.Select(ExhaustFunctionObjects.ExhaustAverageFunctionName)) + ")");
            return;
        }
        var e = new Entry(fo, new EntryKey("functions", "exhaustFlow"),
            ExhaustFunctionObjects.BuildFlowRate("outlet", volumetricFlux));
        ModLogs.AppendLine(e.Modify(this));
        foreach (var field in averaged)
        {
            // age is averaged by the flux phi; every tracer by the flux that carries it.
            e = new Entry(fo, new EntryKey("functions", ExhaustFunctionObjects.ExhaustAverageFunctionName(field)),
                ExhaustFunctionObjects.BuildExhaustAverage(field, "outlet", field == AgeOfAirFunctionObject.FieldName ? "phi" : volumetricFlux));
            ModLogs.AppendLine(e.Modify(this));
        }
        ModLogs.AppendLine($"Added the carried flow (supplyFlow, exhaustFlow, sum of {volumetricFlux}, m3/s) and the flux-weighted exhaust mean of " +
                           string.Join(", ", averaged) + " (" + string.Join(", ", averaged.Select(ExhaustFunctionObjects.ExhaustAverageFunctionName)) + ") under postProcessing/");
    }

    /// <summary>
    /// The emitter-volume function object names, one per tracer source: tracer order, then source order within each tracer.
    /// </summary>
    public IReadOnlyList<string> EmitterVolumeFunctionNames =>
        TracerEmitterZones().Select(e => e.Name).ToList();

    private IEnumerable<(string Name, string ZoneName)> TracerEmitterZones()
    {
        foreach (var field in DistinctScalarFields().Where(f => f != "T"))
        {
            // The ordinal counts per tracer, so names restart at 0 for each field, while the zone
            // keeps the global source index.
            var ordinal = 0;
            for (var idx = 0; idx < ScalarSources.Count; idx++)
            {
                if (!string.Equals(ScalarSources[idx].Field, field, StringComparison.OrdinalIgnoreCase)) continue;
                yield return (ExhaustFunctionObjects.EmitterVolumeFunctionName(field, ordinal++), ScalarZone(idx));
            }
        }
    }

    /// <summary>
    /// The meshed volume of every zone a tracer is emitted into, recorded as a function object.
    /// </summary>
    private void AddEmitterVolumes()
    {
        var zones = TracerEmitterZones().ToList();
        if (zones.Count == 0) return;
        var fo = new Address(TopFolder.system, "controlDict");
        // The unit field "one" is added first because the emitter volume objects rely on it.
        var e = new Entry(fo, new EntryKey("functions", "one"), ExhaustFunctionObjects.BuildUnitField());
        ModLogs.AppendLine(e.Modify(this));
        foreach (var (name, zoneName) in zones)
        {
            e = new Entry(fo, new EntryKey("functions", name), ExhaustFunctionObjects.BuildEmitterVolume(zoneName));
            ModLogs.AppendLine(e.Modify(this));
        }
        ModLogs.AppendLine("Added the meshed emitter-zone volume (" +
                           string.Join(", ", zones.Select(z => z.Name)) + ", m3) under postProcessing/");
    }

    /// <summary>
    /// Formats a double with the invariant culture so the case files read the same
    /// regardless of the user's locale (a German comma decimal breaks every reader).
    /// </summary>
    private static string Num(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <remarks>
    /// Removes the files an earlier solve left in 0/ before the case is written, and extends the
    /// supply entries when there is more than one supply patch.
    /// </remarks>
    public override string WriteCase()
    {
        var removed = new List<string>();
        var zero = Path.Combine(CaseDir, "0");
        // Leftover files from an earlier solve belong to the old mesh. If left in 0/, they would
        // clash with a new mesh's face count.
        foreach (var file in ExhaustFunctionObjects.StartTimeLeftovers)
        {
            var p = Path.Combine(zero, file);
            if (File.Exists(p)) { File.Delete(p); removed.Add(file); }
        }
        // This is done at write time rather than in the constructor, so it also covers entries
        // added later by settings or other modifiers.
        if (SupplyPatches.Count > 1) ExtendSupplyEntries();
        var wrote = base.WriteCase();
        return removed.Count == 0
            ? wrote
            : wrote + "Removed what an earlier solve left in 0/ (" + string.Join(", ", removed) +
              "): it belongs to the mesh that solve ran on" + Environment.NewLine;
    }

    /// <summary>
    /// Writes the FoamFile header by hand for the raw files. Unlike the dictionary containers, it
    /// carries a location entry; loc is the folder name, such as "0", "constant" or "system".
    /// </summary>
    private static string Header(string cls, string obj, string loc) =>
        "FoamFile\n{\n    version     2.0;\n    format      ascii;\n" +
        $"    class       {cls};\n    location    \"{loc}\";\n    object      {obj};\n}}\n\n";

    /// <summary>
    /// Replaces an existing container's file at the same address (removing the
    /// old one) so a static 0/T or 0/p_rgh authored by a template is swapped in cleanly.
    /// </summary>
    private void ReplaceOrAdd(Address addr, string rawText)
    {
        if (TryGetFileContainer(addr, out var existing, out _) && existing != null)
            RemoveFileContainer(existing);
        AddFileContainer(new RawContainer(addr, rawText));
    }

    private static string WallPatchTemperatureEntry(IndoorWallPatch patch, string ambientKelvin)
    {
        // A fixed temperature wins over power/flux if more than one is somehow set on a wall.
        if (patch.Temperature is { } fixedT)
            return $"    {patch.PatchName} {{ type fixedValue; value uniform {Num(fixedT)}; }}\n";
        if (patch.PowerWatts is { } watts)
            return $"    {patch.PatchName} {{ type externalTemperature; Q {Num(watts)}; " +
                   $"value uniform {ambientKelvin}; }}\n";
        if (patch.HeatFluxWattsPerM2 is { } flux)
            return $"    {patch.PatchName} {{ type externalTemperature; q uniform {Num(flux)}; " +
                   $"value uniform {ambientKelvin}; }}\n";
        // Null means the patch has no thermal load; the caller skips it rather than writing an
        // entry.
        return null!;
    }

    /// <summary>
    /// Rewrites 0/T, 0/p_rgh, 0/p, 0/alphat, g, pRef, physicalProperties and the thermal fvSchemes/fvSolution
    /// for the buoyant solver. Only called when <see cref="IsThermal"/> is true.
    /// </summary>
    private void ConfigureBuoyantThermal()
    {
        // Ambient is 293.15 K. It is the outlet backflow temperature, the value behind
        // externalTemperature walls, and the starting T when no initial temperature is given.
        var ambientK = AmbientKelvin.ToString(CultureInfo.InvariantCulture); // ambient 20 degC

        // 0/T : fixed inlet, inletOutlet outlet, and walls = WallTemperature (or zero-gradient
        // if none set), then each wall patch with a temperature or heat load.
        var tBoundary = new StringBuilder();
        // The "wall.*" regex matches the room's walls and every "wall_" patch. The explicit
        // per-patch entries appended after it override it for those patches, so thermal patches
        // must come after this catch-all.
        tBoundary.Append(WallTemperature is { } wt
            ? "    \"wall.*\" { type fixedValue; value uniform " + Num(wt) + "; }\n"
            : "    \"wall.*\" { type zeroGradient; }\n");
        foreach (var patch in WallPatches)
        {
            var entry = WallPatchTemperatureEntry(patch, ambientK);
            // A patch with no temperature, power or flux gets no entry of its own and falls back
            // to the "wall.*" rule above.
            if (entry != null) tBoundary.Append(entry);
        }

        // Supply temperature defaults to ambient, so a thermal case driven only by walls or heat
        // sources supplies air at 20 °C.
        var supplyT = Num(InletTemperature ?? AmbientKelvin);
        var initialT = InitialTemperature is { } start ? Num(start) : ambientK;
        if (InitialTemperature is not null)
            ModLogs.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "Initial temperature: 0/T internalField {0} K ({1:0.##} °C); boundaries unchanged.",
                initialT, InitialTemperature.Value - 273.15));
        // ReplaceOrAdd drops any 0/T written earlier, including the one a T Heat Source would
        // produce through AddTransportedScalar. AddTransportedScalar itself is skipped for "T".
        ReplaceOrAdd(new Address(TopFolder.Zero, "T"),
            Header("volScalarField", "T", "0") +
            "dimensions      [0 0 0 1 0 0 0];\ninternalField   uniform " + initialT +
            ";\nboundaryField\n{\n    inlet { type fixedValue; value uniform " + supplyT +
            "; }\n" +
            $"    outlet {{ type inletOutlet; inletValue uniform {ambientK}; value uniform {ambientK}; }}\n" +
            tBoundary +
            "}\n");

        // Buoyant pressure is solved as p_rgh. Only the outlet fixes its level (0). The inlet and
        // walls use fixedFluxPressure, so the hydrostatic part stays consistent with the velocity
        // condition there.
        ReplaceOrAdd(new Address(TopFolder.Zero, "p_rgh"),
            Header("volScalarField", "p_rgh", "0") +
            "dimensions      [1 -1 -2 0 0 0 0];\ninternalField   uniform 0;\nboundaryField\n{\n" +
            "    inlet { type fixedFluxPressure; value uniform 0; }\n" +
            "    outlet { type fixedValue; value uniform 0; }\n" +
            "    \"wall.*\" { type fixedFluxPressure; value uniform 0; }\n" +
            "}\n");

        // p is calculated from p_rgh on this path. 1e5 Pa only seeds the field and matches pRef
        // below.
        ReplaceOrAdd(new Address(TopFolder.Zero, "p"),
            Header("volScalarField", "p", "0") +
            "dimensions      [1 -1 -2 0 0 0 0];\ninternalField   uniform 1e5;\nboundaryField\n{\n" +
            "    inlet { type calculated; value uniform 1e5; }\n" +
            "    outlet { type calculated; value uniform 1e5; }\n" +
            "    \"wall.*\" { type calculated; value uniform 1e5; }\n" +
            "}\n");

        // 0/alphat : the standard or the Jayatilleke thermal wall function on the walls.
        var alphatType = ThermalWallFunction == IndoorThermalWallFunction.Jayatilleke
            ? "compressible::alphatJayatillekeWallFunction"
            : "compressible::alphatWallFunction";
        ReplaceOrAdd(new Address(TopFolder.Zero, "alphat"),
            Header("volScalarField", "alphat", "0") +
            "dimensions      [1 -1 -1 0 0 0 0];\ninternalField   uniform 0;\nboundaryField\n{\n" +
            "    inlet { type calculated; value uniform 0; }\n" +
            "    outlet { type calculated; value uniform 0; }\n" +
            $"    \"wall.*\" {{ type {alphatType}; value uniform 0; }}\n" +
            "}\n");

        // Gravity points down −z. This assumes the room geometry is modelled z-up.
        ReplaceOrAdd(new Address(TopFolder.constant, "g"),
            Header("uniformDimensionedVectorField", "g", "constant") +
            "dimensions      [0 1 -2 0 0 0 0];\nvalue           (0 0 -9.81);\n");

        // 100000 Pa convention: thermal pressure is p = pRef + p_rgh,
        // with p_rgh measured against ambient and pRef the frame datum.
        ReplaceOrAdd(new Address(TopFolder.constant, "pRef"),
            Header("uniformDimensionedScalarField", "pRef", "constant") +
            "dimensions      [1 -1 -2 0 0 0 0];\nvalue           100000;\n");

        // Air as a perfect gas with constant Cp 1000 J/(kg·K), molar mass 28.9, mu 1.8e-5 and Pr
        // 0.7. For example, at 293.15 K and 1e5 Pa, rho = p·M/(R·T) ≈ 1e5·0.0289/(8.314·293.15) ≈
        // 1.19 kg/m³.
        ReplaceOrAdd(new Address(TopFolder.constant, "physicalProperties"),
            Header("dictionary", "physicalProperties", "constant") +
            "thermoType\n{\n    type            heRhoThermo;\n    mixture         pureMixture;\n" +
            "    transport       const;\n    thermo          hConst;\n    equationOfState perfectGas;\n" +
            "    specie          specie;\n    energy          sensibleEnthalpy;\n}\n\npRef            100000;\n\n" +
            "mixture\n{\n    specie { molWeight 28.9; }\n    thermodynamics { Cp 1000; hf 0; }\n" +
            "    transport { mu 1.8e-05; Pr 0.7; }\n}\n");

        // The schemes and solution files are replaced whole rather than edited, so nothing from
        // the isothermal template, with its phi-based entries, is left behind.
        ReplaceOrAdd(new Address(TopFolder.system, "fvSchemes"), BuoyantFvSchemes());
        ReplaceOrAdd(new Address(TopFolder.system, "fvSolution"), BuoyantFvSolution());

        var e = new Entry(new Address(TopFolder.system, "controlDict"),
            new EntryKey("solver"), "fluid");
        ModLogs.AppendLine(e.Modify(this));

        // Time controls run only after the solver entry, and only when a transient period is set
        // and the case is thermal.
        if (IsTransient) ApplyTransientTimeControls();
        ModLogs.AppendLine("Configured buoyant thermal (fluid) solver: g, physicalProperties, T/p_rgh/alphat");
    }

    /// <summary>
    /// The transient run's time controls in controlDict.
    /// </summary>
    private void ApplyTransientTimeControls()
    {
        var cd = new Address(TopFolder.system, "controlDict");
        void Set(string key, string value) =>
            ModLogs.AppendLine(new Entry(cd, new EntryKey(key), value).Modify(this));

        // endTime is the full duration. For a phased run, the solve script overwrites endTime and
        // writeInterval per phase through foamDictionary.
        Set("stopAt", "endTime");
        Set("endTime", TransientProfile.Num(Transient!.Duration));
        Set("deltaT", TransientProfile.Num(Transient.TimeStepSeed));
        // adjustableRunTime lands writes on exact multiples of writeInterval even though deltaT
        // varies.
        Set("writeControl", "adjustableRunTime");
        Set("writeInterval", TransientProfile.Num(Transient.WriteInterval));
        // purgeWrite 0 keeps every written time, so the whole transient history survives.
        Set("purgeWrite", "0");
        // The time step adjusts to the Courant limit, capped by maxDeltaT.
        Set("adjustTimeStep", "yes");
        Set("maxCo", TransientProfile.Num(Transient.MaxCourant));
        Set("maxDeltaT", TransientProfile.Num(Transient.MaxDeltaT));
    }

    // --- Scheme order ------------------------------------------------------------

    public IndoorSchemeOrder SchemeOrder { get; }
    public IndoorThermalWallFunction ThermalWallFunction { get; }

    /// <remarks>
    /// Steady runs use the bounded form of the chosen convection schemes, transient runs the unbounded one.
    /// </remarks>
    private string BuoyantFvSchemes()
    {
        // Steady SIMPLE runs need the bounded form to drop the continuity error term. Transient
        // runs use the plain schemes with Euler.
        var boundedPrefix = IsTransient ? "" : "bounded ";
        var conv = boundedPrefix +
                   (SchemeOrder == IndoorSchemeOrder.SecondOrder
                       ? "Gauss linearUpwind grad(U)"
                       : "Gauss upwind");
        var scalar = boundedPrefix +
                     (SchemeOrder == IndoorSchemeOrder.SecondOrder
                         ? "Gauss limitedLinear 1"
                         : "Gauss upwind");
        return Header("dictionary", "fvSchemes", "system") +
               "ddtSchemes { default " + (IsTransient ? "Euler" : "steadyState") + "; }\n" +
               "gradSchemes { default Gauss linear; }\n" +
               "divSchemes\n{\n    default none;\n" +
               $"    div(phi,U) {conv};\n    div(phi,h) {scalar};\n" +
               $"    div(phi,e) {scalar};\n    div(phi,K) {scalar};\n    div(phi,Ekp) {scalar};\n" +
               $"    div(phi,k) {scalar};\n    div(phi,epsilon) {scalar};\n" +
               // Tracer fields, kept explicit rather than falling back to default none.
               "    div(phi,CO2) Gauss upwind;\n" +
               "    div(phi,viral) Gauss upwind;\n" +
               "    div(phi,aoa) bounded Gauss upwind;\n" +
               "    div(((rho*nuEff)*dev2(T(grad(U))))) Gauss linear;\n" +
               "}\n" +
               $"laplacianSchemes {{ default Gauss linear corrected; {AgeOfAirFunctionObject.LaplacianSchemeKey(true)} Gauss linear corrected; }}\n" +
               "interpolationSchemes { default linear; }\n" +
               "snGradSchemes { default corrected; }\n";
    }

    /// <summary>
    /// The buoyant fvSolution: PIMPLE for a transient run, SIMPLE for a steady one.
    /// </summary>
    private string BuoyantFvSolution() =>
        IsTransient
            ? TransientBuoyantFvSolution()
            : SteadyBuoyantFvSolution();

    /// <summary>
    /// Transient run: PIMPLE with two outer and two pressure correctors. The Final solvers reuse
    /// the base settings with relTol 0, so each time step converges fully on its last pass.
    /// </summary>
    private static string TransientBuoyantFvSolution() =>
        Header("dictionary", "fvSolution", "system") +
        "solvers\n{\n" +
        "    \"rho.*\" { solver diagonal; }\n" +
        "    p_rgh { solver PCG; preconditioner DIC; tolerance 1e-8; relTol 0.01; minIter 1; }\n" +
        "    p_rghFinal { $p_rgh; relTol 0; }\n" +
        "    \"(U|h|e|k|epsilon|CO2|viral|aoa)\" { solver PBiCGStab; preconditioner DILU; tolerance 1e-8; relTol 0.1; minIter 1; }\n" +
        "    \"(U|h|e|k|epsilon|CO2|viral|aoa)Final\" { $U; relTol 0; }\n" +
        "}\n\n" +
        "PIMPLE\n{\n    momentumPredictor yes;\n    nOuterCorrectors 2;\n    nCorrectors 2;\n    nNonOrthogonalCorrectors 1;\n}\n\n" +
        "relaxationFactors\n{\n" +
        "    fields { p_rgh 0.7; p_rghFinal 1; rho 1; }\n" +
        "    equations { \"(U|h|e|k|epsilon)\" 0.7; \"(U|h|e|k|epsilon)Final\" 1; \"(CO2|viral)\" 1; \"(CO2|viral)Final\" 1; }\n" +
        "}\n";

    /// <summary>
    /// Steady run: SIMPLE with tight residual controls (1e-4) and strong under-relaxation of U and
    /// h (0.3). Tracers stay loosely relaxed at 0.9.
    /// </summary>
    private string SteadyBuoyantFvSolution() =>
        Header("dictionary", "fvSolution", "system") +
        "solvers\n{\n" +
        "    \"rho.*\" { solver diagonal; }\n" +
        "    p_rgh { solver PCG; preconditioner DIC; tolerance 1e-8; relTol 0.01; minIter 1; }\n" +
        "    \"(U|h|e|k|epsilon|CO2|viral|aoa)\" { solver PBiCGStab; preconditioner DILU; tolerance 1e-8; relTol 0.1; minIter 1; }\n" +
        "}\n\n" +
        // k and epsilon only exist as equations on the turbulent path — naming their
        // residual control on a laminar case is an unknown field, so it is withheld entirely.
        "SIMPLE\n{\n    residualControl { p_rgh 1e-4; U 1e-4; h 1e-4;" +
        (Laminar ? "" : " k 1e-4; epsilon 1e-4;") +
        " }\n    nNonOrthogonalCorrectors 0;\n    consistent no;\n}\n\n" +
        "relaxationFactors\n{\n    fields { p_rgh 0.7; rho 1; }\n    equations { U 0.3; h 0.3; \"(k|epsilon)\" 0.7; \"(CO2|viral)\" 0.9; }\n}\n";

    /// <summary>The MPI launcher for the requested engine.</summary>
    private static string MpiLauncherFor(OpenFoamEngine engine) => OpenFoamEngines.MpiLauncherFor(engine);

    /// <remarks>
    /// The last line of a script, marking the step as done.
    /// </remarks>
    private static string DoneLine(OpenFoamEngine engine, string label, bool headless) =>
        ScriptConventions.DoneLine(engine, label, headless);

    /// <summary>
    /// CPUs for a parallel mesh and solve, as the decomposition advisor suggests for this case.
    /// </summary>
    private int AutoCpuCountForMesh() =>
        DecompositionAdvisor.AutoCpusFor(CaseDir, "");

    public string RunMeshing(OpenFoamEngine engine, bool headless = false)
    {
        Util.ValidateIdentifier(Name);
        var eng = GetEngine(engine);
        var cmds = new List<string>(eng.GetEnvPreamble(Context));
        cmds.AddRange(MeshingCommands());
        cmds.Add(DoneLine(engine, "MESHING", headless));
        // Headless meshing is given 60, against 240 for a headless solve.
        return headless
            ? eng.RunHeadless(Context, cmds, 60, ScriptName(engine, "Meshing"))
            : eng.RunInteractive(Context, cmds, ScriptName(engine, "Meshing"));
    }

    /// <summary>
    /// The commands the script runs to turn the STLs into a mesh, each one's log teed to a file.
    /// topoSet runs only when the case needs it.
    /// </summary>
    public IReadOnlyList<string> MeshingCommands()
    {
        var cmds = new List<string>
        {
            "blockMesh 2>&1 | tee 01_blockMesh.txt",
            "surfaceFeatures 2>&1 | tee 02_surfaceFeatures.txt",
            "snappyHexMesh -overwrite 2>&1 | tee 03_snappyHexMesh.txt",
            "renumberMesh -overwrite -constant 2>&1 | tee 04_renumberMesh.txt",
        };
        if (NeedsTopoSet)
            cmds.Add("topoSet 2>&1 | tee 05_topoSet.txt");
        return cmds;
    }

    private void EnsureDecomposeParDict(int cpus)
    {
        var path = Path.Combine(CaseDir, "system", "decomposeParDict");
        File.WriteAllText(path,
            GalreDorHeader.Prepend(
                "FoamFile\n{\n    version     2.0;\n    format      ascii;\n" +
                "    class       dictionary;\n    object      decomposeParDict;\n}\n\n" +
                $"numberOfSubdomains {cpus};\n\nmethod          scotch;\n"));
    }

    /// <summary>The solve commands for the given engine and CPU count.</summary>
    public IReadOnlyList<string> SolveCommands(OpenFoamEngine engine, int cpus)
    {
        var cmds = new List<string>();
        AppendSolveCommands(cmds, engine, cpus);
        return cmds;
    }

    private void AppendSolveCommands(List<string> cmds, OpenFoamEngine engine, int cpus)
    {
        // decomposePar -force replaces any earlier processor directories.
        if (cpus > 1)
            cmds.Add("decomposePar -force 2>&1 | tee -a run_00_decomposePar.txt");
        var solve = cpus > 1
            ? SimpleWindSteps.Mpi(MpiLauncherFor(engine), cpus) + " " + SolverModule + " -parallel 2>&1 | tee -a run.txt"
            : SolverModule + " 2>&1 | tee -a run.txt";
        if (IsTransient && Transient!.IsPhased)
            cmds.AddRange(PhasedSolveCommands(solve));
        else
            cmds.Add(solve);
        if (cpus > 1)
            cmds.Add("reconstructPar " + (IsTransient ? "-newTimes" : "-latestTime") + " 2>&1 | tee -a run_02_reconstructPar.txt");
    }

    /// <summary>
    /// One solve per transient phase: each sets the phase's end time and write interval in
    /// controlDict, and every phase after the first continues from the latest time.
    /// </summary>
    public IReadOnlyList<string> PhasedSolveCommands(string solveCommand)
    {
        string SetControl(string key, string value) =>
            $"foamDictionary system/controlDict -entry {key} -set {value} 2>&1 | tee -a run_01_schedule.txt";

        var cmds = new List<string>();
        for (var i = 0; i < Transient!.Phases.Count; i++)
        {
            var (_, endTime, writeInterval) = Transient.Phases[i];
            cmds.Add(SetControl("endTime", TransientProfile.Num(endTime)));
            cmds.Add(SetControl("writeInterval", TransientProfile.Num(writeInterval)));
            // Every phase after the first restarts from the last written time. The first uses
            // controlDict's own start.
            if (i > 0)
                cmds.Add(SetControl("startFrom", "latestTime"));
            cmds.Add(solveCommand);
        }
        return cmds;
    }

    public string RunSimulation(OpenFoamEngine engine, bool headless = false, int cpus = 1)
    {
        Util.ValidateIdentifier(Name);
        if (cpus > 1) EnsureDecomposeParDict(cpus);
        var eng = GetEngine(engine);
        var cmds = new List<string>(eng.GetEnvPreamble(Context));
        AppendSolveCommands(cmds, engine, cpus);
        cmds.Add(DoneLine(engine, "SIMULATION", headless));
        return headless
            ? eng.RunHeadless(Context, cmds, 240, ScriptName(engine, "Running"))
            : eng.RunInteractive(Context, cmds, ScriptName(engine, "Running"));
    }

    private static string ScriptName(OpenFoamEngine engine, string baseName) =>
        ScriptConventions.ScriptName(engine, baseName);

    // ------------------------------------------------------------------
    // IRunnableCase — adapts this class's own meshing/solving commands to the
    // runnable-case contract.
    // ------------------------------------------------------------------

    public IReadOnlyList<string> CaseDirs => new[] { CaseDir };
    public IReadOnlyList<string> SubResultLabels => new[] { Name };
    public IReadOnlyList<string> AvailableRegions => new[] { "" };
    public IReadOnlyList<string> PreflightDirectories => new[] { CaseDir };

    public string RunProbe(string caseDir, string region, string probeName, IReadOnlyList<double[]> points, IReadOnlyList<string> fields, InterpolationScheme scheme, string time)
    {
        Util.ValidateIdentifier(probeName);
        foreach (var f in fields) Util.ValidateIdentifier(f);
        ProbeFunctionObject.Write(caseDir, probeName, fields, points, scheme);
        // A decomposed run is probed on its processor directories; a case with neither a probe
        // plan nor solved results at the case root is refused.
        DecomposedProbePlan? plan = null;
        // Decomposed results are refused only when there is no plan and nothing solved at the root
        // either. Otherwise the root is probed.
        if (DecomposedProbing.ShouldProbeDecomposed(caseDir, time) &&
            !DecomposedProbing.TryPlan(caseDir, region, fields, time, out plan, out var detail) &&
            !ProbeCaseReadiness.HasSolvedResults(caseDir))
            throw new InvalidOperationException(
                "No solved timestep greater than 0 at the case root, and the decomposed results " +
                "cannot be probed as requested. " + detail);
        var eng = GetEngine(Engine);
        var stepContext = plan is null
            ? Context
            : new EngineRunContext(CaseDir, OpenFoamInstallProfile.SimpleWind) { Cpus = plan.Ranks };
        var cmds = new List<string>(eng.GetEnvPreamble(stepContext))
        {
            plan is null
                ? ProbeFunctionObject.PostProcessCommand(probeName, region, "foamPostProcess", time)
                : ProbeFunctionObject.DecomposedPostProcessCommand(
                    probeName, region, "foamPostProcess", plan, MpiLauncherFor(Engine)),
        };
        cmds.Add(DoneLine(Engine, "PROBING", headless: false));
        return eng.RunInteractive(stepContext, cmds, ScriptName(Engine, "Probe_" + probeName));
    }

    string IRunnableCase.RunMeshing(bool parallel, bool headless, int timeoutMinutes) =>
        RunMeshing(Engine, headless);

    string IRunnableCase.RunSimulation(bool parallel, int directionIndex, bool headless, int timeoutMinutes) =>
        RunSimulation(Engine, headless, parallel ? AutoCpuCountForMesh() : 1);

    string IRunnableCase.RunMeshAndSimulate(bool parallel, int directionIndex, int timeoutMinutes)
    {
        var engine = Engine;
        Util.ValidateIdentifier(Name);
        // Here the CPU count comes from the estimated cell count. The separate simulation entry
        // asks the advisor about the case directory instead.
        var cpus = parallel ? DecompositionAdvisor.SuggestCpus(EstimateCellCount(), MachineCores.Available()) : 1;
        // decomposeParDict is written before the script runs, because decomposePar reads it.
        if (cpus > 1) EnsureDecomposeParDict(cpus);
        var eng = GetEngine(engine);
        var cmds = new List<string>(eng.GetEnvPreamble(Context));
        cmds.AddRange(MeshingCommands());
        AppendSolveCommands(cmds, engine, cpus);
        cmds.Add(DoneLine(engine, "MESH + SIMULATION", headless: false));
        return eng.RunInteractive(Context, cmds, ScriptName(engine, "RunAll"));
    }

    bool IRunnableCase.IsEngineAvailable(out string reason)
    {
        var engine = Engine;
        reason = "";
        return GetEngine(engine).IsAvailable(OpenFoamInstallProfile.SimpleWind, out reason);
    }

    /// <remarks>
    /// `checkMesh -region` takes a region *name*; an empty region id means the mesh's own root.
    /// </remarks>
    string IRunnableCase.RunCheckMesh(string regionName, int timeoutMinutes)
    {
        // An empty region name runs checkMesh on the case root; any other name is validated first.
        if (!string.IsNullOrEmpty(regionName)) Util.ValidateIdentifier(regionName);
        var engine = GetEngine(Engine);
        var cmds = new List<string>(engine.GetEnvPreamble(Context));
        cmds.Add(string.IsNullOrEmpty(regionName) ? "checkMesh" : "checkMesh -region " + regionName);
        // The engine's default script name is used.
        return engine.RunHeadless(Context, cmds, timeoutMinutes);
    }

    public enum IndoorSchemeOrder
    {
        FirstOrder = 0,
        SecondOrder = 1,
    }

    public enum IndoorThermalWallFunction
    {
        Standard = 0,
        Jayatilleke = 1,
    }
}
