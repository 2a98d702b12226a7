// Stand-in for the host program (Grasshopper 1, Rhino 8): the standard parameters, the special
// canvas objects (panel, value list, slider, toggle, group) and undo records.
// Not Grasshopper itself; see stubs/README.md.
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>A standard persistent parameter of one goo type (no prompts: there is no Rhino UI).</summary>
    public abstract class GH_StandardParam<T> : GH_PersistentParam<T> where T : class, IGH_Goo
    {
        protected GH_StandardParam(string name, string nickname, string description) : base(name, nickname, description, "Params", "Primitive") { }
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    public class Param_Number : GH_StandardParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers") { }
        public override Guid ComponentGuid => new Guid("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312");
    }
    public class Param_Integer : GH_StandardParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers") { }
        public override Guid ComponentGuid => new Guid("2e3ab970-8545-46bb-836c-1c11e5610bce");
        /// <summary>Named values offered for the input (value list in the parameter's menu).</summary>
        public Dictionary<string, int> NamedValues { get; } = new Dictionary<string, int>();
        public void AddNamedValue(string name, int value) => NamedValues[name] = value;
        public bool HasNamedValues => NamedValues.Count > 0;
    }
    public class Param_String : GH_StandardParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments") { }
        public override Guid ComponentGuid => new Guid("3ede854e-c753-40eb-84cb-b48008f14fd4");
    }
    public class Param_Boolean : GH_StandardParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values") { }
        public override Guid ComponentGuid => new Guid("cb95db89-6165-43b6-9c41-5702bc5bf137");
    }
    public class Param_Colour : GH_StandardParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Contains a collection of RGB colours") { }
        public override Guid ComponentGuid => new Guid("203a91c3-287a-43b6-a9c5-ebb96240a650");
    }
    public class Param_Interval : GH_StandardParam<GH_Interval>
    {
        public Param_Interval() : base("Domain", "Dom", "Contains a collection of numeric domains") { }
        public override Guid ComponentGuid => new Guid("15b7afe5-d0d0-43e1-b894-34fcfe3be384");
    }
    public class Param_Time : GH_StandardParam<GH_Time>
    {
        public Param_Time() : base("Time", "Time", "Contains a collection of times") { }
        public override Guid ComponentGuid => new Guid("81dfff08-0c83-4f1b-a358-14791d642d9e");
    }
    /// <summary>Holds any data; plain values are wrapped (geometry in its own goo).</summary>
    public class Param_GenericObject : GH_StandardParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Data", "Data", "Contains a collection of generic data") { }
        public override Guid ComponentGuid => new Guid("8ec86459-bf01-4409-baee-174d0d2b13d0");
        protected internal override IGH_Goo Convert(object data) => GH_Convert.ToGoo(data);
    }
    public class Param_Geometry : GH_StandardParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry") { }
        public override Guid ComponentGuid => new Guid("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278");
    }
    public class Param_Point : GH_StandardParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points") { }
        public override Guid ComponentGuid => new Guid("fbac3e32-f100-4292-8692-77240a42fd1a");
    }
    public class Param_Vector : GH_StandardParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors") { }
        public override Guid ComponentGuid => new Guid("16ef3e75-e315-4899-b531-d3166b42dac9");
    }
    public class Param_Plane : GH_StandardParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems") { }
        public override Guid ComponentGuid => new Guid("4f8984c4-7c7a-4d69-b0a2-183cbb330d20");
    }
    public class Param_Line : GH_StandardParam<GH_Line>
    {
        public Param_Line() : base("Line", "Ln", "Contains a collection of line segments") { }
        public override Guid ComponentGuid => new Guid("8529dbdf-9b6f-42e9-8e1f-c7a2bde56a70");
    }
    public class Param_Circle : GH_StandardParam<GH_Circle>
    {
        public Param_Circle() : base("Circle", "C", "Contains a collection of circles") { }
        public override Guid ComponentGuid => new Guid("d1028c72-ff86-4057-9eb0-36c687a4d98c");
    }
    public class Param_Box : GH_StandardParam<GH_Box>
    {
        public Param_Box() : base("Box", "Box", "Contains a collection of boxes") { }
        public override Guid ComponentGuid => new Guid("c9482db6-bea9-448d-98ff-fed6d69a8efc");
    }
    public class Param_Mesh : GH_StandardParam<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "M", "Contains a collection of polygon meshes") { }
        public override Guid ComponentGuid => new Guid("1e936df3-0eea-4246-8549-514cb8862b7a");
    }
    public class Param_Brep : GH_StandardParam<GH_Brep>
    {
        public Param_Brep() : base("Brep", "B", "Contains a collection of Breps (Boundary REPresentations)") { }
        public override Guid ComponentGuid => new Guid("919e146f-30ae-4aae-be34-4d72f555e7da");
    }
    public class Param_Curve : GH_StandardParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves") { }
        public override Guid ComponentGuid => new Guid("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5");
    }
    public class Param_Surface : GH_StandardParam<GH_Surface>
    {
        public Param_Surface() : base("Surface", "Srf", "Contains a collection of generic surfaces") { }
        public override Guid ComponentGuid => new Guid("deaf8653-5528-4286-807c-3de8b8dad781");
    }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>A text panel: its text is its output, one line per item when multiline.</summary>
    public class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.list) { }
        public override Guid ComponentGuid => new Guid("59e0b89a-e487-49f8-bab8-b5bab16be14c");
        public string UserText { get; set; } = "";
        public PanelProperties Properties { get; } = new PanelProperties();
        public void SetUserText(string text) { UserText = text; ExpireSolution(true); }
        protected override void CollectVolatileData_Custom()
        {
            var text = UserText ?? "";
            var lines = Properties.Multiline ? new[] { text } : text.Replace("\r\n", "\n").Split('\n');
            foreach (var l in lines) m_data.Append(new GH_String(l), new GH_Path(0));
        }
        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetString("UserText", UserText); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); string t = null; if (reader.TryGetString("UserText", ref t)) UserText = t; return true; }

        public class PanelProperties
        {
            public bool Multiline { get; set; } = true;
            public bool Wrap { get; set; } = true;
            public Color Colour { get; set; } = Color.FromArgb(255, 250, 90);
        }
    }

    public enum GH_ValueListMode { DropDown = 0, CheckList = 1, Sequence = 2, Cycle = 3 }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
        /// <summary>The expression as data: a number when it reads as one, a quoted text unquoted, else the text.</summary>
        public IGH_Goo Value
        {
            get
            {
                // This stub reads the expression only as quoted text, a plain number or
                // true/false, and anything else comes back as its trimmed text, so "2*3" gives the
                // text 2*3. Grasshopper's value list instead evaluates the expression with its
                // expression parser.
                var e = (Expression ?? "").Trim();
                if (e.Length >= 2 && e[0] == '"' && e[^1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                var n = new GH_Number();
                if (n.CastFrom(e)) return n;
                if (e.Equals("true", StringComparison.OrdinalIgnoreCase) || e.Equals("false", StringComparison.OrdinalIgnoreCase)) return new GH_Boolean(e.Equals("true", StringComparison.OrdinalIgnoreCase));
                return new GH_String(e);
            }
        }
    }

    /// <summary>A list of named values; the selected ones are its output.</summary>
    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; }
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);
        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
            ExpireSolution(true);
        }
        public void ToggleItem(int index) { ListItems[index].Selected = !ListItems[index].Selected; ExpireSolution(true); }
        protected override void CollectVolatileData_Custom()
        {
            if (ListItems.Count > 0 && !ListItems.Any(i => i.Selected)) ListItems[0].Selected = true;
            foreach (var i in SelectedItems) m_data.Append(i.Value, new GH_Path(0));
        }
    }

    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("57da07bd-ecab-415d-9d86-af36d7073abc");
        public Grasshopper.GUI.Base.GH_SliderBase Slider { get; } = new Grasshopper.GUI.Base.GH_SliderBase();
        public decimal CurrentValue => Slider.Value;
        public bool TrySetSliderValue(decimal value)
        {
            if (value < Slider.Minimum || value > Slider.Maximum) return false;
            Slider.Value = value;
            ExpireSolution(true);
            return true;
        }
        public bool SetSliderValue(decimal value) => TrySetSliderValue(value);
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Number((double)Slider.Value), new GH_Path(0));
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("2e78987b-9dfb-42a2-8b76-3923ac8bd91a");
        public bool Value { get; set; }
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Boolean(Value), new GH_Path(0));
    }

    /// <summary>A group of objects; it takes part in no solution.</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("c552a431-af5b-46a9-a8a4-0fcbc27ef596");
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; }
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
        public override void CreateAttributes() => m_attributes = new Attributes.GH_FloatingDocObjectAttributes(this);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_FloatingDocObjectAttributes : GH_Attributes<IGH_DocumentObject>
    {
        public GH_FloatingDocObjectAttributes(IGH_DocumentObject owner) : base(owner) { }
    }
}

namespace Grasshopper.GUI.Base
{
    public class GH_SliderBase
    {
        public decimal Minimum { get; set; } = 0;
        public decimal Maximum { get; set; } = 1;
        public decimal Value { get; set; } = 0.25m;
        public int DecimalPlaces { get; set; } = 3;
    }
}

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
        bool ExpiresSolution { get; }
        bool ExpiresDisplay { get; }
        void Undo(GH_Document doc);
        void Redo(GH_Document doc);
    }

    public abstract class GH_UndoAction : IGH_UndoAction
    {
        public virtual bool ExpiresSolution => false;
        public virtual bool ExpiresDisplay => true;
        public void Undo(GH_Document doc) => Internal_Undo(doc);
        public void Redo(GH_Document doc) => Internal_Redo(doc);
        protected abstract void Internal_Undo(GH_Document doc);
        protected abstract void Internal_Redo(GH_Document doc);
    }

    public class GH_UndoRecord
    {
        public GH_UndoRecord() : this("Undo") { }
        public GH_UndoRecord(string name) { Name = name; }
        public GH_UndoRecord(string name, IGH_UndoAction action) : this(name) { AddAction(action); }
        public string Name { get; set; }
        public Guid Guid { get; } = Guid.NewGuid();
        public DateTime Time { get; } = DateTime.Now;
        public List<IGH_UndoAction> Actions { get; } = new List<IGH_UndoAction>();
        public int ActionCount => Actions.Count;
        public bool ExpiresSolution => Actions.Any(a => a.ExpiresSolution);
        public void AddAction(IGH_UndoAction action) { if (action != null) Actions.Add(action); }
        public void Undo(GH_Document doc) { for (int i = Actions.Count - 1; i >= 0; i--) Actions[i].Undo(doc); }
        public void Redo(GH_Document doc) { foreach (var a in Actions) a.Redo(doc); }
    }

    /// <summary>The document's undo and redo stacks.</summary>
    public class GH_UndoServer
    {
        public string FirstUndoName => undo.Count == 0 ? null : undo[^1].Name;
        public string FirstRedoName => redo.Count == 0 ? null : redo[^1].Name;
        readonly List<GH_UndoRecord> undo = new List<GH_UndoRecord>(), redo = new List<GH_UndoRecord>();
        public int MaxRecords { get; set; } = 256;
        public int UndoCount => undo.Count;
        public int RedoCount => redo.Count;
        public List<string> UndoNames => undo.Select(r => r.Name).Reverse().ToList();
        public List<string> RedoNames => redo.Select(r => r.Name).Reverse().ToList();
        public GH_UndoRecord FirstUndoRecord => undo.Count == 0 ? null : undo[^1];
        public Guid Record(string name) { var r = new GH_UndoRecord(name); PushUndoRecord(r); return r.Guid; }
        public void PushUndoRecord(GH_UndoRecord record)
        {
            if (record == null) return;
            undo.Add(record);
            redo.Clear();
            if (undo.Count > MaxRecords) undo.RemoveAt(0);
        }
        public void PushUndoRecord(string name, IGH_UndoAction action) => PushUndoRecord(new GH_UndoRecord(name, action));
        public void Undo(GH_Document doc) { if (undo.Count == 0) return; var r = undo[^1]; undo.RemoveAt(undo.Count - 1); r.Undo(doc); redo.Add(r); }
        public void Redo(GH_Document doc) { if (redo.Count == 0) return; var r = redo[^1]; redo.RemoveAt(redo.Count - 1); r.Redo(doc); undo.Add(r); }
        public bool RemoveRecord(Guid id) => undo.RemoveAll(r => r.Guid == id) + redo.RemoveAll(r => r.Guid == id) > 0;
        public void Clear() { undo.Clear(); redo.Clear(); }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    /// <summary>Undo removes the added object; redo adds it back.</summary>
    public class GH_AddObjectAction : GH_UndoAction
    {
        readonly IGH_DocumentObject obj;
        public GH_AddObjectAction(IGH_DocumentObject obj) { this.obj = obj; }
        public override bool ExpiresSolution => true;
        protected override void Internal_Undo(GH_Document doc) => doc.RemoveObject(obj, false);
        protected override void Internal_Redo(GH_Document doc) => doc.AddObject(obj, false);
    }

    /// <summary>Undo adds the removed object back with its wires; redo removes it again.</summary>
    public class GH_RemoveObjectAction : GH_UndoAction
    {
        readonly IGH_DocumentObject obj;
        readonly List<(IGH_Param target, IGH_Param source)> wires = new List<(IGH_Param, IGH_Param)>();
        public GH_RemoveObjectAction(IGH_DocumentObject obj)
        {
            this.obj = obj;
            var ps = obj is IGH_Component c ? c.Params.ToList() : obj is IGH_Param single ? new List<IGH_Param> { single } : new List<IGH_Param>();
            foreach (var p in ps)
            {
                foreach (var s in p.Sources) wires.Add((p, s));
                foreach (var r in p.Recipients) wires.Add((r, p));
            }
        }
        public override bool ExpiresSolution => true;
        protected override void Internal_Undo(GH_Document doc)
        {
            doc.AddObject(obj, false);
            foreach (var (t, s) in wires) t.AddSource(s);
        }
        protected override void Internal_Redo(GH_Document doc) => doc.RemoveObject(obj, false);
    }

    /// <summary>Keeps a parameter's sources as they were, to put back on undo.</summary>
    public class GH_WireAction : GH_UndoAction
    {
        readonly IGH_Param param;
        List<IGH_Param> sources;
        public GH_WireAction(IGH_Param param) { this.param = param; sources = param.Sources.ToList(); }
        public override bool ExpiresSolution => true;
        protected override void Internal_Undo(GH_Document doc) => Swap();
        protected override void Internal_Redo(GH_Document doc) => Swap();
        void Swap()
        {
            var now = param.Sources.ToList();
            param.RemoveAllSources();
            foreach (var s in sources) param.AddSource(s);
            sources = now;
            param.ExpireSolution(false);
        }
    }

    /// <summary>Keeps an object's archived state, to put back on undo.</summary>
    public class GH_GenericObjectAction : GH_UndoAction
    {
        readonly IGH_DocumentObject obj;
        GH_IO.Serialization.GH_LooseChunk state;
        public GH_GenericObjectAction(IGH_DocumentObject obj) { this.obj = obj; state = Capture(); }
        GH_IO.Serialization.GH_LooseChunk Capture() { var c = new GH_IO.Serialization.GH_LooseChunk("state"); obj.Write(c); return c; }
        public override bool ExpiresSolution => true;
        protected override void Internal_Undo(GH_Document doc) => Swap();
        protected override void Internal_Redo(GH_Document doc) => Swap();
        void Swap() { var now = Capture(); obj.Read(state); state = now; obj.ExpireSolution(false); }
    }

    /// <summary>Keeps a parameter's persistent data as it was, to put back on undo.</summary>
    public class GH_PersistentDataAction<T> : GH_UndoAction where T : class, IGH_Goo
    {
        readonly GH_PersistentParam<T> param;
        GH_Structure<T> data;
        public GH_PersistentDataAction(GH_PersistentParam<T> param) { this.param = param; data = param.PersistentData.Duplicate(); }
        public override bool ExpiresSolution => true;
        protected override void Internal_Undo(GH_Document doc) => Swap();
        protected override void Internal_Redo(GH_Document doc) => Swap();
        void Swap()
        {
            var now = param.PersistentData.Duplicate();
            param.SetPersistentData(data);
            data = now;
            param.ExpireSolution(false);
        }
    }

    /// <summary>Keeps an object's pivot as it was, to put back on undo.</summary>
    public class GH_PivotAction : GH_UndoAction
    {
        readonly IGH_DocumentObject obj;
        System.Drawing.PointF pivot;
        public GH_PivotAction(IGH_DocumentObject obj) { this.obj = obj; pivot = obj.Attributes.Pivot; }
        protected override void Internal_Undo(GH_Document doc) => Swap();
        protected override void Internal_Redo(GH_Document doc) => Swap();
        void Swap() { var now = obj.Attributes.Pivot; obj.Attributes.Pivot = pivot; pivot = now; }
    }
}
