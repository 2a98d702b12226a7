using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace GUI
{
    /// <summary>
    /// Colour-map legend placement and output selection.
    /// </summary>
    /// <remarks>
    /// A world-aligned plane (origin at 0,0,0) is a sentinel for "place the
    /// legend beside the reported results"; an explicitly placed legend is
    /// never touched.
    /// </remarks>
    public static class LegendBar
    {
        /// <summary>Where colour-map legends are realised.</summary>
        public static readonly string[] TextModeNames = ["Viewport", "Text Objects", "Both"];

        /// <summary>True for the modes that draw geometry in the conduit; false when the output is document-owned text alone.</summary>
        public static bool WantsViewportText(string mode)
            => !string.Equals(mode?.Trim(), "Text Objects", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for the modes that emit real <see cref="TextEntity"/> objects, alone or alongside the viewport bar.
        /// An empty mode emits none.
        /// </summary>
        public static bool WantsTextObjects(string mode)
        {
            string key = mode?.Trim();
            // Blank is false, "Viewport" is false, and anything else, including unknown text, is
            // true.
            return !string.Equals(key, "Viewport", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(mode);
        }

        /// <summary>
        /// The plane the output values are written to. An explicit plane passes
        /// through unchanged. A world-XY origin plane is the sentinel "locate me
        /// beside the reported results", resolved to world XY just past the
        /// right edge of the results' bounding box, at its lowest corner.
        /// </summary>
        public static Plane Place(Plane supplied, IReadOnlyList<Point3d> probePoints, double blockWidth)
        {
            if (!IsWorldXy(supplied) || probePoints == null || probePoints.Count == 0) return supplied;

            var bounds = new BoundingBox(probePoints);
            if (!bounds.IsValid) return supplied;

            // For example, points spanning X 0..10 with blockWidth 2 put the origin at X 12, at
            // the box's lowest Y and Z.
            var right = bounds.Max.X + blockWidth;
            return new Plane(
                new Point3d(right, bounds.Min.Y, bounds.Min.Z),
                Vector3d.XAxis,
                Vector3d.YAxis);
        }

        /// <summary>
        /// The origin must lie within 1e-6 of world zero. IsParallelTo returns 1 only for the same
        /// direction, so a flipped plane is not the sentinel.
        /// </summary>
        static bool IsWorldXy(Plane plane)
            => plane.Origin.DistanceToSquared(Point3d.Origin) < 1e-12
            && plane.ZAxis.IsParallelTo(Vector3d.ZAxis, 1e-9) == 1
            && plane.XAxis.IsParallelTo(Vector3d.XAxis, 1e-9) == 1;

        /// <summary>Appends one coloured block; x0, x1 and height are offsets in the plane from its origin.</summary>
        public static void AddBlock(Mesh mesh, Plane plane, double x0, double x1, double height, System.Drawing.Color color)
        {
            int first = mesh.Vertices.Count;
            // Corners go counter-clockwise in the plane, so the face normal follows the plane's Z
            // when x1 > x0 and height > 0.
            mesh.Vertices.Add(plane.PointAt(x0, 0));
            mesh.Vertices.Add(plane.PointAt(x1, 0));
            mesh.Vertices.Add(plane.PointAt(x1, height));
            mesh.Vertices.Add(plane.PointAt(x0, height));
            mesh.Faces.AddFace(first, first + 1, first + 2, first + 3);
            // One colour per new vertex keeps VertexColors aligned with Vertices, provided they
            // matched before.
            for (int i = 0; i < 4; i++) mesh.VertexColors.Add(color);
        }

        /// <summary>
        /// Label entities a document can own, one per anchor. Anchors and labels pair in order and the
        /// shorter list wins; each label lies in the bar's plane, moved to its anchor. The first label is
        /// drawn larger than the rest.
        /// </summary>
        public static List<TextEntity> TextObjects(
            Plane plane, IReadOnlyList<Point3d> anchors, IReadOnlyList<string> labels, double size)
        {
            // Capacity is zero when either list is null.
            var output = new List<TextEntity>(Math.Min(anchors?.Count ?? 0, labels?.Count ?? 0));
            if (anchors is null || labels is null) return output;

            // The floor keeps zero or negative sizes from giving invisible text. Size 10 gives
            // 5.5, and the first label gets 8.8.
            double height = Math.Max(0.001, size) * 0.55;
            for (int i = 0; i < anchors.Count && i < labels.Count; i++)
            {
                // Plane is a struct, so this copy leaves the bar's plane unchanged.
                var at = plane;
                at.Origin = anchors[i];
                var label = new TextEntity
                {
                    Plane = at,
                    PlainText = labels[i],
                    TextHeight = i == 0 ? height * 1.6 : height,
                    Justification = TextJustification.MiddleCenter,
                };
                output.Add(label);
            }
            return output;
        }
    }
}
