/*
 * Builds a four-wide bounding volume hierarchy over a flat triangle list and answers ray queries
 * against it: whether anything blocks a ray, how many triangles it crosses, every hit distance,
 * and the nearest hit. The constructor builds a binary tree with the nested BinaryBuilder, copies
 * the triangles in that tree's index order, then flattens the tree into four-child nodes by
 * pulling up grandchildren. Node boxes are stored as floats relative to the scene-box center and
 * rounded outward, while triangle tests run in doubles. Every query shares one traversal: a
 * four-lane SIMD slab test per node, an explicit node stack, and leaf ranges tested triangle by
 * triangle.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.Intrinsics;
using GalsaNex;

namespace Radiance;

public sealed partial class ShadowBvh
{
    /// <summary>
    /// Number of nine-double groups in the input; zero makes every query return its empty result.
    /// </summary>
    public int TriangleCount { get; }
    /// <summary>
    /// Scene bounds over all vertices; both are the zero vector when there are no triangles.
    /// </summary>
    public Vec3 Min { get; }
    public Vec3 Max { get; }

    /// <summary>
    /// Takes nine doubles per triangle, laid out as vertex A xyz, B xyz, C xyz. The list is only
    /// read here; the triangles are copied into _tri in the order the tree leaves need.
    /// </summary>
    public ShadowBvh(IReadOnlyList<double> triangleVertices)
    {
        if (triangleVertices == null) throw new ArgumentNullException(nameof(triangleVertices));
        // A length that is not a multiple of nine is rejected rather than truncated.
        if (triangleVertices.Count % 9 != 0) throw new ArgumentException("expected 9 doubles per triangle", nameof(triangleVertices));
        TriangleCount = triangleVertices.Count / 9;
        // With no triangles every array is empty; each query checks TriangleCount before touching
        // them, so the empty arrays are never indexed.
        if (TriangleCount == 0)
        {
            _tri = Array.Empty<double>();
            _bounds = Array.Empty<float>();
            _child = Array.Empty<int>();
            Min = Max = new Vec3(0, 0, 0);
            return;
        }
        int T = TriangleCount;
        var triMin = new double[T * 3];
        var triMax = new double[T * 3];
        var cent = new double[T * 3];
        var gMin = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var gMax = new double[] { double.MinValue, double.MinValue, double.MinValue };
        // Per-triangle box on each axis from its three vertices; the centroid used for splitting
        // is the box center, not the vertex average.
        for (int t = 0; t < T; t++)
        {
            int b = t * 9;
            for (int a = 0; a < 3; a++)
            {
                double v0 = triangleVertices[b + a], v1 = triangleVertices[b + 3 + a], v2 = triangleVertices[b + 6 + a];
                double lo = Math.Min(v0, Math.Min(v1, v2)), hi = Math.Max(v0, Math.Max(v1, v2));
                triMin[t * 3 + a] = lo; triMax[t * 3 + a] = hi; cent[t * 3 + a] = 0.5 * (lo + hi);
            }
            if (triMin[t * 3 + 0] < gMin[0]) gMin[0] = triMin[t * 3 + 0];
            if (triMin[t * 3 + 1] < gMin[1]) gMin[1] = triMin[t * 3 + 1];
            if (triMin[t * 3 + 2] < gMin[2]) gMin[2] = triMin[t * 3 + 2];
            if (triMax[t * 3 + 0] > gMax[0]) gMax[0] = triMax[t * 3 + 0];
            if (triMax[t * 3 + 1] > gMax[1]) gMax[1] = triMax[t * 3 + 1];
            if (triMax[t * 3 + 2] > gMax[2]) gMax[2] = triMax[t * 3 + 2];
        }
        Min = new Vec3(gMin[0], gMin[1], gMin[2]);
        Max = new Vec3(gMax[0], gMax[1], gMax[2]);

        // _tMax is twice the scene diagonal plus one. Example: a 3 by 4 by 12 box has diagonal 13,
        // giving _tMax 27, _halfDiagPlus 7.5 and _interiorBandSq 19.5 squared, 380.25.
        _tMax = (Max - Min).Length * 2.0 + 1.0;
        _halfDiagPlus = (Max - Min).Length * 0.5 + 1.0;
        _interiorBandSq = Math.Pow((Max - Min).Length * 1.5, 2.0);
        // Fixed widening of the float box test, scaled to the scene: for _tMax 27 it is about
        // 2.7e-5 plus 1e-4.
        _slopAdd = (float)(_tMax * 1e-6) + 1e-4f;
        // Box center; node bounds and ray origins are both taken relative to it so the float
        // values stay small near the geometry.
        _cx = (gMin[0] + gMax[0]) * 0.5; _cy = (gMin[1] + gMax[1]) * 0.5; _cz = (gMin[2] + gMax[2]) * 0.5;

        // idx starts as the identity permutation; building may reorder it, and its final order
        // fixes triangle positions in _tri and the start/count ranges stored in leaves.
        var idx = new int[T];
        for (int i = 0; i < T; i++) idx[i] = i;
        var b2 = new BinaryBuilder(idx, triMin, triMax, cent);
        int root = b2.Build(0, T);

        // Each stored triangle is vertex A followed by edges B−A and C−A, the form the
        // ray-triangle tests read directly.
        _tri = new double[T * 9];
        for (int k = 0; k < T; k++)
        {
            int src = idx[k] * 9, dst = k * 9;
            double ax = triangleVertices[src], ay = triangleVertices[src + 1], az = triangleVertices[src + 2];
            _tri[dst] = ax; _tri[dst + 1] = ay; _tri[dst + 2] = az;
            _tri[dst + 3] = triangleVertices[src + 3] - ax; _tri[dst + 4] = triangleVertices[src + 4] - ay; _tri[dst + 5] = triangleVertices[src + 5] - az;
            _tri[dst + 6] = triangleVertices[src + 6] - ax; _tri[dst + 7] = triangleVertices[src + 7] - ay; _tri[dst + 8] = triangleVertices[src + 8] - az;
        }

        var bounds = new List<float>();
        var child = new List<int>();
        // A single-leaf tree still gets one wide node with the leaf in slot 0, so traversal can
        // always start at node 0.
        if (b2.IsLeaf(root))
        {
            AppendNode(bounds, child);
            FillSlot(bounds, child, 0, 0, b2, root, EncodeLeaf(b2, root));
        }
        else
        {
            // Collapse appends the root wide node before any other, so it also lands at index 0.
            Collapse(b2, root, bounds, child);
        }
        _bounds = bounds.ToArray();
        _child = child.ToArray();
    }

    /// <summary>
    /// Packs a leaf as the bitwise complement of start&lt;&lt;5 | count, which makes it negative
    /// and tells it apart from wide-node indices. Example: start 40, count 3 gives ~1283 = -1284;
    /// decoding takes ~(-1284) = 1283, 1283 &amp; 31 = 3 and 1283 &gt;&gt; 5 = 40. The count field
    /// holds at most 31.
    /// </summary>
    private static int EncodeLeaf(BinaryBuilder b, int node) => ~((b.Start(node) << 5) | b.Count(node));

    /// <summary>
    /// Adds one empty wide node: six rows of four floats set to 1e30 and four child entries of -1.
    /// A -1 child decodes as a leaf with start 0 and count 0, so an unused slot that passes the box
    /// test still tests no triangles.
    /// </summary>
    private static void AppendNode(List<float> bounds, List<int> child)
    {
        for (int i = 0; i < 24; i++) bounds.Add(1e30f);
        for (int i = 0; i < 4; i++) child.Add(-1);
    }

    /// <summary>
    /// Writes one child's box into lane slot of wide node wide. The 24 floats are six rows of four
    /// lanes in the order min X, max X, min Y, max Y, min Z, max Z, so one 128-bit load gets the
    /// same bound for all four children. Mins round down and maxes round up, so the float box still
    /// encloses the double box.
    /// </summary>
    private void FillSlot(List<float> bounds, List<int> child, int wide, int slot,
        BinaryBuilder b, int binaryNode, int encoded)
    {
        var nb = b.BoundsOf(binaryNode);
        int o = wide * 24;
        bounds[o + slot] = Down(nb[0] - _cx);
        bounds[o + 4 + slot] = Up(nb[3] - _cx);
        bounds[o + 8 + slot] = Down(nb[1] - _cy);
        bounds[o + 12 + slot] = Up(nb[4] - _cy);
        bounds[o + 16 + slot] = Down(nb[2] - _cz);
        bounds[o + 20 + slot] = Up(nb[5] - _cz);
        child[wide * 4 + slot] = encoded;
    }

    /// <summary>
    /// Turns a non-leaf binary node into one wide node whose slots hold its grandchildren, or a
    /// child itself where that child is a leaf, giving two to four slots. The wide node is appended
    /// before recursing, so a parent always has a lower index than its children, and its index is
    /// returned for the caller to store. Every binary leaf ends up in exactly one slot, so each
    /// triangle belongs to a single leaf range.
    /// </summary>
    private unsafe int Collapse(BinaryBuilder b, int node, List<float> bounds, List<int> child)
    {
        // Index of the node about to be appended, at four child entries per wide node.
        int wide = child.Count / 4;
        AppendNode(bounds, child);

        Span<int> g = stackalloc int[4];
        int n = 0;
        int* kids = stackalloc int[2];
        kids[0] = b.Left(node); kids[1] = b.Right(node);
        for (int c = 0; c < 2; c++)
        {
            int id = kids[c];
            if (b.IsLeaf(id)) { g[n++] = id; continue; }
            g[n++] = b.Left(id);
            g[n++] = b.Right(id);
        }

        for (int s = 0; s < n; s++)
        {
            int id = g[s];
            int encoded = b.IsLeaf(id) ? EncodeLeaf(b, id) : Collapse(b, id, bounds, child);
            FillSlot(bounds, child, wide, s, b, id, encoded);
        }
        return wide;
    }

    /// <summary>
    /// Rounds a double to the nearest float not above it. Example: (float)0.1 is slightly above
    /// 0.1, so Down returns the next float below it.
    /// </summary>
    private static float Down(double v) { float r = (float)v; return r <= v ? r : float.BitDecrement(r); }
    /// <summary>
    /// Mirror of Down: the nearest float not below v.
    /// </summary>
    private static float Up(double v) { float r = (float)v; return r >= v ? r : float.BitIncrement(r); }

    /// <summary>
    /// Precomputed ray direction: the components in double for the triangle tests and their
    /// reciprocals in float for the SIMD box tests. It can be built once and reused for many
    /// origins through the overloads that take it by in.
    /// </summary>
    public readonly struct SunRay
    {
        public readonly double Dx, Dy, Dz;
        public readonly float InvX, InvY, InvZ;

        public SunRay(Vec3 direction)
        {
            Dx = direction.X; Dy = direction.Y; Dz = direction.Z;
            InvX = Definite(1.0 / Dx);
            InvY = Definite(1.0 / Dy);
            InvZ = Definite(1.0 / Dz);
        }

        /// <summary>
        /// A zero component gives an infinite reciprocal, replaced by ±1e30 with the same sign
        /// (1/-0.0 gives -1e30), so a zero plane offset times the reciprocal stays zero instead of
        /// becoming NaN.
        /// </summary>
        private static float Definite(double inv) => (float)(double.IsInfinity(inv) ? Math.CopySign(1e30, inv) : inv);
    }

    /// <summary>
    /// Builds the SunRay on each call; the only distance limit is OriginBound.
    /// </summary>
    public bool IsOccluded(Vec3 origin, Vec3 sunDirection, double epsilon = 1e-4)
    {
        var ray = new SunRay(sunDirection);
        return IsOccluded(origin, ray, epsilon);
    }

    /// <summary>
    /// Like IsOccluded, but a blocker counts only up to maxDistance from the shifted start; a limit
    /// of zero or less reports no occlusion.
    /// </summary>
    public bool IsOccludedWithin(Vec3 origin, Vec3 direction, double maxDistance, double epsilon = 1e-4)
    {
        if (TriangleCount == 0 || maxDistance <= 0) return false;
        var ray = new SunRay(direction);
        return IsOccluded(origin, ray, epsilon, maxDistance);
    }

    public bool IsOccluded(Vec3 origin, in SunRay ray, double epsilon = 1e-4)
        => IsOccluded(origin, ray, epsilon, double.PositiveInfinity);

    public bool IsOccludedWithin(Vec3 origin, in SunRay ray, double maxDistance, double epsilon = 1e-4)
    {
        if (TriangleCount == 0 || maxDistance <= 0) return false;
        return IsOccluded(origin, ray, epsilon, maxDistance);
    }

    /// <summary>
    /// Upper bound on the ray parameter at which any triangle can still be hit from this origin.
    /// Every point of the scene box lies within half the diagonal of its center, so from an origin
    /// at distance d from the center nothing is farther than d plus half the diagonal; inside the
    /// band d is at most 1.5 diagonals, which _tMax covers. Example with diagonal 10: at d = 12 the
    /// result is 21, at d = 30 it is max(21, 36) = 36. These are distances only for a unit-length
    /// direction.
    /// </summary>
    private double OriginBound(Vec3 origin)
    {
        double qx = origin.X - _cx, qy = origin.Y - _cy, qz = origin.Z - _cz;
        double q = qx * qx + qy * qy + qz * qz;
        if (q <= _interiorBandSq) return _tMax;
        return Math.Max(_tMax, Math.Sqrt(q) + _halfDiagPlus);
    }

    private bool IsOccluded(Vec3 origin, in SunRay ray, double epsilon, double maxDistance)
    {
        if (TriangleCount == 0) return false;

        // span caps both the box test and the triangle test.
        double span = Math.Min(OriginBound(origin), maxDistance);
        // Box exits are clamped to span widened by SlopMul, so float rounding cannot cut off a box
        // right at the limit.
        float slab = (float)(span * SlopMul);
        // The start moves epsilon along the direction so a ray leaving a surface does not hit the
        // triangle it started on; hit parameters are measured from this moved point.
        double ox = origin.X + ray.Dx * epsilon, oy = origin.Y + ray.Dy * epsilon, oz = origin.Z + ray.Dz * epsilon;

        // Origin relative to the box center in float, broadcast to all four lanes to match the
        // stored node bounds.
        var rx = Vector128.Create((float)(ox - _cx));
        var ry = Vector128.Create((float)(oy - _cy));
        var rz = Vector128.Create((float)(oz - _cz));
        var vix = Vector128.Create(ray.InvX);
        var viy = Vector128.Create(ray.InvY);
        var viz = Vector128.Create(ray.InvZ);
        var zero = Vector128<float>.Zero;
        var vSpan = Vector128.Create(slab);
        var vMul = Vector128.Create(SlopMul);
        var vAdd = Vector128.Create(_slopAdd);

        // Explicit stack of wide-node indices still to visit; traversal starts at root node 0.
        Span<int> stack = stackalloc int[128];
        int sp = 0, node = 0;
        while (true)
        {
            int o = node * 24;
            // Slab distances for four children at once: t1 and t2 are where the ray meets each
            // child's min and max X planes, and t3 to t6 do the same for Y and Z.
            var t1 = (Vector128.Create(_bounds, o) - rx) * vix;
            var t2 = (Vector128.Create(_bounds, o + 4) - rx) * vix;
            var t3 = (Vector128.Create(_bounds, o + 8) - ry) * viy;
            var t4 = (Vector128.Create(_bounds, o + 12) - ry) * viy;
            var t5 = (Vector128.Create(_bounds, o + 16) - rz) * viz;
            var t6 = (Vector128.Create(_bounds, o + 20) - rz) * viz;

            // far is the latest entry over the three axes, clamped to at least 0 so boxes behind
            // the start are cut; near is the earliest exit, clamped to the span.
            var far = Vector128.Max(Vector128.Max(Vector128.Min(t1, t2), Vector128.Min(t3, t4)),
                                    Vector128.Max(Vector128.Min(t5, t6), zero));
            var near = Vector128.Min(Vector128.Min(Vector128.Max(t1, t2), Vector128.Max(t3, t4)),
                                     Vector128.Min(Vector128.Max(t5, t6), vSpan));
            // A lane passes when entry is no later than exit, with the exit widened by SlopMul and
            // _slopAdd so float error keeps near-miss boxes instead of culling them.
            var hit = Vector128.LessThanOrEqual(far, near * vMul + vAdd);
            // One bit per child lane; only the low four bits are kept.
            uint mask = hit.ExtractMostSignificantBits() & 0b1111;

            while (mask != 0)
            {
                // Visits passing lanes lowest first and clears each bit with mask & (mask - 1).
                // Example: mask 0b0101 gives slot 0, then 0b0100 gives slot 2, then 0 ends the
                // loop.
                int s = BitOperations.TrailingZeroCount(mask);
                mask &= mask - 1;
                int encoded = _child[node * 4 + s];
                // Non-negative entries are wide-node indices and are pushed; negative entries are
                // leaf ranges tested right away.
                if (encoded >= 0) { stack[sp++] = encoded; continue; }
                int range = ~encoded;
                int count = range & 31, start = range >> 5;
                // Any single triangle hit within span ends the query.
                for (int i = start, end = start + count; i < end; i++)
                    if (HitTriangle(i, ox, oy, oz, ray.Dx, ray.Dy, ray.Dz, span)) return true;
            }
            // Nodes are not visited in distance order; the query ends at the first hit found or
            // when the stack empties.
            if (sp == 0) return false;
            node = stack[--sp];
        }
    }

    /// <summary>
    /// Same traversal as IsOccluded, but it visits every passing leaf and counts the triangles hit
    /// within OriginBound, with no other distance limit. Since each triangle sits in one leaf, each
    /// is counted at most once.
    /// </summary>
    public int CountHits(Vec3 origin, in SunRay ray, double epsilon = 1e-4)
    {
        if (TriangleCount == 0) return 0;
        double tMax = OriginBound(origin);
        float slab = (float)(tMax * SlopMul);
        double ox = origin.X + ray.Dx * epsilon, oy = origin.Y + ray.Dy * epsilon, oz = origin.Z + ray.Dz * epsilon;

        var rx = Vector128.Create((float)(ox - _cx));
        var ry = Vector128.Create((float)(oy - _cy));
        var rz = Vector128.Create((float)(oz - _cz));
        var vix = Vector128.Create(ray.InvX);
        var viy = Vector128.Create(ray.InvY);
        var viz = Vector128.Create(ray.InvZ);
        var zero = Vector128<float>.Zero;
        var ts = Vector128.Create(slab);
        var vMul = Vector128.Create(SlopMul);
        var vAdd = Vector128.Create(_slopAdd);

        Span<int> stack = stackalloc int[128];
        int sp = 0, node = 0, hits = 0;
        while (true)
        {
            int o = node * 24;
            var t1 = (Vector128.Create(_bounds, o) - rx) * vix;
            var t2 = (Vector128.Create(_bounds, o + 4) - rx) * vix;
            var t3 = (Vector128.Create(_bounds, o + 8) - ry) * viy;
            var t4 = (Vector128.Create(_bounds, o + 12) - ry) * viy;
            var t5 = (Vector128.Create(_bounds, o + 16) - rz) * viz;
            var t6 = (Vector128.Create(_bounds, o + 20) - rz) * viz;

            var far = Vector128.Max(Vector128.Max(Vector128.Min(t1, t2), Vector128.Min(t3, t4)),
                                    Vector128.Max(Vector128.Min(t5, t6), zero));
            var near = Vector128.Min(Vector128.Min(Vector128.Max(t1, t2), Vector128.Max(t3, t4)),
                                     Vector128.Min(Vector128.Max(t5, t6), ts));
            var hit = Vector128.LessThanOrEqual(far, near * vMul + vAdd);
            uint mask = hit.ExtractMostSignificantBits() & 0b1111;

            while (mask != 0)
            {
                int s = BitOperations.TrailingZeroCount(mask);
                mask &= mask - 1;
                int encoded = _child[node * 4 + s];
                if (encoded >= 0) { stack[sp++] = encoded; continue; }
                int range = ~encoded;
                int count = range & 31, start = range >> 5;
                for (int i = start, end = start + count; i < end; i++)
                    if (HitTriangle(i, ox, oy, oz, ray.Dx, ray.Dy, ray.Dz, tMax)) hits++;
            }
            if (sp == 0) return hits;
            node = stack[--sp];
        }
    }

    public int CountHits(Vec3 origin, Vec3 direction, double epsilon = 1e-4)
    {
        var ray = new SunRay(direction);
        return CountHits(origin, ray, epsilon);
    }

    /// <summary>
    /// Appends the distance of every triangle hit to distances, in traversal order and unsorted;
    /// the list is not cleared first. Each value adds epsilon back, so it is measured from the
    /// original origin rather than from the shifted start.
    /// </summary>
    public void CollectHitDistances(Vec3 origin, in SunRay ray, List<double> distances, double epsilon = 1e-4)
    {
        if (TriangleCount == 0) return;
        double tMax = OriginBound(origin);
        float slab = (float)(tMax * SlopMul);
        double ox = origin.X + ray.Dx * epsilon, oy = origin.Y + ray.Dy * epsilon, oz = origin.Z + ray.Dz * epsilon;

        var rx = Vector128.Create((float)(ox - _cx));
        var ry = Vector128.Create((float)(oy - _cy));
        var rz = Vector128.Create((float)(oz - _cz));
        var vix = Vector128.Create(ray.InvX);
        var viy = Vector128.Create(ray.InvY);
        var viz = Vector128.Create(ray.InvZ);
        var zero = Vector128<float>.Zero;
        var ts = Vector128.Create(slab);
        var vMul = Vector128.Create(SlopMul);
        var vAdd = Vector128.Create(_slopAdd);

        Span<int> stack = stackalloc int[128];
        int sp = 0, node = 0;
        while (true)
        {
            int o = node * 24;
            var t1 = (Vector128.Create(_bounds, o) - rx) * vix;
            var t2 = (Vector128.Create(_bounds, o + 4) - rx) * vix;
            var t3 = (Vector128.Create(_bounds, o + 8) - ry) * viy;
            var t4 = (Vector128.Create(_bounds, o + 12) - ry) * viy;
            var t5 = (Vector128.Create(_bounds, o + 16) - rz) * viz;
            var t6 = (Vector128.Create(_bounds, o + 20) - rz) * viz;

            var far = Vector128.Max(Vector128.Max(Vector128.Min(t1, t2), Vector128.Min(t3, t4)),
                                    Vector128.Max(Vector128.Min(t5, t6), zero));
            var near = Vector128.Min(Vector128.Min(Vector128.Max(t1, t2), Vector128.Max(t3, t4)),
                                     Vector128.Min(Vector128.Max(t5, t6), ts));
            var hit = Vector128.LessThanOrEqual(far, near * vMul + vAdd);
            uint mask = hit.ExtractMostSignificantBits() & 0b1111;

            while (mask != 0)
            {
                int s = BitOperations.TrailingZeroCount(mask);
                mask &= mask - 1;
                int encoded = _child[node * 4 + s];
                if (encoded >= 0) { stack[sp++] = encoded; continue; }
                int range = ~encoded;
                int count = range & 31, start = range >> 5;
                for (int i = start, end = start + count; i < end; i++)
                {
                    double th = HitTriangleDistance(i, ox, oy, oz, ray.Dx, ray.Dy, ray.Dz, tMax);
                    // th is -1 on a miss and positive on a hit, so this keeps only real hits.
                    if (th >= 0) distances.Add(th + epsilon);
                }
            }
            if (sp == 0) return;
            node = stack[--sp];
        }
    }

    /// <summary>
    /// Returns the smallest hit distance from origin, or positive infinity when nothing is hit
    /// within min(maxDistance, OriginBound) or when maxDistance is zero or less.
    /// </summary>
    public double NearestHit(Vec3 origin, in SunRay ray, double maxDistance = double.PositiveInfinity, double epsilon = 1e-4)
    {
        if (TriangleCount == 0 || maxDistance <= 0) return double.PositiveInfinity;

        double span = Math.Min(OriginBound(origin), maxDistance);
        float slab = (float)(span * SlopMul);
        double ox = origin.X + ray.Dx * epsilon, oy = origin.Y + ray.Dy * epsilon, oz = origin.Z + ray.Dz * epsilon;

        var rx = Vector128.Create((float)(ox - _cx));
        var ry = Vector128.Create((float)(oy - _cy));
        var rz = Vector128.Create((float)(oz - _cz));
        var vix = Vector128.Create(ray.InvX);
        var viy = Vector128.Create(ray.InvY);
        var viz = Vector128.Create(ray.InvZ);
        var zero = Vector128<float>.Zero;
        var vSpan = Vector128.Create(slab);
        var vMul = Vector128.Create(SlopMul);
        var vAdd = Vector128.Create(_slopAdd);

        Span<int> stack = stackalloc int[128];
        int sp = 0, node = 0;
        double best = double.PositiveInfinity;
        while (true)
        {
            int o = node * 24;
            var t1 = (Vector128.Create(_bounds, o) - rx) * vix;
            var t2 = (Vector128.Create(_bounds, o + 4) - rx) * vix;
            var t3 = (Vector128.Create(_bounds, o + 8) - ry) * viy;
            var t4 = (Vector128.Create(_bounds, o + 12) - ry) * viy;
            var t5 = (Vector128.Create(_bounds, o + 16) - rz) * viz;
            var t6 = (Vector128.Create(_bounds, o + 20) - rz) * viz;

            var far = Vector128.Max(Vector128.Max(Vector128.Min(t1, t2), Vector128.Min(t3, t4)),
                                    Vector128.Max(Vector128.Min(t5, t6), zero));
            var near = Vector128.Min(Vector128.Min(Vector128.Max(t1, t2), Vector128.Max(t3, t4)),
                                     Vector128.Min(Vector128.Max(t5, t6), vSpan));
            var hit = Vector128.LessThanOrEqual(far, near * vMul + vAdd);
            uint mask = hit.ExtractMostSignificantBits() & 0b1111;

            while (mask != 0)
            {
                int s = BitOperations.TrailingZeroCount(mask);
                mask &= mask - 1;
                int encoded = _child[node * 4 + s];
                if (encoded >= 0) { stack[sp++] = encoded; continue; }
                int range = ~encoded;
                int count = range & 31, start = range >> 5;
                for (int i = start, end = start + count; i < end; i++)
                {
                    // Passing min(span, best) as the limit accepts a triangle only at or before
                    // the current best, so best never grows and an accepted t can replace it
                    // directly. Box culling still uses the full span.
                    double t = HitTriangleDistance(i, ox, oy, oz, ray.Dx, ray.Dy, ray.Dz, Math.Min(span, best));
                    if (t >= 0) best = t;
                }
            }
            // epsilon restores the offset applied to the start; infinity is returned unchanged.
            if (sp == 0) return double.IsPositiveInfinity(best) ? best : best + epsilon;
            node = stack[--sp];
        }
    }

    public double NearestHit(Vec3 origin, Vec3 direction, double maxDistance = double.PositiveInfinity, double epsilon = 1e-4)
    {
        var ray = new SunRay(direction);
        return NearestHit(origin, ray, maxDistance, epsilon);
    }

    /// <summary>
    /// Möller–Trumbore ray-triangle test on stored triangle t, using vertex A and its two edges.
    /// Negative determinants are not rejected, so both windings hit, and a hit counts only for 0
    /// &lt; t &lt;= tMax.
    /// </summary>
    private bool HitTriangle(int t, double ox, double oy, double oz, double dx, double dy, double dz, double tMax)
    {
        var s = new ReadOnlySpan<double>(_tri, t * 9, 9);
        double e1x = s[3], e1y = s[4], e1z = s[5];
        double e2x = s[6], e2y = s[7], e2z = s[8];
        double hx = dy * e2z - dz * e2y, hy = dz * e2x - dx * e2z, hz = dx * e2y - dy * e2x;
        double det = e1x * hx + e1y * hy + e1z * hz;
        // A determinant near zero means the ray runs parallel to the triangle plane, treated as a
        // miss.
        if (det > -1e-12 && det < 1e-12) return false;
        double inv = 1.0 / det;
        double sx = ox - s[0], sy = oy - s[1], sz = oz - s[2];
        double u = (sx * hx + sy * hy + sz * hz) * inv;
        // u and v are barycentric coordinates; outside u, v >= 0 and u + v <= 1 the ray passes
        // beside the triangle.
        if (u < 0 || u > 1) return false;
        double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
        double v = (dx * qx + dy * qy + dz * qz) * inv;
        if (v < 0 || u + v > 1) return false;
        // t is in multiples of the direction vector, measured from the shifted start.
        double tt = (e2x * qx + e2y * qy + e2z * qz) * inv;
        return tt > 0 && tt <= tMax;
    }

    /// <summary>
    /// Same test as HitTriangle, returning the hit parameter or -1 for any miss.
    /// </summary>
    private double HitTriangleDistance(int t, double ox, double oy, double oz, double dx, double dy, double dz, double tMax)
    {
        var s = new ReadOnlySpan<double>(_tri, t * 9, 9);
        double e1x = s[3], e1y = s[4], e1z = s[5];
        double e2x = s[6], e2y = s[7], e2z = s[8];
        double hx = dy * e2z - dz * e2y, hy = dz * e2x - dx * e2z, hz = dx * e2y - dy * e2x;
        double det = e1x * hx + e1y * hy + e1z * hz;
        if (det > -1e-12 && det < 1e-12) return -1;
        double inv = 1.0 / det;
        double sx = ox - s[0], sy = oy - s[1], sz = oz - s[2];
        double u = (sx * hx + sy * hy + sz * hz) * inv;
        if (u < 0 || u > 1) return -1;
        double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
        double v = (dx * qx + dy * qy + dz * qz) * inv;
        if (v < 0 || u + v > 1) return -1;
        double tt = (e2x * qx + e2y * qy + e2z * qz) * inv;
        return tt > 0 && tt <= tMax ? tt : -1;
    }

    private sealed partial class BinaryBuilder
    {
        /// <summary>
        /// Nodes allocated so far, read with Volatile because parallel builds increment the
        /// counter.
        /// </summary>
        public int NodeCount => System.Threading.Volatile.Read(ref _nodeCount);
        /// <summary>
        /// Works on the caller's arrays: idx is the permutation, and boxes and centroids are stored
        /// three doubles per triangle. Capacity is 2n nodes, enough for a binary tree whose leaves
        /// each hold at least one triangle.
        /// </summary>
        public BinaryBuilder(int[] idx, double[] bmin, double[] bmax, double[] cent)
        {
            _idx = idx; _bmin = bmin; _bmax = bmax; _cent = cent;
            int cap = Math.Max(1, 2 * idx.Length);
            _nb = new double[cap * 6];
            _start = new int[cap]; _count = new int[cap]; _left = new int[cap]; _right = new int[cap];
        }

        /// <summary>
        /// A node is a leaf when it has no left child; Build sets both children or neither.
        /// </summary>
        public bool IsLeaf(int node) => _left[node] < 0;
        public int Start(int node) => _start[node];
        public int Count(int node) => _count[node];
        public int Left(int node) => _left[node];
        public int Right(int node) => _right[node];
        /// <summary>
        /// Node box as min X, Y, Z followed by max X, Y, Z.
        /// </summary>
        public ReadOnlySpan<double> BoundsOf(int node) => new(_nb, node * 6, 6);

        public int Build(int start, int count) => Build(start, count, 0);

        /// <summary>
        /// Allocates a node for idx[start, start + count), stores its box, then either keeps it as
        /// a leaf or splits the range at mid and recurses on both halves. Node ids come from an
        /// atomic counter, so in parallel builds sibling subtrees interleave their ids and only the
        /// left/right links give the tree shape.
        /// </summary>
        private int Build(int start, int count, int depth)
        {
            int node = System.Threading.Interlocked.Increment(ref _nodeCount) - 1;
            _start[node] = start; _count[node] = count; _left[node] = -1; _right[node] = -1;

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            double cMinX = double.MaxValue, cMinY = double.MaxValue, cMinZ = double.MaxValue;
            double cMaxX = double.MinValue, cMaxY = double.MinValue, cMaxZ = double.MinValue;
            // Gathers the union of triangle boxes for the node and, separately, the spread of
            // centroids that decides the split.
            for (int i = start; i < start + count; i++)
            {
                int t = _idx[i]; int b = t * 3;
                minX = Math.Min(minX, _bmin[b]); maxX = Math.Max(maxX, _bmax[b]);
                minY = Math.Min(minY, _bmin[b + 1]); maxY = Math.Max(maxY, _bmax[b + 1]);
                minZ = Math.Min(minZ, _bmin[b + 2]); maxZ = Math.Max(maxZ, _bmax[b + 2]);
                cMinX = Math.Min(cMinX, _cent[b]); cMaxX = Math.Max(cMaxX, _cent[b]);
                cMinY = Math.Min(cMinY, _cent[b + 1]); cMaxY = Math.Max(cMaxY, _cent[b + 1]);
                cMinZ = Math.Min(cMinZ, _cent[b + 2]); cMaxZ = Math.Max(cMaxZ, _cent[b + 2]);
            }
            int nb = node * 6;
            _nb[nb] = minX; _nb[nb + 1] = minY; _nb[nb + 2] = minZ;
            _nb[nb + 3] = maxX; _nb[nb + 4] = maxY; _nb[nb + 5] = maxZ;
            // Ranges of MinLeaf (4) or fewer triangles always stay leaves.
            if (count <= MinLeaf) return node;

            double dx = cMaxX - cMinX, dy = cMaxY - cMinY, dz = cMaxZ - cMinZ;
            // Split axis is the widest centroid spread, with ties going to the later axis.
            // Example: spreads 5, 5, 3 pick Y; 5, 5, 5 pick Z.
            int axis = dx > dy ? (dx > dz ? 0 : 2) : (dy > dz ? 1 : 2);
            double cMin = axis == 0 ? cMinX : axis == 1 ? cMinY : cMinZ;
            double extent = axis == 0 ? dx : axis == 1 ? dy : dz;

            int mid = -1;
            // The split gets the node's half surface area and whether the range is small enough to
            // remain a leaf; a negative result keeps the node a leaf.
            if (extent > 1e-12)
                mid = BinnedSahSplit(start, count, axis, cMin, extent, HalfArea(maxX - minX, maxY - minY, maxZ - minZ), count <= MaxLeaf);
            else if (count > MaxLeaf)
                mid = start + count / 2;
            if (mid < 0) return node;
            int leftCount = mid - start, rightCount = start + count - mid;
            int l, r;
            // Near the top of large trees the two halves build on separate tasks; they cover
            // disjoint idx ranges and take distinct node ids from the counter.
            if (depth < ParallelDepth && count >= ParallelMinCount)
            {
                l = 0; r = 0;
                System.Threading.Tasks.Parallel.Invoke(() => l = Build(start, leftCount, depth + 1), () => r = Build(mid, rightCount, depth + 1));
                // l and r are set inside the lambdas and read only after Parallel.Invoke has
                // waited for both.
                _left[node] = l; _right[node] = r;
            }
            else
            {
                _left[node] = Build(start, leftCount, depth + 1);
                _right[node] = Build(mid, rightCount, depth + 1);
            }
            return node;
        }

        /// <summary>
        /// Half the surface area of a box with sides a, b and c.
        /// </summary>
        private static double HalfArea(double a, double b, double c) => a * b + b * c + c * a;

        private readonly int[] _idx;
        private readonly double[] _bmin;
        private readonly double[] _bmax;
        private readonly double[] _cent;
        private readonly double[] _nb;
        private readonly int[] _start;
        private readonly int[] _count;
        private readonly int[] _left;
        private readonly int[] _right;
        private int _nodeCount;
        private const int ParallelDepth = 4;
        private const int ParallelMinCount = 8192;
    }

    /// <summary>
    /// Nine doubles per triangle in leaf order: vertex A, then edges B−A and C−A.
    /// </summary>
    private readonly double[] _tri;
    /// <summary>
    /// Twenty-four floats per wide node, relative to the box center, in the row layout written by
    /// FillSlot.
    /// </summary>
    private readonly float[] _bounds;
    /// <summary>
    /// Four entries per wide node: a child wide-node index, an encoded leaf, or -1 for an unused
    /// slot.
    /// </summary>
    private readonly int[] _child;
    /// <summary>
    /// Ranges of this size or smaller are never split.
    /// </summary>
    private const int MinLeaf = 4;
    /// <summary>
    /// Degenerate ranges larger than this are split at the median instead of staying one leaf.
    /// </summary>
    private const int MaxLeaf = 16;
    private const int Bins = 12;
    private const int TriStride = 9;
    /// <summary>
    /// Center of the scene box, the origin for the float node bounds.
    /// </summary>
    private readonly double _cx, _cy, _cz;
    private readonly double _tMax;
    private readonly double _halfDiagPlus;
    private readonly double _interiorBandSq;
    private readonly float _slopAdd;
    /// <summary>
    /// Relative widening applied to the box exit distance and to the clamp at span in the slab
    /// test.
    /// </summary>
    private const float SlopMul = 1.0002f;
}
