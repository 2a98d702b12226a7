/*
 * Produces one HTML string that carries a 3D viewer for every layer of a share pack. BuildPayload
 * flattens meshes, points and values into one aligned binary block through Blob. It gathers
 * everything else into a metadata dictionary whose offsets point into that block. Write then
 * optionally gzips the block, records how to decode it, and splices CSS, script, title, metadata
 * and base64 data into the embedded HTML template. Unlike the glTF export, positions keep z up and
 * are only shifted, not rotated.
 */
using System.Net;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.IO.Compression;

namespace GalsaNex.Share;

/// <summary>
/// Writes a self-contained 3D viewer as a single .html file: viewer.html/.css/.js are embedded
/// resources, and the model payload is embedded as JSON plus a base64 binary block (optionally
/// gzip-compressed) holding every float/uint array as a little-endian typed array.
/// </summary>
public static class HtmlViewerWriter
{
    public const string ResourcePrefix = "GalsaNex.Resources.Share.";

    public static string Write(SharePack pack, HtmlViewerOptions options = null)
    {
        options ??= new HtmlViewerOptions();
        // Validation runs before any payload is built, so an invalid pack fails before any output
        // is produced.
        pack.Validate();

        var (meta, bin) = BuildPayload(pack);
        // The test is strictly greater than: with the 65536-byte default, a block of exactly 65536
        // bytes stays raw and one of 65537 is compressed.
        bool gz = !options.NeverCompress && bin.Length > options.CompressAboveBytes;
        byte[] data = bin;
        if (gz)
        {
            using var ms = new MemoryStream();
            // Disposing the gzip stream before ToArray flushes its final block, and leaveOpen
            // keeps ms readable afterwards.
            using (var z = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(bin);
            data = ms.ToArray();
        }
        meta["encoding"] = gz ? "gzip" : "raw";
        // binaryLength is always the uncompressed size, not the length of the embedded data.
        meta["binaryLength"] = bin.Length;
        string metaJson = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = false });

        // CSS and script are spliced in before the other markers are replaced, so any later marker
        // that appears inside them is substituted too. Only the title is HTML-encoded, and the
        // base64 text is broken into lines.
        return Template("viewer.html")
            .Replace("/*@E3D_CSS@*/", Template("viewer.css"))
            .Replace("/*@E3D_JS@*/", Template("viewer.js"))
            .Replace("@E3D_TITLE@", WebUtility.HtmlEncode(pack.Title ?? "GalreDor results"))
            .Replace("@E3D_META@", metaJson)
            .Replace("@E3D_BIN@", Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks));
    }

    public static string Template(string name)
    {
        var asm = typeof(HtmlViewerWriter).Assembly;
        // The resource name is the prefix plus the file name; a missing resource throws instead of
        // yielding an empty template.
        using var s = asm.GetManifestResourceStream(ResourcePrefix + name)
            ?? throw new InvalidOperationException(
                $"Viewer template '{ResourcePrefix + name}' is not embedded in {asm.GetName().Name}.");
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    // ---------------------------------------------------------------------- payload

    internal static (Dictionary<string, object> Meta, byte[] Binary) BuildPayload(SharePack pack)
    {
        // The origin comes from the result bounds, as in the glTF export, while bb covers what
        // BoundsOf returns and is only reported as "bounds".
        var b = ShareGeometry.ResultBounds(pack);
        var bb = ShareGeometry.BoundsOf(pack);
        double ox = b.IsEmpty ? 0 : Math.Round((b.MinX + b.MaxX) / 2);
        double oy = b.IsEmpty ? 0 : Math.Round((b.MinY + b.MaxY) / 2);
        var blob = new Blob();

        // Context meshes without triangles are skipped. Vertex and index arrays already stored,
        // compared by reference, are reused rather than written again.
        var context = pack.Context.Where(m => m.TriangleCount > 0).Select(m => new
        {
            name = m.Name ?? "",
            vOff = blob.Positions(m.Vertices, ox, oy),
            vCount = m.VertexCount,
            tOff = blob.SharedUints(m.Triangles),
            tCount = m.TriangleCount,
        }).ToList();

        var layers = new List<object>();
        foreach (var layer in pack.Layers)
        {
            var legend = layer.EffectiveLegend;
            var vals = layer.Values.Select(v => (float)v).ToArray();
            var m = new Dictionary<string, object>
            {
                ["name"] = layer.Name ?? "", ["group"] = layer.Group ?? "", ["units"] = layer.Units ?? "",
                ["description"] = layer.Description ?? "", ["location"] = layer.Location.ToString().ToLowerInvariant(),
                ["valOff"] = blob.Floats(vals), ["valCount"] = vals.Length,
                ["legend"] = LegendJson(legend),
                ["kpi"] = pack.Kpis.FindIndex(k => k.LayerName == layer.Name && (k.LayerGroup ?? "") == (layer.Group ?? "")),
            };
            // Point layers store positions and a point size; every other location stores the layer
            // mesh's vertices and triangles.
            if (layer.Location == ShareValueLocation.Points)
            {
                m["pOff"] = blob.Positions(layer.Points, ox, oy);
                m["pCount"] = layer.PointCount;
                m["pointSize"] = layer.EffectivePointSize;
            }
            else
            {
                m["vOff"] = blob.Positions(layer.Mesh!.Vertices, ox, oy);
                m["vCount"] = layer.Mesh.VertexCount;
                m["tOff"] = blob.SharedUints(layer.Mesh.Triangles);
                m["tCount"] = layer.Mesh.TriangleCount;
            }
            layers.Add(m);
        }

        // When the pack has no wind rose, this field serialises as null.
        var rose = pack.WindRose == null ? null : (object)new
        {
            title = pack.WindRose.Title, source = pack.WindRose.Source,
            directions = pack.WindRose.Directions, frequencies = pack.WindRose.Frequencies,
            speedBinEdges = pack.WindRose.SpeedBinEdges, histogram = pack.WindRose.Histogram,
            calmFraction = pack.WindRose.CalmFraction,
        };
        var meta = new Dictionary<string, object>
        {
            ["format"] = "galredor-share/1",
            ["title"] = pack.Title ?? "",
            ["citation"] = pack.Metadata.CitationLine,
            ["meta"] = pack.Metadata.Rows().Select(kv => new[] { kv.Key, kv.Value }).ToList(),
            ["site"] = pack.Site == null ? null : new { pack.Site.Latitude, pack.Site.Longitude, EarthRadius = 6371008.8 },
            ["origin"] = new[] { ox, oy },
            ["frame"] = Frame(b, ox, oy),
            ["bounds"] = Frame(bb, ox, oy),
            ["context"] = context,
            ["layers"] = layers,
            ["kpis"] = pack.Kpis.Select(k => new { k.Title, k.LayerName, group = k.LayerGroup ?? "", k.Columns, k.Rows, k.RowColors }).ToList(),
            ["windRose"] = rose,
            ["report"] = pack.ReportMarkdown, ["groups"] = pack.Groups,
            ["pairs"] = pack.ComparableGroups().Select(p => new[] { p.Base, p.Variant }).ToList(),
            ["generator"] = "GalreDor Share Pack " + GalreDorHeader.Version,
        };
        return (meta, blob.ToArray());
    }

    private static object LegendJson(ShareLegend l) => new
    {
        kind = l.Kind == ShareLegendKind.Categorical ? "categorical" : "continuous",
        title = l.Title ?? "", units = l.Units ?? "", min = l.Min, max = l.Max,
        stops = l.Stops.Select(s => s.Hex).ToArray(),
        classes = l.Classes.Select(c => new { c.Value, c.Label, color = c.Color.Hex, desc = c.Description ?? "" }).ToArray(),
    };

    /// <summary>Model metres -> viewer metres: x/y re-zeroed by a round constant, z kept on sea level.</summary>
    private static object Frame(ShareBounds b, double ox, double oy) => b.IsEmpty ? null : new
    {
        minX = b.MinX - ox, minY = b.MinY - oy, minZ = b.MinZ,
        maxX = b.MaxX - ox, maxY = b.MaxY - oy, maxZ = b.MaxZ,
    };

    /// <summary>Accumulates the typed-array block. Every array starts 4-byte aligned.</summary>
    private sealed class Blob
    {
        /// <summary>
        /// The offsets returned by the methods below are byte positions in this stream.
        /// </summary>
        private readonly MemoryStream _ms = new();
        /// <summary>
        /// Entries are keyed by array identity, not contents, so an array passed twice is written
        /// once and both callers get the same offset.
        /// </summary>
        private readonly Dictionary<object, long> _shared = new(ReferenceEqualityComparer.Instance);

        public long Floats(float[] data)
        {
            // After 10 bytes, for example, two zeros are added and the array starts at 12.
            Align();
            long off = _ms.Position;
            var b = new byte[data.Length * 4];
            Buffer.BlockCopy(data, 0, b, 0, b.Length);
            _ms.Write(b, 0, b.Length);
            return off;
        }

        public long Uints(int[] data)
        {
            Align();
            long off = _ms.Position;
            var b = new byte[data.Length * 4];
            Buffer.BlockCopy(data, 0, b, 0, b.Length);
            _ms.Write(b, 0, b.Length);
            return off;
        }

        /// <summary>Model metres -> viewer metres, as float32: x,y are re-zeroed, z stays model z.</summary>
        public long Positions(double[] xyz, double ox, double oy)
        {
            // A previously stored array returns its first offset, even if a different ox or oy is
            // passed now.
            if (_shared.TryGetValue(xyz, out long o)) return o;
            var f = new float[xyz.Length];
            // A trailing partial triple is left at zero, because the loop stops when fewer than
            // three values remain.
            for (int i = 0; i + 2 < xyz.Length; i += 3)
            {
                f[i]     = (float)(xyz[i] - ox);
                f[i + 1] = (float)(xyz[i + 1] - oy);
                f[i + 2] = (float)xyz[i + 2];
            }
            o = Floats(f);
            _shared[xyz] = o;
            return o;
        }

        public long SharedUints(int[] data)
        {
            // Sharing happens only through this wrapper; Uints itself always appends a fresh copy.
            if (_shared.TryGetValue(data, out long o)) return o;
            o = Uints(data);
            _shared[data] = o;
            return o;
        }

        private void Align()
        {
            while (_ms.Position % 4 != 0) _ms.WriteByte(0);
        }

        public byte[] ToArray() => _ms.ToArray();
    }
}
