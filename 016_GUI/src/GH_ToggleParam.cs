using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace GUI
{
    /// <summary>
    /// A persistent boolean input drawn as a clickable dot on its component. Its own value is the
    /// persistent data; a wire, when present, takes over the value the component reads.
    /// </summary>
    public class GH_ToggleParam : GH_PersistentParam<GH_Boolean>
    {
        /// <summary>
        /// Grasshopper finds the type by this GUID when loading saved documents.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{3F1C6A52-8E0B-4D7A-9B21-5C4E7D2A6B18}");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => null;

        public bool DefaultValue { get; }

        // Set once a local true has been taken by ConsumeLocalTrue; a new SetToggle arms it again.
        private bool _consumed;

        public GH_ToggleParam()
            : this("Toggle", "Toggle", "On/off toggle")
        { }

        public GH_ToggleParam(string name, string nickname, string description,
                              GH_BeautifulComponent owner = null, bool defaultValue = false)
            : base(name, nickname, description, "GalreDor", "Params")
        {
            DefaultValue = defaultValue;
            if (PersistentDataCount == 0)
                PersistentData.Append(new GH_Boolean(defaultValue));
            owner?.UseParamUI();
        }

        /// <summary>The toggle's own value: the first persistent boolean, or the default.</summary>
        public bool Toggle
        {
            get
            {
                foreach (var goo in PersistentData.AllData(true))
                    if (goo is GH_Boolean b) return b.Value;
                return DefaultValue;
            }
        }

        /// <summary>Stores the value and recomputes the component when it changed.</summary>
        public void SetToggle(bool value)
        {
            _consumed = false;
            if (Toggle == value && PersistentDataCount > 0) return;
            PersistentData.Clear();
            PersistentData.Append(new GH_Boolean(value));
            OnObjectChanged(GH_ObjectEventType.PersistentData);
            ExpireSolution(true);
        }

        /// <summary>
        /// True once for a local true (a click on the dot or a value set on the toggle itself),
        /// whatever a wire says; later calls give false until the toggle is set again.
        /// </summary>
        public bool ConsumeLocalTrue()
        {
            if (_consumed || !Toggle) return false;
            _consumed = true;
            return true;
        }

        /// <summary>
        /// The value changes by a click on the dot, never through the standard prompts.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_Boolean value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Boolean> values) => GH_GetterResult.cancel;
    }
}
