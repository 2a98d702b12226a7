namespace Radiance;
using Vec3 = GalsaNex.Vec3;

/// <summary>
/// Binary bounding-volume hierarchy over model triangles. Per-radiant-vector shadow rays ask one
/// question, is anything in the modelled world hit?, and a BVH answers it without walking
/// every triangle: the hierarchy subdivides *triangles*, so a ray descends only branches whose
/// boxes it actually crosses, and each query costs logarithmic time in the triangle count
/// instead of linear. The traversal is node-iterative with a fixed stack rather than recursive.
/// </summary>
public sealed class MeshBvh {
    /// <summary>
    /// Axis-aligned box around every vertex of the node's triangles; Count tells a leaf from an
    /// inner node, so Start means a different thing in each.
    /// </summary>
    private struct Node {
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        /// <summary>First triangle index in <see cref="MeshBvh._triOrder"/> for a leaf, left child otherwise.</summary>
        public int Start;
        /// <summary>Triangle count of a leaf; zero marks an inner node.</summary>
        public int Count;
        /// <summary>
        /// Index of the right child for inner nodes; leaves leave it zero and never read it.
        /// </summary>
        public int Right;
    }

    // Triangle vertices, nine floats per original triangle (v0 x,y,z, v1, v2), converted once to
    // float.
    private readonly float[] _verts;
    /// <summary>
    /// Permutation of triangle indices that the build reorders so each leaf owns one contiguous
    /// run.
    /// </summary>
    private readonly int[] _triOrder;
    private readonly Node[] _nodes;
    private readonly int _triCount;

    private const int LeafSize = 4;

    public int TriangleCount => _triCount;

    public MeshBvh(IReadOnlyList<Vec3> triangleVertices) {
        // Vertices past the last full multiple of three are ignored, e.g. 10 vertices give 3
        // triangles.
        _triCount = triangleVertices.Count / 3;
        _verts = new float[_triCount * 9];
        for (int i = 0; i < _triCount * 3; i++) {
            Vec3 p = triangleVertices[i];
            _verts[i * 3] = (float)p.X;
            _verts[i * 3 + 1] = (float)p.Y;
            _verts[i * 3 + 2] = (float)p.Z;
        }
        _triOrder = new int[_triCount];
        for (int i = 0; i < _triCount; i++)
            _triOrder[i] = i;
        // An empty mesh keeps no nodes; both queries check _triCount first, so _nodes[0] is never
        // read.
        if (_triCount == 0) {
            _nodes = Array.Empty<Node>();
            return;
        }
        // Centroid of every triangle, computed once: the build re-partitions _triOrder at every
        // node and re-reading the vertex array while rewriting it would cost more than the
        // algorithm itself at campus scale.
        var cx = new float[_triCount];
        var cy = new float[_triCount];
        var cz = new float[_triCount];
        for (int i = 0; i < _triCount; i++) {
            cx[i] = (_verts[i * 9] + _verts[i * 9 + 3] + _verts[i * 9 + 6]) / 3f;
            cy[i] = (_verts[i * 9 + 1] + _verts[i * 9 + 4] + _verts[i * 9 + 7]) / 3f;
            cz[i] = (_verts[i * 9 + 2] + _verts[i * 9 + 5] + _verts[i * 9 + 8]) / 3f;
        }
        // A binary tree whose leaves hold at least one triangle has at most 2n - 1 nodes, so this
        // capacity avoids regrowth.
        var nodes = new List<Node>(2 * _triCount);
        var sortKeys = new float[_triCount];
        BuildNode(nodes, 0, _triCount, cx, cy, cz, sortKeys);
        _nodes = nodes.ToArray();
    }

    private int BuildNode(List<Node> nodes, int start, int count, float[] cx, float[] cy, float[] cz, float[] sortKeys) {
        // The slot is reserved before recursing so a parent always precedes its children and the
        // root lands at index 0, where AnyHit starts.
        int index = nodes.Count;
        nodes.Add(default);
        var node = new Node {
            MinX = float.MaxValue,
            MinY = float.MaxValue,
            MinZ = float.MaxValue,
            MaxX = float.MinValue,
            MaxY = float.MinValue,
            MaxZ = float.MinValue
        };
        for (int i = start; i < start + count; i++) {
            int v = _triOrder[i] * 9;
            for (int k = 0; k < 3; k++) {
                float px = _verts[v + k * 3], py = _verts[v + k * 3 + 1], pz = _verts[v + k * 3 + 2];
                if (px < node.MinX) node.MinX = px;
                if (py < node.MinY) node.MinY = py;
                if (pz < node.MinZ) node.MinZ = pz;
                if (px > node.MaxX) node.MaxX = px;
                if (py > node.MaxY) node.MaxY = py;
                if (pz > node.MaxZ) node.MaxZ = pz;
            }
        }
        // Never reached with count 0: a split only happens above LeafSize, so each half holds at
        // least 2 triangles.
        if (count <= LeafSize) {
            node.Start = start;
            node.Count = count;
            nodes[index] = node;
            return index;
        }
        float sizeX = node.MaxX - node.MinX, sizeY = node.MaxY - node.MinY, sizeZ = node.MaxZ - node.MinZ;
        // Split along the longest box extent; ties prefer X, then Y.
        int axis = sizeX >= sizeY && sizeX >= sizeZ ? 0 : sizeY >= sizeZ ? 1 : 2;
        float[] keyAxis = axis == 0 ? cx : axis == 1 ? cy : cz;
        for (int i = start; i < start + count; i++)
            sortKeys[i] = keyAxis[_triOrder[i]];
        // Sorts the keys and _triOrder together over this node's range only; the children then
        // reuse sub-ranges of the same scratch array.
        Array.Sort(sortKeys, _triOrder, start, count);
        // Median split by count, e.g. 9 triangles give 4 and 5, which keeps the tree balanced
        // whatever the geometry.
        int half = count / 2;
        int left = BuildNode(nodes, start, half, cx, cy, cz, sortKeys);
        int right = BuildNode(nodes, start + half, count - half, cx, cy, cz, sortKeys);
        // For inner nodes Start is the left child's index.
        node.Start = left;
        node.Count = 0;
        node.Right = right;
        nodes[index] = node;
        return index;
    }

    /// <summary>True if the segment from <paramref name="from"/> to <paramref name="to"/>
    /// crosses any triangle.</summary>
    public bool SegmentHits(Vec3 from, Vec3 to) {
        if (_triCount == 0) return false;
        float ox = (float)from.X, oy = (float)from.Y, oz = (float)from.Z;
        // The direction is the full segment, so t from 0 to 1 covers it exactly and tMax 1 stops
        // at the endpoint.
        float dx = (float)(to.X - from.X), dy = (float)(to.Y - from.Y), dz = (float)(to.Z - from.Z);
        return AnyHit(ox, oy, oz, dx, dy, dz, 1f);
    }

    /// <summary>True if a ray from <paramref name="origin"/> along <paramref name="direction"/>
    /// (need not be unit) hits any triangle at all.</summary>
    public bool RayHits(Vec3 origin, Vec3 direction) {
        if (_triCount == 0) return false;
        // float.MaxValue as tMax leaves the ray unbounded.
        return AnyHit((float)origin.X, (float)origin.Y, (float)origin.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, float.MaxValue);
    }

    private bool AnyHit(float ox, float oy, float oz, float dx, float dy, float dz, float tMax) {
        // A zero component yields an infinite inverse, and the slab comparisons below still order
        // correctly with it.
        float invX = 1f / dx, invY = 1f / dy, invZ = 1f / dz;
        // Each inner node pops one entry and pushes two, so the depth stays near the tree height,
        // far below 64 for balanced trees.
        Span<int> stack = stackalloc int[64];
        int sp = 0;
        stack[sp++] = 0;
        while (sp > 0) {
            ref Node node = ref _nodes[stack[--sp]];
            // Slab test, inlined on the hot path.
            float b1 = (node.MinX - ox) * invX, b2 = (node.MaxX - ox) * invX;
            float tMin = Math.Min(b1, b2), tMax2 = Math.Max(b1, b2);
            b1 = (node.MinY - oy) * invY;
            b2 = (node.MaxY - oy) * invY;
            tMin = Math.Max(tMin, Math.Min(b1, b2));
            tMax2 = Math.Min(tMax2, Math.Max(b1, b2));
            b1 = (node.MinZ - oz) * invZ;
            b2 = (node.MaxZ - oz) * invZ;
            tMin = Math.Max(tMin, Math.Min(b1, b2));
            tMax2 = Math.Min(tMax2, Math.Max(b1, b2));
            // Skip the subtree when the box is missed, lies wholly behind the origin, or starts
            // past tMax.
            if (tMax2 < tMin || tMax2 < 0f || tMin > tMax) continue;
            // Any hit ends the query; no nearest hit is needed for occlusion.
            if (node.Count > 0) {
                for (int i = node.Start; i < node.Start + node.Count; i++)
                    if (TriHit(_triOrder[i], ox, oy, oz, dx, dy, dz, tMax)) return true;
            } else {
                if (sp + 2 > stack.Length)
                    // Unreachable for a balanced tree of this size; a stack overflow is
                    // reported as a hit instead of raising.
                    return true;
                stack[sp++] = node.Start;
                stack[sp++] = node.Right;
            }
        }
        return false;
    }

    /// <summary>Möller–Trumbore ray-triangle intersection, both facings, with an epsilon on the
    /// near end (a probe sitting on a wall must not count as occluded).</summary>
    private bool TriHit(int tri, float ox, float oy, float oz, float dx, float dy, float dz, float tMax) {
        int i = tri * 9;
        float ax = _verts[i], ay = _verts[i + 1], az = _verts[i + 2];
        float e1x = _verts[i + 3] - ax, e1y = _verts[i + 4] - ay, e1z = _verts[i + 5] - az;
        float e2x = _verts[i + 6] - ax, e2y = _verts[i + 7] - ay, e2z = _verts[i + 8] - az;
        float px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
        float det = e1x * px + e1y * py + e1z * pz;
        if (det > -1e-9f && det < 1e-9f) return false;   // ray parallel to the triangle's plane
        float invDet = 1f / det;
        float tx = ox - ax, ty = oy - ay, tz = oz - az;
        float u = (tx * px + ty * py + tz * pz) * invDet;
        // Barycentric u outside 0..1 means the plane hit falls outside the triangle.
        if (u < 0f || u > 1f) return false;
        float qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
        float v = (dx * qx + dy * qy + dz * qz) * invDet;
        if (v < 0f || u + v > 1f) return false;
        float t = (e2x * qx + e2y * qy + e2z * qz) * invDet;
        // Both ends are exclusive: hits within 1e-6 of the origin and hits at tMax itself, such as
        // a segment ending on a surface, do not count.
        return t > 1e-6f && t < tMax;
    }
}

/// <summary>
/// <see cref="IOcclusionTester"/> over a shared <see cref="MeshBvh"/>: segment occlusion and
/// ray hits both test every triangle of the same tree.
/// </summary>
public sealed class BvhOcclusionTester : IOcclusionTester {
    private readonly MeshBvh _bvh;

    public BvhOcclusionTester(MeshBvh bvh) => _bvh = bvh;

    public bool Occluded(Vec3 from, Vec3 to) => _bvh.SegmentHits(from, to);

    public bool HitsAlongRay(Vec3 origin, Vec3 direction) => _bvh.RayHits(origin, direction);
}
