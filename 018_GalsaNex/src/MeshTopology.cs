namespace GalsaNex;

/// <summary>
/// Undirected-edge incidence over an indexed triangle mesh, in compressed-sparse-row form.
/// For each edge: its two endpoints, and the owner faces that touch it.
/// </summary>
/// <remarks>
/// The <see cref="FaceEdge"/> row lets a caller walk all edges of a face, or restrict itself
/// to the faces that are still alive.
/// </remarks>
internal sealed class EdgeIncidence
{
    readonly long[] _keys;
    readonly int[]  _start;
    readonly int[]  _faces;
    readonly Dictionary<long, int> _index;

    /// <summary>Three edge indices per face, -1 for one that belongs to a removed cell.</summary>
    public readonly int[] FaceEdge;

    /// <summary>
    /// Faces must hold at least three valid indices. If alive is given, it must cover every face;
    /// dead faces take part in no edge.
    /// </summary>
    public EdgeIncidence(IReadOnlyList<int[]> faces, IReadOnlyList<bool> alive = null)
    {
        // The long key packs two ordered ints; it is hashed with a dedicated comparer.
        _index   = new Dictionary<long, int>(faces.Count * 2, EdgeKeyComparer.Instance);
        FaceEdge = new int[faces.Count * 3];
        var count = new List<int>();
        var keys  = new List<long>();

        for (int f = 0; f < faces.Count; f++)
        {
            if (alive != null && !alive[f])
            {
                FaceEdge[3 * f] = FaceEdge[3 * f + 1] = FaceEdge[3 * f + 2] = -1;
                continue;
            }
            var t = faces[f];
            for (int k = 0; k < 3; k++)
            {
                // The key ignores direction, so both windings of an edge share one edge index.
                long key = MeshTopologyUtil.EdgeKey(t[k], t[(k + 1) % 3]);
                if (!_index.TryGetValue(key, out int e))
                {
                    e = keys.Count;
                    _index[key] = e;
                    keys.Add(key);
                    count.Add(0);
                }
                // The per-edge counts become CSR row lengths below; FaceEdge records which row
                // each face side went to.
                count[e]++;
                FaceEdge[3 * f + k] = e;
            }
        }

        _keys  = keys.ToArray();
        _start = new int[_keys.Length + 1];
        // This is a prefix sum: edge e owns _faces[_start[e] .. _start[e+1]). For example, counts
        // 2,1,2 give starts 0,2,3,5.
        for (int e = 0; e < _keys.Length; e++) _start[e + 1] = _start[e] + count[e];

        _faces = new int[_start[_keys.Length]];
        var fill = new int[_keys.Length];
        // The second pass fills the rows in face order, so Face(e, 0) is always the lowest-index
        // face on that edge.
        for (int f = 0; f < faces.Count; f++)
            for (int k = 0; k < 3; k++)
            {
                int e = FaceEdge[3 * f + k];
                // A face that uses the same edge twice is listed twice in that edge's row.
                if (e >= 0) _faces[_start[e] + fill[e]++] = f;
            }
    }

    public int  Count                     => _keys.Length;
    public int  FaceCount(int e)          => _start[e + 1] - _start[e];
    public int  Face(int e, int k)        => _faces[_start[e] + k];
    /// <summary>
    /// The high 32 bits hold the smaller endpoint and the low 32 bits the larger, so U ≤ V.
    /// </summary>
    public (int U, int V) Ends(int e)     => ((int)(_keys[e] >> 32), (int)(_keys[e] & 0xFFFFFFFFL));

    public bool TryFind(int u, int v, out int e) => _index.TryGetValue(MeshTopologyUtil.EdgeKey(u, v), out e);
}

/// <summary>Disjoint-set forest with path compression and a deterministic root.</summary>
internal sealed class UnionFind
{
    readonly int[] _parent;

    public UnionFind(int n)
    {
        _parent = new int[n];
        for (int i = 0; i < n; i++) _parent[i] = i;
    }

    public int Find(int x)
    {
        while (_parent[x] != x)
        {
            // Path halving points each visited node at its grandparent, which shortens later finds
            // without recursion.
            _parent[x] = _parent[_parent[x]];
            x = _parent[x];
        }
        return x;
    }

    /// <summary>The smaller index always becomes the root, so the union is order-independent.</summary>
    public void Union(int a, int b)
    {
        a = Find(a);
        b = Find(b);
        if (a == b) return;
        // For example, Union(5, 2) and Union(2, 5) both leave 2 as the root.
        if (a < b) _parent[b] = a; else _parent[a] = b;
    }
}

/// <summary>
/// The two things every mesh-consistency pass otherwise answers with a dictionary-of-lists:
/// which faces meet on an edge, and which faces fan out at a vertex.
/// </summary>
internal static class MeshTopologyUtil
{
    /// <summary>One integer per undirected edge.</summary>
    public static long EdgeKey(int a, int b) =>
        a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;

    /// <summary>Three vertex indices in canonical order: the shared key for the same triangle in either winding.</summary>
    public static (int, int, int) SortedKey(int a, int b, int c)
    {
        // These three compare-swaps form a sorting network for three values; for example (7,2,5)
        // becomes (2,5,7).
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }

    /// <summary>+1 when the face walks <paramref name="u"/> → <paramref name="v"/>, -1 the reverse, 0 if it has neither.</summary>
    public static int Direction(int[] f, int u, int v)
    {
        for (int k = 0; k < 3; k++)
        {
            // Only the three directed sides are checked, so a face that contains just one of u and
            // v returns 0.
            int a = f[k], b = f[(k + 1) % 3];
            if (a == u && b == v) return 1;
            if (a == v && b == u) return -1;
        }
        return 0;
    }

    /// <summary>Height of a triangle over its longest side — a direction-free measure of how sliver it is.</summary>
    public static double Height(Vec3 a, Vec3 b, Vec3 c)
    {
        // Zero first, so a collapsed triangle never divides by zero.
        double longest = Math.Max((b - a).Length, Math.Max((c - b).Length, (a - c).Length));
        // The cross-product length is twice the area, and dividing it by the longest side gives
        // the height on that side. For example, corners (0,0,0), (2,0,0) and (1,1,0) give 4/2 = 2.
        return longest > 0 ? Vec3.Cross(b - a, c - a).Length / longest : 0d;
    }

    public static Vec3 P(double[] v) => new(v[0], v[1], v[2]);

    /// <summary>
    /// Welds vertices whose coordinates are identical — at zero tolerance.
    /// </summary>
    public static int[] ExactWeld(IReadOnlyList<double[]> vertices, out List<Vec3> positions)
    {
        var weld = new int[vertices.Count];
        positions = new List<Vec3>(vertices.Count);
        // Keys are raw doubles, so NaN coordinates never match one another and each one stays its
        // own vertex.
        var index = new Dictionary<(double, double, double), int>(vertices.Count);
        for (int i = 0; i < vertices.Count; i++)
        {
            var v = vertices[i];
            // v + 0.0 folds -0.0 into +0.0, so both land on the same key.
            (double, double, double) key = (v[0] + 0d, v[1] + 0d, v[2] + 0d);
            if (!index.TryGetValue(key, out int w))
            {
                w = positions.Count;
                index[key] = w;
                // The first vertex seen for a key keeps its original coordinates as the welded
                // position.
                positions.Add(new Vec3(v[0], v[1], v[2]));
            }
            weld[i] = w;
        }
        return weld;
    }

    /// <summary>
    /// Vertices whose 1-ring of faces does not form one connected fan.
    /// </summary>
    public static List<int> NonManifoldVertices(IReadOnlyList<int[]> faces, int vertexCount)
    {
        // CSR: the faces around each vertex.
        var start = new int[vertexCount + 1];
        foreach (var t in faces)
            for (int k = 0; k < 3; k++) start[t[k] + 1]++;
        for (int v = 0; v < vertexCount; v++) start[v + 1] += start[v];

        var faceAt = new int[start[vertexCount]];
        var fill   = new int[vertexCount];
        for (int f = 0; f < faces.Count; f++)
            for (int k = 0; k < 3; k++)
            {
                int v = faces[f][k];
                faceAt[start[v] + fill[v]++] = f;
            }

        var result = new List<int>();
        var ring   = new Dictionary<int, int>(); // opposite vertex → local index
        for (int v = 0; v < vertexCount; v++)
        {
            int n = start[v + 1] - start[v];
            // A vertex with zero or one face cannot have a split fan.
            if (n < 2) continue;

            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // The local union-find covers this vertex's faces only and is rebuilt for each vertex.
            int Find(int x)
            {
                while (parent[x] != x)
                {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            ring.Clear();
            for (int i = 0; i < n; i++)
            {
                var t = faces[faceAt[start[v] + i]];
                for (int k = 0; k < 3; k++)
                {
                    int opposite = t[k];
                    if (opposite == v) continue;
                    // Two faces around v that share another vertex share the edge from v to it, so
                    // they belong to one fan.
                    if (ring.TryGetValue(opposite, out int j))
                    {
                        int a = Find(j), b = Find(i);
                        // Linking each larger root under the smaller one keeps the component count
                        // independent of face order.
                        if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
                    }
                    else ring[opposite] = i;
                }
            }

            int components = 0;
            for (int i = 0; i < n; i++) if (Find(i) == i) components++;
            // Two or more separate fans meet only at v, so the surface is pinched there, as with
            // two cones touching at their tips.
            if (components > 1) result.Add(v);
        }
        return result;
    }
}

/// <summary>
/// Hashes packed edge keys with a SplitMix64 finaliser.
/// </summary>
internal sealed class EdgeKeyComparer : IEqualityComparer<long>
{
    public static readonly EdgeKeyComparer Instance = new();

    public bool Equals(long x, long y) => x == y;

    public int GetHashCode(long key)
    {
        unchecked
        {
            // This is the SplitMix64 finaliser. Packed keys differ mostly in the low bits of each
            // half, and the mix spreads those differences across all 64 bits.
            ulong h = (ulong)key + 0x9E3779B97F4A7C15UL;
            h ^= h >> 30; h *= 0xBF58476D1CE4E5B9UL;
            h ^= h >> 27; h *= 0x94D049BB133111EBUL;
            h ^= h >> 31;

            // The hash table reads the bottom bits only, so fold the top in.
            return unchecked((int)h ^ (int)(h >> 32));
        }
    }
}
