/*
 * Serialises a share pack's non-empty context meshes and, optionally, one result layer into a
 * single binary glTF byte array. Write first streams every vertex, colour and index array into one
 * 4-byte-aligned binary buffer. It does this through local helpers that record a buffer view and
 * queue a deferred accessor writer, and the positions in those lists become the glTF indices that
 * meshes and nodes refer to. The JSON chunk is written only after all geometry is buffered,
 * because it must state the final buffer length. Both chunks are then framed with the GLB header.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace GalsaNex.Share;

/// <summary>
/// Binary glTF 2.0 export.
/// Model coordinates are metres with z up (same as GalreDor scenes); glTF is metres with y up, so
/// vertices are mapped (x, y, z) -> (x, z, -y) after an origin shift. The shift keeps the numbers
/// small: at UTM scale they would otherwise exceed what single precision can represent cleanly.
/// </summary>
public static class GlbWriter
{
    /// <summary>
    /// These numeric codes are fixed by the glTF specification: two bufferView targets, one for
    /// vertex attributes and one for indices, and two accessor component types, 32-bit float and
    /// unsigned 32-bit integer.
    /// </summary>
    private const int ArrayBuffer = 34962;
    private const int ElementArrayBuffer = 34963;
    private const int Float = 5126;
    private const int UnsignedInt = 5125;

    /// <summary>Write a GLB with every context mesh and, if given, one result layer.</summary>
    public static byte[] Write(SharePack pack, ShareLayer layer)
    {
        // The origin is taken from the result bounds only, rounded to whole metres, and subtracted
        // from every vertex, context ones included. For example, MinX 500100.4 and MaxX 500300.8
        // average to 500200.6, which rounds to 500201. With empty bounds the shift is zero.
        var b = ShareGeometry.ResultBounds(pack);
        double ox = b.IsEmpty ? 0 : Math.Round((b.MinX + b.MaxX) / 2);
        double oy = b.IsEmpty ? 0 : Math.Round((b.MinY + b.MaxY) / 2);

        // This is the single growing binary chunk; the offsets recorded in bufferViews are byte
        // positions within it.
        var bin = new MemoryStream();
        var bufferViews = new List<(int offset, int length, int target)>();
        // Accessor JSON is queued as closures because it is emitted only after the binary is
        // complete. An accessor's index is its place in this list, so the order of Add calls fixes
        // what each mesh refers to.
        var accessors = new List<Action<Utf8JsonWriter>>();

        int AddView(byte[] data, int target)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            int offset = (int)bin.Length;
            bin.Write(data);
            bufferViews.Add((offset, data.Length, target));
            return bufferViews.Count - 1;
        }

        // Per-axis bounds are collected because glTF requires min and max on POSITION accessors;
        // the index modulo 3 picks x, y or z. The bounds start at the float extremes, so the first
        // vertex replaces them.
        int AddPositions(float[] xyz)
        {
            var min = new float[] { float.MaxValue, float.MaxValue, float.MaxValue };
            var max = new float[] { float.MinValue, float.MinValue, float.MinValue };
            for (int i = 0; i < xyz.Length; i++)
            {
                min[i % 3] = Math.Min(min[i % 3], xyz[i]);
                max[i % 3] = Math.Max(max[i % 3], xyz[i]);
            }
            int view = AddView(Floats(xyz), ArrayBuffer);
            // The count is in vertices, not floats: 18 floats give 6.
            int count = xyz.Length / 3;
            accessors.Add(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("bufferView", view);
                w.WriteNumber("componentType", Float);
                w.WriteNumber("count", count);
                w.WriteString("type", "VEC3");
                WriteFloats(w, "min", min);
                WriteFloats(w, "max", max);
                w.WriteEndObject();
            });
            return accessors.Count - 1;
        }

        // This uses the same layout as positions but writes no bounds, which glTF does not require
        // for COLOR_0.
        int AddColors(float[] rgb)
        {
            int view = AddView(Floats(rgb), ArrayBuffer);
            int count = rgb.Length / 3;
            accessors.Add(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("bufferView", view);
                w.WriteNumber("componentType", Float);
                w.WriteNumber("count", count);
                w.WriteString("type", "VEC3");
                w.WriteEndObject();
            });
            return accessors.Count - 1;
        }

        // The raw uint bits are copied into an element-array view. The minimum is written as 0
        // without scanning, and maxIndex is supplied by the caller as the highest vertex index the
        // triangles may use.
        int AddIndices(uint[] idx, uint maxIndex)
        {
            var bytes = new byte[idx.Length * 4];
            Buffer.BlockCopy(idx, 0, bytes, 0, bytes.Length);
            int view = AddView(bytes, ElementArrayBuffer);
            accessors.Add(w =>
            {
                w.WriteStartObject();
                w.WriteNumber("bufferView", view);
                w.WriteNumber("componentType", UnsignedInt);
                w.WriteNumber("count", idx.Length);
                w.WriteString("type", "SCALAR");
                w.WriteStartArray("min"); w.WriteNumberValue(0); w.WriteEndArray();
                w.WriteStartArray("max"); w.WriteNumberValue(maxIndex); w.WriteEndArray();
                w.WriteEndObject();
            });
            return accessors.Count - 1;
        }

        var meshJson = new List<Action<Utf8JsonWriter>>();   // one entry per glTF mesh
        var nodes = new List<(string name, int mesh)>();     // one scene node per mesh

        // Context geometry: one shared grey material.
        foreach (var m in pack.Context)
        {
            // A mesh with no triangles or no vertices produces no accessor, mesh or node, so it is
            // absent from the export.
            if (m.TriangleCount == 0 || m.VertexCount == 0) continue;

            var pos = new float[m.Vertices.Length];
            // Each vertex is shifted and rotated into glTF axes, and pos keeps the same
            // three-floats-per-vertex layout.
            for (int i = 0; i < m.VertexCount; i++) ToGltf(m.Vertices, i, ox, oy, pos);

            var tri = m.Triangles.Select(t => (uint)t).ToArray();
            int posAcc = AddPositions(pos);
            // The highest valid index is the vertex count minus one; for example, 4 vertices give
            // 3.
            int idxAcc = AddIndices(tri, (uint)(m.VertexCount - 1));
            string name = string.IsNullOrWhiteSpace(m.Name) ? "Context" : m.Name;
            // A colour accessor of -1 tells WriteMesh to omit COLOR_0, and material 0 is the grey
            // Context entry, the first in the materials array.
            meshJson.Add(w => WriteMesh(w, name, posAcc, -1, idxAcc, material: 0));
            // The node index equals the mesh index because both lists grow in step.
            nodes.Add((name, meshJson.Count - 1));
        }

        // Result layer: one vertex colour per corner, material "Result".
        if (layer != null)
        {
            var tris = ShareGeometry.Triangles(layer);
            if (tris.Count > 0)
            {
                // Corners are not shared: every triangle gets three private vertices, so each
                // corner keeps its own colour. Two triangles give 18 position floats, 18 colour
                // floats and indices 0 to 5, with maxIndex 5.
                var pos = new float[tris.Count * 9];
                var col = new float[tris.Count * 9];
                var idx = new uint[tris.Count * 3];
                for (int n = 0; n < tris.Count; n++)
                {
                    var t = tris[n];
                    Corner(pos, col, 9 * n, t.X0, t.Y0, t.Z0, t.C0, ox, oy);
                    Corner(pos, col, 9 * n + 3, t.X1, t.Y1, t.Z1, t.C1, ox, oy);
                    Corner(pos, col, 9 * n + 6, t.X2, t.Y2, t.Z2, t.C2, ox, oy);
                    idx[3 * n] = (uint)(3 * n); idx[3 * n + 1] = (uint)(3 * n + 1); idx[3 * n + 2] = (uint)(3 * n + 2);
                }
                int posAcc = AddPositions(pos);
                int colAcc = AddColors(col);
                int idxAcc = AddIndices(idx, (uint)(tris.Count * 3 - 1));
                // The group is prefixed when present; for example, group "Base" and name "PM10"
                // give "Base · PM10".
                string name = string.IsNullOrEmpty(layer.Group) ? layer.Name : layer.Group + " · " + layer.Name;
                // Material 1 is the unlit Result entry, whose base colour is white, so the vertex
                // colours show unchanged.
                meshJson.Add(w => WriteMesh(w, name, posAcc, colAcc, idxAcc, material: 1));
                nodes.Add((name, meshJson.Count - 1));
            }
        }

        while (bin.Length % 4 != 0) bin.WriteByte(0);
        byte[] binBytes = bin.ToArray();

        var json = new MemoryStream();
        using (var w = new Utf8JsonWriter(json))
        {
            w.WriteStartObject();
            w.WriteStartObject("asset");
            w.WriteString("version", "2.0");
            w.WriteString("generator", "GalreDor Share Pack " + GalreDorHeader.Version);
            // Custom data is stored in asset.extras; the origin and the frame string describe how
            // to map glTF positions back to model coordinates.
            w.WriteStartObject("extras");
            {
                w.WriteStartObject("galredor");
                w.WriteString("title", pack.Title ?? "");
                if (layer != null)
                {
                    w.WriteString("layer", layer.Name);
                    w.WriteString("group", layer.Group ?? "");
                    w.WriteString("units", layer.Units ?? "");
                }
                w.WriteString("citation", pack.Metadata.CitationLine);
                w.WriteString("frame", "model metres rotated to glTF Y-up: gltf = (x - originX, z, -(y - originY))");
                w.WriteStartArray("originModel");
                w.WriteNumberValue(ox); w.WriteNumberValue(oy); w.WriteNumberValue(0);
                w.WriteEndArray();
                if (pack.Site != null)
                {
                    w.WriteNumber("siteLatitude", pack.Site.Latitude);
                    w.WriteNumber("siteLongitude", pack.Site.Longitude);
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteEndObject();

            w.WriteStartArray("extensionsUsed");
            w.WriteStringValue("KHR_materials_unlit");
            w.WriteEndArray();

            // A single default scene lists nodes 0 to n-1; with no meshes, its node list is empty.
            w.WriteNumber("scene", 0);
            w.WriteStartArray("scenes");
            w.WriteStartObject();
            w.WriteString("name", pack.Title ?? "GalreDor");
            w.WriteStartArray("nodes");
            for (int i = 0; i < nodes.Count; i++) w.WriteNumberValue(i);
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndArray();

            // Without nodes there are also no accessors, views or binary data, so all of these
            // arrays are left out.
            if (nodes.Count > 0)
            {
                w.WriteStartArray("nodes");
                foreach (var n in nodes)
                {
                    w.WriteStartObject();
                    w.WriteString("name", n.name);
                    w.WriteNumber("mesh", n.mesh);
                    w.WriteEndObject();
                }
                w.WriteEndArray();

                w.WriteStartArray("meshes");
                foreach (var write in meshJson) write(w);
                w.WriteEndArray();

                // Order matters here: index 0 must be Context and index 1 Result, matching the
                // material numbers passed to WriteMesh.
                w.WriteStartArray("materials");
                w.WriteStartObject();
                w.WriteString("name", "Context");
                w.WriteStartObject("pbrMetallicRoughness");
                WriteFloats(w, "baseColorFactor", new[] { 0.55f, 0.56f, 0.58f, 1f });
                w.WriteNumber("metallicFactor", 0);
                w.WriteNumber("roughnessFactor", 0.9);
                w.WriteEndObject();
                w.WriteBoolean("doubleSided", true);
                w.WriteEndObject();
                w.WriteStartObject();
                w.WriteString("name", "Result");
                w.WriteStartObject("pbrMetallicRoughness");
                WriteFloats(w, "baseColorFactor", new[] { 1f, 1f, 1f, 1f });
                w.WriteNumber("metallicFactor", 0);
                w.WriteNumber("roughnessFactor", 1);
                w.WriteEndObject();
                w.WriteBoolean("doubleSided", true);
                // This extension is listed in extensionsUsed above, as glTF requires for any
                // extension a material uses.
                w.WriteStartObject("extensions");
                w.WriteStartObject("KHR_materials_unlit"); w.WriteEndObject();
                w.WriteEndObject();
                w.WriteEndObject();
                w.WriteEndArray();

                w.WriteStartArray("accessors");
                foreach (var write in accessors) write(w);
                w.WriteEndArray();
                w.WriteStartArray("bufferViews");
                foreach (var (bOffset, bLength, target) in bufferViews)
                {
                    w.WriteStartObject();
                    w.WriteNumber("buffer", 0);
                    w.WriteNumber("byteOffset", bOffset);
                    w.WriteNumber("byteLength", bLength);
                    w.WriteNumber("target", target);
                    w.WriteEndObject();
                }
                w.WriteEndArray();

                w.WriteStartArray("buffers");
                w.WriteStartObject();
                // Buffer 0 has no uri, which in a GLB means its data is the BIN chunk.
                w.WriteNumber("byteLength", binBytes.Length);
                w.WriteEndObject();
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }

        var jsonBytes = json.ToArray().ToList();
        while (jsonBytes.Count % 4 != 0) jsonBytes.Add((byte)' '); // space is valid JSON padding

        // An empty binary drops the BIN chunk entirely. The total is 12 header bytes plus 8 bytes
        // per chunk header plus the payloads; for example, 1000 JSON bytes and 400 binary bytes
        // give 12+8+1000+8+400 = 1428.
        bool hasBin = binBytes.Length > 0;
        int total = 12 + 8 + jsonBytes.Count + (hasBin ? 8 + binBytes.Length : 0);
        var glb = new MemoryStream(total);
        WriteU32(glb, 0x46546C67); // "glTF"
        // These are the GLB container version 2 and then the total file length.
        WriteU32(glb, 2);
        WriteU32(glb, (uint)total);
        // The JSON chunk header holds the padded length first, then the chunk type.
        WriteU32(glb, (uint)jsonBytes.Count);
        WriteU32(glb, 0x4E4F534A); // "JSON"
        glb.Write(jsonBytes.ToArray(), 0, jsonBytes.Count);
        if (hasBin)
        {
            WriteU32(glb, (uint)binBytes.Length);
            WriteU32(glb, 0x004E4942); // "BIN\0"
            glb.Write(binBytes, 0, binBytes.Length);
        }
        return glb.ToArray();
    }

    /// <summary>
    /// Writes one mesh with a single triangle-list primitive; a col below zero leaves out the
    /// colour attribute.
    /// </summary>
    private static void WriteMesh(Utf8JsonWriter w, string name, int pos, int col, int idx, int material)
    {
        w.WriteStartObject();
        w.WriteString("name", name);
        w.WriteStartArray("primitives");
        w.WriteStartObject();
        w.WriteStartObject("attributes");
        w.WriteNumber("POSITION", pos);
        if (col >= 0) w.WriteNumber("COLOR_0", col);
        w.WriteEndObject();
        w.WriteNumber("indices", idx);
        w.WriteNumber("material", material);
        w.WriteNumber("mode", 4); // TRIANGLES
        w.WriteEndObject();
        w.WriteEndArray();
        w.WriteEndObject();
    }

    // Model (x east, y north, z up) -> glTF (X right, Y up, Z towards viewer): (x, z, -y).
    private static void ToGltf(double[] v, int i, double ox, double oy, float[] dest)
    {
        // Example with origin (500201, 4100000): model vertex (500210, 4100050, 12) becomes (9,
        // 12, -50). The z value is not shifted.
        dest[3 * i] = (float)(v[3 * i] - ox);
        dest[3 * i + 1] = (float)v[3 * i + 2];
        dest[3 * i + 2] = (float)-(v[3 * i + 1] - oy);
    }

    /// <summary>
    /// Uses the same axis mapping as ToGltf, written at float offset o. It also writes the corner
    /// colour with each channel passed through ShareColor.ToLinear, since glTF treats COLOR_0 as
    /// linear.
    /// </summary>
    private static void Corner(float[] pos, float[] col, int o,
        double x, double y, double z, ShareColor c, double ox, double oy)
    {
        pos[o] = (float)(x - ox); pos[o + 1] = (float)z; pos[o + 2] = (float)-(y - oy);
        col[o] = (float)ShareColor.ToLinear(c.R);
        col[o + 1] = (float)ShareColor.ToLinear(c.G);
        col[o + 2] = (float)ShareColor.ToLinear(c.B);
    }

    /// <summary>
    /// Copies the raw float bits into bytes, four per value.
    /// </summary>
    private static byte[] Floats(float[] f)
    {
        var b = new byte[f.Length * 4];
        Buffer.BlockCopy(f, 0, b, 0, b.Length);
        return b;
    }

    private static void WriteFloats(Utf8JsonWriter w, string name, float[] values)
    {
        w.WriteStartArray(name);
        foreach (var v in values) w.WriteNumberValue(v);
        w.WriteEndArray();
    }

    private static void WriteU32(Stream s, uint v)
    {
        // GLB integers are little-endian, so the value is written in that order explicitly.
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        s.Write(b);
    }
}
