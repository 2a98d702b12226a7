using System;
using System.Collections.Generic;

namespace GalsaNex;

/// <summary>
/// Closed triangle meshes for simple shapes used in case setups: boxes, unions of boxes,
/// subdivided flat faces and rectangles.
/// </summary>
public static class MeshPrimitives
{
    /// <summary>
    /// The closed triangle surface of an axis-aligned box: 8 corners, 12 triangles, wound so
    /// the normals point outward from the box.
    /// </summary>
    public static STLMesh Box(Aabb box)
    {
        // Corners 0-3 are the min-z face and 4-7 the max-z face, each counter-clockwise seen from
        // +z; the face list below indexes this order.
        var lo = box.Min;
        var hi = box.Max;
        var points = new List<double[]>
        {
            new[] { lo.X, lo.Y, lo.Z }, new[] { hi.X, lo.Y, lo.Z }, new[] { hi.X, hi.Y, lo.Z }, new[] { lo.X, hi.Y, lo.Z },
            new[] { lo.X, lo.Y, hi.Z }, new[] { hi.X, lo.Y, hi.Z }, new[] { hi.X, hi.Y, hi.Z }, new[] { lo.X, hi.Y, hi.Z },
        };
        // Every face is wound so its right-hand normal points away from the box, e.g. (0,2,1) on
        // min z gives -z.
        var faces = new List<int[]>
        {
            new[] { 0, 2, 1 }, new[] { 0, 3, 2 },   // min z
            new[] { 4, 5, 6 }, new[] { 4, 6, 7 },   // max z
            new[] { 0, 1, 5 }, new[] { 0, 5, 4 },   // min y
            new[] { 3, 6, 2 }, new[] { 3, 7, 6 },   // max y
            new[] { 0, 7, 3 }, new[] { 0, 4, 7 },   // min x
            new[] { 1, 6, 5 }, new[] { 1, 2, 6 },   // max x
        };
        return new STLMesh(StlFormat.ASCII, points, faces);
    }

    /// <summary>
    /// A closed surface for the <i>union</i> of several boxes.
    /// <para>
    /// The construction is voxel relabelling, which is exact for a union of axis-aligned boxes:
    /// every box boundary already lies on one of the input coordinates, so no cell straddles one.
    /// The three axes' planes are merged across all the boxes to give the grid lines; a cell is
    /// inside the union when its centre is inside any box; the union's outer surface is then the
    /// quads between an inside cell and an outside one (-z, +z, -y, +y, -x, +x, each wound as
    /// <see cref="Box"/> writes that direction), with corners shared so a surface edge between
    /// two cells is one path.
    /// </para>
    /// </summary>
    public static STLMesh BoxUnion(IReadOnlyList<Aabb> boxes)
    {
        // A null or empty list has no planes to build a grid from, so it is rejected before Axis
        // reads raw[0].
        if (boxes is null || boxes.Count == 0) throw new ArgumentException("BoxUnion needs at least one box.", nameof(boxes));
        // One box needs no voxel pass; its 8-corner mesh is returned as it stands.
        if (boxes.Count == 1) return Box(boxes[0]);

        double[] Axis(Func<Aabb, double> lo, Func<Aabb, double> hi)
        {
            var raw = new List<double>();
            foreach (var box in boxes) { raw.Add(lo(box)); raw.Add(hi(box)); }
            raw.Sort();
            // Each value is kept only when it is more than 1e-9 above the last kept one, so planes
            // of 0, 1e-10 and 2 merge to 0 and 2.
            var merged = new List<double> { raw[0] };
            foreach (var value in raw)
                if (value - merged[merged.Count - 1] > 1e-9) merged.Add(value);    // same plane to the nanometre: one line, not a sliver
            return merged.ToArray();
        }
        var xs = Axis(b => b.Min.X, b => b.Max.X);
        var ys = Axis(b => b.Min.Y, b => b.Max.Y);
        var zs = Axis(b => b.Min.Z, b => b.Max.Z);
        // Cells sit between consecutive planes, so there is one cell fewer than there are planes
        // on each axis.
        int nx = xs.Length - 1, ny = ys.Length - 1, nz = zs.Length - 1;

        var filled = new bool[nx, ny, nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                for (int k = 0; k < nz; k++)
                {
                    double cx = (xs[i] + xs[i + 1]) / 2, cy = (ys[j] + ys[j + 1]) / 2, cz = (zs[k] + zs[k + 1]) / 2;
                    // Box boundaries are grid lines, so a cell centre is never on a boundary and
                    // the strict test decides every cell exactly.
                    foreach (var box in boxes)    // strictly inside, so a shared boundary plane is not doubled
                        if (cx > box.Min.X && cx < box.Max.X && cy > box.Min.Y && cy < box.Max.Y && cz > box.Min.Z && cz < box.Max.Z)
                        { filled[i, j, k] = true; break; }
                }

        var verts = new List<double[]>();
        var faces = new List<int[]>();
        var index = new Dictionary<(long, long, long), int>();
        // Keys round to 1e-9 steps, the same step Axis merges planes by, so two cells sharing a
        // corner hit the same dictionary entry.
        long Q(double v) => (long)Math.Round(v / 1e-9);        // shared corners of adjacent cells collapse to one vertex
        int V(double x, double y, double z)
        {
            var key = (Q(x), Q(y), Q(z));
            if (index.TryGetValue(key, out int found)) return found;
            index[key] = verts.Count;
            verts.Add(new[] { x, y, z });
            return verts.Count - 1;
        }
        // The quad is emitted as (a,c,b) and (a,d,c), so a,b,c,d must be listed clockwise seen
        // from outside for the normal to point out.
        void Quad(int a, int b, int c, int d) { faces.Add(new[] { a, c, b }); faces.Add(new[] { a, d, c }); }
        // Cells outside the grid count as empty, so faces on the grid's outer edge are always
        // written.
        bool Filled(int i, int j, int k) => i >= 0 && j >= 0 && k >= 0 && i < nx && j < ny && k < nz && filled[i, j, k];

        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                for (int k = 0; k < nz; k++)
                {
                    // A face is only written from the filled side, so an inside-outside pair gives
                    // exactly one quad and two filled cells give none.
                    if (!filled[i, j, k]) continue;
                    double x0 = xs[i], x1 = xs[i + 1], y0 = ys[j], y1 = ys[j + 1], z0 = zs[k], z1 = zs[k + 1];
                    // One exposed face per boundary, each wound the way Box() writes that
                    // direction, so the merged solid's normals point out.
                    if (!Filled(i, j, k - 1)) Quad(V(x0, y0, z0), V(x1, y0, z0), V(x1, y1, z0), V(x0, y1, z0));   // -z
                    if (!Filled(i, j, k + 1)) Quad(V(x0, y0, z1), V(x0, y1, z1), V(x1, y1, z1), V(x1, y0, z1));   // +z
                    if (!Filled(i, j - 1, k)) Quad(V(x0, y0, z0), V(x0, y0, z1), V(x1, y0, z1), V(x1, y0, z0));   // -y
                    if (!Filled(i, j + 1, k)) Quad(V(x0, y1, z0), V(x1, y1, z0), V(x1, y1, z1), V(x0, y1, z1));   // +y
                    if (!Filled(i - 1, j, k)) Quad(V(x0, y0, z0), V(x0, y1, z0), V(x0, y1, z1), V(x0, y0, z1));   // -x
                    if (!Filled(i + 1, j, k)) Quad(V(x1, y0, z0), V(x1, y0, z1), V(x1, y1, z1), V(x1, y1, z0));   // +x
                }
        return new STLMesh(StlFormat.ASCII, verts, faces);
    }

    /// <summary>
    /// The bottom face of an arbitrary oriented box, subdivided on a regular grid of quads
    /// close to <paramref name="quadSize"/>, each split into two triangles.
    /// </summary>
    public static STLMesh SubdividedBottomFace(OrientedBox box, double quadSize)
    {
        var corners = box.GetCorners();
        // {0,1,2,3} = bottom face.
        var p0 = corners[0];
        var p1 = corners[1];
        var p2 = corners[2];
        var p3 = corners[3];
        // Corners 0-3 are taken as the bottom face in order, so p0-p1 spans u and p0-p3 spans v.
        double lenU = (p0 - p1).Length, lenV = (p0 - p3).Length;
        // The count rounds to the nearest whole number of quads and is at least 1, so a face of
        // length 2.6 with quadSize 1 gets 3 quads of about 0.87.
        int nu = Math.Max(1, (int)Math.Round(lenU / quadSize));
        int nv = Math.Max(1, (int)Math.Round(lenV / quadSize));

        var points = new List<double[]>((nu + 1) * (nv + 1));
        for (int j = 0; j <= nv; j++)
        {
            double v = (double)j / nv;
            // Points are blended between the two opposite edges, so the grid stays regular even
            // when the face is not a rectangle.
            var left = p0 * (1 - v) + p3 * v;
            var right = p1 * (1 - v) + p2 * v;
            for (int i = 0; i <= nu; i++)
            {
                double u = (double)i / nu;
                var p = left * (1 - u) + right * u;
                points.Add(new[] { p.X, p.Y, p.Z });
            }
        }
        // Points are stored row by row, with nu+1 points per row in v.
        int Pt(int i, int j) => j * (nu + 1) + i;  // grid index
        var faces = new List<int[]>(nu * nv * 2);
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                int v00 = Pt(i, j), v10 = Pt(i + 1, j), v01 = Pt(i, j + 1), v11 = Pt(i + 1, j + 1);
                // Both triangles follow v00 to v10 to v11, so they keep the orientation that
                // corner order p0, p1, p2 gives.
                faces.Add(new[] { v00, v10, v11 });  // triangle 1
                faces.Add(new[] { v00, v11, v01 });  // triangle 2
            }
        return new STLMesh(StlFormat.ASCII, points, faces);
    }

    /// <summary>
    /// A two-triangle quad at origin, origin+U, origin+U+V and origin+V; the normal follows U cross
    /// V.
    /// </summary>
    public static STLMesh Rectangle(Vec3 origin, Vec3 edgeU, Vec3 edgeV)
    {
        var points = new List<double[]>
        {
            new[] { origin.X, origin.Y, origin.Z },
            new[] { origin.X + edgeU.X, origin.Y + edgeU.Y, origin.Z + edgeU.Z },
            new[] { origin.X + edgeU.X + edgeV.X, origin.Y + edgeU.Y + edgeV.Y, origin.Z + edgeU.Z + edgeV.Z },
            new[] { origin.X + edgeV.X, origin.Y + edgeV.Y, origin.Z + edgeV.Z }
        };
        var faces = new List<int[]>
        {
            new[] { 0, 1, 2 },
            new[] { 0, 2, 3 }
        };
        return new STLMesh(StlFormat.ASCII, points, faces);
    }
}
