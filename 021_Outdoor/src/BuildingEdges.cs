using System;
using System.Collections.Generic;
using System.Globalization;
using GalsaNex;
using Rhino.Geometry;
using System.Text;

namespace Outdoor;

/// <summary>
///     The feature curves of a building export are its edges with the part below
///     ground sheared off: only the part above ground is handed to feature
///     extraction. The building surface itself is left unchanged.
/// </summary>
internal static class BuildingEdges
{
    /// <summary>
    ///     The triangulated surface feature extraction is run on. It is written to
    ///     <c>constant/triSurface</c>, the building feature block is pointed at
    ///     <c>building_edges.eMesh</c> and the building's extraction entry is swapped
    ///     for <c>building_edges.stl</c> (see <see cref="Apply" />).
    /// </summary>
    public const string SurfaceName = "building_edges";

    /// <summary>Vertices within this of the terrain are not “below” it.</summary>
    public const double Tolerance = 0.01;

    /// <summary>The part of <paramref name="buildings" /> above the ground.</summary>
    /// <returns>
    ///     A trim without a mesh when nothing is buried; otherwise the
    ///     above-ground triangles of <paramref name="buildings" />.
    /// </returns>
    public static Trim AboveGround(Mesh buildings, Mesh terrain)
    {
        if (buildings == null || buildings.Faces.Count == 0 || terrain == null || terrain.Faces.Count == 0)
            return new Trim(null, 0, 0);

        var points = buildings.Vertices.ToPoint3dArray();

        //  How far below the terrain each vertex is, read from a plan index of the
        //  terrain. A vertex the index does not hold is assumed above.
        var box = buildings.GetBoundingBox(true);
        var grid = new TerrainFloor.PlanRect(
            Plane.WorldXY,
            new Interval(box.Min.X, box.Max.X),
            new Interval(box.Min.Y, box.Max.Y));
        // A 1/256 share of the larger plan side, never below 0.001; e.g. a 512 m wide footprint
        // gives a 2 m cell.
        var resolution = Math.Max(Math.Max(grid.X.Length, grid.Y.Length) / 256, 0.001);
        // The index covers the building footprint grown by one cell, so vertices on the footprint
        // edge still find terrain.
        var plan = new TerrainFloor.PlanIndex(terrain, grid.Grown(resolution), resolution);

        var depth = new double[points.Length];
        var buried = 0;
        var deepest = 0.0;
        for (var i = 0; i < points.Length; i++)
        {
            // A vertex with no terrain below it gets positive infinity and so always counts as
            // above.
            depth[i] = plan.TryHeight(points[i].X, points[i].Y, out var ground)
                ? points[i].Z - ground
                : double.PositiveInfinity;
            if (Math.Abs(depth[i]) <= Tolerance) depth[i] = 0; // *on* the ground is above it
            // Written as a negated comparison so a NaN depth is treated as above, not buried.
            if (!(depth[i] < 0)) continue;
            buried++;
            deepest = Math.Max(deepest, -depth[i]);
        }

        // Nothing buried: the caller keeps the drawn building surface as it is.
        if (buried == 0) return new Trim(null, 0, 0);

        var above = new Mesh();
        // Double precision keeps cut points exactly as computed, so the welding dictionary matches
        // them bit for bit.
        above.Vertices.UseDoublePrecisionVertices = true;

        //  Corners and crossing points shared by neighbouring faces are welded to
        //  a single vertex.
        var welded = new Dictionary<Point3d, int>();
        var polygon = new List<Point3d>(4);

        //  Sutherland-Hodgman against the terrain: keep what is above it, and put
        //  a point wherever an edge crosses it, then fan the polygon into triangles.
        void Clip(int a, int b, int c)
        {
            polygon.Clear();
            var corner = new[] { a, b, c };
            for (var i = 0; i < 3; i++)
            {
                var from = corner[i];
                var to = corner[(i + 1) % 3];
                // Vertices on the ground (depth 0) are kept, and no cut is made next to them.
                if (depth[from] >= 0) polygon.Add(points[from]);
                // Only a strict sign change is cut; an edge touching the ground at one end adds no
                // extra point.
                if (depth[from] > 0 && depth[to] < 0 || depth[from] < 0 && depth[to] > 0)
                    polygon.Add(Cut(from, to));
            }

            // A clipped triangle has at most four points; slivers with near-zero area are dropped
            // rather than added as degenerate faces.
            for (var i = 1; i + 1 < polygon.Count; i++)
            {
                if (Vector3d.CrossProduct(polygon[i] - polygon[0], polygon[i + 1] - polygon[0]).Length <= 1e-12)
                    continue;
                above.Faces.AddFace(Vertex(polygon[0]), Vertex(polygon[i]), Vertex(polygon[i + 1]));
            }
        }

        //  Interpolated from the edge's own (lower, higher) vertex pair rather
        //  than (from, to) direction, so a crossing shared by two faces is the
        //  *same* double pair in both and welds to a single vertex.
        Point3d Cut(int x, int y)
        {
            var (lower, higher) = x < y ? (x, y) : (y, x);
            // An infinite depth cannot be interpolated, so the crossing snaps to whichever end is
            // above.
            if (double.IsInfinity(depth[lower]) || double.IsInfinity(depth[higher]))
                return depth[lower] >= 0 ? points[lower] : points[higher];
            // e.g. depths -1 and 3 give t = 0.25, a quarter of the way from the lower-index
            // vertex.
            var t = depth[lower] / (depth[lower] - depth[higher]);
            return points[lower] + t * (points[higher] - points[lower]);
        }

        int Vertex(Point3d p)
        {
            if (!welded.TryGetValue(p, out var key))
            {
                key = above.Vertices.Add(p);
                welded[p] = key;
            }

            return key;
        }

        foreach (var face in buildings.Faces)
        {
            //  Quads are clipped as two triangles (A B C and A C D).
            Clip(face.A, face.B, face.C);
            if (face.IsQuad) Clip(face.A, face.C, face.D);
        }

        // Normals are recomputed because the welded mesh has new vertices and none carry over from
        // the source.
        above.Normals.ComputeNormals();
        return new Trim(above, buried, deepest);
    }

    /// <summary>
    ///     Points <c>snappyHexMeshDict</c>'s building feature block at the
    ///     above-ground sheet, and swaps the building entry in
    ///     <c>surfaceFeaturesDict</c> for it. <paramref name="buildings" /> is left
    ///     untouched.
    /// </summary>
    /// <returns>
    ///     <c>false</c> when no building feature block names <c>building.eMesh</c>,
    ///     no building surface is listed for extraction, nothing is buried or
    ///     nothing remains above the ground.
    /// </returns>
    public static bool Apply(Case meshCase, Mesh buildings, Mesh terrain, StringBuilder log)
    {
        if (!TryFindBuildingFeatureSource(meshCase, out var feature, out var surfaces, out var surfaceKey))
            return false;

        var trim = AboveGround(buildings, terrain);
        // A null mesh means nothing is buried, so there is nothing to replace.
        if (trim.Above == null) return false;
        if (trim.Above.Faces.Count == 0)
        {
            //  Every building lies wholly below the terrain; the drawn curves are kept.
            log?.AppendLine("WARNING: every building lies wholly below the terrain - its feature edges were left as drawn.");
            return false;
        }

        var stl = GalreDorUtil.RhinoMeshToSTLMesh(trim.Above);
        meshCase.AddFileContainer(new MeshContainer(new Address(TopFolder.constant, new[] { "triSurface" }, SurfaceName), stl));

        // The block is only redirected after the sheet is added to the case, so it never names an
        // eMesh with no surface behind it.
        feature.AddValue("file", $"\"{SurfaceName}.eMesh\"");
        surfaces.content[surfaceKey] = $"\"{SurfaceName}.stl\"";

        log?.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Buildings reach up to {trim.Deepest:0.##} m below the terrain ({trim.BuriedVertices} vertices): " +
            $"their feature edges come from the part above ground ({SurfaceName}.stl), so snapping cannot pull " +
            $"wall points down onto the buried bases. building.stl is unchanged."));
        return true;
    }

    private static bool TryFindBuildingFeatureSource(Case meshCase,
        out Foamonary feature, out Foamist surfaces, out string surfaceKey)
    {
        feature = null;
        surfaces = null;
        surfaceKey = null;

        if (!meshCase.TryGetFileContainer(
                new Address(TopFolder.system, "snappyHexMeshDict"), out var dictionary, out _, false) ||
            dictionary.Foamonary == null ||
            !dictionary.Foamonary.TryGetFoamonary("castellatedMeshControls", out var controls) ||
            controls == null ||
            !controls.TryGetFoamonary("features", out var features) ||
            features is not Foamist)
            return false;

        foreach (var entry in features.content.Values)
        {
            if (entry is not Foamonary blueprint) continue;
            if (!blueprint.TryGetText("file", out var file) || file == null) continue;
            // Quotes and whitespace are stripped so both quoted and bare file names match.
            if (file.Trim().Trim('"') != "building.eMesh") continue;
            feature = blueprint;
            break;
        }

        if (feature == null) return false;

        if (!meshCase.TryGetFileContainer(
                new Address(TopFolder.system, "surfaceFeaturesDict"), out var extraction, out _, false) ||
            extraction.Foamonary == null ||
            !extraction.Foamonary.TryGetFoamonary("surfaces", out var extracted) ||
            extracted is not Foamist list)
            return false;

        foreach (var (key, value) in list.content)
        {
            // Only the first entry naming building.stl is swapped; any later duplicates are left
            // alone.
            if (value is string s && s.Trim().Trim('"') == "building.stl")
            {
                surfaces = list;
                surfaceKey = key;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     What <see cref="AboveGround" /> left, or why there is nothing to
    ///     replace the drawn surface with.
    /// </summary>
    /// <param name="Above">The building's above-ground part, or <c>null</c> when nothing is buried.</param>
    /// <param name="BuriedVertices">How many of the building's vertices lie below the terrain.</param>
    /// <param name="Deepest">How far below the terrain the deepest of them is, metres.</param>
    public sealed record Trim(Mesh Above, int BuriedVertices, double Deepest);
}
