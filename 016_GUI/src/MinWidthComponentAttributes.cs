using System;
using System.Collections.Generic;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace GUI
{
    /// <summary>
    /// Component attributes that keep the body at least as wide as a given text plus
    /// <c>padding</c> on each side, so a status message of that length is not cut off.
    /// </summary>
    public class MinWidthComponentAttributes : GH_ComponentAttributes
    {
        private readonly string _text;
        private readonly int _padding;

        public MinWidthComponentAttributes(IGH_Component owner, string text, int padding) : base(owner)
        {
            _text = text;
            _padding = padding;
        }

        protected virtual string MinWidthText => _text;

        protected override void Layout()
        {
            base.Layout();
            var text = MinWidthText;
            if (string.IsNullOrEmpty(text)) return;
            float width = TextWidth(text) + 2 * _padding;
            var bounds = Bounds;
            if (bounds.Width >= width) return;
            bounds.Width = width;
            Bounds = bounds;
        }

        /// <summary>The text that measures widest at the standard font; null for none.</summary>
        public static string Widest(IEnumerable<string> texts)
        {
            string widest = null;
            float best = -1;
            foreach (var text in texts ?? Array.Empty<string>())
            {
                if (text == null) continue;
                float width = TextWidth(text);
                if (width > best)
                {
                    best = width;
                    widest = text;
                }
            }
            return widest;
        }

        /// <summary>
        /// Pixel width at the standard font. Where text cannot be measured (no GDI+), an average
        /// character width stands in.
        /// </summary>
        internal static float TextWidth(string text)
        {
            try
            {
                return GH_FontServer.StringWidth(text, GH_FontServer.Standard);
            }
            catch (Exception)
            {
                return text.Length * 6f;
            }
        }
    }
}
