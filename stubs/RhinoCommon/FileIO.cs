// Stand-in for the host program (RhinoCommon, Rhino 8): STL import into a document, the one file
// format the plug-ins read through the host. Not Rhino itself; see stubs/README.md.
using System.Globalization;
using System.Text;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class FileStlReadOptions
    {
        public UnitSystem STLModelUnits { get; set; } = UnitSystem.Meters;
        public bool SplitDisjointMeshes { get; set; }
        public bool WeldMeshes { get; set; } = true;
    }

    public static class FileStl
    {
        /// <summary>Reads an ASCII or binary STL into the document as meshes (one per disjoint
        /// piece when asked). Coordinates are taken as they are written; units are the caller's.</summary>
        public static bool Read(string filename, RhinoDoc doc, FileStlReadOptions options)
        {
            if (doc == null || !File.Exists(filename)) return false;
            Mesh mesh;
            try { mesh = Parse(File.ReadAllBytes(filename)); }
            catch (FormatException) { return false; }
            catch (EndOfStreamException) { return false; }
            if (mesh == null || mesh.Faces.Count == 0) return false;
            if (options?.WeldMeshes ?? true) mesh.Vertices.CombineIdentical(true, true);
            mesh.Normals.ComputeNormals();
            var pieces = options != null && options.SplitDisjointMeshes ? mesh.SplitDisjointPieces() : new[] { mesh };
            foreach (var p in pieces) { p.Normals.ComputeNormals(); doc.Objects.AddMesh(p); }
            return true;
        }

        static Mesh Parse(byte[] data)
        {
            // Binary: 80-byte header, triangle count, 50 bytes per triangle. ASCII starts with "solid"
            // and holds "facet"; a binary file whose size fits its count is taken as binary.
            if (data.Length >= 84)
            {
                uint count = BitConverter.ToUInt32(data, 80);
                if (84 + 50L * count == data.Length) return ParseBinary(data, count);
            }
            return ParseAscii(Encoding.ASCII.GetString(data));
        }

        static Mesh ParseBinary(byte[] data, uint count)
        {
            var m = new Mesh();
            using var r = new BinaryReader(new MemoryStream(data, 84, data.Length - 84));
            for (uint i = 0; i < count; i++)
            {
                r.ReadBytes(12); // facet normal: recomputed from the vertices
                int a = m.Vertices.Add(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                int b = m.Vertices.Add(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                int c = m.Vertices.Add(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                r.ReadUInt16();
                m.Faces.AddFace(a, b, c);
            }
            return m;
        }

        static Mesh ParseAscii(string text)
        {
            var m = new Mesh();
            var corners = new List<int>();
            foreach (var raw in text.Split('\n'))
            {
                var t = raw.Trim();
                if (t.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
                {
                    var p = t.Substring(6).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 3) throw new FormatException("An STL vertex needs three coordinates.");
                    corners.Add(m.Vertices.Add(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture)));
                }
                else if (t.StartsWith("endloop", StringComparison.OrdinalIgnoreCase))
                {
                    if (corners.Count == 3) m.Faces.AddFace(corners[0], corners[1], corners[2]);
                    else if (corners.Count == 4) m.Faces.AddFace(corners[0], corners[1], corners[2], corners[3]);
                    corners.Clear();
                }
            }
            return m;
        }
    }
}
