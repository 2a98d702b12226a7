using System;
using System.Globalization;

namespace GalsaNex.Share;

/// <summary>
/// An sRGB colour, fixed at construction.
///
/// Published as a record, so equality and the text form are structural.
/// </summary>
public readonly record struct ShareColor(byte R, byte G, byte B)
{
    /// <summary>The '#rrggbb' form, the one the schema speaks.</summary>
    public string Hex => $"#{R:x2}{G:x2}{B:x2}";

    /// <summary>Returns a colour from a '#rrggbb' hex string.</summary>
    public static ShareColor FromHex(string hex)
    {
        // A null input is treated as empty, and any number of leading '#' characters is removed
        // before the length check.
        var s = (hex ?? "").Trim().TrimStart('#');
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"'{hex}' is not a #rrggbb colour.");
        // The byte casts keep the low eight bits of each shift, so 0x2E8A3F gives R 0x2E, G 0x8A,
        // B 0x3F.
        return new ShareColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>Linearly interpolates between two colours, channel by channel.</summary>
    public static ShareColor Lerp(ShareColor a, ShareColor b, double t)
    {
        // Clamping keeps the result between the two colours, so the byte cast cannot wrap.
        t = Math.Clamp(t, 0, 1);
        static byte L(byte x, byte y, double f) => (byte)Math.Round(x + (y - x) * f);
        return new ShareColor(L(a.R, b.R, t), L(a.G, b.G, t), L(a.B, b.B, t));
    }

    /// <summary>An sRGB channel to linear light.</summary>
    public static double ToLinear(byte channel)
    {
        double s = channel / 255.0;
        // The sRGB transfer curve: linear below the 0.04045 knee, a 2.4 power above it; 255 maps
        // to 1.0.
        return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
    }

    /// <summary>Colour for a value that the fields could not supply.</summary>
    public static readonly ShareColor NoData = new(0xBE, 0xBE, 0xBE);

    /// <summary>A neutral grey tone for context geometry.</summary>
    public static readonly ShareColor Context = new(168, 170, 174);

    public static readonly ShareColor White = new(255, 255, 255);
    public static readonly ShareColor Black = new(0, 0, 0);
}
