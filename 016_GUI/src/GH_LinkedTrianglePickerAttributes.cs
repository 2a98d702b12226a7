using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace GUI
{
    /// <summary>
    /// Linked attributes for the triangle picker parameter: a left click is
    /// handled by TriangleUI unless the parameter is locked.
    /// </summary>
    public class GH_LinkedTrianglePickerAttributes : GH_LinkedParamAttributes
    {
        public GH_LinkedTrianglePickerAttributes(IGH_Param param, IGH_Attributes parent) : base(param, parent) { }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A locked parameter gets the default handling, so a click cannot change its value.
            if (Owner.Locked)
                return base.RespondToMouseDown(sender, e);

            if (e.Button == MouseButtons.Left)
                return TriangleUI.RespondToMouseDown(e, Bounds, Owner as GH_TrianglePickerParam);

            return base.RespondToMouseDown(sender, e);
        }
    }

    public class GH_FloatingTrianglePickerAttributes : GH_FloatingParamAttributes
    {
        public GH_FloatingTrianglePickerAttributes(IGH_Param param) : base(param) { }
    }
}
