// Stand-in for the host program (Grasshopper 1, Rhino 8): the document that holds objects and
// wires and solves them in order, the data access a component's SolveInstance gets, the
// parameter managers, the component server and the start-up classes of a plug-in.
// Not Grasshopper itself; see stubs/README.md.
using System.Collections;
using System.Drawing;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ProcessStep { PreProcess = 0, Process = 1, PostProcess = 2, Aborted = 3 }
    public enum GH_SolutionMode { Default = 0, CommandLine = 1, Silent = 2 }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        int ParameterTargetIndex(int paramIndex);
        GH_Path ParameterTargetPath(int paramIndex);
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetData(string paramName, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataList(string paramName, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
        bool SetDataTree(string paramName, IGH_Structure tree);
        bool SetDataTree(string paramName, IGH_DataTree tree);
        void AbortComponentSolution();
        void DisableGapLogic();
        void DisableGapLogic(int paramIndex);
    }

    /// <summary>
    /// Runs a component over its inputs the way the host matches data: branches are matched by
    /// index (the last one repeats), and within a branch item inputs are matched by the longest
    /// list (the last item repeats). List inputs get the whole branch, tree inputs the whole tree.
    /// </summary>
    public class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component owner;
        readonly List<IGH_Param> inputs, outputs;
        readonly int branchCount;
        int branch = -1, itemInBranch = -1, itemsInBranch;
        GH_Path outputPath = new GH_Path(0);
        bool started;

        public GH_DataAccess(GH_Component component)
        {
            owner = component;
            inputs = component.Params.Input;
            outputs = component.Params.Output;
            branchCount = Math.Max(1, inputs.Where(p => p.Access != GH_ParamAccess.tree).Select(p => p.VolatileData.PathCount).DefaultIfEmpty(1).Max());
            Iteration = -1;
        }

        public int Iteration { get; private set; }
        internal bool Aborted { get; private set; }

        IList BranchOf(IGH_Param p)
        {
            var tree = p.VolatileData;
            if (tree.PathCount == 0) return Array.Empty<object>();
            return tree.get_Branch(Math.Min(branch, tree.PathCount - 1));
        }

        internal bool NextIteration()
        {
            if (Aborted) return false;
            if (started && itemInBranch + 1 < itemsInBranch) { itemInBranch++; Iteration++; return true; }
            if (branch + 1 >= branchCount) return false;
            started = true;
            branch++;
            itemInBranch = 0;
            itemsInBranch = Math.Max(1, inputs.Where(p => p.Access == GH_ParamAccess.item).Select(p => BranchOf(p).Count).DefaultIfEmpty(1).Max());
            var master = inputs.Where(p => p.Access != GH_ParamAccess.tree && p.VolatileData.PathCount > 0)
                               .OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            outputPath = master == null ? new GH_Path(0) : master.VolatileData.get_Path(Math.Min(branch, master.VolatileData.PathCount - 1));
            Iteration++;
            return true;
        }

        /// <summary>
        /// The paramIndex argument is ignored here, so every output gets the item index within the
        /// current branch. Grasshopper works out the target index for each output parameter on its
        /// own.
        /// </summary>
        public int ParameterTargetIndex(int paramIndex) => itemInBranch;
        public GH_Path ParameterTargetPath(int paramIndex) => outputPath;

        int InputIndex(string name)
        {
            int i = owner.Params.IndexOfInputParam(name);
            if (i < 0) owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No input parameter named {name}");
            return i;
        }
        int OutputIndex(string name)
        {
            int i = owner.Params.IndexOfOutputParam(name);
            if (i < 0) owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No output parameter named {name}");
            return i;
        }

        /// <summary>Hands a goo over as T: the goo itself, its cast, or T's own cast from it.</summary>
        bool Convert<T>(IGH_Param param, object goo, out T value)
        {
            value = default;
            if (goo == null) return false;
            if (goo is T t) { value = t; return true; }
            if (goo is IGH_Goo g)
            {
                if (g.CastTo(out T cast)) { value = cast; return true; }
                if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && !typeof(T).IsInterface)
                {
                    var target = (IGH_Goo)Activator.CreateInstance(typeof(T));
                    if (target.CastFrom(g)) { value = (T)target; return true; }
                }
                owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Input parameter {param.NickName} failed to collect data: cannot convert {g.TypeName} to {typeof(T).Name}");
            }
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= inputs.Count) return false;
            var p = inputs[index];
            var items = BranchOf(p);
            if (items.Count == 0) return false;
            int i = p.Access == GH_ParamAccess.item ? Math.Min(itemInBranch, items.Count - 1) : 0;
            if (!Convert(p, items[i], out T value)) return false;
            destination = value;
            return true;
        }
        public bool GetData<T>(string name, ref T destination) { int i = InputIndex(name); return i >= 0 && GetData(i, ref destination); }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= inputs.Count || list == null) return false;
            var p = inputs[index];
            var items = BranchOf(p);
            if (items.Count == 0) return false;
            foreach (var item in items)
            {
                if (Convert(p, item, out T value)) list.Add(value);
                else if (item == null) list.Add(default);
            }
            return true;
        }
        public bool GetDataList<T>(string name, List<T> list) { int i = InputIndex(name); return i >= 0 && GetDataList(i, list); }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= inputs.Count) return false;
            var p = inputs[index];
            var data = p.VolatileData;
            for (int b = 0; b < data.PathCount; b++)
            {
                var list = tree.EnsurePath(data.get_Path(b));
                foreach (var item in data.get_Branch(b))
                {
                    if (item == null) { list.Add(default); continue; }
                    if (Convert(p, item, out T value)) list.Add(value);
                }
            }
            return true;
        }
        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo
        {
            int i = InputIndex(name);
            if (i < 0) { tree = new GH_Structure<T>(); return false; }
            return GetDataTree(i, out tree);
        }

        public bool SetData(int paramIndex, object data)
        {
            if (paramIndex < 0 || paramIndex >= outputs.Count) return false;
            outputs[paramIndex].AddVolatileData(outputPath, itemInBranch, data is IGH_Goo ? data : GH_Convert.ToGoo(data) ?? data);
            return true;
        }
        public bool SetData(string paramName, object data) { int i = OutputIndex(paramName); return i >= 0 && SetData(i, data); }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (paramIndex < 0 || paramIndex >= outputs.Count) return false;
            var path = itemsInBranch > 1 ? outputPath.AppendElement(itemInBranch) : outputPath;
            var list = new List<object>();
            if (data != null) foreach (var d in data) list.Add(d is IGH_Goo || d == null ? d : GH_Convert.ToGoo(d) ?? d);
            outputs[paramIndex].AddVolatileDataList(path, list);
            return true;
        }
        public bool SetDataList(string paramName, IEnumerable data) { int i = OutputIndex(paramName); return i >= 0 && SetDataList(i, data); }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            if (paramIndex < 0 || paramIndex >= outputs.Count) return false;
            outputs[paramIndex].AddVolatileDataTree(tree);
            return true;
        }
        public bool SetDataTree(int paramIndex, IGH_DataTree tree)
        {
            if (paramIndex < 0 || paramIndex >= outputs.Count || tree == null) return false;
            for (int b = 0; b < tree.BranchCount; b++)
            {
                var list = new List<object>();
                foreach (var d in tree.Branch(b)) list.Add(d is IGH_Goo || d == null ? d : GH_Convert.ToGoo(d) ?? d);
                outputs[paramIndex].AddVolatileDataList(tree.Path(b), list);
            }
            return true;
        }
        public bool SetDataTree(string paramName, IGH_Structure tree) { int i = OutputIndex(paramName); return i >= 0 && SetDataTree(i, tree); }
        public bool SetDataTree(string paramName, IGH_DataTree tree) { int i = OutputIndex(paramName); return i >= 0 && SetDataTree(i, tree); }

        public void AbortComponentSolution() => Aborted = true;
        /// <summary>
        /// Both DisableGapLogic overloads do nothing in this stub. In Grasshopper they turn off the
        /// gap logic that fills an output which got no data in an iteration, so outputs here never
        /// have those gaps filled.
        /// </summary>
        public void DisableGapLogic() { }
        public void DisableGapLogic(int paramIndex) { }
    }

    /// <summary>Conversions between plain values and goo.</summary>
    public static class GH_Convert
    {
        public static IGH_Goo ToGoo(object data) => data switch
        {
            null => null,
            IGH_Goo g => g,
            double d => new GH_Number(d),
            float f => new GH_Number(f),
            int i => new GH_Integer(i),
            long l => new GH_Number(l),
            string s => new GH_String(s),
            bool b => new GH_Boolean(b),
            Color c => new GH_Colour(c),
            DateTime t => new GH_Time(t),
            Interval v => new GH_Interval(v),
            _ => (IGH_Goo)GH_GooGeometry.Wrap(data) ?? new GH_ObjectWrapper(data),
        };
        public static IGH_GeometricGoo ToGeometricGoo(object data) => GH_GooGeometry.Wrap(data is IGH_Goo g ? g.ScriptVariable() : data);

        /// <summary>
        /// The conversion_level argument is ignored by every GH_Convert overload that takes one, so
        /// all of them try the full conversion. Grasshopper limits the attempt to the primary
        /// and/or secondary conversions the level asks for.
        /// </summary>
        public static bool ToDouble(object data, out double destination, GH_Conversion conversion_level) => Casting.ToDouble(data, out destination);
        public static bool ToInt32(object data, out int destination, GH_Conversion conversion_level) => Casting.ToInt(data, out destination);
        public static bool ToBoolean(object data, out bool destination, GH_Conversion conversion_level) => Casting.ToBool(data, out destination);
        public static bool ToString(object data, out string destination, GH_Conversion conversion_level)
        {
            var g = new GH_String();
            bool ok = data != null && g.CastFrom(data);
            destination = ok ? g.Value : null;
            return ok;
        }
        public static bool ToPoint3d(object data, ref Point3d destination, GH_Conversion conversion_level)
        {
            var g = new GH_Point();
            if (!g.CastFrom(data)) return false;
            destination = g.Value;
            return true;
        }
        public static bool ToVector3d(object data, ref Vector3d destination, GH_Conversion conversion_level)
        {
            var g = new GH_Vector();
            if (!g.CastFrom(data)) return false;
            destination = g.Value;
            return true;
        }
        public static bool ToMesh(object data, ref Mesh destination, GH_Conversion conversion_level)
        {
            var g = new GH_Mesh();
            if (!g.CastFrom(data)) return false;
            destination = g.Value;
            return true;
        }
        public static bool ToBrep(object data, ref Brep destination, GH_Conversion conversion_level)
        {
            var g = new GH_Brep();
            if (!g.CastFrom(data)) return false;
            destination = g.Value;
            return true;
        }
        public static bool ToCurve(object data, ref Curve destination, GH_Conversion conversion_level)
        {
            var g = new GH_Curve();
            if (!g.CastFrom(data)) return false;
            destination = g.Value;
            return true;
        }
        public static bool ToBox(object data, ref Box destination, GH_Conversion conversion_level)
        {
            var g = new GH_Box();
            if (!g.CastFrom(data)) return false;
            destination = g.Value;
            return true;
        }
        public static bool ToColor(object data, out Color destination, GH_Conversion conversion_level)
        {
            var g = new GH_Colour();
            bool ok = data != null && g.CastFrom(data);
            destination = ok ? g.Value : Color.Empty;
            return ok;
        }
        public static double ToDouble(object data) => Casting.ToDouble(data, out var d) ? d : double.NaN;
        public static string ToString(object data) => ToString(data, out var s, GH_Conversion.Both) ? s : null;
        public static Mesh ToMesh(object data) { Mesh m = null; return ToMesh(data, ref m, GH_Conversion.Both) ? m : null; }
        public static Brep ToBrep(object data) { Brep b = null; return ToBrep(data, ref b, GH_Conversion.Both) ? b : null; }
    }

    public abstract partial class GH_Component
    {
        public abstract class GH_ParamManager
        {
            protected readonly GH_Component owner;
            protected GH_ParamManager(GH_Component owner) { this.owner = owner; }
            protected abstract List<IGH_Param> List { get; }
            protected abstract void Register(IGH_Param param);
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];

            protected int Add(IGH_Param p, string name, string nickname, string description, GH_ParamAccess access)
            {
                p.Name = name; p.NickName = nickname; p.Description = description; p.Access = access;
                Register(p);
                return List.Count - 1;
            }
            protected int AddWithDefault<T>(GH_PersistentParam<T> p, string name, string nickname, string description, GH_ParamAccess access, IEnumerable<object> defaults) where T : class, IGH_Goo
            {
                int i = Add(p, name, nickname, description, access);
                p.SetPersistentData(defaults.ToArray());
                return i;
            }

            public int AddParameter(IGH_Param parameter) { Register(parameter); return List.Count - 1; }
            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
                => Add(parameter, name, nickname, description, access);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Number(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Integer(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_String(), name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Boolean(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_GenericObject(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Point(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Vector(), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Plane(), name, nickname, description, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Line(), name, nickname, description, access);
            public int AddCircleParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Circle(), name, nickname, description, access);
            public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Box(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Mesh(), name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Brep(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Curve(), name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Surface(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Geometry(), name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Colour(), name, nickname, description, access);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Interval(), name, nickname, description, access);
            public int AddTimeParameter(string name, string nickname, string description, GH_ParamAccess access = GH_ParamAccess.item) => Add(new Param_Time(), name, nickname, description, access);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> List => owner.Params.Input;
            protected override void Register(IGH_Param param) => owner.Params.RegisterInputParam(param);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => AddWithDefault(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<double> @default) => AddWithDefault(new Param_Number(), name, nickname, description, access, @default.Cast<object>());
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => AddWithDefault(new Param_Integer(), name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<int> @default) => AddWithDefault(new Param_Integer(), name, nickname, description, access, @default.Cast<object>());
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => AddWithDefault(new Param_String(), name, nickname, description, access, new object[] { @default });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<string> @default) => AddWithDefault(new Param_String(), name, nickname, description, access, @default.Cast<object>());
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => AddWithDefault(new Param_Boolean(), name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<bool> @default) => AddWithDefault(new Param_Boolean(), name, nickname, description, access, @default.Cast<object>());
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => AddWithDefault(new Param_Point(), name, nickname, description, access, new object[] { @default });
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => AddWithDefault(new Param_Vector(), name, nickname, description, access, new object[] { @default });
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => AddWithDefault(new Param_Plane(), name, nickname, description, access, new object[] { @default });
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) => AddWithDefault(new Param_Colour(), name, nickname, description, access, new object[] { @default });
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access, Interval @default) => AddWithDefault(new Param_Interval(), name, nickname, description, access, new object[] { @default });
            public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access, Box @default) => AddWithDefault(new Param_Box(), name, nickname, description, access, new object[] { @default });

            public void HideParameter(int index) { if (List[index] is IGH_PreviewObject p) p.Hidden = true; }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> List => owner.Params.Output;
            protected override void Register(IGH_Param param) => owner.Params.RegisterOutputParam(param);
            public void HideParameter(int index) { if (List[index] is IGH_PreviewObject p) p.Hidden = true; }
        }
    }

    /// <summary>Holds objects and the wires between them; a solution computes every expired object, sources first.</summary>
    public class GH_Document : GH_ISerializable, IDisposable
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);
        public delegate void SolutionStartEventHandler(object sender, GH_SolutionEventArgs e);
        public delegate void SolutionEndEventHandler(object sender, GH_SolutionEventArgs e);

        readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
        readonly object solveLock = new object();
        readonly List<GH_ScheduleDelegate> scheduled = new List<GH_ScheduleDelegate>();
        bool solving, again;
        int pendingSchedules;

        public GH_Document() { }

        public IList<IGH_DocumentObject> Objects => objects.AsReadOnly();
        public int ObjectCount => objects.Count;
        public Guid DocumentID { get; } = Guid.NewGuid();
        public bool Enabled { get; set; } = true;
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;
        public string FilePath { get; set; }
        public bool IsFilePathDefined => !string.IsNullOrEmpty(FilePath);
        public string DisplayName => IsFilePathDefined ? Path.GetFileNameWithoutExtension(FilePath) : "unnamed";
        public bool IsModified { get; private set; }
        public void Modified() => IsModified = true;
        public GH_UndoUtility UndoUtil => new GH_UndoUtility(this);
        /// <summary>How deep in nested solutions the document is: 0 when not solving.</summary>
        public int SolutionDepth => solving ? 1 : 0;
        /// <summary>
        /// Always false in this stub. Grasshopper reports whether the Escape key is actually held
        /// down, which lets a user break off a running solution.
        /// </summary>
        public static bool IsEscapeKeyDown() => false;
        public Undo.GH_UndoServer UndoServer { get; } = new Undo.GH_UndoServer();
        public GH_DocumentContext Context { get; set; } = GH_DocumentContext.Loaded;
        /// <summary>True while a scheduled solution has not run yet.</summary>
        public bool SolutionScheduled => Volatile.Read(ref pendingSchedules) > 0;

        public event SolutionStartEventHandler SolutionStart;
        public event SolutionEndEventHandler SolutionEnd;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, objects.Count);
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || objects.Contains(obj)) return false;
            objects.Insert(Math.Clamp(index, 0, objects.Count), obj);
            Own(obj, this);
            obj.AddedToDocument(this);
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, obj));
            if (update) NewSolution(false);
            return true;
        }
        static void Own(IGH_DocumentObject obj, GH_Document doc)
        {
            (obj as GH_DocumentObject)?.SetDocument(doc);
            if (obj is IGH_Component c)
                foreach (var p in c.Params) (p as GH_DocumentObject)?.SetDocument(doc);
        }
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!objects.Remove(obj)) return false;
            if (obj is IGH_Param p) p.IsolateObject();
            if (obj is IGH_Component c) foreach (var q in c.Params) q.IsolateObject();
            obj.RemovedFromDocument(this);
            Own(obj, null);
            ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, obj));
            if (update) NewSolution(false);
            return true;
        }
        public int RemoveObjects(IEnumerable<IGH_DocumentObject> objs, bool update)
        {
            int n = objs.ToList().Count(o => RemoveObject(o, false));
            if (update) NewSolution(false);
            return n;
        }

        public void SelectAll() { foreach (var o in objects) o.Attributes.Selected = true; }
        public void DeselectAll() { foreach (var o in objects) o.Attributes.Selected = false; }
        public IEnumerable<IGH_DocumentObject> SelectedObjects() => objects.Where(o => o.Attributes.Selected).ToList();
        /// <summary>Gives every object (and parameter) a new instance id.</summary>
        public void MutateAllIds()
        {
            foreach (var o in objects)
            {
                o.NewInstanceGuid();
                if (o is IGH_Component c) foreach (var p in c.Params) p.NewInstanceGuid();
            }
        }
        /// <summary>The canvas region the objects cover (their attribute bounds, laid out first).</summary>
        public RectangleF BoundingBox(bool includeTemporaryObjects)
        {
            RectangleF? box = null;
            foreach (var o in objects)
            {
                o.Attributes.PerformLayout();
                var b = o.Attributes.Bounds;
                box = box == null ? b : RectangleF.Union(box.Value, b);
            }
            return box ?? RectangleF.Empty;
        }
        public void TranslateObjects(Size offset, bool selectedOnly)
        {
            foreach (var o in objects)
            {
                if (selectedOnly && !o.Attributes.Selected) continue;
                var p = o.Attributes.Pivot;
                o.Attributes.Pivot = new PointF(p.X + offset.Width, p.Y + offset.Height);
                o.Attributes.ExpireLayout();
            }
        }
        /// <summary>Moves every object of the other document into this one.</summary>
        public bool MergeDocument(GH_Document other)
        {
            if (other == null) return false;
            foreach (var o in other.objects.ToList())
            {
                other.objects.Remove(o);
                AddObject(o, false);
            }
            return true;
        }
        /// <summary>The Rhino preview box of every previewed object.</summary>
        public Rhino.Geometry.BoundingBox PreviewBoundingBox
        {
            get
            {
                var bb = Rhino.Geometry.BoundingBox.Empty;
                foreach (var o in objects.OfType<IGH_PreviewObject>()) if (!o.Hidden) bb.Union(o.ClippingBox);
                return bb;
            }
        }
        /// <summary>
        /// Does nothing in this stub. Grasshopper expires the Rhino viewport preview of the
        /// document and redraws the views when redraw is true.
        /// </summary>
        public void ExpirePreview(bool redraw) { }
        public bool Undo() { if (UndoServer.UndoCount == 0) return false; UndoServer.Undo(this); return true; }
        public bool Redo() { if (UndoServer.RedoCount == 0) return false; UndoServer.Redo(this); return true; }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var o in objects)
            {
                if (o.InstanceGuid == id) return o;
                if (!topLevelOnly && o is IGH_Component c)
                    foreach (var p in c.Params) if (p.InstanceGuid == id) return p;
            }
            return null;
        }
        public T FindObject<T>(Guid id, bool topLevelOnly) where T : class, IGH_DocumentObject => FindObject(id, topLevelOnly) as T;
        public IGH_Component FindComponent(Guid id) => FindObject(id, true) as IGH_Component;
        public IEnumerable<IGH_ActiveObject> ActiveObjects() => objects.OfType<IGH_ActiveObject>();
        public IEnumerable<IGH_Param> AllParams() => objects.SelectMany(o => o is IGH_Component c ? c.Params.AsEnumerable() : o is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>());

        /// <summary>The object that owns the param (its component), or the param when it floats.</summary>
        static IGH_DocumentObject TopLevel(IGH_Param p) => p.Attributes?.GetTopLevel?.DocObject ?? p;

        /// <summary>Objects sources-first, so every object sees its sources' fresh data.</summary>
        List<IGH_ActiveObject> SolutionOrder()
        {
            var order = new List<IGH_ActiveObject>();
            var state = new Dictionary<IGH_DocumentObject, int>();
            void Visit(IGH_DocumentObject o)
            {
                if (state.TryGetValue(o, out var s)) return; // visiting or done; a loop is cut here
                state[o] = 1;
                var inputs = o is IGH_Component c ? c.Params.Input : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
                foreach (var input in inputs)
                    foreach (var src in input.Sources)
                    {
                        var top = TopLevel(src);
                        if (objects.Contains(top)) Visit(top);
                    }
                state[o] = 2;
                if (o is IGH_ActiveObject a) order.Add(a);
            }
            foreach (var o in objects.ToList()) Visit(o);
            return order;
        }

        /// <summary>Computes every object that is not computed yet (all of them when asked to expire all).</summary>
        public void NewSolution(bool expireAllObjects) => NewSolution(expireAllObjects, GH_SolutionMode.Default);
        public void NewSolution(bool expireAllObjects, GH_SolutionMode mode)
        {
            if (!Enabled) return;
            // Solving takes Rhino's UI thread, so an action handed to it waits until this solution ends.
            lock (Rhino.RhinoApp.UiThread)
            lock (solveLock)
            {
                if (solving) { again = true; return; }
                solving = true;
                try
                {
                    int rounds = 0;
                    do
                    {
                        again = false;
                        List<GH_ScheduleDelegate> callbacks;
                        lock (scheduled) { callbacks = scheduled.ToList(); scheduled.Clear(); }
                        foreach (var cb in callbacks) cb(this);
                        if (expireAllObjects)
                        {
                            foreach (var o in objects.OfType<IGH_ActiveObject>()) o.Phase = GH_SolutionPhase.Blank;
                            expireAllObjects = false;
                        }
                        SolutionState = GH_ProcessStep.PreProcess;
                        SolutionStart?.Invoke(this, new GH_SolutionEventArgs(this));
                        SolutionState = GH_ProcessStep.Process;
                        foreach (var o in SolutionOrder())
                            if (o.Phase != GH_SolutionPhase.Computed && o.Phase != GH_SolutionPhase.Failed) o.ComputeData();
                        SolutionState = GH_ProcessStep.PostProcess;
                        SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this));
                    } while (again && ++rounds < 16);
                }
                finally { solving = false; }
            }
        }

        internal void RequestSolution()
        {
            if (Monitor.IsEntered(solveLock) && solving) { again = true; return; }
            NewSolution(false);
        }

        public void ExpireSolution() { foreach (var o in objects.OfType<IGH_ActiveObject>()) o.Phase = GH_SolutionPhase.Blank; }

        /// <summary>Runs the callback, then a solution, after the delay (on a worker thread: there is no UI loop here).</summary>
        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            if (callback != null) lock (scheduled) scheduled.Add(callback);
            Interlocked.Increment(ref pendingSchedules);
            Task.Delay(Math.Max(0, delay)).ContinueWith(_ =>
            {
                try { NewSolution(false); }
                finally { Interlocked.Decrement(ref pendingSchedules); }
            });
        }

        public void DestroyAttributeCache() { }
        public void ClearReferences() { }
        public void Dispose() { }

        // --- archive form: every object with its type, then the wires ---
        public bool Write(GH_IWriter writer)
        {
            var defs = writer.CreateChunk("DefinitionObjects");
            defs.SetInt32("ObjectCount", objects.Count);
            for (int i = 0; i < objects.Count; i++)
            {
                var chunk = defs.CreateChunk("Object", i);
                chunk.SetString("TypeName", objects[i].GetType().AssemblyQualifiedName);
                chunk.SetGuid("GUID", objects[i].ComponentGuid);
                objects[i].Write(chunk.CreateChunk("Container"));
            }
            return true;
        }
        public bool Read(GH_IReader reader)
        {
            var defs = reader.FindChunk("DefinitionObjects");
            if (defs == null) return false;
            int n = defs.GetInt32("ObjectCount");
            for (int i = 0; i < n; i++)
            {
                var chunk = defs.FindChunk("Object", i);
                var type = Type.GetType(chunk?.GetString("TypeName") ?? "");
                if (type == null) continue;
                if (Activator.CreateInstance(type) is not IGH_DocumentObject obj) continue;
                obj.Read(chunk.FindChunk("Container"));
                AddObject(obj, false);
            }
            foreach (var p in AllParams().ToList())
            {
                if (p is not IGH_ParamSources pending || pending.PendingSources == null) continue;
                foreach (var id in pending.PendingSources)
                    if (FindObject(id, false) is IGH_Param src) p.AddSource(src);
                pending.PendingSources = null;
            }
            return true;
        }
    }

    /// <summary>Builds undo records for the usual document edits.</summary>
    public class GH_UndoUtility
    {
        readonly GH_Document document;
        internal GH_UndoUtility(GH_Document document) { this.document = document; }

        public GH_UndoRecord CreateAddObjectEvent(string name, IGH_DocumentObject obj) => new GH_UndoRecord(name, new GH_AddObjectAction(obj));
        public GH_UndoRecord CreateAddObjectEvent(string name, IEnumerable<IGH_DocumentObject> objs)
        {
            var r = new GH_UndoRecord(name);
            foreach (var o in objs) r.AddAction(new GH_AddObjectAction(o));
            return r;
        }
        public GH_UndoRecord CreateRemoveObjectEvent(string name, IGH_DocumentObject obj) => new GH_UndoRecord(name, new GH_RemoveObjectAction(obj));
        public GH_UndoRecord CreateRemoveObjectEvent(string name, IEnumerable<IGH_DocumentObject> objs)
        {
            var r = new GH_UndoRecord(name);
            foreach (var o in objs) r.AddAction(new GH_RemoveObjectAction(o));
            return r;
        }
        public GH_UndoRecord CreateWireEvent(string name, IGH_Param param) => new GH_UndoRecord(name, new GH_WireAction(param));
        public GH_UndoRecord CreateGenericObjectEvent(string name, IGH_DocumentObject obj) => new GH_UndoRecord(name, new GH_GenericObjectAction(obj));
        public Guid RecordEvent(GH_UndoRecord record)
        {
            if (record == null) return Guid.Empty;
            document.UndoServer.PushUndoRecord(record);
            return record.Guid;
        }
        public Guid RecordAddObjectEvent(string name, IGH_DocumentObject obj) => RecordEvent(CreateAddObjectEvent(name, obj));
        public Guid RecordRemoveObjectEvent(string name, IGH_DocumentObject obj) => RecordEvent(CreateRemoveObjectEvent(name, obj));
        public Guid RecordWireEvent(string name, IGH_Param param) => RecordEvent(CreateWireEvent(name, param));
        public Guid RecordGenericObjectEvent(string name, IGH_DocumentObject obj) => RecordEvent(CreateGenericObjectEvent(name, obj));
    }

    public class GH_SolutionEventArgs : EventArgs
    {
        public GH_SolutionEventArgs(GH_Document document) { Document = document; }
        public GH_Document Document { get; }
    }

    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(GH_Document document, IGH_DocumentObject obj) { Document = document; Objects = new List<IGH_DocumentObject> { obj }; }
        public GH_Document Document { get; }
        public List<IGH_DocumentObject> Objects { get; }
    }

    /// <summary>Saves and opens a document as an archive file.</summary>
    public class GH_DocumentIO
    {
        public GH_DocumentIO() { }
        public GH_DocumentIO(GH_Document document) { Document = document; }
        public GH_Document Document { get; private set; }

        public bool SaveQuiet(string path)
        {
            if (Document == null) return false;
            var archive = new GH_Archive();
            if (!archive.AppendObject(Document, "Definition")) return false;
            if (!archive.WriteToFile(path, true, false)) return false;
            Document.FilePath = path;
            return true;
        }
        public bool Save() => Document?.FilePath != null && SaveQuiet(Document.FilePath);
        public bool Open(string path)
        {
            var archive = new GH_Archive();
            if (!archive.ReadFromFile(path)) return false;
            var doc = new GH_Document();
            if (!archive.ExtractObject(doc, "Definition")) return false;
            doc.FilePath = path;
            Document = doc;
            return true;
        }
    }

    // --- plug-in start-up ---

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string Version => AssemblyVersion;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString() ?? "";
        public virtual GH_LibraryLicense License => GH_LibraryLicense.unset;
        public virtual string AssemblyName => GetType().Assembly.GetName().Name;
        public virtual string Location => GetType().Assembly.Location;
    }

    public enum GH_ObjectType { CompiledObject = 0, UserObject = 1 }
    public enum GH_LibraryLicense { unset = 0, opensource = 1, free = 2, commercial = 3, developer = 4 }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        Guid Guid { get; }
        Guid LibraryGuid { get; }
        Type Type { get; }
        GH_Exposure Exposure { get; set; }
        bool Obsolete { get; }
        bool SDKCompliant { get; }
        GH_ObjectType Kind { get; }
        Bitmap Icon { get; }
        string Location { get; }
        IGH_DocumentObject CreateInstance();
    }

    /// <summary>What the component server knows of one object type: its description and how to make one.</summary>
    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(IGH_DocumentObject prototype, Guid libraryGuid)
        {
            Type = prototype.GetType();
            Desc = new GH_InstanceDescription(prototype);
            Guid = prototype.ComponentGuid;
            LibraryGuid = libraryGuid;
            Exposure = prototype.Exposure;
            Obsolete = prototype.Obsolete;
        }
        public IGH_InstanceDescription Desc { get; }
        public Guid Guid { get; }
        public Guid LibraryGuid { get; }
        public Type Type { get; }
        public GH_Exposure Exposure { get; set; }
        public bool Obsolete { get; }
        public bool SDKCompliant => true;
        public GH_ObjectType Kind => GH_ObjectType.CompiledObject;
        /// <summary>Made when asked for (plug-in icons need GDI+).</summary>
        public Bitmap Icon => CreateInstance().Icon_24x24;
        public string Location => Type.Assembly.Location;
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    public class GH_ComponentServer
    {
        readonly List<IGH_ObjectProxy> proxies = new List<IGH_ObjectProxy>();
        readonly Dictionary<string, Bitmap> categoryIcons = new Dictionary<string, Bitmap>();
        readonly Dictionary<string, string> shortNames = new Dictionary<string, string>();
        readonly Dictionary<string, char> symbols = new Dictionary<string, char>();
        readonly List<GH_AssemblyInfo> libraries = new List<GH_AssemblyInfo>();

        public List<IGH_ObjectProxy> ObjectProxies => proxies.ToList();
        public List<GH_AssemblyInfo> Libraries => libraries.ToList();

        public void AddProxy(IGH_ObjectProxy proxy)
        {
            proxies.RemoveAll(p => p.Guid == proxy.Guid);
            proxies.Add(proxy);
        }
        public void AddLibrary(GH_AssemblyInfo library) => libraries.Add(library);
        public IGH_ObjectProxy EmitObjectProxy(Guid id) => proxies.FirstOrDefault(p => p.Guid == id);
        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();
        public IGH_ObjectProxy FindObjectByName(string name, bool allowNickname, bool allowSimilar)
            => proxies.FirstOrDefault(p => p.Desc.Name == name || (allowNickname && p.Desc.NickName == name))
               ?? (allowSimilar ? proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, StringComparison.OrdinalIgnoreCase)) : null);

        public void AddCategoryIcon(string category, Bitmap icon) => categoryIcons[category] = icon;
        public void AddCategoryShortName(string category, string shortName) => shortNames[category] = shortName;
        public void AddCategorySymbolName(string category, char symbol) => symbols[category] = symbol;
        public Bitmap GetCategoryIcon(string category) => categoryIcons.TryGetValue(category, out var b) ? b : null;
        public string GetCategoryShortName(string category) => shortNames.TryGetValue(category, out var s) ? s : category;
    }
}

namespace Grasshopper
{
    /// <summary>The host's singletons. There is no canvas here: ActiveCanvas is null.</summary>
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; set; }
        public static Kernel.GH_ComponentServer ComponentServer { get; } = new Kernel.GH_ComponentServer();
        public static GUI.GH_CursorServer CursorServer { get; } = new GUI.GH_CursorServer();
        /// <summary>
        /// Always null in this stub. Grasshopper returns its editor window when that window has
        /// been created.
        /// </summary>
        public static GUI.GH_DocumentEditor DocumentEditor => null;
        public static Kernel.GH_DocumentServer DocumentServer { get; } = new Kernel.GH_DocumentServer();
        /// <summary>
        /// RedrawCanvas, InvalidateCanvas and RedrawAll are empty in this stub. In Grasshopper they
        /// refresh the active canvas, and RedrawAll also refreshes the Rhino views.
        /// </summary>
        public static void RedrawCanvas() { }
        public static void InvalidateCanvas() { }
        public static void RedrawAll() { }
        public static bool IsDarkTheme => false;
        public static Version Version => new Version(1, 0, 7);
    }

    public static class CentralSettings
    {
        public static float CanvasZuiZoomLevel { get; set; } = 1f;
        public static bool PreviewMeshEdges { get; set; }
        public static bool CanvasFancyWires { get; set; } = true;
    }
}

namespace Grasshopper.Kernel
{
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        readonly List<GH_Document> documents = new List<GH_Document>();
        public int DocumentCount => documents.Count;
        public void AddDocument(GH_Document doc) { if (!documents.Contains(doc)) documents.Add(doc); }
        public void RemoveDocument(GH_Document doc) => documents.Remove(doc);
        public GH_Document this[int index] => documents[index];
        public IEnumerator<GH_Document> GetEnumerator() => documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_DataTree
    {
        int BranchCount { get; }
        int DataCount { get; }
        GH_Path Path(int index);
        IList Branch(int index);
    }
}
