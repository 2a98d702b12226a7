using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;

namespace GUI
{
    /// <summary>
    /// A persistent text parameter whose value is chosen from a list. <see cref="Options"/> holds
    /// each option label and whether it is checked; the persistent data holds the values of the
    /// checked options (an option's values are its label unless the constructor gives others),
    /// and is what the component reads. The selection is saved with the document.
    /// </summary>
    public class GH_DropdownParam : GH_PersistentParam<GH_String>
    {
        /// <summary>
        /// Grasshopper finds the type by this GUID when loading saved documents.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{9B4E2C71-5D3A-4F86-A1E0-7C2B8D64F5A9}");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => null;

        /// <summary>Each option label, in list order, and whether it is checked.</summary>
        public Dictionary<string, bool> Options { get; } = new Dictionary<string, bool>();

        private readonly Dictionary<string, string[]> _values = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

        public string DefaultValue { get; }

        /// <summary>Checked options add up (a check list) instead of replacing each other.</summary>
        public bool MultiSelect { get; }

        /// <summary>Values outside the list (typed, wired or browsed) are meant to be accepted.</summary>
        public bool AllowAnyValue { get; set; }

        /// <summary>Menu text for an option label; the label itself when null.</summary>
        public Func<string, string> DisplayTransform { get; set; }

        /// <summary>Runs after a pick is stored, with the picked label or value.</summary>
        public Action<string> OnSelectionChanged { get; set; }

        /// <summary>Opens a browser for the current value and returns the chosen one, or null.</summary>
        public Func<string, string> Browse { get; set; }

        public const string BrowseMenuText = "Browse library…";

        public GH_DropdownParam()
            : this(Array.Empty<string>(), "Dropdown", "Dropdown", "Value chosen from a list")
        { }

        /// <summary>
        /// <paramref name="values"/> gives each option, in order, the values it stands for;
        /// <paramref name="optionDescriptions"/> the menu tooltip of each option. The flags
        /// <paramref name="grouped"/>, <paramref name="addEmptyString"/>, <paramref name="addWrap"/>
        /// and <paramref name="addFilter"/> shape the canvas menu's layout and change no value.
        /// </summary>
        public GH_DropdownParam(IEnumerable<string> options, string name, string nickname, string description,
                                GH_BeautifulComponent parent = null,
                                IEnumerable<IEnumerable<string>> values = null,
                                string defaultValue = null,
                                IEnumerable<string> optionDescriptions = null,
                                bool grouped = false,
                                Action<string> onSelectionChanged = null,
                                Func<string, string> displayTransform = null,
                                bool multiSelect = false,
                                bool addEmptyString = false,
                                GH_ParamAccess access = GH_ParamAccess.item,
                                bool allowAnyValue = false,
                                bool addWrap = true,
                                bool addFilter = false)
            : base(name, nickname, description, "GalreDor", "Params")
        {
            Access = access;
            MultiSelect = multiSelect;
            AllowAnyValue = allowAnyValue;
            DisplayTransform = displayTransform;
            OnSelectionChanged = onSelectionChanged;

            var labels = (options ?? Enumerable.Empty<string>()).Where(o => o != null).Distinct().ToList();
            var valueLists = values?.ToList();
            var tips = optionDescriptions?.ToList();
            for (int i = 0; i < labels.Count; i++)
            {
                Options[labels[i]] = false;
                var own = valueLists != null && i < valueLists.Count ? valueLists[i]?.Where(v => v != null).ToArray() : null;
                if (own is { Length: > 0 }) _values[labels[i]] = own;
                if (tips != null && i < tips.Count && tips[i] != null) _descriptions[labels[i]] = tips[i];
            }

            if (defaultValue != null)
            {
                DefaultValue = defaultValue;
                if (Options.ContainsKey(defaultValue)) Options[defaultValue] = true;
                if (PersistentDataCount == 0)
                    foreach (var value in Options.ContainsKey(defaultValue) ? ValuesOf(defaultValue) : new[] { defaultValue })
                        PersistentData.Append(new GH_String(value));
            }

            if (parent != null)
            {
                Attributes = new GH_LinkedDropdownParamAttributes(this, parent.Attributes);
                parent.UseParamUI();
            }
        }

        /// <summary>The checked option labels, in list order.</summary>
        public IReadOnlyList<string> SelectedLabels => Options.Where(o => o.Value).Select(o => o.Key).ToList();

        /// <summary>The values of the checked options, in list order.</summary>
        public IReadOnlyList<string> SelectedValues => SelectedLabels.SelectMany(ValuesOf).ToList();

        private IEnumerable<string> ValuesOf(string label) =>
            _values.TryGetValue(label, out var own) ? own : new[] { label };

        /// <summary>
        /// The current value: the first non-blank persistent text, or the default. Setting it picks
        /// the option of that label, or stores the text as it is when no option has it.
        /// </summary>
        public string Text
        {
            get
            {
                foreach (IGH_Goo goo in PersistentData.AllData(true))
                    if (goo != null && goo.CastTo(out string text) && !string.IsNullOrWhiteSpace(text))
                        return text;
                return DefaultValue;
            }
            set => SetValue(value);
        }

        /// <summary>Checks the option of <paramref name="label"/>; false when the list has no such option.</summary>
        public bool TrySelect(string label)
        {
            if (label == null || !Options.ContainsKey(label)) return false;
            Select(label, toggle: false);
            return true;
        }

        /// <summary>A click on a menu entry: it toggles in a check list and replaces the pick otherwise.</summary>
        public void OnDropdownItemClicked(string label)
        {
            if (label == null || !Options.ContainsKey(label)) return;
            Select(label, toggle: MultiSelect);
        }

        /// <summary>Unchecks every option; the held values stay.</summary>
        public void ClearSelection()
        {
            foreach (var key in Options.Keys.ToList()) Options[key] = false;
        }

        /// <summary>
        /// Checks the options whose values the persistent data holds but the selection misses, so
        /// the selection follows values restored or set from outside.
        /// </summary>
        public void CollectMissingPersistentData()
        {
            var held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IGH_Goo goo in PersistentData.AllData(true))
                if (goo != null && goo.CastTo(out string text) && text != null)
                    held.Add(text);
            foreach (var label in Options.Keys.ToList())
            {
                if (!MultiSelect && Options.ContainsValue(true)) break;
                if (!Options[label] && ValuesOf(label).Any(held.Contains)) Options[label] = true;
            }
        }

        /// <summary>Opens <see cref="Browse"/> at the current value and stores what it returns.</summary>
        public void OpenBrowser()
        {
            var browse = Browse;
            if (browse == null) return;
            string chosen;
            try
            {
                chosen = browse(Text);
            }
            catch (Exception ex)
            {
                // On failure the current value stays unchanged.
                RhinoApp.WriteLine($"GalreDor: the library browser could not open: {ex.Message}");
                return;
            }
            if (!string.IsNullOrEmpty(chosen)) SetValue(chosen);
        }

        private void Select(string label, bool toggle)
        {
            if (MultiSelect) Options[label] = !toggle || !Options[label];
            else foreach (var key in Options.Keys.ToList()) Options[key] = key == label;
            Store(SelectedValues, label);
        }

        private void SetValue(string value)
        {
            if (value == null) return;
            if (Options.ContainsKey(value))
            {
                Select(value, toggle: false);
                return;
            }
            ClearSelection();
            Store(new[] { value }, value);
        }

        private void Store(IEnumerable<string> values, string changed)
        {
            PersistentData.Clear();
            foreach (var value in values) PersistentData.Append(new GH_String(value));
            OnSelectionChanged?.Invoke(changed);
            OnObjectChanged(GH_ObjectEventType.PersistentData);
            ExpireSolution(true);
        }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectName(menu);
            Menu_AppendDisconnectWires(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendDropdownItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        public ToolStripDropDownMenu CreateDropdownMenu()
        {
            var menu = new ToolStripDropDownMenu().DisposeOnClose();
            Menu_AppendDropdownItems(menu);
            return menu;
        }

        /// <summary>One checked-or-not entry per option, then the browser when one is attached.</summary>
        public virtual void Menu_AppendDropdownItems(ToolStripDropDown menu)
        {
            foreach (var option in Options.Keys.ToList())
            {
                var item = Menu_AppendItem(menu, DisplayTransform?.Invoke(option) ?? option,
                    (_, _) => OnDropdownItemClicked(option), true, Options[option]);
                if (item != null && _descriptions.TryGetValue(option, out var tip))
                    item.ToolTipText = tip;
            }
            if (Browse != null)
            {
                if (Options.Count > 0) GH_DocumentObject.Menu_AppendSeparator(menu);
                Menu_AppendItem(menu, BrowseMenuText, (_, _) => OpenBrowser());
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            bool result = base.Write(writer);
            // One label per line; Read splits on the same character.
            writer.SetString("Selection", string.Join("\n", SelectedLabels));
            return result;
        }

        public override bool Read(GH_IReader reader)
        {
            bool result = base.Read(reader);
            ClearSelection();
            if (reader.ItemExists("Selection"))
            {
                // Labels the list no longer offers are dropped.
                foreach (var label in reader.GetString("Selection").Split('\n'))
                    if (Options.ContainsKey(label)) Options[label] = true;
            }
            else
            {
                // Documents saved without a selection take it from the held values.
                CollectMissingPersistentData();
            }
            return result;
        }

        /// <summary>
        /// Values are picked from the menu or the browser, never through the standard prompts.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_String value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_String> values) => GH_GetterResult.cancel;

        public override void CreateAttributes()
        {
            // Used when the parameter stands alone. The component's widget swaps in linked attributes.
            Attributes = new GH_FloatingDropdownParamAttributes(this);
        }
    }
}
