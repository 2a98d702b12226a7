// Stand-in for the host program (Grasshopper 1, Rhino 8): the data wrappers ("goo") that flow
// through parameters, with the casts callers rely on. Not Grasshopper itself; see stubs/README.md.
using System.Drawing;
using System.Globalization;
using GH_IO;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
        string ToString();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        Guid ReferenceID { get; set; }
        bool IsReferencedGeometry { get; }
        IGH_GeometricGoo DuplicateGeometry();
        BoundingBox GetBoundingBox(Transform xform);
        IGH_GeometricGoo Transform(Transform xform);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T internal_data) { m_value = internal_data; }
        protected GH_Goo(GH_Goo<T> other) { m_value = other == null ? default : other.m_value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string IsValidWhyNot => IsValid ? string.Empty : "Null value";
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();
        public virtual object ScriptVariable() => m_value;

        /// <summary>Accepts a value of the held type, or a goo that holds one.</summary>
        public virtual bool CastFrom(object source)
        {
            if (source is T t) { m_value = t; return true; }
            if (source is IGH_Goo goo && goo.ScriptVariable() is T t2) { m_value = t2; return true; }
            return false;
        }

        /// <summary>Gives the held value (or this goo) when it is of the asked type.</summary>
        public virtual bool CastTo<Q>(out Q target)
        {
            if (this is Q self) { target = self; return true; }
            if (m_value is Q q) { target = q; return true; }
            target = default;
            return false;
        }

        /// <summary>
        /// This writes nothing and still reports success, and Read below leaves the value as it
        /// was. Every goo here that does not override them is therefore archived empty in this
        /// stub: time, interval, vector, plane, line, box, mesh, brep, surface, curve and circle.
        /// In Grasshopper these standard types write their values.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T internal_data) : base(internal_data) { }
        public abstract BoundingBox Boundingbox { get; }
        public Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public override IGH_Goo Duplicate() => DuplicateGeometry();
        public abstract BoundingBox GetBoundingBox(Transform xform);
        public abstract IGH_GeometricGoo Transform(Transform xform);
    }

    /// <summary>Casts between the numeric and text goo, as the host does for wires between types.</summary>
    static class Casting
    {
        internal static object Unwrap(object source) => source is IGH_Goo g ? g.ScriptVariable() : source;

        internal static bool ToDouble(object source, out double value)
        {
            switch (Unwrap(source))
            {
                case double d: value = d; return true;
                case float f: value = f; return true;
                case int i: value = i; return true;
                case long l: value = l; return true;
                case bool b: value = b ? 1 : 0; return true;
                case string s: return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                default: value = 0; return false;
            }
        }
        internal static bool ToInt(object source, out int value)
        {
            value = 0;
            if (Unwrap(source) is string s)
                return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                    || (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ds) && Round(ds, out value));
            return ToDouble(source, out var d) && Round(d, out value);
        }
        static bool Round(double d, out int value)
        {
            value = 0;
            if (double.IsNaN(d) || d > int.MaxValue || d < int.MinValue) return false;
            value = (int)Math.Round(d, MidpointRounding.AwayFromZero);
            return true;
        }
        internal static bool ToBool(object source, out bool value)
        {
            switch (Unwrap(source))
            {
                case bool b: value = b; return true;
                case double d: value = d != 0; return true;
                case int i: value = i != 0; return true;
                case string s:
                    var t = s.Trim().ToLowerInvariant();
                    if (t is "true" or "yes" or "y" or "1") { value = true; return true; }
                    if (t is "false" or "no" or "n" or "0") { value = false; return true; }
                    break;
            }
            value = false;
            return false;
        }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public GH_Number(GH_Number other) : base(other?.m_value ?? 0) { }
        public override bool IsValid => !double.IsNaN(m_value);
        public override string TypeName => "Number";
        public override string TypeDescription => "A double precision floating point number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
        public override bool CastFrom(object source)
        {
            if (Casting.ToDouble(source, out var d)) { m_value = d; return true; }
            return false;
        }
        public override bool CastTo<Q>(out Q target)
        {
            object o = null;
            if (typeof(Q) == typeof(int) || typeof(Q) == typeof(GH_Integer)) { if (Casting.ToInt(m_value, out var i)) o = typeof(Q) == typeof(int) ? i : new GH_Integer(i); }
            else if (typeof(Q) == typeof(string) || typeof(Q) == typeof(GH_String)) o = typeof(Q) == typeof(string) ? ToString() : new GH_String(ToString());
            else if (typeof(Q) == typeof(bool) || typeof(Q) == typeof(GH_Boolean)) o = typeof(Q) == typeof(bool) ? m_value != 0 : new GH_Boolean(m_value != 0);
            else if (typeof(Q) == typeof(float)) o = (float)m_value;
            if (o is Q q) { target = q; return true; }
            return base.CastTo(out target);
        }
        public override bool Write(GH_IWriter writer) { writer.SetDouble("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetDouble("number"); return true; }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Integer";
        public override string TypeDescription => "A 32-bit signed integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
        public override bool CastFrom(object source)
        {
            if (Casting.ToInt(source, out var i)) { m_value = i; return true; }
            return false;
        }
        public override bool CastTo<Q>(out Q target)
        {
            object o = null;
            if (typeof(Q) == typeof(double) || typeof(Q) == typeof(GH_Number)) o = typeof(Q) == typeof(double) ? (double)m_value : new GH_Number(m_value);
            else if (typeof(Q) == typeof(string) || typeof(Q) == typeof(GH_String)) o = typeof(Q) == typeof(string) ? ToString() : new GH_String(ToString());
            else if (typeof(Q) == typeof(bool) || typeof(Q) == typeof(GH_Boolean)) o = typeof(Q) == typeof(bool) ? m_value != 0 : new GH_Boolean(m_value != 0);
            if (o is Q q) { target = q; return true; }
            return base.CastTo(out target);
        }
        public override bool Write(GH_IWriter writer) { writer.SetInt32("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetInt32("number"); return true; }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = string.Empty; }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
        public override string TypeDescription => "A text string";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
        public override string ToString() => m_value ?? "";
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case null: return false;
                case string s: m_value = s; return true;
                case double d: m_value = d.ToString(CultureInfo.InvariantCulture); return true;
                case IFormattable f: m_value = f.ToString(null, CultureInfo.InvariantCulture); return true;
                default: m_value = source is IGH_Goo g ? g.ToString() : v.ToString(); return true;
            }
        }
        public override bool CastTo<Q>(out Q target)
        {
            object o = null;
            if (typeof(Q) == typeof(double) || typeof(Q) == typeof(GH_Number)) { if (Casting.ToDouble(m_value, out var d)) o = typeof(Q) == typeof(double) ? d : new GH_Number(d); }
            else if (typeof(Q) == typeof(int) || typeof(Q) == typeof(GH_Integer)) { if (Casting.ToInt(m_value, out var i)) o = typeof(Q) == typeof(int) ? i : new GH_Integer(i); }
            else if (typeof(Q) == typeof(bool) || typeof(Q) == typeof(GH_Boolean)) { if (Casting.ToBool(m_value, out var b)) o = typeof(Q) == typeof(bool) ? b : new GH_Boolean(b); }
            if (o is Q q) { target = q; return true; }
            return base.CastTo(out target);
        }
        public override bool Write(GH_IWriter writer) { writer.SetString("string", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetString("string"); return true; }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override string TypeDescription => "A boolean value (True or False)";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override string ToString() => m_value ? "True" : "False";
        public override bool CastFrom(object source)
        {
            if (Casting.ToBool(source, out var b)) { m_value = b; return true; }
            return false;
        }
        public override bool CastTo<Q>(out Q target)
        {
            object o = null;
            if (typeof(Q) == typeof(double) || typeof(Q) == typeof(GH_Number)) o = typeof(Q) == typeof(double) ? (m_value ? 1.0 : 0.0) : new GH_Number(m_value ? 1 : 0);
            else if (typeof(Q) == typeof(int) || typeof(Q) == typeof(GH_Integer)) o = typeof(Q) == typeof(int) ? (m_value ? 1 : 0) : new GH_Integer(m_value ? 1 : 0);
            else if (typeof(Q) == typeof(string) || typeof(Q) == typeof(GH_String)) o = typeof(Q) == typeof(string) ? ToString() : new GH_String(ToString());
            if (o is Q q) { target = q; return true; }
            return base.CastTo(out target);
        }
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("boolean", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetBoolean("boolean"); return true; }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Colour";
        public override string TypeDescription => "An ARGB colour";
        public override IGH_Goo Duplicate() => new GH_Colour(m_value);
        public override string ToString() => $"{m_value.R},{m_value.G},{m_value.B}";
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            if (v is Color c) { m_value = c; return true; }
            if (v is string s)
            {
                var parts = s.Split(',');
                if (parts.Length >= 3 && parts.All(p => int.TryParse(p.Trim(), out _)))
                {
                    var n = parts.Select(p => Math.Clamp(int.Parse(p.Trim()), 0, 255)).ToArray();
                    m_value = n.Length == 4 ? Color.FromArgb(n[0], n[1], n[2], n[3]) : Color.FromArgb(n[0], n[1], n[2]);
                    return true;
                }
                var named = Color.FromName(s.Trim());
                if (named.IsKnownColor) { m_value = named; return true; }
            }
            return false;
        }
        public override bool Write(GH_IWriter writer) { writer.SetDrawingColor("color", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetDrawingColor("color"); return true; }
    }

    public class GH_Time : GH_Goo<DateTime>
    {
        public GH_Time() { }
        public GH_Time(DateTime value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Time";
        public override string TypeDescription => "A date and time";
        public override IGH_Goo Duplicate() => new GH_Time(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            if (v is DateTime t) { m_value = t; return true; }
            if (v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var p)) { m_value = p; return true; }
            return false;
        }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Domain";
        public override string TypeDescription => "A numeric interval";
        public override IGH_Goo Duplicate() => new GH_Interval(m_value);
        public override string ToString() => $"{m_value.T0.ToString(CultureInfo.InvariantCulture)} To {m_value.T1.ToString(CultureInfo.InvariantCulture)}";
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            if (v is Interval i) { m_value = i; return true; }
            if (Casting.ToDouble(v, out var d)) { m_value = new Interval(0, d); return true; }
            if (v is string s)
            {
                var parts = s.Split(new[] { " To ", " to ", "," }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && Casting.ToDouble(parts[0], out var a) && Casting.ToDouble(parts[1], out var b)) { m_value = new Interval(a, b); return true; }
            }
            return false;
        }
    }

    /// <summary>Holds any object; the generic parameter passes it on as is.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value is GH_ObjectWrapper w ? w.m_value : value) { }
        public override string TypeName => m_value == null ? "Null" : m_value.GetType().Name;
        public override string TypeDescription => "A wrapped object";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);
        public override string ToString() => m_value?.ToString() ?? "Null";
        public override bool CastFrom(object source) { m_value = source is IGH_Goo g ? g.ScriptVariable() : source; return true; }
        public override bool CastTo<Q>(out Q target)
        {
            if (m_value is IGH_Goo inner && inner.CastTo(out target)) return true;
            return base.CastTo(out target);
        }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override string TypeDescription => "A 3D point";
        public override string ToString() => $"{{{m_value}}}";
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Point(m_value);
        public override BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(xform * m_value, xform * m_value);
        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Point(xform * m_value);
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case Point3d p: m_value = p; return true;
                case Point3f f: m_value = f; return true;
                case Vector3d d: m_value = new Point3d(d); return true;
                case string s:
                    var parts = s.Trim('{', '}', ' ').Split(',');
                    if (parts.Length == 3 && Casting.ToDouble(parts[0], out var x) && Casting.ToDouble(parts[1], out var y) && Casting.ToDouble(parts[2], out var z)) { m_value = new Point3d(x, y, z); return true; }
                    return false;
                default: return false;
            }
        }
        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Vector3d) && (object)new Vector3d(m_value) is Q v) { target = v; return true; }
            if (typeof(Q) == typeof(GH_Vector) && (object)new GH_Vector(new Vector3d(m_value)) is Q gv) { target = gv; return true; }
            return base.CastTo(out target);
        }
        public override bool Write(GH_IWriter writer) { writer.SetPoint3D("Coordinate", new GH_IO.Types.GH_Point3D(m_value.X, m_value.Y, m_value.Z)); return true; }
        public override bool Read(GH_IReader reader) { var p = reader.GetPoint3D("Coordinate"); m_value = new Point3d(p.x, p.y, p.z); return true; }
    }

    public class GH_Vector : GH_GeometricGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Vector";
        public override string TypeDescription => "A 3D vector";
        public override string ToString() => $"{{{m_value}}}";
        public override BoundingBox Boundingbox => new BoundingBox(Point3d.Origin, new Point3d(m_value));
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Vector(m_value);
        /// <summary>
        /// This stub ignores xform and returns the untransformed box, unlike Grasshopper, where
        /// this gives the box of the transformed vector.
        /// </summary>
        public override BoundingBox GetBoundingBox(Transform xform) => Boundingbox;
        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Vector(xform * m_value);
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case Vector3d d: m_value = d; return true;
                case Vector3f f: m_value = f; return true;
                case Point3d p: m_value = new Vector3d(p); return true;
                default: return false;
            }
        }
        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Point3d) && (object)new Point3d(m_value) is Q p) { target = p; return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Plane";
        public override string TypeDescription => "A 3D plane";
        public override string ToString() => $"O({m_value.Origin}) Z({m_value.ZAxis})";
        public override BoundingBox Boundingbox => new BoundingBox(m_value.Origin, m_value.Origin);
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Plane(m_value);
        /// <summary>
        /// This stub ignores xform and returns the same origin-only box as Boundingbox, unlike
        /// Grasshopper, where the transform is applied to the plane first.
        /// </summary>
        public override BoundingBox GetBoundingBox(Transform xform) => Boundingbox;
        public override IGH_GeometricGoo Transform(Transform xform) { var p = m_value; p.Transform(xform); return new GH_Plane(p); }
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Line";
        public override string TypeDescription => "A line segment";
        public override string ToString() => $"Line (L:{m_value.Length.ToString(CultureInfo.InvariantCulture)})";
        public override BoundingBox Boundingbox => m_value.BoundingBox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Line(m_value);
        public override BoundingBox GetBoundingBox(Transform xform) { var l = m_value; l.Transform(xform); return l.BoundingBox; }
        public override IGH_GeometricGoo Transform(Transform xform) { var l = m_value; l.Transform(xform); return new GH_Line(l); }
        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Curve) || typeof(Q) == typeof(LineCurve)) { target = (Q)(object)new LineCurve(m_value); return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Box : GH_GeometricGoo<Box>
    {
        public GH_Box() { }
        public GH_Box(Box value) : base(value) { }
        public GH_Box(BoundingBox value) : base(new Box(value)) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Box";
        public override string TypeDescription => "A box";
        public override string ToString() => "Box";
        public override BoundingBox Boundingbox => m_value.BoundingBox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Box(m_value);
        public override BoundingBox GetBoundingBox(Transform xform) { var b = m_value; b.Transform(xform); return b.BoundingBox; }
        public override IGH_GeometricGoo Transform(Transform xform) { var b = m_value; b.Transform(xform); return new GH_Box(b); }
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case Box b: m_value = b; return true;
                case BoundingBox bb: m_value = new Box(bb); return true;
                case GeometryBase g: m_value = new Box(g.GetBoundingBox(true)); return g.GetBoundingBox(true).IsValid;
                default: return false;
            }
        }
        public override bool CastTo<Q>(out Q target)
        {
            object o = null;
            if (typeof(Q) == typeof(BoundingBox)) o = m_value.BoundingBox;
            else if (typeof(Q) == typeof(Brep) || typeof(Q) == typeof(GeometryBase)) o = m_value.ToBrep();
            else if (typeof(Q) == typeof(GH_Brep)) o = new GH_Brep(m_value.ToBrep());
            else if (typeof(Q) == typeof(Mesh)) o = Mesh.CreateFromBox(m_value, 1, 1, 1);
            if (o is Q q) { target = q; return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Mesh";
        public override string TypeDescription => "A polygon mesh";
        public override string ToString() => m_value == null ? "Null Mesh" : $"Mesh (V:{m_value.Vertices.Count} F:{m_value.Faces.Count})";
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Mesh(m_value?.DuplicateMesh());
        public override BoundingBox GetBoundingBox(Transform xform) => m_value?.GetBoundingBox(xform) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var m = m_value?.DuplicateMesh(); m?.Transform(xform); return new GH_Mesh(m); }
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case Mesh m: m_value = m; return true;
                case Brep b: m_value = Mesh.CreateFromBrep(b)?.FirstOrDefault(); return m_value != null;
                case Box x: m_value = Mesh.CreateFromBox(x, 1, 1, 1); return true;
                default: return false;
            }
        }
        public override bool CastTo<Q>(out Q target)
        {
            if ((typeof(Q) == typeof(Brep) || typeof(Q) == typeof(GH_Brep)) && m_value != null)
            {
                var b = Brep.CreateFromMesh(m_value, true);
                target = (Q)(typeof(Q) == typeof(Brep) ? (object)b : new GH_Brep(b));
                return true;
            }
            return base.CastTo(out target);
        }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Brep";
        public override string TypeDescription => "A boundary representation";
        public override string ToString() => m_value == null ? "Null Brep" : (m_value.IsSolid ? "Closed Brep" : "Open Brep");
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Brep(m_value?.DuplicateBrep());
        public override BoundingBox GetBoundingBox(Transform xform) => m_value?.GetBoundingBox(xform) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var b = m_value?.DuplicateBrep(); b?.Transform(xform); return new GH_Brep(b); }
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case Brep b: m_value = b; return true;
                case Box x: m_value = x.ToBrep(); return m_value != null;
                case BoundingBox bb: m_value = bb.ToBrep(); return m_value != null;
                case Mesh m: m_value = Brep.CreateFromMesh(m, true); return true;
                case Extrusion e: m_value = e.ToBrep(); return true;
                case Surface s: m_value = s.ToBrep(); return true;
                default: return false;
            }
        }
        public override bool CastTo<Q>(out Q target)
        {
            if ((typeof(Q) == typeof(Mesh) || typeof(Q) == typeof(GH_Mesh)) && m_value != null)
            {
                var m = Mesh.CreateFromBrep(m_value)?.FirstOrDefault();
                target = (Q)(typeof(Q) == typeof(Mesh) ? (object)m : new GH_Mesh(m));
                return m != null;
            }
            return base.CastTo(out target);
        }
    }

    public class GH_Surface : GH_GeometricGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Brep value) : base(value) { }
        public GH_Surface(Surface value) : base(value?.ToBrep()) { }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Surface";
        public override string TypeDescription => "A surface";
        public override string ToString() => "Surface";
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Surface(m_value?.DuplicateBrep());
        public override BoundingBox GetBoundingBox(Transform xform) => m_value?.GetBoundingBox(xform) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var b = m_value?.DuplicateBrep(); b?.Transform(xform); return new GH_Surface(b); }
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case Brep b: m_value = b; return true;
                case Surface s: m_value = s.ToBrep(); return true;
                default: return false;
            }
        }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Curve";
        public override string TypeDescription => "A curve";
        public override string ToString() => m_value == null ? "Null Curve" : "Curve";
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Curve(m_value?.DuplicateCurve());
        public override BoundingBox GetBoundingBox(Transform xform) => m_value?.GetBoundingBox(xform) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var c = m_value?.DuplicateCurve(); c?.Transform(xform); return new GH_Curve(c); }
        public override bool CastFrom(object source)
        {
            var v = Casting.Unwrap(source);
            switch (v)
            {
                case Curve c: m_value = c; return true;
                case Line l: m_value = new LineCurve(l); return true;
                case Polyline p: m_value = new PolylineCurve(p); return true;
                case Circle ci: m_value = ci.ToNurbsCurve(); return true;
                case Rectangle3d r: m_value = r.ToNurbsCurve(); return true;
                default: return false;
            }
        }
        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Polyline) && m_value != null && m_value.TryGetPolyline(out var pl)) { target = (Q)(object)pl; return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Circle : GH_GeometricGoo<Circle>
    {
        public GH_Circle() { }
        public GH_Circle(Circle value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Circle";
        public override string TypeDescription => "A circle";
        public override string ToString() => $"Circle (R:{m_value.Radius.ToString(CultureInfo.InvariantCulture)})";
        public override BoundingBox Boundingbox => m_value.BoundingBox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Circle(m_value);
        /// <summary>
        /// This stub ignores xform and returns the circle's own box, unlike Grasshopper, where this
        /// gives the box of the transformed circle.
        /// </summary>
        public override BoundingBox GetBoundingBox(Transform xform) => m_value.BoundingBox;
        public override IGH_GeometricGoo Transform(Transform xform) { var p = m_value.Plane; p.Transform(xform); return new GH_Circle(new Circle(p, m_value.Radius)); }
    }

    /// <summary>Any geometry: what the geometry parameter holds.</summary>
    static class GH_GooGeometry
    {
        internal static IGH_GeometricGoo Wrap(object v) => v switch
        {
            IGH_GeometricGoo g => g,
            Point3d p => new GH_Point(p),
            Vector3d d => new GH_Vector(d),
            Mesh m => new GH_Mesh(m),
            Brep b => new GH_Brep(b),
            Box x => new GH_Box(x),
            BoundingBox bb => new GH_Box(bb),
            Curve c => new GH_Curve(c),
            Line l => new GH_Line(l),
            Plane pl => new GH_Plane(pl),
            Circle ci => new GH_Circle(ci),
            Surface s => new GH_Surface(s),
            _ => null,
        };
    }
}
