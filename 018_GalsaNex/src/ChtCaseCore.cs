/*
 * Builds an OpenFOAM multi-region conjugate heat transfer case directory from lists of solid,
 * cavity and exterior specs, and produces the shell commands that mesh and solve it. WriteCase is
 * the entry point: it validates the specs, purges output left by an earlier build, writes one STL
 * per region and the shared system dictionaries, then writes per-region dictionaries and initial
 * fields for solids and cavities. Meshing runs blockMesh over the bounding box of all meshed
 * regions, snappyHexMesh with one cellZone per region picked by its inside point, and then
 * splitMeshRegions. RegionNames (solids, then cavities) drives the solver, residual and probe
 * lists, while AllRegionNames adds the exteriors for meshing, name checks and purging. Every
 * engine-run and probe method rejects any engine other than Containerized before it builds a
 * script.
 */
using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>
/// Conjugate heat transfer: solids conduct, fluid cavities convect, and the two are
/// coupled across their interfaces by foamMultiRun. Exteriors are meshed as regions
/// but never solved; each gives the solved regions a temperature boundary condition.
///
/// <b>Engines.</b> Containerized only for now; WSL and blueCFD follow once the case
/// format is field-proven.
/// </summary>
public sealed class ChtCaseCore : IRunnableCase, IEngineConfiguredCase, IProbeTarget, IUserExtrasHost
{
    /// <summary>
    /// Passed to splitMeshRegions as -defaultRegionName in MeshingCommands, so ValidateSpecs
    /// rejects any region with this name, ignoring case, and HasUnassignedCells looks for a
    /// polyMesh under it.
    /// </summary>
    public const string UnassignedRegionName = "unassigned";

    public string Name { get; }
    public string WorkDir { get; }
    /// <summary>
    /// Every file the case writes or deletes lives under this folder, so renaming the case writes a
    /// fresh folder and leaves the old one untouched.
    /// </summary>
    public string CaseDir => Path.Combine(WorkDir, Name);

    public ChtCaseCore(string name, string workDir)
    {
        // The name is checked before it is stored because CaseDir combines it into a file-system
        // path.
        Util.ValidateIdentifier(name);
        Name = name; WorkDir = workDir;
    }

    // ------------------------------------------------------------------
    // Parameters
    // ------------------------------------------------------------------

    /// <summary>Solid volumes, one region each.</summary>
    public List<ChtSolidSpec> Solids { get; } = new();

    /// <summary>Fluid volumes, one region each — computer rooms, equipment bays,
    /// the interior of an enclosure.</summary>
    public List<ChtCavitySpec> Cavities { get; } = new();

    /// <summary>Surrounding envelopes, one region each. They are meshed but not
    /// solved; each gives the solved regions it touches its own temperature
    /// boundary condition — see <see cref="ChtExteriorSpec"/>.</summary>
    public List<ChtExteriorSpec> Exteriors { get; } = new();

    /// <summary>Optional conditions on the faces of the overall bounding box.</summary>
    public List<ChtBoundarySpec> Boundaries { get; } = new();

    /// <summary>
    /// Target edge length of the background block, in the geometry's own units (blockMeshDict uses
    /// convertToMeters 1). BlockMeshDict divides each box side by it: a 1.0 side at 0.05 gives 20
    /// cells.
    /// </summary>
    public double CellSize { get; init; } = 0.05;

    /// <summary>
    /// Written unchanged as "level (Far Near)" for every region surface in snappyHexMeshDict, so
    /// all regions share one refinement pair.
    /// </summary>
    public (int Far, int Near) Refinement { get; init; } = (1, 1);

    /// <summary>Uniform initial temperature of every region, K.</summary>
    public double InitialTemperatureK { get; init; } = 293.15;

    /// <summary>End time of the transient run, seconds. Not used when
    /// <see cref="SteadyState"/> is set.</summary>
    public double EndTimeSeconds { get; init; } = 10_000;

    /// <summary>
    /// When set, controlDict counts SteadyIterations with deltaT 1, the schemes switch to
    /// steadyState ddt and bounded convection, and relaxation factors are added to fvSolution.
    /// </summary>
    public bool SteadyState { get; init; }

    /// <summary>Pseudo-iterations for the steady run.</summary>
    public int SteadyIterations { get; init; } = 500;

    /// <summary>Parallel domains for the decomposed run (<c>numberOfSubdomains</c>).
    /// Meshing stays serial — decomposition starts at the solve.</summary>
    public int Cpus { get; init; } = 4;

    /// <summary>
    /// Zero or negative leaves the choice to EffectiveWriteInterval.
    /// </summary>
    public double WriteIntervalSeconds { get; init; }
    /// <summary>
    /// Switches cavities from laminar to kOmegaSST RAS, which adds the k, omega, nut and alphat
    /// fields, their convection schemes and wallDist.
    /// </summary>
    public bool TurbulentCavities { get; init; }

    /// <summary>
    /// User additions: extra meshing regions (STL, geometry and refinement entries) and function
    /// objects, all checked in ValidateSpecs.
    /// </summary>
    public UserCaseExtras Extras { get; } = new();

    /// <summary>
    /// Extras are offered only the solved regions; exteriors have no solver, so a function object
    /// scoped to one is rejected.
    /// </summary>
    public IReadOnlyList<string> ExtrasRegions => RegionNames;

    public string ExtrasLimitations => string.Empty;

    /// <summary>
    /// Every region shares the one case directory, so both lists hold just CaseDir.
    /// </summary>
    public IReadOnlyList<string> ExtrasRegionDirs => [CaseDir];

    public IReadOnlyList<string> ExtrasFunctionDirs => [CaseDir];

    /// <summary>The OpenFOAM backend this case runs under. Default
    /// <see cref="OpenFoamEngine.Containerized"/>.</summary>
    public OpenFoamEngine Engine { get; set; } = DefaultEngine;

    // ------------------------------------------------------------------
    // Derived
    // ------------------------------------------------------------------

    public IReadOnlyList<string> RegionNames =>
        Solids.Select(s => s.Name).Concat(Cavities.Select(c => c.Name)).ToList();

    /// <summary>Every region that gets a mesh — solids, cavities and exteriors.</summary>
    public IReadOnlyList<string> AllRegionNames =>
        RegionNames.Concat(Exteriors.Select(e => e.Name)).ToList();

    /// <summary>
    /// Axis-aligned box around every vertex of solids, cavities and exteriors; extras' meshes do
    /// not count. It is recomputed on each read. Example: a solid spanning x 0..1 inside an
    /// exterior spanning x -0.5..1.5 gives Min.X -0.5 and Max.X 1.5.
    /// </summary>
    public Aabb Domain
    {
        get
        {
            // Exteriors count toward the box.
            var v = Solids.Select(s => s.Geometry)
                .Concat(Cavities.Select(c => c.Geometry))
                .Concat(Exteriors.Select(e => e.Geometry))
                .SelectMany(g => g.Vertices).ToList();
            // Reached only when no spec contributes a vertex; WriteCase validates first, so a case
            // without solids and cavities fails there before this.
            if (v.Count == 0)
                throw new InvalidOperationException("The CHT case has no geometry — add at least one solid.");
            return new Aabb(
                new Vec3(v.Min(x => x[0]), v.Min(x => x[1]), v.Min(x => x[2])),
                new Vec3(v.Max(x => x[0]), v.Max(x => x[1]), v.Max(x => x[2])));
        }
    }

    /// <summary>
    /// An explicit interval wins. Steady runs write every tenth of the iteration count, using
    /// integer division and at least 1: 500 iterations give 50, 5 give 0 and so 1. Transient runs
    /// write every fifth of the end time, at least one second: 10000 s gives 2000 s.
    /// </summary>
    private double EffectiveWriteInterval => WriteIntervalSeconds > 0 ? WriteIntervalSeconds
        : SteadyState ? Math.Max(1, EffectiveIterations / 10)
        : Math.Max(1.0, EndTimeSeconds / 5);

    /// <summary>
    /// Clamps zero or negative SteadyIterations to 1, so the steady endTime is never below one
    /// step.
    /// </summary>
    private int EffectiveIterations => Math.Max(1, SteadyIterations);
    // ------------------------------------------------------------------
    // Case generation
    // ------------------------------------------------------------------

    private void ValidateSpecs()
    {
        // Exteriors alone would give foamMultiRun no regionSolvers and SnappyDict no solved region
        // for locationInMesh.
        if (Solids.Count == 0 && Cavities.Count == 0)
            throw new InvalidOperationException(
                "A CHT case needs at least one SOLVED region (a solid or a cavity). "
                + "Exteriors are meshed but never solved, so a case made only of them would compute nothing.");

        foreach (var e in Exteriors) e.Validate();

        // Checks across all three lists ignoring case, so "Wall" and "wall" collide; only the
        // first duplicate group found is reported.
        var dupes = AllRegionNames.GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (dupes != null) throw new InvalidOperationException(
            $"Region name '{dupes.Key}' is used more than once (names are case-insensitive: "
            + "they become folder names, and Windows folds case).");
        // Any spelling of the reserved name would merge a real region with splitMeshRegions'
        // leftover cells.
        var reserved = AllRegionNames.FirstOrDefault(n =>
            string.Equals(n, UnassignedRegionName, StringComparison.OrdinalIgnoreCase));
        if (reserved != null) throw new InvalidOperationException(
            $"'{reserved}' is reserved: splitMeshRegions parks unzoned cells there, which is "
            + "how the case reports geometry gaps.");

        // Extras region names are checked against every spec name plus the reserved one;
        // UserExtrasNames.Validate decides what counts as a clash.
        var taken = AllRegionNames.Concat([UnassignedRegionName]).ToArray();
        foreach (var r in Extras.Regions) UserExtrasNames.Validate(r.Name, taken);

        // A function object scoped to a region the case does not solve would abort
        // the OpenFOAM run at start-up, so it is rejected here.
        var validRegions = string.Join(", ", RegionNames);
        // Unscoped functions pass and are scoped later in ResidualFunctions. RegionNames.Contains
        // compares case-sensitively, so "wall" does not match a region named "Wall"; an exterior
        // name gets its own message because it is meshed but never constructed by the solver.
        foreach (var fn in Extras.Functions)
        {
            if (string.IsNullOrEmpty(fn.Region) || RegionNames.Contains(fn.Region)) continue;
            throw new InvalidOperationException(
                Exteriors.Any(e => string.Equals(e.Name, fn.Region, StringComparison.Ordinal))
                    ? $"Function object '{fn.Name}' is scoped to '{fn.Region}', which is an EXTERIOR: "
                      + "meshed, but never solved. OpenFOAM aborts at start-up on a function "
                      + $"object naming a region it did not construct. Scope it to a solved "
                      + $"region instead ({validRegions})."
                    : $"Function object '{fn.Name}' is scoped to '{fn.Region}', which is not a "
                      + $"region of this case. Valid regions: {validRegions}.");
        }

        // One condition per bounding-box face; the first face with two specs is reported.
        var face = Boundaries.GroupBy(b => b.Face).FirstOrDefault(g => g.Count() > 1);
        if (face != null) throw new InvalidOperationException(
            $"Face {ChtFaces.PatchName(face.Key)} has more than one boundary condition.");
        foreach (var b in Boundaries) b.Validate();
    }

    /// <summary>Removes state a previous build left behind: later time directories,
    /// processor directories, <c>postProcessing</c>, region directories and surfaces
    /// of regions this build no longer has, and the solved dictionaries of exteriors.</summary>
    private void PurgeStaleState()
    {
        // A first build has nothing to purge.
        if (!Directory.Exists(CaseDir)) return;
        // Extras region names are added so that their STL files and folders survive the purge.
        var owned = new HashSet<string>(AllRegionNames, StringComparer.OrdinalIgnoreCase);
        foreach (var r in Extras.Regions) owned.Add(r.Name);

        foreach (var dir in Directory.GetDirectories(CaseDir))
        {
            var name = Path.GetFileName(dir);
            // The && binds tighter than the ||. Removes top-level time folders above zero ("0.5",
            // "100"), processorN folders from decomposition and postProcessing; "0" parses as 0
            // and stays, and constant and system do not parse.
            if (double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out var t) && t > 0
                || name.StartsWith("processor", StringComparison.Ordinal)
                || name == "postProcessing")
                Directory.Delete(dir, true);
        }
        // Inside 0, constant and system, any subfolder that is neither triSurface nor an owned
        // region is removed. That covers a region dropped since the last build, constant/polyMesh
        // and constant/unassigned from an earlier split, so meshing must run again after
        // WriteCase.
        foreach (var root in new[] { "0", "constant", "system" })
        {
            var r = Path.Combine(CaseDir, root);
            if (!Directory.Exists(r)) continue;
            foreach (var d in Directory.GetDirectories(r))
            {
                var n = Path.GetFileName(d);
                if (n == "triSurface" || owned.Contains(n)) continue;
                Directory.Delete(d, true);
            }
        }

        // STLs are matched by base name ignoring case, so an owned region's .eMesh and .stl both
        // stay, while files of removed regions go.
        var tri = Path.Combine(CaseDir, "constant", "triSurface");
        if (Directory.Exists(tri))
            foreach (var f in Directory.GetFiles(tri))
            {
                var n = Path.GetFileNameWithoutExtension(f);
                if (!owned.Contains(n)) File.Delete(f);
            }

        // An exterior is never solved, so any solved dictionary it holds is stale.
        PurgeSolvedArtefactsOfExteriors();
    }

    /// <summary>Removes the SOLVED dictionaries of every exterior — an exterior is
    /// meshed and nothing else.</summary>
    private void PurgeSolvedArtefactsOfExteriors()
    {
        // For each exterior, its 0 and system folders are deleted whole; WriteCase never creates
        // them, so anything there came from another build.
        foreach (var e in Exteriors)
        {
            foreach (var root in new[] { "0", "system" })
            {
                var esurf = Path.Combine(CaseDir, root, e.Name);
                if (Directory.Exists(esurf)) Directory.Delete(esurf, true);
            }
            // Its constant/ directory keeps its subdirectories (the mesh); only the
            // loose files go.
            var constant = Path.Combine(CaseDir, "constant", e.Name);
            // Subfolders such as the polyMesh written by splitMeshRegions stay.
            if (Directory.Exists(constant))
                foreach (var f in Directory.GetFiles(constant)) File.Delete(f);
        }
    }

    /// <summary>
    /// Validation runs before the purge, so an invalid spec throws without touching the folder; the
    /// purge runs before writing, so files of dropped regions cannot linger.
    /// </summary>
    public void WriteCase()
    {
        ValidateSpecs();
        PurgeStaleState();
        var ci = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(CaseDir);
        foreach (var dir in new[] { "0", "constant", Path.Combine("constant", "triSurface"), "system" })
            Directory.CreateDirectory(Path.Combine(CaseDir, dir));
        // Per-region folders exist only for solved regions; constant/<exterior> appears only when
        // splitMeshRegions writes its mesh.
        foreach (var r in RegionNames)
        {
            Directory.CreateDirectory(Path.Combine(CaseDir, "0", r));
            Directory.CreateDirectory(Path.Combine(CaseDir, "constant", r));
            Directory.CreateDirectory(Path.Combine(CaseDir, "system", r));
        }

        // One STL per region.
        foreach (var s in Solids)
            MultiSolidStl.Write(Path.Combine(CaseDir, "constant", "triSurface", s.Name + ".stl"),
                new[] { (s.Name, s.Geometry) });
        // Each STL holds one solid named after its region, which is the name snappyHexMeshDict and
        // surfaceFeaturesDict use for the file.
        foreach (var c in Cavities)
            MultiSolidStl.Write(Path.Combine(CaseDir, "constant", "triSurface", c.Name + ".stl"),
                new[] { (c.Name, c.Geometry) });
        foreach (var e in Exteriors)
            MultiSolidStl.Write(Path.Combine(CaseDir, "constant", "triSurface", e.Name + ".stl"),
                new[] { (e.Name, e.Geometry) });
        // An extras region with no Mesh gets no STL here.
        foreach (var r in Extras.Regions)
            r.Mesh?.WriteASCIISTL(Path.Combine(CaseDir, "constant", "triSurface", r.Name + ".stl"));

        // W needs the folders created above, because File.WriteAllText does not create missing
        // directories.
        W("system/blockMeshDict", BlockMeshDict(ci));
        W("system/surfaceFeaturesDict", SurfaceFeaturesDict());
        W("system/snappyHexMeshDict", SnappyDict(ci));
        W("system/controlDict", ControlDict(ci),
            GalreDorCitations.Note(GalreDorCitations.ThermalBridging));
        // The top-level fvSolution carries only an empty PIMPLE block; each region's solvers live
        // under system/<region>.
        W("system/fvSolution", "FoamFile { format ascii; class dictionary; object fvSolution; }\nPIMPLE\n{\n}\n");
        // Cpus is clamped to at least 1; scotch needs no geometric split settings.
        W("system/decomposeParDict", string.Format(ci,
            "FoamFile {{ format ascii; class dictionary; object decomposeParDict; }}\nnumberOfSubdomains {0};\nmethod scotch;\n",
            Math.Max(1, Cpus)));
        // Only solved regions receive per-region dictionaries and fields; exteriors are left with
        // mesh only.
        foreach (var s in Solids) GenerateSolid(s, ci);
        foreach (var c in Cavities) GenerateCavity(c, ci);
    }

    /// <summary>
    /// Paths are written with forward slashes and converted to the platform separator; every file
    /// gets the GalreDorHeader prefix plus any notes.
    /// </summary>
    private void W(string rel, string content, params string[] notes) => File.WriteAllText(
        Path.Combine(CaseDir, rel.Replace('/', Path.DirectorySeparatorChar)),
        GalreDorHeader.Prepend(content, notes));

    private string BlockMeshDict(CultureInfo ci)
    {
        // The block covers every region.
        var b = Domain;
        // Rounds side length over CellSize and keeps at least one cell; CellSize is floored at
        // 1e-9 so zero cannot divide. Example: a 0.33 side at 0.05 gives 6.6, so 7 cells.
        int Cells(double len) => Math.Max(1, (int)Math.Round(len / Math.Max(1e-9, CellSize)));
        // The invariant culture keeps a dot as the decimal separator whatever the machine locale.
        string V(double x, double y, double z) =>
            string.Format(ci, "    ({0:G9} {1:G9} {2:G9})", x, y, z);
        void Patch(StringBuilder sb, string name, string face)
        {
            sb.AppendLine($"    {name}");
            sb.AppendLine("    {");
            sb.AppendLine("        type wall;");
            sb.AppendLine($"        faces ( {face} );");
            sb.AppendLine("    }");
        }
        var bd = new StringBuilder();
        bd.AppendLine("FoamFile { format ascii; class dictionary; object blockMeshDict; }");
        bd.AppendLine("convertToMeters 1;");
        bd.AppendLine("vertices");
        bd.AppendLine("(");
        // Vertices 0 to 3 run round the low-z face and 4 to 7 sit above them in the same order,
        // which hex (0 1 2 3 4 5 6 7) needs.
        bd.AppendLine(V(b.Min.X, b.Min.Y, b.Min.Z));
        bd.AppendLine(V(b.Max.X, b.Min.Y, b.Min.Z));
        bd.AppendLine(V(b.Max.X, b.Max.Y, b.Min.Z));
        bd.AppendLine(V(b.Min.X, b.Max.Y, b.Min.Z));
        bd.AppendLine(V(b.Min.X, b.Min.Y, b.Max.Z));
        bd.AppendLine(V(b.Max.X, b.Min.Y, b.Max.Z));
        bd.AppendLine(V(b.Max.X, b.Max.Y, b.Max.Z));
        bd.AppendLine(V(b.Min.X, b.Max.Y, b.Max.Z));
        bd.AppendLine(");");
        bd.AppendLine(string.Format(ci, "blocks ( hex (0 1 2 3 4 5 6 7) ({0} {1} {2}) simpleGrading (1 1 1) );",
            Cells(b.Size.X), Cells(b.Size.Y), Cells(b.Size.Z)));
        bd.AppendLine("boundary");
        bd.AppendLine("(");
        // Each face lists its four corner indices from the vertex list above; all six patches are
        // walls.
        Patch(bd, "minX", "(0 4 7 3)");
        Patch(bd, "maxX", "(1 2 6 5)");
        Patch(bd, "minY", "(0 1 5 4)");
        Patch(bd, "maxY", "(2 3 7 6)");
        Patch(bd, "minZ", "(0 3 2 1)");
        Patch(bd, "maxZ", "(4 5 6 7)");
        bd.AppendLine(");");
        return bd.ToString();
    }

    private string SurfaceFeaturesDict()
    {
        var sb = new StringBuilder();
        sb.Append("FoamFile { format ascii; class dictionary; object surfaceFeaturesDict; }\n");
        // Lists every meshed spec region, exteriors included and extras not; surfaceFeatures turns
        // each STL into the .eMesh that SnappyDict references by the same name.
        sb.Append($"surfaces ({string.Join(" ", AllRegionNames.Select(r => $"\"{r}.stl\""))});\n");
        sb.Append("includedAngle 150;\n");
        return sb.ToString();
    }

    private string SnappyDict(CultureInfo ci)
    {
        string V(Vec3 v) => string.Format(ci, "({0:G9} {1:G9} {2:G9})", v.X, v.Y, v.Z);
        // Ordered solids, cavities, then exteriors, matching AllRegionNames; the first entry also
        // sets locationInMesh.
        var regions = Solids.Select(s => (Name: s.Name, Point: s.InsidePoint))
            .Concat(Cavities.Select(c => (Name: c.Name, Point: c.InsidePoint)))
            .Concat(Exteriors.Select(e => (Name: e.Name, Point: e.InsidePoint))).ToList();
        var r1 = Refinement;

        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object snappyHexMeshDict; }");
        sb.AppendLine("castellatedMesh true;");
        sb.AppendLine("snap            true;");
        sb.AppendLine("addLayers       false;");
        sb.AppendLine("geometry");
        sb.AppendLine("{");
        // Each geometry entry is named after its region and points at the STL that WriteCase wrote
        // under that name.
        foreach (var (name, _) in regions)
        {
            sb.AppendLine($"    {name}");
            sb.AppendLine("    {");
            sb.AppendLine("        type triSurfaceMesh;");
            sb.AppendLine($"        file \"{name}.stl\";");
            sb.AppendLine("    }");
        }
        // Extras geometry text is inserted as supplied, only indented.
        foreach (var rr in Extras.Regions)
            sb.AppendLine(ControlDictFunctions.Indent(rr.GeometryText(), "    "));
        sb.AppendLine("}");
        sb.AppendLine("castellatedMeshControls");
        sb.AppendLine("{");
        sb.AppendLine("    maxLocalCells 1000000;");
        sb.AppendLine("    maxGlobalCells 8000000;");
        sb.AppendLine("    minRefinementCells 2;");
        sb.AppendLine("    nCellsBetweenLevels 2;");
        sb.AppendLine("    features (");
        foreach (var (name, _) in regions)
            sb.AppendLine($"        {{ file \"{name}.eMesh\"; level 1; }}");
        sb.AppendLine("    );");
        sb.AppendLine("    refinementSurfaces");
        sb.AppendLine("    {");
        foreach (var (name, point) in regions)
        {
            sb.AppendLine($"        {name}");
            sb.AppendLine("        {");
            sb.AppendLine($"            level ({r1.Far} {r1.Near});");
            // faceZone and cellZone share the region's name, so splitMeshRegions -cellZones
            // creates a region, and its constant folder, with exactly that name.
            sb.AppendLine($"            faceZone {name};");
            sb.AppendLine($"            cellZone {name};");
            // 'insidePoint' ties each cell zone to the region holding that point.
            sb.AppendLine("            mode insidePoint;");
            sb.AppendLine($"            insidePoint {V(point)};");
            sb.AppendLine("            patchInfo { type wall; }");
            sb.AppendLine("        }");
        }
        sb.AppendLine("    }");
        // An empty dictionary is written when there are no extras regions.
        if (Extras.Regions.Count == 0)
            sb.AppendLine("    refinementRegions {}");
        else
        {
            sb.AppendLine("    refinementRegions");
            sb.AppendLine("    {");
            foreach (var rr in Extras.Regions)
                sb.AppendLine(ControlDictFunctions.Indent(rr.RefinementRegionText(), "        "));
            sb.AppendLine("    }");
        }
        // The mesh is kept from the first region's inside point.
        sb.AppendLine($"    locationInMesh {V(regions[0].Point)};");
        sb.AppendLine("    allowFreeStandingZoneFaces false;");
        sb.AppendLine("    resolveFeatureAngle 30;");
        sb.AppendLine("}");
        sb.AppendLine("snapControls");
        sb.AppendLine("{");
        sb.AppendLine("    nSmoothPatch 3;");
        sb.AppendLine("    tolerance 2.0;");
        sb.AppendLine("    nSolveIter 30;");
        sb.AppendLine("    nRelaxIter 5;");
        sb.AppendLine("    nFeatureSnapIter 10;");
        sb.AppendLine("    implicitFeatureSnap false;");
        sb.AppendLine("    explicitFeatureSnap true;");
        sb.AppendLine("    multiRegionFeatureSnap true;");
        sb.AppendLine("}");
        // addLayers is false above, so these layer settings do not change the mesh in this build.
        sb.AppendLine("addLayersControls { relativeSizes true; layers { } expansionRatio 1.2; finalLayerThickness 0.4; minThickness 0.2; nGrow 0; featureAngle 60; nRelaxIter 3; nSmoothSurfaceNormals 1; nSmoothNormals 3; nSmoothThickness 10; maxFaceThicknessRatio 0.5; maxThicknessToMedialRatio 0.3; minMedianAxisAngle 90; nBufferCellsNoExtrude 0; nLayerIter 30; }");
        sb.AppendLine("meshQualityControls");
        sb.AppendLine("{");
        sb.AppendLine("    maxNonOrtho 65;");
        sb.AppendLine("    maxBoundarySkewness 20;");
        sb.AppendLine("    maxInternalSkewness 4;");
        sb.AppendLine("    maxConcave 80;");
        sb.AppendLine("    minVol 1e-13;");
        sb.AppendLine("    minTetQuality 1e-15;");
        sb.AppendLine("    minArea -1;");
        sb.AppendLine("    minTwist 0.02;");
        sb.AppendLine("    minDeterminant 0.001;");
        sb.AppendLine("    minFaceWeight 0.05;");
        sb.AppendLine("    minVolRatio 0.01;");
        sb.AppendLine("    minTriangleTwist -1;");
        sb.AppendLine("    nSmoothScale 4;");
        sb.AppendLine("    errorReduction 0.75;");
        sb.AppendLine("}");
        sb.AppendLine("mergeTolerance 1e-6;");
        return sb.ToString();
    }

    private string ControlDict(CultureInfo ci)
    {
        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object controlDict; }");
        // foamMultiRun runs every region listed in regionSolvers in one process.
        sb.AppendLine("application     foamMultiRun;");
        // foamMultiRun picks each region's solver module by name: 'solid' or 'fluid'.
        sb.AppendLine("regionSolvers");
        sb.AppendLine("{");
        // Solids first, then cavities; exteriors are left out, so foamMultiRun never constructs
        // them.
        foreach (var s in Solids)
            sb.AppendLine($"    {s.Name}    solid;");
        foreach (var c in Cavities)
            sb.AppendLine($"    {c.Name}    fluid;");
        sb.AppendLine("}");
        // latestTime resumes from the newest time folder; WriteCase deletes all positive time
        // folders, so a run right after a rebuild starts at 0.
        sb.AppendLine("startFrom       latestTime;");
        sb.AppendLine("startTime       0;");
        sb.AppendLine("stopAt          endTime;");
        if (SteadyState)
        {
            // With deltaT 1 the end time equals the iteration count, and timeStep write control
            // counts iterations: 500 iterations write every 50.
            sb.AppendLine(string.Format(ci, "endTime         {0};", EffectiveIterations));
            sb.AppendLine("deltaT          1;");
            sb.AppendLine("writeControl    timeStep;");
            sb.AppendLine(string.Format(ci, "writeInterval   {0:G9};", EffectiveWriteInterval));
        }
        else
        {
            // The run starts at deltaT 0.01 and adjustTimeStep then scales it within maxCo and
            // maxDi; output is written at run-time intervals.
            sb.AppendLine(string.Format(ci, "endTime         {0:G9};", EndTimeSeconds));
            sb.AppendLine("deltaT          0.01;");
            sb.AppendLine("writeControl    adjustableRunTime;");
            sb.AppendLine(string.Format(ci, "writeInterval   {0:G9};", EffectiveWriteInterval));
        }
        // purgeWrite 0 keeps every written time folder.
        sb.AppendLine("purgeWrite      0;");
        sb.AppendLine("writeFormat     ascii;");
        sb.AppendLine("writePrecision  8;");
        sb.AppendLine("timeFormat      general;");
        sb.AppendLine("timePrecision   8;");
        sb.AppendLine("runTimeModifiable yes;");
        if (!SteadyState)
        {
            // steadyState makes no real time and always runs deltaT 1, so an
            // adaptive control there has no effect.
            sb.AppendLine("adjustTimeStep  yes;");
            sb.AppendLine("maxCo           1.0;");
            sb.AppendLine("maxDi           10.0;");
        }
        sb.Append(ResidualFunctions());
        return sb.ToString();
    }

    private string ResidualFunctions()
    {
        var sb = new StringBuilder();
        sb.AppendLine("functions");
        sb.AppendLine("{");
        // Names each monitor residuals_<region>, one per solved region, so their postProcessing
        // output stays apart.
        foreach (var r in RegionNames)
        {
            // One residuals monitor per solved region; one field list serves both
            // solid and fluid regions.
            sb.AppendLine($"    residuals_{r}");
            sb.AppendLine("    {");
            sb.AppendLine("        type    residuals;");
            sb.AppendLine("        libs    (\"libutilityFunctionObjects.so\");");
            sb.AppendLine($"        region  {r};");
            sb.AppendLine("        fields  (e h T p p_rgh U k epsilon omega);");
            sb.AppendLine("        writeControl timeStep;");
            sb.AppendLine("        writeInterval 1;");
            sb.AppendLine("    }");
        }
        foreach (var f in Extras.Functions)
        {
            // WithRegion keeps a region the function already names; only an unscoped one is
            // scoped to the first solved region.
            var scoped = RegionNames.Count > 0 ? f.WithRegion(RegionNames[0]) : f;
            sb.AppendLine(ControlDictFunctions.Indent(scoped.BlockText(Extras.FunctionKey(f)), "    "));
        }
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary><c>steadyState</c> for the steady run, <c>Euler</c> otherwise.</summary>
    private string DdtScheme => SteadyState ? "steadyState" : "Euler";

    /// <summary>
    /// A solid solves only energy, so it gets schemes, solver settings, material properties and a
    /// temperature field.
    /// </summary>
    private void GenerateSolid(ChtSolidSpec s, CultureInfo ci)
    {
        W("system/" + s.Name + "/fvSchemes", SolidFvSchemes());
        W("system/" + s.Name + "/fvSolution", SolidFvSolution());
        W("constant/" + s.Name + "/physicalProperties", SolidPhysicalProperties(ci, s.Material));
        W("0/" + s.Name + "/T", TemperatureField(ci, s.Name));
    }

    /// <summary>
    /// Each cavity gets air properties, gravity, a reference pressure and initial U, p_rgh, p and
    /// T, plus turbulence fields when TurbulentCavities is set.
    /// </summary>
    private void GenerateCavity(ChtCavitySpec c, CultureInfo ci)
    {
        W("system/" + c.Name + "/fvSchemes", FluidFvSchemes());
        W("system/" + c.Name + "/fvSolution", FluidFvSolution());
        W("constant/" + c.Name + "/physicalProperties", AirPhysicalProperties());
        W("constant/" + c.Name + "/momentumTransport",
            TurbulentCavities
                ? "FoamFile { format ascii; class dictionary; object momentumTransport; }\nsimulationType  RAS;\nRAS\n{\n    model           kOmegaSST;\n    turbulence      on;\n    printCoeffs     on;\n}\n"
                : "FoamFile { format ascii; class dictionary; object momentumTransport; }\nsimulationType  laminar;\n");
        // Gravity points along negative z at 9.81, so geometry z must be vertical for buoyancy to
        // act the right way.
        W("constant/" + c.Name + "/g", "FoamFile { format ascii; class uniformDimensionedVectorField; object g; }\ndimensions [0 1 -2 0 0 0 0];\nvalue (0 0 -9.81);\n");
        W("constant/" + c.Name + "/pRef", "FoamFile { format ascii; class uniformDimensionedScalarField; object pRef; }\ndimensions [1 -1 -2 0 0 0 0];\nvalue 1e5;\n");
        W("0/" + c.Name + "/T", TemperatureField(ci, c.Name));
        // CavityField applies its one condition to every patch through ".*", so U is noSlip on
        // walls and interfaces alike.
        W("0/" + c.Name + "/U", CavityField("U", "volVectorField", "[0 1 -1 0 0 0 0]", "uniform (0 0 0)", "type noSlip;"));
        W("0/" + c.Name + "/p_rgh", CavityField("p_rgh", "volScalarField", "[1 -1 -2 0 0 0 0]", "uniform 1e5", "type fixedFluxPressure; value uniform 1e5;"));
        W("0/" + c.Name + "/p", CavityField("p", "volScalarField", "[1 -1 -2 0 0 0 0]", "uniform 1e5", "type calculated; value uniform 1e5;"));
        // The four turbulence fields use wall-function conditions on every patch, matching the
        // kOmegaSST model set above.
        if (TurbulentCavities)
        {
            W("0/" + c.Name + "/k", CavityField("k", "volScalarField", "[0 2 -2 0 0 0 0]", "uniform 3.75e-04", "type kqRWallFunction; value uniform 3.75e-04;"));
            W("0/" + c.Name + "/omega", CavityField("omega", "volScalarField", "[0 0 -1 0 0 0 0]", "uniform 0.12", "type omegaWallFunction; value uniform 0.12;"));
            W("0/" + c.Name + "/nut", CavityField("nut", "volScalarField", "[0 2 -1 0 0 0 0]", "uniform 0", "type nutUWallFunction; value uniform 0;"));
            W("0/" + c.Name + "/alphat", CavityField("alphat", "volScalarField", "[1 -1 -1 0 0 0 0]", "uniform 0", "type compressible::alphatWallFunction; Prt 0.85; value uniform 0;"));
        }
    }

    /// <summary>
    /// divSchemes is none because a solid's energy equation has no convection term.
    /// </summary>
    private string SolidFvSchemes() => "FoamFile { format ascii; class dictionary; object fvSchemes; }\n"
        + "ddtSchemes    { default " + DdtScheme + "; }\n"
        + "gradSchemes   { default Gauss linear; }\r\n"
        + "divSchemes    { default none; }\r\n"
        + "laplacianSchemes { default Gauss linear corrected; }\r\n"
        + "interpolationSchemes { default linear; }\r\n"
        + "snGradSchemes { default corrected; }\r\n";

    /// <summary>
    /// eFinal inherits e and sets relTol 0 for the final pass; steady runs add 0.7 under-relaxation
    /// to every equation.
    /// </summary>
    private string SolidFvSolution() => "FoamFile { format ascii; class dictionary; object fvSolution; }\r\n"
        + "solvers\r\n{\r\n"
        + "    e       { solver GAMG; smoother symGaussSeidel; tolerance 1e-6; relTol 0.1; maxIter 10; }\r\n"
        + "    eFinal  { $e; relTol 0; }\r\n"
        + "}\r\n"
        + "PIMPLE\r\n{\r\n    nNonOrthogonalCorrectors 0;\r\n}\r\n"
        + (SteadyState ? "relaxationFactors\n{\n    equations\n    {\n        \".*\"   0.7;\n    }\n}\n" : string.Empty);

    private string FluidFvSchemes()
    {
        // In steady runs every convection scheme gets the "bounded " prefix, so div(phi,U) reads
        // "bounded Gauss upwind".
        var st = SteadyState ? "bounded " : string.Empty;
        return "FoamFile { format ascii; class dictionary; object fvSchemes; }\n"
            + "ddtSchemes    { default " + DdtScheme + "; }\n"
            + "gradSchemes   { default Gauss linear; }\n"
            + "divSchemes\n{\n"
            + "    default         none;\n"
            + $"    div(phi,U)      {st}Gauss upwind;\n"
            + $"    div(phi,K)      {st}Gauss linear;\n"
            + $"    div(phi,h)      {st}Gauss upwind;\n"
            + (TurbulentCavities
                ? $"    div(phi,k)      {st}Gauss upwind;\n    div(phi,omega)  {st}Gauss upwind;\n"
                : string.Empty)
            + "    div(((rho*nuEff)*dev2(T(grad(U))))) Gauss linear;\n"
            + "}\n"
            + "laplacianSchemes { default Gauss linear corrected; }\r\n"
            + "interpolationSchemes { default linear; }\r\n"
            + "snGradSchemes { default corrected; }\r\n"
            + (TurbulentCavities ? "wallDist { method meshWave; }\n" : string.Empty);
    }

    /// <summary>
    /// Steady runs use one outer and one pressure corrector with p and p_rgh relaxed to 0.3 and U
    /// to 0.3; transient runs use two pressure correctors and no under-relaxation (factors of 1).
    /// </summary>
    private string FluidFvSolution() => "FoamFile { format ascii; class dictionary; object fvSolution; }\r\n"
        + "solvers\r\n{\r\n"
        + "    rho         { solver diagonal; }\r\n"
        + "    rhoFinal    { $rho; }\r\n"
        + "    p_rgh       { solver GAMG; smoother symGaussSeidel; tolerance 1e-7; relTol 0.01; }\r\n"
        + "    p_rghFinal  { $p_rgh; relTol 0; }\r\n"
        + "    \"(U|h|k|omega)\"      { solver PBiCGStab; preconditioner DILU; tolerance 1e-7; relTol 0.1; }\r\n"
        + "    \"(U|h|k|omega)Final\" { $U; relTol 0; }\r\n"
        + "}\r\n"
        + (SteadyState
            ? "PIMPLE\r\n{\r\n    momentumPredictor   yes;\r\n    nOuterCorrectors    1;\r\n    nCorrectors         1;\r\n    nNonOrthogonalCorrectors 0;\r\n}\r\nrelaxationFactors\r\n{\r\n    fields\r\n    {\r\n        p               0.3;\r\n        p_rgh           0.3;\r\n        rho             1;\r\n    }\r\n    equations\r\n    {\r\n        U               0.3;\r\n        \"(h|e|k|omega)\" 0.7;\r\n    }\r\n}\r\n"
            : "PIMPLE\r\n{\r\n    momentumPredictor   yes;\r\n    nCorrectors         2;\r\n    nNonOrthogonalCorrectors 0;\r\n}\r\nrelaxationFactors\r\n{\r\n    equations\r\n    {\r\n        h               1;\r\n        U               1;\r\n    }\r\n}\r\n");

    /// <summary>
    /// Format slots: {0} the material name, written into a comment line, then density, conductivity
    /// and specific heat; literal braces are doubled for string.Format.
    /// </summary>
    private static string SolidPhysicalProperties(CultureInfo ci, ChtMaterial m) =>
        // OpenFOAM 12 integrates a solid's energy as internal energy ONLY, so the
        // material's datasheet specific heat goes in as Cv unchanged.
        string.Format(ci,
            "FoamFile {{ format ascii; class dictionary; object physicalProperties; }}\r\n"
            + "thermoType\r\n"
            + "{{\r\n"
            + "    // OpenFOAM 12 integrates a solid's energy as internal energy ONLY (forSolids: eConst /\r\n"
            + "    // ePolynomial / ePower / eIcoTabulated under sensibleInternalEnergy; hConst is rejected at\r\n"
            + "    // start-up as \"Unknown thermo type\"). For a rigid solid e == h and Cv == Cp, so the\r\n"
            + "    // material's datasheet specific heat goes in as Cv unchanged. Enthalpy (h) is solved in\r\n"
            + "    // the cavity/air region.\r\n"
            + "    type            heSolidThermo;\r\n"
            + "    mixture         pureMixture;\r\n"
            + "    transport       constIsoSolid;\r\n"
            + "    thermo          eConst;\r\n"
            + "    equationOfState rhoConst;\r\n"
            + "    specie          specie;\r\n"
            + "    energy          sensibleInternalEnergy;\r\n"
            + "}}\r\n"
            + "mixture\r\n"
            + "{{\r\n"
            + "    // {0}\r\n"
            + "    specie          {{ molWeight 50; }} // inert for a solid\r\n"
            + "    equationOfState {{ rho {1:G9}; }}\r\n"
            + "    transport       {{ kappa {2:G9}; }}\r\n"
            + "    thermodynamics  {{ hf 0; Cv {3:G9}; }}\r\n"
            + "}}\r\n",
            m.Name, m.Density, m.Conductivity, m.SpecificHeat);

    /// <summary>
    /// Every cavity gets the same constant air properties: perfect gas with molar mass 28.96, Cp
    /// 1005, mu 1.8e-05 and Pr 0.7.
    /// </summary>
    private static string AirPhysicalProperties() =>
        "FoamFile { format ascii; class dictionary; object physicalProperties; }\r\n"
        + "thermoType\r\n"
        + "{\r\n"
        + "    type            heRhoThermo;\r\n"
        + "    mixture         pureMixture;\r\n"
        + "    transport       const;\r\n"
        + "    thermo          hConst;\r\n"
        + "    equationOfState perfectGas;\r\n"
        + "    specie          specie;\r\n"
        + "    energy          sensibleEnthalpy;\r\n"
        + "}\r\n"
        + "mixture\r\n"
        + "{\r\n"
        + "    specie          { molWeight 28.96; }\r\n"
        + "    thermodynamics  { Cp 1005; hf 0; }\r\n"
        + "    transport       { mu 1.8e-05; Pr 0.7; }\r\n"
        + "}\r\n";

    /// <summary>
    /// Shared by solids and cavities: uniform initial temperature, one entry per bounding-box face,
    /// one per interface and one per exterior, then a catch-all.
    /// </summary>
    private string TemperatureField(CultureInfo ci, string region)
    {
        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class volScalarField; object T; }");
        sb.AppendLine("dimensions      [0 0 0 1 0 0 0];");
        sb.AppendLine(string.Format(ci, "internalField   uniform {0:G9};", InitialTemperatureK));
        sb.AppendLine("boundaryField");
        sb.AppendLine("{");
        // Faces without a spec fall back to Adiabatic, which TemperatureBc writes as zeroGradient,
        // so the 293.15 and 10.0 there go unused.
        foreach (var face in Enum.GetValues<ChtFace>())
        {
            var spec = Boundaries.FirstOrDefault(b => b.Face == face)
                ?? new ChtBoundarySpec(face, ChtBoundaryKind.Adiabatic, 293.15, 10.0);
            sb.AppendLine($"    {ChtFaces.PatchName(face)}");
            sb.AppendLine("    {");
            sb.AppendLine("        " + TemperatureBc(ci, spec));
            sb.AppendLine("    }");
        }
        // One coupled interface patch per other solved region.
        foreach (var n in RegionNames.Where(n => n != region))
        {
            sb.AppendLine($"    {region}_to_{n}");
            sb.AppendLine("    {");
            sb.AppendLine("        type            coupledTemperature;");
            sb.AppendLine("        value           $internalField;");
            sb.AppendLine("    }");
        }
        // Exteriors sink heat but have no solver to return it, so each contributes
        // its OWN boundary condition to this region's temperature.
        foreach (var e in Exteriors)
        {
            sb.AppendLine($"    {region}_to_{e.Name}");
            sb.AppendLine("    {");
            sb.AppendLine("        " + TemperatureBc(ci, e.Kind, e.TemperatureK, e.HeatTransferCoefficient));
            sb.AppendLine("    }");
        }
        // The regex entry gives zeroGradient to any patch not named above; explicit names take
        // precedence over patterns.
        sb.AppendLine("    \".*\"");
        sb.AppendLine("    {");
        sb.AppendLine("        type            zeroGradient;");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        return sb.ToString();
    }

    private static string TemperatureBc(CultureInfo ci, ChtBoundarySpec spec) =>
        TemperatureBc(ci, spec.Kind, spec.TemperatureK, spec.HeatTransferCoefficient);

    /// <summary>
    /// Convective uses the ambient temperature Ta and coefficient h, with Ta as the starting face
    /// value; Adiabatic and any other kind fall to zeroGradient.
    /// </summary>
    private static string TemperatureBc(CultureInfo ci, ChtBoundaryKind kind, double temperatureK, double heatTransferCoefficient) => kind switch
    {
        ChtBoundaryKind.FixedTemperature => string.Format(ci,
            "type            fixedValue;\n        value           uniform {0:G9};", temperatureK),
        ChtBoundaryKind.Convective => string.Format(ci,
            "type            externalWallHeatFluxTemperature;\n        mode            coefficient;\n        Ta              uniform {0:G9};\n        h               uniform {1:G9};\n        value           uniform {0:G9};",
            temperatureK, heatTransferCoefficient),
        _ => "type            zeroGradient;",
    };

    /// <summary>
    /// The single ".*" entry gives every patch of the region the same condition.
    /// </summary>
    private static string CavityField(string obj, string cls, string dims, string internalV, string bc) =>
        $"FoamFile {{ format ascii; class {cls}; object {obj}; }}\n" +
        $"dimensions      {dims};\ninternalField   {internalV};\n" +
        "boundaryField\n{\n    \".*\" { " + bc + " }\n}\n";

    /// <summary>
    /// The order matters: blockMesh builds the background block, surfaceFeatures writes the .eMesh
    /// files snappyHexMesh reads, and splitMeshRegions cuts the zoned mesh into regions; -overwrite
    /// keeps the mesh in constant instead of new time folders.
    /// </summary>
    public IReadOnlyList<string> MeshingCommands()
    {
        var cmds = new List<string>
        {
            "blockMesh 2>&1 | tee log.blockMesh",
            "surfaceFeatures 2>&1 | tee log.surfaceFeatures",
            "snappyHexMesh -overwrite 2>&1 | tee log.snappyHexMesh",
            "splitMeshRegions -cellZones -defaultRegionName unassigned -overwrite 2>&1 | tee log.splitMeshRegions",
        };
        // Single-region case: if the mesh stayed at constant/polyMesh, move it to
        // constant/<region>/polyMesh where foamMultiRun looks for it.
        if (AllRegionNames.Count == 1)
        {
            // Runs only when exactly one region is meshed in total; the move is skipped when
            // constant/<region>/polyMesh already exists.
            var r = AllRegionNames[0];
            cmds.Add($"[ -d constant/{r}/polyMesh ] || " +
                $"(mkdir -p constant/{r} && mv constant/polyMesh constant/{r}/polyMesh)");
        }
        return cmds;
    }

    public IReadOnlyList<string> SolveCommands(bool parallel)
    {
        // The serial run needs no decomposition; tee keeps a log file for each command.
        if (!parallel) return ["foamMultiRun 2>&1 | tee log.foamMultiRun"];

        // decomposePar -force replaces old processor folders, and reconstructPar brings results
        // back to top-level time folders, which RunProbe checks for.
        return new[]
        {
            "decomposePar -allRegions -force 2>&1 | tee log.decomposePar",
            SimpleWindSteps.Mpi("mpirun", Math.Max(1, Cpus))
                + " foamMultiRun -parallel 2>&1 | tee log.foamMultiRun",
            "reconstructPar -allRegions 2>&1 | tee log.reconstructPar",
        };
    }

    /// <summary>The meshing commands followed by the solve commands.</summary>
    public IReadOnlyList<string> RunCommands(bool parallel = false) =>
        MeshingCommands().Concat(SolveCommands(parallel)).ToList();

    /// <summary>True when <c>splitMeshRegions</c> reported unzoned cells — a gap
    /// in the geometry that no region covers.</summary>
    public bool HasUnassignedCells() =>
        Directory.Exists(Path.Combine(CaseDir, "constant", UnassignedRegionName, "polyMesh"));

    /// <summary>
    /// Also the initial value of Engine.
    /// </summary>
    public static OpenFoamEngine DefaultEngine => OpenFoamEngine.Containerized;

    /// <summary>
    /// Any engine value other than WSL or BlueCFD maps to the container engine.
    /// </summary>
    private static IOpenFoamEngine GetEngine(OpenFoamEngine e) => e switch
    {
        OpenFoamEngine.WSL => Wsl,
        OpenFoamEngine.BlueCFD => BlueCfd,
        _ => Docker,
    };

    /// <summary>
    /// A new context is built on each read, always with the Umf install profile.
    /// </summary>
    private EngineRunContext Context => new(CaseDir, OpenFoamInstallProfile.Umf);

    private static void RequireContainer(OpenFoamEngine engine)
    {
        if (engine != OpenFoamEngine.Containerized)
            throw new NotSupportedException(
                "The CHT case runs on the Containerized engine only for now (Podman or Docker). "
                + "WSL and blueCFD follow once the case format is field-proven.");
    }

    /// <summary>
    /// The script is the engine's environment preamble, the meshing commands and a done line;
    /// headless runs use the timeout, interactive ones do not.
    /// </summary>
    string IRunnableCase.RunMeshing(bool parallel, bool headless, int timeoutMinutes)
    {
        var engineKind = Engine;
        RequireContainer(engineKind);
        var engine = GetEngine(engineKind);
        var cmds = new List<string>(engine.GetEnvPreamble(Context));
        cmds.AddRange(MeshingCommands());
        cmds.Add(ScriptConventions.DoneLine(engineKind, "MESHING", headless));
        return headless
            ? engine.RunHeadless(Context, cmds, timeoutMinutes, ScriptConventions.ScriptName(engineKind, "Meshing"))
            : engine.RunInteractive(Context, cmds, ScriptConventions.ScriptName(engineKind, "Meshing"));
    }

    /// <summary>
    /// Same script shape as meshing, with the serial or parallel solve commands in the middle.
    /// </summary>
    string IRunnableCase.RunSimulation(bool parallel, int directionIndex, bool headless, int timeoutMinutes)
    {
        var engineKind = Engine;
        RequireContainer(engineKind);
        var engine = GetEngine(engineKind);
        var cmds = new List<string>(engine.GetEnvPreamble(Context));
        cmds.AddRange(SolveCommands(parallel));
        cmds.Add(ScriptConventions.DoneLine(engineKind, "SIMULATION", headless));
        return headless
            ? engine.RunHeadless(Context, cmds, timeoutMinutes, ScriptConventions.ScriptName(engineKind, "Running"))
            : engine.RunInteractive(Context, cmds, ScriptConventions.ScriptName(engineKind, "Running"));
    }

    /// <summary>
    /// Meshing and solving run as one interactive script, so the done line always uses the
    /// non-headless form.
    /// </summary>
    string IRunnableCase.RunMeshAndSimulate(bool parallel, int directionIndex, int timeoutMinutes)
    {
        var engineKind = Engine;
        RequireContainer(engineKind);
        var engine = GetEngine(engineKind);
        var cmds = new List<string>(engine.GetEnvPreamble(Context));
        cmds.AddRange(RunCommands(parallel));
        cmds.Add(ScriptConventions.DoneLine(engineKind, "MESH + SIMULATION", false));
        return engine.RunInteractive(Context, cmds, ScriptConventions.ScriptName(engineKind, "RunAll"));
    }

    /// <summary>
    /// reason is set on both paths, here with a fixed message and otherwise by the engine's own
    /// check.
    /// </summary>
    bool IRunnableCase.IsEngineAvailable(out string reason)
    {
        if (Engine != OpenFoamEngine.Containerized)
        {
            reason = "The CHT case supports the Containerized engine only for now.";
            return false;
        }
        return GetEngine(Engine).IsAvailable(OpenFoamInstallProfile.Umf, out reason);
    }

    /// <summary>checkMesh over one region, or over all regions when none is named.</summary>
    string IRunnableCase.RunCheckMesh(string regionName, int timeoutMinutes)
    {
        // Throws before any command is built when the engine is not Containerized.
        RequireContainer(Engine);
        var engine = GetEngine(Engine);
        var cmds = new List<string>(engine.GetEnvPreamble(Context))
        {
            string.IsNullOrEmpty(regionName) ? "checkMesh -allRegions" : "checkMesh -region " + regionName,
        };
        return engine.RunHeadless(Context, cmds, timeoutMinutes, null);
    }

    // ----- IProbeTarget -----

    /// <summary>One entry: all regions live in ONE case directory, distinguished
    /// by the region argument of the postProcess call.</summary>
    public IReadOnlyList<string> CaseDirs => [CaseDir];

    public IReadOnlyList<string> SubResultLabels => [Name];

    /// <summary>Solved regions. Exteriors are meshed but carry no solved field,
    /// so they are not offered for probing.</summary>
    public IReadOnlyList<string> AvailableRegions => RegionNames;

    public string RunProbe(string caseDir, string region, string probeName,
        IReadOnlyList<double[]> points, IReadOnlyList<string> fields,
        InterpolationScheme scheme, string time)
    {
        // The probe name and field names are checked before they go into files and commands.
        Util.ValidateIdentifier(probeName);
        foreach (var f in fields) Util.ValidateIdentifier(f);

        // A processor0 folder marks a decomposed case; any top-level time folder above zero marks
        // reconstructed results.
        var decomposed = Directory.Exists(Path.Combine(caseDir, "processor0"));
        var reconstructed = Directory.GetDirectories(caseDir)
            .Select(Path.GetFileName)
            .Any(n => double.TryParse(n, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var t) && t > 0);
        if (decomposed && !reconstructed)
            throw new InvalidOperationException(
                "The case is decomposed and not yet reconstructed — probing now would silently "
                + "sample the initial field. Wait for the parallel solve to finish (it reconstructs "
                + "automatically), then probe again.");

        // The probe function object is written into the case before postProcess runs, since the
        // command refers to it by name.
        ProbeFunctionObject.Write(caseDir, probeName, fields, points, scheme);

        var engine = GetEngine(Engine);
        // Throws for a non-container engine before any command is built.
        RequireContainer(Engine);
        var cmds = new List<string>(engine.GetEnvPreamble(Context))
        {
            ProbeFunctionObject.PostProcessCommand(probeName, region, "postProcess", time),
        };
        cmds.Add(ScriptConventions.DoneLine(Engine, "PROBING", headless: false));
        return engine.RunInteractive(Context, cmds, ScriptConventions.ScriptName(Engine, "Probe_" + probeName));
    }

    /// <summary>
    /// Static engine instances shared by every case; GetEngine picks one by kind.
    /// </summary>
    private static readonly BlueCfdEngine BlueCfd = new(null, null);
    private static readonly WslEngine Wsl = new(null);
    private static readonly ContainerEngine Docker = new(null);
}
