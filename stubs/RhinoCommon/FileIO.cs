// Stand-in for the host program (RhinoCommon, Rhino 8): STL import into a document, the one file
// format the plug-ins read through the host, and the STEP export of the selected Breps that the
// _-Export command makes. Not Rhino itself; see stubs/README.md.
using System.Globalization;
using System.Text;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    /// <summary>
    /// Reads STL files and writes STEP files in plain C#. Read loads the file's bytes, and Parse
    /// takes them as binary when the size equals 84 bytes plus 50 per triangle, or as ASCII
    /// otherwise. The mesh is then optionally welded and split, given normals, and added to the
    /// document. FileStp writes the selected Breps as numbered STEP entities in millimetres. Points
    /// and vertices are shared by coordinate, and edges by their pair of end points.
    /// </summary>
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

    /// <summary>
    /// STEP (AP214) export of the document's selected Breps, in millimetres, as _-Export writes it:
    /// one manifold solid per Brep, each polygon face a plane bounded by line edges.
    /// </summary>
    internal static class FileStp
    {
        public static bool Write(string path, RhinoDoc doc)
        {
            var breps = doc.Objects.Where(o => o.IsSelected && o.Geometry is Brep).Select(o => (Brep)o.Geometry).ToList();
            if (breps.Count == 0) return false;
            double mm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
            var data = new List<string>();
            int Add(string entity) { data.Add($"#{data.Count + 1}={entity};"); return data.Count; }
            string F(double v) => v.ToString("0.0#########", CultureInfo.InvariantCulture);
            var points = new Dictionary<Point3d, int>();
            var vertices = new Dictionary<Point3d, int>();
            int Point(Point3d p) => points.TryGetValue(p, out int id) ? id : points[p] = Add($"CARTESIAN_POINT('',({F(p.X * mm)},{F(p.Y * mm)},{F(p.Z * mm)}))");
            int Vertex(Point3d p) => vertices.TryGetValue(p, out int id) ? id : vertices[p] = Add($"VERTEX_POINT('',#{Point(p)})");
            int Direction(Vector3d d) { d.Unitize(); return Add($"DIRECTION('',({F(d.X)},{F(d.Y)},{F(d.Z)}))"); }
            var representation = new List<int> { Add($"AXIS2_PLACEMENT_3D('',#{Point(Point3d.Origin)},#{Direction(Vector3d.ZAxis)},#{Direction(Vector3d.XAxis)})") };
            foreach (var brep in breps)
            {
                var edges = new Dictionary<(Point3d, Point3d), int>();
                var faces = new List<int>();
                foreach (var loop in brep.loops)
                {
                    var oriented = new List<int>();
                    for (int i = 0; i + 1 < loop.Count; i++)
                    {
                        Point3d a = loop[i], b = loop[i + 1];
                        bool same = !edges.ContainsKey((b, a));
                        if (!edges.TryGetValue(same ? (a, b) : (b, a), out int edge))
                        {
                            int line = Add($"LINE('',#{Point(a)},#{Add($"VECTOR('',#{Direction(b - a)},{F(a.DistanceTo(b) * mm)})")})");
                            edge = edges[(a, b)] = Add($"EDGE_CURVE('',#{Vertex(a)},#{Vertex(b)},#{line},.T.)");
                        }
                        oriented.Add(Add($"ORIENTED_EDGE('',*,*,#{edge},{(same ? ".T." : ".F.")})"));
                    }
                    int bound = Add($"FACE_OUTER_BOUND('',#{Add($"EDGE_LOOP('',({string.Join(",", oriented.Select(o => "#" + o))}))")},.T.)");
                    var normal = Vector3d.CrossProduct(loop[1] - loop[0], loop[loop.Count - 2] - loop[0]);
                    for (int i = 1; i + 1 < loop.Count; i++) normal += Vector3d.CrossProduct(loop[i] - loop[0], loop[i + 1] - loop[0]);
                    int plane = Add($"PLANE('',#{Add($"AXIS2_PLACEMENT_3D('',#{Point(loop[0])},#{Direction(normal)},#{Direction(loop[1] - loop[0])})")})");
                    faces.Add(Add($"ADVANCED_FACE('',(#{bound}),#{plane},.T.)"));
                }
                representation.Add(Add($"MANIFOLD_SOLID_BREP('',#{Add($"CLOSED_SHELL('',({string.Join(",", faces.Select(f => "#" + f))}))")})"));
            }
            int length = Add("( LENGTH_UNIT() NAMED_UNIT(*) SI_UNIT(.MILLI.,.METRE.) )");
            int angle = Add("( NAMED_UNIT(*) PLANE_ANGLE_UNIT() SI_UNIT($,.RADIAN.) )");
            int solid = Add("( NAMED_UNIT(*) SI_UNIT($,.STERADIAN.) SOLID_ANGLE_UNIT() )");
            int accuracy = Add($"UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(0.001),#{length},'distance_accuracy_value','')");
            int context = Add($"( GEOMETRIC_REPRESENTATION_CONTEXT(3) GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#{accuracy})) GLOBAL_UNIT_ASSIGNED_CONTEXT((#{length},#{angle},#{solid})) REPRESENTATION_CONTEXT('','') )");
            int shape = Add($"ADVANCED_BREP_SHAPE_REPRESENTATION('',({string.Join(",", representation.Select(r => "#" + r))}),#{context})");
            int app = Add("APPLICATION_CONTEXT('automotive design')");
            Add($"APPLICATION_PROTOCOL_DEFINITION('international standard','automotive_design',2000,#{app})");
            int product = Add($"PRODUCT('rhino','rhino','',(#{Add($"PRODUCT_CONTEXT('',#{app},'mechanical')")}))");
            int definition = Add($"PRODUCT_DEFINITION('design','',#{Add($"PRODUCT_DEFINITION_FORMATION('','',#{product})")},#{Add($"PRODUCT_DEFINITION_CONTEXT('part definition',#{app},'design')")})");
            Add($"SHAPE_DEFINITION_REPRESENTATION(#{Add($"PRODUCT_DEFINITION_SHAPE('','',#{definition})")},#{shape})");
            File.WriteAllText(path, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('Rhino stand-in STEP export'),'2;1');\n" +
                $"FILE_NAME('{Path.GetFileName(path)}','',(''),(''),'','','');\nFILE_SCHEMA(('AUTOMOTIVE_DESIGN {{ 1 0 10303 214 1 1 1 1 }}'));\nENDSEC;\nDATA;\n" +
                string.Join("\n", data) + "\nENDSEC;\nEND-ISO-10303-21;\n");
            return true;
        }
    }
}
