using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace GUI
{
    /// <summary>
    /// Lets the derived dropdown parameter handle its own right-click UI.
    /// </summary>
    public class GH_LinkedDropdownParamAttributes : GH_LinkedParamAttributes
    {
        /// <summary>
        /// Creates a new instance of <see cref="GH_LinkedDropdownParamAttributes"/>.
        /// </summary>
        /// <param name="param">The <see cref="IGH_Param"/> that this UI object should bind to.</param>
        /// <param name="parent">The <see cref="IGH_Attributes"/> parent of this object.</param>
        public GH_LinkedDropdownParamAttributes(IGH_Param param, IGH_Attributes parent) : base(param, parent)
        {
        }

        /// <summary>
        /// Responds to mouse down events on the parameter.
        /// </summary>
        /// <param name="sender">The <see cref="GH_Canvas"/> that sent the event.</param>
        /// <param name="e">The event arguments.</param>
        /// <returns>Returns an object indicating the success of the event.</returns>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Locked parameters keep the default behaviour, so no dropdown opens.
            if (Owner.Locked) return base.RespondToMouseDown(sender, e);
            // Right-clicks open the dropdown menu instead of the standard parameter menu.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
                return DropdownUI.RespondToMouseDown(e, Bounds, Owner as GH_DropdownParam);
            // Other buttons keep the default behaviour, such as selecting and dragging wires.
            return base.RespondToMouseDown(sender, e);
        }
    }
}
