/*
 * Draws a small triangle picker inside a Grasshopper component and opens its menu on a left click.
 * Render paints a capsule, then the triangle fitted by TrianglePickerLayout, with a dot at the
 * parameter's weights in LabelUI's text colours. RespondToMouseDown passes the click to the
 * parameter's dropdown menu.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using System.Windows.Forms;

namespace GUI;

/// <summary>Custom canvas rendering + hit testing for the composite point-picker Param.</summary>
public static class TriangleUI
{
    public static bool IsTrianglePickerParam(this IGH_Param param) => param is GH_TrianglePickerParam;

    public static void Render(
        GH_ComponentUIAttributes attributes,
        System.Drawing.Graphics graphics,
        RectangleF bounds,
        GH_TrianglePickerParam param,
        bool mouseOver = false)
    {
        // A locked owner gets the locked palette and the faded locked colour; otherwise hovering
        // brightens the outline from the faded text colour to the full one.
        var palette = attributes.Owner.Locked ? GH_Palette.Locked : GH_Palette.Black;
        var capsule = GH_Capsule.CreateCapsule(bounds, palette, 2, 0);
        capsule.Render(graphics, attributes.Selected || mouseOver, attributes.Owner.Locked, false);
        capsule.Dispose();

        var line = attributes.Owner.Locked
            ? LabelUI.FadedLockedTextColor
            : (mouseOver ? LabelUI.TextColor : LabelUI.FadedTextColor);

        // The 1.5 inset keeps the triangle's outline off the capsule's edge.
        var layout = TrianglePickerLayout.Fit(bounds.X, bounds.Y, bounds.Width, bounds.Height, inset: 1.5);
        var pa = new PointF((float)layout.A.X, (float)layout.A.Y);
        var pb = new PointF((float)layout.B.X, (float)layout.B.Y);
        var pc = new PointF((float)layout.C.X, (float)layout.C.Y);

        // The smoothing mode is saved and restored, so later drawing on the shared Graphics keeps
        // its own setting.
        var previous = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(line, 1f))
            graphics.DrawPolygon(pen, [pa, pb, pc]);
        var (wa, wb, wc) = param.Weights;
        var (mx, my) = layout.ToPoint(wa, wb, wc);
        using (var dot = new SolidBrush(line))
            graphics.FillEllipse(dot, (float)mx - 1.6f, (float)my - 1.6f, 3.2f, 3.2f);
        graphics.SmoothingMode = previous;
    }

    public static GH_ObjectResponse RespondToMouseDown(GH_CanvasMouseEvent e, RectangleF bounds, GH_TrianglePickerParam param)
    {
        // Only a left click inside the bounds opens the menu and reports Handled; anything else,
        // including a null param, returns Ignore. The menu opens at the screen cursor position,
        // because CanvasLocation is in canvas coordinates.
        if (param is not null && e.Button == MouseButtons.Left && bounds.Contains(e.CanvasLocation))
        {
            param.CreateDropdownMenu().Show(Cursor.Position);
            return GH_ObjectResponse.Handled;
        }
        return GH_ObjectResponse.Ignore;
    }
}
