using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>A 1-D heat-air-moisture wall: an ordered stack of layers across one axis, the
/// outside and inside surfaces exposed to climate, the cross-section faces empty.</summary>
/// <remarks>
/// HAM is not a velocity-pressure solve, so this is a sibling of <see cref="MainCase"/> rather
/// than one of its subclasses: no mesh discovery, no Direction and no results parsing. What the
/// case directory contains is exactly what the solver reads.
///
/// The solver's vocabulary is fixed by the library — the boundary fields are Ts and pc, the
/// moisture content is ws, and the patches are literally named inside and outside — so this
/// class speaks it rather than renaming. Transport lives in
/// <c>constant/transportProperties</c> (<c>buildingMaterials</c> entries), the initial
/// fields in 0/, and the tables that drive the climate in <c>0/inside</c> and <c>0/outside</c>.
/// </remarks>
public sealed class HamWallCase : IRunnableCase, IEngineConfiguredCase, IUserExtrasHost
{
    /// <summary>
    /// Edge length, in metres, of the square cross-section in y and z; with empty sides it does not
    /// change the 1-D solution.
    /// </summary>
    private const double CrossSection = 0.01;

    public string Name { get; }
    public string WorkDir { get; }
    public string CaseDir => Path.Combine(WorkDir, Name);

    public OpenFoamEngine Engine { get; set; } = OpenFoamEngine.Containerized;
    public UserCaseExtras Extras { get; } = new();
    public IReadOnlyList<string> ExtrasRegions => Array.Empty<string>();
    string IUserExtrasHost.ExtrasLimitations => UnsupportedExtras;
    public IReadOnlyList<string> ExtrasRegionDirs => Array.Empty<string>();
    /// <summary>
    /// User function objects are written into this case's own controlDict, so the case directory is
    /// the only function location.
    /// </summary>
    public IReadOnlyList<string> ExtrasFunctionDirs => new[] { CaseDir };

    /// <summary>Everything <see cref="Extras"/> holds that this case type has nowhere to put.
    /// A wall is layered, not banded, so the refinement regions have no meaning here — the
    /// layer thickness and grading inputs are how the wall is resolved.</summary>
    public string UnsupportedExtras =>
        Extras.Regions.Count == 0 ? string.Empty
        : $"A HAM wall case has no snappyHexMesh step, so {Extras.Regions.Count} refinement " +
          $"region(s) were ignored. Use the layer thickness and grading inputs to resolve the wall.";

    public List<HamLayer> Layers { get; } = new();

    /// <summary>The exterior surface climate (at x = 0).</summary>
    public HamClimate Outside { get; init; } = new(
        TemperatureK: 273.15, VapourPressure: 488.44, HeatTransferCoeff: 25,
        VapourTransferCoeff: 1.8382e-7, RainFlux: 0, Radiation: 0, RainTemperatureK: 283.15);

    /// <summary>The interior surface climate (at x = L).</summary>
    public HamClimate Inside { get; init; } = new(
        TemperatureK: 293.15, VapourPressure: 1402.7, HeatTransferCoeff: 8,
        VapourTransferCoeff: 5.8823e-8, RainFlux: 0, Radiation: 0, RainTemperatureK: 283.15);

    /// <summary>Initial state of the whole wall.</summary>
    public double InitialTemperatureK { get; init; } = 298.15;

    public double InitialCapillaryPressure { get; init; } = -70291000.0;

    public double InitialMoistureContent { get; init; } = 2.0;

    /// <summary>Target cell size across a layer that sets no <see cref="HamLayer.Cells"/>;
    /// every layer gets at least 4 cells.</summary>
    public double CellSize { get; init; } = 0.002;

    /// <summary>Grading within each layer: the cell at the middle of a layer is this many times
    /// larger than the cells at its two interfaces (simpleGrading, half the layer each way).
    /// 1 is uniform cells.
    /// Per-layer override: <see cref="HamLayer.Grading"/>.</summary>
    public double InterfaceGrading { get; init; } = 20;

    /// <summary>End of simulated time, seconds.</summary>
    public double EndTimeSeconds { get; init; } = 5184000;

    /// <summary>Seconds between field snapshots (restart points).</summary>
    public double WriteIntervalSeconds { get; init; } = 86400;

    /// <summary>Initial time step, seconds — the adaptive control takes over on the first step.
    /// 60 is fine for a simple wall; a multi-layer assembly such as Hamstad 4 starts at 0.1.</summary>
    public double InitialDeltaT { get; init; } = 60;

    public HamWallCase(string name, string workDir)
    {
        // The name becomes a directory under WorkDir, so it is checked before anything is written.
        Util.ValidateIdentifier(name);
        Name = name;
        WorkDir = workDir;
    }

    private void ValidateSpecs()
    {
        // An empty stack would produce a blockMeshDict with no blocks and an inside patch on the
        // outside plane.
        if (Layers.Count == 0)
            throw new InvalidOperationException("A HAM wall needs at least one layer.");
        foreach (var l in Layers)
            l.Validate();
        // Names are compared without case, so "Brick" and "brick" count as a duplicate; layer
        // names become cell zone and material names that must each resolve to one layer.
        var dup = Layers.GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
            throw new InvalidOperationException($"Layer name '{dup.Key}' is used more than once.");
        Outside.Validate("Outside");
        Inside.Validate("Inside");
        RequireSchedulesCoverTheRun("Outside", Outside);
        RequireSchedulesCoverTheRun("Inside", Inside);
    }

    // Same time/value convention as the climate files below: seconds since the start of the run,
    // the last row holds past its final time. A schedule that ends before the run would replay its
    // last value for the remainder without any report, so it is rejected here.
    private void RequireSchedulesCoverTheRun(string side, HamClimate c)
    {
        // A channel without a schedule is written as a constant spanning the run, so only
        // scheduled channels can end early.
        foreach (var (name, schedule, _) in c.Channels())
            if (schedule != null && schedule.EndSeconds < EndTimeSeconds)
                throw new InvalidOperationException(
                    $"{side} climate: the '{name}' schedule ends at {schedule.EndSeconds:G9} s but the " +
                    $"run ends at {EndTimeSeconds:G9} s. OpenFOAM would clamp — holding the last " +
                    $"value for the remainder — rather than report anything. Extend the schedule or shorten EndTimeSeconds.");
    }

    /// <summary>Writes the case directory from scratch. It does not exist until this runs.</summary>
    public void WriteCase()
    {
        ValidateSpecs();
        // Purging runs after validation so a rejected input leaves a previous run's results in
        // place.
        PurgeStaleState();
        var ci = CultureInfo.InvariantCulture;
        foreach (var rel in new[] { "0", Path.Combine("0", "inside"), Path.Combine("0", "outside"),
                                    "constant", "system" })
            Directory.CreateDirectory(Path.Combine(CaseDir, rel));

        W("system/blockMeshDict", BlockMeshDict(ci));
        W("system/topoSetDict", TopoSetDict(ci));
        W("system/controlDict", ControlDict(ci));
        W("system/fvSchemes", FvSchemes());
        W("system/fvSolution", FvSolution());
        W("constant/transportProperties", TransportProperties(ci));
        W("constant/g", "FoamFile { format ascii; class uniformDimensionedVectorField; object g; }\n" +
                        "dimensions [0 1 -2 0 0 0 0];\nvalue (0 0 0);\n");
        W("0/Ts", TsField(ci));
        W("0/pc", PcField(ci));
        W("0/ws", WsField(ci));
        WriteClimate("inside", Inside, ci);
        WriteClimate("outside", Outside, ci);
    }

    /// <summary>Removes a previous run's time directories and <c>postProcessing</c> output.
    /// The solver starts <c>startFrom latestTime</c>, so a leftover time directory would silently
    /// resume a finished run and report its results as a fresh one.</summary>
    private void PurgeStaleState()
    {
        if (!Directory.Exists(CaseDir)) return;
        foreach (var d in Directory.GetDirectories(CaseDir))
        {
            var n = Path.GetFileName(d);
            // Only directories whose names parse as a positive number are removed, so 0, constant
            // and system survive; 0 is also kept because its fields are rewritten right after.
            if ((double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) &&
                 t > 0) || n == "postProcessing")
                Directory.Delete(d, true);
        }
    }

    /// <summary>
    /// Paths are given with forward slashes and converted for the host; every file gets the shared
    /// header prepended.
    /// </summary>
    private void W(string rel, string content) =>
        File.WriteAllText(
            Path.Combine(CaseDir, rel.Replace('/', Path.DirectorySeparatorChar)),
            GalreDorHeader.Prepend(content));

    // ------------------------------------------------------------------ blockMesh geometry

    /// <summary>Plane positions along x, outside (x=0) to inside (x=L).</summary>
    private IReadOnlyList<double> LayerPlanes()
    {
        var planes = new List<double> { 0.0 };
        // Each plane is the running sum of thicknesses: layers of 0.1 and 0.02 give planes 0, 0.1
        // and 0.12.
        foreach (var l in Layers) planes.Add(planes[^1] + l.Thickness);
        return planes;
    }

    private string BlockMeshDict(CultureInfo ci)
    {
        var planes = LayerPlanes();
        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object blockMeshDict; }");
        sb.AppendLine("convertToMeters 1;");
        sb.AppendLine("vertices");
        sb.AppendLine("(");
        foreach (var x in planes)
        {
            sb.AppendLine(string.Format(ci, "    ({0:G9} 0 0)", x));
            sb.AppendLine(string.Format(ci, "    ({0:G9} {1:G9} 0)", x, CrossSection));
            sb.AppendLine(string.Format(ci, "    ({0:G9} 0 {1:G9})", x, CrossSection));
            sb.AppendLine(string.Format(ci, "    ({0:G9} {1:G9} {2:G9})", x, CrossSection, CrossSection));
        }
        sb.AppendLine(");");
        sb.AppendLine("blocks");
        sb.AppendLine("(");
        for (int i = 0; i < Layers.Count; i++)
        {
            var l = Layers[i];
            // An explicit Cells wins; otherwise thickness over CellSize, rounded, with a floor of
            // 4. The 1e-9 floor keeps a zero or negative CellSize from dividing by zero: 0.1 m at
            // 0.002 m gives 50 cells.
            int cells = l.Cells ?? Math.Max(4, (int)Math.Round(l.Thickness / Math.Max(1e-9, CellSize)));
            // A grading of 20 makes the mid-layer cell 20 times the interface cell; the second
            // half uses 1/20 so the grading mirrors about the middle.
            double grading = l.Grading ?? InterfaceGrading;
            // Vertices come four per plane in the order (y0,z0), (y1,z0), (y0,z1), (y1,z1), so
            // layer i spans vertex 4i to 4i+3 on its outer plane and 4(i+1) to 4(i+1)+3 on its
            // inner plane.
            int a0 = 4 * i, a1 = 4 * (i + 1);
            // Hex corners: the z=0 face (x0y0, x1y0, x1y1, x0y1), then the same on z=1.
            // Each half of the layer gets half its cells; the first half grows by the grading
            // and the second shrinks by its inverse, so the finest cells sit at both interfaces.
            sb.AppendLine(string.Format(ci,
                "    hex ({0} {1} {2} {3} {4} {5} {6} {7}) ({8} 1 1) simpleGrading " +
                "(((0.5 0.5 {9:G9})(0.5 0.5 {10:G9})) 1 1)",
                a0, a1, a1 + 1, a0 + 1, a0 + 2, a1 + 2, a1 + 3, a0 + 3,
                cells, grading, 1.0 / grading));
        }
        sb.AppendLine(");");
        // The inside patch uses the four vertices of the last plane; with N layers there are N+1
        // planes of four vertices, so the last plane starts at 4N (two layers: vertices 8 to 11).
        int last = 4 * Layers.Count;
        sb.AppendLine("boundary");
        sb.AppendLine("(");
        sb.AppendLine("    outside { type patch; faces ( (0 2 3 1) ); }");
        // Vertex order here is the reverse winding of the outside face so both patch normals point
        // out of the domain.
        sb.AppendLine($"    inside {{ type patch; faces ( ({last} {last + 1} {last + 3} {last + 2}) ); }}");
        sb.AppendLine("    sides");
        sb.AppendLine("    {");
        sb.AppendLine("        type empty;");
        sb.AppendLine("        faces");
        sb.AppendLine("        (");
        // Every block contributes its four lateral faces to the single empty patch, which is what
        // makes the mesh one-dimensional in x.
        for (int i = 0; i < Layers.Count; i++)
        {
            int a0 = 4 * i, a1 = 4 * (i + 1);
            sb.AppendLine($"            ({a0} {a1} {a1 + 2} {a0 + 2})");
            sb.AppendLine($"            ({a0 + 1} {a0 + 3} {a1 + 3} {a1 + 1})");
            sb.AppendLine($"            ({a0} {a0 + 1} {a1 + 1} {a1})");
            sb.AppendLine($"            ({a0 + 2} {a1 + 2} {a1 + 3} {a0 + 3})");
        }
        sb.AppendLine("        );");
        sb.AppendLine("    }");
        sb.AppendLine(");");
        return sb.ToString();
    }

    /// <summary>
    /// Each layer gets a cellSet and a cellZoneSet of the same name — two actions, because
    /// the solver finds each layer's material by its cell zone.
    /// </summary>
    private string TopoSetDict(CultureInfo ci)
    {
        var planes = LayerPlanes();
        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object topoSetDict; }");
        sb.AppendLine("actions");
        sb.AppendLine("(");
        for (int i = 0; i < Layers.Count; i++)
        {
            var l = Layers[i];
            sb.AppendLine("    {");
            sb.AppendLine($"        name    {l.Name};");
            sb.AppendLine("        type    cellSet;");
            sb.AppendLine("        action  new;");
            sb.AppendLine("        source  boxToCell;");
            // The box spans the whole cross-section in y and z (from -1 to 1 against a 0.01 m
            // section) and the layer's two planes in x, so each cellSet is exactly one block.
            sb.AppendLine(string.Format(ci,
                "        sourceInfo {{ box ({0:G9} -1 -1) ({1:G9} 1 1); }}", planes[i], planes[i + 1]));
            sb.AppendLine("    }");
            sb.AppendLine("    {");
            sb.AppendLine($"        name    {l.Name};");
            sb.AppendLine("        type    cellZoneSet;");
            sb.AppendLine("        action  new;");
            sb.AppendLine("        source  setToCellZone;");
            // The zone takes its cells from the cellSet of the same name written just above, so
            // this action must stay after that one.
            sb.AppendLine($"        sourceInfo {{ set {l.Name}; }}");
            sb.AppendLine("    }");
        }
        sb.AppendLine(");");
        return sb.ToString();
    }

    private string TransportProperties(CultureInfo ci)
    {
        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object transportProperties; }");
        sb.AppendLine("buildingMaterials");
        sb.AppendLine("(");
        foreach (var l in Layers)
        {
            sb.AppendLine("    {");
            sb.AppendLine($"        name    {l.Name};");
            sb.AppendLine($"        buildingMaterialModel {l.MaterialModel};");
            sb.AppendLine(string.Format(ci, "        rho     {0:G9};", l.Density));
            sb.AppendLine(string.Format(ci, "        cap     {0:G9};", l.SpecificHeat));
            sb.AppendLine(string.Format(ci, "        lambda1 {0:G9};", l.Lambda1));
            sb.AppendLine(string.Format(ci, "        lambda2 {0:G9};", l.Lambda2));
            sb.AppendLine("    }");
        }
        sb.AppendLine(");");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ controlDict / schemes

    private string ControlDict(CultureInfo ci)
    {
        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object controlDict; }");
        sb.AppendLine("application     hamFoam;");
        // Starting from latestTime is why PurgeStaleState must clear old time directories before
        // each write.
        sb.AppendLine("startFrom       latestTime;");
        sb.AppendLine("startTime       0;");
        sb.AppendLine("stopAt          endTime;");
        sb.AppendLine(string.Format(ci, "endTime         {0:G9};", EndTimeSeconds));
        sb.AppendLine(string.Format(ci, "deltaT          {0:G9};", InitialDeltaT));
        // adjustableRunTime lets the adaptive step land exactly on each write interval.
        sb.AppendLine("writeControl    adjustableRunTime;");
        sb.AppendLine(string.Format(ci, "writeInterval   {0:G9};", WriteIntervalSeconds));
        sb.AppendLine("purgeWrite      0;");
        sb.AppendLine("writeFormat     ascii;");
        sb.AppendLine("writePrecision  10;");
        sb.AppendLine("writeCompression off;");
        sb.AppendLine("timeFormat      fixed;");
        sb.AppendLine("timePrecision   6;");
        sb.AppendLine("runTimeModifiable true;");
        sb.AppendLine("adjustTimeStep  yes;");
        // Time-step limits and tolerances for the solver's Picard loop.
        sb.AppendLine("Picard");
        sb.AppendLine("{");
        sb.AppendLine("    minDeltaT       1e-6;");
        sb.AppendLine("    maxDeltaT       3600;");
        sb.AppendLine("    PicardToleranceTs   0.1;");
        sb.AppendLine("    PicardTolerancews   0.1;");
        sb.AppendLine("}");
        sb.AppendLine("pcEqnForm    pc-based;");
        // User function objects go into the functions dictionary.
        if (Extras.Functions.Count > 0)
        {
            sb.AppendLine("functions");
            sb.AppendLine("{");
            foreach (var fn in Extras.Functions)
                sb.AppendLine(ControlDictFunctions.Indent(fn.BlockText(), "    "));
            sb.AppendLine("}");
        }
        return sb.ToString();
    }

    private static string FvSchemes() =>
"""
FoamFile { format ascii; class dictionary; object fvSchemes; }
ddtSchemes    { default Euler; }
gradSchemes   { default Gauss linear; }
divSchemes    { default none; }
laplacianSchemes
{
    default         none;
    laplacian(Krel,pc) Gauss linear corrected;
}
interpolationSchemes { default linear; }
snGradSchemes { default corrected; }
fluxRequired  { default yes; U; }

""";

    private static string FvSolution() =>
"""
FoamFile { format ascii; class dictionary; object fvSolution; }
solvers
{
    pc { solver PCG; preconditioner DIC; tolerance 1e-20; relTol 0; minIter 1; }
    Ts { solver PCG; preconditioner DIC; tolerance 1e-20; relTol 0; minIter 1; }
}

""";

    // ------------------------------------------------------------------ 0/ fields

    private string TsField(CultureInfo ci)
    {
        string Side(string side) =>
            $"    {side}\n    {{\n        type            HAMexternalHeatFlux;\n" +
            string.Format(ci, "        value           uniform {0:G9};\n", InitialTemperatureK) +
            $"        Tambient        {{file \"0/{side}/Tambient\";}}\n" +
            $"        alpha           {{file \"0/{side}/alpha\";}}\n" +
            $"        rad             {{file \"0/{side}/rad\";}}\n" +
            $"        beta            {{file \"0/{side}/beta\";}}\n" +
            $"        pv_o            {{file \"0/{side}/pv_o\";}}\n" +
            $"        gl              {{file \"0/{side}/gl\";}}\n" +
            $"        rainTemp        {{file \"0/{side}/rainTemp\";}}\n" +
            "    }\n";
        return "FoamFile { format ascii; class volScalarField; object Ts; }\n" +
               "dimensions      [0 0 0 1 0 0 0];\n" +
               string.Format(ci, "internalField   uniform {0:G9};\n", InitialTemperatureK) +
               "boundaryField\n{\n" + Side("inside") + Side("outside") + "    sides { type empty; }\n}\n";
    }

    private string PcField(CultureInfo ci)
    {
        // The moisture condition reads the beta, pv_o and gl tables that the temperature
        // condition receives as well.
        string Side(string side) =>
            $"    {side}\n    {{\n        type            HAMexternalMoistureFlux;\n" +
            string.Format(ci, "        value           uniform {0:G9};\n", InitialCapillaryPressure) +
            $"        beta            {{file \"0/{side}/beta\";}}\n" +
            $"        pv_o            {{file \"0/{side}/pv_o\";}}\n" +
            $"        gl              {{file \"0/{side}/gl\";}}\n" +
            "    }\n";
        return "FoamFile { format ascii; class volScalarField; object pc; }\n" +
               "dimensions      [1 -1 -2 0 0 0 0];\n" +
               string.Format(ci, "internalField   uniform {0:G9};\n", InitialCapillaryPressure) +
               "boundaryField\n{\n" + Side("inside") + Side("outside") + "    sides { type empty; }\n}\n";
    }

    private string WsField(CultureInfo ci)
    {
        // The initial moisture content; both surfaces are zero-gradient.
        return "FoamFile { format ascii; class volScalarField; object ws; }\n" +
               "dimensions      [1 -3 0 0 0 0 0];\n" +
               string.Format(ci, "internalField   uniform {0:G9};\n", InitialMoistureContent) +
               "boundaryField\n{\n" +
               "    inside { type zeroGradient; }\n" +
               "    outside { type zeroGradient; }\n" +
               "    sides { type empty; }\n" +
               "}\n";
    }

    /// <summary>
    /// Climate tables in OpenFOAM's list form: one row per point, time and value tab-separated as
    /// <c>(\tt\tvalue\t)</c>. The first column is <em>seconds since the start of the run</em>, not an
    /// absolute date, and after the last row the value holds.
    /// </summary>
    private void WriteClimate(string side, HamClimate c, CultureInfo ci)
    {
        // Each channel becomes one file in 0/inside or 0/outside, named as the boundary conditions
        // in TsField and PcField reference it.
        foreach (var (name, schedule, constant) in c.Channels())
        {
            // A constant is a two-row table spanning the run rather than a special
            // boundary type, so every channel goes through the same Table reader.
            var pts = schedule?.Points
                ?? new[] { (0.0, constant), (EndTimeSeconds + 1.0, constant) };
            var sb = new StringBuilder("(\n");
            foreach (var (t, v) in pts)
                sb.AppendFormat(ci, "(\t{0:G9}\t{1:G9}\t)\n", t, v);
            sb.Append(")\n");
            File.WriteAllText(
                Path.Combine(CaseDir, "0", side, name),
                GalreDorHeader.Prepend(sb.ToString()));
        }
    }

    // ------------------------------------------------------------------ running

    public IReadOnlyList<string> MeshingCommands() => new[]
    {
        "blockMesh 2>&1 | tee log.blockMesh",
        "topoSet 2>&1 | tee log.topoSet",
    };

    public IReadOnlyList<string> SolveCommands() => new[] { "hamFoam 2>&1 | tee log.hamFoam" };

    public IReadOnlyList<string> RunCommands() =>
        MeshingCommands().Concat(SolveCommands()).ToList();

    /// <summary>
    /// One container engine is shared by every case instance.
    /// </summary>
    static readonly ContainerEngine Docker = new(null);

    /// <summary>
    /// A new context is built on each use so it always reflects the current CaseDir.
    /// </summary>
    private EngineRunContext Context => new(CaseDir, OpenFoamInstallProfile.UmfHam);

    /// <summary>hamFoam is an OpenFOAM 12 port that ships only in the container image, so the
    /// other engines are out.</summary>
    private static void RequireContainer(OpenFoamEngine engine)
    {
        if (engine != OpenFoamEngine.Containerized)
            throw new NotSupportedException(
                "hamFoam runs on the Containerized engine only (the OF12 port ships in " +
                "lanvevex/openfoam:12-umcf-ham — solvers/hamfoam).");
    }

    string IRunnableCase.RunMeshing(bool parallel, bool headless, int timeoutMinutes)
    {
        RequireContainer(Engine);
        var cmds = new List<string>(Docker.GetEnvPreamble(Context));
        cmds.AddRange(MeshingCommands());
        // The done line marks completion of the script; headless runs use it differently from
        // interactive ones.
        cmds.Add(ScriptConventions.DoneLine(Engine, "MESHING", headless));
        return headless
            ? Docker.RunHeadless(Context, cmds, timeoutMinutes, ScriptConventions.ScriptName(Engine, "Meshing"))
            : Docker.RunInteractive(Context, cmds, ScriptConventions.ScriptName(Engine, "Meshing"));
    }

    string IRunnableCase.RunSimulation(bool parallel, int directionIndex, bool headless, int timeoutMinutes)
    {
        RequireContainer(Engine);
        var cmds = new List<string>(Docker.GetEnvPreamble(Context));
        cmds.AddRange(SolveCommands());
        cmds.Add(ScriptConventions.DoneLine(Engine, "SIMULATION", headless));
        return headless
            ? Docker.RunHeadless(Context, cmds, timeoutMinutes, ScriptConventions.ScriptName(Engine, "Running"))
            : Docker.RunInteractive(Context, cmds, ScriptConventions.ScriptName(Engine, "Running"));
    }

    /// <summary>
    /// Always interactive: there is no headless path for the combined mesh-and-solve script.
    /// </summary>
    string IRunnableCase.RunMeshAndSimulate(bool parallel, int directionIndex, int timeoutMinutes)
    {
        RequireContainer(Engine);
        var cmds = new List<string>(Docker.GetEnvPreamble(Context));
        cmds.AddRange(RunCommands());
        cmds.Add(ScriptConventions.DoneLine(Engine, "MESH + SIMULATION", false));
        return Docker.RunInteractive(Context, cmds, ScriptConventions.ScriptName(Engine, "RunAll"));
    }

    bool IRunnableCase.IsEngineAvailable(out string reason)
    {
        if (Engine != OpenFoamEngine.Containerized)
        {
            reason = "hamFoam supports the Containerized engine only.";
            return false;
        }
        // With the Containerized engine the check falls to whether the container profile for
        // hamFoam is available.
        return ((IOpenFoamEngine)Docker).IsAvailable(OpenFoamInstallProfile.UmfHam, out reason);
    }

    string IRunnableCase.RunCheckMesh(string regionName, int timeoutMinutes)
    {
        RequireContainer(Engine);
        // checkMesh runs headless with no script name; the region name is not used because this
        // case has a single region.
        var cmds = new List<string>(Docker.GetEnvPreamble(Context)) { "checkMesh" };
        return Docker.RunHeadless(Context, cmds, timeoutMinutes, null);
    }

    // ------------------------------------------------------------------ benchmark constructors

    /// <summary>Hamstad 4 — a load-bearing layer with an interior finishing layer, under
    /// hourly stepped outside temperature, rain and inside vapour pressure.</summary>
    public static HamWallCase HamstadBenchmark4(string name, string workDir)
    {
        var o = new HamClimate(
            TemperatureK: 283.15, VapourPressure: 1150, HeatTransferCoeff: 25,
            VapourTransferCoeff: 2.0e-7, RainFlux: 0, Radiation: 0, RainTemperatureK: 283.15)
        {
            TemperatureSchedule = HamSchedule.Staircase(120, 3600.0, [
                (0, 283.15), (6, 271.15), (22, 283.15), (72, 323.15), (78, 283.15),
                (88, 323.15), (95, 283.15), (98, 323.15), (106, 283.15)]),
            RainFluxSchedule = HamSchedule.Staircase(120, 3600.0, [
                (0, 0.0), (49, 5e-4), (55, 0), (62, 7e-4), (66, 0), (84, 5e-4), (88, 0),
                (95, 8e-4), (98, 0), (106, 5e-4), (110, 0)]),
        };
        var i = new HamClimate(
            TemperatureK: 293.15, VapourPressure: 1085, HeatTransferCoeff: 8,
            VapourTransferCoeff: 3.0e-8, RainFlux: 0, Radiation: 0, RainTemperatureK: 283.15)
        {
            VapourPressureSchedule = HamSchedule.Staircase(120, 3600.0, [
                (0, 1085), (1, 1235), (2, 1385), (3, 1535), (4, 1685), (5, 1835), (6, 1985),
                (7, 2135), (8, 2285), (40, 2135), (41, 1985), (42, 1835), (43, 1685),
                (44, 1535), (45, 1385), (46, 1235), (47, 1085), (48, 935)]),
        };
        // 120 hours, written every hour.
        return new HamWallCase(name, workDir)
        {
            Outside = o, Inside = i,
            InitialTemperatureK = 293.15,
            InitialCapillaryPressure = -120738829.0,
            InitialMoistureContent = 161.005,
            InitialDeltaT = 0.1,
            EndTimeSeconds = 432000,
            WriteIntervalSeconds = 3600,
            Layers =
            {
                new HamLayer("loadBearing", "Hamstad4Brick", 0.1, 2005, 840, 0.5, 0.0045)
                    { Cells = 75, Grading = 100 },
                new HamLayer("finishing", "Hamstad4Plaster", 0.02, 790, 870, 0.2, 0.0045)
                    { Cells = 15, Grading = 50 },
            },
        };
    }

    /// <summary>Hamstad 5 — brick, mortar and insulation under the default constant
    /// climates.</summary>
    public static HamWallCase HamstadBenchmark5(string name, string workDir)
    {
        return new HamWallCase(name, workDir)
        {
            Layers =
            {
                new HamLayer("brick", "Hamstad5Brick", 0.365, 1600, 1000, 0.682, 0.0)
                    { Cells = 100, Grading = 50 },
                new HamLayer("mortar", "Hamstad5Mortar", 0.015, 230, 920, 0.6, 0.00056)
                    { Cells = 15, Grading = 20 },
                new HamLayer("insulation", "Hamstad5Insulation", 0.04, 212, 1000, 0.06, 0.00056)
                    { Cells = 30, Grading = 20 },
            },
        };
    }
}
