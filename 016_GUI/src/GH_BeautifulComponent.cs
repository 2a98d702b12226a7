using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;

namespace GUI
{
    /// <summary>
    /// Base of the suite's components. SolveInstance hands over to <see cref="Solve"/>; the
    /// attributes (<see cref="GH_ComponentUIAttributes"/>) draw the widget inputs, the status
    /// labels under the body, an optional button and an optional output dropdown.
    /// </summary>
    public abstract class GH_BeautifulComponent : GH_Component
    {
        protected GH_BeautifulComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>Text the body is kept wide enough to show; null keeps the standard width.</summary>
        public virtual string MinWidthText => null;

        /// <summary>True once a widget parameter (toggle, dropdown, picker) has joined the inputs.</summary>
        public bool ParamUI { get; private set; }

        /// <summary>Status lines drawn under the body; null or empty draws none.</summary>
        public IReadOnlyList<string> Labels { get; set; }

        /// <summary>Caption of the button under the body; the button shows when this or
        /// <see cref="OnButtonClick"/> is set.</summary>
        public string ButtonText { get; set; }

        public string ButtonToolTip { get; set; }

        public Action<GH_Canvas, GH_CanvasMouseEvent> OnButtonClick { get; set; }

        /// <summary>A dropdown drawn on the body that is no input: its checked entries choose the outputs.</summary>
        public GH_DropdownParam OutputDropdown { get; set; }

        public bool HasButton => OnButtonClick != null || !string.IsNullOrEmpty(ButtonText);

        /// <summary>
        /// What a click on the button does; the canvas and the host both come through here.
        /// False when the component has no button handler.
        /// </summary>
        public bool ClickButton()
        {
            var handler = OnButtonClick;
            if (handler == null) return false;
            handler(Instances.ActiveCanvas, default);
            return true;
        }

        protected override void SolveInstance(IGH_DataAccess DA) => Solve(DA);

        protected virtual void Solve(IGH_DataAccess da)
        {
        }

        public override void CreateAttributes()
        {
            m_attributes = new GH_ComponentUIAttributes(this);
        }

        /// <summary>Widget parameters call this so the body lays out their controls.</summary>
        public void UseParamUI()
        {
            ParamUI = true;
        }

        public void Error(string message) => AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);

        public void Warning(string message) => AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);

        /// <summary>
        /// Turns the named toggle input back off once its job has run, so it acts as a button
        /// rather than a level. Inputs cannot change during a solve, so the change is scheduled.
        /// </summary>
        public void ResetToggle(string name)
        {
            void Reset()
            {
                if (Params.Input.Find(p => p.Name == name) is GH_ToggleParam toggle)
                    toggle.SetToggle(false);
            }

            var document = OnPingDocument();
            if (document == null) Reset();
            else document.ScheduleSolution(5, _ => Reset());
        }

        /// <summary>
        /// Shows <paramref name="text"/> as the status label for <paramref name="durationMs"/>,
        /// then runs <paramref name="after"/>, or clears the label when none is given.
        /// </summary>
        public void SetTransientLabel(string text, int durationMs, Action after)
        {
            LabelUI.SetLabel(this, text);
            After(durationMs, after ?? (() => LabelUI.SetLabels(this, null)));
        }

        /// <summary>
        /// Shows <paramref name="text"/> as the message under the component for
        /// <paramref name="durationMs"/>, then runs <paramref name="after"/>, or clears it.
        /// </summary>
        public void SetTransientMessage(string text, int durationMs, Action after)
        {
            var previous = Message;
            Message = text;
            OnDisplayExpired(false);
            After(durationMs, after ?? (() => { Message = previous; OnDisplayExpired(false); }));
        }

        private static void After(int durationMs, Action action)
        {
            Task.Delay(Math.Max(0, durationMs)).ContinueWith(_ => RhinoApp.InvokeOnUiThread(action));
        }
    }
}
