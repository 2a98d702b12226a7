/*
 * Builds a topology and geometry report for an STL mesh from vertices welded only where
 * coordinates match exactly. Analyze welds the vertices and keeps every face whose corners stay
 * distinct. It then sums area and signed volume over those faces and classifies each undirected
 * edge by how many faces share it. Last, it groups faces into shells with a union-find over shared
 * edges. The counts and flagged geometry land in the private-set properties and lists, and Summary
 * and the Is* flags read them afterwards.
 */
using System.Globalization;

namespace GalsaNex;

/// <summary>
/// Topology and geometry report for an <see cref="STLMesh"/>: how many shells, which edges
/// break the surface, how far it is from being closed, how large it is.
/// </summary>
/// <remarks>
/// Everything here works on exactly-matching coordinates.
/// </remarks>
public sealed class MeshCheck
{
    public int    Vertices           { get; private set; }
    public int    Faces              { get; private set; }
    public int    Edges              { get; private set; }
    public int    BoundaryEdges      { get; private set; }
    public int    NonManifoldEdges   { get; private set; }
    public int    InconsistentEdges  { get; private set; }
    public int    NonManifoldVertices { get; private set; }
    public int    Shells             { get; private set; }
    public int    ClosedShells       { get; private set; }
    public int    DegenerateFaces    { get; private set; }
    public int    DuplicateFaces     { get; private set; }
    public double Area               { get; private set; }
    public double Volume             { get; private set; }
    public Aabb   Bounds             { get; private set; }

    /// <summary>V − E + F.</summary>
    public int EulerCharacteristic => Vertices - Edges + Faces;

    /// <summary>
    /// Faces &gt; 0 is needed because an empty report also has zero boundary and non-manifold
    /// edges.
    /// </summary>
    public bool IsClosed    => Faces > 0 && BoundaryEdges == 0 && NonManifoldEdges == 0;
    public bool IsManifold  => NonManifoldEdges == 0 && NonManifoldVertices == 0;
    public bool IsWatertight => IsClosed && IsManifold && InconsistentEdges == 0;

    public IReadOnlyList<(Vec3 A, Vec3 B)> BoundaryEdgeSegments   => _boundary;
    public IReadOnlyList<(Vec3 A, Vec3 B)> NonManifoldEdgeSegments => _nonManifold;
    public IReadOnlyList<Vec3> NonManifoldVertexPoints             => _nonManifoldVertices;
    public IReadOnlyList<int> DegenerateFaceIndices                => _degenerate;
    public IReadOnlyList<int> DuplicateFaceIndices                 => _duplicate;

    /// <summary>
    /// These lists are filled only by Analyze and are exposed read-only through the properties
    /// above.
    /// </summary>
    readonly List<(Vec3, Vec3)> _boundary        = new();
    readonly List<(Vec3, Vec3)> _nonManifold     = new();
    readonly List<Vec3>        _nonManifoldVertices = new();
    readonly List<int>         _degenerate       = new();
    readonly List<int>         _duplicate        = new();

    /// <summary>Counts only — no analysis.</summary>
    public string Summary()
    {
        // This also covers a mesh whose every face collapsed in the weld, because Faces counts
        // only the faces that were kept.
        if (Faces == 0) return "empty mesh";

        string state = IsWatertight ? "watertight" : IsClosed ? "closed" : "open";
        var parts = new List<string> { $"{Faces} faces", $"{Shells} shell(s) ({ClosedShells} closed)", state };
        if (BoundaryEdges     > 0) parts.Add($"{BoundaryEdges} open edge(s)");
        if (NonManifoldEdges  > 0) parts.Add($"{NonManifoldEdges} non-manifold edge(s)");
        if (NonManifoldVertices > 0) parts.Add($"{NonManifoldVertices} non-manifold vertex(es)");
        if (InconsistentEdges > 0) parts.Add($"{InconsistentEdges} flipped-neighbour edge(s)");
        if (DegenerateFaces   > 0) parts.Add($"{DegenerateFaces} degenerate face(s)");
        if (DuplicateFaces    > 0) parts.Add($"{DuplicateFaces} duplicate face(s)");
        // Signed volume is printed only for closed meshes, because on an open surface the sum
        // depends on where the origin lies.
        if (IsClosed) parts.Add($"volume {Volume.ToString("0.###", CultureInfo.InvariantCulture)}");
        return string.Join(", ", parts);
    }

    /// <param name="sliverHeight">Faces thinner than this count as degenerate. Negative asks <see cref="MeshRepairOptions.AutoSliverHeight"/>.</param>
    public static MeshCheck Analyze(STLMesh mesh, double sliverHeight = -1)
    {
        var r = new MeshCheck();
        if (mesh == null || mesh.Faces.Count == 0)
        {
            // An empty or null mesh gets a zero-size box at the origin rather than a null Bounds.
            r.Bounds = new Aabb(new Vec3(0, 0, 0), new Vec3(0, 0, 0));
            return r;
        }

        r.Bounds = Aabb.FromMesh(mesh);
        // Bounds must be set first, because the automatic sliver height is derived from the mesh
        // extent.
        if (sliverHeight < 0) sliverHeight = MeshRepairOptions.AutoSliverHeight(0.001, r.Bounds);

        // weld maps each original vertex index to a welded id, and positions holds one coordinate
        // per id.
        var weld = MeshTopologyUtil.ExactWeld(mesh.Vertices, out var positions);

        // Faces whose corners collapse onto one welded vertex are dropped; slivers are flagged
        // but stay part of the surface.
        var faces  = new List<int[]>(mesh.Faces.Count);
        var shared = new HashSet<(int, int, int)>();
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            var t = mesh.Faces[i];
            if (t == null || t.Length < 3) continue;
            int a = weld[t[0]], b = weld[t[1]], c = weld[t[2]];
            if (a == b || b == c || a == c)
            {
                r.DegenerateFaces++;
                r._degenerate.Add(i);
                continue;
            }
            // The test uses <=, so a collinear face with zero height counts as degenerate even
            // when sliverHeight is 0.
            if (MeshTopologyUtil.Height(positions[a], positions[b], positions[c]) <= sliverHeight)
            {
                r.DegenerateFaces++;
                r._degenerate.Add(i);
            }
            // The first copy of a triangle is not flagged, but every later copy with the same
            // corners in any winding is. All copies stay in faces, so their shared edges reach
            // three or more faces and count as non-manifold.
            if (!shared.Add(MeshTopologyUtil.SortedKey(a, b, c)))
            {
                r.DuplicateFaces++;
                r._duplicate.Add(i);
            }
            faces.Add(new[] { a, b, c });
        }
        r.Faces = faces.Count;
        if (r.Faces == 0) return r;

        // —— vertices, volume & area ——
        var used = new HashSet<int>();
        foreach (var f in faces)
        {
            used.Add(f[0]); used.Add(f[1]); used.Add(f[2]);
            var p = positions[f[0]]; var q = positions[f[1]]; var s = positions[f[2]];
            r.Area   += 0.5 * Vec3.Cross(q - p, s - p).Length;
            // Divergence theorem: the signed tetra from the origin.
            r.Volume += Vec3.Dot(p, Vec3.Cross(q, s)) / 6.0;
        }
        // Only welded vertices referenced by kept faces are counted, so stray or collapsed-only
        // points are left out.
        r.Vertices = used.Count;

        // —— edges ——
        var inc = new EdgeIncidence(faces);
        r.Edges = inc.Count;
        for (int e = 0; e < inc.Count; e++)
        {
            int n = inc.FaceCount(e);
            (int u, int v) = inc.Ends(e);

            if (n == 1)
            {
                r.BoundaryEdges++;
                r._boundary.Add((positions[u], positions[v]));
            }
            else if (n > 2)
            {
                r.NonManifoldEdges++;
                r._nonManifold.Add((positions[u], positions[v]));
            }
            else
            {
                int f0 = inc.Face(e, 0), f1 = inc.Face(e, 1);
                // Two correctly wound neighbours walk a shared edge in opposite directions.
                // Getting +1 from both faces, or -1 from both, means one of them is flipped.
                if (MeshTopologyUtil.Direction(faces[f0], u, v) == MeshTopologyUtil.Direction(faces[f1], u, v))
                    r.InconsistentEdges++;
            }
        }

        foreach (int v in MeshTopologyUtil.NonManifoldVertices(faces, positions.Count))
        {
            r.NonManifoldVertices++;
            r._nonManifoldVertices.Add(positions[v]);
        }

        // —— shells: faces joined across shared edges ——
        var uf = new UnionFind(faces.Count);
        // Each face on an edge is linked to that edge's first face, so non-manifold edges also
        // merge the shells they touch.
        for (int e = 0; e < inc.Count; e++)
            for (int k = 1; k < inc.FaceCount(e); k++)
                uf.Union(inc.Face(e, 0), inc.Face(e, k));

        var open = new HashSet<int>();
        for (int e = 0; e < inc.Count; e++)
            if (inc.FaceCount(e) == 1) open.Add(uf.Find(inc.Face(e, 0)));

        var roots = new HashSet<int>();
        for (int i = 0; i < faces.Count; i++) roots.Add(uf.Find(i));
        r.Shells = roots.Count;
        foreach (int root in roots) if (!open.Contains(root)) r.ClosedShells++;

        return r;
    }
}
