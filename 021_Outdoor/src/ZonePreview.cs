/*
 * Draws Grasshopper viewport previews: colored shaded meshes and a two-dimensional legend panel
 * pinned to the top-left or bottom-left of the viewport. Display materials are cached per ARGB
 * value in a shared dictionary behind a lock. The legend is drawn in two passes. First, LayoutRows
 * truncates long lists and the text is measured through the display pipeline to size the panel.
 * Then the border, the title and each row are drawn from top to bottom. When the pipeline cannot
 * measure text, a size estimated from the character count is used instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace Outdoor
{
    internal static class ZonePreview
    {
        private static readonly Color PanelFill = Color.FromArgb(250, 250, 250);
        private static readonly Color PanelBorder = Color.FromArgb(150, 150, 150);
        private static readonly Color TextColor = Color.FromArgb(20, 20, 20);
        private static readonly object MaterialLock = new object();
        private static readonly Dictionary<int, DisplayMaterial> Materials = new Dictionary<int, DisplayMaterial>();
        private const int MaxLegendRows = 14;
        private const int MaxCachedMaterials = 256;
        private const int Margin = 18;
        private const int TopLeftY = 60;
        private const int Padding = 8;
        private const int Swatch = 14;
        private const int SwatchGap = 8;
        private const int RowStep = 20;
        private const int TitleGap = 4;
        private const int TextHeight = 12;
        private const int TitleHeight = 14;
        private const string Font = "Arial";

        public enum LegendCorner
        {
            TopLeft,
            BottomLeft,
        }

        /// <summary>
        /// The unchecked cast keeps the bit pattern, so a value with the high alpha bit set, such
        /// as 0xFF0000FF, becomes a negative int that FromArgb still reads as opaque blue.
        /// </summary>
        public static Color ToColor(uint argb) => Color.FromArgb(unchecked((int)argb));

        /// <summary>
        /// The lock makes lookup, clearing and insertion one step for concurrent callers. Once 256
        /// entries are cached, the whole cache is emptied before the new material is added.
        /// </summary>
        public static DisplayMaterial Material(Color c)
        {
            lock (MaterialLock)
            {
                if (Materials.TryGetValue(c.ToArgb(), out var m)) return m;
                if (Materials.Count >= MaxCachedMaterials) Materials.Clear();
                return Materials[c.ToArgb()] = new DisplayMaterial(c);
            }
        }

        internal static int CachedMaterialCount
        {
            get { lock (MaterialLock) return Materials.Count; }
        }

        public static void DrawShaded(IGH_PreviewArgs args, IEnumerable<(Mesh Mesh, Color Color)>? parts)
        {
            var display = args?.Display;
            if (display == null || parts == null) return;
            // A bias toward the camera lets the shaded faces win depth ties with coplanar
            // geometry. The previous mode is restored in the finally block, so a failing draw
            // cannot leave the pipeline changed.
            var savedBias = display.ZBiasMode;
            display.ZBiasMode = ZBiasMode.TowardsCamera;
            try
            {
                foreach (var (mesh, color) in parts)
                {
                    // Null meshes and meshes without faces are skipped rather than drawn.
                    if (mesh != null && mesh.Faces.Count > 0) display.DrawMeshShaded(mesh, Material(color));
                }
            }
            finally { display.ZBiasMode = savedBias; }
        }

        public static void DrawLegend(IGH_PreviewArgs args, string title, IReadOnlyList<(Color Color, string Label)>? rows, LegendCorner corner)
        {
            var display = args?.Display;
            if (display == null || rows == null || rows.Count == 0) return;

            var shown = LayoutRows(rows);
            var titleSize = Measure(display, title ?? "", TitleHeight);
            // The panel is as wide as the widest of the title and the rows. A row adds the swatch
            // and its gap only when it has a color, so the "+N more" row adds neither.
            int innerW = titleSize.Width;
            foreach (var (swatch, label) in shown)
            {
                int swatchWidth = swatch != null ? Swatch + SwatchGap : 0;
                innerW = Math.Max(innerW, swatchWidth + Measure(display, label ?? "", TextHeight).Width);
            }

            int width = innerW + Padding * 2;
            int height = Padding * 2 + titleSize.Height + TitleGap + shown.Count * RowStep;
            var vp = args.Viewport;
            int viewportHeight = vp?.Size.Height ?? 0;
            int x = Margin;
            // For the bottom-left corner with a viewport 600 high and a panel 100 high, top = 600
            // - 18 - 100 = 482. Math.Max keeps the panel at least Margin from the top when the
            // viewport is short or missing.
            int top = corner == LegendCorner.TopLeft
                ? TopLeftY
                : Math.Max(Margin, viewportHeight - Margin - height);

            display.Draw2dRectangle(new Rectangle(x, top, width, height), PanelBorder, 1, PanelFill);

            int y = top + Padding;
            DrawText(display, title ?? "", x + Padding, y, TitleHeight);
            y += titleSize.Height + TitleGap;

            foreach (var (swatch, label) in shown)
            {
                int labelX = x + Padding;
                if (swatch != null)
                {
                    // The offset of 3 puts the 14-pixel swatch roughly in the middle of the
                    // 20-pixel row.
                    display.Draw2dRectangle(new Rectangle(labelX, y + 3, Swatch, Swatch), Color.Black, 1, swatch.Value);
                    labelX += Swatch + SwatchGap;
                }
                var textSize = Measure(display, label ?? "", TextHeight);
                // The label is centered in its row: text 12 high gives an offset of (20 - 12) / 2
                // = 4.
                DrawText(display, label ?? "", labelX, y + Math.Max(0, (RowStep - textSize.Height) / 2), TextHeight);
                y += RowStep;
            }
        }

        internal static List<(Color? Color, string Label)> LayoutRows(IReadOnlyList<(Color Color, string Label)> rows)
        {
            var shown = new List<(Color? Color, string Label)>(Math.Min(rows.Count, MaxLegendRows));
            // A list longer than 14 shows 13 rows, so the summary row keeps the total at 14. For
            // example, 20 rows show 13 plus "+7 more", while exactly 14 rows are shown in full.
            int fit = rows.Count <= MaxLegendRows ? rows.Count : MaxLegendRows - 1;
            for (int i = 0; i < fit; i++) shown.Add((rows[i].Color, rows[i].Label));
            if (fit < rows.Count)
            {
                var invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
                // The summary row has a null color, so DrawLegend draws no swatch for it. The
                // invariant culture keeps the count's formatting fixed.
                shown.Add((null, string.Create(invariantCulture, $"+{rows.Count - fit} more")));
            }
            return shown;
        }

        private static void DrawText(DisplayPipeline display, string text, int x, int top, int height)
        {
            var box = MeasureBox(display, text, height);
            // Subtracting the measured box origin lands the top-left of the text box at (x, top),
            // wherever the pipeline places the text relative to its anchor point.
            display.Draw2dText(text, TextColor, new Point2d(x - box.Left, top - box.Top), false, height, Font);
        }

        private static Size Measure(DisplayPipeline display, string text, int height)
        {
            var box = MeasureBox(display, text, height);
            return new Size(box.Width, box.Height);
        }

        private static Rectangle MeasureBox(DisplayPipeline display, string text, int height)
        {
            // Empty text gets a zero-width box with its top at -height, so DrawText shifts it down
            // by the same amount it would shift measured text.
            if (string.IsNullOrEmpty(text)) return new Rectangle(0, -height, 0, height);
            try
            {
                var box = display.Measure2dText(text, new Point2d(0, 0), false, 0, height, Font);
                if (box.Width > 0 && box.Height > 0) return box;
            }
            catch (Exception) { }
            // When measuring throws or returns an empty box, the size is estimated at 0.6 × height
            // per character, plus 2 on the height. For example, 10 characters at height 12 give 72
            // × 14.
            return new Rectangle(0, -height, (int)Math.Ceiling(text.Length * height * 0.6), height + 2);
        }
    }
}
