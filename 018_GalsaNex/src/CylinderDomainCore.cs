/*
 * Builds a blockMesh description of a vertical cylinder domain: a square core grid in the centre,
 * optionally rounded, and a ring of perimeter blocks reaching out to a circle. The constructor
 * validates and normalises its inputs and places the ground centre on the terrain box, or on the
 * buildings box when there is no terrain. ComputeDomainDimensions then sets Height, Radius,
 * SizeInnerR and DivsRadial, and Build adds the floor and top vertices to one shared _vertices
 * list. The index arrays _coreGrid, _coreRing and _outerRing point into that list, and every later
 * method reads them. The public Build* methods emit vertices, blocks, patches and arcs that share
 * those indices, so their output only fits together when it comes from one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex;

/// <summary>
/// Vertical-axis cylinder domain for blockMesh. A Cartesian core square, optionally rounded by a
/// radial core morph, sits at the centre; its boundary ring is projected onto the outer circle to
/// form the perimeter blocks. Layers are graded vertically, and the perimeter blocks are graded
/// radially between the core and the circle.
/// </summary>
public sealed class CylinderDomainCore
{
    // State computed during construction (non-nullable, initialized in constructor)
    private int[][] _coreRing;
    /// <summary>
    /// Per layer (0 floor, 1 top): the core ring points pushed out onto the circle along their own
    /// bearing, in the same order as _coreRing.
    /// </summary>
    private int[][] _outerRing;
    /// <summary>
    /// Per layer: (d+1)×(d+1) core point indices stored row by row, where point (i, j) sits at
    /// j*(d+1)+i, with i along X and j along Y.
    /// </summary>
    private int[][] _coreGrid;

    /// <summary>
    /// One entry per outer side segment k, matching the order of SideQuads and the patch{k} names
    /// in BuildBoundary.
    /// </summary>
    private readonly List<Vec3> _sideFaceNormals = new();
    /// <summary>
    /// The position of a point in this list is its blockMesh vertex label, because BuildVertices
    /// writes the list in order.
    /// </summary>
    private readonly List<Vec3> _vertices = new();

    /// <summary><paramref name="sizeInnerRect"/> 0 sizes the inner core square at 35 % of the radius.</summary>
    public CylinderDomainCore(
        Aabb buildings,
        Aabb? terrain,
        double coreBlockSize,
        double sizeInnerRect = 0.0,
        double sizeOuterCirc = 0.0,
        double sizeHeight = 0.0,
        double radialMultiplier = 2.0,
        int divisionsX = 1,
        double perimGrading = 1.3,
        double coreRoundness = 0.65,
        double verticalGrading = 1.0)
    {
        // Throws only when all three extents are non-positive. A box with real width but zero
        // height passes here, and is rejected later if Height resolves to zero or less.
        if (buildings.Size.X <= 0 && buildings.Size.Y <= 0 && buildings.Size.Z <= 0)
        {
            throw new ArgumentException("The cylinder domain needs building geometry with real extents.", nameof(buildings));
        }

        if (coreBlockSize <= 0)
        {
            throw new ArgumentException("Core block size must be positive.", nameof(coreBlockSize));
        }

        // Zero means automatic sizing; any positive size smaller than one core block is refused.
        if (sizeInnerRect > 0 && sizeInnerRect < coreBlockSize)
        {
            throw new ArgumentException(
                "The inner core size must be at least the core block size (or 0 for automatic sizing).",
                nameof(sizeInnerRect));
        }

        // A perimeter grading below 1 is raised to 1, while any positive vertical grading is kept
        // as given, including values below 1.
        GradingPerim = perimGrading < 1.0 ? 1.0 : perimGrading;
        GradingVertical = verticalGrading <= 0 ? 1.0 : verticalGrading;
        CoreRoundness = Math.Clamp(coreRoundness, 0.0, 1.0);
        DivisionsX = Math.Max(1, divisionsX);
        CellSize = coreBlockSize;
        // True only when terrain is given and has a positive X or Y extent; otherwise the
        // buildings box supplies the centre.
        HasTerrain = terrain is { Size.X: > 0 } or { Size.Y: > 0 };
        // The floor of the cylinder lies at the minimum Z of whichever box is chosen.
        CenterGround = HasTerrain
            ? new Vec3(
                (terrain!.Value.Min.X + terrain.Value.Max.X) * 0.5,
                (terrain.Value.Min.Y + terrain.Value.Max.Y) * 0.5,
                terrain.Value.Min.Z)
            : new Vec3(
                (buildings.Min.X + buildings.Max.X) * 0.5,
                (buildings.Min.Y + buildings.Max.Y) * 0.5,
                buildings.Min.Z);

        // This order is required: Height reads CenterGround.Z, and Build reads Radius, SizeInnerR
        // and DivsRadial.
        ComputeDomainDimensions(buildings, sizeHeight, sizeOuterCirc, sizeInnerRect, coreBlockSize, radialMultiplier);
        Build();
    }

    public double Radius { get; private set; }
    public double Height { get; private set; }
    public double SizeInnerR { get; private set; }
    /// <summary>
    /// Number of core cells along one side of the core square; the ring then has 4×DivsRadial
    /// points.
    /// </summary>
    public int DivsRadial { get; private set; }
    public int DivisionsZ { get; private set; }
    /// <summary>
    /// Number of radial divisions in each perimeter block, from the core ring out to the circle.
    /// </summary>
    public int DivPerim { get; private set; }
    public double CellSize { get; }
    public Vec3 CenterGround { get; }
    public bool HasTerrain { get; }
    public Vec3 LocationInMesh { get; private set; }

    /// <summary>
    /// Axis-aligned box that encloses the circle, running from the floor up to the top.
    /// </summary>
    public Aabb Bounds => new(
        new Vec3(CenterGround.X - Radius, CenterGround.Y - Radius, CenterGround.Z),
        new Vec3(CenterGround.X + Radius, CenterGround.Y + Radius, CenterGround.Z + Height));

    /// <summary>Outward unit normal of each outer side segment, in the ring's vertex order.</summary>
    public IReadOnlyList<Vec3> SideFaceNormals => _sideFaceNormals;

    /// <summary>Surface meshes built from the same vertex indexing as the block mesh: the core
    /// ground, the perimeter ring ground on its own, and the complete domain boundary.</summary>
    public STLMesh GroundMesh { get; private set; }
    public STLMesh GroundPerimeterMesh { get; private set; }
    public STLMesh DomainMesh { get; private set; }

    /// <summary>
    /// Stays null unless EstimateAspectRatioWarning finds an estimate above its limit.
    /// </summary>
    public string? QualityWarning { get; private set; }
    public int DivisionsX { get; }
    private double GradingPerim { get; }
    private double GradingVertical { get; }
    private double CoreRoundness { get; }

    /// <summary>
    /// Points added per layer: the core grid plus the outer ring. For d = 4 that is 25 + 16 = 41.
    /// </summary>
    private int PerLayer => (DivsRadial + 1) * (DivsRadial + 1) + (4 * DivsRadial);
    /// <summary>
    /// The boundary of a (d+1)×(d+1) grid has 4d points, so d = 4 gives 16 ring and perimeter
    /// entries.
    /// </summary>
    private int RingCount => 4 * DivsRadial;

    private void ComputeDomainDimensions(
        Aabb bBox,
        double sizeHeight,
        double sizeOuterCirc,
        double sizeInnerRect,
        double coreBlockSize,
        double radialMultiplier)
    {
        double width = bBox.Size.X;
        double depth = bBox.Size.Y;
        double height = bBox.Size.Z;

        // The default height is six building heights plus the gap between the building base and
        // the floor. For example, a building 20 tall whose base is 2 above the floor gives 122.
        Height = sizeHeight > 0 ? sizeHeight : (6.0 * height + (bBox.Min.Z - CenterGround.Z));

        if (sizeOuterCirc > 0)
        {
            Radius = sizeOuterCirc;
        }
        else
        {
            // The radius is the larger of two estimates. For a 30×40 footprint (diagonal 50), a
            // building height of 20 and Height 120, this one is 50·20·100/3/120/2 ≈ 138.9, while
            // the next one is 15.5·20 + 40 = 350, so Radius becomes 350.
            double sizeXY = Math.Sqrt(width * width + depth * depth) * height * 100.0 / 3.0 / Height / 2.0;
            double sizeXY_2 = 15.5 * height + depth;
            Radius = Math.Max(sizeXY, sizeXY_2);
        }

        // SizeInnerR is the half-width of the core square, since the grid runs from −SizeInnerR to
        // +SizeInnerR. With R = 350 it defaults to 122.5.
        SizeInnerR = sizeInnerRect > 0 ? sizeInnerRect : Radius * 0.35;

        // The division count is truncated and kept at least 1. For example, 122.5 / 5 × 2 = 49.
        DivsRadial = Math.Max(1, (int)(SizeInnerR / coreBlockSize * radialMultiplier));
        // √2·SizeInnerR is the distance to an unrounded core corner. The 10 % margin keeps every
        // point of the circle outside the core point it is projected from.
        double minRadius = Math.Sqrt(2.0 * SizeInnerR * SizeInnerR) * 1.1;
        if (Radius < minRadius)
        {
            Radius = minRadius;
        }

        // Checked after the radius work, because Height can be non-positive when the buildings are
        // flat or lie below the floor and no explicit height is given.
        if (Height <= 0)
        {
            throw new ArgumentException(
                $"The cylinder domain height resolved to {Height:0.###}. Give an explicit height, or " +
                "supply buildings with a real Z extent.");
        }
    }

    private void Build()
    {
        int d = DivsRadial;
        // Grid spacing of the square before any rounding: 2·SizeInnerR over d cells.
        double step = 2.0 * SizeInnerR / d;
        // The point sits 0.6 R from the centre along +X, at mid-Y, and 0.1 below the top.
        LocationInMesh = new Vec3(
            CenterGround.X + this.Radius * 0.6,
            CenterGround.Y,
            CenterGround.Z + Height - 0.1);

        // Each array has two slots, 0 for the floor and 1 for the top.
        _coreGrid = new int[2][];
        _coreRing = new int[2][];
        _outerRing = new int[2][];

        // Per bounding layer (floor, top): the core grid (morphed by the core morph), its boundary
        // ring, and that ring projected onto the outer circle.
        for (int layer = 0; layer < 2; layer++)
        {
            double z = CenterGround.Z + (layer == 0 ? 0.0 : Height);

            // The same d+1 columns are used by BoundaryWalk lookups and by CoreQuads.
            var grid = new int[((d + 1) * (d + 1))];
            for (int j = 0; j <= d; j++)
            {
                for (int i = 0; i <= d; i++)
                {
                    double dx = -SizeInnerR + (i * step);
                    double dy = -SizeInnerR + (j * step);
                    // The morph only scales the offset from the centre, so each point keeps its
                    // bearing and moves only radially.
                    double core = CoreMorphScale(dx, dy);
                    grid[(j * (d + 1)) + i] = AddVertex(new Vec3(
                        CenterGround.X + (dx * core),
                        CenterGround.Y + (dy * core),
                        z));
                }
            }

            _coreGrid[layer] = grid;

            // Walk the core boundary counter-clockwise and push every boundary point onto the
            // circle keeping its bearing.
            var walk = BoundaryWalk(d);
            var ring = new int[RingCount];
            var outer = new int[RingCount];
            for (int k = 0; k < RingCount; k++)
            {
                ring[k] = grid[(walk[k].Item2 * (d + 1)) + walk[k].Item1];
                Vec3 v = _vertices[ring[k]];
                double ux = v.X - CenterGround.X;
                double uy = v.Y - CenterGround.Y;
                double len = Math.Sqrt((ux * ux) + (uy * uy));
                // Guards the division by len below. The ring point's unit direction is needed to
                // place it on the circle.
                if (len < 1E-12)
                {
                    throw new InvalidOperationException(
                        "A core boundary point coincides with the domain centre; the perimeter ring cannot be projected onto the circle.");
                }

                // Places the point at distance Radius along the ring point's bearing, at the same
                // height z.
                outer[k] = AddVertex(new Vec3(
                    CenterGround.X + (ux / len * Radius),
                    CenterGround.Y + (uy / len * Radius),
                    z));
            }

            _coreRing[layer] = ring;
            _outerRing[layer] = outer;
        }

        // This equals step, the unrounded core cell size. For example, Height 122 with cells of 5
        // gives 24 vertical divisions.
        double cellSizeCore = 2.0 * (SizeInnerR / d);
        DivisionsZ = Math.Max(1, (int)(Height / cellSizeCore));

        // Radial divisions grade from the first core ring side length across the radial distance
        // at the perimeter ratio.
        double sideMin = (_vertices[_coreRing[0][1]] - _vertices[_coreRing[0][0]]).Length;
        double radialLength = (_vertices[_outerRing[0][0]] - _vertices[_coreRing[0][0]]).Length;
        DivPerim = BlockMeshGrading.GeometricDivisions(radialLength, sideMin, GradingPerim);

        // Each normal uses the midpoint of the straight chord between two consecutive outer
        // points, not the arc. It falls back to +X if that midpoint lies on the centre.
        for (int k = 0; k < RingCount; k++)
        {
            Vec3 corner1 = _vertices[_outerRing[0][k]];
            Vec3 corner2 = _vertices[_outerRing[0][(k + 1) % RingCount]];
            double mx = ((corner1.X + corner2.X) * 0.5) - CenterGround.X;
            double my = ((corner1.Y + corner2.Y) * 0.5) - CenterGround.Y;
            double lenn = Math.Sqrt((mx * mx) + (my * my));
            _sideFaceNormals.Add(lenn < 1E-12 ? new Vec3(1.0, 0.0, 0.0) : new Vec3(mx / lenn, my / lenn, 0.0));
        }

        // Both steps depend on DivisionsZ, DivPerim and the rings, which are set above.
        EstimateAspectRatioWarning(cellSizeCore, radialLength);
        BuildSurfaceMeshes();
    }

    /// <summary>
    /// Core boundary point indices in counter-clockwise order starting at (+H, +H) (grid cell
    /// indices; the grid has d+1 columns).
    /// </summary>
    internal static (int, int)[] BoundaryWalk(int d)
    {
        // For d = 2 the walk is (2,2),(1,2),(0,2),(0,1),(0,0),(1,0),(2,0),(2,1): top edge going
        // −X, then left edge down, bottom edge going +X, then right edge up, for 4d points in all.
        var walk = new List<(int, int)>(4 * d);
        for (int i = d; i >= 0; i--)
        {
            walk.Add((i, d));
        }

        for (int j = d - 1; j >= 0; j--)
        {
            walk.Add((0, j));
        }

        for (int i = 1; i <= d; i++)
        {
            walk.Add((i, 0));
        }

        // Stops at d−1 so the starting corner (d, d) is not added twice.
        for (int j = 1; j <= d - 1; j++)
        {
            walk.Add((d, j));
        }

        return walk.ToArray();
    }

    /// <summary>
    /// Scale applied to a core point's offset from the centre. It blends from 1 at the centre
    /// toward max(|dx|,|dy|)/r at the square's boundary, weighted by the roundness; at roundness 1
    /// the square's boundary lands on a circle of radius SizeInnerR. Undeformed at roundness 0 and
    /// at the square centre.
    /// </summary>
    private double CoreMorphScale(double dx, double dy)
    {
        // Worked example with roundness 1 and SizeInnerR 10. The corner (10, 10) has r ≈ 14.14,
        // blend 1 and ratio 0.707, so it scales by 0.707 to distance 10. The edge midpoint (10, 0)
        // has ratio 1 and does not move. The point (5, 5) scales by 1 + 0.5·(−0.293) ≈ 0.854.
        if (CoreRoundness <= 1E-9 || SizeInnerR <= 0)
        {
            return 1.0;
        }

        double r = Math.Sqrt((dx * dx) + (dy * dy));
        if (r < 1E-9)
        {
            return 1.0;
        }

        // Reaches 1 on the square's boundary, so the full roundness applies only there.
        double blend = Math.Min(1.0, Math.Max(Math.Abs(dx), Math.Abs(dy)) / SizeInnerR);
        double axialRatio = Math.Max(Math.Abs(dx), Math.Abs(dy)) / r;

        return 1.0 + (blend * CoreRoundness * (axialRatio - 1.0));
    }

    /// <summary>
    /// Returns the new point's position in the list, which is also its blockMesh vertex label.
    /// </summary>
    private int AddVertex(Vec3 v)
    {
        _vertices.Add(v);
        return _vertices.Count - 1;
    }

    /// <summary>
    /// Rough worst-case aspect ratio of the background cells: the largest horizontal cell
    /// dimension (core, outermost radial or azimuthal) over the first vertical layer. Sets
    /// <see cref="QualityWarning"/> when the estimate exceeds the limit.
    /// </summary>
    private void EstimateAspectRatioWarning(double cellSizeCore, double radialLength)
    {
        // The vertical node fractions come from the grading helper; the estimate is dropped if
        // fewer than two nodes come back.
        if (DivisionsZ < 1 || Height <= 0)
        {
            return;
        }

        List<double> vertical = BlockMeshGrading.UniformAxisNodeFractions(GradingVertical, DivisionsZ);
        if (vertical is null || vertical.Count < 2)
        {
            return;
        }

        // Height of the first (floor) layer of cells.
        double smallestZCell = Height * (vertical[1] - vertical[0]);
        if (smallestZCell <= 1E-9)
        {
            return;
        }

        double worstHorizontal = cellSizeCore;
        if (DivPerim >= 2)
        {
            List<double> radial = BlockMeshGrading.UniformAxisNodeFractions(GradingPerim, DivPerim);
            if (radial is not null && radial.Count >= 2)
            {
                // Size of the outermost radial cell, taken from the last two radial node
                // fractions.
                worstHorizontal = radialLength * (radial[^1] - radial[^2]);
            }
        }

        // Arc length of one ring segment: circumference over 4d. For example, R 350 with d 49
        // gives about 11.2.
        double azimuthCell = DivsRadial > 0 ? Math.Tau * Radius / (4.0 * DivsRadial) : cellSizeCore;
        double estimate = Math.Max(cellSizeCore, Math.Max(worstHorizontal, azimuthCell)) / smallestZCell;
        const double aspectLimit = 60.0;
        if (estimate > aspectLimit)
        {
            QualityWarning =
                $"Estimated background max aspect ratio ~{estimate:F0} (Z divisions {DivisionsZ}, vertical " +
                $"grading {GradingVertical:F0}) exceeds ~{aspectLimit:F0}. The mesh still passes checkMesh " +
                "and this affects neither non-orthogonality nor skewness, but very thin near-ground cells can " +
                "slow SIMPLE convergence — lower the vertical grading or the Z resolution if it struggles.";
        }
    }

    /// <summary>
    /// Each quad is written as two triangles with its own copied points. Floor and side quads are
    /// flipped and top quads are not, so that with the counter-clockwise ring order every normal
    /// points out of the cylinder.
    /// </summary>
    private void BuildSurfaceMeshes()
    {
        GroundMesh = new STLMesh();
        GroundPerimeterMesh = new STLMesh();
        DomainMesh = new STLMesh();

        foreach (int[] quad in CoreQuads(0))
        {
            AddQuad(GroundMesh, quad, flip: true);
        }

        foreach (int[] quad in PerimeterQuads(0))
        {
            AddQuad(GroundPerimeterMesh, quad, flip: true);
        }

        foreach (int[] quad in PerimeterQuads(0))
        {
            AddQuad(DomainMesh, quad, flip: true);
        }

        foreach (int[] quad in CoreQuads(0))
        {
            AddQuad(DomainMesh, quad, flip: true);
        }

        foreach (int[] quad in PerimeterQuads(1))
        {
            AddQuad(DomainMesh, quad, flip: false);
        }

        foreach (int[] quad in CoreQuads(1))
        {
            AddQuad(DomainMesh, quad, flip: false);
        }

        foreach (int[] quad in SideQuads())
        {
            AddQuad(DomainMesh, quad, flip: true);
        }
    }

    /// <summary>
    /// Splits the quad along its 0–2 diagonal. Flipping reverses the winding of both triangles.
    /// </summary>
    private void AddQuad(STLMesh mesh, int[] quad, bool flip)
    {
        int baseIndex = mesh.Vertices.Count;
        foreach (int vi in quad)
        {
            var v = _vertices[vi];
            mesh.Vertices.Add([v.X, v.Y, v.Z]);
        }

        if (flip)
        {
            mesh.Faces.Add([baseIndex + 0, baseIndex + 2, baseIndex + 1]);
            mesh.Faces.Add([baseIndex + 0, baseIndex + 3, baseIndex + 2]);
        }
        else
        {
            mesh.Faces.Add([baseIndex + 0, baseIndex + 1, baseIndex + 2]);
            mesh.Faces.Add([baseIndex + 0, baseIndex + 2, baseIndex + 3]);
        }
    }

    /// <summary>
    /// One quad per core cell, d×d in all, with its corners counter-clockwise as seen from above.
    /// </summary>
    private IEnumerable<int[]> CoreQuads(int layer)
    {
        int d = DivsRadial;
        int[] grid = _coreGrid[layer];
        for (int j = 0; j < d; j++)
        {
            for (int i = 0; i < d; i++)
            {
                yield return
                [
                    grid[(j * (d + 1)) + i],
                    grid[(j * (d + 1)) + i + 1],
                    grid[((j + 1) * (d + 1)) + i + 1],
                    grid[((j + 1) * (d + 1)) + i]
                ];
            }
        }
    }

    /// <summary>
    /// 4d quads that bridge the core ring and the outer ring. The modulo closes the ring by joining
    /// the last point to the first.
    /// </summary>
    private IEnumerable<int[]> PerimeterQuads(int layer)
    {
        for (int k = 0; k < RingCount; k++)
        {
            int next = (k + 1) % RingCount;
            yield return
            [
                _coreRing[layer][k],
                _outerRing[layer][k],
                _outerRing[layer][next],
                _coreRing[layer][next]
            ];
        }
    }

    /// <summary>
    /// Vertical quads between the floor and top outer rings, one per ring segment.
    /// </summary>
    private IEnumerable<int[]> SideQuads()
    {
        for (int k = 0; k < RingCount; k++)
        {
            int next = (k + 1) % RingCount;
            yield return
            [
                _outerRing[0][k],
                _outerRing[1][k],
                _outerRing[1][next],
                _outerRing[0][next]
            ];
        }
    }

    /// <summary>
    /// Written in _vertices order, so the labels used in blocks, patches and arcs match these
    /// points.
    /// </summary>
    public Foamist BuildVertices()
    {
        var output = new Foamist();
        foreach (Vec3 v in _vertices)
        {
            output.AddValue($"({F(v.X)} {F(v.Y)} {F(v.Z)})");
        }

        return output;
    }

    /// <summary>
    /// Blocks are written in a fixed order: 4d perimeter hexes first, then d×d core hexes. Each
    /// core hex gets DivisionsX cells in X and in Y, and graded DivisionsZ cells in Z.
    /// </summary>
    public Foamist BuildBlocks()
    {
        var output = new Foamist();
        var perimQuads = PerimeterQuads(0).ToList();
        var perimQuadsTop = PerimeterQuads(1).ToList();

        for (int k = 0; k < perimQuads.Count; k++)
        {
            output.AddValue(PerimeterHexBlock(perimQuads[k], perimQuadsTop[k]));
        }

        var coreQuads = CoreQuads(0).ToList();
        var coreQuadsTop = CoreQuads(1).ToList();
        for (int k = 0; k < coreQuads.Count; k++)
        {
            output.AddValue(
                $"hex ({string.Join(" ", HexOrder(coreQuads[k], coreQuadsTop[k]))}) " +
                $"({DivisionsX} {DivisionsX} {DivisionsZ}) " +
                $"simpleGrading (1 1 {F(GradingVertical)})");
        }

        return output;
    }

    /// <summary>
    /// Each side segment becomes its own patch, and the name patch{i} uses the same index as
    /// SideFaceNormals. The top faces form the patch named frontAndBack, and the floor faces form a
    /// wall named ground.
    /// </summary>
    public Foamist BuildBoundary()
    {
        var output = new Foamist();

        var sideQuads = SideQuads().ToList();
        for (int i = 0; i < sideQuads.Count; i++)
        {
            var patch = new Foamonary();
            patch.AddValue("type", "patch");
            var faces = new Foamist();
            faces.AddValue(Quad(sideQuads[i]));
            patch.AddFoamist("faces", faces);
            output.AddFoamanary($"patch{i}", patch);
        }

        var top = new Foamonary();
        top.AddValue("type", "patch");
        var topFaces = new Foamist();
        foreach (int[] q in PerimeterQuads(1))
        {
            topFaces.AddValue(Quad(q));
        }

        foreach (int[] q in CoreQuads(1))
        {
            topFaces.AddValue(Quad(q));
        }

        top.AddFoamist("faces", topFaces);
        output.AddFoamanary("frontAndBack", top);

        var ground = new Foamonary();
        ground.AddValue("type", "wall");
        var groundFaces = new Foamist();
        foreach (int[] q in PerimeterQuads(0))
        {
            groundFaces.AddValue(Quad(q));
        }

        foreach (int[] q in CoreQuads(0))
        {
            groundFaces.AddValue(Quad(q));
        }

        ground.AddFoamist("faces", groundFaces);
        output.AddFoamanary("ground", ground);

        return output;
    }

    /// <summary>
    /// Arcs along the outer circle between consecutive outer ring vertices, on both layers.
    /// Emits nothing for a degenerate Radius ≤ 0.
    /// </summary>
    public Foamist BuildEdges()
    {
        // Each arc is given by its angular midpoint on the circle, so blockMesh bends the segment
        // between two outer ring points.
        var output = new Foamist();
        if (Radius <= 0)
        {
            return output;
        }

        for (int layer = 0; layer < 2; layer++)
        {
            double z = CenterGround.Z + (layer == 0 ? 0.0 : Height);
            for (int k = 0; k < RingCount; k++)
            {
                int a = _outerRing[layer][k];
                int b = _outerRing[layer][(k + 1) % RingCount];
                Vec3 pa = _vertices[a];
                Vec3 pb = _vertices[b];
                double start = Math.Atan2(pa.Y - CenterGround.Y, pa.X - CenterGround.X);
                double span = Math.Atan2(pb.Y - CenterGround.Y, pb.X - CenterGround.X) - start;
                // Wraps the angle difference into [−π, π] so the arc takes the short way round.
                // For example, going from 170° to −170° gives −340°, which wraps to +20°.
                while (span > Math.PI)
                {
                    span -= 2.0 * Math.PI;
                }

                while (span < -Math.PI)
                {
                    span += 2.0 * Math.PI;
                }

                if (Math.Abs(span) < 1E-9)
                {
                    continue; // degenerate segment
                }

                double mid = start + (span / 2.0);
                output.AddValue(
                    $"arc {a} {b} ({F(CenterGround.X + (Radius * Math.Cos(mid)))} " +
                    $"{F(CenterGround.Y + (Radius * Math.Sin(mid)))} {F(z)})");
            }
        }

        return output;
    }

    /// <summary>
    /// Writes the four vertex labels of a face in their stored order, without reordering them.
    /// </summary>
    private static string Quad(int[] q) => $"({q[0]} {q[1]} {q[2]} {q[3]})";

    /// <summary>
    /// Hex for a perimeter block: the in-plane direction more aligned with the outward radial gets
    /// <see cref="DivPerim"/> divisions and the perimeter grading (inverted when that edge points
    /// inward); the other in-plane direction gets <see cref="DivisionsX"/> ungraded divisions.
    /// </summary>
    private string PerimeterHexBlock(int[] bottom, int[] top)
    {
        // Uses the grading when the radial edge points outward and its inverse when it points
        // inward, so the cell growth follows the same outward direction either way.
        string Grade(double dot) => F(dot >= 0 ? GradingPerim : 1.0 / GradingPerim);

        int[] vertices = HexOrder(bottom, top);

        // p1 − p0 and p3 − p0 give the hex's local X and Y edge directions in the plane.
        Vec3 p0 = _vertices[vertices[0]];
        Vec3 p1 = _vertices[vertices[1]];
        Vec3 p3 = _vertices[vertices[3]];
        // The centre of the bottom face fixes the outward radial direction used for both dot
        // products.
        double cx = (_vertices[vertices[0]].X + _vertices[vertices[1]].X +
            _vertices[vertices[2]].X + _vertices[vertices[3]].X) * 0.25;
        double cy = (_vertices[vertices[0]].Y + _vertices[vertices[1]].Y +
            _vertices[vertices[2]].Y + _vertices[vertices[3]].Y) * 0.25;
        Vec3 radial = new(cx - CenterGround.X, cy - CenterGround.Y, 0);
        radial = radial.Length < 1E-12 ? new Vec3(1, 0, 0) : radial.Unitized();
        Vec3 edgeX = new(p1.X - p0.X, p1.Y - p0.Y, 0);
        Vec3 edgeY = new(p3.X - p0.X, p3.Y - p0.Y, 0);
        double dotX = Vec3.Dot(edgeX, radial);
        double dotY = Vec3.Dot(edgeY, radial);
        // When the X edge is at least as radial as the Y edge, X gets DivPerim and the grading,
        // and Y gets DivisionsX; otherwise the two are swapped.
        bool azimuthOnX = Math.Abs(dotX) >= Math.Abs(dotY);
        string divX = azimuthOnX
            ? DivPerim.ToString(CultureInfo.InvariantCulture)
            : DivisionsX.ToString(CultureInfo.InvariantCulture);
        string divY = azimuthOnX
            ? DivisionsX.ToString(CultureInfo.InvariantCulture)
            : DivPerim.ToString(CultureInfo.InvariantCulture);
        string gradeX = azimuthOnX ? Grade(dotX) : "1";
        string gradeY = azimuthOnX ? "1" : Grade(dotY);

        return
            $"hex ({string.Join(" ", vertices)}) ({divX} {divY} {DivisionsZ}) " +
            $"simpleGrading ({gradeX} {gradeY} {F(GradingVertical)})";
    }

    /// <summary>Picks, of four vertex orderings of the hex, the one with the smallest signed volume.</summary>
    private int[] HexOrder(int[] bottom, int[] top)
    {
        // The four variants cover keeping or reversing the winding of the bottom face and of the
        // top face. Vertex 0 is always bottom[0] and vertex 4 is always top[0].
        var variants = new[]
        {
            new[] { bottom[0], bottom[3], bottom[2], bottom[1], top[0], top[1], top[2], top[3] },
            new[] { bottom[0], bottom[1], bottom[2], bottom[3], top[0], top[1], top[2], top[3] },
            new[] { bottom[0], bottom[3], bottom[2], bottom[1], top[0], top[3], top[2], top[1] },
            new[] { bottom[0], bottom[1], bottom[2], bottom[3], top[0], top[3], top[2], top[1] }
        };

        int best = 0;
        double bestVolume = double.PositiveInfinity;
        for (int i = 0; i < variants.Length; i++)
        {
            double volume = SignedHexVolume(variants[i]);
            // The comparison is strict, so on a tie the earlier variant is kept.
            if (volume < bestVolume)
            {
                bestVolume = volume;
                best = i;
            }
        }

        return variants[best];
    }

    /// <summary>
    /// Sums five tetrahedra that split the hex: four corner tetrahedra and one central tetrahedron.
    /// </summary>
    private double SignedHexVolume(int[] hex)
    {
        var p = new Vec3[8];
        for (int i = 0; i < 8; i++)
        {
            p[i] = _vertices[hex[i]];
        }

        return Tet(p[0], p[1], p[3], p[4]) + Tet(p[1], p[2], p[3], p[6]) +
            Tet(p[1], p[4], p[5], p[6]) + Tet(p[3], p[4], p[6], p[7]) + Tet(p[1], p[3], p[4], p[6]);
    }

    /// <summary>
    /// Signed volume from the scalar triple product divided by 6.
    /// </summary>
    private static double Tet(Vec3 a, Vec3 b, Vec3 c, Vec3 d) =>
        Vec3.Dot(a - d, Vec3.Cross(b - d, c - d)) / 6.0;

    /// <summary>
    /// Invariant culture with at most six decimals and no trailing zeros, so 1.3 prints as "1.3"
    /// and 2.0 as "2".
    /// </summary>
    private static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}
