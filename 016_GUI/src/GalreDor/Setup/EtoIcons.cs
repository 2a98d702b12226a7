using System.IO;
using Eto.Drawing;

namespace GalreDor.Setup;

/// <summary>
/// Decodes embedded toolbar-icon PNGs into <see cref="Icon"/>s, so every host
/// decodes the same bytes in the same way.
/// </summary>
/// <remarks>
/// Failure is deliberately swallowed, not logged: a missing or corrupt resource
/// yields a null icon, which degrades the UI rather than breaking it.
/// </remarks>
public static class EtoIcons
{
    /// <summary>
    /// Null or empty input returns null without attempting a decode. Any decode failure also
    /// returns null.
    /// </summary>
    public static Icon? FromPng(byte[]? png)
    {
        if (png is null || png.Length == 0)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(png);
            // Scale 1 means the bitmap's pixel size is taken as its logical size.
            return new Icon(1f, new Bitmap(stream));
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
