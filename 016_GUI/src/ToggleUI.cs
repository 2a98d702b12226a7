/*
 * Draws a toggle parameter's button on the canvas and flips it on click. Render paints a rounded
 * capsule, greyed when the owner is locked, and adds a filled dot while the toggle is on.
 * RespondToMouseDown changes state only for a left click inside the same bounds.
 */
using System;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;

namespace GUI
{
    public static class ToggleUI
    {
        /// <summary>
        /// Corner radius of the capsule that frames the toggle.
        /// </summary>
        private static readonly int ToggleButtonRadius = 5;

        public static void Render(GH_ComponentUIAttributes attributes, Graphics graphics, RectangleF bounds, GH_ToggleParam toggleParam, bool mouseOver = false)
        {
            var palette = attributes.Owner.Locked ? GH_Palette.Grey : GH_Palette.Normal;
            var capsule = GH_Capsule.CreateCapsule(bounds, palette, ToggleButtonRadius, 0);
            // Highlighted when the owner is selected or the mouse hovers over it.
            capsule.Render(graphics, attributes.Selected || mouseOver, attributes.Owner.Locked, false);
            capsule.Dispose();
            if (toggleParam.Toggle)
            {
                RectangleF rectangleF = bounds;
                // Inset keeps the dot inside the capsule outline; for example, 20x20 bounds give a
                // 16x16 ellipse.
                rectangleF.Inflate(-2f, -2f);
                // Locked uses the faded locked colour, hover uses full text colour, and otherwise
                // the faded text colour.
                using (SolidBrush solidBrush = new SolidBrush(attributes.Owner.Locked ? LabelUI.FadedLockedTextColor : (mouseOver ? LabelUI.TextColor : LabelUI.FadedTextColor)))
                {
                    graphics.FillEllipse(solidBrush, rectangleF);
                }
            }
        }
        public static GH_ObjectResponse RespondToMouseDown(GH_CanvasMouseEvent e, RectangleF bounds, GH_ToggleParam toggleParam)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left && bounds.Contains(e.CanvasLocation))
            {
                toggleParam.SetToggle(!toggleParam.Toggle);
                // Handled stops the canvas from passing this click on, while Ignore lets other
                // handlers take it.
                return GH_ObjectResponse.Handled;
            }
            return GH_ObjectResponse.Ignore;
        }

        public static bool IsToggleParam(this IGH_Param param)
        {
            return param is GH_ToggleParam;
        }
    }
}
