/*
 * Draws a construction's material layers as a stack of coloured bands, outside at the top and
 * inside at the bottom. Setting Layers stores the list and asks for a redraw. The static Paint
 * works on any Graphics and rectangle with layers passed in, taking band heights from
 * LibraryFormat.Bands and thickness text from LibraryFormat.Cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Eto.Drawing;
using Eto.Forms;

namespace GUI.Library
{
    /// <summary>
    /// The dialog's construction cross-section: layers stacked outside (top)/inside
    /// (bottom) in proportion to thickness.
    /// </summary>
    public sealed class LayerSectionDrawable : Drawable
    {
        private IReadOnlyList<LibraryLayer>? _layers;
        public IReadOnlyList<LibraryLayer>? Layers
        {
            get => _layers;
            set { _layers = value; Invalidate(); }
        }

        /// <summary>
        /// Colours repeat by layer index: the seventh layer (i = 6) uses the first colour again,
        /// since 6 % 6 = 0.
        /// </summary>
        private static readonly Color[] Palette =
        [
            Color.FromArgb(201, 227, 242), Color.FromArgb(251, 243, 213), Color.FromArgb(221, 232, 208),
            Color.FromArgb(234, 217, 230), Color.FromArgb(243, 223, 201), Color.FromArgb(217, 217, 217),
        ];

        /// <summary>
        /// The section drawn onto an arbitrary graphics context into a rectangle.
        /// </summary>
        public static void Paint(Graphics g, RectangleF r, IReadOnlyList<LibraryLayer>? layers)
        {
            Font fontL = SystemFonts.Default(), font8 = SystemFonts.Default(fontL.Size - 1);
            Color ink = SystemColors.ControlText, dim = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.6f);
            Color borderC = Color.FromArgb(34, 34, 34);

            // The captions take one small-font line plus 4 px at the top and the bottom, inside an
            // 8 px margin. The extra 16 px on the left leaves room for the layer numbers.
            float caption = font8.LineHeight + 4;
            float top = r.Top + 8 + caption, bottom = r.Bottom - 8 - caption;
            float left = r.Left + 8 + 16;
            float right = r.Right - 8;

            g.DrawText(font8, dim, new PointF(left, r.Top + 8), "Outside / Top");
            g.DrawText(font8, dim, new PointF(left, bottom + 4), "Inside / Bottom");

            // If the rectangle leaves less than 10 px for the bands, the placeholder is drawn as
            // it is for an empty list.
            if (layers is not { Count: > 0 } || bottom - top < 10)
            {
                g.DrawText(fontL, dim, new PointF(left, (top + bottom) / 2 - fontL.LineHeight / 2), "No layers");
                return;
            }

            // Proportional with an 8 px floor (see LibraryFormat.Bands).
            float[] heights = LibraryFormat.Bands(layers, bottom - top).Select(b => (float)b).ToArray();

            float y = top;
            for (int i = 0; i < layers.Count; i++)
            {
                RectangleF band = new(left, y, right - left, heights[i]);
                g.FillRectangle(Palette[i % Palette.Length], band);
                g.DrawRectangle(dim, band);

                // When a band is shorter than the text, Math.Max pins the number to the band's
                // top.
                g.DrawText(font8, ink, new PointF(r.Left + 8, y + Math.Max(0, (heights[i] - font8.LineHeight) / 2)), (i + 1).ToString());
                if (heights[i] >= fontL.LineHeight + 4)
                {
                    // Thickness is scaled by 1000, so 0.0125 prints as "12.5 mm".
                    string name = layers[i].Name + "  " + LibraryFormat.Cell(layers[i].Thickness * 1000, "0.#") + " mm";
                    g.DrawText(fontL, borderC, new PointF(left + 6, y + (heights[i] - fontL.LineHeight) / 2), name);
                }
                // The band heights add up to bottom − top, so the stack fills the area exactly.
                y += heights[i];
            }
        }
    }
}
