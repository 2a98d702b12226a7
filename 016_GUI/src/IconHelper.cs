using System;
using System.Drawing;
using System.IO;

namespace GUI
{
    /// <summary>Turns icon bytes from a part's resources into a bitmap.</summary>
    public static class IconHelper
    {
        /// <summary>
        /// The icon in <paramref name="resource"/>; where the art is missing (null or empty bytes),
        /// a blank 24x24 placeholder. Null where no bitmap can be made (no GDI+ on this machine, or
        /// bytes that do not decode), so a component is still created.
        /// </summary>
        public static Bitmap FromResource(byte[] resource)
        {
            if (resource is { Length: > 0 }) return Decode(resource);
            try
            {
                return new Bitmap(24, 24);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static Bitmap Decode(byte[] bytes)
        {
            if (bytes is not { Length: > 0 }) return null;
            try
            {
                using var ms = new MemoryStream(bytes, false);
                // The bitmap is copied off the stream, which GDI+ would otherwise keep open.
                using var image = new Bitmap(ms);
                return new Bitmap(image);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
