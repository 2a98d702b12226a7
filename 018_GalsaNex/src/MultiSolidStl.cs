using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>
/// The same text STL with several SOLIDS in it rather than one, so each named part stays its own
/// surface instead of all of them fused into one shell. Writes straight to the file, a face at a time:
/// only the text is ever held, not a list of triangles. sHM reads the solids as surface groups, which
/// is what <c>castellatedMeshControls</c> points at.
/// </summary>
public static class MultiSolidStl
{
    public static void Write(string filePath, IEnumerable<(string Name, STLMesh Mesh)> solids)
    {
        var ci = CultureInfo.InvariantCulture;
        using var writer = new StreamWriter(filePath, append: false, Encoding.ASCII, bufferSize: 65536);

        foreach (var (name, mesh) in solids)
        {
            // Each name is checked before it is written, because it becomes the surface group name
            // in the solid and endsolid lines.
            Util.ValidateIdentifier(name);
            writer.WriteLine("solid " + name);

            foreach (var f in mesh.Faces)
            {
                var a = mesh.Vertices[f[0]];
                var b = mesh.Vertices[f[1]];
                var c = mesh.Vertices[f[2]];
                var n = Normal(a, b, c);

                // Invariant culture keeps a decimal point whatever the machine locale; G9 holds
                // enough digits that the coordinates round-trip near float precision.
                writer.WriteLine(string.Format(ci, "  facet normal {0:G9} {1:G9} {2:G9}", n.NX, n.NY, n.NZ));
                writer.WriteLine("    outer loop");
                WriteVertex(writer, a, ci);
                WriteVertex(writer, b, ci);
                WriteVertex(writer, c, ci);
                writer.WriteLine("    endloop");
                writer.WriteLine("  endfacet");
            }

            writer.WriteLine("endsolid " + name);
        }
    }

    private static void WriteVertex(StreamWriter w, double[] v, CultureInfo ci)
        => w.WriteLine(string.Format(ci, "      vertex {0:G9} {1:G9} {2:G9}", v[0], v[1], v[2]));

    /// <summary>
    /// Right-hand rule on the vertex order (b-a) × (c-a), so the normal follows the face winding.
    /// </summary>
    private static (double NX, double NY, double NZ) Normal(double[] a, double[] b, double[] c)
    {
        double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2];
        double vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A degenerate face with zero area gets +Z rather than a division by zero giving NaN in
        // the file.
        return len < 1e-30 ? (0.0, 0.0, 1.0) : (nx / len, ny / len, nz / len);
    }
}
