using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using GalsaNex;

namespace Outdoor
{
    /// <summary>
    /// GalreDor mesh generation case (snappyHexMesh). Every wind direction shares one
    /// mesh (<c>name</c>, default "mesh"). Per-direction λ meshes use
    /// <see cref="OutdoorCase.DirectionMeshName(double)"/> ("mesh_045", "mesh_122", ...).
    /// </summary>
    public class OutdoorMeshCase : GalsaNex.Case, IOutdoorCaseGeometry
    {
        /// <summary>The name of the mesh case.</summary>
        public const string MeshCaseName = "mesh";

        protected readonly GalreDorMeshGenerator _meshGenerator;

        /// <summary>Log of all mesh generation operations.</summary>
        public StringBuilder ModLogs { get; } = new StringBuilder();

        // ==================== Mesh Generation Parameters ====================

        /// <summary>Surface refinement level for buildings (snappyHexMesh surface-level refinement).</summary>
        public int BuildingRefinementLevel { get; set; } = 2;
        /// <summary>Edge-level refinement for building feature edges and terrain
        /// discontinuities.</summary>
        public int FeatureRefinementLevel { get; set; } = 3;
        /// <summary>Volume refinement level for the refinementBox.</summary>
        public int RefinementBoxLevel { get; set; } = 1;

        /// <summary>
        /// The mesh case has no user-function targets.
        /// </summary>
        protected override System.Collections.Generic.IReadOnlyList<GalsaNex.Address> UserFunctionTargets() =>
            System.Array.Empty<GalsaNex.Address>();

        /// <summary>
        /// Writes the case after removing generated triSurface files left over from
        /// an earlier write.
        /// </summary>
        public override string WriteCase()
        {
            // The purge runs before the base write and compares against the current containers, so
            // it removes only leftovers from an earlier write, such as Tree_3 after the tree count
            // drops from four to three.
            string purgeLog = PurgeStaleGeneratedSurfaces();
            string writeLog = base.WriteCase();
            // The purge lines come first, so the log reads in the order the steps ran. An empty
            // purge adds nothing.
            return purgeLog.Length > 0 ? purgeLog + writeLog : writeLog;
        }

        /// <summary>
        /// Deletes generated roughness, tree and pollutant-source surfaces in
        /// constant/triSurface that the current file set no longer holds; their
        /// feature-edge files (.eMesh) are always deleted.
        /// </summary>
        private string PurgeStaleGeneratedSurfaces()
        {
            string triSurfaceDir = Path.Combine(CaseDir, "constant", "triSurface");
            if (!Directory.Exists(triSurfaceDir)) return string.Empty;

            // File names are compared without their extension, which matches
            // Path.GetFileNameWithoutExtension below.
            HashSet<string> currentNames = new HashSet<string>(
                GetFileContainers().Select(fc => fc.Address.FileName), StringComparer.OrdinalIgnoreCase);
            StringBuilder log = new StringBuilder();
            foreach (string pattern in new[] { "rough_*.stl", "rough_*.eMesh", "Tree_*.stl", "Tree_*.eMesh", "PolSrc_*.stl", "PolSrc_*.eMesh" })
            {
                foreach (string file in Directory.GetFiles(triSurfaceDir, pattern))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Feature-edge files are deleted even when their surface is still current, so
                    // they are always re-extracted from the surface being written now. An .stl is
                    // kept only when its name, compared without case, matches a file container in
                    // the current set.
                    if (!file.EndsWith(".eMesh", StringComparison.OrdinalIgnoreCase) && currentNames.Contains(name)) continue;
                    // A file that cannot be deleted is logged as a warning and the write goes on;
                    // one failure does not stop the rest of the purge.
                    try
                    {
                        File.Delete(file);
                        log.AppendLine($"Purged stale triSurface file '{Path.GetFileName(file)}'");
                    }
                    catch (Exception ex)
                    {
                        log.AppendLine($"WARNING: could not purge stale '{Path.GetFileName(file)}': {ex.Message}");
                    }
                }
            }
            return log.ToString();
        }

        /// <summary>The pollutant sources to be added to this case.</summary>
        public IReadOnlyList<PollutantSource> PollutantSources { get; }

        // ==================== Tree Mesh Detection ====================

        /// <summary>
        /// The porous tree solids to be added to this case as cell zones.
        /// </summary>
        public IReadOnlyList<OutdoorTree> PorousTrees { get; }


        /// <summary>
        /// Checks if the case has cell zones (e.g., porosity trees).
        /// </summary>
        public bool HasCellZones => PorousTrees.Count > 0 || PollutantSources.Count > 0;

        /// <summary>
        /// Specialized constructor for GalreDor mesh generation cases.
        /// </summary>
        protected OutdoorMeshCase(string studyDir, IReadOnlyList<OutdoorTree> porousTrees, string meshName = MeshCaseName, IReadOnlyList<PollutantSource> pollutantSources = null)
            : base(meshName, studyDir)
        {
            // Null inputs become empty lists, so PorousTrees and PollutantSources are never null
            // and HasCellZones can read Count directly.
            PorousTrees = porousTrees ?? new List<OutdoorTree>();
            PollutantSources = pollutantSources ?? new List<PollutantSource>();
            _meshGenerator = new GalreDorMeshGenerator(this, ModLogs);
        }

        /// <summary>
        /// Constructor for mesh generation cases with all mesh parameters.
        /// </summary>
        public OutdoorMeshCase(string studyDir, double[] domainBoxParas, Mesh terrain, Mesh buildings, Mesh trees, GalsaNex.Setting setting,
            IReadOnlyList<OutdoorTree> porousTrees = null, double? directionDegrees = null, IReadOnlyList<OutdoorGroundZone> groundZones = null,
            IReadOnlyList<PollutantSource> pollutantSources = null, BuildingSurfacePrep geometryRepair = null)
            : this(studyDir, porousTrees, directionDegrees is double angle ? OutdoorCase.DirectionMeshName(angle) : MeshCaseName, pollutantSources)
        {
            // Extras from the project setting are adopted by the base case.
            Extras.Adopt(setting?.Extras);

            OutdoorSetup setup = new OutdoorSetup(this, ModLogs);
            OutdoorSetupResult outdoorSetup = directionDegrees is double windAngle
                ? setup.CalculateWindSetup(setting, OutdoorSetup.DirectionDegreesToFlowVector(windAngle))
                : setup.CalculateWindSetup(setting);
            OutdoorPlane = outdoorSetup.OutdoorPlane;

            // Replace inherited default system files with meshing-pipeline configuration.
            FilterToMeshingFiles();

            // Convert.ToInt32 rounds to the nearest even integer, so 12.5 becomes 12 and 13.5
            // becomes 14. Zero or a negative value falls back to 15.
            int cellSize = Convert.ToInt32(domainBoxParas[0]);
            if (cellSize <= 0) cellSize = 15;
            CellSize = cellSize;
            // Upwind wake factor: 1 = Eddy behaviour, ≥ 3 = symmetric domain.
            // Taken from domainBoxParas[6] when given, otherwise from the setting file.
            double wakeFactor = domainBoxParas.Length > 6 && domainBoxParas[6] >= 1.0
                ? domainBoxParas[6] : ReadWakeFactorFromSetting(setting);
            // Here the refinement box is never symmetric, and the terrain never sets its
            // footprint. Terrain only widens its Z range.
            Refinement = CreateRefinementBox(buildings, trees, terrain, OutdoorPlane, domainBoxParas[5], wakeFactor, false, false);
            // The domain is grown from the finished refinement box, so it must be built after it.
            Domain = CreateDomainBox(Refinement, domainBoxParas, OutdoorPlane, terrain, cellSize);

            BuildingMesh = buildings;
            TerrainMesh = terrain;

            List<Entry> additionalEntries = new List<Entry>();

            // Create refinement box STL
            CreateRefinementMesh(Refinement, "refinementBox");

            // Create mesh generation entries (blockMeshDict vertices, snappyHexMeshDict config)
            additionalEntries.AddRange(CreateMeshGenerationEntries(Domain, Refinement, cellSize));

            // Adds the prepared building surface.
            AddBuildingStl(buildings, setting, cellSize, geometryRepair);

            // Create the ground STL files; the roughness patches feed the ground
            // surface fields after the dicts.
            List<GroundRoughnessPatch> groundZonePatches =
                _meshGenerator.CreateGroundSTLFiles(terrain, groundZones, cellSize);
            // These values are read from the generator right after the ground files are created.
            TerrainCoverage = _meshGenerator.TerrainCoverage;
            DroppedGroundZones = _meshGenerator.DroppedGroundZones;

            // Add the tree and pollutant-source cell zones (STL + topoSetDict).
            if (HasCellZones)
            {
                // Trees and sources are written as surfaces plus a topoSetDict only when at least
                // one of either exists.
                AddCellZones();
            }

            // Calculate proportional surface refinement levels based on building geometry
            Rhino.Geometry.BoundingBox buildingBbox = buildings.GetBoundingBox(OutdoorPlane);
            _meshGenerator.CalculateProportionalRefinementLevels(buildings, buildingBbox, cellSize);

            // Enable the snap step.
            if (TryGetFileContainer(new Address(TopFolder.system, "snappyHexMeshDict"), out FileContainer sm, out _, false))
                sm.Foamonary.AddValue("snap", "true");

            // Apply all entries. Explicit setting entries (e.g. building.level from the
            // setting file) are applied after our mesh-generation entries and therefore
            // win on key collisions — essential for iterative-refinement tuning.
            foreach (Entry e in additionalEntries)
            {
                ModLogs.AppendLine(e.Modify(this));
            }
            bool settingHadBuildingLevel = false;
            if (setting != null)
            {
                foreach (Entry entry in setting.Entries)
                {
                    ModLogs.AppendLine(entry.Modify(this));
                    // The setting's building level counts even when it is nested under a deeper
                    // key; see SetsBuildingRefinementLevel.
                    if (SetsBuildingRefinementLevel(entry)) settingHadBuildingLevel = true;
                }
            }
            // The default building level is written only when the setting did not give one, so it
            // never overrides the user's value.
            if (!settingHadBuildingLevel)
            {
                Entry buildingLevel = new Entry(new Address(TopFolder.system, "snappyHexMeshDict", false),
                    new EntryKey("castellatedMeshControls", "refinementSurfaces", "building", "level"),
                    $"({BuildingRefinementLevel} {BuildingRefinementLevel})", false);
                ModLogs.AppendLine(buildingLevel.Modify(this));
            }

            // Feature-edge refinement for sharp building edges and terrain discontinuities.
            BuildingEdges.Apply(this, buildings, terrain, ModLogs);

            // Ground roughness surface from the roughness patches (written last).
            GroundRoughness.ReplaceGroundSurface(this, groundZonePatches, ModLogs,
                _meshGenerator.GroundSurfaceWritten && groundZonePatches != null && groundZonePatches.Count > 0,
                removeGroundPerimSurface: !_meshGenerator.GroundPerimeterWritten);
        }

        /// <summary>Outcome of the building surface preparation.</summary>
        public SurfaceRepairOutcome BuildingRepair { get; protected set; }

        /// <summary>
        /// Prepares the building surface and adds it to the case as
        /// constant/triSurface/building.
        /// </summary>
        protected void AddBuildingStl(Mesh buildings, Setting setting, double cellSize, BuildingSurfacePrep prep)
        {
            ModLogs.AppendLine($"Building mesh - Vertices: {buildings.Vertices.Count}, Faces: {buildings.Faces.Count}");
            // With an empty building mesh, no building surface is added. The building level entry
            // above is still written.
            if (buildings.Vertices.Count == 0)
            {
                ModLogs.AppendLine("WARNING: Building mesh is empty - no building.stl will be created");
                return;
            }

            // Without a caller-supplied preparation the constructor stays self-sufficient.
            prep ??= new BuildingSurfacePrep(GeometryRepairMode.Safe);
            // The wrap cell size comes from the setting and the background cell size.
            SurfaceRepairOutcome outcome = prep.Prepare(buildings, BuildingSurfacePrep.WrapCellSize(setting, cellSize));
            BuildingRepair = outcome;
            foreach (string line in outcome.LogLines())
                ModLogs.AppendLine(line);

            // A prepared mesh that is null or has no faces adds no building surface.
            // BuildingRepair still holds the outcome for inspection.
            if (outcome.Mesh == null || outcome.Mesh.Faces.Count == 0)
            {
                ModLogs.AppendLine("WARNING: Building mesh STL conversion failed");
                return;
            }

            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, "building"), outcome.Mesh));
        }

        internal TerrainFloor.Coverage TerrainCoverage { get; private set; }

        /// <summary>True for <c>snappyHexMeshDict/castellatedMeshControls/refinementSurfaces/building/level</c>.</summary>
        protected static bool SetsBuildingRefinementLevel(Entry entry)
        {
            if (entry.Address.FileName != "snappyHexMeshDict") return false;
            string[] k = entry.Key.Key;
            // Only the last three key parts are matched, so any prefix qualifies. A key shorter
            // than four parts never matches.
            return k != null && k.Length >= 4 && k[k.Length - 1] == "level"
                && k[k.Length - 2] == "building" && k[k.Length - 3] == "refinementSurfaces";
        }

        public Plane OutdoorPlane { get; protected set; }
        /// <summary>
        /// Counts ground zones that were dropped while creating the ground STL files.
        /// Filled in the mesh constructor.
        /// </summary>
        public int DroppedGroundZones { get; protected set; }
        public Box Domain { get; protected set; }
        public Box Refinement { get; protected set; }
        public Mesh BuildingMesh { get; protected set; }
        public Mesh TerrainMesh { get; protected set; }
        public double CellSize { get; protected set; }

        /// <summary>Order-of-magnitude cell count for the planned mesh, so the UI can
        /// warn (or refuse) before a run that will not fit in memory or be tolerable
        /// to post-process. Conservative estimate: a uniform background grid over the
        /// domain plus the refinement box and the building surface at the building
        /// refinement level.</summary>
        public long EstimateCellCount()
        {
            // A negative building level counts as 0, so the refined cell is never larger than
            // CellSize.
            int bldgLevel = Math.Max(0, BuildingRefinementLevel);
            // With no cell size or an invalid refinement box, the estimate is 0 and no area is
            // computed.
            if (CellSize <= 0 || !Refinement.IsValid) return 0;

            // Each level halves the cell. For CellSize 15 and level 2, the refined cell is 15 / 4
            // = 3.75.
            double refinedCell = CellSize / Math.Pow(2, bldgLevel);

            double buildingArea = 0;
            if (BuildingMesh != null)
            {
                var faces = BuildingMesh.Faces;
                var verts = BuildingMesh.Vertices;
                for (int i = 0; i < faces.Count; i++)
                {
                    var f = faces[i];
                    Point3d a = verts[f.A]; Point3d b = verts[f.B]; Point3d c = verts[f.C];
                    // Half the cross-product length is the triangle area. A quad is split into
                    // triangles ABC and ACD.
                    buildingArea += Rhino.Geometry.Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
                    if (f.IsQuad)
                    {
                        Point3d d = verts[f.D];
                        buildingArea += Rhino.Geometry.Vector3d.CrossProduct(c - a, d - a).Length * 0.5;
                    }
                }
            }
            return GalsaNex.MeshSizeEstimator.Estimate(
                Domain.IsValid && CellSize > 0 ? (long)(Domain.Volume / (CellSize * CellSize * CellSize)) : 0,
                new[] { new GalsaNex.MeshSizeEstimator.RefinedVolume(Refinement.Volume, refinedCell) },
                new[] { new GalsaNex.MeshSizeEstimator.RefinedSurface(buildingArea, refinedCell) });
        }

        #region Mesh Generation Helper Methods

        protected override string ParaviewFileName => Name + ".foam";

        /// <summary>
        /// Get the region directory path for mesh cases.
        /// </summary>
        public override string GetRegionDirectoryPath()
        {
            return "SimpleWindAnalysis/CASE";
        }

        /// <summary>
        /// The system files the meshing pipeline actually needs
        /// (blockMesh + snappyHexMesh + prep + solver dicts).
        /// </summary>
        private static readonly string[] MeshingSystemFiles =
        {
            "blockMeshDict", "snappyHexMeshDict", "surfaceFeaturesDict",
            "decomposeParDict", "controlDict", "fvSchemes", "fvSolution"
        };

        /// <summary>
        /// Replaces the inherited default file set with the system files the
        /// meshing pipeline needs.
        /// </summary>
        protected void FilterToMeshingFiles()
        {
            // This keeps only the listed system files. Constant files and any other system files
            // from the default set are dropped.
            _fileContainers = _fileContainers
                .Where(fc => fc.Address.TopFolder == TopFolder.system &&
                             MeshingSystemFiles.Contains(fc.Address.FileName))
                .ToList();
        }

        /// <summary>Reads the "wakeRefinementFactor" key off the setting file.
        /// Missing → 3, the Refinement default.</summary>
        protected static double ReadWakeFactorFromSetting(GalsaNex.Setting setting)
        {
            // The value must be a string that parses in the invariant culture and is at least 1.
            // Anything else falls through to 3.
            if (setting?.Entries == null) return 3.0;
            foreach (var e in setting.Entries)
            {
                var k = e.Key.Key;
                // Only the last key part is compared, so the key may sit at any depth. The first
                // usable match wins.
                if (k == null || k.Length == 0 || k[k.Length - 1] != "wakeRefinementFactor") continue;
                if (e.Value is string s && double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v) && v >= 1.0)
                    return v;
            }
            return 3.0;
        }

        /// <summary>
        /// Creates ONE refinement box enclosing every building and tree (and the
        /// terrain when it sets the footprint), grown in the wind plane: upwind by
        /// <paramref name="refBox"/>, downwind by `refBox * wakeFactor`, sideways by
        /// <paramref name="refBox"/> and upward by `refBox * 1.5`. With
        /// <paramref name="symmetric"/> the upwind, side and upward growth all use
        /// `refBox * wakeFactor`. <paramref name="wakeFactor"/> is clamped to ≥ 1.
        /// <paramref name="refBox"/> ≤ 0 → auto: 27.5 percent of the larger building plan bbox side.
        /// </summary>
        protected static Box CreateRefinementBox(Mesh buildings, Mesh trees, Mesh terrain,
            Plane windPlane, double refBox, double wakeFactor = 3.0, bool symmetric = false,
            bool terrainSetsFootprint = true)
        {
            Mesh refinementMesh = new Mesh();
            refinementMesh.Append(trees);
            refinementMesh.Append(buildings);
            bool hasTerrain = terrain != null && terrain.Vertices.Count > 0;
            // Terrain that does not set the footprint stays out of the wind-aligned
            // bbox so the box stays sized by the buildings and trees.
            bool terrainOutOfBbox = hasTerrain && !terrainSetsFootprint &&
                refinementMesh.GetBoundingBox(windPlane).IsValid;
            if (hasTerrain && !terrainOutOfBbox) refinementMesh.Append(terrain);

            BoundingBox bbox = refinementMesh.GetBoundingBox(windPlane);
            // Throws when buildings, trees and any appended terrain together have no valid box.
            if (!bbox.IsValid)
                throw new ArgumentException("No valid building, tree, or terrain geometry; cannot size the wind domain.");

            if (refBox <= 0)
            {
                BoundingBox buildingBbox = buildings.Vertices.Count > 0
                    ? buildings.GetBoundingBox(windPlane)
                    : bbox;
                // For a building plan of 200 x 80, the automatic value is 200 * 0.275 = 55. It is
                // never below 1.
                refBox = Math.Max(Math.Max(buildingBbox.Max.X - buildingBbox.Min.X,
                                           buildingBbox.Max.Y - buildingBbox.Min.Y) * 0.275, 1.0);
            }
            // A wake factor below 1 would shrink the downwind side below the upwind side, so it is
            // raised to 1.
            wakeFactor = Math.Max(1.0, wakeFactor);
            double wakeUp = symmetric ? wakeFactor : 1.0;   // base of the bbox, -Y
            double headroomFactor = symmetric ? wakeFactor : 1.5;
            if (terrainOutOfBbox)
            {
                // The terrain kept out of the bbox still sets its Z range within
                // the grown plan footprint.
                var r = new TerrainFloor.PlanRect(windPlane,
                    new Interval(bbox.Min.X - refBox * (symmetric ? wakeFactor : 1), bbox.Max.X + refBox * (symmetric ? wakeFactor : 1)),
                    new Interval(bbox.Min.Y - refBox * (symmetric ? wakeFactor : 1), bbox.Max.Y + refBox * wakeFactor));
                var patch = TerrainFloor.Clip(terrain, r);
                if (patch != null)
                {
                    BoundingBox tb = patch.GetBoundingBox(windPlane);
                    // Only Z is widened here. The plan extents stay sized by the buildings and
                    // trees.
                    bbox = new BoundingBox(bbox.Min.X, bbox.Min.Y, Math.Min(bbox.Min.Z, tb.Min.Z),
                        bbox.Max.X, bbox.Max.Y, Math.Max(bbox.Max.Z, tb.Max.Z));
                }
            }

            // Grow the corners: -Y by refBox * wakeUp, +Y by refBox * wakeFactor,
            // ±X sideways, top by the headroom.
            BoundingBox box = bbox;
            // The box corners are listed as in Box.GetCorners. Indices 0 to 3 form the bottom and
            // 4 to 7 the top. Indices 0, 1, 4 and 5 sit at minimum Y, and 0, 3, 4 and 7 sit at
            // minimum X.
            Point3d[] refBoxCorners = (new Box(windPlane, box)).GetCorners();
            Vector3d yMin1 = -windPlane.YAxis * (refBox * wakeUp);
            Vector3d yMax1 = windPlane.YAxis * (refBox * wakeFactor);
            Vector3d xMin  = -windPlane.XAxis * (refBox * (symmetric ? wakeFactor : 1));
            Vector3d xMax  = windPlane.XAxis * (refBox * (symmetric ? wakeFactor : 1));
            Vector3d zMax  = Vector3d.ZAxis * (refBox * headroomFactor);

            // Each corner moves once per axis. Only the top corners rise, so the bottom stays on
            // the geometry or the terrain.
            refBoxCorners[0] += yMin1; refBoxCorners[1] += yMin1; refBoxCorners[4] += yMin1; refBoxCorners[5] += yMin1;
            refBoxCorners[2] += yMax1; refBoxCorners[3] += yMax1; refBoxCorners[6] += yMax1; refBoxCorners[7] += yMax1;
            refBoxCorners[0] += xMin; refBoxCorners[3] += xMin; refBoxCorners[4] += xMin; refBoxCorners[7] += xMin;
            refBoxCorners[1] += xMax; refBoxCorners[2] += xMax; refBoxCorners[5] += xMax; refBoxCorners[6] += xMax;
            refBoxCorners[4] += zMax; refBoxCorners[5] += zMax; refBoxCorners[6] += zMax; refBoxCorners[7] += zMax;
            return new Box(windPlane, refBoxCorners);
        }

        /// <summary>
        /// Grows the refinement box into the domain box in the wind plane: -Y by
        /// domainBoxParas[1], +Y by domainBoxParas[2], ±X by domainBoxParas[3] and the
        /// top by domainBoxParas[4] (each ≤ 0 falls back to a multiple of the
        /// refinement top height). The plan extents are rounded up to multiples of
        /// <paramref name="cellSize"/>, the height is widened to cover the terrain
        /// in the footprint and then rounded up the same way.
        /// </summary>
        private Box CreateDomainBox(Box refinement, double[] domainBoxParas, Plane windPlane,
            Mesh terrain, int cellSize)
        {
            // This is the world Z of the refinement top, not a height above the ground, and it
            // scales every fallback below.
            double bldHeight = refinement.BoundingBox.Max.Z;

            // domainBoxParas[2] grows +Y, domainBoxParas[3] grows both X sides and
            // domainBoxParas[4] raises the top. Index 0 is the cell size and index 5 is the
            // refinement growth.
            double y = domainBoxParas[1];
            double x = domainBoxParas[2];
            double z = domainBoxParas[3];
            double bottom = domainBoxParas[4];
            // With a refinement top at Z 40, the fallbacks are 200 upwind, 600 downwind, 200 to
            // each side and 200 on top.
            if (y <= 0) y = bldHeight * 5;
            if (x <= 0) x = bldHeight * 15;
            if (z <= 0) z = bldHeight * 5;
            if (bottom <= 0) bottom = bldHeight * 5;

            Box box = refinement;

            Point3d[] domainCorners = box.GetCorners();
            Vector3d zMaxOffset = Vector3d.ZAxis * bottom;
            domainCorners[4] += zMaxOffset;
            domainCorners[5] += zMaxOffset;
            domainCorners[6] += zMaxOffset;
            domainCorners[7] += zMaxOffset;

            Vector3d yMinOffset = -windPlane.YAxis * y;
            domainCorners[0] += yMinOffset;
            domainCorners[1] += yMinOffset;
            domainCorners[4] += yMinOffset;
            domainCorners[5] += yMinOffset;

            Vector3d yMaxOffset = windPlane.YAxis * x;
            domainCorners[2] += yMaxOffset;
            domainCorners[3] += yMaxOffset;
            domainCorners[6] += yMaxOffset;
            domainCorners[7] += yMaxOffset;

            Vector3d xMinOffset = -windPlane.XAxis * z;
            domainCorners[0] += xMinOffset;
            domainCorners[3] += xMinOffset;
            domainCorners[4] += xMinOffset;
            domainCorners[7] += xMinOffset;

            Vector3d xMaxOffset = windPlane.XAxis * z;
            domainCorners[1] += xMaxOffset;
            domainCorners[2] += xMaxOffset;
            domainCorners[5] += xMaxOffset;
            domainCorners[6] += xMaxOffset;

            box = new Box(windPlane, domainCorners);

            // Snap X/Y lengths to multiples of cellSize.
            double newXlen = Convert.ToInt32(Math.Ceiling(box.X.Length / cellSize)) * cellSize;
            double newYlen = Convert.ToInt32(Math.Ceiling(box.Y.Length / cellSize)) * cellSize;

            // Sample the terrain footprint around the (rotated) domain, grown by
            // one cell, and inflate the Z bounds to cover that terrain.
            if (terrain != null && terrain.Vertices.Count > 0)
            {
                Plane placed = windPlane;
                // The footprint uses the rounded lengths around the unrounded centre, grown by one
                // cell, so terrain at the rounded edges is included.
                placed.Origin = box.Center;
                var footprint = new TerrainFloor.PlanRect(placed,
                    new Interval(-newXlen / 2, newXlen / 2), new Interval(-newYlen / 2, newYlen / 2));
                Mesh trnClip = TerrainFloor.Clip(terrain, footprint.Grown(cellSize));
                if (trnClip != null)
                {
                    BoundingBox trnBb = trnClip.GetBoundingBox(windPlane);
                    double upperZ = box.Z.Max;
                    double lowerZ = box.Z.Min;
                    if (trnBb.Max.Z > box.Z.Max) upperZ = trnBb.Max.Z;
                    if (trnBb.Min.Z < box.Z.Min) lowerZ = trnBb.Min.Z;
                    // One unit of margin is added above and below the terrain extremes.
                    box.Z = new Interval(lowerZ - 1, upperZ + 1);
                }
            }

            // Same ceiling treatment as X/Y.
            double newZlen = Convert.ToInt32(Math.Ceiling(box.Z.Length / cellSize)) * cellSize;

            Plane placedPlane = windPlane;
            placedPlane.Origin = box.Center;

            // X/Y are centred on the box centre; the Z rounding surplus goes on top.
            return new Box(placedPlane,
                new Interval(-newXlen / 2, newXlen / 2),
                new Interval(-newYlen / 2, newYlen / 2),
                new Interval(-box.Z.Length / 2, newZlen - box.Z.Length / 2));
        }

        /// <summary>
        /// Creates a refinement box STL file from a box.
        /// </summary>
        private void CreateRefinementMesh(Box refinement, string boxName)
        {
            // One face per side is enough, since the box is used only as a closed refinement
            // region.
            Mesh boxMesh = Mesh.CreateFromBox(refinement, 1, 1, 1);

            STLMesh stlMesh = GalreDorUtil.RhinoMeshToSTLMesh(boxMesh);
            // A failed conversion leaves no refinementBox surface, while the snappyHexMeshDict
            // entries still name refinementBox.stl.
            if (stlMesh == null)
            {
                ModLogs.AppendLine("WARNING: Refinement box STL conversion failed");
                return;
            }

            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, boxName), stlMesh));
        }

        /// <summary>
        /// Creates all entries needed for mesh generation (vertices, refinement box, location in mesh).
        /// </summary>
        private List<Entry> CreateMeshGenerationEntries(Box domain, Box refinement, int cellSize)
        {
            var entries = new List<Entry>();

            // Add mesh grading: scale_factor (z_min_ratio), stretch_factor at building, eta (stretch_level)
            entries.AddRange(_meshGenerator.CreateMeshGradingEntries(domain, cellSize, refinement));

            // Add domain vertices in Box.GetCorners() order.
            Point3d[] domainCorners = domain.GetCorners();
            Foamist verticesList = new Foamist();
            foreach (Point3d pt in domainCorners)
            {
                // Coordinates are written in the invariant culture, so a comma decimal separator
                // never reaches the dict.
                verticesList.AddValue(FormattableString.Invariant($"({pt.X} {pt.Y} {pt.Z})"));
            }

            Point3d locationInMesh = refinement.Center;
            // The point sits halfway between the refinement top and the domain top, above the
            // buildings, trees and terrain in the refinement box.
            locationInMesh.Z = (refinement.BoundingBox.Max.Z + domain.BoundingBox.Max.Z) / 2;

            Address blockMesh = new Address(TopFolder.system, "blockMeshDict", false);
            Address snappyMesh = new Address(TopFolder.system, "snappyHexMeshDict", false);
            entries.Add(new Entry(blockMesh, new EntryKey("vertices"), verticesList, false));
            entries.AddRange(new List<Entry> {
                new Entry(snappyMesh, new EntryKey("geometry", "refinementBox", "type"), "closedTriSurfaceMesh", false),
                new Entry(snappyMesh, new EntryKey("geometry", "refinementBox", "file"), "\"refinementBox.stl\"", false),
                new Entry(snappyMesh, new EntryKey("castellatedMeshControls", "locationInMesh"), FormattableString.Invariant($"({locationInMesh.X} {locationInMesh.Y} {locationInMesh.Z})"), false),
            });

            return entries;
        }

        /// <summary>
        /// Adds cell zones for porous trees and pollutant sources to the case.
        /// </summary>
        protected void AddCellZones()
        {
            // Build topoSetDict actions - these are applied after mesh generation.
            Foamist cellZoneActions = new Foamist();

            // Add trees as cell zones
            for (int i = 0; i < PorousTrees.Count; i++)
            {
                // A failed conversion skips the zone, and its index is not reused, so tree names
                // keep their input index.
                STLMesh treeMesh = GalreDorUtil.RhinoMeshToSTLMesh(PorousTrees[i].Geometry);
                if (treeMesh == null)
                {
                    ModLogs.AppendLine($"WARNING: Tree_{i} STL conversion failed - zone skipped");
                    continue;
                }

                // Add tree mesh STL
                AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, $"Tree_{i}"), treeMesh));

                // Add tree cell zone via topoSetDict. Outside point: domain center,
                // one unit below the domain top.
                Point3d outsidePoint = Domain.Center;
                // The outside point is one unit below the domain top at the domain centre, away
                // from the tree surfaces.
                outsidePoint.Z = Domain.BoundingBox.Max.Z - 1.0;
                Foamonary sourceInfo = new Foamonary();
                sourceInfo.AddValue("surface", "triSurfaceMesh");
                sourceInfo.AddValue("file", $"\"./constant/triSurface/Tree_{i}.stl\"");
                sourceInfo.AddValue("outsidePoints", FormattableString.Invariant($"(({outsidePoint.X} {outsidePoint.Y} {outsidePoint.Z}))"));
                // Cut cells and inside cells join the zone, and outside cells do not.
                sourceInfo.AddValue("includeCut", "yes");
                sourceInfo.AddValue("includeInside", "yes");
                sourceInfo.AddValue("includeOutside", "no");
                sourceInfo.AddValue("nearDistance", "0.08");
                sourceInfo.AddValue("curvature", "-100");

                Foamonary action = new Foamonary();
                action.AddValue("name", $"Tree_{i}");
                action.AddValue("type", "cellZoneSet");
                action.AddValue("action", "new");
                action.AddValue("source", "surfaceToCell");
                action.AddFoamanary("sourceInfo", sourceInfo);
                cellZoneActions.AddFoamanary(action);
            }

            // Pollutant-source cellZones.
            for (int i = 0; i < PollutantSources.Count; i++)
            {
                // A source with no geometry is skipped, but its index is still used, so the zone
                // names of later sources keep their input index.
                if (PollutantSources[i].Geometry == null || PollutantSources[i].Geometry.Vertices.Count == 0)
                {
                    // A source without geometry has no zone; the direction cases
                    // that reference it will fail, so the warning names the remedy.
                    ModLogs.AppendLine($"WARNING: PolSrc_{i} has no geometry — its zone is missing and " +
                                       "the direction cases' source will FATAL; fix the source input.");
                    continue;
                }

                STLMesh sourceMesh = GalreDorUtil.RhinoMeshToSTLMesh(PollutantSources[i].Geometry);
                // The zone name comes from PollutantScalars, so the direction cases that use the
                // same index find the same zone.
                string zone = GalsaNex.PollutantScalars.ZoneName(i);
                AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, zone), sourceMesh));

                // Same outside point as the trees.
                Point3d outsidePoint = Domain.Center;
                outsidePoint.Z = Domain.BoundingBox.Max.Z - 1.0;
                cellZoneActions.AddFoamanary(GalsaNex.PollutantScalars.SurfaceCellZoneAction(
                    zone, $"{zone}.stl", (outsidePoint.X, outsidePoint.Y, outsidePoint.Z)));
            }

            // Create complete topoSetDict with FoamFile header and actions
            Foamonary topoSetDict = new Foamonary();
            Foamonary foamFileAttrs = new Foamonary();
            foamFileAttrs.AddValue("version", "2.0");
            foamFileAttrs.AddValue("format", "ascii");
            foamFileAttrs.AddValue("class", "dictionary");
            foamFileAttrs.AddValue("object", "topoSetDict");
            topoSetDict.AddFoamanary("FoamFile", foamFileAttrs);
            topoSetDict.AddFoamist("actions", cellZoneActions);

            // Add to system directory (topoSetDict lives in system/)
            AddFileContainer(new DictionaryContainer(
                new Address(TopFolder.system, "topoSetDict", false),
                topoSetDict));

            // The counts are the inputs, including any trees or sources skipped above.
            ModLogs.AppendLine($"Added {PorousTrees.Count} tree + {PollutantSources.Count} pollutant-source cellZone(s) via topoSetDict");
        }
        #endregion
    }
}
