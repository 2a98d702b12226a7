using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;

namespace GUI
{
    /// <summary>
    /// The suite's own component icons, looked up by component name among the PNGs embedded in
    /// this assembly as <c>GUI.Icons.&lt;name&gt;.png</c> (spaces, slashes and hyphens become
    /// underscores). A name with no PNG gives null, so callers fall back to their own icon.
    /// </summary>
    public static class GalreDorIcons
    {
        private static readonly ConcurrentDictionary<string, byte[]> Cache =
            new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>A new bitmap of the named icon, or null when there is none or it cannot be decoded.</summary>
        public static Bitmap For(string name)
        {
            var bytes = BytesFor(name);
            if (bytes == null) return null;
            try
            {
                using var ms = new MemoryStream(bytes, false);
                // Copied off the stream, which GDI+ would otherwise keep open.
                using var image = new Bitmap(ms);
                return new Bitmap(image);
            }
            catch (Exception)
            {
                // Bytes that do not decode, or no GDI+ on this machine: no icon.
                return null;
            }
        }

        /// <summary>The PNG bytes of the named icon, or null when none is embedded.</summary>
        public static byte[] BytesFor(string name)
        {
            string key = (name ?? string.Empty).Replace(' ', '_').Replace('/', '_').Replace('-', '_');
            // Only the bytes are cached, a missing icon as null, so each call hands out its own Bitmap.
            return Cache.GetOrAdd(key, static k =>
            {
                using Stream stream = typeof(GalreDorIcons).Assembly.GetManifestResourceStream("GUI.Icons." + k + ".png");
                if (stream == null) return null;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            });
        }
    }
}
