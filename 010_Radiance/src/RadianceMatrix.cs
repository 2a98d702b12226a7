/*
 * Reads a binary float matrix: a text header of KEY=value lines ended by a blank line, then rows ×
 * columns four-byte floats in row-major order. Read parses the header with ReadHeader on the same
 * stream, which leaves it at the first data byte. It then checks the format and component count,
 * reads exactly rows × columns × 4 bytes and fixes the byte order. The rows are exposed as spans
 * over one flat array.
 */
using System.Globalization;
using System.Text;

namespace Radiance;

/// <summary>A one-component binary float matrix as written by <c>rmtxop -ff</c>.</summary>
public sealed class RadianceMatrix
{
    public int Rows { get; }
    public int Columns { get; }
    public float[] Values { get; }

    private RadianceMatrix(int rows, int columns, float[] values)
    {
        Rows = rows;
        Columns = columns;
        Values = values;
    }

    /// <summary>
    /// Row r starts at r * Columns; with 3 columns, row 2 covers Values[6..8].
    /// </summary>
    public ReadOnlySpan<float> Row(int row) => Values.AsSpan(row * Columns, Columns);

    public static RadianceMatrix Read(string path)
    {
        Dictionary<string, string> header;
        using var stream = File.OpenRead(path);
        header = ReadHeader(stream, path);
        int rows = Number("NROWS");
        int columns = Number("NCOLS");
        // Without NCOMP one component is assumed; a non-numeric value makes int.Parse throw
        // FormatException.
        int components = header.TryGetValue("NCOMP", out string? ncomp) ? int.Parse(ncomp, CultureInfo.InvariantCulture) : 1;
        string format = header.TryGetValue("FORMAT", out string? formatValue) ? formatValue.Trim() : "";
        if (format != "float")
            throw new InvalidDataException(path + ": FORMAT=" + format + ", expected float (rmtxop -ff)");
        if (components != 1)
            throw new InvalidDataException($"{path}: {components} components, expected 1 (rmtxop -c ...)");
        // A missing BigEndian key, or any value but 1, means little-endian data.
        bool bigEndian = header.TryGetValue("BigEndian", out string? endian) && endian.Trim() == "1";
        // checked makes a too-large count throw OverflowException instead of wrapping.
        int count = checked(rows * columns);
        byte[] bytes = new byte[checked(count * 4)];
        int read = 0;
        // Stream.Read may return fewer bytes than asked, so this loops until the buffer is full; a
        // return of 0 means the file ended early.
        while (read < bytes.Length)
        {
            int n = stream.Read(bytes, read, bytes.Length - read);
            if (n == 0)
                throw new InvalidDataException($"{path}: {read / 4} of {count} values ({rows} × {columns}); the file was cut short");
            read += n;
        }
        var values = new float[count];
        // Each 4-byte value is reversed only when the file's byte order differs from the
        // machine's.
        if (bigEndian == BitConverter.IsLittleEndian)
            for (int i = 0; i < count; i++)
                Array.Reverse(bytes, i * 4, 4);
        Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
        return new RadianceMatrix(rows, columns, values);

        int Number(string key)
        {
            if (!header.TryGetValue(key, out string? text) ||
                !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                throw new InvalidDataException(path + ": the matrix header has no " + key);
            return value;
        }
    }

    /// <summary>Reads header lines up to the blank line that ends them, keeping each <c>KEY=value</c> pair.</summary>
    private static Dictionary<string, string> ReadHeader(Stream stream, string path)
    {
        var header = new Dictionary<string, string>(StringComparer.Ordinal);
        var line = new StringBuilder();
        int lines = 0;
        while (true)
        {
            // The header is read one byte at a time, so no data bytes are consumed past the blank
            // line.
            int b = stream.ReadByte();
            if (b < 0)
                throw new InvalidDataException(path + ": the matrix header never ended");
            if (b != '\n')
            {
                line.Append((char)b);
                continue;
            }
            if (line.Length == 0)
                return header;
            string text = line.ToString();
            line.Clear();
            if (++lines > 1000)
                throw new InvalidDataException(path + ": no end to the matrix header in 1000 lines");
            // Lines without '=', or starting with it, are ignored, and a repeated key keeps its
            // last value. Values are not trimmed here, so callers trim them where needed.
            int eq = text.IndexOf('=');
            if (eq > 0)
                header[text.Substring(0, eq).Trim()] = text.Substring(eq + 1);
        }
    }
}
