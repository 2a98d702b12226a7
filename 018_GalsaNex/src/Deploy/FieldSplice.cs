using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex.Deploy;

/// <summary>Moves an internalField from one OpenFOAM mesh onto another with the same cells.</summary>
/// <remarks>
/// A template's internalField is <c>uniform (0 0 0)</c>, so every boundary value that refers to
/// <c>$internalField</c> is 0 — one root ω puts no boundary layer on the outer surface. The first
/// solve of a circle therefore runs on a field interpolated from a solved neighbour: the map carries
/// the converged values, the copy carries the layer too (R²≈0.99, Δω 0.05 vs 2.5), and the boundary
/// conditions — which are the zero part — are left as the template wrote them.
///
/// Nothing is regenerated. The cells are the mesh the source was solved on, and the splice is not
/// made when the two do not count the same number: cell 123456 of one mesh is a different place on
/// another, and every value after it is wrong without a single byte looking wrong.
/// </remarks>
public static class FieldSplice
{
    /// <summary>
    /// Replaces <paramref name="target"/>'s internalField with <paramref name="source"/>'s, and every
    /// boundary value that read <c>$internalField</c> with that same value.
    /// </summary>
    /// <exception cref="InvalidDataException">No field, two kinds, vectors of the wrong width, cell counts that differ, or a layout that is not a line-broken ASCII entry.</exception>
    public static byte[] Splice(byte[] source, byte[] target, double rotateDegrees = 0, long? expectedCells = null)
    {
        using MemoryStream output = new();
        // The result is discarded because the byte overload returns only the written bytes.
        _ = Splice(source, target, output, rotateDegrees, expectedCells);
        return output.ToArray();
    }

    /// <summary>
    /// <see cref="Splice(byte[], byte[], double, long?)"/>, written to <paramref name="output"/>.
    /// Every fallible decision — layout, cell count, widths, kinds, references — is taken before the
    /// first byte is written, so a refusal leaves the stream untouched and no caller has to keep one
    /// to truncate. <paramref name="expectedCells"/> is the count of the mesh the source must be on.
    /// </summary>
    public static SpliceResult Splice(
        byte[] source, byte[] target, Stream output, double rotateDegrees = 0, long? expectedCells = null)
    {
        // The output is checked first so that a null stream fails before the inputs are parsed.
        ArgumentNullException.ThrowIfNull(output);
        Plan plan = Prepare(source, target, rotateDegrees, expectedCells);
        Write(plan, output);
        return plan.Result;
    }

    /// <summary>
    /// <see cref="Splice(byte[], byte[], Stream, double, long?)"/> between two files, both read
    /// whole, and the output written as it is prepared. Every refusal is taken before the output
    /// file is opened, so a refused splice creates no file.
    /// </summary>
    public static SpliceResult SpliceFile(
        string sourceFile, string templateFile, string outputFile, double rotateDegrees = 0, long? expectedCells = null)
    {
        // Both inputs are read and the plan is checked before the FileStream exists.
        // FileMode.Create would otherwise truncate an existing output even for a refusal.
        Plan plan = Prepare(File.ReadAllBytes(sourceFile), File.ReadAllBytes(templateFile), rotateDegrees, expectedCells);
        using FileStream output = new(outputFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        Write(plan, output);
        return plan.Result;
    }

    /// <summary>All the reading, none of the writing: the bytes to write and what was substituted.</summary>
    private static Plan Prepare(byte[] source, byte[] target, double rotateDegrees, long? expectedCells)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        Parsed from = Parse(source, nameof(source));
        Parsed to = Parse(target, nameof(target));
        if (from.IsUniform)
        {
            throw new InvalidDataException($"{nameof(source)}: the internalField is uniform — a solved field was expected");
        }

        // This is non-null here because a non-uniform entry only returns from ReadEntry after Kind
        // is set.
        string kind = from.Kind!;
        RequireVolumeField(from, kind, nameof(source));
        RequireVolumeField(to, kind, nameof(target));
        // The count is compared only when the caller knows the mesh. Without it, only the
        // template's own list, if it has one, can catch a different mesh.
        if (expectedCells is { } cells && from.Count != cells)
        {
            throw new InvalidDataException(
                $"{nameof(source)}: {from.Count} values, but the mesh has {cells} cells — not the same mesh");
        }

        // A uniform target has no list to compare. Only a list target must match the source's kind
        // and count cell for cell.
        if (!to.IsUniform && (to.Kind != kind || to.Count != from.Count))
        {
            throw new InvalidDataException(
                $"{nameof(target)}: List<{to.Kind}> of {to.Count}, {nameof(source)} List<{kind}> of {from.Count} — not the same mesh");
        }

        double[] values = Decode(from);
        // Rotation applies only to vectors. A scalar field ignores rotateDegrees because it has no
        // direction.
        if (kind == "vector" && rotateDegrees != 0)
        {
            RotateAboutZ(values, rotateDegrees);
        }

        // Checked before a single byte of the output exists, so a caller that cannot truncate — a
        // stream it was handed, not a file it named — still gets nothing written for a refusal.
        ReadOnlySpan<byte> boundaries = target.AsSpan(to.EntryEnd);
        int references = CountReferences(boundaries);
        if (references > 0)
        {
            // Substitution copies the template's uniform text. A list template has no single value
            // to copy, so its references are refused before anything is written.
            if (!to.IsUniform)
            {
                throw new InvalidDataException(
                    $"{nameof(target)}: the boundary refers to {Encoding.ASCII.GetString(Reference)}, which a non-uniform internalField cannot stand for");
            }

            // In a binary file, boundary lists carry raw bytes that could contain "$internalField"
            // by chance, and rewriting them would shift their lengths. Both together are refused.
            if (to.Binary && boundaries.IndexOf("List<"u8) >= 0)
            {
                throw new InvalidDataException(
                    $"{nameof(target)}: binary lists and {Encoding.ASCII.GetString(Reference)} references in one file — refused rather than guessed at");
            }
        }

        return new Plan(target, to, kind, from.Count, values, new SpliceResult(kind, from.Count, to.IsUniform, references));
    }

    /// <summary>The spliced file: checked header and preamble, the new field list, every other byte untouched.</summary>
    private static void Write(Plan plan, Stream output)
    {
        Parsed to = plan.Destination;
        ReadOnlySpan<byte> boundaries = plan.Target.AsSpan(to.EntryEnd);
        // Everything before the internalField keyword goes out byte for byte, header included.
        // WriteEntry then writes the keyword again itself.
        output.Write(plan.Target, 0, to.EntryStart);
        WriteEntry(output, to, plan.Kind, plan.Count, plan.Values);
        if (plan.Result.InternalFieldReferences > 0)
        {
            // The uniform value came from ASCII decoding, so encoding it back gives the same bytes
            // that stood in the template.
            WriteSubstituted(output, boundaries, Encoding.ASCII.GetBytes(to.UniformValue!));
        }
        else
        {
            output.Write(boundaries);
        }
    }

    /// <summary>
    /// The internalField as straight-through values, for the quality check that must look at what
    /// the solver will see — the same mesh with a uniform internalField is noise the check has no
    /// language to say.
    /// </summary>
    public static double[] ReadInternalField(byte[] field, out string kind)
    {
        Parsed parsed = Parse(field, nameof(field));
        if (parsed.IsUniform)
        {
            throw new InvalidDataException($"{nameof(field)}: the internalField is '{parsed.UniformValue}'");
        }

        kind = parsed.Kind!;
        return Decode(parsed);
    }

    /// <summary>The internalField's uniform value, or null when it is a list the solver computes itself.</summary>
    public static string? UniformValue(byte[] field) => Parse(field, nameof(field)).UniformValue;

    /// <summary>The mesh's cell count, read head-first from constant/polyMesh/owner — or null when there is no mesh.</summary>
    public static long? CellCount(string polyMeshDir)
    {
        string owner = Path.Combine(polyMeshDir, "owner");
        if (!File.Exists(owner))
        {
            return null;
        }

        try
        {
            // The count is in the header's note near the head of the file; only the first eight
            // kilobytes are read. LiveFile.OpenRead opens the file for sharing.
            byte[] head = new byte[8 * 1024];
            using FileStream stream = LiveFile.OpenRead(owner);
            // A file shorter than 8 KB just returns fewer bytes. It is not an error.
            int length = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            Match count = Regex.Match(
                Encoding.Latin1.GetString(head, 0, length),
                @"nCells:\s*(\d+)");
            // A header without an nCells note yields null, the same as having no mesh, so the cell
            // check is skipped rather than failed.
            return count.Success ? long.Parse(count.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that is locked or unreadable counts as an unknown cell count, not a failure
            // of the caller.
            return null;
        }
    }

    /// <summary>A list of vectors, turned <paramref name="degrees"/> anticlockwise about Z in place.</summary>
    public static void RotateAboutZ(Span<double> xyz, double degrees)
    {
        // Values are read as consecutive (x, y, z) triples, so a length that is not a multiple of
        // 3 cannot be split into vectors.
        if (xyz.Length % 3 != 0)
        {
            throw new ArgumentException("not a list of vectors", nameof(xyz));
        }

        // Degrees are converted to radians. At 90°, (1, 0, z) becomes (0, 1, z). The z component
        // is never read or written, which makes this a turn about the vertical axis only.
        double radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        for (int i = 0; i < xyz.Length; i += 3)
        {
            double x = xyz[i];
            double y = xyz[i + 1];
            xyz[i] = (cos * x) - (sin * y);
            xyz[i + 1] = (sin * x) + (cos * y);
        }
    }

    /// <summary>
    /// A field of the other class is a list that coincidentally holds 1- or 3-number lines — a
    /// surface field, or the Lagrangian U the injection writes by hand — and spliced as a volume
    /// field it would be a file of the wrong kind that nothing downstream names. Only files that
    /// declare their class can be wrong; the ones that do not are given the benefit of the check.
    /// </summary>
    private static void RequireVolumeField(Parsed parsed, string kind, string what)
    {
        string required = kind == "vector" ? "volVectorField" : "volScalarField";
        if (parsed.Class is { } declared && !string.Equals(declared, required, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"{what}: class {declared}, a List<{kind}> belongs in a {required} — " +
                "only volume fields are spliced (phi is the solver's to compute)");
        }
    }

    private static Parsed Parse(byte[] b, string what)
    {
        Parsed result = new() { Bytes = b };
        int i = 0;
        int depth = 0;
        while (i < b.Length)
        {
            byte c = b[i];
            if (IsSpace(c))
            {
                i++;
            }
            else if (c == '/' && i + 1 < b.Length && b[i + 1] == '/')
            {
                // Comments and quoted strings are skipped whole, so a word inside them can never
                // be taken for an entry.
                i = SkipLine(b, i);
            }
            else if (c == '/' && i + 1 < b.Length && b[i + 1] == '*')
            {
                i = SkipBlockComment(b, i);
            }
            else if (c == '"')
            {
                i = SkipString(b, i);
            }
            else if (c == '{')
            {
                depth++;
                i++;
            }
            else if (c == '}')
            {
                depth--;
                i++;
            }
            else if (!IsWordStart(c))
            {
                i++;
            }
            else
            {
                int wordStart = i;
                i = WordEnd(b, i);
                // Only words at brace depth 0 are considered, so an "internalField" or
                // "boundaryField" inside a nested dictionary does not count as the entry.
                if (depth != 0)
                {
                    continue;
                }

                string word = Encoding.ASCII.GetString(b, wordStart, i - wordStart);
                switch (word)
                {
                    case "FoamFile":
                        i = ReadHeader(b, i, result, what);
                        break;
                    case "boundaryField":
                        // internalField precedes it in every field file this solver writes; a file
                        // that does not is one whose boundary values this splice could not map.
                        throw new InvalidDataException($"{what}: boundaryField comes before internalField — not a layout this splice reads");
                    case "internalField":
                        // Parsing stops at the first top-level internalField. Later bytes,
                        // boundary included, are never scanned as entries.
                        ReadEntry(b, wordStart, i, result, what);
                        return result;
                }
            }
        }

        throw new InvalidDataException($"{what}: no internalField entry");
    }

    /// <summary>FoamFile's dictionary: the format the body is laid out in, and the scalar width it is laid out for.</summary>
    private static int ReadHeader(byte[] b, int i, Parsed result, string what)
    {
        int open = Array.IndexOf(b, (byte)'{', i);
        if (open < 0)
        {
            throw new InvalidDataException($"{what}: FoamFile has no dictionary");
        }

        int close = Array.IndexOf(b, (byte)'}', open);
        if (close < 0)
        {
            throw new InvalidDataException($"{what}: FoamFile is not closed");
        }

        string header = Encoding.Latin1.GetString(b, open + 1, close - open - 1);
        Match fmt = Regex.Match(header, @"\bformat\s+(\w+)\s*;");
        // With no format line the body is read as ascii. Any format other than ascii or binary is
        // refused.
        result.Binary = fmt.Success && fmt.Groups[1].Value == "binary";
        if (fmt.Success && !result.Binary && fmt.Groups[1].Value != "ascii")
        {
            throw new InvalidDataException($"{what}: format {fmt.Groups[1].Value}");
        }

        // Optional: a FoamFile that never declared its class is one this check cannot mistake.
        Match cls = Regex.Match(header, @"\bclass\s+(\w+)\s*;");
        if (cls.Success)
        {
            result.Class = cls.Groups[1].Value;
        }

        // Only arch's scalar entry is read.
        Match arch = Regex.Match(header, @"\barch\s+""([^""]*)""");
        if (arch.Success)
        {
            string machine = arch.Groups[1].Value;
            // Only little-endian data is decoded below, so a big-endian arch is refused rather
            // than read with swapped bytes.
            if (machine.Contains("MSB", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"{what}: big-endian data (arch \"{machine}\")");
            }

            Match scalar = Regex.Match(machine, @"scalar\s*=\s*(\d+)");
            if (scalar.Success)
            {
                // A width other than 64 or 32 bits cannot be turned back into doubles here, so it
                // is refused rather than read at the wrong stride.
                result.ScalarBytes = scalar.Groups[1].Value switch
                {
                    "64" => 8,
                    "32" => 4,
                    _ => throw new InvalidDataException($"{what}: arch \"{machine}\" — a scalar width this splice does not read"),
                };
            }
        }

        // Parsing resumes after the header's closing brace. Its class and format words are never
        // mistaken for entries.
        return close + 1;
    }

    /// <summary>The internalField entry: uniform <c>(a b c)</c>, or a <c>List&lt;scalar|vector&gt;</c> in ascii or binary.</summary>
    private static void ReadEntry(byte[] b, int keyword, int i, Parsed result, string what)
    {
        result.EntryStart = keyword;
        i = SkipSpaceAndComments(b, i);
        int valueStart = i;
        i = WordEnd(b, i);
        string value = Encoding.ASCII.GetString(b, valueStart, i - valueStart);
        if (value == "uniform")
        {
            int close = i;
            // Parentheses are counted, so only a ';' at depth 0 ends the entry. A ';' inside a
            // bracketed value does not cut it short.
            for (int depth = 0; close < b.Length && (b[close] != ';' || depth != 0); close++)
            {
                if (b[close] == '(') depth++;
                else if (b[close] == ')') depth--;
            }
            if (close >= b.Length)
            {
                throw new InvalidDataException($"{what}: the uniform internalField is not closed by ';'");
            }

            // The stored text keeps the word "uniform", for example "uniform (0 0 0)". Boundary
            // text "value $internalField;" therefore becomes "value uniform (0 0 0);", which is
            // still a complete entry.
            result.UniformValue = Encoding.ASCII.GetString(b, valueStart, close - valueStart).Trim();
            result.EntryEnd = close + 1;
            return;
        }
        if (value != "nonuniform")
        {
            throw new InvalidDataException($"{what}: internalField is '{value}', neither uniform nor nonuniform");
        }

        i = SkipSpaceAndComments(b, i);
        int kindStart = i;
        i = WordEnd(b, i);
        Match list = Regex.Match(Encoding.ASCII.GetString(b, kindStart, i - kindStart), @"^List<(scalar|vector)>$");
        if (!list.Success)
        {
            throw new InvalidDataException($"{what}: internalField is a '{Encoding.ASCII.GetString(b, kindStart, i - kindStart)}', not a List<scalar> or List<vector>");
        }

        result.Kind = list.Groups[1].Value;
        i = SkipSpace(b, i);
        int countStart = i;
        while (i < b.Length && b[i] is >= (byte)'0' and <= (byte)'9')
        {
            i++;
        }

        if (i == countStart)
        {
            throw new InvalidDataException($"{what}: internalField has no list size");
        }

        result.Count = long.Parse(Encoding.ASCII.GetString(b, countStart, i - countStart), CultureInfo.InvariantCulture);
        // A list of size 0 is refused, so a decoded field always holds at least one value.
        if (result.Count <= 0)
        {
            throw new InvalidDataException($"{what}: internalField is an empty list");
        }

        i = SkipSpace(b, i);
        if (i >= b.Length)
        {
            throw new InvalidDataException($"{what}: internalField ends after its size");
        }

        if (b[i] == '(')
        {
            result.PayloadStart = i + 1;
            if (result.Binary)
            {
                // The binary payload has no terminator of its own, so its length is computed: 1000
                // vectors of 64-bit scalars span 1000 × 3 × 8 = 24000 bytes, and the ')' must sit
                // exactly at PayloadStart + 24000. A width or count that disagrees with the bytes
                // lands that check on a data byte and is refused.
                long payload = (long)result.PayloadStart + (result.Count * result.Components * result.ScalarBytes);
                if (payload >= b.Length || b[payload] != ')')
                {
                    throw new InvalidDataException(
                        $"{what}: the binary list of {result.Count} {result.Kind}s does not end where {result.Count * result.Components} {result.ScalarBytes * 8}-bit scalars end");
                }

                result.PayloadEnd = (int)payload;
            }
            else
            {
                int open = 1;
                int end = result.PayloadStart;
                for (; end < b.Length; end++)
                {
                    if (b[end] == '(')
                    {
                        open++;
                    }
                    else if (b[end] == ')' && --open == 0)
                    {
                        break;
                    }
                }
                if (end >= b.Length)
                {
                    throw new InvalidDataException($"{what}: the ascii list is not closed");
                }

                result.PayloadEnd = end;
            }
        }
        else if (b[i] == '{' && !result.Binary)
        {
            // The "N{value}" form repeats one value for every cell. In binary files the braces are
            // not accepted.
            int close = b.AsSpan(i + 1).IndexOf((byte)'}');
            if (close < 0)
            {
                throw new InvalidDataException($"{what}: the list {{value}} is not closed");
            }

            result.Repeated = true;
            result.PayloadStart = i + 1;
            result.PayloadEnd = i + 1 + close;
        }
        else
        {
            throw new InvalidDataException($"{what}: internalField list does not open with '('");
        }

        // Whitespace may stand between the list's closing bracket and the ';'. Anything else there
        // is refused.
        i = SkipSpace(b, result.PayloadEnd + 1);
        if (i >= b.Length || b[i] != ';')
        {
            throw new InvalidDataException($"{what}: internalField is not closed by ';'");
        }

        result.EntryEnd = i + 1;
    }

    /// <summary>Straight-through values: ascii numbers, or a list repeating one — or binary IEEE scalars.</summary>
    private static double[] Decode(Parsed p)
    {
        // checked: a field of more than int.MaxValue numbers throws OverflowException rather than
        // allocating a wrapped-around length. For vectors that limit is reached at about 716
        // million cells.
        int count = checked((int)(p.Count * p.Components));
        double[] values = new double[count];
        // A span over the caller's bytes, not a copy of them: a list this size is the whole point of the function.
        Span<byte> payload = p.Bytes.AsSpan(p.PayloadStart, p.PayloadEnd - p.PayloadStart);
        if (p.Binary)
        {
            if (p.ScalarBytes == 8 && BitConverter.IsLittleEndian)
            {
                // On a little-endian machine the 64-bit payload already has the layout of a double
                // array and is copied in one step. Other machines read each value with explicit
                // byte order.
                MemoryMarshal.Cast<byte, double>(payload).CopyTo(values);
            }
            else if (p.ScalarBytes == 8)
            {
                for (int i = 0; i < count; i++)
                {
                    values[i] = BinaryPrimitives.ReadDoubleLittleEndian(payload.Slice(8 * i, 8));
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    // 32-bit scalars are widened to double here. WriteBinary narrows them back for
                    // a 32-bit target.
                    values[i] = BinaryPrimitives.ReadSingleLittleEndian(payload.Slice(4 * i, 4));
                }
            }
        }
        else if (p.Repeated)
        {
            double[] value = new double[p.Components];
            // The braced value must hold exactly one scalar or one vector: 1 or 3 numbers, no more
            // and no fewer.
            if (ReadAsciiNumbers(payload, value) != value.Length)
            {
                throw new InvalidDataException($"the list {{value}} does not hold one {p.Kind}");
            }

            for (int i = 0; i < count; i++)
            {
                // value[i % 3] lays the one vector out as x, y, z, x, y, z…, so cell k gets the
                // same three numbers.
                values[i] = value[i % value.Length];
            }
        }
        else
        {
            // A count shorter or longer than the declared size both fail here, since
            // ReadAsciiNumbers reports overflow as one extra.
            if (ReadAsciiNumbers(payload, values) != count)
            {
                throw new InvalidDataException($"the ascii list does not hold {p.Count} {p.Kind}s");
            }
        }

        // NaN and Infinity are lines of ordinary-looking numbers; a solved field carries neither, and
        // one that does must not be relocated in silence.
        foreach (double value in values)
        {
            // This is checked after decoding, so every path (binary, repeated or ascii) is refused
            // on NaN or infinity before anything is written.
            if (!double.IsFinite(value))
            {
                throw new InvalidDataException("the internalField holds a value that is not finite");
            }
        }

        return values;
    }

    /// <summary>Whitespace- and bracket-separated decimal numbers; returns how many were read — one more than there is room for when it overflows.</summary>
    private static int ReadAsciiNumbers(ReadOnlySpan<byte> text, double[] into)
    {
        int n = 0;
        int i = 0;
        while (i < text.Length)
        {
            byte c = text[i];
            if (IsSpace(c) || c == '(' || c == ')')
            {
                i++;
                continue;
            }

            int start = i;
            while (i < text.Length && !IsSpace(text[i]) && text[i] != '(' && text[i] != ')')
            {
                i++;
            }

            if (n == into.Length)
            {
                // Returning one more than the buffer holds tells the caller that the text has more
                // numbers than expected without writing past the array. A list of 4 numbers read
                // into room for 3 returns 4, not 3.
                return n + 1;
            }

            if (!double.TryParse(
                    text[start..i], NumberStyles.Float, CultureInfo.InvariantCulture, out into[n]))
            {
                throw new InvalidDataException($"'{Encoding.ASCII.GetString(text[start..i])}' is not a number");
            }

            n++;
        }

        return n;
    }

    private static void WriteEntry(Stream output, Parsed target, string kind, long count, double[] values)
    {
        // The entry is rebuilt from its keyword onward. It is always written as a nonuniform list,
        // even when the source was a repeated {value} list, and in the target's own format.
        output.Write(Encoding.ASCII.GetBytes(
            $"internalField   nonuniform List<{kind}> \n" +
            $"{count.ToString(CultureInfo.InvariantCulture)}\n("));
        if (target.Binary)
        {
            WriteBinary(output, values, target.ScalarBytes);
        }
        else
        {
            WriteAscii(output, values, kind == "vector" ? 3 : 1);
        }

        // The closing bracket, then the entry's ';' on a line of its own.
        output.Write(")\n;"u8);
    }

    private static void WriteBinary(Stream output, double[] values, int scalarBytes)
    {
        if (scalarBytes == 8 && BitConverter.IsLittleEndian)
        {
            // The cells, once, straight from the array.
            output.Write(MemoryMarshal.AsBytes(values.AsSpan()));
            return;
        }

        // The chunk holds 4096 scalars, and length only grows in whole scalars, so it hits
        // chunk.Length exactly and never overruns.
        byte[] chunk = new byte[scalarBytes * 4096];
        int length = 0;
        foreach (double v in values)
        {
            if (scalarBytes == 8)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(chunk.AsSpan(length, 8), v);
            }
            else
            {
                // A 32-bit target narrows each value to float. Precision beyond float is lost in
                // that file.
                BinaryPrimitives.WriteSingleLittleEndian(chunk.AsSpan(length, 4), (float)v);
            }

            length += scalarBytes;
            if (length == chunk.Length)
            {
                output.Write(chunk, 0, length);
                length = 0;
            }
        }

        // This writes whatever remains of the last partial chunk. It may be zero bytes when the
        // count filled the chunk exactly.
        output.Write(chunk, 0, length);
    }

    /// <summary>
    /// One value per cell, "R" — round-trip precision, which the solver parses back bit-for-bit and
    /// which starting-from-interpolation only needs; formatted into a reused buffer, so a
    /// thirty-million-cell field does not come through <c>double.ToString</c> thirty million times.
    /// </summary>
    private static void WriteAscii(Stream output, double[] values, int components)
    {
        output.Write("\n"u8);
        byte[] chunk = new byte[64 * 1024];
        int length = 0;
        for (int i = 0; i < values.Length; i += components)
        {
            // This keeps 128 bytes free before each line. A vector line is '(' plus three
            // round-trip doubles of at most a few dozen characters each, two spaces, ')' and '\n',
            // so it always fits in what is left, and the TryFormat failure below should not be
            // reached.
            if (length > chunk.Length - 128)
            {
                output.Write(chunk, 0, length);
                length = 0;
            }

            if (components == 3)
            {
                chunk[length++] = (byte)'(';
            }

            for (int c = 0; c < components; c++)
            {
                if (c > 0)
                {
                    chunk[length++] = (byte)' ';
                }

                // "R" with the invariant culture gives a '.' decimal point and text that parses
                // back to the same double, whatever the machine's locale.
                if (!values[i + c].TryFormat(chunk.AsSpan(length), out int written, "R", CultureInfo.InvariantCulture))
                {
                    throw new InvalidOperationException("a number did not fit its buffer");
                }

                length += written;
            }

            if (components == 3)
            {
                chunk[length++] = (byte)')';
            }

            chunk[length++] = (byte)'\n';
        }

        output.Write(chunk, 0, length);
    }

    /// <summary>How many whole-word <c>$internalField</c> references <paramref name="text"/> holds.</summary>
    private static int CountReferences(ReadOnlySpan<byte> text)
    {
        int n = 0;
        for (int i = 0; i < text.Length;)
        {
            int length = ReferenceAt(text, i);
            if (length > 0)
            {
                n++;
                i += length;
            }
            else
            {
                i++;
            }
        }

        return n;
    }

    /// <summary>The length of the whole-word <c>$internalField</c> reference at <paramref name="i"/>, or 0 when none starts there.</summary>
    private static int ReferenceAt(ReadOnlySpan<byte> text, int i)
    {
        if (text[i] != '$')
        {
            return 0;
        }

        // The braced form is tried first. It does not start with the plain reference's bytes, so
        // the plain test alone would count it as 0.
        if (text[i..].StartsWith(BracedReference))
        {
            return BracedReference.Length;
        }

        if (!text[i..].StartsWith(Reference))
        {
            return 0;
        }

        int end = i + Reference.Length;
        // A whole-word match only. "$internalFieldX" is a different variable and is left as it is,
        // because the next byte is an identifier character. A reference at the very end of the
        // text counts.
        return end >= text.Length || !IsIdentifierChar(text[end]) ? Reference.Length : 0;
    }

    /// <summary>
    /// <paramref name="text"/> streamed out with every whole-word <c>$internalField</c> replaced by
    /// <paramref name="replacement"/>, the copies going straight to the file rather than growing a
    /// second image of text whose templates run to megabytes.
    /// </summary>
    private static void WriteSubstituted(Stream output, ReadOnlySpan<byte> text, byte[] replacement)
    {
        int copied = 0;
        for (int i = 0; i < text.Length;)
        {
            int length = ReferenceAt(text, i);
            if (length == 0)
            {
                i++;
                continue;
            }

            output.Write(text[copied..i]);
            output.Write(replacement);
            i += length;
            copied = i;
        }

        output.Write(text[copied..]);
    }

    // The dictionary body's own tokens are ASCII: names, digits and numeric suffixes.
    private static bool IsSpace(byte c) => c is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n' or (byte)'\f' or (byte)'\v';
    private static bool IsIdentifierChar(byte c) => c is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z') or (byte)'_';
    private static bool IsWordStart(byte c) => c is (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z') or (byte)'_' or (byte)'$' or (byte)'#';

    private static int WordEnd(byte[] b, int i)
    {
        // Word characters include '<', '>' and ':', so "List<vector>" is one word and matches the
        // kind pattern in a single read.
        while (i < b.Length && (IsIdentifierChar(b[i]) || b[i] is (byte)'$' or (byte)'.' or (byte)'#' or (byte)':' or (byte)'<' or (byte)'>'))
        {
            i++;
        }

        return i;
    }

    private static int SkipSpace(byte[] b, int i)
    {
        while (i < b.Length && IsSpace(b[i]))
        {
            i++;
        }

        return i;
    }

    private static int SkipSpaceAndComments(byte[] b, int i)
    {
        while (i < b.Length)
        {
            if (IsSpace(b[i]))
            {
                i++;
            }
            else if (b[i] == '/' && i + 1 < b.Length && b[i + 1] == '/')
            {
                i = SkipLine(b, i);
            }
            else if (b[i] == '/' && i + 1 < b.Length && b[i + 1] == '*')
            {
                i = SkipBlockComment(b, i);
            }
            else
            {
                break;
            }
        }

        return i;
    }

    private static int SkipLine(byte[] b, int i)
    {
        int n = Array.IndexOf(b, (byte)'\n', i);
        // A line comment with no newline runs to the end of the file.
        return n < 0 ? b.Length : n + 1;
    }

    private static int SkipBlockComment(byte[] b, int i)
    {
        int close = b.AsSpan(i + 2).IndexOf("*/"u8);
        // An unclosed block comment swallows the rest of the file, so the search ends with "no
        // internalField entry".
        return close < 0 ? b.Length : i + 2 + close + 2;
    }

    /// <summary>
    /// A quoted string, escapes unread: nothing past the field's header can be a quoted name a
    /// solver dictionary keyword could shadow, and the parser never reads past internalField with
    /// this function.
    /// </summary>
    private static int SkipString(byte[] b, int i)
    {
        for (int n = i + 1; n < b.Length; n++)
        {
            if (b[n] == '\\')
            {
                n++;
            }
            else if (b[n] == '"')
            {
                return n + 1;
            }
        }

        // An unclosed string likewise consumes the rest of the file.
        return b.Length;
    }

    private static readonly byte[] Reference = "$internalField"u8.ToArray();

    /// <summary><c>${internalField}</c> names the same place; left out, it passes through as "unknown" and the solver stops at the boundary.</summary>
    private static readonly byte[] BracedReference = "${internalField}"u8.ToArray();

    /// <summary>The decoded values, their kind and the boundary rewrite — everything but the bytes, which Write streams.</summary>
    private sealed record Plan(
        byte[] Target, Parsed Destination, string Kind, long Count, double[] Values, SpliceResult Result);

    public sealed record SpliceResult(string Kind, long Count, bool TargetWasUniform, int InternalFieldReferences);

    private sealed class Parsed
    {
        public required byte[] Bytes { get; init; }

        /// <summary>True when the list's payload is binary scalars rather than ascii numbers.</summary>
        public bool Binary { get; set; }

        /// <summary>FoamFile's <c>class</c>, when it declared one — a missing one is indistinguishable from either kind of field, so it passes the check.</summary>
        public string? Class { get; set; }

        public int EntryStart { get; set; }
        public int EntryEnd { get; set; }

        /// <summary>The uniform value, when the entry is not a list the solver computes itself.</summary>
        public string? UniformValue { get; set; }

        public string? Kind { get; set; }
        public long Count { get; set; }
        public int PayloadStart { get; set; }
        public int PayloadEnd { get; set; }
        public bool Repeated { get; set; }
        /// <summary>
        /// A field is uniform exactly when its uniform text was captured. A list entry never sets
        /// it.
        /// </summary>
        public bool IsUniform => UniformValue != null;
        /// <summary>
        /// Any kind other than "vector" counts as one component per cell.
        /// </summary>
        public int Components => Kind == "vector" ? 3 : 1;

        /// <summary>arch's scalar entry; a header that names none keeps the solver's standard width.</summary>
        public int ScalarBytes { get; set; } = 8;
    }
}
