using System.Buffers.Binary;

namespace GalsaNex.Site.Buildings;

/// <summary>
/// OGC well-known binary, enough for footprints: every exterior ring of a
/// POLYGON or MULTIPOLYGON, as vertex lists. Z, M and SRID flags are accepted
/// in both ISO and EWKB form. Holes are skipped; other geometry types yield
/// nothing.
/// </summary>
public static class Wkb
{
    public static List<(double Lat, double Lon)[]> ExteriorRings(ReadOnlySpan<byte> wkb)
    {
        var rings = new List<(double, double)[]>();
        var at = 0;
        ReadGeometry(wkb, ref at, rings);
        return rings;
    }

    private static void ReadGeometry(ReadOnlySpan<byte> b, ref int at, List<(double, double)[]> rings)
    {
        // Byte order is set per geometry, so members of a multipolygon may differ from their
        // parent.
        var little = b[at++] == 1;
        var type = U32(b, ref at, little);
        // ISO codes, for example 3003, carry the dimension in the thousands: 1 for Z, 2 for M, 3
        // for ZM.
        var code = (int)(type & 0x0fffffff) / 1000;
        // EWKB spells the flags as bits; ISO spells them as offsets of 1000.
        var z = (type & 0x80000000) != 0 || code is 1 or 3;
        var m = (type & 0x40000000) != 0 || code is 2 or 3;
        // The EWKB SRID flag adds a 4-byte SRID that is skipped here.
        if ((type & 0x20000000) != 0) at += 4;
        var dims = 2 + (z ? 1 : 0) + (m ? 1 : 0);

        switch ((int)(type & 0x0fffffff) % 1000)
        {
            case 3: ReadPolygon(b, ref at, little, dims, rings); break;
            case 6:
                var members = U32(b, ref at, little);
                for (var i = 0; i < members; i++) ReadGeometry(b, ref at, rings);
                break;
            default:
                // Jumping to the end stops all further parsing, including any later members of an
                // enclosing multipolygon.
                at = b.Length; // collections and points: nothing to mass
                break;
        }
    }

    private static void ReadPolygon(ReadOnlySpan<byte> b, ref int at, bool little, int dims, List<(double, double)[]> rings)
    {
        var n = U32(b, ref at, little);
        for (var r = 0; r < n; r++)
        {
            var count = (int)U32(b, ref at, little);
            if (r == 0)
            {
                var ring = new (double, double)[count];
                for (var v = 0; v < count; v++)
                    ring[v] = (F64(b, at + v * dims * 8, little), F64(b, at + v * dims * 8 + 8, little));
                rings.Add(ring);
            }
            // Every ring, holes included, is stepped over so that the next ring or member starts
            // at the right byte.
            at += count * dims * 8;
        }
    }

    private static uint U32(ReadOnlySpan<byte> b, ref int at, bool little)
    {
        var v = little ? BinaryPrimitives.ReadUInt32LittleEndian(b[at..]) : BinaryPrimitives.ReadUInt32BigEndian(b[at..]);
        at += 4;
        return v;
    }

    private static double F64(ReadOnlySpan<byte> b, int at, bool little)
        => little ? BinaryPrimitives.ReadDoubleLittleEndian(b[at..]) : BinaryPrimitives.ReadDoubleBigEndian(b[at..]);
}
