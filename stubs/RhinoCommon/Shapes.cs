// Stand-in for the host program (RhinoCommon, Rhino 8): planes, transforms, intervals,
// bounding boxes, boxes, lines, polylines, rays, circles and spheres with the plain math the
// plug-ins rely on. Not Rhino itself; see stubs/README.md.
using System.Globalization;

namespace Rhino.Geometry
{
    public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }

    public struct Plane : IEquatable<Plane>
    {
        Point3d origin;
        Vector3d xaxis, yaxis, zaxis;

        public Plane(Point3d origin, Vector3d normal)
        {
            this.origin = origin;
            zaxis = normal; zaxis.Unitize();
            xaxis = default; xaxis.PerpendicularTo(zaxis); xaxis.Unitize();
            yaxis = Vector3d.CrossProduct(zaxis, xaxis); yaxis.Unitize();
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            this.origin = origin;
            xaxis = xDirection; xaxis.Unitize();
            // Y is made square to X within the span of the two directions.
            yaxis = yDirection - (yDirection * xaxis) * xaxis; yaxis.Unitize();
            zaxis = Vector3d.CrossProduct(xaxis, yaxis); zaxis.Unitize();
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Plane(Plane other) { this = other; }

        public Point3d Origin { get => origin; set => origin = value; }
        public Vector3d XAxis { get => xaxis; set => xaxis = value; }
        public Vector3d YAxis { get => yaxis; set => yaxis = value; }
        public Vector3d ZAxis { get => zaxis; set => zaxis = value; }
        public Vector3d Normal => zaxis;
        public double OriginX { get => origin.X; set => origin.X = value; }
        public double OriginY { get => origin.Y; set => origin.Y = value; }
        public double OriginZ { get => origin.Z; set => origin.Z = value; }
        /// <summary>
        /// Only the origin, the X axis's validity and the Z axis's unit length are checked here; Y
        /// and how square the axes are go unchecked. Rhino also requires an orthonormal frame, so a
        /// plane whose X and Z are not perpendicular passes here but not there.
        /// </summary>
        public bool IsValid => origin.IsValid && xaxis.IsValid && !zaxis.IsZero && Math.Abs(zaxis.Length - 1) < 1e-6;

        public static Plane WorldXY => new Plane { origin = Point3d.Origin, xaxis = Vector3d.XAxis, yaxis = Vector3d.YAxis, zaxis = Vector3d.ZAxis };
        public static Plane WorldYZ => new Plane { origin = Point3d.Origin, xaxis = Vector3d.YAxis, yaxis = Vector3d.ZAxis, zaxis = Vector3d.XAxis };
        public static Plane WorldZX => new Plane { origin = Point3d.Origin, xaxis = Vector3d.ZAxis, yaxis = Vector3d.XAxis, zaxis = Vector3d.YAxis };
        public static Plane Unset => new Plane { origin = Point3d.Unset, xaxis = Vector3d.Unset, yaxis = Vector3d.Unset, zaxis = Vector3d.Unset };

        public Point3d PointAt(double u, double v) => origin + u * xaxis + v * yaxis;
        public Point3d PointAt(double u, double v, double w) => origin + u * xaxis + v * yaxis + w * zaxis;
        public bool ClosestParameter(Point3d p, out double s, out double t)
        {
            var d = p - origin;
            s = d * xaxis; t = d * yaxis;
            return true;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out var s, out var t); return PointAt(s, t); }
        public double DistanceTo(Point3d p) => (p - origin) * zaxis;
        public bool RemapToPlaneSpace(Point3d p, out Point3d mapped)
        {
            var d = p - origin;
            mapped = new Point3d(d * xaxis, d * yaxis, d * zaxis);
            return true;
        }
        public double[] GetPlaneEquation() => new[] { zaxis.X, zaxis.Y, zaxis.Z, -(zaxis * (Vector3d)origin) };
        public void Flip() { var x = xaxis; xaxis = yaxis; yaxis = x; zaxis = -zaxis; }
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, origin));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Translate(Vector3d delta) { origin += delta; return true; }
        public bool Transform(Transform xf)
        {
            var o = xf * origin;
            var x = xf * (origin + xaxis) - o;
            var y = xf * (origin + yaxis) - o;
            this = new Plane(o, x, y);
            return true;
        }

        /// <summary>Least-squares plane through the points (normal from the smallest eigenvector).</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
            => FitPlaneToPoints(points, out plane, out _);
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            var pts = points?.ToList() ?? new List<Point3d>();
            plane = Unset; maximumDeviation = 0;
            if (pts.Count < 3) return PlaneFitResult.Failure;
            double cx = pts.Average(p => p.X), cy = pts.Average(p => p.Y), cz = pts.Average(p => p.Z);
            var c = new Point3d(cx, cy, cz);
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var p in pts)
            {
                var d = p - c;
                xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z; yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
            }
            // Normal: the cross product of the two most independent rows of the covariance matrix
            // (the direction of least spread when the points are near a plane).
            var r0 = new Vector3d(xx, xy, xz); var r1 = new Vector3d(xy, yy, yz); var r2 = new Vector3d(xz, yz, zz);
            var n0 = Vector3d.CrossProduct(r1, r2); var n1 = Vector3d.CrossProduct(r0, r2); var n2 = Vector3d.CrossProduct(r0, r1);
            var n = n0;
            if (n1.SquareLength > n.SquareLength) n = n1;
            if (n2.SquareLength > n.SquareLength) n = n2;
            if (n.IsTiny(1e-24))
            {
                // Degenerate spread: pick any normal square to the dominant direction.
                var dir = r0.SquareLength >= r1.SquareLength && r0.SquareLength >= r2.SquareLength ? r0 : r1.SquareLength >= r2.SquareLength ? r1 : r2;
                if (dir.IsTiny(1e-24)) return PlaneFitResult.Failure;
                n.PerpendicularTo(dir);
            }
            plane = new Plane(c, n);
            var pl = plane;
            maximumDeviation = pts.Max(p => Math.Abs(pl.DistanceTo(p)));
            return PlaneFitResult.Success;
        }

        public static bool operator ==(Plane a, Plane b) => a.origin == b.origin && a.xaxis == b.xaxis && a.yaxis == b.yaxis && a.zaxis == b.zaxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane o) => this == o;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => HashCode.Combine(origin, xaxis, yaxis, zaxis);
        public override string ToString() => $"Origin={origin} XAxis={xaxis}, YAxis={yaxis}, ZAxis={zaxis}";
    }

    /// <summary>A 4x4 transformation matrix acting on column vectors (Rhino's convention).</summary>
    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonal) : this() { M00 = M11 = M22 = M33 = diagonal; }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform(0.0);
        public static Transform Unset { get { var t = new Transform(RhinoMath.UnsetValue); return t; } }
        /// <summary>
        /// Only M00 and M33 are tested in this stub, unlike Rhino, which requires every entry to be
        /// a valid double. A NaN in a translation or rotation entry therefore still counts as valid
        /// here.
        /// </summary>
        public bool IsValid => RhinoMath.IsValidDouble(M00) && RhinoMath.IsValidDouble(M33);
        public bool IsIdentity => this == Identity;

        /// <summary>
        /// Out-of-range indices do not throw in this stub, unlike Rhino, which throws
        /// IndexOutOfRangeException. The getter sends any row or column outside 0..2, negatives
        /// included, to the last one. The setter writes the field at row*4+column, so (0,5) lands
        /// in M11 and anything outside 0..14 lands in M33.
        /// </summary>
        public double this[int row, int column]
        {
            get => row switch
            {
                0 => column switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 },
                1 => column switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 },
                2 => column switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 },
                _ => column switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 },
            };
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t;
        }
        public static Transform Scale(Point3d anchor, double factor)
        {
            var s = Identity; s.M00 = s.M11 = s.M22 = factor;
            return Translation((Vector3d)anchor) * s * Translation(-(Vector3d)anchor);
        }
        public static Transform Scale(Plane plane, double x, double y, double z)
        {
            var toWorld = ChangeBasis(plane, Plane.WorldXY);
            var fromWorld = ChangeBasis(Plane.WorldXY, plane);
            var s = Identity; s.M00 = x; s.M11 = y; s.M22 = z;
            return toWorld * s * fromWorld;
        }
        public static Transform Rotation(double angleRadians, Point3d center) => Rotation(angleRadians, Vector3d.ZAxis, center);
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
            => Rotation(Math.Sin(angleRadians), Math.Cos(angleRadians), axis, center);
        public static Transform Rotation(double sinAngle, double cosAngle, Vector3d axis, Point3d center)
        {
            var a = axis; a.Unitize();
            double s = sinAngle, c = cosAngle, t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            var p = (Vector3d)center;
            return Translation(p) * r * Translation(-p);
        }
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            var a = startDirection; a.Unitize();
            var b = endDirection; b.Unitize();
            var axis = Vector3d.CrossProduct(a, b);
            double s = axis.Length, c = a * b;
            if (s < 1e-12)
            {
                if (c > 0) return Identity;
                axis.PerpendicularTo(a);
                return Rotation(0.0, -1.0, axis, rotationCenter);
            }
            return Rotation(s, c, axis, rotationCenter);
        }
        /// <summary>Maps plane0's coordinates onto plane1's (a point at (u,v,w) on plane0 goes to (u,v,w) on plane1).</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => ChangeBasis(plane1, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, plane0);
        /// <summary>Coordinates relative to plane0 become coordinates relative to plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // world = O0 + M0 * c0  ->  c1 = M1^T (world - O1)
            var m0 = Identity;
            m0.M00 = plane0.XAxis.X; m0.M01 = plane0.YAxis.X; m0.M02 = plane0.ZAxis.X; m0.M03 = plane0.Origin.X;
            m0.M10 = plane0.XAxis.Y; m0.M11 = plane0.YAxis.Y; m0.M12 = plane0.ZAxis.Y; m0.M13 = plane0.Origin.Y;
            m0.M20 = plane0.XAxis.Z; m0.M21 = plane0.YAxis.Z; m0.M22 = plane0.ZAxis.Z; m0.M23 = plane0.Origin.Z;
            var m1 = Identity;
            m1.M00 = plane1.XAxis.X; m1.M01 = plane1.XAxis.Y; m1.M02 = plane1.XAxis.Z;
            m1.M10 = plane1.YAxis.X; m1.M11 = plane1.YAxis.Y; m1.M12 = plane1.YAxis.Z;
            m1.M20 = plane1.ZAxis.X; m1.M21 = plane1.ZAxis.Y; m1.M22 = plane1.ZAxis.Z;
            return m1 * Translation(-(Vector3d)plane1.Origin) * m0;
        }
        public static Transform Mirror(Plane mirrorPlane)
        {
            var n = mirrorPlane.ZAxis; n.Unitize();
            var t = Identity;
            t.M00 = 1 - 2 * n.X * n.X; t.M01 = -2 * n.X * n.Y; t.M02 = -2 * n.X * n.Z;
            t.M10 = -2 * n.Y * n.X; t.M11 = 1 - 2 * n.Y * n.Y; t.M12 = -2 * n.Y * n.Z;
            t.M20 = -2 * n.Z * n.X; t.M21 = -2 * n.Z * n.Y; t.M22 = 1 - 2 * n.Z * n.Z;
            var o = (Vector3d)mirrorPlane.Origin;
            return Translation(o) * t * Translation(-o);
        }
        public static Transform Multiply(Transform a, Transform b) => a * b;

        public Transform Transpose()
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i];
            return r;
        }
        public bool TryGetInverse(out Transform inverse)
        {
            // Gauss-Jordan elimination with partial pivoting.
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) { inverse = ZeroTransformation; return false; }
                if (p != c) for (int j = 0; j < 8; j++) (a[p, j], a[c, j]) = (a[c, j], a[p, j]);
                double d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    if (f != 0) for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                }
            }
            inverse = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inverse[i, j] = a[i, j + 4];
            return true;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
            double y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform m, Vector3d v) { v.Transform(m); return v; }
        public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform o) => this == o;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => HashCode.Combine(M00, M11, M22, M03, M13, M23);
    }

    public struct Interval : IEquatable<Interval>
    {
        double t0, t1;
        public Interval(double t0, double t1) { this.t0 = t0; this.t1 = t1; }
        public Interval(Interval other) { t0 = other.t0; t1 = other.t1; }
        public double T0 { get => t0; set => t0 = value; }
        public double T1 { get => t1; set => t1 = value; }
        /// <summary>
        /// Any index of 0 or below reads or writes T0 and anything above reads or writes T1, so [5]
        /// gives T1 and [-1] gives T0. Rhino accepts only 0 and 1 and throws
        /// IndexOutOfRangeException for any other index.
        /// </summary>
        public double this[int i] { get => i <= 0 ? t0 : t1; set { if (i <= 0) t0 = value; else t1 = value; } }
        public double Min => Math.Min(t0, t1);
        public double Max => Math.Max(t0, t1);
        public double Mid => 0.5 * (t0 + t1);
        public double Length => t1 - t0;
        public bool IsValid => RhinoMath.IsValidDouble(t0) && RhinoMath.IsValidDouble(t1);
        public bool IsIncreasing => IsValid && t0 < t1;
        public bool IsDecreasing => IsValid && t0 > t1;
        public bool IsSingleton => IsValid && t0 == t1;
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double ParameterAt(double normalized) => (1 - normalized) * t0 + normalized * t1;
        public double NormalizedParameterAt(double value) => t1 == t0 ? 0 : (value - t0) / (t1 - t0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public bool IncludesParameter(double t, bool strict) => strict ? t > Min && t < Max : IncludesParameter(t);
        public bool IncludesInterval(Interval o) => IncludesParameter(o.t0) && IncludesParameter(o.t1);
        public void MakeIncreasing() { if (t0 > t1) Swap(); }
        public void Swap() { (t0, t1) = (t1, t0); }
        public void Grow(double value)
        {
            if (!IsValid) { t0 = t1 = value; return; }
            if (IsDecreasing) Swap();
            if (value < t0) t0 = value;
            if (value > t1) t1 = value;
        }
        public static Interval FromUnion(Interval a, Interval b) => new Interval(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
        public static Interval FromIntersection(Interval a, Interval b)
        {
            double lo = Math.Max(a.Min, b.Min), hi = Math.Min(a.Max, b.Max);
            return lo <= hi ? new Interval(lo, hi) : Unset;
        }
        public static bool operator ==(Interval a, Interval b) => a.t0 == b.t0 && a.t1 == b.t1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public static Interval operator +(Interval a, double d) => new Interval(a.t0 + d, a.t1 + d);
        public static Interval operator -(Interval a, double d) => new Interval(a.t0 - d, a.t1 - d);
        public static Interval operator *(Interval a, double d) => new Interval(a.t0 * d, a.t1 * d);
        public bool Equals(Interval o) => this == o;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => HashCode.Combine(t0, t1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", t0, t1);
    }

    public struct BoundingBox : IEquatable<BoundingBox>
    {
        Point3d min, max;
        public BoundingBox(Point3d min, Point3d max) { this.min = min; this.max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        { min = new Point3d(minX, minY, minZ); max = new Point3d(maxX, maxY, maxZ); }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            if (points != null) foreach (var p in points) Union(p);
        }
        public BoundingBox(IEnumerable<Point3d> points, Transform xform) : this(points?.Select(p => xform * p)) { }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        public Point3d Min { get => min; set => min = value; }
        public Point3d Max { get => max; set => max = value; }
        public bool IsValid => min.IsValid && max.IsValid && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;
        public Point3d Center => 0.5 * (min + max);
        public Vector3d Diagonal => max - min;
        public double Area { get { var d = Diagonal; return IsValid ? 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X) : 0; } }
        public double Volume { get { var d = Diagonal; return IsValid ? d.X * d.Y * d.Z : 0; } }

        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { min = max = p; return; }
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Union(other.min); Union(other.max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public static BoundingBox Union(BoundingBox a, Point3d p) { a.Union(p); return a; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(
                new Point3d(Math.Max(a.min.X, b.min.X), Math.Max(a.min.Y, b.min.Y), Math.Max(a.min.Z, b.min.Z)),
                new Point3d(Math.Min(a.max.X, b.max.X), Math.Min(a.max.Y, b.max.Y), Math.Min(a.max.Z, b.max.Z)));
            return r.IsValid ? r : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > min.X && p.X < max.X && p.Y > min.Y && p.Y < max.Y && p.Z > min.Z && p.Z < max.Z
            : p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y && p.Z >= min.Z && p.Z <= max.Z);
        public bool Contains(BoundingBox b) => Contains(b.min) && Contains(b.max);
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double x, double y, double z)
        {
            if (!IsValid) return;
            min = new Point3d(min.X - x, min.Y - y, min.Z - z);
            max = new Point3d(max.X + x, max.Y + y, max.Z + z);
        }
        public void MakeValid()
        {
            min = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            max = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
        }
        public Point3d PointAt(double tx, double ty, double tz) => new Point3d(min.X + tx * (max.X - min.X), min.Y + ty * (max.Y - min.Y), min.Z + tz * (max.Z - min.Z));
        public Point3d ClosestPoint(Point3d p) => new Point3d(Math.Clamp(p.X, min.X, max.X), Math.Clamp(p.Y, min.Y, max.Y), Math.Clamp(p.Z, min.Z, max.Z));
        /// <summary>Corners in Rhino's order: the bottom four counter-clockwise from Min, then the top four.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            return new[]
            {
                new Point3d(min.X, min.Y, min.Z), new Point3d(max.X, min.Y, min.Z), new Point3d(max.X, max.Y, min.Z), new Point3d(min.X, max.Y, min.Z),
                new Point3d(min.X, min.Y, max.Z), new Point3d(max.X, min.Y, max.Z), new Point3d(max.X, max.Y, max.Z), new Point3d(min.X, max.Y, max.Z),
            };
        }
        public Line[] GetEdges()
        {
            var c = GetCorners();
            if (c == null) return null;
            return new[]
            {
                new Line(c[0], c[1]), new Line(c[1], c[2]), new Line(c[2], c[3]), new Line(c[3], c[0]),
                new Line(c[4], c[5]), new Line(c[5], c[6]), new Line(c[6], c[7]), new Line(c[7], c[4]),
                new Line(c[0], c[4]), new Line(c[1], c[5]), new Line(c[2], c[6]), new Line(c[3], c[7]),
            };
        }
        public bool Transform(Transform xf)
        {
            var c = GetCorners();
            if (c == null) return false;
            this = new BoundingBox(c.Select(p => xf * p));
            return true;
        }
        public Brep ToBrep() => IsValid ? Brep.CreateFromBox(this) : null;

        public static bool operator ==(BoundingBox a, BoundingBox b) => a.min == b.min && a.max == b.max;
        public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);
        public bool Equals(BoundingBox o) => this == o;
        public override bool Equals(object obj) => obj is BoundingBox b && this == b;
        public override int GetHashCode() => HashCode.Combine(min, max);
        public override string ToString() => $"{min} - {max}";
    }

    /// <summary>An oriented box: a plane and three intervals along its axes.</summary>
    public struct Box : IEquatable<Box>
    {
        Plane plane;
        Interval x, y, z;
        public Box(BoundingBox bbox)
        {
            plane = Plane.WorldXY;
            x = new Interval(bbox.Min.X, bbox.Max.X); y = new Interval(bbox.Min.Y, bbox.Max.Y); z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { plane = basePlane; x = xSize; y = ySize; z = zSize; }
        public Box(Plane basePlane, BoundingBox bbox)
        {
            plane = basePlane;
            x = new Interval(bbox.Min.X, bbox.Max.X); y = new Interval(bbox.Min.Y, bbox.Max.Y); z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }
        public Box(Plane basePlane, IEnumerable<Point3d> points)
        {
            plane = basePlane;
            var bb = BoundingBox.Empty;
            foreach (var p in points) { basePlane.RemapToPlaneSpace(p, out var q); bb.Union(q); }
            x = new Interval(bb.Min.X, bb.Max.X); y = new Interval(bb.Min.Y, bb.Max.Y); z = new Interval(bb.Min.Z, bb.Max.Z);
        }

        public static Box Empty => new Box(Plane.WorldXY, new Interval(0, 0), new Interval(0, 0), new Interval(0, 0));
        public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);

        public Plane Plane { get => plane; set => plane = value; }
        public Interval X { get => x; set => x = value; }
        public Interval Y { get => y; set => y = value; }
        public Interval Z { get => z; set => z = value; }
        public bool IsValid => plane.IsValid && x.IsValid && y.IsValid && z.IsValid && x.Length != 0 && y.Length != 0 && z.Length != 0;
        public Point3d Center => plane.PointAt(x.Mid, y.Mid, z.Mid);
        public double Volume => Math.Abs(x.Length * y.Length * z.Length);
        public double Area => 2 * (Math.Abs(x.Length * y.Length) + Math.Abs(y.Length * z.Length) + Math.Abs(z.Length * x.Length));
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public Point3d PointAt(double tx, double ty, double tz) => plane.PointAt(x.ParameterAt(tx), y.ParameterAt(ty), z.ParameterAt(tz));
        public Point3d[] GetCorners()
        {
            if (!plane.IsValid) return null;
            var p = plane;
            Point3d At(double a, double b, double c) => p.PointAt(a, b, c);
            return new[]
            {
                At(x.T0, y.T0, z.T0), At(x.T1, y.T0, z.T0), At(x.T1, y.T1, z.T0), At(x.T0, y.T1, z.T0),
                At(x.T0, y.T0, z.T1), At(x.T1, y.T0, z.T1), At(x.T1, y.T1, z.T1), At(x.T0, y.T1, z.T1),
            };
        }
        public bool Contains(Point3d point) => Contains(point, false);
        public bool Contains(Point3d point, bool strict)
        {
            plane.RemapToPlaneSpace(point, out var q);
            return strict ? x.IncludesParameter(q.X, true) && y.IncludesParameter(q.Y, true) && z.IncludesParameter(q.Z, true)
                          : x.IncludesParameter(q.X) && y.IncludesParameter(q.Y) && z.IncludesParameter(q.Z);
        }
        public Point3d ClosestPoint(Point3d point)
        {
            plane.RemapToPlaneSpace(point, out var q);
            return plane.PointAt(Math.Clamp(q.X, x.Min, x.Max), Math.Clamp(q.Y, y.Min, y.Max), Math.Clamp(q.Z, z.Min, z.Max));
        }
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double ax, double ay, double az)
        {
            x.MakeIncreasing(); y.MakeIncreasing(); z.MakeIncreasing();
            x = new Interval(x.T0 - ax, x.T1 + ax); y = new Interval(y.T0 - ay, y.T1 + ay); z = new Interval(z.T0 - az, z.T1 + az);
        }
        public bool Transform(Transform xform)
        {
            // Keeps an orthogonal frame: the plane is moved, the sizes are scaled along each axis.
            var o = PointAt(0, 0, 0);
            var ex = xform * PointAt(1, 0, 0) - xform * o;
            var ey = xform * PointAt(0, 1, 0) - xform * o;
            var ez = xform * PointAt(0, 0, 1) - xform * o;
            var np = new Plane(xform * o, ex, ey);
            this = new Box(np, new Interval(0, ex.Length), new Interval(0, ey.Length), new Interval(0, ez.Length * Math.Sign(ez * np.ZAxis)));
            return true;
        }
        public bool MakeValid() { x.MakeIncreasing(); y.MakeIncreasing(); z.MakeIncreasing(); return IsValid; }
        public Brep ToBrep() => Brep.CreateFromBox(this);

        public static bool operator ==(Box a, Box b) => a.plane == b.plane && a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Box a, Box b) => !(a == b);
        public bool Equals(Box o) => this == o;
        public override bool Equals(object obj) => obj is Box b && this == b;
        public override int GetHashCode() => HashCode.Combine(plane, x, y, z);
    }

    public struct Line : IEquatable<Line>
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
        public Line(Point3d start, Vector3d direction, double length) { var d = direction; d.Unitize(); From = start; To = start + d * length; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) { From = new Point3d(x0, y0, z0); To = new Point3d(x1, y1, z1); }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public double FromX { get => From.X; set => From.X = value; }
        public double FromY { get => From.Y; set => From.Y = value; }
        public double FromZ { get => From.Z; set => From.Z = value; }
        public double ToX { get => To.X; set => To.X = value; }
        public double ToY { get => To.Y; set => To.Y = value; }
        public double ToZ { get => To.Z; set => To.Z = value; }
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public Point3d PointAt(double t) => From + (To - From) * t;
        public Point3d PointAtLength(double distance) => From + UnitTangent * distance;
        public double ClosestParameter(Point3d p)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 > 0 ? ((p - From) * d) / l2 : 0;
        }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public double MinimumDistanceTo(Point3d p) => DistanceTo(p, true);
        public void Flip() { (From, To) = (To, From); }
        public bool Extend(double distanceFrom, double distanceTo)
        {
            var u = UnitTangent;
            From -= u * distanceFrom; To += u * distanceTo;
            return true;
        }
        public bool Transform(Transform xf) { From = xf * From; To = xf * To; return true; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To });
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line o) => this == o;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => HashCode.Combine(From, To);
        public override string ToString() => $"{From},{To}";
    }

    public class Polyline : Rhino.Collections.Point3dList
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        /// <summary>
        /// Only the point count is checked here. Rhino also rejects invalid points and zero-length
        /// segments, so { A, A } is valid in this stub but not in Rhino.
        /// </summary>
        public bool IsValid => Count >= 2;
        /// <summary>
        /// Three points already count here when the first and last lie within ZeroTolerance, so {
        /// A, B, A } is closed. Rhino needs at least four points before a polyline can be closed.
        /// </summary>
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        public Line[] GetSegments() { var s = new Line[SegmentCount]; for (int i = 0; i < s.Length; i++) s[i] = SegmentAt(i); return s; }
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            int i = (int)Math.Floor(t);
            if (i < 0) return this[0];
            if (i >= SegmentCount) return this[Count - 1];
            return SegmentAt(i).PointAt(t - i);
        }
        public double ClosestParameter(Point3d p)
        {
            double best = double.MaxValue, bt = 0;
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = SegmentAt(i);
                double t = Math.Clamp(s.ClosestParameter(p), 0, 1);
                double d = s.PointAt(t).DistanceToSquared(p);
                if (d < best) { best = d; bt = i + t; }
            }
            return bt;
        }
        public Point3d ClosestPoint(Point3d p) => PointAt(ClosestParameter(p));
        public Point3d CenterPoint()
        {
            if (Count == 0) return Point3d.Unset;
            int n = IsClosed ? Count - 1 : Count;
            var c = Point3d.Origin;
            for (int i = 0; i < n; i++) c += (Vector3d)this[i];
            return c / n;
        }
        public BoundingBox BoundingBox => new BoundingBox(this);
        public void Transform(Transform xf) { for (int i = 0; i < Count; i++) this[i] = xf * this[i]; }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
        public Polyline Duplicate() => new Polyline(this);
        public static Polyline CreateInscribedPolygon(Circle circle, int sideCount)
        {
            var pl = new Polyline();
            for (int i = 0; i <= sideCount; i++) pl.Add(circle.PointAt(2 * Math.PI * (i % sideCount) / sideCount));
            return pl;
        }
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Circle
    {
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Point3d center, double radius) : this(Plane.WorldXY, radius) { var p = Plane; p.Origin = center; Plane = p; }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Plane plane, Point3d center, double radius) { plane.Origin = center; Plane = plane; Radius = radius; }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public double Circumference => 2 * Math.PI * Radius;
        public bool IsValid => Plane.IsValid && Radius > 0;
        /// <summary>
        /// The box is grown from 64 sampled points, which are the angles 0, π/32 and so on. An
        /// axis-aligned circle hits its extremes exactly, but a tilted one can come out slightly
        /// small. Rhino computes the exact box of the circle.
        /// </summary>
        public BoundingBox BoundingBox { get { var bb = BoundingBox.Empty; for (int i = 0; i < 64; i++) bb.Union(PointAt(2 * Math.PI * i / 64)); return bb; } }
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = -Math.Sin(t) * Plane.XAxis + Math.Cos(t) * Plane.YAxis; v.Unitize(); return v; }
        public Point3d ClosestPoint(Point3d p)
        {
            Plane.ClosestParameter(p, out var s, out var t);
            if (s == 0 && t == 0) return PointAt(0);
            return PointAt(Math.Atan2(t, s));
        }
        public NurbsCurve ToNurbsCurve() => ToNurbsCurve(64);
        /// <summary>
        /// The curve is built through segments + 1 sampled points, with the last equal to the
        /// first, so 64 segments give 65 points. Rhino returns an exact rational circle. With
        /// segments = 0, i % segments throws DivideByZeroException.
        /// </summary>
        public NurbsCurve ToNurbsCurve(int segments)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i <= segments; i++) pts.Add(PointAt(2 * Math.PI * (i % segments) / segments));
            return new NurbsCurve(pts);
        }
    }

    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { EquatorialPlane = new Plane(center, Vector3d.ZAxis); Radius = radius; }
        public Sphere(Plane equatorialPlane, double radius) { EquatorialPlane = equatorialPlane; Radius = radius; }
        public Plane EquatorialPlane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => EquatorialPlane.Origin;
        public bool IsValid => EquatorialPlane.IsValid && Radius > 0;
        public BoundingBox BoundingBox { get { var r = new Vector3d(Radius, Radius, Radius); return new BoundingBox(Center - r, Center + r); } }
        public Point3d ClosestPoint(Point3d p) { var d = p - Center; if (!d.Unitize()) d = Vector3d.ZAxis; return Center + d * Radius; }
        /// <summary>
        /// The Brep is made from a 24 by 16 mesh of the sphere, so it only approximates the
        /// surface. Rhino returns an exact spherical surface.
        /// </summary>
        public Brep ToBrep() => Brep.CreateFromMesh(Mesh.CreateFromSphere(this, 24, 16), true);
    }

    /// <summary>Point search structure (a plain list scanned per query here).</summary>
    public class RTree
    {
        readonly List<(Point3d P, int Id)> items = new();
        public int Count => items.Count;
        public bool Insert(Point3d point, int elementId) { items.Add((point, elementId)); return true; }
        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
        {
            double r2 = sphere.Radius * sphere.Radius;
            foreach (var (p, id) in items)
            {
                if (p.DistanceToSquared(sphere.Center) > r2) continue;
                var a = new RTreeEventArgs(id);
                callback(this, a);
                if (a.Cancel) break;
            }
            return true;
        }
    }

    public class RTreeEventArgs : EventArgs
    {
        public RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
        public bool Cancel { get; set; }
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane;
            plane.ClosestParameter(cornerA, out var s0, out var t0);
            plane.ClosestParameter(cornerB, out var s1, out var t1);
            X = new Interval(s0, s1); Y = new Interval(t0, t1);
        }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public double Area => Width * Height;
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        public Point3d Corner(int index) => index switch
        {
            0 => Plane.PointAt(X.T0, Y.T0),
            1 => Plane.PointAt(X.T1, Y.T0),
            2 => Plane.PointAt(X.T1, Y.T1),
            _ => Plane.PointAt(X.T0, Y.T1),
        };
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();
        public BoundingBox BoundingBox => new BoundingBox(new[] { Corner(0), Corner(1), Corner(2), Corner(3) });
    }
}

namespace Rhino.Collections
{
    using Rhino.Geometry;

    /// <summary>A list of points (RhinoList in the host).</summary>
    public class Point3dList : List<Point3d>
    {
        public Point3dList() { }
        public Point3dList(int capacity) : base(capacity) { }
        public Point3dList(IEnumerable<Point3d> points) : base(points ?? Array.Empty<Point3d>()) { }
        public Point3dList(params Point3d[] points) : base(points) { }
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public BoundingBox BoundingBox => new BoundingBox(this);
        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public int ClosestIndex(Point3d p)
        {
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < Count; i++) { double d = this[i].DistanceToSquared(p); if (d < bd) { bd = d; best = i; } }
            return best;
        }
        public static int ClosestIndexInList(IList<Point3d> list, Point3d p)
        {
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < list.Count; i++) { double d = list[i].DistanceToSquared(p); if (d < bd) { bd = d; best = i; } }
            return best;
        }
    }
}
