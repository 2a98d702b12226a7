// Stand-in for the host program (RhinoCommon, Rhino 8): a Brep that is a box or wraps a mesh and
// meshes to it, curves held as polylines, surfaces and extrusions as meshes, and the ray and curve
// intersections the plug-ins call. No NURBS kernel here. Not Rhino itself; see stubs/README.md.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }

    /// <summary>
    /// A boundary representation made of planar polygon faces: a box has six, a Brep made from a
    /// mesh has one per mesh face (as the host's trimmed-triangle conversion does). It meshes to
    /// its faces. No trimming or NURBS surfaces here.
    /// </summary>
    public class Brep : GeometryBase
    {
        internal readonly List<Polyline> loops = new List<Polyline>();

        public Brep() { }
        internal Brep(IEnumerable<Polyline> faces) { foreach (var f in faces) AddLoop(f); }

        internal void AddLoop(IEnumerable<Point3d> points)
        {
            var pl = new Polyline(points);
            if (pl.Count > 0 && !pl.IsClosed) pl.Add(pl[0]);
            if (pl.Count >= 4) loops.Add(pl);
        }

        public override ObjectType ObjectType => ObjectType.Brep;
        public override bool IsValid => loops.Count > 0;
        public bool IsSolid => loops.Count > 0 && EdgeUse().Values.All(c => c == 2);
        public bool IsSurface => loops.Count == 1;
        public Collections.BrepFaceList Faces => new Collections.BrepFaceList(this);
        public Collections.BrepSurfaceList Surfaces => new Collections.BrepSurfaceList(this);
        public Collections.BrepEdgeList Edges => new Collections.BrepEdgeList(EdgeUse().Keys.Select(k => new Line(k.Item1, k.Item2)));

        /// <summary>How often each edge (as an unordered pair of end points) is used by a face.</summary>
        Dictionary<(Point3d, Point3d), int> EdgeUse()
        {
            var use = new Dictionary<(Point3d, Point3d), int>();
            foreach (var pl in loops)
                for (int i = 0; i + 1 < pl.Count; i++)
                {
                    var a = pl[i]; var b = pl[i + 1];
                    var k = a.CompareTo(b) <= 0 ? (a, b) : (b, a);
                    use[k] = use.TryGetValue(k, out var c) ? c + 1 : 1;
                }
            return use;
        }

        /// <summary>The faces tessellated into one welded mesh.</summary>
        internal Mesh ToMesh()
        {
            var m = new Mesh();
            foreach (var pl in loops) m.Append(FaceMesh(pl));
            m.Vertices.CombineIdentical(true, true);
            m.Normals.ComputeNormals();
            return m;
        }

        internal static Mesh FaceMesh(Polyline loop)
        {
            var pts = loop.Take(loop.Count - 1).ToList();
            var m = new Mesh();
            if (pts.Count == 3 || pts.Count == 4)
            {
                foreach (var p in pts) m.Vertices.Add(p);
                if (pts.Count == 3) m.Faces.AddFace(0, 1, 2); else m.Faces.AddFace(0, 1, 2, 3);
                return m;
            }
            var plane = FacePlane(loop);
            return Mesh.CreateFromTessellation(pts, null, plane, false) ?? m;
        }

        /// <summary>The face's plane, its normal following the loop's winding (Newell's method).</summary>
        internal static Plane FacePlane(Polyline loop)
        {
            var n = Vector3d.Zero;
            var c = Vector3d.Zero;
            int count = loop.Count - 1;
            for (int i = 0; i < count; i++)
            {
                var a = loop[i]; var b = loop[i + 1];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
                c += (Vector3d)a;
            }
            var origin = (Point3d)(c / Math.Max(1, count));
            var x = loop[1] - loop[0];
            var plane = new Plane(origin, n);
            if (!x.IsTiny() && !Vector3d.CrossProduct(x, n).IsTiny()) plane = new Plane(origin, x, Vector3d.CrossProduct(n, x));
            return plane;
        }

        public static Brep CreateFromBox(BoundingBox box) => box.IsValid ? CreateFromBox(new Box(box)) : null;
        public static Brep CreateFromBox(Box box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;
        public static Brep CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners?.ToArray();
            if (c == null || c.Length != 8) return null;
            // Outward faces, counter-clockwise seen from outside (corners in the host's order).
            return new Brep(new[]
            {
                new Polyline(new[] { c[0], c[3], c[2], c[1] }), new Polyline(new[] { c[4], c[5], c[6], c[7] }),
                new Polyline(new[] { c[0], c[1], c[5], c[4] }), new Polyline(new[] { c[1], c[2], c[6], c[5] }),
                new Polyline(new[] { c[2], c[3], c[7], c[6] }), new Polyline(new[] { c[3], c[0], c[4], c[7] }),
            });
        }
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            if (mesh == null) return null;
            var b = new Brep();
            foreach (var f in mesh.Faces)
            {
                var v = mesh.Vertices;
                if (f.IsTriangle) b.AddLoop(new[] { v.Point3dAt(f.A), v.Point3dAt(f.B), v.Point3dAt(f.C) });
                else b.AddLoop(new[] { v.Point3dAt(f.A), v.Point3dAt(f.B), v.Point3dAt(f.C), v.Point3dAt(f.D) });
            }
            return b;
        }
        public static Brep CreateFromSurface(Surface surface) => surface?.ToBrep();
        public static Brep CreateFromSphere(Sphere sphere) => sphere.ToBrep();
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop == null || !inputLoop.TryGetPolyline(out var pl) || !pl.IsClosed || !inputLoop.IsPlanar(tolerance)) return null;
            return new[] { new Brep(new[] { pl }) };
        }
        /// <summary>
        /// Rhino's CreatePlanarBreps with several loops treats curves lying inside others as holes.
        /// This stub builds one separate hole-free Brep per closed planar polyline loop and
        /// silently drops any loop that fails.
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
            => inputLoops.Select(c => CreatePlanarBreps(c, tolerance)).Where(b => b != null).SelectMany(b => b).ToArray();
        /// <summary>
        /// Rhino joins Breps that share edges within the tolerance, can return several Breps, and
        /// gives null when it fails. This stub ignores the tolerance, matches no edges, and always
        /// returns one Brep that holds every face of every non-null input.
        /// </summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> breps, double tolerance)
        {
            var b = new Brep();
            foreach (var x in breps) if (x != null) b.loops.AddRange(x.loops.Select(l => new Polyline(l)));
            return new[] { b };
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(loops.SelectMany(l => l));
        public override bool Transform(Transform xform) { foreach (var l in loops) l.Transform(xform); return true; }
        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep() => new Brep(loops.Select(l => new Polyline(l)));
        public double GetVolume() => ToMesh().Volume();
        /// <summary>
        /// Rhino uses the relative and absolute tolerances for the volume computation. This stub
        /// ignores both and measures the welded face mesh instead.
        /// </summary>
        public double GetVolume(double relativeTolerance, double absoluteTolerance) => GetVolume();
        public double GetArea() => ToMesh().Area();
        public Point3d ClosestPoint(Point3d testPoint) => ToMesh().ClosestPoint(testPoint);
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => ToMesh().IsPointInside(point, tolerance, strictlyIn);
        /// <summary>Faces here are already single planar polygons: nothing to merge.</summary>
        public bool MergeCoplanarFaces(double tolerance) => false;
        /// <summary>
        /// Rhino merges adjacent coplanar faces and returns true when it merged any. This stub
        /// never changes the faces and always returns false.
        /// </summary>
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance) => false;
        /// <summary>
        /// Rhino's Standardize reworks the Brep's faces, edges and trims. Here the body is empty
        /// and nothing changes.
        /// </summary>
        public void Standardize() { }
        /// <summary>
        /// Rhino's Compact removes unused Brep elements. Here the body is empty and nothing
        /// changes.
        /// </summary>
        public void Compact() { }
        public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);
        public Curve[] DuplicateEdgeCurves(bool nakedOnly)
            => EdgeUse().Where(kv => !nakedOnly || kv.Value == 1).Select(kv => (Curve)new LineCurve(kv.Key.Item1, kv.Key.Item2)).ToArray();
        /// <summary>
        /// Rhino uses the outer and inner flags to pick which naked edges to return. This stub
        /// ignores both and returns every edge used by only one face.
        /// </summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) => DuplicateEdgeCurves(true);
    }

    /// <summary>A curve held as a polyline: lines, polylines and sampled circles.</summary>
    public abstract class Curve : GeometryBase
    {
        protected internal Polyline Points { get; protected set; } = new Polyline();
        public override ObjectType ObjectType => ObjectType.Curve;
        public override bool IsValid => Points.Count >= 2;
        /// <summary>
        /// Rhino's Domain setter reparameterizes the curve. This stub ignores the assigned value,
        /// so the domain always stays 0 to the segment count, or 0 to 1 when there are fewer than
        /// two segments.
        /// </summary>
        public Interval Domain { get => new Interval(0, Math.Max(1, Points.SegmentCount)); set { } }
        public bool IsClosed => Points.IsClosed;
        public Point3d PointAtStart => Points.Count > 0 ? Points[0] : Point3d.Unset;
        public Point3d PointAtEnd => Points.Count > 0 ? Points[Points.Count - 1] : Point3d.Unset;
        public int SpanCount => Points.SegmentCount;
        /// <summary>
        /// Rhino reports the curve's real degree, for example 3 for a typical interpolated curve.
        /// This stub always answers 1, because every curve here is a polyline.
        /// </summary>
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
        /// <summary>
        /// Rhino uses these tolerances and length limits to build an approximating polyline. This
        /// stub ignores every argument and copies the held points.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Points);
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) => new PolylineCurve(Points);
        public bool Reverse() { Points.Reverse(); return true; }

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null;
            return new PolylineCurve(curve.Points.Select(plane.ClosestPoint));
        }
        /// <summary>
        /// Rhino builds a smooth NURBS curve of the requested degree and knot style through the
        /// points. This stub ignores the degree and knots and returns the points joined by straight
        /// segments.
        /// </summary>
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

    /// <summary>A circle as a curve (a closed 64-segment polyline here).</summary>
    public class ArcCurve : Curve
    {
        public ArcCurve(Circle circle) { Points = circle.ToNurbsCurve().Points; }
    }

    public class NurbsCurve : Curve
    {
        public NurbsCurve(IEnumerable<Point3d> points) { Points = new Polyline(points); }
        /// <summary>
        /// Rhino builds a NURBS curve of the given degree from these control points, periodic if
        /// asked. This stub ignores both the periodic flag and the degree and keeps a polyline
        /// through the points.
        /// </summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points) => new NurbsCurve(points);
    }

    /// <summary>A surface: here a planar polygon (a Brep face) or a plane rectangle.</summary>
    public abstract class Surface : GeometryBase
    {
        internal abstract Polyline Loop { get; }
        internal virtual Mesh ToMesh() => Brep.FaceMesh(Loop);
        public override ObjectType ObjectType => ObjectType.Surface;
        public bool IsSolid => false;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Loop);
        public Brep ToBrep() => new Brep(new[] { new Polyline(Loop) });
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Brep.FacePlane(Loop);
            var pl = plane;
            return Loop.All(p => Math.Abs(pl.DistanceTo(p)) <= Math.Max(tolerance, 1e-9));
        }
        /// <summary>The parameter range along the face plane's X (direction 0) or Y (direction 1).</summary>
        public Interval Domain(int direction)
        {
            var plane = Brep.FacePlane(Loop);
            var values = Loop.Select(p => { plane.ClosestParameter(p, out var s, out var t); return direction == 0 ? s : t; }).ToList();
            return new Interval(values.Min(), values.Max());
        }
        public Vector3d NormalAt(double u, double v) => Brep.FacePlane(Loop).Normal;
        public Point3d PointAt(double u, double v) => Brep.FacePlane(Loop).PointAt(u, v);
    }

    public class PlaneSurface : Surface
    {
        Plane plane; Interval x, y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { this.plane = plane; x = xExtents; y = yExtents; }
        internal override Polyline Loop => new Rectangle3d(plane, x, y).ToPolyline();
        public override bool Transform(Transform xform) { plane.Transform(xform); return true; }
        public override GeometryBase Duplicate() => new PlaneSurface(plane, x, y);
    }

    /// <summary>A planar outline pushed along its plane's normal, held as its Brep.</summary>
    public class Extrusion : GeometryBase
    {
        readonly Brep brep;
        Extrusion(Brep brep) { this.brep = brep; }
        public override ObjectType ObjectType => ObjectType.Extrusion;
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPolyline(out var pl) || !planarCurve.TryGetPlane(out var plane)) return null;
            var up = plane.ZAxis * height;
            var b = new Brep();
            for (int i = 0; i + 1 < pl.Count; i++) b.AddLoop(new[] { pl[i], pl[i + 1], pl[i + 1] + up, pl[i] + up });
            if (cap && pl.IsClosed)
            {
                var bottom = new Polyline(pl); bottom.Reverse();
                b.AddLoop(bottom);
                b.AddLoop(pl.Select(p => p + up));
            }
            return new Extrusion(b);
        }
        public Brep ToBrep() => brep.DuplicateBrep();
        public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
        public Mesh GetMesh(MeshType meshType) => brep.ToMesh();
        public override BoundingBox GetBoundingBox(bool accurate) => brep.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) => brep.Transform(xform);
        public override GeometryBase Duplicate() => new Extrusion(brep.DuplicateBrep());
    }

    public enum SilhouetteType { None = 0, Projecting = 1, TangentProjects = 2, Tangent = 4, Crease = 8, Boundary = 16, DraftCurve = 32 }

    /// <summary>
    /// An outline of geometry seen along a direction: the edges bounding its faces that turn
    /// towards the viewer (the other side's faces where none do), joined into curves.
    /// </summary>
    public class Silhouette
    {
        public Curve Curve { get; private set; }
        public SilhouetteType SilhouetteType { get; private set; }

        /// <summary>
        /// Rhino uses the silhouette type as a filter for which kinds of outline to compute, and
        /// also uses the angle tolerance. This stub ignores both, returns only the outline of
        /// front-facing triangles (or back-facing ones when none face the camera), and tags every
        /// result as Boundary.
        /// </summary>
        public static Silhouette[] Compute(GeometryBase geometry, SilhouetteType silhouetteType,
            Vector3d parallelCameraDirection, double tolerance, double angleToleranceRadians)
        {
            Mesh mesh = geometry switch
            {
                Mesh m => m,
                Brep b => b.ToMesh(),
                Extrusion e => e.GetMesh(MeshType.Render),
                Surface s => s.ToMesh(),
                _ => null,
            };
            if (mesh == null) return Array.Empty<Silhouette>();
            var front = new Dictionary<(Point3d, Point3d), int>();
            var back = new Dictionary<(Point3d, Point3d), int>();
            foreach (var (a, b, c, _) in mesh.Triangles())
            {
                double facing = Vector3d.CrossProduct(b - a, c - a) * parallelCameraDirection;
                if (Math.Abs(facing) <= 1e-12) continue;
                var use = facing < 0 ? front : back;
                foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                {
                    var k = p.CompareTo(q) <= 0 ? (p, q) : (q, p);
                    use[k] = use.TryGetValue(k, out var n) ? n + 1 : 1;
                }
            }
            var edges = (front.Count > 0 ? front : back).Where(kv => kv.Value == 1)
                .Select(kv => (Curve)new LineCurve(kv.Key.Item1, kv.Key.Item2));
            return Curve.JoinCurves(edges, Math.Max(tolerance, 1e-9))
                .Select(curve => new Silhouette { Curve = curve, SilhouetteType = SilhouetteType.Boundary }).ToArray();
        }
    }

    /// <summary>A face of a Brep: a planar polygon.</summary>
    public class BrepFace : Surface
    {
        internal BrepFace(Brep brep, int index) { Brep = brep; FaceIndex = index; }
        public Brep Brep { get; }
        public int FaceIndex { get; }
        internal override Polyline Loop => Brep.loops[FaceIndex];
        public BrepLoop OuterLoop => new BrepLoop(Loop);
        public override bool Transform(Transform xform) { Loop.Transform(xform); return true; }
        public override GeometryBase Duplicate() => DuplicateFace(false);
        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { new Polyline(Loop) });
        /// <summary>Trimming a face by curves needs a surface kernel, which this stand-in lacks: no split (null).</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance) => null;
    }

    public class BrepLoop
    {
        readonly Polyline loop;
        internal BrepLoop(Polyline loop) { this.loop = loop; }
        public Curve To3dCurve() => new PolylineCurve(loop);
    }

}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IReadOnlyList<BrepFace>
    {
        readonly Brep brep;
        internal BrepFaceList(Brep brep) { this.brep = brep; }
        public int Count => brep.loops.Count;
        public BrepFace this[int index] => new BrepFace(brep, index);
        /// <summary>Planar polygon faces have no kinks to split.</summary>
        public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;
        public IEnumerator<BrepFace> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepSurfaceList : IReadOnlyList<Surface>
    {
        readonly Brep brep;
        internal BrepSurfaceList(Brep brep) { this.brep = brep; }
        public int Count => brep.loops.Count;
        public Surface this[int index] => new BrepFace(brep, index);
        public IEnumerator<Surface> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The Brep's edges as line curves.</summary>
    public class BrepEdgeList : List<LineCurve>
    {
        internal BrepEdgeList(IEnumerable<Line> lines) { foreach (var l in lines) Add(new LineCurve(l)); }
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

        /// <summary>
        /// Rhino reflects the ray off the hit surfaces up to maxReflections times and returns one
        /// point per bounce. This stub ignores that count, tests only meshes and Breps, and returns
        /// at most the first hit.
        /// </summary>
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

        /// <summary>
        /// Rhino reports the stretches where the curve lies on the Brep as overlap curves. This
        /// stub always returns an empty overlap array and returns true whenever both the curve and
        /// the Brep are non-null.
        /// </summary>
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
