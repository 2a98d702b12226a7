// Stand-in for the host program (RhinoCommon, Rhino 8): the application, document and math
// helpers the plug-ins call. There is no Rhino here: the "UI thread" is a lock that a Grasshopper
// solution holds, and the document is an empty headless one. Not Rhino itself; see stubs/README.md.
namespace Rhino
{
    public enum UnitSystem
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5,
        Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11,
        Angstroms = 12, Nanometers = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16,
        Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20, PrinterPicas = 21,
        NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255,
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const float UnsetSingle = -1.234321e+38f;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double DefaultDistanceToleranceMillimeters = 0.01;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static bool IsValidSingle(float x) => x != UnsetSingle && float.IsFinite(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static bool EpsilonEquals(double a, double b, double eps) => Math.Abs(a - b) <= eps;

        /// <summary>Scale factor that turns lengths in <paramref name="from"/> into <paramref name="to"/>.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);

        static double MetersPer(UnitSystem u) => u switch
        {
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2,
            UnitSystem.Decimeters => 1e-1,
            UnitSystem.Meters => 1.0,
            UnitSystem.Dekameters => 10.0,
            UnitSystem.Hectometers => 100.0,
            UnitSystem.Kilometers => 1000.0,
            UnitSystem.Megameters => 1e6,
            UnitSystem.Gigameters => 1e9,
            UnitSystem.Nanometers => 1e-9,
            UnitSystem.Angstroms => 1e-10,
            UnitSystem.Microinches => 2.54e-8,
            UnitSystem.Mils => 2.54e-5,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344,
            UnitSystem.NauticalMiles => 1852.0,
            UnitSystem.PrinterPoints => 0.0254 / 72.0,
            UnitSystem.PrinterPicas => 0.0254 / 6.0,
            UnitSystem.AstronomicalUnits => 1.4959787e+11,
            UnitSystem.LightYears => 9.4607304725808e+15,
            UnitSystem.Parsecs => 3.08567758e+16,
            _ => 1.0,
        };
    }

    public static class RhinoApp
    {
        /// <summary>Text written to the command line; the start prints it.</summary>
        public static event Action<string> Written;

        public static void WriteLine(string message)
        {
            Console.Error.WriteLine(message);
            Written?.Invoke(message);
        }
        public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));
        public static void Write(string message) => WriteLine(message);

        /// <summary>Rhino's UI thread, where Grasshopper solves: a solution holds it while it runs.</summary>
        internal static readonly object UiThread = new object();

        /// <summary>Runs the action on the caller's thread once no solution is in flight, as on Rhino's UI
        /// thread; called from within a solution (or another such action), it runs at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) { lock (UiThread) method.DynamicInvoke(args); }

        public static bool InvokeRequired => false;
        public static Version Version => new Version(8, 0);
        public static int ExeServiceRelease => 0;
        public static string Name => "Rhinoceros";

        /// <summary>No command line here: a script runs nothing, except <c>_-Export "FILE.step"</c>,
        /// which writes the selected Breps of the document as STEP.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var export = System.Text.RegularExpressions.Regex.Match(script ?? "", "^_-Export\\s+\"([^\"]+\\.(step|stp))\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return export.Success && FileIO.FileStp.Write(export.Groups[1].Value, RhinoDoc.ActiveDoc);
        }

        public static event EventHandler Idle;
        public static event EventHandler Closing;
    }

    public class RhinoDoc : IDisposable
    {
        static readonly RhinoDoc headless = new RhinoDoc();

        /// <summary>The headless document every call sees (Rhino's active document in meters).</summary>
        public static RhinoDoc ActiveDoc => headless;
        public static RhinoDoc CreateHeadless(string templateFile) => new RhinoDoc();

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1.0);
        public double ModelAngleToleranceDegrees => RhinoMath.ToDegrees(ModelAngleToleranceRadians);
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public DocObjects.Tables.ViewTable Views { get; } = new DocObjects.Tables.ViewTable();
        public DocObjects.EarthAnchorPoint EarthAnchorPoint { get; set; } = new DocObjects.EarthAnchorPoint();
        public DocObjects.Tables.ObjectTable Objects { get; } = new DocObjects.Tables.ObjectTable();
        public void Dispose() { }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Extrusion = 1073741824, AnyObject = 0xFFFFFFFF }

    public class RhinoObject
    {
        internal RhinoObject(Geometry.GeometryBase geometry) { Geometry = geometry; }
        public Guid Id { get; } = Guid.NewGuid();
        public Geometry.GeometryBase Geometry { get; }
        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        public bool IsSelected { get; internal set; }
    }

    /// <summary>The document's geographic anchor; unset here until a caller sets it.</summary>
    public class EarthAnchorPoint : IDisposable
    {
        public void Dispose() { }
        public double EarthBasepointLatitude { get; set; }
        public double EarthBasepointLongitude { get; set; }
        public double EarthBasepointElevation { get; set; }
        public Geometry.Point3d ModelBasePoint { get; set; } = Geometry.Point3d.Origin;
        public Geometry.Vector3d ModelNorth { get; set; } = Geometry.Vector3d.YAxis;
        public Geometry.Vector3d ModelEast { get; set; } = Geometry.Vector3d.XAxis;
        public bool EarthLocationIsSet() => EarthBasepointLatitude != 0 || EarthBasepointLongitude != 0;
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's objects: geometry added by the plug-ins, kept in memory.</summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        public int Count => objects.Count;
        Guid Add(Geometry.GeometryBase g) { var o = new RhinoObject(g); objects.Add(o); return o.Id; }
        public Guid AddMesh(Geometry.Mesh mesh) => Add(mesh);
        public Guid AddBrep(Geometry.Brep brep) => Add(brep);
        public Guid AddCurve(Geometry.Curve curve) => Add(curve);
        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);
        public IEnumerable<RhinoObject> GetObjectList(ObjectType filter) => objects.Where(o => (o.ObjectType & filter) != 0).ToList();
        public bool Delete(Guid id, bool quiet) => objects.RemoveAll(o => o.Id == id) > 0;
        public int Select(IEnumerable<Guid> ids) { int n = 0; foreach (var o in objects) if (ids.Contains(o.Id)) { o.IsSelected = true; n++; } return n; }
        public int UnselectAll() { int n = objects.Count(o => o.IsSelected); foreach (var o in objects) o.IsSelected = false; return n; }
        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>No viewports here: redraws do nothing.</summary>
    public class ViewTable
    {
        public bool RedrawEnabled { get; set; } = true;
        public void Redraw() { }
        public Display.RhinoView ActiveView => null;
        public Display.RhinoView Find(string mainViewportName, bool compareCaseSensitive) => null;
        public Display.RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) => System.Array.Empty<Display.RhinoView>();
    }
}

namespace Rhino.UI
{
    /// <summary>No Rhino window here: dialogs get no owner.</summary>
    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow => null;
        public static Eto.Forms.Window MainWindowForDocument(RhinoDoc doc) => null;
    }
}
