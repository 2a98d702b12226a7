/*
 * Writes an OpenFOAM case folder for CO2 transport around a manikin in a box-shaped room, and
 * builds the shell command lists that mesh and solve it through a platform-selected engine.
 * WriteCase must run first: it creates the folder tree, writes one multi-solid STL (manikin body,
 * mouth and a vent box), and then writes the system, constant and 0 dictionaries that the meshing
 * and solve commands read. The mouth's velocity and CO2 values come from EffectiveBreathing, which
 * uses the occupant when one is set and otherwise the case's own breathing parameters. Ppm values
 * become mass fractions using the same molar weights that the thermophysical dictionary declares.
 * Probe points and user extras add function objects and refinement regions to the generated
 * dictionaries.
 */
using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>A manikin in a room with a square wall ventilation opening: a species transport (CO2)
/// problem, meshed with <b>snappyHexMesh</b>. The manikin is a multi-region STL (body and mouth).
/// The <see cref="Occupant"/> selects the breathing boundary: null gives the default source built
/// from the case's breathing parameters; an occupant selects its breathing draw
/// (<see cref="Respiration"/>).</summary>
public sealed class IndoorSpeciesCase : IRunnableCase, IEngineConfiguredCase, IProbeTarget, IUserExtrasHost
{
    /// <summary>
    /// The constructor validates this value, and it is used both as the case folder name and as the
    /// single result label.
    /// </summary>
    public string Name { get; }
    public string WorkDir { get; }
    /// <summary>
    /// Recomputed on every access. All written files, and every engine run context, resolve under
    /// this folder.
    /// </summary>
    public string CaseDir => Path.Combine(WorkDir, Name);

    /// <summary>The occupant occupying the manikin. Null (the default) keeps the breathing source
    /// built from the case's own parameters; an occupant selects its breathing draw.</summary>
    public BreathingOccupant? Occupant
    {
        get;
        init;
    }

    /// <summary>The breathing boundary in force: derived from the occupant if one is set, otherwise
    /// the fallback carried on the case (breath rate and CO2 concentration).</summary>
    public BreathingBoundary EffectiveBreathing => Occupant is { } occ
        ? Respiration.ForOccupant(occ, Manikin.MouthSize * Manikin.MouthSize)
        : new BreathingBoundary(ExhaleCo2Ppm, BreathVelocityAmplitude, Respiration.TidalVolumeLitres(BreathVelocityAmplitude * Manikin.MouthSize * Manikin.MouthSize * 60000.0 / Math.PI, BreathsPerMinute), BreathsPerMinute / 60.0);

    /// <summary>
    /// No named regions are offered for user extras, and both region and function extras target the
    /// case folder itself.
    /// </summary>
    public IReadOnlyList<string> ExtrasRegions => Array.Empty<string>();
    public string ExtrasLimitations => string.Empty;
    public IReadOnlyList<string> ExtrasRegionDirs => new[] { CaseDir };
    public IReadOnlyList<string> ExtrasFunctionDirs => new[] { CaseDir };

    /// <summary>
    /// Returns an empty string when there are no extra regions. Otherwise it returns each region's
    /// geometry entry indented four spaces, joined with newlines and led by one newline, so the
    /// text lands after mouthZone's closing brace inside the snappyHexMeshDict geometry block.
    /// </summary>
    private string UserGeometryText() => Extras.Regions.Count == 0 ? "" : "\n" + string.Join("\n", Extras.Regions.Select(r => ControlDictFunctions.Indent(r.GeometryText(), "    ")));
    /// <summary>
    /// Works like UserGeometryText, but for the refinementRegions block, at the eight-space depth
    /// used there.
    /// </summary>
    private string UserRegionsText() => Extras.Regions.Count == 0 ? "" : "\n" + string.Join("\n", Extras.Regions.Select(r => ControlDictFunctions.Indent(r.RefinementRegionText(), "        ")));

    // Geometry.
    public Aabb Room { get; init; } = new(new Vec3(0, 0, 0), new Vec3(3.0, 3.0, 2.4));
    /// <summary>
    /// Target edge length of the background blockMesh cells. Cells divides each room dimension by
    /// it.
    /// </summary>
    public double CellSize { get; init; } = 0.1;
    public ManikinLod0 Manikin { get; init; } = new();
    /// <summary>
    /// With the default room, x = 3.0 equals Room.Max.X, so VentSolid places the default vent on
    /// the x-max wall.
    /// </summary>
    public Vec3 VentCentre { get; init; } = new(3.0, 1.5, 2.2);   // centre of the square vent opening
    public double VentSize { get; init; } = 0.3;          // side of the square vent opening
    /// <summary>
    /// RefinementLevels writes each tuple as "(Level NLayers)" into the surface's level pair in
    /// snappyHexMeshDict. For the mouth, NLayers is also the refinement level used inside
    /// mouthZone. Layer addition itself is switched off.
    /// </summary>
    public (int Level, int NLayers) BodyRefinement { get; init; } = (1, 2);
    public (int Level, int NLayers) MouthRefinement { get; init; } = (4, 4);
    public (int Level, int NLayers) VentRefinement { get; init; } = (1, 2);

    // Composition / timing.
    public double BreathsPerMinute { get; init; } = 12;
    /// <summary>
    /// Used only by the fallback breathing source, when Occupant is null.
    /// </summary>
    public double BreathVelocityAmplitude { get; init; } = 1.0;
    /// <summary>
    /// Fixed temperature written on the mouth patch, whether or not an occupant is set.
    /// </summary>
    public double ExhaleTemperatureK { get; init; } = 307.15;
    /// <summary>
    /// Used only by the fallback source. With an occupant, the exhaled concentration comes from the
    /// occupant-derived boundary instead.
    /// </summary>
    public double ExhaleCo2Ppm { get; init; } = 40000;   // exhaled CO2 at the mouth; ~4% ≈ 40000 ppm
    public double AmbientTemperatureK { get; init; } = 293.15;
    public double AmbientCo2Ppm { get; init; } = 400;    // ambient CO2; ~400 ppm is realistic
    /// <summary>
    /// Applied only to the walls patch in 0/T.
    /// </summary>
    public double WallTemperatureK { get; init; } = 293.15;
    /// <summary>
    /// Written to controlDict as endTime. The solver's step starts at 0.01 s and then adapts.
    /// </summary>
    public double EndTimeSeconds { get; init; } = 10;
    public double WriteIntervalSeconds { get; init; } = 2;
    /// <summary>
    /// A non-empty list adds a probes function to controlDict that samples CO2 and T at each point.
    /// </summary>
    public List<Vec3> ProbePoints
    {
        get;
    } = new();
    public UserCaseExtras Extras
    {
        get;
    } = new();

    // BlueCFD on Windows, otherwise the container.
    public OpenFoamEngine Engine { get; set; } = DefaultEngine;

    /// <summary>
    /// The name is checked before it is stored because it becomes a folder name under workDir.
    /// workDir itself is not checked.
    /// </summary>
    public IndoorSpeciesCase(string name, string workDir)
    {
        Util.ValidateIdentifier(name);
        Name = name;
        WorkDir = workDir;
    }

    /// <summary>
    /// These match the molWeight entries written in PhysicalProperties, so converted boundary
    /// values agree with the solver's own mixture.
    /// </summary>
    private const double Co2MolWeight = 44.01, AirMolWeight = 28.96;

    /// <summary>
    /// Converts a CO2 mole fraction in ppm to a mass fraction by weighting with molar masses.
    /// Example: 400 ppm gives x = 4e-4, so y = 0.017604 / (0.017604 + 0.9996·28.96) ≈ 6.08e-4. For
    /// 40000 ppm, y = 1.7604 / 29.562 ≈ 0.0596.
    /// </summary>
    public static double PpmToMassFraction(double ppm)
    {
        // Converts ppm to a mole fraction.
        double x = ppm * 1e-6;
        return x * Co2MolWeight / (x * Co2MolWeight + (1 - x) * AirMolWeight);
    }

    public static double MassFractionToPpm(double y)
    {
        // Inverse of PpmToMassFraction: it divides each mass fraction by its molar weight to get
        // relative moles, then takes the CO2 share and scales it by 1e6.
        return y / Co2MolWeight / (y / Co2MolWeight + (1 - y) / AirMolWeight) * 1e6;
    }

    /// <summary>
    /// Every later file write assumes these folders exist, so they are created first.
    /// CreateDirectory does nothing for folders that already exist, and File.WriteAllText replaces
    /// earlier files, so rerunning rewrites the case in place.
    /// </summary>
    public void WriteCase()
    {
        var ci = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(CaseDir);
        foreach (var d in new[] { "0", "constant", Path.Combine("constant", "triSurface"), "system" })
        {
            Directory.CreateDirectory(Path.Combine(CaseDir, d));
        }

        // The solid names body, mouth and vent must match the region names in snappyHexMeshDict
        // and the patch names used in every 0/ field.
        var solids = new List<(string, STLMesh)>(Manikin.Solids("body", "mouth"));
        solids.Add(("vent", VentSolid()));
        // surfaceFeatures reads this file (producing indoor.eMesh) and snappyHexMesh reads it too,
        // so the file name is tied to those dictionaries.
        MultiSolidStl.Write(Path.Combine(CaseDir, "constant", "triSurface", "indoor.stl"), solids);
        // Extra regions with no mesh are skipped here; only their dictionary text is added.
        foreach (var r in Extras.Regions)
        {
            r.Mesh?.WriteASCIISTL(Path.Combine(CaseDir, "constant", "triSurface", r.Name + ".stl"));
        }

        W("system/blockMeshDict", BlockMeshDict(ci));
        W("system/surfaceFeaturesDict", SurfaceFeaturesDict());
        W("system/snappyHexMeshDict", SnappyDict(ci));
        W("system/controlDict", ControlDict(ci));
        W("system/fvSchemes", FvSchemes());
        W("system/fvSolution", FvSolution());
        W("constant/physicalProperties", PhysicalProperties());
        // The k-epsilon RAS model selected here is why 0/k, 0/epsilon, 0/nut and 0/alphat are
        // written below.
        W("constant/momentumTransport", "FoamFile { format ascii; class dictionary; object momentumTransport; }\nsimulationType  RAS;\nRAS { model kEpsilon; turbulence on; printCoeffs off; }\n");
        // Gravity along −z, which the p_rgh formulation relies on.
        W("constant/g", "FoamFile { format ascii; class uniformDimensionedVectorField; object g; }\ndimensions [0 1 -2 0 0 0 0];\nvalue (0 0 -9.81);\n");
        WriteFields(ci);
    }

    /// <summary>
    /// Turns the slash-separated relative path into a platform path and prefixes the content with
    /// the GalreDorHeader text. The target folder must already exist.
    /// </summary>
    private void W(string rel, string content)
    {
        File.WriteAllText(Path.Combine(CaseDir, rel.Replace('/', Path.DirectorySeparatorChar)), GalreDorHeader.Prepend(content));
    }

    private STLMesh VentSolid()
    {
        // Square opening of VentSize side on the nearest side wall, normal along ±x or ±y.
        double h = VentSize / 2.0;
        // Only the four side walls are considered. Height never decides the wall, so the vent is
        // never placed on the floor or ceiling.
        var c = VentCentre;
        // pick the wall (x-min, x-max, y-min, y-max) the vent centre is closest to
        double dxMin = Math.Abs(c.X - Room.Min.X), dxMax = Math.Abs(Room.Max.X - c.X);
        double dyMin = Math.Abs(c.Y - Room.Min.Y), dyMax = Math.Abs(Room.Max.Y - c.Y);
        // m is the smallest of the four wall distances. Ties are resolved in the order x-max,
        // x-min, y-max, then y-min.
        double m = Math.Min(Math.Min(dxMin, dxMax), Math.Min(dyMin, dyMax));
        Vec3 lo, hi;
        // Default case: centre (3.0, 1.5, 2.2) in a 3 × 3 room gives dxMax = 0. The box spans x
        // 2.98 to 3.02, y 1.35 to 1.65 and z 2.05 to 2.35 for a side of 0.3.
        if (m == dxMax)
        {
            lo = new Vec3(Room.Max.X - 0.02, c.Y - h, c.Z - h);
            hi = new Vec3(Room.Max.X + 0.02, c.Y + h, c.Z + h);
        }
        else if (m == dxMin)
        {
            lo = new Vec3(Room.Min.X - 0.02, c.Y - h, c.Z - h);
            hi = new Vec3(Room.Min.X + 0.02, c.Y + h, c.Z + h);
        }
        else if (m == dyMax)
        {
            lo = new Vec3(c.X - h, Room.Max.Y - 0.02, c.Z - h);
            hi = new Vec3(c.X + h, Room.Max.Y + 0.02, c.Z + h);
        }
        else
        {
            lo = new Vec3(c.X - h, Room.Min.Y - 0.02, c.Z - h);
            hi = new Vec3(c.X + h, Room.Min.Y + 0.02, c.Z + h);
        }
        // The box extends 0.02 m to each side of the wall plane, so it straddles the boundary
        // instead of lying exactly on it.
        return MeshPrimitives.Box(new Aabb(lo, hi));
    }

    /// <summary>
    /// Builds one hex block covering the whole room. Vertices 0 to 3 run around the bottom face and
    /// 4 to 7 around the top face in the same order, which the face lists below depend on.
    /// </summary>
    private string BlockMeshDict(CultureInfo ci)
    {
        // G9 with invariant culture keeps a dot as the decimal separator and enough digits for the
        // coordinates.
        static string V(double x, double y, double z) => string.Format(CultureInfo.InvariantCulture, "    ({0:G9} {1:G9} {2:G9})", x, y, z);
        // With the defaults (3 × 3 × 2.4 room, cell size 0.1) this gives 30 × 30 × 24 cells.
        int nx = Cells(Room.Size.X), ny = Cells(Room.Size.Y), nz = Cells(Room.Size.Z);

        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object blockMeshDict; }");
        sb.AppendLine("convertToMeters 1;");
        sb.AppendLine("vertices");
        sb.AppendLine("(");
        sb.AppendLine(V(Room.Min.X, Room.Min.Y, Room.Min.Z));
        sb.AppendLine(V(Room.Max.X, Room.Min.Y, Room.Min.Z));
        sb.AppendLine(V(Room.Max.X, Room.Max.Y, Room.Min.Z));
        sb.AppendLine(V(Room.Min.X, Room.Max.Y, Room.Min.Z));
        sb.AppendLine(V(Room.Min.X, Room.Min.Y, Room.Max.Z));
        sb.AppendLine(V(Room.Max.X, Room.Min.Y, Room.Max.Z));
        sb.AppendLine(V(Room.Max.X, Room.Max.Y, Room.Max.Z));
        sb.AppendLine(V(Room.Min.X, Room.Max.Y, Room.Max.Z));
        sb.AppendLine(");");
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "blocks ( hex (0 1 2 3 4 5 6 7) ({0} {1} {2}) simpleGrading (1 1 1) );", nx, ny, nz));
        sb.AppendLine("boundary");
        sb.AppendLine("(");
        sb.AppendLine("    walls");
        sb.AppendLine("    {");
        sb.AppendLine("        type wall;");
        // All six faces form one patch, walls, which matches the walls entry in every 0/ field.
        // The body, mouth and vent patches come later from snappyHexMesh.
        sb.AppendLine("        faces ( (0 3 2 1) (4 5 6 7) (0 1 5 4) (2 3 7 6) (0 4 7 3) (1 2 6 5) );");
        sb.AppendLine("    }");
        sb.AppendLine(");");
        return sb.ToString();
    }

    /// <summary>
    /// Rounds length / CellSize and never returns fewer than 4 cells. The 1e-6 floor avoids
    /// dividing by zero or by a negative size. Example: with CellSize 1.0, a 2.4 m side rounds to 2
    /// and is raised to 4.
    /// </summary>
    private int Cells(double length)
    {
        return Math.Max(4, (int)Math.Round(length / Math.Max(1e-6, CellSize)));
    }

    private string SurfaceFeaturesDict()
    {
        // The indoor.eMesh output of this step is what the features entry in snappyHexMeshDict
        // reads.
        return "FoamFile { format ascii; class dictionary; object surfaceFeaturesDict; }\nsurfaces (\"indoor.stl\");\nincludedAngle 150;\n";
    }

    private string SnappyDict(CultureInfo ci)
    {
        static string V(Vec3 v) => string.Format(CultureInfo.InvariantCulture, "({0:G9} {1:G9} {2:G9})", v.X, v.Y, v.Z);
        // This point must lie in the fluid, outside the manikin, because snappyHexMesh keeps the
        // mesh region that contains it.
        var loc = LocationInMesh();
        var c = Manikin.MouthCentre;
        double m = Manikin.MouthSize;
        // mouthZone is a cube of side 8·MouthSize centred on the mouth. Every cell inside it is
        // refined to MouthRefinement.NLayers. With mode inside, the 1e15 distance has no effect.
        var mouthLo = new Vec3(c.X - 4 * m, c.Y - 4 * m, c.Z - 4 * m);
        var mouthHi = new Vec3(c.X + 4 * m, c.Y + 4 * m, c.Z + 4 * m);

        // Braces are doubled because this is an interpolated verbatim string. The mouth and vent
        // regions become plain patches and the body becomes a wall. addLayers is false, so
        // addLayersControls is present but not acted on.
        return $@"FoamFile {{ format ascii; class dictionary; object snappyHexMeshDict; }}
castellatedMesh true;
snap            true;
addLayers       false;
geometry
{{
    // OF12 foundation style: block name is the surface name, file names the STL.
    // (The old ""indoor.stl {{ ... name indoor; }}"" form fails: keyword file is undefined.)
    indoor
    {{
        type triSurfaceMesh;
        file ""indoor.stl"";
        regions
        {{
            body  {{ name body; }}
            mouth {{ name mouth; }}
            vent  {{ name vent; }}
        }}
    }}
    mouthZone
    {{
        type searchableBox;
        min {V(mouthLo)};
        max {V(mouthHi)};
    }}{UserGeometryText()}
}}
castellatedMeshControls
{{
    maxLocalCells 1000000;
    maxGlobalCells 8000000;
    minRefinementCells 2;
    nCellsBetweenLevels 2;
    features ( {{ file ""indoor.eMesh""; level 1; }} );
    refinementSurfaces
    {{
        indoor
        {{
            level (1 1);
            regions
            {{
                body  {{ level {RefinementLevels(BodyRefinement)}; patchInfo {{ type wall; }} }}
                mouth {{ level {RefinementLevels(MouthRefinement)}; patchInfo {{ type patch; }} }}
                vent  {{ level {RefinementLevels(VentRefinement)}; patchInfo {{ type patch; }} }}
            }}
        }}
    }}
    refinementRegions
    {{
        mouthZone {{ mode inside; levels ((1e15 {MouthRefinement.NLayers})); }}{UserRegionsText()}
    }}
    locationInMesh {string.Format(CultureInfo.InvariantCulture, "({0:G9} {1:G9} {2:G9})", loc.X, loc.Y, loc.Z)};
    allowFreeStandingZoneFaces true;
    resolveFeatureAngle 30;
}}
snapControls
{{
    nSmoothPatch 3;
    tolerance 2.0;
    nSolveIter 30;
    nRelaxIter 5;
    nFeatureSnapIter 10;
    implicitFeatureSnap false;
    explicitFeatureSnap true;
    multiRegionFeatureSnap false;
}}
addLayersControls {{ relativeSizes true; layers {{ }} expansionRatio 1.2; finalLayerThickness 0.4; minThickness 0.2; nGrow 0; featureAngle 60; nRelaxIter 3; nSmoothSurfaceNormals 1; nSmoothNormals 3; nSmoothThickness 10; maxFaceThicknessRatio 0.5; maxThicknessToMedialRatio 0.3; minMedianAxisAngle 90; nBufferCellsNoExtrude 0; nLayerIter 30; }}
meshQualityControls
{{
    maxNonOrtho 65;
    maxBoundarySkewness 20;
    maxInternalSkewness 4;
    maxConcave 80;
    minVol 1e-13;
    minTetQuality 1e-15;
    minArea -1;
    minTwist 0.02;
    minDeterminant 0.001;
    minFaceWeight 0.05;
    minVolRatio 0.01;
    minTriangleTwist -1;
    nSmoothScale 4;
    errorReduction 0.75;
}}
mergeTolerance 1e-6;
";
    }

    /// <summary>
    /// For each horizontal axis, it picks whichever room bound is farther from the manikin (the max
    /// bound on a tie) and takes the midpoint. Example: manikin x = 1.0 in 0 to 3 picks 3.0, giving
    /// x = 2.0. In a 2.4 m room, z = 1.44.
    /// </summary>
    private Vec3 LocationInMesh()
    {
        // A point halfway between the manikin and the farther wall corner, at 60% of the room height.
        double cx = Manikin.Position.X;
        double dx = Math.Abs(cx - Room.Min.X) > Math.Abs(Room.Max.X - Manikin.Position.X) ? Room.Min.X : Room.Max.X;
        double cy = Manikin.Position.Y;
        double dy = Math.Abs(cy - Room.Min.Y) > Math.Abs(Room.Max.Y - Manikin.Position.Y) ? Room.Min.Y : Room.Max.Y;
        var away = new Vec3(dx, dy, 0);
        double x = (Manikin.Position.X + away.X) / 2.0;
        double y = (Manikin.Position.Y + away.Y) / 2.0;
        double z = Room.Min.Z + 0.6 * Room.Size.Z;
        return new Vec3(x, y, z);
    }

    /// <summary>
    /// Runs foamRun with the multicomponentFluid module. The step starts at 0.01 s and is adjusted
    /// to keep the Courant number at or below 2, with a cap of 0.1 s.
    /// </summary>
    private string ControlDict(CultureInfo ci)
    {
        var sb = new StringBuilder();
        sb.AppendLine("FoamFile { format ascii; class dictionary; object controlDict; }");
        sb.AppendLine("application     foamRun;");
        sb.AppendLine("solver          multicomponentFluid;");
        sb.AppendLine("startFrom       startTime;");
        sb.AppendLine("startTime       0;");
        sb.AppendLine("stopAt          endTime;");
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "endTime         {0:G9};", EndTimeSeconds));
        sb.AppendLine("deltaT          0.01;");
        sb.AppendLine("writeControl    runTime;");
        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "writeInterval   {0:G9};", WriteIntervalSeconds));
        sb.AppendLine("purgeWrite      0;");
        sb.AppendLine("writeFormat     ascii;");
        sb.AppendLine("writePrecision  8;");
        sb.AppendLine("timeFormat      general;");
        sb.AppendLine("timePrecision   8;");
        sb.AppendLine("runTimeModifiable yes;");
        sb.AppendLine("adjustTimeStep  yes;");
        sb.AppendLine("maxCo           2;");
        sb.AppendLine("maxDeltaT       0.1;");
        // The functions block is opened only when probes or extra functions exist. The matching
        // closing brace uses the same condition below, so the braces stay paired.
        if (ProbePoints.Count > 0 || Extras.Functions.Count > 0)
        {
            sb.AppendLine("functions");
            sb.AppendLine("{");
        }
        if (ProbePoints.Count > 0)
        {
            sb.AppendLine("    probes");
            sb.AppendLine("    {");
            sb.AppendLine("        type            probes;");
            sb.AppendLine("        libs            (\"libsampling.so\");");
            sb.AppendLine("        writeControl    timeStep;");
            // Probe values are written every 5 solver time steps, not on the runTime writeInterval
            // used for fields.
            sb.AppendLine("        writeInterval   5;");
            sb.AppendLine("        fields          (CO2 T);");
            sb.Append("        probeLocations  (");
            foreach (var p in ProbePoints)
            {
                // Each point is written as a parenthesised triple inside the single probeLocations
                // list.
                sb.Append(string.Format(CultureInfo.InvariantCulture, " ({0:G9} {1:G9} {2:G9})", p.X, p.Y, p.Z));
            }

            sb.AppendLine(" );");
            sb.AppendLine("    }");
        }
        foreach (var fn in Extras.Functions)
        {
            // Each extra function block is indented to sit inside the functions dictionary.
            sb.AppendLine(ControlDictFunctions.Indent(fn.BlockText(), "    "));
        }
        if (ProbePoints.Count > 0 || Extras.Functions.Count > 0)
        {
            sb.AppendLine("}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// With a default of none, every convection term the solver asks for needs an explicit entry
    /// here. Species use limitedLinear01, which bounds them to 0 to 1, while enthalpy uses plain
    /// limitedLinear.
    /// </summary>
    private static string FvSchemes()
    {
        return @"FoamFile { format ascii; class dictionary; object fvSchemes; }
ddtSchemes    { default Euler; }
gradSchemes   { default Gauss linear; }
divSchemes
{
    default                     none;
    div(phi,U)                  Gauss limitedLinearV 1;
    div(phi,K)                  Gauss limitedLinear 1;
    div(phi,k)                  Gauss limitedLinear 1;
    div(phi,epsilon)            Gauss limitedLinear 1;
    div(phi,Yi_h)               Gauss multivariateIndependent
    {
        h               limitedLinear 1;
        "".*""            limitedLinear01 1;
    };
    div(((rho*nuEff)*dev2(T(grad(U))))) Gauss linear;
}
laplacianSchemes { default Gauss linear corrected; }
interpolationSchemes { default linear; }
snGradSchemes { default corrected; }
";
    }

    /// <summary>
    /// The solver patterns name the CO2 and air species explicitly. The Final variants inherit
    /// their settings with relTol 0. With one outer corrector, PIMPLE runs without outer
    /// iterations, and all relaxation factors are 1.
    /// </summary>
    private static string FvSolution()
    {
        return @"FoamFile { format ascii; class dictionary; object fvSolution; }
solvers
{
    ""rho.*""     { solver diagonal; }
    p_rgh       { solver PCG; preconditioner DIC; tolerance 1e-7; relTol 0.01; }
    p_rghFinal  { $p_rgh; relTol 0; }
    ""(U|h|k|epsilon|Yi|CO2|air)""      { solver PBiCGStab; preconditioner DILU; tolerance 1e-7; relTol 0.1; }
    ""(U|h|k|epsilon|Yi|CO2|air)Final"" { $U; relTol 0; }
}
PIMPLE
{
    momentumPredictor   yes;
    nOuterCorrectors    1;
    nCorrectors         2;
    nNonOrthogonalCorrectors 1;
}
relaxationFactors { equations { "".*"" 1; } }
";
    }

    /// <summary>
    /// air is the default specie, so the solver derives it from the other mass fractions rather
    /// than transporting it.
    /// </summary>
    private static string PhysicalProperties()
    {
        return @"FoamFile { format ascii; class dictionary; object physicalProperties; }
thermoType
{
    type            heRhoThermo;
    mixture         multicomponentMixture;
    transport       sutherland;
    thermo          hConst;
    equationOfState perfectGas;
    specie          specie;
    energy          sensibleEnthalpy;
}
species (air CO2);
defaultSpecie air;
air
{
    specie        { molWeight 28.96; }
    thermodynamics{ Cp 1005; Hf 0; }
    transport     { As 1.4792e-06; Ts 116; }
}
CO2
{
    specie        { molWeight 44.01; }
    thermodynamics{ Cp 850; Hf 0; }
    transport     { As 1.572e-06; Ts 240; }
}
";
    }

    /// <summary>
    /// The Field helper always writes patches in the order mouth, vent, walls, body. These names
    /// must match the STL solids and the blockMesh patch.
    /// </summary>
    private void WriteFields(CultureInfo ci)
    {
        static string Field(string obj, string cls, string dims, string internalV, string mouth, string vent, string walls, string body) =>
            $"FoamFile {{ format ascii; class {cls}; object {obj}; }}\n" +
            $"dimensions {dims};\ninternalField {internalV};\n" +
            "boundaryField\n{\n    mouth { " + mouth + " }\n    vent  { " + vent + " }\n    walls { " + walls + " }\n    body  { " + body + " }\n}\n";

        // Breathing boundary: the occupant-derived source when an occupant is set,
        // otherwise the case's fallback parameters.
        var br = EffectiveBreathing;
        // The vent inflow value and the initial field share this ambient mass fraction.
        double yAmb = PpmToMassFraction(AmbientCo2Ppm);
        double yExh = PpmToMassFraction(br.ExhaledCo2Ppm);
        // In the fallback, frequency is BreathsPerMinute / 60 (12 → 0.2 Hz). Tidal volume is
        // derived from the peak velocity times the mouth area (MouthSize²) times 60000/π, together
        // with the breath rate, through Respiration.TidalVolumeLitres.
        double freqHz = br.FrequencyHz;
        double peakMs = br.PeakVelocityMs;
        var (fx, fy) = FacingSign();

        // The mouth velocity is a zero-mean sine along the facing axis, so it alternates between
        // blowing out and drawing in. Example: 0.2 Hz with facing +x and peak 1.0 gives amplitude
        // (1 0 0) and a 5 s period. The vent lets flow pass in either direction.
        W("0/U", Field("U", "volVectorField", "[0 1 -1 0 0 0 0]", "uniform (0 0 0)",
            string.Format(CultureInfo.InvariantCulture, "type uniformFixedValue; uniformValue {{ type sine; frequency {0:G9}; amplitude ({1:G9} {2:G9} 0); level (0 0 0); }};", freqHz, fx * peakMs, fy * peakMs),
            "type pressureInletOutletVelocity; value uniform (0 0 0);",
            "type noSlip;",
            "type noSlip;"));

        // The body patch is held at 307.15 K regardless of the temperature properties.
        W("0/T", Field("T", "volScalarField", "[0 0 0 1 0 0 0]", string.Format(CultureInfo.InvariantCulture, "uniform {0:G9}", AmbientTemperatureK),
            string.Format(CultureInfo.InvariantCulture, "type fixedValue; value uniform {0:G9};", ExhaleTemperatureK),
            string.Format(CultureInfo.InvariantCulture, "type inletOutlet; inletValue uniform {0:G9}; value uniform {0:G9};", AmbientTemperatureK),
            string.Format(CultureInfo.InvariantCulture, "type fixedValue; value uniform {0:G9};", WallTemperatureK),
            "type fixedValue; value uniform 307.15;"));

        // At the vent, inletOutlet brings in ambient CO2 on inflow and lets values leave freely on
        // outflow. Walls and body have no CO2 flux.
        W("0/CO2", Field("CO2", "volScalarField", "[0 0 0 0 0 0 0]", string.Format(CultureInfo.InvariantCulture, "uniform {0:G9}", yAmb),
            string.Format(CultureInfo.InvariantCulture, "type fixedValue; value uniform {0:G9};", yExh),
            string.Format(CultureInfo.InvariantCulture, "type inletOutlet; inletValue uniform {0:G9}; value uniform {0:G9};", yAmb),
            "type zeroGradient;",
            "type zeroGradient;"));

        // Each air value is the complement of the CO2 value, so the two mass fractions sum to 1
        // initially and on every patch.
        double yAir = 1 - yAmb, yAirE = 1 - yExh;
        W("0/air", Field("air", "volScalarField", "[0 0 0 0 0 0 0]", string.Format(CultureInfo.InvariantCulture, "uniform {0:G9}", yAir),
            string.Format(CultureInfo.InvariantCulture, "type fixedValue; value uniform {0:G9};", yAirE),
            string.Format(CultureInfo.InvariantCulture, "type inletOutlet; inletValue uniform {0:G9}; value uniform {0:G9};", yAir),
            "type zeroGradient;",
            "type zeroGradient;"));

        // Ydefault is zero everywhere, so any specie without its own field starts and enters at
        // zero.
        W("0/Ydefault", Field("Ydefault", "volScalarField", "[0 0 0 0 0 0 0]", "uniform 0",
            "type fixedValue; value uniform 0;",
            "type inletOutlet; inletValue uniform 0; value uniform 0;",
            "type zeroGradient;",
            "type zeroGradient;"));

        // p is calculated from p_rgh by the solver, and 100000 Pa is only its starting value.
        W("0/p", Field("p", "volScalarField", "[1 -1 -2 0 0 0 0]", "uniform 100000",
            "type calculated; value uniform 100000;",
            "type calculated; value uniform 100000;",
            "type calculated; value uniform 100000;",
            "type calculated; value uniform 100000;"));

        // The vent fixes the static pressure at 100000 Pa. Solid and mouth patches use
        // fixedFluxPressure so that the pressure gradient matches the set velocity.
        W("0/p_rgh", Field("p_rgh", "volScalarField", "[1 -1 -2 0 0 0 0]", "uniform 100000",
            "type fixedFluxPressure; value uniform 100000;",
            "type prghPressure; p uniform 100000; value uniform 100000;",
            "type fixedFluxPressure; value uniform 100000;",
            "type fixedFluxPressure; value uniform 100000;"));

        // Small uniform turbulence values are used for the start and the inflows. Walls and body
        // use wall functions, as required by the k-epsilon model.
        W("0/k", Field("k", "volScalarField", "[0 2 -2 0 0 0 0]", "uniform 1e-3",
            "type fixedValue; value uniform 1e-3;",
            "type inletOutlet; inletValue uniform 1e-3; value uniform 1e-3;",
            "type kqRWallFunction; value uniform 1e-3;",
            "type kqRWallFunction; value uniform 1e-3;"));

        W("0/epsilon", Field("epsilon", "volScalarField", "[0 2 -3 0 0 0 0]", "uniform 1e-3",
            "type fixedValue; value uniform 1e-3;",
            "type inletOutlet; inletValue uniform 1e-3; value uniform 1e-3;",
            "type epsilonWallFunction; value uniform 1e-3;",
            "type epsilonWallFunction; value uniform 1e-3;"));

        W("0/nut", Field("nut", "volScalarField", "[0 2 -1 0 0 0 0]", "uniform 0",
            "type calculated; value uniform 0;",
            "type calculated; value uniform 0;",
            "type nutkWallFunction; value uniform 0;",
            "type nutkWallFunction; value uniform 0;"));

        W("0/alphat", Field("alphat", "volScalarField", "[1 -1 -1 0 0 0 0]", "uniform 0",
            "type calculated; value uniform 0;",
            "type calculated; value uniform 0;",
            "type compressible::alphatJayatillekeWallFunction; Prt 0.85; value uniform 0;",
            "type compressible::alphatJayatillekeWallFunction; Prt 0.85; value uniform 0;"));
    }

    /// <summary>
    /// Snaps the manikin's facing direction to the dominant horizontal axis, with X winning ties. A
    /// zero vector gives (+1, 0). Example: facing (0.3, −0.8) gives (0, −1).
    /// </summary>
    private (double X, double Y) FacingSign()
    {
        var f = Manikin.Facing;
        return Math.Abs(f.X) >= Math.Abs(f.Y)
            ? (Math.Sign(f.X == 0 ? 1 : f.X), 0.0)
            : (0.0, (double)Math.Sign(f.Y));
    }

    /// <summary>
    /// Meshing must precede foamRun. Each step's output is both shown and saved to its own log file
    /// in the case folder.
    /// </summary>
    public IReadOnlyList<string> RunCommands()
    {
        return new[]
        {
            "blockMesh 2>&1 | tee log.blockMesh",
            "surfaceFeatures 2>&1 | tee log.surfaceFeatures",
            "snappyHexMesh -overwrite 2>&1 | tee log.snappyHexMesh",
            "foamRun 2>&1 | tee log.foamRun"
        };
    }

    /// <summary>Just the mesh-generation steps (blockMesh, surfaceFeatures, snappyHexMesh) with no
    /// solver, for mesh-only runs.</summary>
    public IReadOnlyList<string> MeshingCommands()
    {
        // These match the first three entries of RunCommands; keep the two lists in step.
        return new[]
        {
            "blockMesh 2>&1 | tee log.blockMesh",
            "surfaceFeatures 2>&1 | tee log.surfaceFeatures",
            "snappyHexMesh -overwrite 2>&1 | tee log.snappyHexMesh"
        };
    }

    /// <summary>Just the solver step (foamRun) for solve-only runs against an existing mesh.</summary>
    public IReadOnlyList<string> SolveCommands()
    {
        // Expects the mesh produced by MeshingCommands to already be in the case folder.
        return new[]
        {
            "foamRun 2>&1 | tee log.foamRun"
        };
    }

    /// <summary>
    /// Evaluated on each access. The Engine property takes this as its initial value.
    /// </summary>
    public static OpenFoamEngine DefaultEngine => OperatingSystem.IsWindows()
        ? OpenFoamEngine.BlueCFD
        : OpenFoamEngine.Containerized;

    private static IOpenFoamEngine GetEngine(OpenFoamEngine e) => OpenFoamEngines.For(e);

    /// <summary>
    /// A new context is built on each access, always with the Umf install profile.
    /// </summary>
    private EngineRunContext Context => new(CaseDir, OpenFoamInstallProfile.Umf);

    // Engine-aware script naming for launchers.
    private static string ScriptName(OpenFoamEngine engine, string baseName) =>
        GalsaNex.ScriptConventions.ScriptName(engine, baseName);

    // Engine-aware "done" message for launchers.
    private static string DoneLine(OpenFoamEngine engine, string label, bool headless) =>
        GalsaNex.ScriptConventions.DoneLine(engine, label, headless);

    /// <summary>
    /// The engine is read once, so the preamble, done line and script name all come from the same
    /// engine. Interactive runs get a named script, while headless runs also take the timeout.
    /// </summary>
    string IRunnableCase.RunMeshing(bool parallel, bool headless, int timeoutMinutes)
    {
        var engine = Engine;
        // The name is validated again, just before it is used in shell commands.
        Util.ValidateIdentifier(Name);
        var eng = GetEngine(engine);
        var commands = new List<string>(eng.GetEnvPreamble(Context));
        commands.AddRange(MeshingCommands());
        commands.Add(DoneLine(engine, "MESHING", headless));
        if (!headless) return eng.RunInteractive(Context, commands, ScriptName(engine, "Meshing"));
        return eng.RunHeadless(Context, commands, timeoutMinutes, ScriptName(engine, "Meshing"));
    }

    /// <summary>
    /// Runs only the solver, so WriteCase and a completed meshing run must come first.
    /// </summary>
    string IRunnableCase.RunSimulation(bool parallel, int directionIndex, bool headless, int timeoutMinutes)
    {
        var engine = Engine;
        Util.ValidateIdentifier(Name);
        var eng = GetEngine(engine);
        var commands = new List<string>(eng.GetEnvPreamble(Context));
        commands.AddRange(SolveCommands());
        commands.Add(DoneLine(engine, "SIMULATION", headless));
        if (!headless) return eng.RunInteractive(Context, commands, ScriptName(engine, "Running"));
        return eng.RunHeadless(Context, commands, timeoutMinutes, ScriptName(engine, "Running"));
    }

    /// <summary>
    /// Always runs interactively, so there is no timeout applied to this path.
    /// </summary>
    string IRunnableCase.RunMeshAndSimulate(bool parallel, int directionIndex, int timeoutMinutes)
    {
        var engine = Engine;
        Util.ValidateIdentifier(Name);
        var eng = GetEngine(engine);
        var commands = new List<string>(eng.GetEnvPreamble(Context));
        commands.AddRange(RunCommands());
        commands.Add(DoneLine(engine, "MESH + SIMULATION", headless: false));
        return eng.RunInteractive(Context, commands, ScriptName(engine, "RunAll"));
    }

    /// <summary>
    /// reason is assigned first to satisfy the out rule, then overwritten by the engine's own
    /// availability check.
    /// </summary>
    bool IRunnableCase.IsEngineAvailable(out string reason)
    {
        var engine = Engine;
        reason = "";
        return GetEngine(engine).IsAvailable(OpenFoamInstallProfile.Umf, out reason);
    }

    /// <summary>
    /// An empty region name runs checkMesh on the default mesh. It runs headless with no script
    /// name.
    /// </summary>
    string IRunnableCase.RunCheckMesh(string regionName, int timeoutMinutes)
    {
        var eng = GetEngine(Engine);
        var commands = new List<string>(eng.GetEnvPreamble(Context));
        commands.Add(string.IsNullOrEmpty(regionName) ? "checkMesh" : "checkMesh -region " + regionName);
        return eng.RunHeadless(Context, commands, timeoutMinutes, null);
    }

    // IProbeTarget
    public IReadOnlyList<string> CaseDirs => new[] { CaseDir };
    /// <summary>
    /// A single entry, since the case is one folder with one result set.
    /// </summary>
    public IReadOnlyList<string> SubResultLabels => new[] { Name };
    /// <summary>
    /// One empty entry stands for the single default region.
    /// </summary>
    public IReadOnlyList<string> AvailableRegions => new[] { "" };

    /// <summary>
    /// Probe and field names are validated before they reach the generated function object and
    /// command line. The function object is written into caseDir, while the command runs in this
    /// case's CaseDir context.
    /// </summary>
    public string RunProbe(string caseDir, string region, string probeName, IReadOnlyList<double[]> points, IReadOnlyList<string> fields, InterpolationScheme scheme, string time)
    {
        Util.ValidateIdentifier(probeName);
        foreach (var f in fields)
        {
            Util.ValidateIdentifier(f);
        }
        ProbeFunctionObject.Write(caseDir, probeName, fields, points, scheme);
        var engine = Engine;
        var eng = GetEngine(engine);
        // BlueCFD uses the foamPostProcess command; the other engines use postProcess.
        string postPhrase = engine == OpenFoamEngine.BlueCFD ? "foamPostProcess" : "postProcess";
        var commands = new List<string>(eng.GetEnvPreamble(Context))
        {
            ProbeFunctionObject.PostProcessCommand(probeName, region, postPhrase, time)
        };
        commands.Add(DoneLine(engine, "PROBING", headless: false));
        return eng.RunInteractive(Context, commands, ScriptName(engine, "Probe_" + probeName));
    }

    /// <summary>
    /// Formats a level pair for snappyHexMeshDict, for example (1, 2) becomes "(1 2)".
    /// </summary>
    internal static string RefinementLevels((int, int) l) => $"({l.Item1} {l.Item2})";
}
