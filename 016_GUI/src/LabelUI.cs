/*
 * Holds the text colours that widgets share and manages a component's status labels. SetLabels
 * stores the labels on the component and forces a fresh layout and redraw. Render then draws them
 * as equal-height centred rows inside the bounds it is given.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace GUI
{
    /// <summary>Colours of widget text, and the status labels under a component's body.</summary>
    public static class LabelUI
    {
        public static readonly Color TextColor = Color.FromArgb(255, 40, 40, 40);
        public static readonly Color FadedTextColor = Color.FromArgb(160, 40, 40, 40);
        public static readonly Color FadedLockedTextColor = Color.FromArgb(90, 40, 40, 40);

        /// <summary>Replaces the component's status labels; null or empty removes them.</summary>
        public static void SetLabels(GH_BeautifulComponent component, IEnumerable<string> labels)
        {
            if (component == null) return;
            // Null entries are dropped, so an empty or all-null sequence ends up as no labels at
            // all.
            var list = labels?.Where(l => l != null).ToArray();
            component.Labels = list is { Length: > 0 } ? list : null;
            // The layout is expired before the redraw is requested, so the redraw does not reuse
            // the old layout.
            component.Attributes?.ExpireLayout();
            component.OnDisplayExpired(false);
        }

        public static void SetLabel(GH_BeautifulComponent component, string label) =>
            SetLabels(component, label == null ? null : new[] { label });

        /// <summary>One centred line per label inside <paramref name="bounds"/>.</summary>
        public static void Render(GH_ComponentUIAttributes attributes, Graphics graphics, RectangleF bounds, IReadOnlyList<string> labels)
        {
            if (labels == null || labels.Count == 0 || bounds.Height <= 0) return;
            // Each label gets an equal share of the height: three labels in 30 pixels get 10 each,
            // and row i starts at Y + 10·i.
            float height = bounds.Height / labels.Count;
            // A locked owner draws its labels in the fainter locked colour.
            using var brush = new SolidBrush(attributes.Owner.Locked ? FadedLockedTextColor : TextColor);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            for (int i = 0; i < labels.Count; i++)
                graphics.DrawString(labels[i], GH_FontServer.Small, brush,
                    new RectangleF(bounds.X, bounds.Y + i * height, bounds.Width, height), format);
        }
    }
}
