/*
 * Geometry helpers for GDI+ drawing: a rectangle's centre and a downward-pointing triangle placed
 * around a point.
 */
using System.Drawing;

namespace GUI;

public static class Draw
{
    public static PointF GetCenter(this RectangleF region) => new PointF(
        (float)(region.Left + ((double)region.Width / 2)),
        (float)(region.Top + ((double)region.Height / 2)));

    /// <summary>
    /// The top edge sits 0.4 of the height above the centre and the apex 0.6 below, so the span is
    /// exactly height.
    /// </summary>
    public static PointF[] Triangle(PointF center, float width, float height) => [
        new PointF(center.X - (width / 2f), center.Y - (height * 0.4f)),
        new PointF(center.X + (width / 2f), center.Y - (height * 0.4f)),
        new PointF(center.X, center.Y + (height * 0.6f))
    ];
}
