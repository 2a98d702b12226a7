using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Outdoor;

/// <summary>
/// The real ground under one site, as a regular grid of model-space heights.
///
/// OSM footprints drape onto it so a building's sloping base follows the
/// land instead of floating flat at the site's average height.
///
/// The plate's faces are triangles, and the grid must read the SAME
/// surface the plate displays. The cut of each cell is read back from the
/// plate's triangulation when the plate is given, so height lookups and
/// diagonal crossings use the diagonal the plate actually shows.
/// </summary>
internal sealed class TerrainGrid
{
    /// <summary>
    /// One flag per cell, indexed j·(Samples−1)+i; true means the cell is split along its a–c
    /// diagonal, from (i,j) to (i+1,j+1).
    /// </summary>
    private readonly bool[] _cutAC;

    public TerrainGrid(Plane anchor, double radius, int samples, float[] heights)
        : this(anchor, radius, samples, heights, null) { }

    /// <summary>
    /// <paramref name="plate"/> is the mesh `BuildPlate` produced from these
    /// heights: its triangulation is what `IsCutAC` must match. Passing null
    /// (or a mesh with another face count) falls back to the per-cell
    /// shorter-diagonal rule.
    /// </summary>
    public TerrainGrid(Plane anchor, double radius, int samples, float[] heights, Mesh? plate)
    {
        if (samples < 2) throw new ArgumentOutOfRangeException(nameof(samples));
        if (!(radius > 0)) throw new ArgumentOutOfRangeException(nameof(radius));
        if (heights == null || heights.Length != samples * samples)
            throw new ArgumentException("Expected samples² heights.", nameof(heights));

        Anchor = anchor;
        Radius = radius;
        Samples = samples;
        // Grid points run from −radius to +radius inclusive, so samples points give samples−1
        // steps; radius 100 with 129 samples gives a step of 1.5625.
        Step = 2.0 * radius / (samples - 1);
        Heights = heights;

        int cells = (samples - 1) * (samples - 1);
        // A face count other than (samples−1)² means the mesh cannot be matched cell for cell, so
        // the cut is derived from the heights instead.
        _cutAC = plate != null && plate.Faces.Count == cells
            ? CutsFromTriangulation(plate, samples)
            : CutsFromShorterDiagonal();
    }

    public Plane Anchor { get; }
    public double Radius { get; }
    public int Samples { get; }
    public double Step { get; }
    public float[] Heights { get; }

    public double HeightAt(double x, double y)
    {
        int last = Samples - 1;
        // Points outside the square are clamped onto its edge, so a footprint overhanging the
        // plate takes the height of the nearest border.
        double gx = Math.Clamp((x + Radius) / Step, 0, last);
        double gy = Math.Clamp((y + Radius) / Step, 0, last);
        // On the far border gx equals last; capping the index at last−1 keeps the point in the
        // final cell with fx = 1, rather than reading past the row.
        int i = Math.Min((int)Math.Floor(gx), last - 1);
        int j = Math.Min((int)Math.Floor(gy), last - 1);
        double fx = gx - i;
        double fy = gy - j;

        double z00 = Heights[j * Samples + i];
        double z10 = Heights[j * Samples + i + 1];
        double z11 = Heights[(j + 1) * Samples + i + 1];
        double z01 = Heights[(j + 1) * Samples + i];

        if (_cutAC[j * last + i])
        {
            // The a–c diagonal is the cut: which side contains (x,y) is
            // just which side of that diagonal it sits on.
            if (fx >= fy) return z00 + fx * (z10 - z00) + fy * (z11 - z10);
            // Upper triangle a–c–d: walking from a along y to d, then along x to c.
            return z00 + fy * (z01 - z00) + fx * (z11 - z01);
        }

        // The b–d diagonal is the cut. The sum of the two cell
        // coordinates says which side we're on without solving anything.
        if (fx + fy <= 1) return z00 + fx * (z10 - z00) + fy * (z01 - z00);
        // Upper triangle b–c–d, interpolated from its c corner back toward d and b.
        return z11 + (1 - fx) * (z01 - z11) + (1 - fy) * (z10 - z11);
    }

    /// <summary>
    /// Cut orientation of a cell, true when the a–c diagonal is the real
    /// one.
    /// </summary>
    internal bool IsCutAC(int i, int j) => _cutAC[j * (Samples - 1) + i];

    /// <summary>
    /// Reads the plate back to learn which way each cell was cut, so the
    /// grid evaluates the surface it is draped against rather than
    /// re-deriving the cut from its inputs. Compares storage indices of the
    /// quad and its triangulated copy, not positions.
    /// </summary>
    private static bool[] CutsFromTriangulation(Mesh plate, int samples)
    {
        int last = samples - 1;
        // Quads are stored as four indices per face, so face q's C corner sits at q·4+2; this
        // relies on faces keeping BuildPlate's row-major order.
        int[] quads = plate.Faces.ToIntArray(false);
        Mesh tris = plate.DuplicateMesh();
        // After conversion the triangles' third index shows which diagonal was used; a triangle
        // whose third vertex is the quad's C means the split ran through a and c.
        tris.Faces.ConvertQuadsToTriangles();
        int[] two = tris.Faces.ToIntArray(false);

        var cut = new bool[last * last];
        for (int q = 0; q < cut.Length; q++)
        {
            int a = quads[q * 4 + 2];                  // the quad's C corner
            // This reads only the first triangle of each split quad, at index q·4, so it assumes
            // face q of the copy is still the first half of quad q.
            cut[q] = two[q * 4 + 2] == a;
        }
        return cut;
    }

    private bool[] CutsFromShorterDiagonal()
    {
        int last = Samples - 1;
        var cut = new bool[last * last];
        for (int j = 0; j < last; j++)
        {
            for (int i = 0; i < last; i++)
            {
                double a = Math.Abs((double)Heights[(j + 1) * Samples + i + 1]
                                    - Heights[j * Samples + i]);
                double b = Math.Abs((double)Heights[(j + 1) * Samples + i]
                                    - Heights[j * Samples + i + 1]);
                // The diagonal joining the two corners with closer heights is the cut; on a tie
                // the a–c diagonal wins.
                cut[j * last + i] = a <= b;
            }
        }
        return cut;
    }

    /// <summary>
    /// Where the footprint drapes. The ring's vertices take DEM heights
    /// verbatim; each edge is cut at every grid line it crosses and at
    /// every DIAGONAL it crosses, and each cut becomes a vertex at the
    /// exact planar point the edge reaches there, so the loop follows the
    /// plate's facets exactly.
    /// </summary>
    public Polyline Drape(IReadOnlyList<(double X, double Y)> ring)
    {
        var loop = new Polyline();
        if (ring == null || ring.Count == 0) return loop;

        // A repeated closing vertex would mint a zero-length segment at the
        // seam, collapsing the cut list and dropping the corner.
        bool closed = ring.Count > 1 && ring[0].X == ring[^1].X && ring[0].Y == ring[^1].Y;
        // With the duplicate dropped, n counts distinct vertices and the (k+1) % n step closes the
        // ring back to its first vertex.
        int n = closed ? ring.Count - 1 : ring.Count;

        var cuts = new List<double>();
        for (int k = 0; k < n; k++)
        {
            (double x0, double y0) = ring[k];
            (double x1, double y1) = ring[(k + 1) % n];

            loop.Add(ToModel(x0, y0));

            // A single vertex yields one point and no closing copy, because the loop only closes
            // when it holds more than one point.
            if (n == 1) break;              // a point has no edges to cut

            // Every crossing of a grid line, at its exact fractional
            // position along the segment. Nothing inside a cell counts:
            // that's where the surface is smooth, and a vertex there would
            // be pure noise.
            cuts.Clear();
            AddGridCrossings(cuts, x0, x1);
            AddGridCrossings(cuts, y0, y1);
            // 0 and 1 bracket the segment so each pair of neighbouring cuts spans one cell,
            // including the first and last pieces.
            cuts.Add(0);
            cuts.Add(1);
            cuts.Sort();

            // The diagonals, which the pass above cannot see: both
            // coordinates are constant inside a cell, so the diagonal
            // crossing is linear between the two cuts already found, and
            // must be inserted BEFORE the interior points are generated.
            int found = cuts.Count;
            for (int t = 0; t + 1 < found; t++)
            {
                (double ta, double tb) = (cuts[t], cuts[t + 1]);
                // Coincident cuts, as where an edge passes through a grid node, leave an empty
                // span that has no cell to examine.
                if (tb - ta <= 1e-12) continue;
                double tc = DiagonalCrossing(x0, y0, x1, y1, ta, tb);
                if (!double.IsNaN(tc)) cuts.Add(tc);
            }

            // Diagonal cuts were appended at the end, so the list is sorted again before the
            // points are emitted in order along the edge.
            cuts.Sort();
            double emitted = 0;
            foreach (double t in cuts)
            {
                if (t <= 1e-12 || t >= 1 - 1e-12) continue;     // an endpoint
                // Cuts that fall within 1e-12 of the last emitted one would repeat a vertex.
                if (t - emitted <= 1e-12) continue;             // coincident cuts
                loop.Add(ToModel(x0 + t * (x1 - x0), y0 + t * (y1 - y0)));
                emitted = t;
            }
        }

        // The first vertex is repeated to close the loop, so a ring of n distinct points gives n +
        // 1 points plus any cut points.
        if (loop.Count > 1) loop.Add(loop[0]);
        return loop;
    }

    /// <summary>
    /// Inserts at every multiple of <see cref="Step"/> the segment's
    /// coordinate passes, keeping only strictly interior crossings.
    /// </summary>
    private void AddGridCrossings(List<double> ts, double a, double b)
    {
        // A segment with no change in this coordinate never crosses a grid line on that axis, and
        // returning here also avoids dividing by zero below.
        if (a == b) return;                   // parallel: never on a line
        int last = Samples - 1;
        double fa = (a + Radius) / Step;
        double fb = (b + Radius) / Step;
        int first = (int)Math.Ceiling(Math.Min(fa, fb));
        int end = (int)Math.Floor(Math.Max(fa, fb));
        // Lines outside 0..last lie off the plate, where HeightAt clamps and there are no facets
        // to follow.
        for (int k = Math.Max(0, first); k <= Math.Min(last, end); k++)
        {
            double coord = -Radius + k * Step;
            double t = (coord - a) / (b - a);
            // Lines touched only at an endpoint are skipped, because the ring's vertices are
            // already added to the loop.
            if (t > 0 && t < 1) ts.Add(t);
        }
    }

    /// <summary>
    /// Where the segment reaches one of its cell's diagonals, as a global
    /// parameter; NaN when it doesn't cross strictly between
    /// <paramref name="ta"/> and <paramref name="tb"/>.
    /// </summary>
    private double DiagonalCrossing(double x0, double y0, double x1, double y1,
        double ta, double tb)
    {
        int last = Samples - 1;
        // Between two neighbouring cuts the segment stays inside one cell, so its midpoint
        // identifies that cell.
        double tm = 0.5 * (ta + tb);
        double x = x0 + tm * (x1 - x0);
        double y = y0 + tm * (y1 - y0);
        double fx = (x + Radius) / Step;
        double fy = (y + Radius) / Step;
        // Spans on or outside the plate's border have no diagonal to cross, because heights there
        // are clamped.
        if (fx <= 0 || fy <= 0 || fx >= last || fy >= last) return double.NaN;

        int i = Math.Min((int)Math.Floor(fx), last - 1);
        int j = Math.Min((int)Math.Floor(fy), last - 1);
        // The start point is measured in this cell's local units, so s below comes out as the
        // parameter along the whole segment, not along the span.
        double ux = (x0 + Radius) / Step - i;
        double uy = (y0 + Radius) / Step - j;
        double ex = (x1 - x0) / Step;
        double ey = (y1 - y0) / Step;

        // f = fx − fy on the a–c cut, f' = fx + fy − 1 on the b–d cut;
        // the global parameter s solves f(u + s·e) = 0.
        double s;
        if (_cutAC[j * last + i])
        {
            double slope = ex - ey;
            // A segment running parallel to the diagonal never crosses it.
            if (slope == 0) return double.NaN;
            s = (uy - ux) / slope;
        }
        else
        {
            double slope = ex + ey;
            if (slope == 0) return double.NaN;
            s = (1 - ux - uy) / slope;
        }
        // Only crossings strictly inside the span count; one at a span end coincides with a grid
        // cut that is already in the list.
        if (s <= ta + 1e-12 || s >= tb - 1e-12) return double.NaN;
        return s;
    }

    private Point3d ToModel(double x, double y)
        => Anchor.Origin + Anchor.XAxis * x + Anchor.YAxis * y + Anchor.ZAxis * HeightAt(x, y);
}
