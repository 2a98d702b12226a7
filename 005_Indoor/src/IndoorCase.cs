/*
 * Turns a Rhino room Brep with its inlet, outlet and named-wall Breps into triangle meshes and a
 * bounding box, converts sinks to boxes, and hands everything to the engine's indoor case base.
 * The public constructor runs BuildGeometry inside its `this(...)` call, so meshing happens once
 * and its result feeds the private constructor and the base. BuildGeometry splits the room along
 * the opening outlines and meshes it without the faces inside them. It then sorts the remaining
 * triangles by centroid into "walls" or named patches and extracts each group into its own
 * compacted mesh. The room Brep is kept so the case can report a name, kind, domain box and
 * display mesh.
 */
using GalsaNex;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using GUI;

namespace Indoor
{
    // Indoor (room) flow case.
    public class IndoorCase : GalsaNex.IndoorCaseCore, GUI.ICaseInfo
    {
        /// <summary>
        /// A room case from Rhino geometry: the room Brep with its inlet and outlet surfaces is
        /// meshed by BuildGeometry (named walls become their own patches) and handed on.
        /// </summary>
        public IndoorCase(string name, string workDir, Brep room, double cellSize,
            IReadOnlyList<Brep> inlets, IReadOnlyList<Brep> outlets,
            Setting setting, IReadOnlyList<IndoorMomentumSink> sinks,
            IReadOnlyList<GalsaNex.IndoorMomentumSource> momentumSources,
            IReadOnlyList<GalsaNex.IndoorScalarSource> scalarSources,
            double? wallTemp = null, IReadOnlyList<IndoorWall> walls = null, bool ageOfAir = false,
            double? inletTemperature = null, GalsaNex.IndoorTransient transient = null,
            Point3d? locationInMesh = null, GeometryRepairMode repairGeometry = GeometryRepairMode.Safe,
            IReadOnlyList<double> inletFlows = null, double? initialTemperature = null)
            : this(name, workDir, room, cellSize, setting, sinks, momentumSources, scalarSources,
                wallTemp, BuildGeometry(room, cellSize, inlets, outlets, walls), ageOfAir, inletTemperature,
                transient, locationInMesh is { } p ? new Vec3(p.X, p.Y, p.Z) : null,
                repairGeometry, inletFlows, initialTemperature)
        {
        }

        /// <summary>
        /// Receives the finished RoomSurfaces. When inletFlowRates is given, the merged inlet is
        /// passed as null and Supplies builds one opening per inlet instead, so only one of those
        /// two arguments carries the inlets. Scheme order, thermal wall function and the false flag
        /// are fixed here for every case.
        /// </summary>
        private IndoorCase(string name, string workDir, Brep room, double cellSize,
            Setting setting, IReadOnlyList<IndoorMomentumSink> sinks,
            IReadOnlyList<GalsaNex.IndoorMomentumSource> momentumSources,
            IReadOnlyList<GalsaNex.IndoorScalarSource> scalarSources,
            double? wallTemperature, RoomSurfaces geom, bool ageOfAir, double? inletTemperature,
            GalsaNex.IndoorTransient transient, Vec3? locationInMesh,
            GeometryRepairMode geometryRepair,
            IReadOnlyList<double> inletFlowRates, double? initialTemperature)
            : base(
                name, workDir, geom.Bounds, cellSize,
                geom.Walls,
                inletFlowRates != null ? null : geom.MergedInlet, geom.Outlet,
                setting, ConvertSinks(sinks), momentumSources, scalarSources, wallTemperature,
                geom.WallPatches, ageOfAir, inletTemperature,
                GalsaNex.IndoorCaseCore.IndoorSchemeOrder.FirstOrder,
                GalsaNex.IndoorCaseCore.IndoorThermalWallFunction.Standard,
                transient, locationInMesh,
                false,
                geometryRepair,
                Supplies(geom, inletFlowRates),
                initialTemperature)
        {
            Room = room;
        }

        // Per-inlet flow rates -> one supply opening per inlet mesh.  null
        // keeps the shared merged inlet.
        private static IReadOnlyList<GalsaNex.IndoorSupplyOpening> Supplies(
            RoomSurfaces geom, IReadOnlyList<double> rates)
        {
            // With no rates the base receives the merged inlet instead, so returning null here is
            // the normal path.
            if (rates == null) { return null; }
            // Rates pair with inlet meshes by index, so the counts must match; for example, 2
            // rates for 3 inlet surfaces throws. Null inlet Breps are skipped in BuildGeometry and
            // therefore do not count.
            if (rates.Count != geom.Inlets.Count)
            {
                throw new ArgumentException(
                    $"{rates.Count} inlet flow rate(s) for {geom.Inlets.Count} inlet "
                    + "surface(s): one per inlet.");
            }
            // Inlet meshes keep the order of the inlets list, so rates[i] belongs to the i-th
            // non-null inlet.
            return geom.Inlets
                .Select((m, i) => new GalsaNex.IndoorSupplyOpening(m, rates[i]))
                .ToList();
        }

        /// <summary>
        /// Immutable bundle that lets a single BuildGeometry call supply all the geometry arguments
        /// of the private constructor.
        /// </summary>
        private readonly struct RoomSurfaces
        {
            public RoomSurfaces(Aabb bounds, GalsaNex.STLMesh walls,
                IReadOnlyList<GalsaNex.STLMesh> inlets, GalsaNex.STLMesh outlet,
                IReadOnlyList<GalsaNex.IndoorWallPatch> wallPatches)
            {
                Bounds = bounds; Walls = walls; Inlets = inlets;
                Outlet = outlet; WallPatches = wallPatches;
            }

            public Aabb Bounds { get; }
            public GalsaNex.STLMesh Walls { get; }
            // One mesh per inlet.
            public IReadOnlyList<GalsaNex.STLMesh> Inlets { get; }
            // All inlets appended into one mesh.
            public GalsaNex.STLMesh MergedInlet
            {
                get
                {
                    // Builds a new mesh on each read by appending every inlet mesh. With no inlets
                    // the result is an empty mesh.
                    var merged = new GalsaNex.STLMesh(
                        GalsaNex.StlFormat.ASCII, new List<double[]>(), new List<int[]>());
                    foreach (var inlet in Inlets) { merged.Append(inlet); }
                    return merged;
                }
            }
            public GalsaNex.STLMesh Outlet { get; }
            public IReadOnlyList<GalsaNex.IndoorWallPatch> WallPatches { get; }
        }

        /// <summary>
        /// CaseName and CaseKind are what the GUI case-info interface reads. CaseKind is the fixed
        /// text "Indoor".
        /// </summary>
        public string CaseName => Name;

        public string CaseKind => "Indoor";

        // The room's bounding box.
        public Box DomainBox => Room == null ? Box.Unset : new Box(Room.GetBoundingBox(true));

        // Faceted tessellation of the room.
        public Mesh DisplayMesh
        {
            get
            {
                // Rebuilt on every read. A null Room, or meshing that returns null, yields an
                // empty mesh rather than null.
                var mesh = new Mesh();
                var parts = Room == null ? null : Mesh.CreateFromBrep(Room, MeshingParameters.Default);
                if (parts != null)
                {
                    foreach (var part in parts) { mesh.Append(part); }
                }
                return mesh;
            }
        }

        public Brep Room { get; }

        /// <summary>
        /// A null list gives an empty list, not null.
        /// </summary>
        private static List<IndoorSink> ConvertSinks(IReadOnlyList<IndoorMomentumSink> sinks)
        {
            var converted = new List<IndoorSink>();
            if (sinks == null) { return converted; }

            foreach (var sink in sinks)
            {
                // Box.BoundingBox is world-axis-aligned, so a rotated zone becomes the larger box
                // that encloses it. D and F are passed on unchanged.
                var box = sink.Zone.BoundingBox;
                var aabb = new Aabb(
                    new Vec3(box.Min.X, box.Min.Y, box.Min.Z),
                    new Vec3(box.Max.X, box.Max.Y, box.Max.Z));
                converted.Add(new IndoorSink(aabb, sink.D, sink.F));
            }

            return converted;
        }

        // Translate Rhino Brep geometry into the engine's mesh forms and
        // bounding box.
        //
        // The room Brep is split along each inlet/outlet outline and the faces
        // inside an outline are left out of the room mesh.  The remaining room
        // faces coincident with a named wall's plane, their centroid inside its
        // outline, become that wall's patch; the rest stay walls.
        private static RoomSurfaces BuildGeometry(
            Brep room, double cellSize,
            IReadOnlyList<Brep> inlets, IReadOnlyList<Brep> outlets,
            IReadOnlyList<IndoorWall> namedWalls = null)
        {
            // Edge lengths are bounded relative to the cell size; for example, cellSize 0.1 gives
            // edges between 0.1 and 0.4.
            var mp = MeshingParameters.Default;
            mp.MinimumEdgeLength = cellSize;
            mp.MaximumEdgeLength = cellSize * 4.0;
            // Falls back to 0.001 when no Rhino document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            var openingInfo = new List<(Brep brep, Plane plane, Curve[] outlines, string patchName)>();
            // Inlets are added before outlets and in list order. The inlet order here is the order
            // Supplies relies on.
            for (int i = 0; i < (inlets?.Count ?? 0); i++)
            {
                AddOpeningInfo(openingInfo, inlets[i], "inlet");
            }
            for (int i = 0; i < (outlets?.Count ?? 0); i++)
            {
                AddOpeningInfo(openingInfo, outlets[i], "outlet");
            }

            // Splitting first turns a room face that an opening only partly covers into a piece
            // inside the outline, which MeshWithoutOpenings can then drop whole.
            var splitBrep = SplitByOpenings(room, openingInfo, tol);
            var roomMesh = MeshWithoutOpenings(splitBrep, openingInfo, mp, tol);
            // An empty mesh here means the room had nothing left to mesh, and the case cannot be
            // built.
            if (roomMesh.Faces.Count == 0)
            {
                throw new InvalidOperationException("Failed to mesh the room Brep.");
            }

            var wallInfo = new List<(Brep brep, Plane plane, Curve[] outlines, string patchName)>();
            // Null walls and walls without a surface are dropped before naming, so
            // resolvedNames[i] lines up with namedWallsList[i]. The reserved list holds the three
            // labels that classification and openings use.
            var namedWallsList = (namedWalls ?? new List<IndoorWall>()).Where(w => w?.Surface != null).ToList();
            var resolvedNames = GalsaNex.IndoorWallPatch.ResolveNames(
                namedWallsList.Select(w => w.Name).ToList(), new[] { "walls", "inlet", "outlet" });
            // Solid named wall pieces are meshed from the piece itself; the
            // others claim the room faces they cover.
            var namedPieceInfos = new List<(string name, IndoorWall wall)>();
            for (int i = 0; i < namedWallsList.Count; i++)
            {
                // Only non-solid walls claim room faces. Solid pieces are still recorded below and
                // meshed from their own Brep.
                if (!namedWallsList[i].Surface.IsSolid)
                    AddOpeningInfo(wallInfo, namedWallsList[i].Surface, resolvedNames[i]);
                namedPieceInfos.Add((resolvedNames[i], namedWallsList[i]));
            }

            // Classify every room face into walls or one named wall patch.
            var classification = ClassifyRoomFaces(roomMesh, wallInfo, cellSize);

            // Every triangle not claimed by a non-solid named wall is labelled "walls" and ends up
            // here.
            var wallMesh = ExtractFaces(roomMesh, classification, "walls");
            var inletMeshes = new List<GalsaNex.STLMesh>();
            var outletAccum = new Mesh();
            // Openings are meshed from their own Breps, not cut from the room mesh. Each inlet
            // stays a separate mesh, while all outlets are appended into one.
            foreach (var item in openingInfo)
            {
                var m = MeshOpening(item.brep, mp);
                if (item.patchName == "inlet")
                {
                    inletMeshes.Add(RhinoMeshToStl(m));
                }
                else
                {
                    outletAccum.Append(m);
                }
            }

            var wallPatches = new List<GalsaNex.IndoorWallPatch>();
            foreach (var (patch, wall) in namedPieceInfos)
            {
                Mesh pieceMesh;
                // A solid piece whose meshing fails is skipped and gets no patch.
                if (wall.Surface.IsSolid)
                {
                    var parts = Mesh.CreateFromBrep(wall.Surface, mp);
                    if (parts == null || parts.Length == 0) { continue; }
                    pieceMesh = new Mesh();
                    foreach (var part in parts) { pieceMesh.Append(part); }
                    pieceMesh.Faces.ConvertQuadsToTriangles();
                }
                else
                {
                    // A non-solid wall that claimed no triangles is skipped.
                    pieceMesh = ExtractFaces(roomMesh, classification, patch);
                    if (pieceMesh.Faces.Count == 0) { continue; }
                }
                // A given power yields a heat-flow patch with no temperature. Otherwise the
                // Celsius temperature is converted to kelvin; for example, 20 °C becomes 293.15 K.
                wallPatches.Add(wall.PowerWatts.HasValue
                    ? new GalsaNex.IndoorWallPatch(patch, RhinoMeshToStl(pieceMesh), null, wall.PowerWatts, null)
                    : new GalsaNex.IndoorWallPatch(patch, RhinoMeshToStl(pieceMesh), wall.TemperatureC + 273.15, null, null));
            }

            // Bounds come from the unsplit room Brep as a tight box.
            var bounds2 = room.GetBoundingBox(true);
            var aabb = new Aabb(
                new Vec3(bounds2.Min.X, bounds2.Min.Y, bounds2.Min.Z),
                new Vec3(bounds2.Max.X, bounds2.Max.Y, bounds2.Max.Z));

            return new RoomSurfaces(
                aabb,
                RhinoMeshToStl(wallMesh),
                inletMeshes,
                RhinoMeshToStl(outletAccum),
                wallPatches);
        }

        /// <summary>
        /// Null meshing output gives an empty mesh. Quads are triangulated because the engine
        /// meshes take triangles only.
        /// </summary>
        private static Mesh MeshOpening(Brep opening, MeshingParameters mp)
        {
            var parts = Mesh.CreateFromBrep(opening, mp);
            var m = new Mesh();
            if (parts != null)
            {
                foreach (var part in parts) { m.Append(part); }
            }
            m.Faces.ConvertQuadsToTriangles();
            return m;
        }

        // Split each planar room face lying in an opening's plane, and not
        // already inside its outline, along the opening's outline.
        internal static Brep SplitByOpenings(
            Brep room, List<(Brep brep, Plane plane, Curve[] outlines, string patchName)> openings, double tol)
        {
            // Works on a copy so the caller's room Brep is untouched. For each opening it splits
            // the first face that qualifies and yields more faces, then moves on, so one opening
            // splits at most one face.
            var result = room.DuplicateBrep();
            foreach (var opening in openings)
            {
                var plane = opening.plane;
                var curves = opening.outlines;
                // Openings without outlines are skipped. MeshWithoutOpenings applies the same
                // test.
                if (curves == null || curves.Length == 0) { continue; }
                for (int j = 0; j < result.Faces.Count; j++)
                {
                    var face = result.Faces[j];
                    if (!face.TryGetPlane(out var fp, tol)) { continue; }
                    if (Math.Abs(fp.DistanceTo(plane.Origin)) > tol) { continue; }
                    // The absolute value of the dot product accepts both facing directions; for
                    // example, a dot product of -1 (opposite normals) still counts as coplanar.
                    if (Math.Abs(Math.Abs(fp.Normal * plane.Normal) - 1.0) > 1e-6) { continue; }
                    // A face already inside the outline needs no split; MeshWithoutOpenings drops
                    // it as it stands.
                    if (IsInsideOutline(face, plane, curves, tol)) { continue; }
                    var split = face.Split(curves, tol);
                    // A split that does not add faces is ignored, and the search continues with
                    // the next face.
                    if (split != null && split.Faces.Count > result.Faces.Count) { result = split; break; }
                }
            }
            return result;
        }

        private static Mesh MeshWithoutOpenings(
            Brep room,
            List<(Brep brep, Plane plane, Curve[] outlines, string patchName)> openings,
            MeshingParameters mp,
            double tol)
        {
            // A face is removed when its outer loop lies inside the outline of any opening.
            var removed = new bool[room.Faces.Count];
            for (int i = 0; i < room.Faces.Count; i++)
            {
                removed[i] = openings.Any(o => o.outlines != null && o.outlines.Length > 0
                    && IsInsideOutline(room.Faces[i], o.plane, o.outlines, tol));
            }

            var parts = Mesh.CreateFromBrep(room, mp);
            var merged = new Mesh();
            // When meshing yields exactly one mesh per face, part i is taken to belong to face i.
            // Otherwise each kept face is duplicated and meshed on its own, so removed faces still
            // drop out.
            if (parts != null && parts.Length == room.Faces.Count)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!removed[i]) { merged.Append(parts[i]); }
                }
            }
            else
            {
                for (int i = 0; i < room.Faces.Count; i++)
                {
                    if (removed[i]) { continue; }
                    var fp = room.Faces[i].DuplicateFace(false);
                    var fm = Mesh.CreateFromBrep(fp, mp);
                    if (fm != null) { foreach (var m in fm) { merged.Append(m); } }
                }
            }
            merged.Faces.ConvertQuadsToTriangles();
            // Welds vertices at the same position, ignoring normals and other data, so triangles
            // of neighbouring faces share vertices.
            merged.Vertices.CombineIdentical(true, true);
            return merged;
        }

        // Do samples along the face's outer loop all lie in the opening's
        // plane and within one of its outlines?
        private static bool IsInsideOutline(BrepFace face, Plane plane, Curve[] boundaries, double tol)
        {
            // Returns false when the face has no outer loop or no sample points can be taken.
            var outer = face.OuterLoop?.To3dCurve();
            if (outer == null) { return false; }
            var ts = outer.DivideByCount(24, true);
            var samples = ts?.Select(t => outer.PointAt(t)).ToList();
            if (samples == null || samples.Count == 0) { return false; }

            // Every sample must lie within 10 × tol of the plane; any point that does not means
            // the face is outside.
            if (samples.Any(q => Math.Abs(plane.DistanceTo(q)) > tol * 10)) { return false; }
            // Each sample's projection must be inside or on at least one outline. A single point
            // outside all of them rejects the face.
            return samples.All(q => boundaries.Any(b => b.Contains(plane.ClosestPoint(q), plane, tol * 10) != PointContainment.Outside));
        }

        private static void AddOpeningInfo(
            List<(Brep brep, Plane plane, Curve[] outlines, string patchName)> list,
            Brep opening, string patchName)
        {
            // A null opening adds no entry.
            if (opening == null) { return; }
            // A non-planar first surface falls back to a plane through the bounding-box centre,
            // using the surface normal at parameters (0.5, 0.5).
            if (!opening.Surfaces[0].TryGetPlane(out var plane))
            {
                plane = new Plane(opening.GetBoundingBox(true).Center, opening.Surfaces[0].NormalAt(0.5, 0.5));
            }
            // Naked edges trace the boundary of an open surface. A closed Brep has none, so all
            // edges are used instead.
            var outlines = opening.DuplicateNakedEdgeCurves(true, false);
            if (outlines == null || outlines.Length == 0) { outlines = opening.DuplicateEdgeCurves(true); }
            // Joining turns edge pieces into continuous loops for the containment tests. An empty
            // set stays empty, and the split and removal steps skip it.
            var joined = outlines.Length > 0 ? Curve.JoinCurves(outlines) : outlines;
            list.Add((opening, plane, joined, patchName));
        }

        // Classify the room's mesh faces into walls, or one patch: a face
        // belongs to the patch whose plane it is coincident with (within
        // half the cell size) and whose outline contains its centroid.
        private static Dictionary<int, string> ClassifyRoomFaces(
            Mesh roomMesh,
            List<(Brep brep, Plane plane, Curve[] outlines, string patchName)> openings,
            double cellSize)
        {
            var map = new Dictionary<int, string>();
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // The plane tolerance is the larger of half a cell and 10 × tol; for example, cellSize
            // 0.2 with tol 0.001 gives 0.1.
            double planeTol = Math.Max(cellSize * 0.5, tol * 10.0);
            for (int fi = 0; fi < roomMesh.Faces.Count; fi++)
            {
                var face = roomMesh.Faces[fi];
                var centroid = FaceCentroid(roomMesh, face);
                bool assigned = false;
                // Patches are tried in list order and the first match wins, so where two named
                // walls overlap, the earlier one takes the face.
                foreach (var (opening, plane, outlines, patchName) in openings)
                {
                    if (Math.Abs(plane.DistanceTo(centroid)) > planeTol) { continue; }
                    var point = plane.ClosestPoint(centroid);
                    foreach (var curve in outlines)
                    {
                        var result = curve.Contains(point, plane, tol);
                        if (result == PointContainment.Inside || result == PointContainment.Coincident)
                        {
                            map[fi] = patchName;
                            assigned = true;
                            break;
                        }
                    }
                    if (assigned) { break; }
                }
                // Every face index receives an entry, which ExtractFaces relies on.
                if (!assigned)
                {
                    map[fi] = "walls";
                }
            }
            return map;
        }

        /// <summary>
        /// Reads only A, B and C. The room mesh was triangulated in MeshWithoutOpenings, so no
        /// fourth vertex is lost.
        /// </summary>
        private static Point3d FaceCentroid(Mesh mesh, MeshFace face)
        {
            var a = mesh.Vertices[face.A];
            var b = mesh.Vertices[face.B];
            var c = mesh.Vertices[face.C];
            return new Point3d(
                (a.X + b.X + c.X) / 3.0,
                (a.Y + b.Y + c.Y) / 3.0,
                (a.Z + b.Z + c.Z) / 3.0);
        }

        // Copy the triangles of the source mesh that belong to patchName into
        // a new mesh compacted onto its own vertices.
        private static Mesh ExtractFaces(Mesh source, Dictionary<int, string> classification, string patchName)
        {
            var target = new Mesh();
            // Maps source vertex indices to target indices, so a vertex shared by several
            // extracted triangles is added only once.
            var remap = new Dictionary<int, int>();
            for (int fi = 0; fi < source.Faces.Count; fi++)
            {
                if (!classification.TryGetValue(fi, out var name) || name != patchName) { continue; }
                var face = source.Faces[fi];
                int a = MapVertex(source, target, remap, face.A);
                int b = MapVertex(source, target, remap, face.B);
                int c = MapVertex(source, target, remap, face.C);
                target.Faces.AddFace(a, b, c);
            }
            target.Normals.ComputeNormals();
            // Removes anything left unused after extraction.
            target.Compact();
            return target;
        }

        /// <summary>
        /// Returns the existing target index when the source vertex was already copied; otherwise
        /// it adds the vertex and records the mapping.
        /// </summary>
        private static int MapVertex(Mesh source, Mesh target, Dictionary<int, int> map, int sourceIndex)
        {
            if (map.TryGetValue(sourceIndex, out var existing)) { return existing; }
            var p = source.Vertices[sourceIndex];
            int idx = target.Vertices.Add(p.X, p.Y, p.Z);
            map[sourceIndex] = idx;
            return idx;
        }

        /// <summary>
        /// Triangulates the mesh passed in, changing it in place. Vertices are single-precision
        /// points widened to double, and the cast on X makes the array a double[].
        /// </summary>
        private static GalsaNex.STLMesh RhinoMeshToStl(Mesh m)
        {
            // Triangles only.
            m.Faces.ConvertQuadsToTriangles();
            var vertices = m.Vertices;
            var vList = new List<double[]>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                vList.Add(new[] { (double)v.X, v.Y, v.Z });
            }
            var faces = m.Faces;
            var tList = new List<int[]>(faces.Count);
            for (int i = 0; i < faces.Count; i++)
            {
                var f = faces[i];
                tList.Add(new[] { f.A, f.B, f.C });
            }
            return new GalsaNex.STLMesh(GalsaNex.StlFormat.ASCII, vList, tList);
        }
    }
}
