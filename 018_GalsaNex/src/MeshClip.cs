namespace GalsaNex;

/// <summary>
/// Clips an STL mesh to a rectangle measured along the two in-plane axes of a plane.
/// A face crossing a bound is cut there.
/// </summary>
public static class MeshClip
{
    /// <summary>
    /// Clips a mesh to the rectangle <paramref name="x"/> × <paramref name="y"/>, measured from
    /// the plane's origin along its X and Y axes.
    /// </summary>
    /// <param name="mesh">Source mesh.</param>
    /// <param name="plane">Plane in the same space as the mesh.</param>
    /// <param name="x">Along the plane's X axis.</param>
    /// <param name="y">Along the plane's Y axis.</param>
    /// <param name="snap">Vertices closer than this to a bound are moved onto it first; zero or less disables it.</param>
    /// <returns>A new mesh; the source is left untouched.</returns>
    public static STLMesh ToPlanRect(STLMesh mesh, WindPlane plane, Extent x, Extent y, double snap = 0.0)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));

        // The snapped copies are used for every clip. The source vertex list is never written.
        var verts = new Vec3[mesh.Vertices.Count];
        for (int i = 0; i < verts.Length; i++)
        {
            var v = mesh.Vertices[i];
            verts[i] = Snap(new Vec3(v[0], v[1], v[2]), plane, x, y, snap);
        }
        // Each entry is one half-space, a bound along one axis with the side to keep. The face is
        // clipped against all four in turn.
        var planes = new (Vec3 Axis, double Bound, bool KeepAbove)[]
        {
            (plane.XAxis, x.Min, true),
            (plane.XAxis, x.Max, false),
            (plane.YAxis, y.Min, true),
            (plane.YAxis, y.Max, false)
        };

        var outVerts = new List<double[]>();
        var outFaces = new List<int[]>();
        // The output weld is bit-exact, so cut points must come out bit-identical from every face
        // that shares the cut edge.
        var index    = new Dictionary<(double, double, double), int>();

        int Weld(Vec3 c)
        {
            var key = (c.X, c.Y, c.Z);
            if (index.TryGetValue(key, out int id)) return id;
            id = outVerts.Count;
            outVerts.Add(new[] { c.X, c.Y, c.Z });
            index[key] = id;
            return id;
        }

        var cur  = new List<Vec3>(8);
        var next = new List<Vec3>(8);
        foreach (var f in mesh.Faces)
        {
            cur.Clear();
            cur.Add(verts[f[0]]);
            cur.Add(verts[f[1]]);
            cur.Add(verts[f[2]]);

            foreach (var (Axis, Bound, KeepAbove) in planes)
            {
                // Once a face has lost all its points to one bound, the remaining bounds are
                // skipped.
                if (cur.Count == 0) break;

                next.Clear();
                for (int i = 0; i < cur.Count; i++)
                {
                    Vec3 p = cur[i];
                    Vec3 q = cur[(i + 1) % cur.Count];
                    double up = U(p, plane.Origin, Axis);
                    double uq = U(q, plane.Origin, Axis);
                    int ip = Side(up, Bound, KeepAbove);
                    int iq = Side(uq, Bound, KeepAbove);

                    // A point lying on the bound (side 0) is kept and adds no crossing, so a bound
                    // through a vertex never doubles it.
                    if (ip >= 0) next.Add(p);
                    // A crossing point is added only when the two end points lie strictly on
                    // opposite sides.
                    if (ip * iq < 0) next.Add(Crossing(p, up, q, uq, Bound));
                }
                (cur, next) = (next, cur);
            }

            // Fan about the first vertex.
            if (cur.Count < 3) continue;

            for (int i = 1; i + 1 < cur.Count; i++)
            {
                var a = cur[0];
                var b = cur[i];
                var c = cur[i + 1];

                // A corner point can lie on two bounds at once and duplicate itself or its
                // neighbour in the fan; such near-zero-area triangles are left out.
                var ab = b - a;
                var ac = c - a;
                double area  = Vec3.Cross(ab, ac).Length;
                double span2 = Vec3.Dot(ab, ab) + Vec3.Dot(ac, ac);
                // This test is scale-free: cross length against squared edge lengths. A right
                // triangle with unit legs gives 1 against 2.
                if (area <= 1e-12 * span2) continue;

                int ia = Weld(a);
                int ib = Weld(b);
                int ic = Weld(c);
                // Welding can still merge two distinct corners that are bit-equal, so collapsed
                // triangles are checked again after it.
                if (ia == ib || ib == ic || ia == ic) continue;
                outFaces.Add(new[] { ia, ib, ic });
            }
        }

        // The output keeps the source STL format and holds only the vertices that faces use.
        return new STLMesh(mesh.StlFormat, outVerts, outFaces);
    }

    /// <summary>-1: outside, 0: on the bound, 1: inside.</summary>
    static int Side(double u, double bound, bool keepAbove)
    {
        double d = keepAbove ? u - bound : bound - u;
        // The tolerance grows with the size of the bound: 1e-9 near zero and about 1e-6 for a
        // bound of 1000.
        double eps = 1e-9 * (1.0 + Math.Abs(bound));
        return d > eps ? 1 : d < -eps ? -1 : 0;
    }

    static double U(Vec3 p, Vec3 origin, Vec3 axis) => Vec3.Dot(p - origin, axis);

    /// <summary>
    /// The point where the edge crosses the bound, at the same place from both end points.
    /// </summary>
    static Vec3 Crossing(Vec3 a, double ua, Vec3 b, double ub, double bound)
    {
        // The same edge is constructed from each triangle touching it; ordering the end points
        // keeps the result bit-equal and the weld table consistent.
        if (Compare(a, b) > 0)
        {
            (a, b) = (b, a);
            (ua, ub) = (ub, ua);
        }
        // The caller adds a crossing only for strictly opposite sides, so ub − ua is never zero
        // here.
        double t = (bound - ua) / (ub - ua);
        return a + t * (b - a);
    }

    static int Compare(Vec3 a, Vec3 b)
    {
        // Lexicographic order on X, Y, Z gives every edge one canonical direction.
        int c = a.X.CompareTo(b.X);
        if (c != 0) return c;
        c = a.Y.CompareTo(b.Y);
        return c != 0 ? c : a.Z.CompareTo(b.Z);
    }

    /// <summary>
    /// Pulls a vertex exactly onto a bound near it, so the clip leaves no tiny slivers along
    /// the bounds. Other axes are untouched.
    /// </summary>
    static Vec3 Snap(Vec3 p, WindPlane plane, Extent x, Extent y, double snap)
    {
        if (snap <= 0) return p;
        double u = U(p, plane.Origin, plane.XAxis);
        // Only the nearer of Min and Max is tested first. If the extent is narrower than twice
        // snap, Min wins.
        if (Math.Abs(u - x.Min) < snap) p += (x.Min - u) * plane.XAxis;
        else if (Math.Abs(u - x.Max) < snap) p += (x.Max - u) * plane.XAxis;

        // V is measured after the X snap has been applied. Moving along XAxis changes V only when
        // the axes are not perpendicular.
        double v = U(p, plane.Origin, plane.YAxis);
        if (Math.Abs(v - y.Min) < snap) p += (y.Min - v) * plane.YAxis;
        else if (Math.Abs(v - y.Max) < snap) p += (y.Max - v) * plane.YAxis;
        return p;
    }
}
