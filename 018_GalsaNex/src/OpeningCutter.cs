/*
 * Cuts opening meshes out of a triangle surface and reports the area removed, with small area,
 * boundary, normal and centroid measures alongside. Cut welds the surface and openings, and
 * Cutters turns each opening into flat convex polygons with their own (U,V) plane frames. For each
 * cutter in turn, the triangles that are coplanar and parallel with it are clipped in 2D to
 * measure overlap. Those triangles are then replaced by the pieces left after Subtract, so later
 * cutters see the pieces from earlier ones. Heal and ToMesh finish the result. Key's 1e-9 grid is
 * the shared notion of vertex identity across welding, healing and output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaNex;

/// <summary>
/// Cuts openings out of a surface mesh. Every opening mesh is turned into flat
/// convex cutters: one per planar convex rim loop, otherwise one per triangle.
/// Each cutter's polygon is subtracted exactly, in 2D, from the surface
/// triangles lying in its plane and parallel to it, and the new seam vertices
/// are stitched into neighbouring triangles afterwards.
/// </summary>
public static class OpeningCutter
{
    /// <summary>
    /// An absolute distance in mesh units; it is used both to judge whether an opening component is
    /// flat and to decide whether a surface triangle lies in a cutter's plane.
    /// </summary>
    public const double DefaultPlaneTolerance = 1e-4;
    /// <summary>
    /// This is the minimum |cos| between a surface triangle's normal and a cutter normal; 0.9999
    /// allows about 0.81 degrees of tilt.
    /// </summary>
    private const double ParallelCos = 0.9999;
    /// <summary>
    /// This is the grid step used by Key for welding, and also a relative tolerance for
    /// collinearity and for vertex-on-edge tests.
    /// </summary>
    private const double WeldQuantum = 1e-9;

    /// <summary>
    /// Sums the unwelded face areas, so degenerate faces add zero; a null mesh gives 0.
    /// </summary>
    public static double Area(STLMesh mesh)
    {
        if (mesh is null) return 0;
        double a = 0;
        foreach (var c in mesh.Faces) a += TriArea(P(mesh, c[0]), P(mesh, c[1]), P(mesh, c[2]));
        return a;
    }

    /// <summary>Total length of the mesh's open boundary: edges used by exactly
    /// one triangle after welding, with lengths measured in the mesh's own units
    /// (no scaling).</summary>
    public static double BoundaryLength(STLMesh mesh)
    {
        if (mesh is null || mesh.Faces.Count == 0) return 0;
        // Welding first makes duplicated STL vertices share an index; without it, no two triangles
        // would share an edge key and every edge would count as boundary.
        var (pts, faces) = Weld(mesh);
        var edgeCount = new Dictionary<(int, int), int>();
        foreach (var f in faces)
            for (int i = 0; i < 3; i++)
            {
                int a = f[i], b = f[(i + 1) % 3];
                // The edge key is undirected, so a-b and b-a land together; an edge shared by two
                // triangles counts 2 and is not summed.
                var key = a < b ? (a, b) : (b, a);
                edgeCount[key] = edgeCount.TryGetValue(key, out int _) ? edgeCount[key] + 1 : 1;
            }
        return edgeCount.Where(kv => kv.Value == 1).Sum(kv => (pts[kv.Key.Item1] - pts[kv.Key.Item2]).Length);
    }

    /// <summary>
    /// The sum of cross products is twice the vector area, so opposite-facing triangles cancel.
    /// When the sum is exactly zero, the zero vector is returned instead of a unit vector.
    /// </summary>
    public static Vec3 AreaNormal(STLMesh mesh)
    {
        var n = new Vec3(0, 0, 0);
        if (mesh is null) return n;
        foreach (var c in mesh.Faces)
        {
            var p = P(mesh, c[0]);
            n = n + Vec3.Cross(P(mesh, c[1]) - p, P(mesh, c[2]) - p);
        }
        return n.Length > 0 ? n.Unitized() : n;
    }

    /// <summary>
    /// Area-weighted average of triangle centroids, since ar/3·(a+b+d) is area times centroid. If
    /// every face has zero area, s stays zero and the zero vector is returned.
    /// </summary>
    public static Vec3 Centroid(STLMesh mesh)
    {
        var s = new Vec3(0, 0, 0);
        double w = 0;
        if (mesh is null) return s;
        foreach (var c in mesh.Faces)
        {
            var a = P(mesh, c[0]); var b = P(mesh, c[1]); var d = P(mesh, c[2]);
            double ar = TriArea(a, b, d);
            s += (ar / 3.0) * (a + b + d);
            w += ar;
        }
        return w > 0 ? s / w : s;
    }

    /// <summary>
    /// RemovedArea is measured in the cutters' planes. Mesh is the very surface instance passed in
    /// whenever nothing was cut.
    /// </summary>
    public sealed record Result(STLMesh Mesh, double RemovedArea, int CuttersApplied);

    public static Result Cut(STLMesh surface, IEnumerable<STLMesh> openings, double planeTolerance = DefaultPlaneTolerance)
    {
        // Early exits return the input surface object itself, not a copy.
        if (surface is null || surface.Faces.Count == 0) return new Result(surface, 0, 0);
        var cutters = (openings ?? Enumerable.Empty<STLMesh>())
            .Where(o => o is not null && o.Faces.Count > 0)
            .SelectMany(o => Cutters(o, planeTolerance))
            .ToList();
        if (cutters.Count == 0) return new Result(surface, 0, 0);

        var (wpts, wfaces) = Weld(surface);
        // Keys of the welded surface vertices; Heal treats any vertex whose key is absent here as
        // created by a cut.
        var original = new HashSet<(long, long, long)>(wpts.Select(Key));
        var tris = wfaces.Select(t => new[] { wpts[t[0]], wpts[t[1]], wpts[t[2]] }).ToList();

        double removed = 0; int applied = 0;
        foreach (var c in cutters)
        {
            // Maps the index of each triangle that overlaps this cutter to its overlap area in the
            // cutter plane.
            var results = new Dictionary<int, double>();
            for (int i = 0; i < tris.Count; i++)
            {
                if (!OnPlane(tris[i], c, planeTolerance)) continue;
                // Overlap is measured by clipping the triangle, lifted into the cutter's (U,V)
                // frame, to the inside of the cutter polygon.
                var clipped = ClipConvex(Lift(tris[i], c), c.Poly, true);
                double overlap = Math.Abs(SignedArea2D(clipped));
                // The relative floor ignores contact only along an edge or corner; for a cutter of
                // area 1, overlaps up to about 1e-12 are dropped.
                if (overlap <= 1e-12 * c.Area + 1e-14) continue;
                results[i] = overlap;
            }
            double over = results.Values.Sum();
            // This floor on the total overlap (relative 1e-9) is larger; a cutter that removes
            // less is skipped entirely and not counted in applied.
            if (over <= WeldQuantum * c.Area + 1e-14) continue;
            removed += over; applied++;

            // Rebuilding the list after each cutter means a region already removed is not measured
            // again by a later overlapping cutter, so RemovedArea does not count it twice.
            var next = new List<Vec3[]>(tris.Count);
            for (int i = 0; i < tris.Count; i++)
            {
                if (results.ContainsKey(i)) next.AddRange(Subtract(tris[i], c));
                else next.Add(tris[i]);
            }
            tris = next;
        }

        if (applied == 0) return new Result(surface, 0, 0);
        // Heal runs before ToMesh, because ToMesh merges vertices by Key and drops slivers, which
        // Heal relies on being still present as exact points.
        return new Result(ToMesh(Heal(tris, original)), removed, applied);
    }

    // ------------------------------------------------------------------

    /// <summary>Sew the cut back together. Every vertex introduced by the cut
    /// that lies on another triangle's edge (within WeldQuantum relative to the
    /// edge length) is inserted into that edge, and the triangle is then fanned
    /// from its centroid, removing the T-junction.</summary>
    private static List<Vec3[]> Heal(List<Vec3[]> tris, HashSet<(long, long, long)> original)
    {
        // Cut-created points are deduplicated by grid key; the last point seen for a key wins.
        var added = new Dictionary<(long, long, long), Vec3>();
        foreach (var t in tris) foreach (var p in t) { var k = Key(p); if (!original.Contains(k)) added[k] = p; }
        // No new points means no seam to stitch, so the list is returned unchanged.
        if (added.Count == 0) return tris;
        var addedPts = added.Values.ToList();

        var result = new List<Vec3[]>(tris.Count);
        foreach (var T in tris)
        {
            var verts = new List<Vec3>();
            bool split = false;
            for (int i = 0; i < 3; i++)
            {
                Vec3 a = T[i], b = T[(i + 1) % 3];
                verts.Add(a);
                Vec3 e = b - a;
                double ee = Vec3.Dot(e, e);
                // A zero-length edge still contributes its start vertex but receives no
                // insertions.
                if (ee <= 0) continue;

                var ons = new List<(double t, Vec3 p)>();
                foreach (var s in addedPts)
                {
                    // t is the projection parameter along a→b. Values within WeldQuantum of either
                    // end are skipped, so the triangle's own corners are not reinserted.
                    double t = Vec3.Dot(s - a, e) / ee;
                    if (t <= WeldQuantum || t >= 1 - WeldQuantum) continue;
                    var pr = a + t * e;
                    // The distance tolerance scales with edge length; an edge of length 2 accepts
                    // points within 2e-9 + 1e-12 of it.
                    if ((s - pr).Length > WeldQuantum * Math.Sqrt(ee) + 1e-12) continue;
                    ons.Add((t, s));
                }
                // Sorting by t keeps the inserted points in rim order, so verts remains the
                // triangle's outline walked in sequence.
                foreach (var (_, p) in ons.OrderBy(x => x.t)) { verts.Add(p); split = true; }
            }
            if (!split) { result.Add(T); continue; }
            // A fan from a corner would make zero-area triangles across collinear seam points, so
            // the fan starts at the interior centroid instead; one inserted point gives 4 outline
            // vertices and 4 triangles.
            var cen = (T[0] + T[1] + T[2]) / 3.0;
            for (int j = 0; j < verts.Count; j++)
                result.Add(new[] { cen, verts[j], verts[(j + 1) % verts.Count] });
        }
        return result;
    }

    // ---- cutters ------------------------------------------------------

    internal sealed class Cutter
    {
        /// <summary>
        /// O is a point on the plane, N its unit normal, and U and V orthonormal in-plane axes.
        /// Poly is counter-clockwise in (U,V), and Area is its absolute area.
        /// </summary>
        public Vec3 O, N, U, V;
        public List<(double X, double Y)> Poly;
        public double Area;
    }

    internal static IReadOnlyList<Cutter> Cutters(STLMesh opening, double tol)
    {
        var (pts, faces) = Weld(opening);
        var result = new List<Cutter>();

        // Zero-area triangles are dropped before grouping into vertex-connected components, so the
        // normals derived from them below are nonzero.
        foreach (var comp in Components(faces.Where(t => TriArea(pts[t[0]], pts[t[1]], pts[t[2]]) > 1e-14).ToList(), pts.Count))
        {
            var n = new Vec3(0, 0, 0);
            foreach (var t in comp) n = n + Vec3.Cross(pts[t[1]] - pts[t[0]], pts[t[2]] - pts[t[0]]);
            // A component whose cross products cancel exactly has no usable plane and yields no
            // cutter.
            if (n.Length <= 0) continue;
            n = n.Unitized();
            var o = pts[comp[0][0]];

            // Flatness is measured as absolute distance from the plane through the first vertex of
            // the component's first triangle.
            bool flat = comp.SelectMany(t => t).All(v => Math.Abs(Vec3.Dot(n, pts[v] - o)) <= tol);
            if (flat)
            {
                var loop = SingleConvexLoop(comp, pts, n, o);
                if (loop is not null) { result.Add(MakeCutter(o, n, loop)); continue; }
            }

            // Otherwise one convex flat cutter per triangle, in that triangle's
            // own plane.
            foreach (var t in comp)
            {
                var nr = Vec3.Cross(pts[t[1]] - pts[t[0]], pts[t[2]] - pts[t[0]]).Unitized();
                result.Add(MakeCutter(pts[t[0]], nr, new[] { pts[t[0]], pts[t[1]], pts[t[2]] }));
            }
        }
        return result;
    }

    private static Cutter MakeCutter(Vec3 o, Vec3 n, IReadOnlyList<Vec3> loop)
    {
        // The helper axis is chosen far from n, x unless |n.X| ≥ 0.9 and then y, so the cross
        // product below cannot vanish.
        Vec3 g = Math.Abs(n.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
        var u = Vec3.Cross(g, n).Unitized();
        // n×u completes a right-handed frame, so positive 2D signed area means counter-clockwise
        // when seen from n.
        var v = Vec3.Cross(n, u);
        var poly = loop.Select(p => ((X: Vec3.Dot(p - o, u), Y: Vec3.Dot(p - o, v)))).ToList();
        // The polygon is forced counter-clockwise so that "left of each edge" is its inside, which
        // ClipHalfPlane's keepLeft depends on.
        if (SignedArea2D(poly) < 0) poly.Reverse();
        return new Cutter { O = o, N = n, U = u, V = v, Poly = poly, Area = Math.Abs(SignedArea2D(poly)) };
    }

    /// <summary>The boundary of a planar component as a single convex loop, or
    /// null when the boundary is not one simple loop or has a concave corner.
    /// Collinear corners are dropped.</summary>
    private static List<Vec3> SingleConvexLoop(List<int[]> tris, List<Vec3> pts, Vec3 n, Vec3 o)
    {
        var next = new Dictionary<(int, int), int>();
        foreach (var t in tris)
        {
            // Each triangle is reoriented to agree with n, so boundary edges all run the same way
            // around the rim.
            var w = Vec3.Dot(Vec3.Cross(pts[t[1]] - pts[t[0]], pts[t[2]] - pts[t[0]]), n) >= 0 ? t : new[] { t[0], t[2], t[1] };
            for (int i = 0; i < 3; i++)
            {
                var e = (w[i], w[(i + 1) % 3]);
                next[e] = next.TryGetValue(e, out int c) ? c + 1 : 1;
            }
        }
        var nxt = new Dictionary<int, int>();
        foreach (var ((a, b), c) in next)
        {
            if (c != 1) continue;
            // A directed edge used once whose reverse is absent is a boundary edge; interior edges
            // appear in both directions.
            if (next.ContainsKey((b, a))) continue;
            // A vertex with two outgoing boundary edges, such as two loops touching at a corner,
            // is not a simple loop.
            if (nxt.ContainsKey(a)) return null;
            nxt[a] = b;
        }
        if (nxt.Count < 3) return null;

        int start = nxt.Keys.First();
        var order = new List<int> { start };
        for (int cur = nxt[start]; cur != start; cur = nxt[cur])
        {
            // The walk gives up on an open chain or on a cycle that does not return to start.
            if (order.Count > nxt.Count || !nxt.TryGetValue(cur, out int _)) return null;
            order.Add(cur);
        }
        // Every boundary edge must lie on this one cycle; a component with a hole has two cycles
        // and is rejected.
        if (order.Count != nxt.Count) return null;

        var loop = order.Select(i => pts[i]).ToList();
        var closed = new List<Vec3>();
        for (int i = 0; i < loop.Count; i++)
        {
            var a = loop[(i + loop.Count - 1) % loop.Count];
            var b = loop[i];
            var c = loop[(i + 1) % loop.Count];
            var cr = Vec3.Cross(b - a, c - b);
            double qc = (b - a).Length * (c - b).Length;
            double cp = Vec3.Dot(cr, n);
            // cp/qc is the sine of the turn angle, so near-straight corners are dropped at a
            // relative tolerance.
            if (Math.Abs(cp) <= WeldQuantum * qc) continue;
            // A right turn about n is a concave corner.
            if (cp < 0) return null;
            closed.Add(b);
        }
        return closed.Count >= 3 ? closed : null;
    }

    private static List<List<int[]>> Components(List<int[]> tris, int nVerts)
    {
        var parent = Enumerable.Range(0, nVerts).ToArray();
        // Union-find over vertex indices with path halving.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        foreach (var t in tris) { parent[Find(t[1])] = Find(t[0]); parent[Find(t[2])] = Find(t[0]); }
        // Triangles are grouped by the root of their first vertex, so sharing a single vertex is
        // enough to join two components.
        return tris.GroupBy(t => Find(t[0])).Select(g => g.ToList()).ToList();
    }

    // ---- plane subtraction --------------------------------------------

    private static bool OnPlane(Vec3[] tri, Cutter c, double tol)
    {
        // Every vertex must lie within tol of the cutter plane.
        foreach (var p in tri) if (Math.Abs(Vec3.Dot(c.N, p - c.O)) > tol) return false;
        var cr = Vec3.Cross(tri[1] - tri[0], tri[2] - tri[0]);
        double qc = cr.Length;
        // The ratio is |cos| of the angle between normals, so both facings are accepted; a
        // degenerate triangle (qc = 0) is rejected.
        return qc > 0 && Math.Abs(Vec3.Dot(cr, c.N)) / qc >= ParallelCos;
    }

    /// <summary>
    /// Carrying the 3D point with its 2D coordinates lets clipping interpolate in 3D, so new
    /// vertices lie on the original triangle rather than on the cutter plane.
    /// </summary>
    private readonly record struct PV(Vec3 P, double X, double Y);

    private static List<PV> Lift(Vec3[] tri, Cutter c)
        => tri.Select(p => new PV(p, Vec3.Dot(p - c.O, c.U), Vec3.Dot(p - c.O, c.V))).ToList();

    private static IEnumerable<Vec3[]> Subtract(Vec3[] tri, Cutter c)
    {
        // For each cutter edge, the part of the remaining subject outside that edge is kept and
        // the inside part continues. The outside pieces are disjoint and convex, together cover
        // triangle minus polygon, and the final inside part is discarded.
        var subject = Lift(tri, c);
        var outside = new List<List<PV>>();
        for (int i = 0; i < c.Poly.Count && subject.Count >= 3; i++)
        {
            var a = c.Poly[i]; var b = c.Poly[(i + 1) % c.Poly.Count];
            var o = ClipHalfPlane(subject, a, b, false);
            double loA = Math.Abs(SignedArea2D(o));
            if (loA > 1e-14) outside.Add(o);
            subject = ClipHalfPlane(subject, a, b, true);
            // A near-zero remainder is emptied, which ends the loop and stops further pieces being
            // produced.
            if (Math.Abs(SignedArea2D(subject)) <= 1e-14) subject = new List<PV>();
        }
        // The whole triangle lies outside the cutter: keep it unchanged.
        if (outside.Count == 1 && subject.Count == 0 && outside[0].Count == 3
            && outside[0].Select(p => p.P).SequenceEqual(tri)) return new[] { tri };
        // Each convex piece is triangulated on its own.
        return outside.SelectMany(Triangulate);
    }

    private static List<PV> ClipConvex(List<PV> subject, List<(double X, double Y)> poly, bool keepInside)
    {
        var result = subject;
        for (int i = 0; i < poly.Count && result.Count >= 3; i++)
            result = ClipHalfPlane(result, poly[i], poly[(i + 1) % poly.Count], keepInside);
        return result;
    }

    private static List<PV> ClipHalfPlane(List<PV> subject, (double X, double Y) a, (double X, double Y) b, bool keepLeft)
    {
        double ex = b.X - a.X, ey = b.Y - a.Y;
        double len = Math.Sqrt(ex * ex + ey * ey);
        // S is the signed distance from line ab, positive on the left, with the sign flipped when
        // keeping the right. For a=(0,0), b=(1,0) and p=(0,2), S = 2.
        double S(PV p) => ((ex * (p.Y - a.Y) - ey * (p.X - a.X)) / len) * (keepLeft ? 1 : -1);
        var output = new List<PV>();
        for (int i = 0; i < subject.Count; i++)
        {
            var p = subject[i];
            var q = subject[(i + 1) % subject.Count];
            double sp = S(p), sq = S(q);
            // Vertices within 1e-10 of the line are kept on both sides, so points on a cutter edge
            // appear in both the inside and the outside piece.
            if (sp >= -1e-10) output.Add(p);
            // An intersection is added only for a strict crossing beyond that band, avoiding
            // duplicate points next to vertices kept on the line.
            if ((sp > 1e-10 && sq < -1e-10) || (sp < -1e-10 && sq > 1e-10))
            {
                // t is the fraction from p to q where S reaches zero; it is applied to both the 3D
                // and the 2D coordinates.
                double t = sp / (sp - sq);
                output.Add(new PV(p.P + t * (q.P - p.P), p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y)));
            }
        }
        // Consecutive vertices within 1e-12 in 3D are merged, including the wrap from last to
        // first.
        var dedup = new List<PV>();
        foreach (var v in output)
            if (dedup.Count == 0 || (dedup[dedup.Count - 1].P - v.P).Length > 1e-12) dedup.Add(v);
        if (dedup.Count > 1 && (dedup[0].P - dedup[dedup.Count - 1].P).Length <= 1e-12) dedup.RemoveAt(dedup.Count - 1);
        return dedup;
    }

    private static IEnumerable<Vec3[]> Triangulate(List<PV> poly)
    {
        int n = poly.Count;
        if (n < 3) yield break;
        if (n == 3) { yield return new[] { poly[0].P, poly[1].P, poly[2].P }; yield break; }
        // With a collinear corner a fan from the first vertex would produce
        // degenerate triangles, so such a polygon is fanned from its centroid.
        bool rim = false;
        for (int i = 0; i < n && !rim; i++)
        {
            var p = poly[(i + n - 1) % n]; var v = poly[i]; var q = poly[(i + 1) % n];
            // cz is the 2D cross product of consecutive edges and qc is the product of their
            // lengths, so cz/qc is the sine of the turn.
            double cz = (v.X - p.X) * (q.Y - v.Y) - (v.Y - p.Y) * (q.X - v.X);
            double qc = Math.Sqrt(((v.X - p.X) * (v.X - p.X) + (v.Y - p.Y) * (v.Y - p.Y)) * ((q.X - v.X) * (q.X - v.X) + (q.Y - v.Y) * (q.Y - v.Y)));
            if (Math.Abs(cz) <= WeldQuantum * qc) rim = true;
        }
        // The input is convex, so without collinear corners a fan from the first vertex gives n−2
        // valid triangles.
        if (!rim) { for (int i = 1; i < n - 1; i++) yield return new[] { poly[0].P, poly[i].P, poly[i + 1].P }; yield break; }
        var centre = new Vec3(0, 0, 0);
        foreach (var p in poly) centre = centre + p.P;
        centre = centre / n;
        for (int i = 0; i < n; i++) yield return new[] { centre, poly[i].P, poly[(i + 1) % n].P };
    }

    private static double SignedArea2D(List<PV> poly)
        => SignedArea2D(poly.Select(p => (p.X, p.Y)).ToList());

    private static double SignedArea2D(List<(double X, double Y)> poly)
    {
        // Shoelace sum, positive for counter-clockwise; for the unit square
        // (0,0),(1,0),(1,1),(0,1) it sums to 2 and returns 1.
        double s = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return 0.5 * s;
    }

    // ---- mesh helpers -------------------------------------------------

    private static Vec3 P(STLMesh m, int i)
        => new Vec3(m.Vertices[i][0], m.Vertices[i][1], m.Vertices[i][2]);

    private static double TriArea(Vec3 a, Vec3 b, Vec3 c)
        => 0.5 * Vec3.Cross(b - a, c - a).Length;

    /// <summary>
    /// Each coordinate is rounded to the nearest multiple of 1e-9, so 1.2e-9 maps to 1 and 1.6e-9
    /// to 2. Two very close points on either side of a rounding boundary still get different keys.
    /// </summary>
    private static (long, long, long) Key(Vec3 p)
        => ((long)Math.Round(p.X / WeldQuantum), (long)Math.Round(p.Y / WeldQuantum), (long)Math.Round(p.Z / WeldQuantum));

    private static (List<Vec3> Points, List<int[]> Faces) Weld(STLMesh mesh)
    {
        var index = new Dictionary<(long, long, long), int>();
        var pts = new List<Vec3>();
        var remap = new int[mesh.Vertices.Count];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var p = P(mesh, i);
            var k = Key(p);
            if (!index.TryGetValue(k, out int id))
            {
                id = pts.Count;
                pts.Add(p);
                index[k] = id;
            }
            remap[i] = id;
        }
        // Faces that collapse onto a repeated index after welding are dropped.
        var faces = mesh.Faces
            .Select(f => new[] { remap[f[0]], remap[f[1]], remap[f[2]] })
            .Where(t => t[0] != t[1] && t[1] != t[2] && t[0] != t[2])
            .ToList();
        return (pts, faces);
    }

    private static STLMesh ToMesh(List<Vec3[]> tris)
    {
        // Vertices are welded again by Key and numbered in order of first appearance.
        var map = new Dictionary<(long, long, long), int>();
        var verts = new List<double[]>();
        int Index(Vec3 p)
        {
            var k = Key(p);
            if (map.TryGetValue(k, out int i)) return i;
            i = verts.Count;
            verts.Add(new[] { p.X, p.Y, p.Z });
            map[k] = i;
            return i;
        }
        var faces = new List<int[]>();
        foreach (var t in tris)
        {
            // Slivers of area up to 1e-14 and triangles whose corners merge are left out of the
            // output, which is written as ASCII.
            if (TriArea(t[0], t[1], t[2]) <= 1e-14) continue;
            var f = new[] { Index(t[0]), Index(t[1]), Index(t[2]) };
            if (f[0] != f[1] && f[1] != f[2] && f[0] != f[2]) faces.Add(f);
        }
        return new STLMesh(StlFormat.ASCII, verts, faces);
    }
}
