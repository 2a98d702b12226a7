// Stand-in for the host program (RhinoCommon, Rhino 8): GeometryBase and Mesh with vertices,
// faces, normals and colours, closest point and the mesh constructors the plug-ins call.
// Not Rhino itself; see stubs/README.md.
using System.Collections;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Keeps a mesh as plain lists of double-precision points, faces (a triangle repeats C as D),
    /// vertex normals, face normals and colours, each list holding its owning mesh so that welding,
    /// culling and face deletion renumber faces and resize colours and normals in place. Closest
    /// point, area, volume and the mass properties all run over triangles made by splitting each
    /// quad along its A–C diagonal, and the constructors build quad grids, weld coincident corners
    /// and then compute vertex normals.
    /// </summary>
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }

    public abstract class CommonObject : IDisposable
    {
        public virtual bool IsValid => true;
        /// <summary>
        /// Always false here, while in RhinoCommon a geometry object owned by a document reports
        /// true.
        /// </summary>
        public bool IsDocumentControlled => false;
        /// <summary>
        /// Does nothing in this stub; RhinoCommon's Dispose frees the native object behind the
        /// managed one.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class GeometryBase : CommonObject
    {
        public virtual ObjectType ObjectType => ObjectType.None;
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public BoundingBox GetBoundingBox(Transform xform) { var bb = GetBoundingBox(true); bb.Transform(xform); return bb; }
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var bb = GetBoundingBox(true);
            bb.Transform(Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));
            return bb;
        }
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Scale(double factor) => Transform(Geometry.Transform.Scale(Point3d.Origin, factor));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public abstract GeometryBase Duplicate();
        public bool HasUserData => false;
        public bool SetUserString(string key, string value) { UserStrings[key] = value; return true; }
        public string GetUserString(string key) => UserStrings.TryGetValue(key, out var v) ? v : null;
        readonly Dictionary<string, string> UserStrings = new Dictionary<string, string>();
    }

    public struct MeshFace : IEquatable<MeshFace>
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C;
        public bool IsValid(int vertexCount) => IsValid() && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;
        public int this[int i] => i switch { 0 => A, 1 => B, 2 => C, _ => D };
        public MeshFace Flip() => IsTriangle ? new MeshFace(A, C, B) : new MeshFace(A, D, C, B);
        public static MeshFace Unset => new MeshFace(-1, -1, -1, -1);
        public bool Equals(MeshFace o) => A == o.A && B == o.B && C == o.C && D == o.D;
        public override bool Equals(object obj) => obj is MeshFace f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(A, B, C, D);
        public override string ToString() => IsTriangle ? $"T({A}, {B}, {C})" : $"Q({A}, {B}, {C}, {D})";
    }

    public class MeshPoint
    {
        public Point3d Point { get; internal set; }
        public int FaceIndex { get; internal set; } = -1;
        public double[] T { get; internal set; } = new double[4];
        public Mesh Mesh { get; internal set; }
    }

    public class MeshingParameters
    {
        public MeshingParameters() { }
        /// <summary>
        /// The density argument is ignored, so this gives default settings, whereas in RhinoCommon
        /// density chooses how fine the mesh is.
        /// </summary>
        public MeshingParameters(double density) { }
        public MeshingParameters(double density, double minimumEdgeLength) { MinimumEdgeLength = minimumEdgeLength; }
        public static MeshingParameters Default => new MeshingParameters();
        /// <summary>
        /// These presets all return the same default parameters in this stub, unlike RhinoCommon,
        /// where each one carries different meshing settings.
        /// </summary>
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
        public static MeshingParameters Coarse => new MeshingParameters();
        public static MeshingParameters Smooth => new MeshingParameters();
        public static MeshingParameters Minimal => new MeshingParameters();
        public double MinimumEdgeLength { get; set; }
        public double MaximumEdgeLength { get; set; }
        public double GridAspectRatio { get; set; }
        public double GridAngle { get; set; }
        public int GridMinCount { get; set; }
        public int GridMaxCount { get; set; }
        public double RefineAngle { get; set; }
        public double Tolerance { get; set; }
        public double RelativeTolerance { get; set; }
        public double MinimumTolerance { get; set; }
        public bool SimplePlanes { get; set; }
        public bool JaggedSeams { get; set; }
        public bool RefineGrid { get; set; }
        public bool ComputeCurvature { get; set; }
        public bool ClosedObjectPostProcess { get; set; }
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
            VertexColors = new MeshVertexColorList(this);
            TextureCoordinates = new MeshTextureCoordinateList();
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshVertexColorList VertexColors { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }

        public override ObjectType ObjectType => ObjectType.Mesh;
        public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0 && Faces.All(f => f.IsValid(Vertices.Count));
        public bool IsClosed => NakedEdgeCount() == 0 && Faces.Count > 0;
        /// <summary>
        /// Here only closed-ness is tested, while RhinoCommon also requires the mesh to be manifold
        /// and consistently oriented before it calls it solid.
        /// </summary>
        public bool IsSolid => IsClosed;
        /// <summary>
        /// Only edge use counts are checked: topologicalTest is ignored and isOriented is always
        /// reported true, whereas RhinoCommon actually tests whether the faces are oriented
        /// consistently.
        /// </summary>
        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            var edges = EdgeUse();
            hasBoundary = edges.Values.Any(c => c == 1);
            isOriented = true;
            return edges.Values.All(c => c <= 2);
        }
        public int DisjointMeshCount => SplitDisjointPieces().Length;

        /// <summary>How often each undirected edge is used by a face.</summary>
        Dictionary<(int, int), int> EdgeUse()
        {
            var use = new Dictionary<(int, int), int>();
            foreach (var f in Faces)
            {
                int n = f.IsTriangle ? 3 : 4;
                for (int i = 0; i < n; i++)
                {
                    int a = f[i], b = f[(i + 1) % n];
                    var k = a < b ? (a, b) : (b, a);
                    use[k] = use.TryGetValue(k, out var c) ? c + 1 : 1;
                }
            }
            return use;
        }
        int NakedEdgeCount() => EdgeUse().Values.Count(c => c == 1);

        public Polyline[] GetNakedEdges()
        {
            var naked = EdgeUse().Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
            if (naked.Count == 0) return null;
            // As Rhino: the naked edges chained into polylines, a closed loop ending on its first point.
            var unused = new HashSet<(int, int)>(naked);
            var loops = new List<Polyline>();
            foreach (var start in naked)
            {
                if (!unused.Remove(start)) continue;
                var chain = new List<int> { start.Item1, start.Item2 };
                while (chain[^1] != chain[0] && unused.FirstOrDefault(e => e.Item1 == chain[^1] || e.Item2 == chain[^1]) is var next && unused.Remove(next))
                    chain.Add(next.Item1 == chain[^1] ? next.Item2 : next.Item1);
                loops.Add(new Polyline(chain.Select(i => (Point3d)Vertices[i])));
            }
            return loops.ToArray();
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty;
            for (int i = 0; i < Vertices.Count; i++) bb.Union(Vertices.Point3dAt(i));
            return bb;
        }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices.SetVertex(i, xform * Vertices.Point3dAt(i));
            if (Normals.Count > 0) Normals.ComputeNormals();
            if (FaceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }
        public override GeometryBase Duplicate() => DuplicateMesh();
        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Vertices.UseDoublePrecisionVertices = Vertices.UseDoublePrecisionVertices;
            for (int i = 0; i < Vertices.Count; i++) m.Vertices.Add(Vertices.Point3dAt(i));
            foreach (var f in Faces) m.Faces.AddFace(f);
            foreach (var n in Normals) m.Normals.Add(n);
            foreach (var n in FaceNormals) m.FaceNormals.AddFaceNormal(n);
            foreach (var c in VertexColors) m.VertexColors.Add(c);
            return m;
        }

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = Vertices.Count;
            bool colors = VertexColors.Count == Vertices.Count && other.VertexColors.Count == other.Vertices.Count;
            bool normals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
            for (int i = 0; i < other.Vertices.Count; i++) Vertices.Add(other.Vertices.Point3dAt(i));
            foreach (var f in other.Faces) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
            if (colors) foreach (var c in other.VertexColors) VertexColors.Add(c); else VertexColors.Clear();
            if (normals) foreach (var n in other.Normals) Normals.Add(n); else Normals.Clear();
            FaceNormals.Clear();
        }
        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }

        public bool Compact() { Vertices.CullUnused(); return true; }
        public bool RebuildNormals() { Normals.ComputeNormals(); FaceNormals.ComputeFaceNormals(); return true; }
        /// <summary>
        /// Leaves every face as it is and reports success, while RhinoCommon reorients faces so
        /// that neighbouring ones agree.
        /// </summary>
        public bool UnifyNormals() => true;
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation) for (int i = 0; i < Faces.Count; i++) Faces[i] = Faces[i].Flip();
            if (vertexNormals) for (int i = 0; i < Normals.Count; i++) Normals[i] = -Normals[i];
            if (faceNormals) for (int i = 0; i < FaceNormals.Count; i++) FaceNormals[i] = -FaceNormals[i];
        }
        /// <summary>
        /// The angle tolerance is ignored: every set of vertices at exactly the same position is
        /// merged, whereas RhinoCommon only welds where the normals differ by less than the angle.
        /// </summary>
        public void Weld(double angleToleranceRadians) => Vertices.CombineIdentical(true, true);

        public Mesh[] SplitDisjointPieces()
        {
            // Faces joined through shared vertices form one piece.
            int n = Vertices.Count;
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            foreach (var f in Faces) { int r = Find(f.A); parent[Find(f.B)] = r; parent[Find(f.C)] = r; parent[Find(f.D)] = r; }
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < Faces.Count; i++)
            {
                int r = Find(Faces[i].A);
                if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<int>();
                g.Add(i);
            }
            return groups.Values.Select(ExtractFaces).ToArray();
        }

        internal Mesh ExtractFaces(IEnumerable<int> faceIndices)
        {
            var m = new Mesh();
            var map = new Dictionary<int, int>();
            bool colors = VertexColors.Count == Vertices.Count;
            int V(int i)
            {
                if (!map.TryGetValue(i, out var j))
                {
                    j = map[i] = m.Vertices.Add(Vertices.Point3dAt(i));
                    if (colors) m.VertexColors.Add(VertexColors[i]);
                }
                return j;
            }
            foreach (var fi in faceIndices)
            {
                var f = Faces[fi];
                if (f.IsTriangle) m.Faces.AddFace(V(f.A), V(f.B), V(f.C)); else m.Faces.AddFace(V(f.A), V(f.B), V(f.C), V(f.D));
            }
            return m;
        }

        internal IEnumerable<(Point3d a, Point3d b, Point3d c, int face)> Triangles()
        {
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                Point3d a = Vertices.Point3dAt(f.A), b = Vertices.Point3dAt(f.B), c = Vertices.Point3dAt(f.C);
                yield return (a, b, c, i);
                if (f.IsQuad) yield return (a, c, Vertices.Point3dAt(f.D), i);
            }
        }

        public Point3d ClosestPoint(Point3d testPoint) => ClosestMeshPoint(testPoint, 0)?.Point ?? Point3d.Unset;
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            var mp = ClosestMeshPoint(testPoint, maximumDistance);
            pointOnMesh = mp?.Point ?? Point3d.Unset;
            return mp?.FaceIndex ?? -1;
        }
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, out Vector3d normalAtPoint, double maximumDistance)
        {
            int fi = ClosestPoint(testPoint, out pointOnMesh, maximumDistance);
            normalAtPoint = fi >= 0 ? FaceNormal(fi) : Vector3d.Unset;
            return fi;
        }
        /// <summary>
        /// The returned point leaves T at zeros, while RhinoCommon fills in the point's barycentric
        /// parameters on the face.
        /// </summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null; double bd = double.MaxValue;
            foreach (var (a, b, c, face) in Triangles())
            {
                var q = ClosestOnTriangle(testPoint, a, b, c);
                double d = q.DistanceToSquared(testPoint);
                if (d < bd) { bd = d; best = new MeshPoint { Point = q, FaceIndex = face, Mesh = this }; }
            }
            if (best == null || (maximumDistance > 0 && Math.Sqrt(bd) > maximumDistance)) return null;
            return best;
        }
        public Vector3d NormalAt(MeshPoint mp) => mp == null ? Vector3d.Unset : FaceNormal(mp.FaceIndex);
        /// <summary>
        /// The four parameters are ignored and the flat face normal is returned, whereas
        /// RhinoCommon interpolates the vertex normals at those parameters.
        /// </summary>
        public Vector3d NormalAt(int faceIndex, double t0, double t1, double t2, double t3) => FaceNormal(faceIndex);

        internal Vector3d FaceNormal(int fi)
        {
            var f = Faces[fi];
            Point3d a = Vertices.Point3dAt(f.A), b = Vertices.Point3dAt(f.B), c = Vertices.Point3dAt(f.C), d = Vertices.Point3dAt(f.D);
            var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            n.Unitize();
            return n;
        }

        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            // Ericson, Real-Time Collision Detection, 5.1.5.
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1.0 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>True when a ray from the point crosses the closed mesh an odd number of times.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            // strictlyIn is ignored here, and tolerance only discards hits very near the ray's
            // start, which differs from how RhinoCommon uses both.
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            int hits = 0;
            foreach (var (a, b, c, _) in Triangles())
                if (Intersect.Intersection.RayTriangle(point, dir, a, b, c, out var t) && t > tolerance) hits++;
            return hits % 2 == 1;
        }

        /// <summary>
        /// A copy moved along the vertex normals; solidified, it is closed with the original
        /// (reversed) and side walls along the naked edges.
        /// </summary>
        public Mesh Offset(double distance) => Offset(distance, false);
        public Mesh Offset(double distance, bool solidify)
        {
            var src = DuplicateMesh();
            src.Normals.ComputeNormals();
            var off = src.DuplicateMesh();
            for (int i = 0; i < off.Vertices.Count; i++)
                off.Vertices.SetVertex(i, src.Vertices.Point3dAt(i) + (Vector3d)src.Normals[i] * distance);
            if (!solidify) { off.Normals.ComputeNormals(); return off; }
            var solid = new Mesh();
            int n = src.Vertices.Count;
            for (int i = 0; i < n; i++) solid.Vertices.Add(src.Vertices.Point3dAt(i));
            for (int i = 0; i < n; i++) solid.Vertices.Add(off.Vertices.Point3dAt(i));
            bool outward = distance > 0;
            foreach (var f in src.Faces)
            {
                var top = new MeshFace(f.A + n, f.B + n, f.C + n, f.D + n);
                var bottom = f;
                solid.Faces.AddFace(outward ? top : top.Flip());
                solid.Faces.AddFace(outward ? bottom.Flip() : bottom);
            }
            foreach (var kv in src.DirectedNakedEdges())
            {
                var (a, b) = kv;
                var side = new MeshFace(a, b, b + n, a + n);
                solid.Faces.AddFace(outward ? side : side.Flip());
            }
            solid.Normals.ComputeNormals();
            return solid;
        }

        /// <summary>Naked edges in the direction their face runs them.</summary>
        IEnumerable<(int, int)> DirectedNakedEdges()
        {
            var use = EdgeUse();
            foreach (var f in Faces)
            {
                int k = f.IsTriangle ? 3 : 4;
                for (int i = 0; i < k; i++)
                {
                    int a = f[i], b = f[(i + 1) % k];
                    if (use[a < b ? (a, b) : (b, a)] == 1) yield return (a, b);
                }
            }
        }

        /// <summary>Faces stay as they are (no n-gons here): nothing is merged.</summary>
        public int MergeAllCoplanarFaces(double tolerance) => 0;
        /// <summary>
        /// Nothing is merged and zero is returned, while RhinoCommon joins coplanar neighbouring
        /// faces into n-gons.
        /// </summary>
        public int MergeAllCoplanarFaces(double tolerance, double angleTolerance) => 0;

        /// <summary>Collapses each face whose area is below lessThanArea and above greaterThanArea to its centre.</summary>
        public int CollapseFacesByArea(double lessThanArea, double greaterThanArea)
        {
            int collapsed = 0;
            var map = Enumerable.Range(0, Vertices.Count).ToArray();
            int Find(int x) { while (map[x] != x) x = map[x] = map[map[x]]; return x; }
            for (int i = 0; i < Faces.Count; i++)
            {
                double area = Faces.GetFaceArea(i);
                if (!(area < lessThanArea && area > greaterThanArea)) continue;
                var f = Faces[i];
                var centre = Faces.GetFaceCenter(i);
                int keep = Find(f.A);
                foreach (var v in new[] { f.B, f.C, f.D }) map[Find(v)] = keep;
                Vertices.SetVertex(keep, centre);
                collapsed++;
            }
            if (collapsed == 0) return 0;
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                Faces[i] = new MeshFace(Find(f.A), Find(f.B), Find(f.C), Find(f.D));
            }
            Faces.DeleteFaces(Enumerable.Range(0, Faces.Count).Where(i => !Faces[i].IsValid()).ToList(), true);
            Normals.ComputeNormals();
            return collapsed;
        }

        public double Area() => Triangles().Sum(t => 0.5 * Vector3d.CrossProduct(t.b - t.a, t.c - t.a).Length);
        /// <summary>Faces with an area below <paramref name="lessThanArea"/> are taken out (the
        /// stand-in drops them rather than welding them to a point); returns how many.</summary>
        public double Volume() => Math.Abs(Triangles().Sum(t => ((Vector3d)t.a * Vector3d.CrossProduct((Vector3d)t.b, (Vector3d)t.c)) / 6.0));

        // --- constructors ---

        public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount) => CreateFromBox(new Box(box), xCount, yCount, zCount);
        public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount)
        {
            xCount = Math.Max(1, xCount); yCount = Math.Max(1, yCount); zCount = Math.Max(1, zCount);
            var m = new Mesh();
            // Six faces, each an outward-facing grid.
            void Side(Func<double, double, Point3d> at, int nu, int nv)
            {
                int start = m.Vertices.Count;
                for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) m.Vertices.Add(at((double)i / nu, (double)j / nv));
                for (int j = 0; j < nv; j++)
                    for (int i = 0; i < nu; i++)
                    {
                        int a = start + j * (nu + 1) + i;
                        m.Faces.AddFace(a, a + 1, a + nu + 2, a + nu + 1);
                    }
            }
            Side((u, v) => box.PointAt(v, u, 0), yCount, xCount);   // bottom, facing -Z
            Side((u, v) => box.PointAt(u, v, 1), xCount, yCount);   // top, +Z
            Side((u, v) => box.PointAt(u, 0, v), xCount, zCount);   // front, -Y
            Side((u, v) => box.PointAt(1, u, v), yCount, zCount);   // right, +X
            Side((u, v) => box.PointAt(1 - u, 1, v), xCount, zCount); // back, +Y
            Side((u, v) => box.PointAt(0, 1 - u, v), yCount, zCount); // left, -X
            m.Vertices.CombineIdentical(true, true);
            m.Normals.ComputeNormals();
            return m;
        }

        public static Mesh CreateFromPlane(Plane plane, Interval xInterval, Interval yInterval, int xCount, int yCount)
        {
            var m = new Mesh();
            xCount = Math.Max(1, xCount); yCount = Math.Max(1, yCount);
            for (int j = 0; j <= yCount; j++)
                for (int i = 0; i <= xCount; i++)
                    m.Vertices.Add(plane.PointAt(xInterval.ParameterAt((double)i / xCount), yInterval.ParameterAt((double)j / yCount)));
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                {
                    int a = j * (xCount + 1) + i;
                    m.Faces.AddFace(a, a + 1, a + xCount + 2, a + xCount + 1);
                }
            m.Normals.ComputeNormals();
            return m;
        }

        public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
        {
            var m = new Mesh();
            xCount = Math.Max(3, xCount); yCount = Math.Max(2, yCount);
            var pl = sphere.EquatorialPlane;
            for (int j = 0; j <= yCount; j++)
            {
                double lat = -Math.PI / 2 + Math.PI * j / yCount;
                for (int i = 0; i <= xCount; i++)
                {
                    double lon = 2 * Math.PI * i / xCount;
                    m.Vertices.Add(pl.PointAt(sphere.Radius * Math.Cos(lat) * Math.Cos(lon), sphere.Radius * Math.Cos(lat) * Math.Sin(lon), sphere.Radius * Math.Sin(lat)));
                }
            }
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                {
                    int a = j * (xCount + 1) + i;
                    m.Faces.AddFace(a, a + 1, a + xCount + 2, a + xCount + 1);
                }
            m.Vertices.CombineIdentical(true, true);
            m.Normals.ComputeNormals();
            return m;
        }

        public static Mesh CreateQuadSphere(Sphere sphere, int subdivisions)
        {
            int n = Math.Max(1, 1 << Math.Max(0, subdivisions));
            var cube = CreateFromBox(new BoundingBox(-1, -1, -1, 1, 1, 1), n, n, n);
            for (int i = 0; i < cube.Vertices.Count; i++)
            {
                var v = (Vector3d)cube.Vertices.Point3dAt(i); v.Unitize();
                cube.Vertices.SetVertex(i, sphere.EquatorialPlane.PointAt(v.X * sphere.Radius, v.Y * sphere.Radius, v.Z * sphere.Radius));
            }
            cube.Normals.ComputeNormals();
            return cube;
        }

        /// <summary>The Brep's own mesh: the box it is or the mesh it wraps, each face halved until no edge is longer than MaximumEdgeLength (when set).</summary>
        public static Mesh[] CreateFromBrep(Brep brep) => CreateFromBrep(brep, MeshingParameters.Default);
        /// <summary>
        /// Apart from MaximumEdgeLength, the meshing parameters are ignored and the result comes
        /// from the Brep's ToMesh, whereas RhinoCommon tessellates the Brep's surfaces according to
        /// all the parameters.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            var m = brep.ToMesh();
            if (m != null && meshingParameters?.MaximumEdgeLength > 0)
            {
                var split = new Mesh();
                foreach (var f in m.Faces)
                    AddSplitFace(split, (f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D }).Select(m.Vertices.Point3dAt).ToArray(), meshingParameters.MaximumEdgeLength);
                split.Vertices.CombineIdentical(true, true);
                split.Normals.ComputeNormals();
                m = split;
            }
            return m == null ? new Mesh[0] : new[] { m };
        }

        /// <summary>Adds a face (three or four corners), halved across its edges until none is longer than max.</summary>
        static void AddSplitFace(Mesh m, Point3d[] p, double max)
        {
            Point3d Mid(int i, int j) => (p[i] + p[j]) * 0.5;
            bool Long(int i, int j) => p[i].DistanceTo(p[j]) > max;
            if (p.Length == 3 && (Long(0, 1) || Long(1, 2) || Long(2, 0)))
            {
                Point3d ab = Mid(0, 1), bc = Mid(1, 2), ca = Mid(2, 0);
                foreach (var t in new[] { new[] { p[0], ab, ca }, new[] { ab, p[1], bc }, new[] { ca, bc, p[2] }, new[] { ab, bc, ca } }) AddSplitFace(m, t, max);
            }
            else if (p.Length == 4 && (Long(0, 1) || Long(3, 2)))
            {
                Point3d ab = Mid(0, 1), dc = Mid(3, 2);
                AddSplitFace(m, new[] { p[0], ab, dc, p[3] }, max);
                AddSplitFace(m, new[] { ab, p[1], p[2], dc }, max);
            }
            else if (p.Length == 4 && (Long(1, 2) || Long(0, 3)))
            {
                Point3d bc = Mid(1, 2), ad = Mid(0, 3);
                AddSplitFace(m, new[] { p[0], p[1], bc, ad }, max);
                AddSplitFace(m, new[] { ad, bc, p[2], p[3] }, max);
            }
            else
            {
                int v = m.Vertices.Count;
                foreach (var q in p) m.Vertices.Add(q);
                if (p.Length == 3) m.Faces.AddFace(v, v + 1, v + 2); else m.Faces.AddFace(v, v + 1, v + 2, v + 3);
            }
        }
        public static Mesh CreateFromSurface(Surface surface) => CreateFromSurface(surface, MeshingParameters.Default);
        /// <summary>
        /// The meshing parameters are ignored; the surface's ToMesh gives the result.
        /// </summary>
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters) => surface?.ToMesh();

        /// <summary>A closed planar polyline, fanned from its centre into triangles.</summary>
        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            if (polyline == null || !polyline.IsClosed) return null;
            var m = new Mesh();
            int n = polyline.Count - 1;
            for (int i = 0; i < n; i++) m.Vertices.Add(polyline[i]);
            for (int i = 1; i < n - 1; i++) m.Faces.AddFace(0, i, i + 1);
            m.Normals.ComputeNormals();
            return m;
        }

        /// <summary>Tessellates a closed outline (ear clipping in its best-fit plane); holes are ignored.</summary>
        public static Mesh CreateFromTessellation(IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> edges, Plane plane, bool allowNewVertices)
        {
            var pts = points.ToList();
            if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return null;
            var uv = pts.Select(p => { plane.ClosestParameter(p, out var s, out var t); return (s, t); }).ToList();
            double area = 0;
            for (int i = 0; i < uv.Count; i++) { var a = uv[i]; var b = uv[(i + 1) % uv.Count]; area += a.s * b.t - b.s * a.t; }
            var idx = Enumerable.Range(0, pts.Count).ToList();
            if (area < 0) idx.Reverse();
            var m = new Mesh();
            foreach (var p in pts) m.Vertices.Add(p);
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int i0 = idx[(i + idx.Count - 1) % idx.Count], i1 = idx[i], i2 = idx[(i + 1) % idx.Count];
                    var a = uv[i0]; var b = uv[i1]; var c = uv[i2];
                    double cross = (b.s - a.s) * (c.t - a.t) - (b.t - a.t) * (c.s - a.s);
                    if (cross <= 0) continue;
                    bool inside = false;
                    foreach (var k in idx)
                    {
                        if (k == i0 || k == i1 || k == i2) continue;
                        var p = uv[k];
                        double w0 = (b.s - a.s) * (p.t - a.t) - (b.t - a.t) * (p.s - a.s);
                        double w1 = (c.s - b.s) * (p.t - b.t) - (c.t - b.t) * (p.s - b.s);
                        double w2 = (a.s - c.s) * (p.t - c.t) - (a.t - c.t) * (p.s - c.s);
                        if (w0 >= 0 && w1 >= 0 && w2 >= 0) { inside = true; break; }
                    }
                    if (inside) continue;
                    m.Faces.AddFace(i0, i1, i2);
                    idx.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
            if (idx.Count == 3) m.Faces.AddFace(idx[0], idx[1], idx[2]);
            m.Normals.ComputeNormals();
            return m;
        }
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }
        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null) return null;
            double v = 0; var c = Vector3d.Zero;
            foreach (var (a, b, cc, _) in mesh.Triangles())
            {
                double dv = ((Vector3d)a * Vector3d.CrossProduct((Vector3d)b, (Vector3d)cc)) / 6.0;
                v += dv; c += ((Vector3d)a + (Vector3d)b + (Vector3d)cc) * (dv / 4.0);
            }
            return new VolumeMassProperties { Volume = Math.Abs(v), Centroid = v != 0 ? (Point3d)(c / v) : Point3d.Origin };
        }
        public static VolumeMassProperties Compute(Brep brep) => Compute(brep?.ToMesh());
        public static VolumeMassProperties Compute(GeometryBase g) => g switch
        {
            Mesh m => Compute(m),
            Brep b => Compute(b),
            Extrusion e => Compute(e.ToBrep()),
            _ => null,
        };
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public static AreaMassProperties Compute(Mesh mesh)
        {
            if (mesh == null) return null;
            double area = 0; var c = Vector3d.Zero;
            foreach (var (a, b, cc, _) in mesh.Triangles())
            {
                double da = 0.5 * Vector3d.CrossProduct(b - a, cc - a).Length;
                area += da; c += ((Vector3d)a + (Vector3d)b + (Vector3d)cc) * (da / 3.0);
            }
            return new AreaMassProperties { Area = area, Centroid = area > 0 ? (Point3d)(c / area) : Point3d.Origin };
        }
        public static AreaMassProperties Compute(Brep brep) => Compute(brep?.ToMesh());
        public static AreaMassProperties Compute(Surface surface) => Compute(surface?.ToMesh());
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            // Shoelace formula in the curve's best-fit plane.
            if (closedPlanarCurve == null || !closedPlanarCurve.TryGetPolyline(out var pl)) return null;
            if (Plane.FitPlaneToPoints(pl, out var plane) != PlaneFitResult.Success) return null;
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                plane.ClosestParameter(pl[i], out var x0, out var y0);
                plane.ClosestParameter(pl[i + 1], out var x1, out var y1);
                double cr = x0 * y1 - x1 * y0;
                a += cr; cx += (x0 + x1) * cr; cy += (y0 + y1) * cr;
            }
            a *= 0.5;
            return new AreaMassProperties { Area = Math.Abs(a), Centroid = a != 0 ? plane.PointAt(cx / (6 * a), cy / (6 * a)) : plane.Origin };
        }
        public static AreaMassProperties Compute(GeometryBase g) => g switch
        {
            Mesh m => Compute(m),
            Brep b => Compute(b),
            Extrusion e => Compute(e.ToBrep()),
            Surface s => Compute(s),
            Curve c => Compute(c),
            _ => null,
        };
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh mesh;
        readonly List<Point3d> points = new List<Point3d>();
        internal MeshVertexList(Mesh mesh) { this.mesh = mesh; }

        public int Count { get => points.Count; set { while (points.Count > value) points.RemoveAt(points.Count - 1); while (points.Count < value) points.Add(Point3d.Origin); } }
        public int Capacity { get => points.Capacity; set => points.Capacity = Math.Max(value, points.Count); }
        /// <summary>
        /// Only a flag here: points are always stored as doubles whatever it says, while
        /// RhinoCommon keeps single-precision vertices unless double precision is turned on.
        /// </summary>
        public bool UseDoublePrecisionVertices { get; set; }
        public Point3f this[int index] { get => (Point3f)points[index]; set => points[index] = value; }
        public Point3d Point3dAt(int index) => points[index];

        public int Add(float x, float y, float z) => Add(new Point3d(x, y, z));
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public int Add(Point3f p) => Add((Point3d)p);
        public int Add(Point3d p) { points.Add(p); return points.Count - 1; }
        public void AddVertices(IEnumerable<Point3d> pts) { foreach (var p in pts) Add(p); }
        public void AddVertices(IEnumerable<Point3f> pts) { foreach (var p in pts) Add(p); }
        public bool SetVertex(int index, Point3d p) { points[index] = p; return true; }
        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));
        public bool SetVertex(int index, Point3f p) => SetVertex(index, (Point3d)p);
        public void Clear() => points.Clear();
        public void Destroy() => points.Clear();
        public Point3d[] ToPoint3dArray() => points.ToArray();
        public Point3f[] ToPoint3fArray() => points.Select(p => (Point3f)p).ToArray();
        public float[] ToFloatArray() => points.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();
        public int[] GetConnectedVertices(int vertexIndex)
        {
            var set = new SortedSet<int>();
            foreach (var f in mesh.Faces)
            {
                int n = f.IsTriangle ? 3 : 4;
                for (int i = 0; i < n; i++)
                    if (f[i] == vertexIndex) { set.Add(f[(i + 1) % n]); set.Add(f[(i + n - 1) % n]); }
            }
            return set.ToArray();
        }
        public int[] GetVertexFaces(int vertexIndex)
        {
            var r = new List<int>();
            for (int i = 0; i < mesh.Faces.Count; i++) { var f = mesh.Faces[i]; if (f.A == vertexIndex || f.B == vertexIndex || f.C == vertexIndex || f.D == vertexIndex) r.Add(i); }
            return r.ToArray();
        }

        /// <summary>Merges vertices at the same location and points the faces at the kept ones.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            // Both flags are ignored and only exactly equal positions are merged, whereas
            // RhinoCommon can decline to merge vertices whose normals or other data differ.
            var keep = new Dictionary<Point3d, int>();
            var map = new int[points.Count];
            var kept = new List<Point3d>();
            var colors = mesh.VertexColors.Count == points.Count ? new List<Color>() : null;
            for (int i = 0; i < points.Count; i++)
            {
                if (!keep.TryGetValue(points[i], out var j))
                {
                    j = keep[points[i]] = kept.Count;
                    kept.Add(points[i]);
                    colors?.Add(mesh.VertexColors[i]);
                }
                map[i] = j;
            }
            if (kept.Count == points.Count) return false;
            points.Clear(); points.AddRange(kept);
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                mesh.Faces[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            if (colors != null) { mesh.VertexColors.Clear(); foreach (var c in colors) mesh.VertexColors.Add(c); }
            else mesh.VertexColors.Clear();
            if (mesh.Normals.Count > 0) mesh.Normals.ComputeNormals();
            return true;
        }

        /// <summary>Drops vertices no face uses.</summary>
        public int CullUnused()
        {
            var used = new bool[points.Count];
            foreach (var f in mesh.Faces) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
            var map = new int[points.Count];
            var kept = new List<Point3d>();
            bool colors = mesh.VertexColors.Count == points.Count, normals = mesh.Normals.Count == points.Count;
            var keptColors = new List<Color>(); var keptNormals = new List<Vector3f>();
            for (int i = 0; i < points.Count; i++)
            {
                if (!used[i]) { map[i] = -1; continue; }
                map[i] = kept.Count; kept.Add(points[i]);
                if (colors) keptColors.Add(mesh.VertexColors[i]);
                if (normals) keptNormals.Add(mesh.Normals[i]);
            }
            int removed = points.Count - kept.Count;
            points.Clear(); points.AddRange(kept);
            for (int i = 0; i < mesh.Faces.Count; i++) { var f = mesh.Faces[i]; mesh.Faces[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            if (colors) { mesh.VertexColors.Clear(); foreach (var c in keptColors) mesh.VertexColors.Add(c); }
            if (normals) { mesh.Normals.Clear(); foreach (var n in keptNormals) mesh.Normals.Add(n); }
            return removed;
        }

        public IEnumerator<Point3f> GetEnumerator() => points.Select(p => (Point3f)p).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh mesh;
        readonly List<MeshFace> faces = new List<MeshFace>();
        internal MeshFaceList(Mesh mesh) { this.mesh = mesh; }

        public int Count { get => faces.Count; set { while (faces.Count > value) faces.RemoveAt(faces.Count - 1); } }
        public int Capacity { get => faces.Capacity; set => faces.Capacity = Math.Max(value, faces.Count); }
        public MeshFace this[int index] { get => faces[index]; set => faces[index] = value; }
        public int QuadCount => faces.Count(f => f.IsQuad);
        public int TriangleCount => faces.Count(f => f.IsTriangle);

        public int AddFace(MeshFace f) { faces.Add(f); return faces.Count - 1; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public int[] AddFaces(IEnumerable<MeshFace> fs) => fs.Select(AddFace).ToArray();
        public bool SetFace(int index, MeshFace f) { faces[index] = f; return true; }
        public bool SetFace(int index, int a, int b, int c) => SetFace(index, new MeshFace(a, b, c));
        public bool SetFace(int index, int a, int b, int c, int d) => SetFace(index, new MeshFace(a, b, c, d));
        public MeshFace GetFace(int index) => faces[index];
        public void Clear() => faces.Clear();
        public void Destroy() => faces.Clear();
        public void RemoveAt(int index) => faces.RemoveAt(index);

        public Point3d GetFaceCenter(int index)
        {
            var f = faces[index];
            var v = mesh.Vertices;
            if (f.IsTriangle) return (v.Point3dAt(f.A) + v.Point3dAt(f.B) + v.Point3dAt(f.C)) / 3.0;
            return (v.Point3dAt(f.A) + v.Point3dAt(f.B) + v.Point3dAt(f.C) + v.Point3dAt(f.D)) / 4.0;
        }
        public bool GetFaceVertices(int index, out Point3f a, out Point3f b, out Point3f c, out Point3f d)
        {
            var f = faces[index];
            a = mesh.Vertices[f.A]; b = mesh.Vertices[f.B]; c = mesh.Vertices[f.C]; d = mesh.Vertices[f.D];
            return true;
        }
        public BoundingBox GetFaceBoundingBox(int index)
        {
            var f = faces[index]; var v = mesh.Vertices;
            return new BoundingBox(new[] { v.Point3dAt(f.A), v.Point3dAt(f.B), v.Point3dAt(f.C), v.Point3dAt(f.D) });
        }
        public double GetFaceArea(int index)
        {
            var f = faces[index]; var v = mesh.Vertices;
            Point3d a = v.Point3dAt(f.A), b = v.Point3dAt(f.B), c = v.Point3dAt(f.C), d = v.Point3dAt(f.D);
            double ar = 0.5 * Vector3d.CrossProduct(b - a, c - a).Length;
            if (f.IsQuad) ar += 0.5 * Vector3d.CrossProduct(c - a, d - a).Length;
            return ar;
        }

        /// <summary>Splits each quad along its shorter diagonal.</summary>
        public bool ConvertQuadsToTriangles()
        {
            if (QuadCount == 0) return false;
            var v = mesh.Vertices;
            var result = new List<MeshFace>();
            foreach (var f in faces)
            {
                if (f.IsTriangle) { result.Add(f); continue; }
                double ac = v.Point3dAt(f.A).DistanceToSquared(v.Point3dAt(f.C));
                double bd = v.Point3dAt(f.B).DistanceToSquared(v.Point3dAt(f.D));
                if (ac <= bd) { result.Add(new MeshFace(f.A, f.B, f.C)); result.Add(new MeshFace(f.A, f.C, f.D)); }
                else { result.Add(new MeshFace(f.A, f.B, f.D)); result.Add(new MeshFace(f.B, f.C, f.D)); }
            }
            faces.Clear(); faces.AddRange(result);
            if (mesh.FaceNormals.Count > 0) mesh.FaceNormals.ComputeFaceNormals();
            return true;
        }
        /// <summary>
        /// All tolerances and the split method are ignored and every quad is split, planar or not,
        /// unlike RhinoCommon, which only splits quads that fail the planarity test.
        /// </summary>
        public bool ConvertNonPlanarQuadsToTriangles(double planarTolerance, double angleToleranceRadians, int splitMethod) => ConvertQuadsToTriangles();
        /// <summary>
        /// Splits nothing and returns zero, while RhinoCommon divides faces whose corners bend
        /// beyond the angle.
        /// </summary>
        public int SplitKinkyFaces(double kinkAngleRadiansTolerance) => 0;
        public int DeleteFaces(IEnumerable<int> faceIndexes) => DeleteFaces(faceIndexes, true);
        public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact)
        {
            var drop = new HashSet<int>(faceIndexes);
            int before = faces.Count;
            var kept = faces.Where((f, i) => !drop.Contains(i)).ToList();
            faces.Clear(); faces.AddRange(kept);
            if (compact) mesh.Vertices.CullUnused();
            return before - faces.Count;
        }
        public Mesh ExtractFaces(IEnumerable<int> faceIndices)
        {
            var list = faceIndices.ToList();
            var m = mesh.ExtractFaces(list);
            DeleteFaces(list, true);
            return m;
        }
        public int[] ToIntArray(bool asTriangles)
        {
            var r = new List<int>();
            foreach (var f in faces)
            {
                if (!asTriangles) { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.D); }
                else if (f.IsTriangle) { r.Add(f.A); r.Add(f.B); r.Add(f.C); }
                else { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.A); r.Add(f.C); r.Add(f.D); }
            }
            return r.ToArray();
        }
        public int[] ToIntArray(bool asTriangles, out List<int> replacedIndices) { replacedIndices = new List<int>(); return ToIntArray(asTriangles); }

        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh mesh;
        readonly List<Vector3f> normals = new List<Vector3f>();
        internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }
        public int Count { get => normals.Count; set { while (normals.Count > value) normals.RemoveAt(normals.Count - 1); } }
        public Vector3f this[int index] { get => normals[index]; set => normals[index] = value; }
        public int Add(Vector3f n) { normals.Add(n); return normals.Count - 1; }
        public int Add(Vector3d n) => Add((Vector3f)n);
        public int Add(float x, float y, float z) => Add(new Vector3f(x, y, z));
        public int Add(double x, double y, double z) => Add(new Vector3f((float)x, (float)y, (float)z));
        public bool SetNormal(int index, Vector3f n) { normals[index] = n; return true; }
        public bool SetNormals(Vector3f[] ns) { normals.Clear(); normals.AddRange(ns); return true; }
        public void Clear() => normals.Clear();
        public void Destroy() => normals.Clear();
        public float[] ToFloatArray() => normals.SelectMany(n => new[] { n.X, n.Y, n.Z }).ToArray();

        /// <summary>Each vertex normal is the area-weighted mean of its faces' normals.</summary>
        public bool ComputeNormals()
        {
            var acc = new Vector3d[mesh.Vertices.Count];
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var v = mesh.Vertices;
                Point3d a = v.Point3dAt(f.A), b = v.Point3dAt(f.B), c = v.Point3dAt(f.C), d = v.Point3dAt(f.D);
                var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
                acc[f.A] += n; acc[f.B] += n; acc[f.C] += n;
                if (f.IsQuad) acc[f.D] += n;
            }
            normals.Clear();
            foreach (var n in acc) { var u = n; u.Unitize(); normals.Add((Vector3f)u); }
            return true;
        }
        public IEnumerator<Vector3f> GetEnumerator() => normals.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh mesh;
        readonly List<Vector3f> normals = new List<Vector3f>();
        internal MeshFaceNormalList(Mesh mesh) { this.mesh = mesh; }
        public int Count { get => normals.Count; set { while (normals.Count > value) normals.RemoveAt(normals.Count - 1); } }
        public Vector3f this[int index] { get => normals[index]; set => normals[index] = value; }
        public int AddFaceNormal(Vector3f n) { normals.Add(n); return normals.Count - 1; }
        public int AddFaceNormal(Vector3d n) => AddFaceNormal((Vector3f)n);
        public int AddFaceNormal(double x, double y, double z) => AddFaceNormal(new Vector3f((float)x, (float)y, (float)z));
        public void Clear() => normals.Clear();
        public bool ComputeFaceNormals()
        {
            normals.Clear();
            for (int i = 0; i < mesh.Faces.Count; i++) normals.Add((Vector3f)mesh.FaceNormal(i));
            return true;
        }
        public IEnumerator<Vector3f> GetEnumerator() => normals.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        readonly Mesh mesh;
        readonly List<Color> colors = new List<Color>();
        internal MeshVertexColorList(Mesh mesh) { this.mesh = mesh; }
        public int Count { get => colors.Count; set { while (colors.Count > value) colors.RemoveAt(colors.Count - 1); while (colors.Count < value) colors.Add(Color.Black); } }
        public int Capacity { get => colors.Capacity; set => colors.Capacity = Math.Max(value, colors.Count); }
        public Color this[int index] { get => colors[index]; set => colors[index] = value; }
        public int Add(Color c) { colors.Add(c); return colors.Count - 1; }
        public int Add(int r, int g, int b) => Add(Color.FromArgb(r, g, b));
        public bool SetColor(int index, Color c) { colors[index] = c; return true; }
        public bool SetColor(int index, int r, int g, int b) => SetColor(index, Color.FromArgb(r, g, b));
        public bool SetColors(Color[] cs) { colors.Clear(); colors.AddRange(cs); return true; }
        public void AppendColors(Color[] cs) => colors.AddRange(cs);
        public void Clear() => colors.Clear();
        public void Destroy() => colors.Clear();
        public bool CreateMonotoneMesh(Color baseColor) { colors.Clear(); for (int i = 0; i < mesh.Vertices.Count; i++) colors.Add(baseColor); return true; }
        public int[] ToARGBArray() => colors.Select(c => c.ToArgb()).ToArray();
        public IEnumerator<Color> GetEnumerator() => colors.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTextureCoordinateList : List<Point2f>
    {
        public void Clear(bool _) => Clear();
    }
}
