using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using GalsaNex;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Radiance
{
    /// <summary>
    /// Radiance's ingest seam into the GalreDor provisioning CACHE. The one path that
    /// turns Radiance input geometry into GalreDor radiation polygons + per-sensor
    /// probes, shared by every Radiance component. The provisioning artifact is
    /// engine-neutral; this is where a Rhino mesh becomes one.
    /// </summary>
    public static class RadIngest
    {
        /// <summary>
        /// The sky-dome generator's divisions cap, shared with the sky-dome
        /// settings UI so the spinner's range always matches what the build
        /// actually accepts.
        /// </summary>
        public const int MaxQuadSphereSubdivisions = 8;

        // Sky-dome preview rendering. The dome is drawn as stacked ground-parallel
        // bands (see BuildSkyDomePreviewBands), each a shade of a blue that deepens
        // from a pale horizon to a saturated zenith. The gradient exists for
        // visualisation only.
        private static readonly Color HorizonColor = Color.FromArgb(219, 233, 242);
        private static readonly Color ZenithColor = Color.FromArgb(45, 92, 160);
        private const double HorizonTransparency = 0.75;
        private const double ZenithTransparency = 0.75;

        public static Vec3 V(Point3d p) => new Vec3(p.X, p.Y, p.Z);
        public static Vec3 V(Point3f p) => new Vec3(p.X, p.Y, p.Z);
        public static Vec3 V(Vector3d v) => new Vec3(v.X, v.Y, v.Z);

        /// <summary>
        /// Convert a Rhino mesh into GalreDor radiation polygons — one per face,
        /// with centroid, unit normal, area and corner vertices. Faces are kept
        /// as-is.
        /// </summary>
        public static List<RadPolygon> MeshToPolygons(
            Mesh mesh, RadiationSurfaceType type, string name,
            SimulationType sim, double refl = 0.5)
        {
            var polys = new List<RadPolygon>();
            if (mesh == null) return polys;
            // Face normals are recomputed so that each polygon's normal matches the current vertex
            // winding rather than any stale stored normals.
            mesh.FaceNormals.ComputeFaceNormals();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var n = mesh.FaceNormals[i];
                n.Unitize();
                var a = (Point3d)mesh.Vertices[f.A];
                var b = (Point3d)mesh.Vertices[f.B];
                var c = (Point3d)mesh.Vertices[f.C];
                // Area is the sum of triangles ABC and ACD, so a non-planar quad gets the area of
                // its two-triangle split. A unit square with corners (0,0),(1,0),(1,1),(0,1) gives
                // 0.5 + 0.5 = 1.0.
                double area = Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
                Vec3[] verts;
                if (f.IsQuad)
                {
                    var d = (Point3d)mesh.Vertices[f.D];
                    area += Vector3d.CrossProduct(c - a, d - a).Length * 0.5;
                    // Vertices keep the face's own A, B, C, D order, so the polygon's winding
                    // agrees with its normal.
                    verts = new[] { V(a), V(b), V(c), V(mesh.Vertices[f.D]) };
                }
                else verts = new[] { V(a), V(b), V(c) };
                polys.Add(new RadPolygon
                {
                    Centroid = V(mesh.Faces.GetFaceCenter(i)), Normal = V(n), Area = area,
                    Vertices = verts, refl = refl, Name = name, Type = type, SimulationType = sim,
                });
            }
            return polys;
        }

        /// <summary>
        /// Radiation sensor points (RadProbe list, same order as faces): face
        /// centre, unit face normal and face area, transferred directly.
        /// </summary>
        public static List<RadProbe> MeshToProbes(Mesh mesh)
        {
            var probes = new List<RadProbe>();
            if (mesh == null) return probes;
            mesh.FaceNormals.ComputeFaceNormals();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var n = mesh.FaceNormals[i];
                n.Unitize();
                var a = (Point3d)mesh.Vertices[f.A];
                var b = (Point3d)mesh.Vertices[f.B];
                var c = (Point3d)mesh.Vertices[f.C];
                // Same area rule as MeshToPolygons (ABC plus ACD for quads), so a probe's area
                // matches the polygon built from the same face.
                double area = Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
                if (f.IsQuad)
                {
                    var d = (Point3d)mesh.Vertices[f.D];
                    area += Vector3d.CrossProduct(c - a, d - a).Length * 0.5;
                }
                // Probes are added one per face in face order, so probe index i and polygon index
                // i refer to the same face.
                probes.Add(new RadProbe { Point = V(mesh.Faces.GetFaceCenter(i)), Normal = V(n), Area = area });
            }
            return probes;
        }

        /// <summary>
        /// Sensor points (not mesh faces) as probes of unit area. A supplied
        /// normal orients all probes; otherwise they face up (+Z).
        /// </summary>
        public static List<RadProbe> PointsToProbes(
            IEnumerable<Point3d> points, Vector3d? normal = null)
        {
            // With no normal supplied, every probe faces +Z. The Area of 1.0 is a per-point
            // weight, not a measured area.
            var n = normal ?? Vector3d.ZAxis;
            n.Unitize();
            var probes = new List<RadProbe>();
            foreach (var pt in points)
                probes.Add(new RadProbe { Point = V(pt), Normal = V(n), Area = 1.0 });
            return probes;
        }

        /// <summary>
        /// Triangle-soup view of a mesh (quads split two tris) for the shadow tester.
        /// </summary>
        public static List<Vec3> MeshToTriangles(Mesh mesh)
        {
            // Capacity covers one triangle per face. Quads grow the list past it.
            var tris = new List<Vec3>((mesh?.Faces.Count ?? 0) * 3);
            if (mesh == null) return tris;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var a = mesh.Vertices[f.A]; var b = mesh.Vertices[f.B]; var c = mesh.Vertices[f.C];
                tris.Add(V(a)); tris.Add(V(b)); tris.Add(V(c));
                if (f.IsQuad)
                {
                    var d = mesh.Vertices[f.D];
                    // Quads split along the A–C diagonal, the same diagonal the area sums use, so
                    // each quad yields two triangles and six vertices.
                    tris.Add(V(a)); tris.Add(V(c)); tris.Add(V(d));
                }
            }
            return tris;
        }

        /// <summary>
        /// Occlusion tester over the provisioned obstacle triangle soup. Prefers the
        /// native Embree backend when it is available; falls back to the managed
        /// BVH (<see cref="GalsaNex.MeshBvh"/>) when it is absent or engine
        /// construction fails.
        /// <paramref name="engineName"/> reports which backend is active.
        /// </summary>
        public static IOcclusionTester BuildOcclusionTester(
            IReadOnlyList<Vec3> triangleVertices, out string engineName)
        {
            var verts = triangleVertices;
            if (EmbreeOcclusion.IsAvailable)
            {
                try
                {
                    var tester = new EmbreeOcclusionTester(verts);
                    engineName = "Embree 4 (native)";
                    return tester;
                }
                catch (Exception) { /* fall back to the managed BVH */ }
            }
            engineName = "managed BVH";
            // engineName is set on both paths because it is an out parameter.
            return new BvhOcclusionTester(new MeshBvh(verts));
        }

        /// <summary>
        /// Convenience overload: flattens a Rhino mesh to the Vec3 triangle soup and
        /// selects the best occlusion backend.
        /// </summary>
        public static IOcclusionTester BuildOcclusionTester(Mesh obstacle, out string engineName)
            => BuildOcclusionTester(MeshToTriangles(obstacle), out engineName);

        /// <summary>Back-compat overload (plain BVH tester, no engine report).</summary>
        public static BvhOcclusionTester BuildOcclusionTester(Mesh obstacle)
            => new BvhOcclusionTester(new MeshBvh(MeshToTriangles(obstacle)));

        /// <summary>
        /// Breps to Mesh helper function
        /// </summary>
        /// <param name="brep">Rhino Brep for conversion</param>
        /// <param name="patchSize">Maximum Mesh patch size. Upon input, this is in Rhino model units</param>
        /// <returns></returns>
        public static Mesh BrepToMesh(Brep brep, double patchSize)
        {
            var mp = new MeshingParameters();
            // A zero or negative patchSize leaves the default meshing density. A positive value
            // pins both the minimum and maximum edge length to that size.
            if (patchSize > 0)
            {
                mp.MinimumEdgeLength = patchSize;
                mp.MaximumEdgeLength = patchSize;
            }
            var m = new Mesh();
            foreach (var face in brep.Faces)
            {
                // Each face is duplicated as its own Brep and meshed separately, and the results
                // are appended into one mesh.
                using (var duplicateFace = face.DuplicateFace(true))
                {
                    if (duplicateFace == null) continue;
                    // Faces under 0.1 square model units are dropped before meshing, so tiny
                    // slivers produce no mesh at all.
                    if (duplicateFace.GetArea() < 0.1) continue;
                    foreach (var submesh in Mesh.CreateFromBrep(duplicateFace, mp))
                        m.Append(submesh);
                }
            }
            return m;
        }

        /// <summary>
        /// Upper-hemisphere sky dome sized to the obstacle's bounds: a quad sphere
        /// centred on the bounding box's base, radius the box diagonal, with
        /// downward-facing faces removed. <paramref name="subdivisions"/> is the
        /// quad-sphere subdivision count (0–<see cref="MaxQuadSphereSubdivisions"/>).
        /// Returned as both the discretised polygons (for the ray tracer) and the
        /// mesh version (same geometry, for preview) — one build, two views.
        /// </summary>
        public static (List<RadPolygon> Polys, Mesh Mesh) BuildSkyDome(
            Mesh obstacle, int subdivisions = 5)
        {
            // An empty or null obstacle gives an empty polygon list and an empty mesh, never a
            // dome around nothing.
            if (obstacle == null || obstacle.Vertices.Count == 0)
                return (new List<RadPolygon>(), new Mesh());
            var domeMesh = BuildSkyDomeMesh(obstacle.GetBoundingBox(false), subdivisions);
            var polys = MeshToPolygons(domeMesh, RadiationSurfaceType.Sky, "SKY",
                                       SimulationType.Ambient, refl: 0.5);
            return (polys, domeMesh);
        }

        /// <summary>
        /// Upper-hemisphere sky-dome shell, sized to the given bounds: a quad sphere
        /// centred on the base of the box, radius the box diagonal, with downward
        /// faces removed and normals flipped inward. <paramref name="subdivisions"/>
        /// is the quad-sphere subdivision count (0 – <see cref="MaxQuadSphereSubdivisions"/>).
        /// </summary>
        public static Mesh BuildSkyDomeMesh(BoundingBox bounds, int subdivisions = 5)
        {
            Mesh mesh = new Mesh();
            if (!bounds.IsValid) return mesh;
            BoundingBox b = bounds;
            // The centre sits on the box floor, not its middle, so the hemisphere's rim lies at
            // the lowest point of the geometry.
            Point3d center = new Point3d(b.Center.X, b.Center.Y, b.Min.Z);
            // The radius is the full box diagonal, so the dome encloses every point of the box,
            // since no box point is further than one diagonal from the floor centre.
            double radius = b.Diagonal.Length;
            if (radius <= 0) return mesh;

            // Clamped rather than thrown: an invalid value must degrade to the
            // valid range rather than abort the computation.
            subdivisions = Math.Max(0, Math.Min(MaxQuadSphereSubdivisions, subdivisions));

            // Purely defensive: a null sphere cannot be turned into a dome.
            Mesh dome = Mesh.CreateQuadSphere(new Sphere(center, radius), subdivisions);
            if (dome == null)
                throw new InvalidOperationException(
                    $"Sky dome could not be built at {subdivisions} subdivisions " +
                    $"(valid range 0-{MaxQuadSphereSubdivisions}). Reduce Sky Dome Subdivisions.");

            dome.FaceNormals.ComputeFaceNormals();
            var keep = new List<int>();
            for (int i = 0; i < dome.Faces.Count; i++)
                if ((Vector3d)dome.FaceNormals[i] * Vector3d.ZAxis > -1e-4) keep.Add(i);
            mesh = dome.Faces.ExtractFaces(keep);
            // Culling and compacting after extraction removes the lower-half vertices the
            // extracted faces no longer use.
            mesh.Vertices.CullUnused();
            mesh.Compact();
            mesh.FaceNormals.ComputeFaceNormals();
            // Flipping makes the normals point inward, toward the scene the dome surrounds. The
            // normals are then rebuilt to match the new winding.
            mesh.Flip(true, true, true);
            mesh.RebuildNormals();
            mesh.Compact();
            // The gradient runs last, after compaction, so there is one colour per surviving
            // vertex.
            ApplySkyGradient(mesh, center.Z, radius);
            return mesh;
        }

        /// <summary>
        /// Colours the dome's vertices along the preview gradient, which is radial
        /// about the vertical axis: strictly a function of height. Colour is
        /// visualisation only.
        /// </summary>
        private static void ApplySkyGradient(Mesh dome, double baseZ, double radius)
        {
            if (dome == null || dome.Vertices.Count == 0 || radius <= 0) return;
            dome.VertexColors.Clear();
            for (int i = 0; i < dome.Vertices.Count; i++)
            {
                // t is height above the base as a fraction of the radius, clamped to 0–1. The 0.65
                // power lifts mid-heights toward zenith blue: t = 0.5 becomes about 0.64.
                double t = Math.Max(0.0, Math.Min(1.0, (dome.Vertices[i].Z - baseZ) / radius));
                t = Math.Pow(t, 0.65);
                dome.VertexColors.Add(
                    Lerp(HorizonColor.R, ZenithColor.R, t),
                    Lerp(HorizonColor.G, ZenithColor.G, t),
                    Lerp(HorizonColor.B, ZenithColor.B, t));
            }
        }

        private static int Lerp(byte from, byte to, double t)
        {
            // This is linear interpolation rounded to the nearest integer. For example, R at t =
            // 0.5 is 219 + (45 − 219) × 0.5 = 132.
            return (int)Math.Round(from + (to - from) * t);
        }

        /// <summary>
        /// Split the sky dome into horizontal bands for preview drawing, from the
        /// horizon ring up to the zenith cap, lightest at the horizon.
        ///
        /// The dome is radial about the vertical axis (see ApplySkyGradient —
        /// colour is strictly a function of height), so ground-parallel bands are a
        /// faithful rendering of the gradient with far fewer, much larger fills.
        /// Each band carries its colour, from HorizonColor darkening to
        /// ZenithColor at the cap, and a transparency. Colour is visualisation only.
        /// </summary>
        public static List<(Mesh Band, Color Color, double Transparency)> BuildSkyDomePreviewBands(
            Mesh dome, int bands = 24)
        {
            var result = new List<(Mesh, Color, double)>();
            if (dome == null || dome.Faces.Count == 0 || bands < 1) return result;
            var bounds = dome.GetBoundingBox(false);
            double baseZ = bounds.Min.Z;
            // Band height comes from the mesh's own bounds, not from the dome radius, so this
            // works on any dome mesh passed in.
            double radius = bounds.Max.Z - baseZ;
            if (radius <= 0) return result;
            dome.FaceNormals.ComputeFaceNormals();

            var faceLists = new List<int>[bands];
            for (int b = 0; b < bands; b++) faceLists[b] = new List<int>();
            for (int i = 0; i < dome.Faces.Count; i++)
            {
                double t = (dome.Faces.GetFaceCenter(i).Z - baseZ) / radius;
                t = Math.Max(0.0, Math.Min(1.0, t));
                // The upper clamp puts faces at exactly t = 1 into the top band. With 24 bands, t
                // = 0.5 falls in band 12.
                int band = Math.Min(bands - 1, (int)(t * bands));
                faceLists[band].Add(i);
            }
            for (int b = 0; b < bands; b++)
            {
                // Bands with no faces are skipped, so the result can hold fewer than `bands`
                // entries.
                if (faceLists[b].Count == 0) continue;
                // Each band is coloured at its mid-height with the same 0.65 curve as the vertex
                // gradient, so bands and vertex colours agree.
                double t = Math.Pow((b + 0.5) / bands, 0.65);
                var c = Color.FromArgb(
                    Lerp(HorizonColor.R, ZenithColor.R, t),
                    Lerp(HorizonColor.G, ZenithColor.G, t),
                    Lerp(HorizonColor.B, ZenithColor.B, t));
                double transparency = HorizonTransparency +
                    (ZenithTransparency - HorizonTransparency) * t;
                result.Add((BuildBand(dome, faceLists[b]), c, transparency));
            }
            return result;
        }

        private static Mesh BuildBand(Mesh dome, List<int> faceIndices)
        {
            var m = new Mesh();
            foreach (int fi in faceIndices)
            {
                var f = dome.Faces[fi];
                int a = m.Vertices.Add(dome.Vertices[f.A]);
                int b = m.Vertices.Add(dome.Vertices[f.B]);
                int c = m.Vertices.Add(dome.Vertices[f.C]);
                if (f.IsQuad)
                    m.Faces.AddFace(a, b, c, m.Vertices.Add(dome.Vertices[f.D]));
                else
                    m.Faces.AddFace(a, b, c);
            }
            // Vertices are added per face and then merged, so adjacent faces in a band share
            // vertices again.
            m.Vertices.CombineIdentical(true, true);
            m.Compact();
            m.RebuildNormals();
            return m;
        }

        // Default reflectance per rad type.
        private static double ReflFor(RadiationSurfaceType t) =>
            RadiationSurfaceOptics.DefaultReflectance(t);

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the system locale, which the
        /// scene file format requires.
        /// </summary>
        private static string Pt(Point3f v) =>
            v.X.ToString(CultureInfo.InvariantCulture) + " " +
            v.Y.ToString(CultureInfo.InvariantCulture) + " " +
            v.Z.ToString(CultureInfo.InvariantCulture);

        /// <summary>Emit every mesh face as a Radiance polygon with the given material.</summary>
        private static void AppendMeshPolygons(System.Text.StringBuilder sb, Mesh mesh, string material, string id)
        {
            var v = mesh.Vertices;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                if (f.IsTriangle)
                {
                    sb.Append(material).Append(" polygon ").Append(id).Append('_').Append(i).Append('\n');
                    // In a Radiance polygon, the "9" or "12" count is three coordinates times the
                    // number of corners (3 or 4). Strings and integers are both zero.
                    sb.Append("0\n0\n9\n");
                    sb.Append(Pt(v[f.A])).Append('\n').Append(Pt(v[f.B])).Append('\n').Append(Pt(v[f.C])).Append("\n\n");
                }
                else
                {
                    sb.Append(material).Append(" polygon ").Append(id).Append('_').Append(i).Append('\n');
                    sb.Append("0\n0\n12\n");
                    sb.Append(Pt(v[f.A])).Append('\n').Append(Pt(v[f.B])).Append('\n').Append(Pt(v[f.C])).Append('\n').Append(Pt(v[f.D])).Append("\n\n");
                }
            }
        }

        /// <summary>
        /// Write the per-component <c>scene.rad</c> (per-surface materials +
        /// polygons, from each surface's retained OcclusionMesh) and <c>sceneBlack.rad</c>
        /// (black-body scene for the mean-radiant-temperature pair). With a canopy
        /// plan, tree crowns go to <c>canopy.rad</c> and their material files instead.
        /// </summary>
        public static void WriteSceneFiles(IReadOnlyList<MrtSurface> surfaces, string radDir,
                                           RadianceCanopy.Plan canopy = null)
        {
            Directory.CreateDirectory(radDir);
            var sb = new System.Text.StringBuilder();
            var sbDark = new System.Text.StringBuilder();
            // One black material, with zero reflectance, serves every surface in sceneBlack.rad.
            sbDark.Append("void plastic black_mat\n0\n0\n5 0 0 0 0 0\n\n");
            // When a tree is transparent those crowns do not live in scene.rad: they
            // go to canopy.rad tagged with one of N selector-switched modifiers, and
            // their material block goes to canopy_c<N>.rad. Everything else, and
            // sceneBlack.rad, is byte-identical to the no-tree run.
            bool trees = canopy != null;
            var sbCanopy = trees ? new System.Text.StringBuilder() : null;
            var occMats = new Dictionary<int, string>();
            if (trees)
            {
                sb.Append(
                    "# GalreDor MRT scene. Transmissive tree crowns are not here: their polygons are in canopy.rad and\n" +
                    "# their materials, one set per leaf state, in canopy_c<N>.rad (canopyBlack_c<N>.rad for the black scene).\n\n");
            }
            // emitted keeps each material block written only once. Type-based ids are shared
            // across surfaces, while per-surface ids are unique anyway.
            var emitted = new HashSet<string>();

            for (int i = 0; i < surfaces.Count; i++)
            {
                var s = surfaces[i];
                // Null surfaces and surfaces without occlusion faces are skipped, but their index
                // i still advances, so the s{i} ids stay tied to the input position.
                if (s?.OcclusionMesh == null || s.OcclusionMesh.Faces.Count == 0) continue;

                // Canopy surfaces are routed to canopy.rad only and are written to neither
                // scene.rad nor sceneBlack.rad.
                if (trees && canopy.Contains(i))
                {
                    occMats[i] = RadianceCanopy.BaseMaterialBlock(
                        s.Material, s.Type, RadianceCanopy.CrownBaseModifier(i));
                    AppendMeshPolygons(sbCanopy, s.OcclusionMesh, RadianceCanopy.CrownModifier(i), $"s{i}");
                    continue;
                }

                string matId, matBlock;
                var mat = s.Material;
                if (mat != null && !string.IsNullOrWhiteSpace(mat.RadianceMaterial))
                {
                    // Custom catalog material — the user's own definition wins over
                    // the generated type/reflectance mapping. Per-surface id, so each
                    // surface gets its own definition.
                    matId = $"mat_s{i}";
                    if (emitted.Add(matId)) sb.Append(CustomRadianceMaterial.SceneBlock(mat.RadianceMaterial, matId));
                }
                else if (mat?.Reflectance is double r)
                {
                    // Material with its own reflectance instead of the rad-type
                    // default. Per-surface id, as for custom catalog materials.
                    // Diffuse grey plastic.
                    matId = $"mat_s{i}";
                    if (emitted.Add(matId)) { string v = r.ToString(CultureInfo.InvariantCulture); sb.Append("void plastic ").Append(matId).Append("\n0\n0\n5 ").Append(v).Append(' ').Append(v).Append(' ').Append(v).Append(" 0 0\n\n"); }
                }
                else
                {
                    // Surfaces without their own material share one lower-cased id per rad type.
                    matId = $"mat_{s.Type}".ToLowerInvariant();
                    if (emitted.Add(matId)) { string v = ReflFor(s.Type).ToString(CultureInfo.InvariantCulture); sb.Append("void plastic ").Append(matId).Append("\n0\n0\n5 ").Append(v).Append(' ').Append(v).Append(' ').Append(v).Append(" 0 0\n\n"); }
                }

                AppendMeshPolygons(sb, s.OcclusionMesh, matId, $"s{i}");
                AppendMeshPolygons(sbDark, s.OcclusionMesh, "black_mat", $"s{i}");
            }

            File.WriteAllText(Path.Combine(radDir, "scene.rad"), sb.ToString());
            File.WriteAllText(Path.Combine(radDir, "sceneBlack.rad"), sbDark.ToString());
            if (trees)
            {
                File.WriteAllText(Path.Combine(radDir, "canopy.rad"), sbCanopy.ToString());
                RadianceCanopy.WriteMaterialFiles(radDir, canopy, occMats);
            }
        }

        /// <summary>
        /// Write a Radiance sensors file (.pts): one line per sensor point,
        /// "x y z 0 0 1" (every sensor facing up), invariant-culture floats.
        /// Origins must be in metres; converting them is the caller's job.
        /// </summary>
        public static void WriteSensorsPts(IReadOnlyList<RadProbe> probes, string ptsPath)
        {
            // At most six decimals are written, with trailing zeros dropped. 1.5 is written as
            // "1.5".
            string N(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
            var ptsSb = new System.Text.StringBuilder();
            foreach (var pr in probes)
                ptsSb.Append(N(pr.Point.X)).Append(' ')
                     .Append(N(pr.Point.Y)).Append(' ')
                     .Append(N(pr.Point.Z))
                     .Append(" 0 0 1\n");
            File.WriteAllText(ptsPath, ptsSb.ToString());
        }
    }
}
