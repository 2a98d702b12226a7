using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GUI
{
    /// <summary>
    /// A persistent Grasshopper parameter holding a barycentric point in a
    /// 3-corner triangle, stored as weight text (see TriangleWeights).
    /// Named points are listed in the dropdown menu; the current weights
    /// snap to the closest named point within SnapRadius. CornerLabels
    /// renames A/B/C. A menu item opens the larger picker dialog.
    /// </summary>
    public class GH_TrianglePickerParam : GH_PersistentParam<GH_String>
    {
        /// <summary>
        /// Grasshopper uses this GUID to find the object type when loading saved documents, so
        /// changing it stops existing files from restoring this parameter.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{7C2E0F6B-3A8D-4B1E-9D4F-2E6C1B5A9F31}");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => Grasshopper.GUI.GH_StandardIcons.BlankParameterIcon_24x24;

        public string[] CornerLabels = { "A", "B", "C" };

        /// <summary>Named points, matched by alias or label.</summary>
        public List<TrianglePickerPoint> NamedPoints = new List<TrianglePickerPoint>();

        /// <summary>Barycentric snap radius: a dot within this distance of a
        /// named point's weights is considered "on" it.</summary>
        public double SnapRadius = 0.08;

        /// <summary>
        /// The first non-blank text in the persistent data, or DefaultValue.
        /// </summary>
        public string Value
        {
            get
            {
                // Items after the first non-blank text are ignored.
                foreach (IGH_Goo data in PersistentData.AllData(true))
                {
                    if (data.CastTo(out string text) && !string.IsNullOrWhiteSpace(text))
                        return text;
                }
                return DefaultValue;
            }
        }

        public string DefaultValue;

        public (double, double, double) Weights
        {
            get
            {
                // Fallback order is the stored value, then the default, then all weight on the
                // first corner. For example, unreadable text with no default gives (1, 0, 0).
                if (TryResolve(Value, out var w))
                    return w;
                if (TryResolve(DefaultValue, out var d))
                    return d;
                return (1, 0, 0);
            }
        }

        /// <summary>
        /// Resolve text into weights: a named-point alias or label resolves
        /// through its value; anything else must be weight text.
        /// </summary>
        public bool TryResolve(string text, out (double, double, double) weights)
        {
            weights = default;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // The key is trimmed and matched without regard to case. The first point in list order
            // wins, and its alias is checked before its label. If that point's value fails to
            // parse, the result is false and the text is never tried as weights.
            string key = text.Trim();
            foreach (var p in NamedPoints)
            {
                if ((p.Alias != null && string.Equals(p.Alias, key, StringComparison.OrdinalIgnoreCase))
                    || string.Equals(p.Label, key, StringComparison.OrdinalIgnoreCase))
                {
                    return TriangleWeights.TryParse(p.Value, out weights);
                }
            }
            return TriangleWeights.TryParse(key, out weights);
        }

        public GH_TrianglePickerParam()
            : this("Triangle", "Tri", "Three-corner picker")
        { }

        public GH_TrianglePickerParam(string name, string nickname, string description,
                                      GH_BeautifulComponent component = null,
                                      IEnumerable<TrianglePickerPoint> namedPoints = null,
                                      string[] cornerLabels = null,
                                      string defaultValue = null, bool optional = false)
            : base(name, nickname, description, "GalreDor", "Params")
        {
            Optional = optional;
            // Starts as a no-op, so callers need not assign it.
            HandleValueSelected = s => { };
            // Any array that does not hold exactly three labels is ignored, and A/B/C stay.
            if (cornerLabels != null && cornerLabels.Length == 3)
                CornerLabels = cornerLabels;
            if (namedPoints != null)
                NamedPoints = new List<TrianglePickerPoint>(namedPoints);
            // NamedPoints must be assigned before this, so the default can be given as an alias.
            // Storing the formatted weights lets SetValue compare texts equal. A default that does
            // not resolve leaves DefaultValue null.
            if (defaultValue != null && TryResolve(defaultValue, out var w))
            {
                DefaultValue = TriangleWeights.Format(w);
                // The default is only seeded when no persistent data exists.
                if (PersistentDataCount == 0)
                    PersistentData.Append(new GH_String(DefaultValue));
            }
            if (component != null)
            {
                Attributes = new GH_LinkedTrianglePickerAttributes(this, component.Attributes);
                component.UseParamUI();
            }
        }

        public Action<string> HandleValueSelected;

        public const string PickMenuText = "Pick on triangle…";

        /// <summary>
        /// Canvas menu: one item per named point (checked when it is the
        /// point the current value snapped to), then "Pick on triangle…",
        /// which opens the parametric picker.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectName(menu);
            Menu_AppendDisconnectWires(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendPickerItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        public ToolStripDropDownMenu CreateDropdownMenu()
        {
            var menu = new ToolStripDropDownMenu().DisposeOnClose();
            Menu_AppendPickerItems(menu);
            return menu;
        }

        public virtual void Menu_AppendPickerItems(ToolStripDropDown menu)
        {
            // Computed once, so each item's check mark compares against the same point.
            var snapped = SnappedPoint;
            foreach (var point in NamedPoints)
            {
                // The foreach variable is fresh on each pass, so each item sets its own point.
                var item = Menu_AppendItem(menu, point.Label, (_, _) => SetValue(point.Value), true, ReferenceEquals(point, snapped));
                if (item != null)
                    item.ToolTipText = point.Value;
            }
            if (NamedPoints.Count > 0)
                GH_DocumentObject.Menu_AppendSeparator(menu);
            var pick = Menu_AppendItem(menu, PickMenuText, (_, _) => OpenPicker());
            if (pick != null)
                pick.ToolTipText = DescribeValue();
        }

        /// <summary>
        /// The named point the current weights snap to, or null.
        /// </summary>
        public TrianglePickerPoint SnappedPoint => SnappedPointOf(Weights);

        /// <summary>
        /// The closest named point to <paramref name="w"/> within SnapRadius,
        /// or null.
        /// </summary>
        public TrianglePickerPoint SnappedPointOf((double, double, double) w)
        {
            TrianglePickerPoint best = null;
            // The comparison is strict, so on a tie the earlier point wins. Points whose value
            // does not parse are skipped. With no named points the result is null.
            double bestDistance = double.PositiveInfinity;
            foreach (var p in NamedPoints)
            {
                if (TriangleWeights.TryParse(p.Value, out var pw))
                {
                    double d = TriangleWeights.Distance(w, pw);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = p;
                    }
                }
            }
            // For example, with SnapRadius 0.08, a distance of 0.05 snaps and 0.1 does not.
            return bestDistance <= SnapRadius ? best : null;
        }

        /// <summary>
        /// A short human label for the weights, followed by the nearest
        /// named point when within SnapRadius.
        /// </summary>
        public string DescribeValue()
        {
            var w = Weights;
            string formatted = TriangleWeights.Describe(w, CornerLabels);
            var near = SnappedPointOf(w);
            return near != null ? formatted + $" (≈ {near.Label})" : formatted;
        }

        /// <summary>
        /// Validate and expire the component only when the resolved weights
        /// change.
        /// </summary>
        public void SetValue(string text)
        {
            // Text that does not resolve is dropped silently.
            if (!TryResolve(text, out var w))
                return;
            string formatted = TriangleWeights.Format(w);
            // The formatted forms are compared, so an alias and its own weight text count as the
            // same value. An unchanged value causes no recompute.
            if (TryResolve(Value, out var current) && TriangleWeights.Format(current) == formatted)
                return;
            // In Grasshopper, wired sources take precedence over persistent data, so the wires are
            // removed for the picked value to take effect.
            RemoveAllSources();
            PersistentData.Clear();
            PersistentData.Append(new GH_String(formatted));
            // The callback runs after the new data is stored and before the solution expires.
            if (HandleValueSelected != null)
                HandleValueSelected(formatted);
            OnObjectChanged(GH_ObjectEventType.PersistentData);
            ExpireSolution(true);
        }

        /// <summary>
        /// Convenience overload: set raw barycentric weights.
        /// </summary>
        public void SetWeights(double a, double b, double c)
        {
            SetValue(TriangleWeights.Format((a, b, c)));
        }

        /// <summary>
        /// Open the parametric triangle picker. The chosen text goes through
        /// SetValue.
        /// </summary>
        public void OpenPicker()
        {
            string result;
            try
            {
                result = TrianglePickerDialog.Show(EtoHost.ResolveOwner(), Name, CornerLabels,
                    NamedPoints, Weights, SnapRadius);
            }
            catch (Exception ex)
            {
                // On failure the current value stays unchanged.
                global::Eto.Forms.MessageBox.Show($"The triangle picker could not open: {ex.Message}", "GalreDor", global::Eto.Forms.MessageBoxType.Warning);
                return;
            }
            // A null or empty result means the dialog was dismissed, so nothing changes.
            if (!string.IsNullOrEmpty(result))
                SetValue(result);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // A wired parameter keeps what base.Read restored. An unwired one rewrites its value
            // in formatted form.
            base.Read(reader);
            if (SourceCount > 0)
                return true;
            string value = "";
            // A missing or blank key falls back to whatever base.Read left.
            if (!reader.TryGetString("Value", ref value) || string.IsNullOrWhiteSpace(value))
                value = Value;
            if (TryResolve(value, out var w))
            {
                PersistentData.Clear();
                PersistentData.Append(new GH_String(TriangleWeights.Format(w)));
            }
            return true;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            base.Write(writer);
            // Writes an empty string for a null value. Read treats blank as absent.
            writer.SetString("Value", Value ?? "");
            return true;
        }

        /// <summary>
        /// Values are set only through the menu and picker, never through the standard prompts.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_String value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_String> values) => GH_GetterResult.cancel;

        public override void CreateAttributes()
        {
            // Used when the parameter stands alone. The component constructor swaps in linked
            // attributes instead.
            Attributes = new GH_FloatingTrianglePickerAttributes(this);
        }
    }
}
