// Stand-in for the host program (RhinoCommon, Rhino 8): a Brep that is a box or wraps a mesh and
// meshes to it, curves held as polylines, surfaces and extrusions as meshes, and the ray and curve
// intersections the plug-ins call. No NURBS kernel here. Not Rhino itself; see stubs/README.md.
namespace Rhino.Geometry
{
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }

    /// <summary>A boundary representation held as a mesh (a box is meshed as its six sides).</summary>
    public class Brep : GeometryBase
    {
        Mesh mesh;
        public Brep() { mesh = new Mesh(); }
        Brep(Mesh mesh) { this.mesh = mesh; }

        public override ObjectType ObjectType => ObjectType.Brep;
        public override bool IsValid => mesh != null && mesh.Faces.Count > 0;
        public bool IsSolid => mesh.IsClosed;
        public bool IsSurface => Faces.Count == 1;
        public Collections.BrepFaceList Faces => new Collections.BrepFaceList(this);
        public Collections.BrepEdgeList Edges => new Collections.BrepEdgeList(mesh);

        internal Mesh ToMesh() => mesh?.DuplicateMesh();

        public static Brep CreateFromBox(BoundingBox box) => box.IsValid ? CreateFromBox(new Box(box)) : null;
        public static Brep CreateFromBox(Box box) => box.IsValid ? new Brep(Mesh.CreateFromBox(box, 1, 1, 1)) : null;
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners.ToArray();
            if (c.Length != 8) return null;
            var m = new Mesh();
            foreach (var p in c) m.Vertices.Add(p);
            m.Faces.AddFace(0, 3, 2, 1); m.Faces.AddFace(4, 5, 6, 7);
            m.Faces.AddFace(0, 1, 5, 4); m.Faces.AddFace(1, 2, 6, 5);
            m.Faces.AddFace(2, 3, 7, 6); m.Faces.AddFace(3, 0, 4, 7);
            m.Normals.ComputeNormals();
            return new Brep(m);
        }
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles) => mesh == null ? null : new Brep(mesh.DuplicateMesh());
        public static Brep CreateFromSurface(Surface surface) => surface == null ? null : new Brep(surface.ToMesh());
        public static Brep CreateFromSphere(Sphere sphere) => sphere.ToBrep();
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop == null || !inputLoop.TryGetPolyline(out var pl) || !pl.IsClosed) return null;
            if (Plane.FitPlaneToPoints(pl, out var plane) != PlaneFitResult.Success) return null;
            var m = Mesh.CreateFromTessellation(pl, null, plane, false);
            return m == null ? null : new[] { new Brep(m) };
        }
        public static Brep[] JoinBreps(IEnumerable<Brep> breps, double tolerance)
        {
            var m = new Mesh();
            foreach (var b in breps) if (b?.mesh != null) m.Append(b.mesh);
            m.Vertices.CombineIdentical(true, true);
            return new[] { new Brep(m) };
        }

        public override BoundingBox GetBoundingBox(bool accurate) => mesh.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) => mesh.Transform(xform);
        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep() => new Brep(mesh.DuplicateMesh());
        public double GetVolume() => mesh.Volume();
        public double GetVolume(double relativeTolerance, double absoluteTolerance) => GetVolume();
        public double GetArea() => mesh.Area();
        public Point3d ClosestPoint(Point3d testPoint) => mesh.ClosestPoint(testPoint);
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => mesh.IsPointInside(point, tolerance, strictlyIn);
        public bool MergeCoplanarFaces(double tolerance) => false;
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance) => false;
        public void Standardize() { }
        public void Compact() => mesh.Compact();
        public Brep[] Split(Brep cutter, double intersectionTolerance) => new[] { DuplicateBrep() };
        public Curve[] DuplicateEdgeCurves() => Edges.Select(e => (Curve)e).ToArray();
        public Curve[] DuplicateEdgeCurves(bool nakedOnly) => DuplicateEdgeCurves();
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
            => (mesh.GetNakedEdges() ?? new Polyline[0]).Select(p => (Curve)new PolylineCurve(p)).ToArray();
    }

    /// <summary>A curve held as a polyline: lines, polylines and sampled circles.</summary>
    public abstract class Curve : GeometryBase
    {
        protected internal Polyline Points { get; protected set; } = new Polyline();
        public override ObjectType ObjectType => ObjectType.Curve;
        public override bool IsValid => Points.Count >= 2;
        public Interval Domain { get => new Interval(0, Math.Max(1, Points.SegmentCount)); set { } }
        public bool IsClosed => Points.IsClosed;
        public Point3d PointAtStart => Points.Count > 0 ? Points[0] : Point3d.Unset;
        public Point3d PointAtEnd => Points.Count > 0 ? Points[Points.Count - 1] : Point3d.Unset;
        public int SpanCount => Points.SegmentCount;
        public int Degree => 1;
        public Point3d PointAt(double t) => Points.PointAt(t);
        public Vector3d TangentAt(double t)
        {
            int i = Math.Clamp((int)Math.Floor(t), 0, Math.Max(0, Points.SegmentCount - 1));
            var d = Points.SegmentAt(i).Direction; d.Unitize(); return d;
        }
        public Vector3d TangentAtStart => TangentAt(0);
        public Vector3d TangentAtEnd => TangentAt(Points.SegmentCount);
        public double GetLength() => Points.Length;
        public double GetLength(double tolerance) => Points.Length;
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => Points.Count < 3 || (Plane.FitPlaneToPoints(Points, out _, out double dev) == PlaneFitResult.Success && dev <= Math.Max(tolerance, 1e-9));
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            return Plane.FitPlaneToPoints(Points, out plane, out double dev) == PlaneFitResult.Success && dev <= Math.Max(tolerance, 1e-9);
        }
        public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(Points); return Points.Count >= 2; }
        public bool ClosestPoint(Point3d testPoint, out double t) { t = Points.ClosestParameter(testPoint); return Points.Count >= 2; }
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = Points.ClosestParameter(testPoint);
            return maximumDistance <= 0 || Points.PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            double len = GetLength();
            var r = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? segmentCount : segmentCount - 1); i++) r.Add(ParameterAtLength(len * i / segmentCount));
            return r.ToArray();
        }
        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByCount(segmentCount, includeEnds);
            points = t.Select(PointAt).ToArray();
            return t;
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double len = GetLength();
            if (!(segmentLength > 0)) return null;
            var r = new List<double>();
            for (double s = includeEnds ? 0 : segmentLength; s <= len + 1e-12; s += segmentLength) r.Add(ParameterAtLength(Math.Min(s, len)));
            return r.ToArray();
        }
        double ParameterAtLength(double s)
        {
            for (int i = 0; i < Points.SegmentCount; i++)
            {
                double l = Points.SegmentAt(i).Length;
                if (s <= l || i == Points.SegmentCount - 1) return i + (l > 0 ? Math.Min(1, s / l) : 0);
                s -= l;
            }
            return 0;
        }
        public Point3d PointAtLength(double length) => PointAt(ParameterAtLength(length));
        /// <summary>Even-odd containment of a point in the closed curve, seen in the plane.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            plane.ClosestParameter(testPoint, out var px, out var py);
            bool inside = false;
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                plane.ClosestParameter(Points[i], out var x0, out var y0);
                plane.ClosestParameter(Points[i + 1], out var x1, out var y1);
                var seg = new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));
                if (seg.DistanceTo(new Point3d(px, py, 0), true) <= tolerance) return PointContainment.Coincident;
                if ((y0 > py) != (y1 > py) && px < (x1 - x0) * (py - y0) / (y1 - y0) + x0) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }
        public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, RhinoMath.ZeroTolerance);

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);
        public override bool Transform(Transform xform) { Points.Transform(xform); return true; }
        public override GeometryBase Duplicate() => DuplicateCurve();
        public Curve DuplicateCurve() => new PolylineCurve(Points);
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Points);
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Points);
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) => new PolylineCurve(Points);
        public bool Reverse() { Points.Reverse(); return true; }

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null;
            return new PolylineCurve(curve.Points.Select(plane.ClosestPoint));
        }
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => new PolylineCurve(points);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots) => new PolylineCurve(points);
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) => new PolylineCurve(points);
        /// <summary>Joins curves whose ends meet within the tolerance, end to start or reversed.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, RhinoMath.ZeroTolerance);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var open = inputCurves.Where(c => c != null && c.Points.Count >= 2).Select(c => new Polyline(c.Points)).ToList();
            var result = new List<Curve>();
            double tol = Math.Max(joinTolerance, 1e-12);
            while (open.Count > 0)
            {
                var chain = open[0]; open.RemoveAt(0);
                bool grew = true;
                while (grew && !chain.IsClosed)
                {
                    grew = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var c = open[i];
                        if (chain[chain.Count - 1].DistanceTo(c[0]) <= tol) { chain.AddRange(c.Skip(1)); }
                        else if (chain[chain.Count - 1].DistanceTo(c[c.Count - 1]) <= tol) { c.Reverse(); chain.AddRange(c.Skip(1)); }
                        else if (chain[0].DistanceTo(c[c.Count - 1]) <= tol) { chain.InsertRange(0, c.Take(c.Count - 1)); }
                        else if (chain[0].DistanceTo(c[0]) <= tol) { c.Reverse(); chain.InsertRange(0, c.Take(c.Count - 1)); }
                        else continue;
                        open.RemoveAt(i); grew = true; break;
                    }
                }
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points) { Points = new Polyline(points); }
        public PolylineCurve(Polyline polyline) { Points = new Polyline(polyline); }
        public int PointCount => Points.Count;
        public Point3d Point(int index) => Points[index];
        public Polyline ToPolyline() => new Polyline(Points);
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) { Points = new Polyline(new[] { line.From, line.To }); }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public Line Line => new Line(Points[0], Points[Points.Count - 1]);
    }

    public class NurbsCurve : Curve
    {
        public NurbsCurve(IEnumerable<Point3d> points) { Points = new Polyline(points); }
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points) => new NurbsCurve(points);
    }

    /// <summary>A surface held as a mesh.</summary>
    public abstract class Surface : GeometryBase
    {
        internal abstract Mesh ToMesh();
        public override ObjectType ObjectType => ObjectType.Surface;
        public bool IsSolid => ToMesh()?.IsClosed ?? false;
        public override BoundingBox GetBoundingBox(bool accurate) => ToMesh()?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
        public Brep ToBrep() => Brep.CreateFromSurface(this);
    }

    public class PlaneSurface : Surface
    {
        Plane plane; Interval x, y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { this.plane = plane; x = xExtents; y = yExtents; }
        internal override Mesh ToMesh() => Mesh.CreateFromPlane(plane, x, y, 1, 1);
        public override bool Transform(Transform xform) { plane.Transform(xform); return true; }
        public override GeometryBase Duplicate() => new PlaneSurface(plane, x, y);
    }

    /// <summary>A planar outline pushed along a direction, held as its closed mesh.</summary>
    public class Extrusion : Surface
    {
        Mesh mesh;
        Extrusion(Mesh mesh) { this.mesh = mesh; }
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPolyline(out var pl) || !planarCurve.TryGetPlane(out var plane)) return null;
            var m = new Mesh();
            var up = plane.ZAxis * height;
            int n = pl.Count;
            foreach (var p in pl) m.Vertices.Add(p);
            foreach (var p in pl) m.Vertices.Add(p + up);
            for (int i = 0; i + 1 < n; i++) m.Faces.AddFace(i, i + 1, n + i + 1, n + i);
            if (cap && pl.IsClosed)
            {
                var bottom = Mesh.CreateFromTessellation(pl, null, plane, false);
                if (bottom != null)
                {
                    var top = bottom.DuplicateMesh(); top.Translate(up);
                    bottom.Flip(true, true, true);
                    m.Append(bottom); m.Append(top);
                }
            }
            m.Vertices.CombineIdentical(true, true);
            m.Normals.ComputeNormals();
            return new Extrusion(m);
        }
        internal override Mesh ToMesh() => mesh.DuplicateMesh();
        public new Brep ToBrep() => Brep.CreateFromMesh(mesh, true);
        public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
        public override bool Transform(Transform xform) => mesh.Transform(xform);
        public override GeometryBase Duplicate() => new Extrusion(mesh.DuplicateMesh());
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFace
    {
        internal BrepFace(Brep brep, int index) { Brep = brep; FaceIndex = index; }
        public Brep Brep { get; }
        public int FaceIndex { get; }
        public Brep DuplicateFace(bool duplicateMeshes) => Brep.DuplicateBrep();
    }

    /// <summary>The Brep's faces: one face for the whole wrapped mesh.</summary>
    public class BrepFaceList : List<BrepFace>
    {
        internal BrepFaceList(Brep brep) { if (brep.IsValid) Add(new BrepFace(brep, 0)); }
    }

    /// <summary>The Brep's edges: the mesh's edges as line curves.</summary>
    public class BrepEdgeList : List<LineCurve>
    {
        internal BrepEdgeList(Mesh mesh)
        {
            if (mesh == null) return;
            var seen = new HashSet<(int, int)>();
            foreach (var f in mesh.Faces)
            {
                int n = f.IsTriangle ? 3 : 4;
                for (int i = 0; i < n; i++)
                {
                    int a = f[i], b = f[(i + 1) % n];
                    if (seen.Add(a < b ? (a, b) : (b, a))) Add(new LineCurve(mesh.Vertices.Point3dAt(a), mesh.Vertices.Point3dAt(b)));
                }
            }
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Distance along the ray to the first mesh hit, or a negative value when none.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray) => MeshRay(mesh, ray, out _);
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            meshFaceIndices = null;
            if (mesh == null) return -1;
            double best = double.MaxValue;
            var faces = new List<int>();
            foreach (var (a, b, c, face) in mesh.Triangles())
            {
                if (!RayTriangle(ray.Position, ray.Direction, a, b, c, out var t) || t < 0) continue;
                if (t < best - 1e-12) { best = t; faces.Clear(); faces.Add(face); }
                else if (Math.Abs(t - best) <= 1e-12 && !faces.Contains(face)) faces.Add(face);
            }
            if (faces.Count == 0) return -1;
            meshFaceIndices = faces.ToArray();
            // Rhino reports the ray parameter: distance in units of the direction's length.
            return best;
        }

        /// <summary>Möller-Trumbore: the ray parameter t where position + t*direction meets the triangle.</summary>
        internal static bool RayTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c, out double t)
        {
            t = 0;
            Vector3d e1 = b - a, e2 = c - a;
            var p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-14) return false;
            double inv = 1.0 / det;
            var s = o - a;
            double u = (s * p) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) return false;
            var q = Vector3d.CrossProduct(s, e1);
            double v = (d * q) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) return false;
            t = (e2 * q) * inv;
            return true;
        }

        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            double best = double.MaxValue;
            foreach (var g in geometry)
            {
                var m = g as Mesh ?? (g as Brep)?.ToMesh();
                double t = MeshRay(m, ray);
                if (t >= 0 && t < best) best = t;
            }
            return best == double.MaxValue ? new Point3d[0] : new[] { ray.PointAt(best) };
        }

        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0];
            var hits = new List<Point3d>();
            var mesh = brep?.ToMesh();
            if (curve == null || mesh == null) { intersectionPoints = new Point3d[0]; return false; }
            curve.TryGetPolyline(out var pl);
            for (int i = 0; i < pl.SegmentCount; i++)
            {
                var seg = pl.SegmentAt(i);
                foreach (var (a, b, c, _) in mesh.Triangles())
                    if (RayTriangle(seg.From, seg.Direction, a, b, c, out var t) && t >= -tolerance && t <= 1 + tolerance)
                    {
                        var p = seg.PointAt(t);
                        if (!hits.Any(h => h.DistanceTo(p) <= tolerance)) hits.Add(p);
                    }
            }
            intersectionPoints = hits.ToArray();
            return true;
        }

        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            double den = line.Direction * plane.ZAxis;
            lineParameter = 0;
            if (Math.Abs(den) < 1e-14) return false;
            lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / den;
            return true;
        }
    }
}
