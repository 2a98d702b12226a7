// Stand-in for the host program (Grasshopper 1, Rhino 8): document objects, components and
// parameters. A component registers its inputs and outputs when created; its parameters hold
// persistent and volatile data and collect from their sources when the document solves.
// Not Grasshopper itself; see stubs/README.md.
using System.Drawing;
using System.Windows.Forms;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Models a graph of document objects in which each parameter keeps matching Sources and
    /// Recipients lists, and each component owns a GH_ComponentParamServer that its constructor
    /// fills through RegisterInputParams and RegisterOutputParams before giving each parameter
    /// attributes linked to the component. Solving is driven per object: a component's ComputeData
    /// makes each input collect from its sources (or from persistent data when it has none), stops
    /// with warnings when a required non-tree input is empty, and otherwise calls SolveInstance
    /// once per GH_DataAccess iteration. Expiring sets Phase to Blank and expires every downstream
    /// owner that is not already Blank. Write and Read store settings, and stored source ids are
    /// kept in PendingSources until the document rejoins them.
    /// </summary>
    public enum GH_ParamAccess { item = 0, list = 1, tree = 2 }
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    public enum GH_ParameterSide { Input = 0, Output = 1 }
    public enum GH_DataMapping { None = 0, Flatten = 1, Graft = 2 }
    public enum GH_ParamKind { unknown = 0, floating = 1, input = 2, output = 3 }
    public enum GH_ParamWireDisplay { @default = 0, faint = 1, hidden = 2 }
    public enum GH_SolutionPhase { Blank = 0, Collecting = 1, Collected = 2, Computing = 3, Computed = 4, Failed = 5 }
    public enum GH_GetterResult { success = 0, cancel = 1, accept = 2 }
    public enum GH_LoadingInstruction { Proceed = 0, Abort = 1 }
    public enum GH_IconDisplayMode { application = 0, icon = 1, name = 2 }
    public enum GH_ObjectEventType { NickName = 0, NickNameAccepted = 1, Icon = 2, IconDisplayMode = 3, Sources = 4, Enabled = 5, Preview = 6, PersistentData = 7, DataMatching = 8, DataMapping = 9, Options = 10, Custom = 11, Layout = 12 }
    public enum GH_Conversion { Primary = 0, Secondary = 1, Both = 2 }

    [Flags]
    public enum GH_Exposure
    {
        hidden = 0, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32,
        senary = 64, septenary = 128, obscure = 65536, last = 128,
    }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        string InstanceDescription { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; set; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        bool Obsolete { get; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void ExpirePreview(bool redraw);
        void OnDisplayExpired(bool redraw);
        void OnObjectChanged(GH_ObjectEventType eventType);
        void OnAttributesChanged();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        bool AppendMenuItems(ToolStripDropDown menu);
        Guid RecordUndoEvent(string undoName);
        Guid RecordUndoEvent(string undoName, Undo.IGH_UndoAction action);
        void NewInstanceGuid();
        void NewInstanceGuid(Guid uuid);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
        bool MutableNickName { get; set; }
        bool DependsOn(IGH_ActiveObject potentialSource);
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewArgs
    {
        Rhino.Display.DisplayPipeline Display { get; }
        Rhino.Display.RhinoViewport Viewport { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
        Rhino.Display.DisplayMaterial ShadeMaterial { get; }
        Rhino.Display.DisplayMaterial ShadeMaterial_Selected { get; }
        int DefaultCurveThickness { get; }
        MeshingParameters MeshingParameters { get; }
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        bool Reverse { get; set; }
        bool Simplify { get; set; }
        GH_ParamKind Kind { get; }
        GH_ParamWireDisplay WireDisplay { get; set; }
        Type Type { get; }
        string TypeName { get; }
        int SourceCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void AddSource(IGH_Param source, int index);
        void RemoveSource(IGH_Param source);
        void RemoveSource(Guid sourceId);
        void RemoveAllSources();
        void ReplaceSource(IGH_Param oldSource, IGH_Param newSource);
        void IsolateObject();
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list);
        void AddVolatileDataTree(IGH_Structure tree);
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
        bool Hidden { get; set; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    /// <summary>Name, nickname, description, category and subcategory of an object.</summary>
    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription() { }
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        { Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory; }
        public GH_InstanceDescription(IGH_InstanceDescription other)
            : this(other.Name, other.NickName, other.Description, other.Category, other.SubCategory) { }

        public virtual string Name { get; set; } = "";
        public virtual string NickName { get; set; } = "";
        public virtual string Description { get; set; } = "";
        public virtual string Category { get; set; } = "";
        public virtual string SubCategory { get; set; } = "";
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public virtual string InstanceDescription => $"{Name} ({NickName})\n{Description}";
        public bool HasCategory => !string.IsNullOrEmpty(Category);
        public bool HasSubCategory => !string.IsNullOrEmpty(SubCategory);
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        GH_Document document;

        protected GH_DocumentObject(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public Bitmap Icon_24x24_Locked => Icon;
        public virtual bool Obsolete => false;
        public virtual IEnumerable<string> Keywords => null;
        public GH_IconDisplayMode IconDisplayMode { get; set; }
        /// <summary>
        /// The bitmap is ignored in this stub, so Icon_24x24 keeps returning Icon; Grasshopper
        /// stores the override and shows it instead of the default icon.
        /// </summary>
        public void SetIconOverride(Bitmap icon) { }

        /// <summary>Created on first use, so a constructor may read it.</summary>
        public IGH_Attributes Attributes
        {
            get { if (m_attributes == null) CreateAttributes(); return m_attributes; }
            set => m_attributes = value;
        }
        public abstract void CreateAttributes();

        public event EventHandler<GH_ObjectChangedEventArgs> ObjectChanged;
        public event EventHandler<GH_SolutionExpiredEventArgs> SolutionExpired;
        public event EventHandler<GH_DisplayExpiredEventArgs> DisplayExpired;
        public event EventHandler<GH_AttributesChangedEventArgs> AttributesChanged;

        internal void SetDocument(GH_Document doc) => document = doc;
        public virtual GH_Document OnPingDocument() => document;

        public virtual void ExpireSolution(bool recompute)
        {
            SolutionExpired?.Invoke(this, new GH_SolutionExpiredEventArgs(this, recompute));
            if (recompute) OnPingDocument()?.RequestSolution();
        }
        /// <summary>
        /// Does nothing in this stub; in Grasshopper it discards the object's cached preview and,
        /// when redraw is true, redraws the viewports.
        /// </summary>
        public void ExpirePreview(bool redraw) { }
        public void OnDisplayExpired(bool redraw) => DisplayExpired?.Invoke(this, new GH_DisplayExpiredEventArgs(this, redraw));
        public void OnObjectChanged(GH_ObjectEventType eventType) => ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(this, eventType));
        /// <summary>
        /// The tag and the custom event text are dropped here, so handlers see only the event type
        /// (Custom for the string form); Grasshopper passes them on in the event arguments.
        /// </summary>
        public void OnObjectChanged(GH_ObjectEventType eventType, object tag) => OnObjectChanged(eventType);
        public void OnObjectChanged(string customEvent) => OnObjectChanged(GH_ObjectEventType.Custom);
        public void OnAttributesChanged() => AttributesChanged?.Invoke(this, new GH_AttributesChangedEventArgs(this));
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void MovedBetweenDocuments(GH_Document oldDocument, GH_Document newDocument) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }
        public void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();
        public void NewInstanceGuid(Guid uuid) => InstanceGuid = uuid;
        /// <summary>
        /// Both overloads are empty in this stub; in Grasshopper they ask the document to write an
        /// auto-save file.
        /// </summary>
        public void TriggerAutoSave() { }
        public void TriggerAutoSave(GH_UndoRecordKind kind) { }

        public Guid RecordUndoEvent(string undoName) => OnPingDocument()?.UndoServer.Record(undoName) ?? Guid.Empty;
        /// <summary>
        /// The undo action is ignored here and only an empty named record is made; Grasshopper adds
        /// the action to the record so that undo can reverse it.
        /// </summary>
        public Guid RecordUndoEvent(string undoName, Undo.IGH_UndoAction action) => OnPingDocument()?.UndoServer.Record(undoName) ?? Guid.Empty;
        public void RecordUndoEvent(Undo.GH_UndoRecord record) => OnPingDocument()?.UndoServer.PushUndoRecord(record);

        // --- context menu ---
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectName(menu);
            AppendAdditionalMenuItems(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }
        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }
        /// <summary>
        /// These menu helpers add nothing in this stub; in Grasshopper they add the nickname box,
        /// the help item, and the preview, enable, bake, wire display and runtime message items.
        /// </summary>
        protected void Menu_AppendObjectName(ToolStripDropDown menu) { }
        protected void Menu_AppendObjectHelp(ToolStripDropDown menu) { }
        protected void Menu_AppendPreviewItem(ToolStripDropDown menu) { }
        protected void Menu_AppendEnableItem(ToolStripDropDown menu) { }
        protected void Menu_AppendBakeItem(ToolStripDropDown menu) { }
        protected void Menu_AppendWireDisplay(ToolStripDropDown menu) { }
        protected void Menu_AppendRuntimeMessages(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, null, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked) => Menu_AppendItem(menu, text, click, null, enabled, @checked);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon) => Menu_AppendItem(menu, text, click, icon, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, object tag) { var i = Menu_AppendItem(menu, text, click, icon, true, false); i.Tag = tag; return i; }
        /// <summary>
        /// The icon argument is not set on the item in this stub; Grasshopper shows it as the
        /// item's image.
        /// </summary>
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text);
            if (click != null) item.Click += click;
            item.Enabled = enabled;
            item.Checked = @checked;
            menu.Items.Add(item);
            return item;
        }
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
            => Menu_AppendItem((ToolStrip)menu, text, click, icon, enabled, @checked);

        /// <summary>A separator line; separators are drawn items, so where nothing can be measured
        /// (no display) none is added.</summary>
        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            try
            {
                var separator = new ToolStripSeparator();
                menu.Items.Add(separator);
                return separator;
            }
            catch (Exception ex) when (ex is TypeInitializationException || ex is PlatformNotSupportedException || ex is DllNotFoundException || ex is TypeLoadException)
            {
                return null;
            }
        }
        /// <summary>
        /// Adds nothing and returns false in this stub; Grasshopper adds an editable text box to
        /// the menu and returns true.
        /// </summary>
        public static bool Menu_AppendTextItem(ToolStripDropDown menu, string text, KeyEventHandler keydown, KeyEventHandler textchanged, bool lockOnFocus) => false;

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            return true;
        }
        public virtual bool Read(GH_IReader reader)
        {
            var g = Guid.Empty;
            if (reader.TryGetGuid("InstanceGuid", ref g)) InstanceGuid = g;
            string s = null;
            if (reader.TryGetString("NickName", ref s)) NickName = s;
            return true;
        }

        public override string ToString() => Name;
    }

    public enum GH_DocumentContext { None = 0, Loaded = 1, Unloaded = 2, Open = 3, Close = 4, Lock = 5, Unlock = 6 }
    public enum GH_UndoRecordKind { Unknown = 0 }

    public class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(IGH_DocumentObject sender, GH_ObjectEventType type) { Sender = sender; Type = type; }
        public IGH_DocumentObject Sender { get; }
        public GH_ObjectEventType Type { get; }
    }
    public class GH_SolutionExpiredEventArgs : EventArgs
    {
        public GH_SolutionExpiredEventArgs(IGH_DocumentObject sender, bool recompute) { Sender = sender; Recompute = recompute; }
        public IGH_DocumentObject Sender { get; }
        public bool Recompute { get; }
    }
    public class GH_DisplayExpiredEventArgs : EventArgs
    {
        public GH_DisplayExpiredEventArgs(IGH_DocumentObject sender, bool redraw) { Sender = sender; Redraw = redraw; }
        public IGH_DocumentObject Sender { get; }
        public bool Redraw { get; }
    }
    public class GH_AttributesChangedEventArgs : EventArgs
    {
        public GH_AttributesChangedEventArgs(IGH_DocumentObject sender) { Sender = sender; }
        public IGH_DocumentObject Sender { get; }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        readonly List<(GH_RuntimeMessageLevel level, string text)> messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_ActiveObject(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;
        public bool MutableNickName { get; set; } = true;
        public TimeSpan ProcessorTime { get; protected set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (messages) return messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : messages.Max(m => m.level); }
        }
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (messages) return messages.Where(m => m.level == level).Select(m => m.text).ToList();
        }
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (messages)
                if (!messages.Contains((level, text))) messages.Add((level, text));
        }
        public void ClearRuntimeMessages() { lock (messages) messages.Clear(); }

        public virtual void ClearData() { ClearRuntimeMessages(); Phase = GH_SolutionPhase.Blank; }

        /// <summary>True when data flows from the other object into this one through any chain of wires.</summary>
        public bool DependsOn(IGH_ActiveObject potentialSource)
        {
            var seen = new HashSet<IGH_DocumentObject>();
            var todo = new Stack<IGH_DocumentObject>();
            todo.Push(this);
            while (todo.Count > 0)
            {
                var o = todo.Pop();
                if (!seen.Add(o)) continue;
                var inputs = o is IGH_Component c ? c.Params.Input : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
                foreach (var input in inputs)
                    foreach (var src in input.Sources)
                    {
                        var top = src.Attributes?.GetTopLevel?.DocObject ?? src;
                        if (ReferenceEquals(top, potentialSource) || ReferenceEquals(src, potentialSource)) return true;
                        todo.Push(top);
                    }
            }
            return false;
        }
        public abstract void CollectData();
        public abstract void ComputeData();

        public override void ExpireSolution(bool recompute)
        {
            // Expired while its own solve runs (a callback that ran at once): computed again after.
            if (Phase == GH_SolutionPhase.Computing) ExpiredWhileComputing = true;
            Phase = GH_SolutionPhase.Blank;
            ExpireDownStreamObjects();
            base.ExpireSolution(recompute);
        }
        internal bool ExpiredWhileComputing { get; set; }
        protected virtual void ExpireDownStreamObjects() { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (Locked) writer.SetBoolean("Locked", true);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            bool locked = false;
            if (reader.TryGetBoolean("Locked", ref locked)) Locked = locked;
            return true;
        }
    }

    /// <summary>A parameter: input or output of a component, or a floating object on the canvas.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamSources where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        readonly List<IGH_Param> sources = new List<IGH_Param>();
        internal readonly List<IGH_Param> recipients = new List<IGH_Param>();
        GH_ParamAccess access;

        protected GH_Param(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag) { this.access = access; }
        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory) { this.access = access; }

        public GH_ParamAccess Access { get => access; set => access = value; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public bool Reverse { get; set; }
        public bool Simplify { get; set; }
        public GH_ParamWireDisplay WireDisplay { get; set; }
        public bool Hidden { get; set; }
        public virtual Type Type => typeof(T);
        /// <summary>The data type's own name ("Number", "Text"), as the goo gives it.</summary>
        public virtual string TypeName
        {
            get
            {
                if (typeof(T) == typeof(IGH_Goo)) return "Generic Data";
                if (typeof(T) == typeof(IGH_GeometricGoo)) return "Geometry";
                try { return typeof(T).IsAbstract ? typeof(T).Name : ((T)Activator.CreateInstance(typeof(T))).TypeName; }
                catch (MissingMethodException) { return typeof(T).Name; }
            }
        }
        public GH_ParamKind Kind => Attributes?.Parent == null ? GH_ParamKind.floating : (Attributes.Parent.DocObject is IGH_Component c && c.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output);

        public int SourceCount => sources.Count;
        public IList<IGH_Param> Sources => sources;
        public IList<IGH_Param> Recipients => recipients;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override GH_Document OnPingDocument() => base.OnPingDocument() ?? (Attributes?.Parent?.DocObject as GH_DocumentObject)?.OnPingDocument();

        public void AddSource(IGH_Param source) => AddSource(source, sources.Count);
        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || sources.Contains(source)) return;
            sources.Insert(Math.Clamp(index, 0, sources.Count), source);
            source.Recipients.Add(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }
        public void RemoveSource(IGH_Param source)
        {
            if (sources.Remove(source)) source.Recipients.Remove(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }
        public void RemoveSource(Guid sourceId)
        {
            var s = sources.FirstOrDefault(x => x.InstanceGuid == sourceId);
            if (s != null) RemoveSource(s);
        }
        public void RemoveAllSources()
        {
            foreach (var s in sources.ToList()) RemoveSource(s);
        }
        public void ReplaceSource(IGH_Param oldSource, IGH_Param newSource)
        {
            int i = sources.IndexOf(oldSource);
            if (i < 0) return;
            RemoveSource(oldSource);
            AddSource(newSource, i);
        }
        public void IsolateObject()
        {
            RemoveAllSources();
            foreach (var r in recipients.ToList()) r.RemoveSource(this);
        }

        public override void ClearData() { base.ClearData(); m_data.Clear(); }

        /// <summary>Converts any value into this parameter's goo, or null when it cannot.</summary>
        protected internal virtual T Convert(object data)
        {
            if (data == null) return null;
            if (data is T t) return t;
            if (typeof(T) == typeof(IGH_Goo)) return (T)(data as IGH_Goo ?? new GH_ObjectWrapper(data));
            if (typeof(T) == typeof(IGH_GeometricGoo))
                return (T)(object)GH_GooGeometry.Wrap(data is IGH_Goo g0 ? g0.ScriptVariable() : data);
            if (typeof(T).IsAbstract || typeof(T).IsInterface) return null;
            T goo;
            try { goo = (T)Activator.CreateInstance(typeof(T)); }
            catch (MissingMethodException) { return null; }
            if (goo.CastFrom(data)) return goo;
            if (data is IGH_Goo g && g.CastTo(out T cast)) return cast;
            return null;
        }

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            var goo = Convert(data);
            if (data != null && goo == null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {Describe(data)} to {TypeName}");
            m_data.Insert(goo, path, index);
        }
        public void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list)
        {
            var branch = m_data.EnsurePath(path);
            if (list == null) return;
            foreach (var item in list)
            {
                var goo = Convert(item);
                if (item != null && goo == null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {Describe(item)} to {TypeName}");
                branch.Add(goo);
            }
        }
        public void AddVolatileDataTree(IGH_Structure tree)
        {
            if (tree == null) return;
            for (int i = 0; i < tree.PathCount; i++) AddVolatileDataList(tree.get_Path(i), tree.get_Branch(i));
        }
        internal static string Describe(object data) => data is IGH_Goo g ? g.TypeName : data.GetType().Name;

        /// <summary>Gathers the data of the sources (or the persistent data) into the volatile data.</summary>
        public override void CollectData()
        {
            m_data.Clear();
            Phase = GH_SolutionPhase.Collecting;
            if (sources.Count > 0)
            {
                foreach (var s in sources)
                {
                    var tree = s.VolatileData;
                    for (int i = 0; i < tree.PathCount; i++) AddVolatileDataList(tree.get_Path(i), tree.get_Branch(i));
                }
            }
            else CollectVolatileData_Custom();
            PostProcessData();
            Phase = GH_SolutionPhase.Collected;
        }
        protected virtual void CollectVolatileData_Custom() { }
        protected virtual void PostProcessData()
        {
            if (DataMapping == GH_DataMapping.Flatten) m_data.Flatten();
            else if (DataMapping == GH_DataMapping.Graft) m_data.Graft(false);
            if (Reverse) foreach (var b in m_data.Branches) b.Reverse();
        }

        public override void ComputeData()
        {
            if (Phase == GH_SolutionPhase.Computed) return;
            CollectData();
            Phase = GH_SolutionPhase.Computed;
        }

        protected override void ExpireDownStreamObjects()
        {
            // A component's input that changes (a value picked from its menu) expires the component.
            if (Attributes?.GetTopLevel?.DocObject is IGH_Component component && component.Params.Input.Contains(this)
                && component.Phase != GH_SolutionPhase.Blank) component.ExpireSolution(false);
            foreach (var r in recipients)
            {
                var owner = r.Attributes?.GetTopLevel?.DocObject as IGH_ActiveObject ?? r;
                if (owner.Phase != GH_SolutionPhase.Blank) owner.ExpireSolution(false);
            }
        }

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this);

        /// <summary>
        /// A parameter's menu here holds only what AppendAdditionalMenuItems adds; Grasshopper also
        /// adds its own items, such as wire display, disconnect, reverse, flatten and graft.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectName(menu);
            AppendAdditionalMenuItems(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }
        protected void Menu_AppendDisconnectWires(ToolStripDropDown menu)
        {
            if (SourceCount > 0) Menu_AppendItem(menu, "Disconnect", (s, e) => { RemoveAllSources(); ExpireSolution(true); });
        }
        /// <summary>
        /// These four are empty in this stub; Grasshopper adds a toggle item for each setting.
        /// </summary>
        protected void Menu_AppendReverseParameter(ToolStripDropDown menu) { }
        protected void Menu_AppendFlattenParameter(ToolStripDropDown menu) { }
        protected void Menu_AppendGraftParameter(ToolStripDropDown menu) { }
        protected void Menu_AppendSimplifyParameter(ToolStripDropDown menu) { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Description", Description ?? "");
            writer.SetInt32("SourceCount", SourceCount);
            for (int i = 0; i < sources.Count; i++) writer.SetGuid("Source", i, sources[i].InstanceGuid);
            if (Optional) writer.SetBoolean("Optional", true);
            if (DataMapping != GH_DataMapping.None) writer.SetInt32("Mapping", (int)DataMapping);
            if (Reverse) writer.SetBoolean("Reverse", true);
            if (Simplify) writer.SetBoolean("Simplify", true);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            string name = null, description = null;
            if (reader.TryGetString("Name", ref name)) Name = name;
            if (reader.TryGetString("Description", ref description)) Description = description;
            bool b = false;
            if (reader.TryGetBoolean("Optional", ref b)) Optional = b;
            b = false; if (reader.TryGetBoolean("Reverse", ref b)) Reverse = b;
            b = false; if (reader.TryGetBoolean("Simplify", ref b)) Simplify = b;
            int m = 0;
            if (reader.TryGetInt32("Mapping", ref m)) DataMapping = (GH_DataMapping)m;
            int n = 0;
            var ids = new List<Guid>();
            if (reader.TryGetInt32("SourceCount", ref n))
                for (int i = 0; i < n; i++) { var g = Guid.Empty; if (reader.TryGetGuid2("Source", i, ref g)) ids.Add(g); }
            PendingSources = ids;
            return true;
        }

        /// <summary>Sources read from an archive, joined once every object of the document exists.</summary>
        internal List<Guid> PendingSources { get; set; }
        List<Guid> IGH_ParamSources.PendingSources { get => PendingSources; set => PendingSources = value; }
    }

    internal interface IGH_ParamSources { List<Guid> PendingSources { get; set; } }

    static class ReaderExtensions
    {
        internal static bool TryGetGuid2(this GH_IReader reader, string name, int index, ref Guid value)
        {
            if (!reader.ItemExists(name, index)) return false;
            value = reader.GetGuid(name, index);
            return true;
        }
    }

    /// <summary>A parameter that keeps values set on it (used when it has no sources).</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        readonly GH_Structure<T> persistent = new GH_Structure<T>();

        protected GH_PersistentParam(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_PersistentParam(IGH_InstanceDescription tag, bool hidden) : base(tag) { }
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData => persistent;
        public int PersistentDataCount => persistent.DataCount;

        public void SetPersistentData(params object[] values)
        {
            persistent.Clear();
            if (values == null) return;
            foreach (var v in values)
            {
                if (v is System.Collections.IEnumerable list && v is not string && v is not IGH_Goo)
                    foreach (var item in list) persistent.Append(Convert(item), new GH_Path(0));
                else persistent.Append(Convert(v), new GH_Path(0));
            }
        }
        public void SetPersistentData(GH_Structure<T> data)
        {
            persistent.Clear();
            persistent.MergeStructure(data);
        }
        public void SetPersistentData(IEnumerable<T> values)
        {
            persistent.Clear();
            persistent.AppendRange(values, new GH_Path(0));
        }
        public void ClearPersistentData() => persistent.Clear();

        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            // The same goo (and geometry) every solve, as the host hands it on: a component may key on identity.
            m_data.MergeStructure(persistent.ShallowDuplicate());
        }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectName(menu);
            AppendAdditionalMenuItems(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }
        /// <summary>
        /// Empty in this stub; Grasshopper adds items to set one or more values, manage the
        /// collection, clear or internalise data and extract a parameter.
        /// </summary>
        protected void Menu_AppendPromptOne(ToolStripDropDown menu) { }
        protected void Menu_AppendPromptMore(ToolStripDropDown menu) { }
        protected void Menu_AppendManageCollection(ToolStripDropDown menu) { }
        protected void Menu_AppendDestroyPersistent(ToolStripDropDown menu) { }
        protected void Menu_AppendInternaliseData(ToolStripDropDown menu) { }
        protected void Menu_AppendExtractParameter(ToolStripDropDown menu) { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var chunk = writer.CreateChunk("PersistentData");
            chunk.SetInt32("Count", persistent.PathCount);
            for (int i = 0; i < persistent.PathCount; i++)
            {
                var branch = chunk.CreateChunk("Branch", i);
                branch.SetString("Path", persistent.get_Path(i).ToString(false));
                var items = persistent.get_Branch(i);
                branch.SetInt32("Count", items.Count);
                for (int j = 0; j < items.Count; j++)
                {
                    var goo = (T)items[j];
                    var item = branch.CreateChunk("Item", j);
                    item.SetString("TypeName", goo?.GetType().AssemblyQualifiedName ?? "");
                    goo?.Write(item);
                }
            }
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var chunk = reader.FindChunk("PersistentData");
            if (chunk == null) return true;
            persistent.Clear();
            int n = chunk.GetInt32("Count");
            for (int i = 0; i < n; i++)
            {
                var branch = chunk.FindChunk("Branch", i);
                if (branch == null) continue;
                GH_Path.TryParse(branch.GetString("Path"), out var path);
                var list = persistent.EnsurePath(path ?? new GH_Path(0));
                int m = branch.GetInt32("Count");
                for (int j = 0; j < m; j++)
                {
                    var item = branch.FindChunk("Item", j);
                    var type = Type.GetType(item?.GetString("TypeName") ?? "");
                    if (type == null) { list.Add(null); continue; }
                    var goo = (T)Activator.CreateInstance(type);
                    goo.Read(item);
                    list.Add(goo);
                }
            }
            return true;
        }
    }

    public class GH_ComponentParamServer : IEnumerable<IGH_Param>
    {
        internal GH_ComponentParamServer(IGH_Component owner) { Owner = owner; }
        public IGH_Component Owner { get; }
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public event EventHandler<GH_ParamServerEventArgs> ParameterChanged;
        public event EventHandler ParametersChanged;

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);
        public bool RegisterInputParam(IGH_Param param, int index)
        {
            if (param == null || Input.Contains(param)) return false;
            Input.Insert(Math.Clamp(index, 0, Input.Count), param);
            Link(param);
            return true;
        }
        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);
        public bool RegisterOutputParam(IGH_Param param, int index)
        {
            if (param == null || Output.Contains(param)) return false;
            Output.Insert(Math.Clamp(index, 0, Output.Count), param);
            Link(param);
            return true;
        }
        /// <summary>False while the component's constructor registers its parameters: they are linked after.</summary>
        internal bool Constructed { get; set; }

        void Link(IGH_Param param)
        {
            if (Constructed) LinkToOwner(param);
        }

        /// <summary>Gives a floating parameter attributes that hang off the component's.</summary>
        internal void LinkToOwner(IGH_Param param)
        {
            if (param.Attributes == null || param.Attributes.Parent == null)
                param.Attributes = new GH_LinkedParamAttributes(param, Owner.Attributes);
        }
        public bool UnregisterInputParameter(IGH_Param param) => UnregisterInputParameter(param, true);
        public bool UnregisterInputParameter(IGH_Param param, bool isolate)
        {
            if (!Input.Remove(param)) return false;
            if (isolate) param.IsolateObject();
            return true;
        }
        public bool UnregisterOutputParameter(IGH_Param param) => UnregisterOutputParameter(param, true);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate)
        {
            if (!Output.Remove(param)) return false;
            if (isolate) param.IsolateObject();
            return true;
        }
        public void Clear() { Input.Clear(); Output.Clear(); }
        /// <summary>Raises the event and expires the component, so that the next solution solves it over its new layout.</summary>
        public void OnParametersChanged()
        {
            ParametersChanged?.Invoke(this, EventArgs.Empty);
            if (Owner.Phase != GH_SolutionPhase.Blank) Owner.ExpireSolution(false);
        }
        public int IndexOfInputParam(string name) => Input.FindIndex(p => p.Name == name);
        public int IndexOfInputParam(Guid id) => Input.FindIndex(p => p.InstanceGuid == id);
        public int IndexOfOutputParam(string name) => Output.FindIndex(p => p.Name == name);
        public int IndexOfOutputParam(Guid id) => Output.FindIndex(p => p.InstanceGuid == id);
        public bool IsInputParam(IGH_Param param) => Input.Contains(param);
        public bool IsOutputParam(IGH_Param param) => Output.Contains(param);
        public IEnumerator<IGH_Param> GetEnumerator() => Input.Concat(Output).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GH_ParamServerEventArgs : EventArgs
    {
        public GH_ParamServerEventArgs(GH_ParameterSide side, IGH_Param param) { ParameterSide = side; Parameter = param; }
        public GH_ParameterSide ParameterSide { get; }
        public IGH_Param Parameter { get; }
    }

    /// <summary>A component: registers its inputs and outputs when created and solves over its inputs' data.</summary>
    public abstract partial class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            PostConstructor();
        }
        protected GH_Component(IGH_InstanceDescription tag) : base(tag) { PostConstructor(); }

        void PostConstructor()
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
            Params.Constructed = true;
            foreach (var p in Params) Params.LinkToOwner(p);
        }

        public GH_ComponentParamServer Params { get; private set; }
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => Params.Output.Any(p => typeof(IGH_GeometricGoo).IsAssignableFrom(p.Type));
        public virtual bool IsBakeCapable => IsPreviewCapable;
        public int RunCount { get; private set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        public virtual void ComputeData_Reset() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        /// <summary>
        /// Grasshopper also adds its own component items, such as preview, enable, bake and runtime
        /// messages; this stub adds none of them.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectName(menu);
            AppendAdditionalComponentMenuItems(menu);
            AppendAdditionalMenuItems(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var p in Params.Input) p.ClearData();
            foreach (var p in Params.Output) p.ClearData();
        }

        public override void CollectData()
        {
            foreach (var p in Params.Input) p.CollectData();
        }

        /// <summary>Collects the inputs, then runs SolveInstance once per iteration (see GH_DataAccess).</summary>
        public override void ComputeData()
        {
            if (Phase == GH_SolutionPhase.Computed) return;
            var started = DateTime.UtcNow;
            ExpiredWhileComputing = false;
            ClearRuntimeMessages();
            foreach (var p in Params.Output) p.ClearData();
            CollectData();
            Phase = GH_SolutionPhase.Computing;
            if (Locked) { Phase = GH_SolutionPhase.Computed; return; }
            RunCount = 0;
            var missing = Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0 && p.Access != GH_ParamAccess.tree).ToList();
            if (missing.Count > 0)
            {
                foreach (var p in missing) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                Phase = GH_SolutionPhase.Computed;
                return;
            }
            BeforeSolveInstance();
            try
            {
                var access = new GH_DataAccess(this);
                while (access.NextIteration())
                {
                    RunCount++;
                    try { SolveInstance(access); }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
                    if (access.Aborted) break;
                }
            }
            finally
            {
                AfterSolveInstance();
            }
            foreach (var p in Params.Output) if (p is IGH_ActiveObject a) a.Phase = GH_SolutionPhase.Computed;
            ProcessorTime = DateTime.UtcNow - started;
            Phase = RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
            if (ExpiredWhileComputing) { ExpiredWhileComputing = false; Phase = GH_SolutionPhase.Blank; }
        }

        protected override void ExpireDownStreamObjects()
        {
            foreach (var o in Params.Output)
                foreach (var r in o.Recipients)
                {
                    var owner = r.Attributes?.GetTopLevel?.DocObject as IGH_ActiveObject ?? r;
                    if (owner.Phase != GH_SolutionPhase.Blank) owner.ExpireSolution(false);
                }
        }

        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (Hidden) writer.SetBoolean("Hidden", true);
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            bool h = false;
            if (reader.TryGetBoolean("Hidden", ref h)) Hidden = h;
            for (int i = 0; i < Params.Input.Count; i++) { var c = reader.FindChunk("param_input", i); if (c != null) Params.Input[i].Read(c); }
            for (int i = 0; i < Params.Output.Count; i++) { var c = reader.FindChunk("param_output", i); if (c != null) Params.Output[i].Read(c); }
            return true;
        }
    }
}
