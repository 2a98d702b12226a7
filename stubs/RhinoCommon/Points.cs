// Stand-in for the host program (RhinoCommon, Rhino 8): points and vectors with their plain
// math, only the members the plug-ins call. Not Rhino itself; see stubs/README.md.
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public Point3d(Point3f p) { X = p.X; Y = p.Y; Z = p.Z; }
        public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double this[int i]
        {
            get => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new IndexOutOfRangeException();
            set { if (i == 0) X = value; else if (i == 1) Y = value; else if (i == 2) Z = value; else throw new IndexOutOfRangeException(); }
        }

        public double DistanceTo(Point3d o) => Math.Sqrt(DistanceToSquared(o));
        public double DistanceToSquared(Point3d o) { double dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return dx * dx + dy * dy + dz * dz; }
        public void Transform(Transform xf) => this = xf * this;
        public bool EpsilonEquals(Point3d o, double eps) => Math.Abs(X - o.X) <= eps && Math.Abs(Y - o.Y) <= eps && Math.Abs(Z - o.Z) <= eps;
        public static Point3d Add(Point3d p, Vector3d v) => p + v;
        public static Vector3d Subtract(Point3d a, Point3d b) => a - b;
        public static Point3d Multiply(Point3d p, double t) => p * t;
        public static Point3d Divide(Point3d p, double t) => p / t;

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Vector3f v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Vector3d v, Point3d p) => p + v;
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => p * t;
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static implicit operator Point3d(Point2d p) => new Point3d(p.X, p.Y, 0);

        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public int CompareTo(Point3d o) => X != o.X ? X.CompareTo(o.X) : Y != o.Y ? Y.CompareTo(o.Y) : Z.CompareTo(o.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point3f : IEquatable<Point3f>
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Point3f Origin => new Point3f(0, 0, 0);
        public static Point3f Unset => new Point3f(RhinoMath.UnsetSingle, RhinoMath.UnsetSingle, RhinoMath.UnsetSingle);
        public bool IsValid => X != RhinoMath.UnsetSingle && float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
        public double DistanceTo(Point3f o) => ((Point3d)this).DistanceTo(o);
        public void Transform(Transform xf) { var p = xf * (Point3d)this; X = (float)p.X; Y = (float)p.Y; Z = (float)p.Z; }
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3f operator +(Point3f p, Vector3f v) => new Point3f(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);
        public bool Equals(Point3f o) => this == o;
        public override bool Equals(object obj) => obj is Point3f p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point2d : IEquatable<Point2d>
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(Point3d p) { X = p.X; Y = p.Y; }
        public static Point2d Origin => new Point2d(0, 0);
        public static Point2d Unset => new Point2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);
        public double DistanceTo(Point2d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool Equals(Point2d o) => this == o;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
        public Point2f(double x, double y) { X = (float)x; Y = (float)y; }
    }

    public struct Vector2d
    {
        public double X, Y;
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public bool Unitize() { double l = Length; if (l <= 0) return false; X /= l; Y /= l; return true; }
        public static Vector2d operator *(Vector2d v, double t) => new Vector2d(v.X * t, v.Y * t);
    }

    public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public Vector3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public Vector3d(Vector3f v) { X = v.X; Y = v.Y; Z = v.Z; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double this[int i]
        {
            get => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new IndexOutOfRangeException();
            set { if (i == 0) X = value; else if (i == 1) Y = value; else if (i == 2) Z = value; else throw new IndexOutOfRangeException(); }
        }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsUnitVector => Math.Abs(Length - 1) <= RhinoMath.SqrtEpsilon;
        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);
        public bool IsTiny(double tol) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;

        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || !IsValid) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xf)
        {
            double x = xf.M00 * X + xf.M01 * Y + xf.M02 * Z;
            double y = xf.M10 * X + xf.M11 * Y + xf.M12 * Z;
            double z = xf.M20 * X + xf.M21 * Y + xf.M22 * Z;
            X = x; Y = y; Z = z;
        }
        public bool Rotate(double angleRadians, Vector3d axis)
        {
            Transform(Geometry.Transform.Rotation(angleRadians, axis, Point3d.Origin));
            return true;
        }
        public bool PerpendicularTo(Vector3d v)
        {
            // A vector perpendicular to v, as the host picks it: swap the two largest components.
            double ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z);
            if (ax <= ay && ax <= az) this = new Vector3d(0, -v.Z, v.Y);
            else if (ay <= ax && ay <= az) this = new Vector3d(-v.Z, 0, v.X);
            else this = new Vector3d(-v.Y, v.X, 0);
            return !IsZero;
        }
        public int IsParallelTo(Vector3d other) => IsParallelTo(other, RhinoMath.ToRadians(1.0));
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double l = Length * other.Length;
            if (!(l > 0)) return 0;
            double c = (this * other) / l;
            double ct = Math.Cos(angleTolerance);
            return c >= ct ? 1 : c <= -ct ? -1 : 0;
        }
        public bool IsPerpendicularTo(Vector3d other) => IsPerpendicularTo(other, RhinoMath.ToRadians(1.0));
        public bool IsPerpendicularTo(Vector3d other, double angleTolerance)
        {
            double l = Length * other.Length;
            return l > 0 && Math.Abs((this * other) / l) <= Math.Sin(angleTolerance);
        }
        public bool EpsilonEquals(Vector3d o, double eps) => Math.Abs(X - o.X) <= eps && Math.Abs(Y - o.Y) <= eps && Math.Abs(Z - o.Z) <= eps;

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d Multiply(Vector3d a, double t) => a * t;
        public static Vector3d Add(Vector3d a, Vector3d b) => a + b;
        public static Vector3d Subtract(Vector3d a, Vector3d b) => a - b;
        public static Vector3d Negate(Vector3d a) => -a;
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double l = a.Length * b.Length;
            if (!(l > 0)) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Clamp((a * b) / l, -1.0, 1.0));
        }
        /// <summary>
        /// A vector with no length in the plane gives an angle here, because Atan2(0, 0) is 0.
        /// RhinoCommon instead returns RhinoMath.UnsetValue when either vector, projected onto the
        /// plane, cannot be unitized.
        /// </summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            // Angle from a to b measured counter-clockwise about the plane's normal, in [0, 2pi).
            double ax = a * plane.XAxis, ay = a * plane.YAxis, bx = b * plane.XAxis, by = b * plane.YAxis;
            double ang = Math.Atan2(by, bx) - Math.Atan2(ay, ax);
            if (ang < 0) ang += 2 * Math.PI;
            return ang;
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public int CompareTo(Vector3d o) => X != o.X ? X.CompareTo(o.X) : Y != o.Y ? Y.CompareTo(o.Y) : Z.CompareTo(o.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3f : IEquatable<Vector3f>
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3f Zero => new Vector3f(0, 0, 0);
        public static Vector3f ZAxis => new Vector3f(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
        public bool Unitize() { double l = Length; if (!(l > 0)) return false; X = (float)(X / l); Y = (float)(Y / l); Z = (float)(Z / l); return true; }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        public static float operator *(Vector3f a, Vector3f b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3f operator *(Vector3f a, float t) => new Vector3f(a.X * t, a.Y * t, a.Z * t);
        public static Vector3f operator +(Vector3f a, Vector3f b) => new Vector3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3f operator -(Vector3f a) => new Vector3f(-a.X, -a.Y, -a.Z);
        public static bool operator ==(Vector3f a, Vector3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);
        public bool Equals(Vector3f o) => this == o;
        public override bool Equals(object obj) => obj is Vector3f v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }
}
