using System.Globalization;

namespace Radiance;

/// <summary>
/// Parses a Radiance <c>rcontrib -o out.ill</c> DDS matrix into per-hour per-sensor illuminance.
/// Format: a text header ending at its <c>FORMAT</c> line and a blank line, then one
/// whitespace-separated row of values per hour.
/// </summary>
public static class DdsIllReader
{
    /// <summary>Returns <c>[hours][sensors]</c> illuminance (lux when the run used <c>-i</c>).</summary>
    public static float[][] Read(string illFileName)
    {
        if (!File.Exists(illFileName)) return Array.Empty<float[]>();

        int headerLines = 0;
        int nCols = -1;
        foreach (var h in File.ReadLines(illFileName))
        {
            // A failed parse sets nCols to 0, which selects the slower token-counting path.
            if (h.StartsWith("NCOLS=")) int.TryParse(h.AsSpan(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out nCols);
            // If no FORMAT line appears, headerLines counts every line and no rows are returned.
            if (h.Contains("FORMAT")) { headerLines += 2; break; } // FORMAT line + trailing blank line
            headerLines++;
        }

        // AsOrdered keeps row order equal to hour order while rows are parsed in parallel.
        var rows = File.ReadLines(illFileName)
            .Skip(headerLines)
            .AsParallel()
            .AsOrdered()
            .Select(line => ParseRow(line.Trim().AsSpan(), nCols))
            .ToArray();
        return rows;
    }

    static float[] ParseRow(ReadOnlySpan<char> span, int nCols)
    {
        // Blank lines become empty rows, so the row count can include trailing blanks.
        if (span.IsEmpty) return Array.Empty<float>();

        int lastSpace = 0;

        // Fast path with known column count
        if (nCols > 0)
        {
            // Tokens beyond nCols are ignored; short rows leave the remaining sensors at 0.
            var result = new float[nCols];
            int found = 0;
            for (int i = 0; i < span.Length; i++)
            {
                if (span[i] == ' ' || span[i] == '\t')
                {
                    if (i > lastSpace && found < nCols)
                        result[found++] = float.Parse(span.Slice(lastSpace, i - lastSpace), CultureInfo.InvariantCulture);
                    lastSpace = i + 1;
                }
            }
            if (lastSpace < span.Length && found < nCols)
                result[found] = float.Parse(span.Slice(lastSpace), CultureInfo.InvariantCulture);
            return result;
        }

        // Fallback: count tokens first
        int count = 0;
        lastSpace = 0;
        for (int i = 0; i < span.Length; i++)
        {
            if (span[i] == ' ' || span[i] == '\t')
            {
                if (i > lastSpace) count++;
                lastSpace = i + 1;
            }
        }
        if (lastSpace < span.Length) count++;
        if (count == 0) return Array.Empty<float>();

        var fallback = new float[count];
        int idx = 0;
        lastSpace = 0;
        for (int i = 0; i < span.Length; i++)
        {
            if (span[i] == ' ' || span[i] == '\t')
            {
                if (i > lastSpace)
                    fallback[idx++] = float.Parse(span.Slice(lastSpace, i - lastSpace), CultureInfo.InvariantCulture);
                lastSpace = i + 1;
            }
        }
        if (lastSpace < span.Length)
            fallback[idx] = float.Parse(span.Slice(lastSpace), CultureInfo.InvariantCulture);
        return fallback;
    }
}
