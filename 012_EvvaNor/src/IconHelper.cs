using System;
using System.Drawing;
using System.IO;

namespace EvvaNor
{
    /// <summary>Turns the icon bytes in this part's resources into a bitmap.</summary>
    public static class IconHelper
    {
        /// <summary>
        /// The icon in <paramref name="resource"/>; where the art is missing (null or empty bytes),
        /// a blank 24x24 placeholder. Null where no bitmap can be made (no GDI+ on this machine, or
        /// bytes that do not decode), so the component is still created.
        /// </summary>
        public static Bitmap FromResource(byte[] resource)
        {
            try
            {
                if (resource is not { Length: > 0 }) return new Bitmap(24, 24);
                using var ms = new MemoryStream(resource, false);
                // Copied off the stream, which GDI+ would otherwise keep open.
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
