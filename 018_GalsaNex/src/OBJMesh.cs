/*
 * Holds a polygon mesh as vertex coordinate arrays and zero-based index faces, and writes it as
 * Wavefront OBJ text. Write emits every vertex as a "v" line, then every face as an "f" line
 * shifted to OBJ's one-based indices; the helpers format numbers through one shared stack buffer
 * with the invariant culture, so separators never depend on the machine locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaNex;

public class OBJMesh
{
    public List<double[]> Vertices { get; } = new();

    public List<int[]> Faces { get; } = new();

    public OBJMesh() { }

    /// <summary>
    /// Keeps the given lists themselves, so later changes the caller makes to them show up in this
    /// mesh.
    /// </summary>
    public OBJMesh(List<double[]> vertices, List<int[]> faces)
    {
        Vertices = vertices;
        Faces = faces;
    }

    /// <summary>
    /// The new lists hold the same array references as the source, so editing a vertex or face
    /// array in place affects both meshes; only adding or removing entries is independent.
    /// </summary>
    public OBJMesh(OBJMesh toCopy)
    {
        Vertices = new List<double[]>(toCopy.Vertices);
        Faces = new List<int[]>(toCopy.Faces);
    }

    public void Write(string filePath)
    {
        using var writer = new StreamWriter(filePath, false, Encoding.ASCII, 1 << 16);
        Span<char> buffer = stackalloc char[32];
        foreach (var v in Vertices)
        {
            writer.Write("v ");
            WriteDouble(writer, v[0], buffer);
            writer.Write(" ");
            WriteDouble(writer, v[1], buffer);
            writer.Write(" ");
            WriteDouble(writer, v[2], buffer);
            writer.WriteLine();
        }

        foreach (var f in Faces)
        {
            // Only triangles and quads are written; a face of any other length throws, leaving the
            // file holding the lines already written.
            if (f.Length == 4)
            {
                writer.Write("f ");
                WriteInt(writer, f[0] + 1, buffer);
                writer.Write(" ");
                WriteInt(writer, f[1] + 1, buffer);
                writer.Write(" ");
                WriteInt(writer, f[2] + 1, buffer);
                writer.Write(" ");
                WriteInt(writer, f[3] + 1, buffer);
                writer.WriteLine();
            }
            else if (f.Length == 3)
            {
                writer.Write("f ");
                WriteInt(writer, f[0] + 1, buffer);
                writer.Write(" ");
                WriteInt(writer, f[1] + 1, buffer);
                writer.Write(" ");
                WriteInt(writer, f[2] + 1, buffer);
                writer.WriteLine();
            }
            else
            {
                throw new Exception("Face with more than 4 vertices found. Not implemented yet.");
            }
        }
    }

    private static void WriteDouble(StreamWriter writer, double value, Span<char> buffer)
    {
        // Formats into the reused buffer to avoid allocating a string per number, falling back to
        // an allocated string if the text does not fit.
        if (value.TryFormat(buffer, out var written, default, CultureInfo.InvariantCulture))
        {
            writer.Write(buffer[..written]);
            return;
        }

        writer.Write(value.ToString(CultureInfo.InvariantCulture));
    }

    private static void WriteInt(StreamWriter writer, int value, Span<char> buffer)
    {
        if (value.TryFormat(buffer, out var written, default, CultureInfo.InvariantCulture))
        {
            writer.Write(buffer[..written]);
            return;
        }

        writer.Write(value.ToString(CultureInfo.InvariantCulture));
    }
}
