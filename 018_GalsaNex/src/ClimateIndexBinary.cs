/*
 * Serialises a list of climate entries into a gzipped binary stream and reads it back. Write emits
 * a header (magic bytes, version, build time, note), then a string table with each distinct string
 * once, then for each entry eleven table indexes, a source byte and ten single-precision floats.
 * Read must consume exactly the same fields in the same order, so any change to one method needs
 * the matching change in the other. The header record turns the stored Unix seconds into a UTC
 * time.
 */
using System.IO.Compression;

namespace GalsaNex;

/// <summary>
/// Reads and writes the packed climate index — a gzipped, dictionary-encoded binary stream shipped as
/// an embedded resource and refreshed on disk by the catalogue update. Every string is written once
/// into a string table and referenced by index; the numeric fields are fixed-width per station.
/// </summary>
public static class ClimateIndexBinary
{
    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("E3DCLIM1");
    public const int Version = 1;

    /// <summary>Serialise to a stream (gzipped).</summary>
    public static void Write(Stream stream, IReadOnlyList<ClimateEntry> entries, long builtAtUnix, string note = "")
    {
        // leaveOpen keeps the caller's stream open; the compressed data is only complete once the
        // gzip stream is disposed at the end of this method.
        using var z = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true);
        using var bw = new BinaryWriter(z, System.Text.Encoding.UTF8, leaveOpen: true);

        bw.Write(Magic);
        bw.Write(Version);
        bw.Write(builtAtUnix);
        // BinaryWriter writes a string as a 7-bit length prefix followed by UTF-8 bytes, which
        // ReadString in Read expects.
        bw.Write(note ?? "");

        var table = new List<string>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // Null fields are stored as "", so they come back as empty strings rather than null. Two
        // entries with the same country share one table index.
        int Intern(string? s) { s ??= ""; if (index.TryGetValue(s, out int i)) return i; i = table.Count; table.Add(s); index[s] = i; return i; }

        // Intern everything up front so the table is complete before any entry references it.
        var refs = new int[entries.Count][];
        for (int k = 0; k < entries.Count; k++)
        {
            ClimateEntry e = entries[k];
            // The order of these eleven indexes must match the reads of key through path in Read.
            refs[k] = new[]
            {
                Intern(e.Key), Intern(e.Name), Intern(e.Country), Intern(e.Region), Intern(e.Wmo),
                Intern(e.Dataset), Intern(e.ClimateZone), Intern(e.Koppen), Intern(e.PeriodOfRecord),
                Intern(e.Provider), Intern(e.Path)
            };
        }
        bw.Write7BitEncodedInt(table.Count);
        foreach (string s in table) bw.Write(s);

        bw.Write7BitEncodedInt(entries.Count);
        for (int k = 0; k < entries.Count; k++)
        {
            ClimateEntry e = entries[k];
            int[] r = refs[k];
            // 7-bit encoding stores indexes below 128 in one byte, so a small table keeps each
            // entry compact.
            foreach (int v in r) bw.Write7BitEncodedInt(v);
            bw.Write((byte)e.Source);
            // Doubles are narrowed to float, so values read back may differ slightly from those
            // written.
            bw.Write((float)e.Latitude);
            bw.Write((float)e.Longitude);
            bw.Write((float)e.Elevation);
            bw.Write((float)e.TimeZone);
            bw.Write((float)e.HeatingDb99);
            bw.Write((float)e.CoolingDb1);
            bw.Write((float)e.Hdd);
            bw.Write((float)e.HddBase);
            bw.Write((float)e.Cdd);
            bw.Write((float)e.CddBase);
        }
    }

    /// <summary>Read from a stream (gzipped). Throws on a bad header.</summary>
    public static (ClimateIndexHeader Header, IReadOnlyList<ClimateEntry> Entries) Read(Stream stream)
    {
        using var z = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
        using var buffered = new BufferedStream(z, 64 * 1024);
        using var br = new BinaryReader(buffered, System.Text.Encoding.UTF8, leaveOpen: true);

        // ReadBytes returns fewer bytes at the end of the stream, which then fails the comparison
        // and throws.
        byte[] magic = br.ReadBytes(Magic.Length);
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Not an GalreDor climate index (bad magic).");
        int version = br.ReadInt32();
        if (version != Version)
            throw new InvalidDataException($"Climate index version {version} is not supported (expected {Version}).");
        long builtAt = br.ReadInt64();
        string note = br.ReadString();

        int tableCount = br.Read7BitEncodedInt();
        var table = new string[tableCount];
        for (int i = 0; i < tableCount; i++) table[i] = br.ReadString();

        int count = br.Read7BitEncodedInt();
        var entries = new List<ClimateEntry>(count);
        for (int k = 0; k < count; k++)
        {
            string key = table[br.Read7BitEncodedInt()];
            string name = table[br.Read7BitEncodedInt()];
            string country = table[br.Read7BitEncodedInt()];
            string region = table[br.Read7BitEncodedInt()];
            string wmo = table[br.Read7BitEncodedInt()];
            string dataset = table[br.Read7BitEncodedInt()];
            string zone = table[br.Read7BitEncodedInt()];
            string koppen = table[br.Read7BitEncodedInt()];
            string por = table[br.Read7BitEncodedInt()];
            string provider = table[br.Read7BitEncodedInt()];
            string path = table[br.Read7BitEncodedInt()];
            // The byte is cast without checking that it names a defined source.
            var source = (ClimateSource)br.ReadByte();
            float lat = br.ReadSingle(), lon = br.ReadSingle();
            float elev = br.ReadSingle(), tz = br.ReadSingle();
            float heating = br.ReadSingle(), cooling = br.ReadSingle();
            float hdd = br.ReadSingle(), hddb = br.ReadSingle();
            float cdd = br.ReadSingle(), cddb = br.ReadSingle();
            // The constructor takes the fields in a different order from the stream, with zone and
            // koppen after the time zone and the period, provider and path last.
            entries.Add(new ClimateEntry(
                key, name, country, region, wmo, dataset, source, lat, lon, elev, tz,
                zone, koppen, heating, cooling, hdd, hddb, cdd, cddb, por, provider, path));
        }

        // Count in the header is the number of entries read.
        return (new ClimateIndexHeader(version, builtAt, note, count), entries);
    }
}

public sealed record ClimateIndexHeader(int Version, long BuiltAtUnix, string Note, int Count)
{
    /// <summary>
    /// BuiltAtUnix is taken as seconds since the Unix epoch.
    /// </summary>
    public DateTime BuiltAtUtc => DateTimeOffset.FromUnixTimeSeconds(BuiltAtUnix).UtcDateTime;
}
