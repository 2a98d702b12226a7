using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalsaNex.Site.Mesh;

namespace GalsaNex.Site.Context;

/// <summary>
/// Writes a fetched site out for review: one Wavefront OBJ per layer for viewing in
/// ParaView or anything else, and a JSON document with the report and inventories. Both are
/// rendered from <see cref="SiteContextResult"/>, so they can be produced - and re-run -
/// without touching the network, which is the reason <see cref="SiteContextCache"/> exists.
/// </summary>
/// <remarks>
/// OBJ is <em>x</em> east, <em>y</em> north, <em>z</em> up, in <see cref="SiteFrame"/>
/// metres. It is unitless, has no CRS, and carries no site anywhere other than the mesh -
/// see SiteFrame.md for why, and for the coordinate rule. The JSON is the exception: its
/// positions are also given geographically, because that is what people will open in a GIS.
/// Both derive from the same stored metres, so neither can drift from the other.
/// </remarks>
public static class SiteContextExport
{
    /// <summary><c>v nan nan nan</c> is legal and an OBJ reader will happily drop it.</summary>
    private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Several meshes in one OBJ, each under its own object name, so a whole layer is one
    /// file but ParaView still lets you hide buildings without hiding trees. OBJ indices are
    /// global and 1-based, so the offset accumulates.
    /// </summary>
    public static void WriteObj(string path, IEnumerable<(string Name, TriMesh Mesh)> meshes)
    {
        StringBuilder sb = new StringBuilder();
        // OBJ carries no units or CRS, so this header line is the only place the frame is stated
        // for someone opening the file.
        sb.Append("# GalreDor site context - site metres (x east, y north), z relative to the ground at the centre\n");

        // OBJ vertex indices are 1-based and global to the file, so the offset starts at 1 and
        // grows by each mesh's vertex count. For example, a second mesh after 8 vertices has its
        // local face index 0 written as 9.
        int offset = 1;
        foreach ((string name, TriMesh mesh) in meshes)
        {
            // Spaces are replaced because an OBJ group name ends at whitespace; names that differ
            // only in spaces versus underscores become the same group.
            sb.Append("g ").Append(name.Replace(' ', '_')).Append('\n');
            foreach ((float x, float y, float z) in mesh.Vertices)
                sb.Append("v ").Append(F(x)).Append(' ').Append(F(y)).Append(' ').Append(F(z)).Append('\n');
            foreach ((int a, int b, int c) in mesh.Faces)
                sb.Append("f ").Append(a + offset).Append(' ').Append(b + offset).Append(' ').Append(c + offset).Append('\n');
            offset += mesh.Vertices.Count;
        }
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>One file per layer, so they can be switched off individually in ParaView.</summary>
    /// <returns>The paths written, in order.</returns>
    public static List<string> WriteLayers(string dir, SiteContextResult result)
    {
        Directory.CreateDirectory(dir);
        List<string> written = new List<string>();

        void Write(string name, IEnumerable<(string Name, TriMesh Mesh)> meshes)
        {
            List<(string, TriMesh)> list = meshes.ToList();
            // A layer with no meshes gets no file and is left out of the returned list, so callers
            // cannot assume every layer name appears.
            if (list.Count == 0) return;
            string p = Path.Combine(dir, name + ".obj");
            WriteObj(p, list);
            written.Add(p);
        }

        // Buildings without an id are named by their position in the list, so the names stay
        // unique within a run but may change if the building list changes.
        Write("buildings", result.Buildings.Select((b, i) => (b.Id ?? $"building_{i}", b.Solid)));
        if (result.Terrain != null) Write("terrain", new[] { ("terrain", result.Terrain) });
        Write("crowns", result.Crowns.Select((c, i) => ($"{c.Source}_{i}", c.Shell)));
        // Zone names are region plus class only; two zones that share both end up under the same
        // OBJ group name.
        Write("ground_zones", result.Zones.Select(z => ($"{z.Region}_{z.Class}", z.Mesh)));
        return written;
    }

    /// <summary>
    /// The report, the footprints and the inventories as one JSON document - everything a
    /// decision is made from, in one place, without the meshes.
    /// </summary>
    public static JsonObject ToJson(SiteContextResult result)
    {
        SiteFrame frame = result.Frame;

        JsonArray ring(IList<(double X, double Y)> points) => new JsonArray(
            points.Select(p => frame.ToGeographic(p.X, p.Y))
                .Select(c => (JsonNode)new JsonArray(Math.Round(c.Item1, 8), Math.Round(c.Item2, 8))).ToArray());

        JsonNode building(ContextBuilding b) => new JsonObject
        {
            ["id"] = b.Id,
            ["source"] = b.Source,
            ["height_m"] = Math.Round(b.HeightM, 3),
            ["height_kind"] = b.HeightKind,
            ["ground_z"] = Math.Round(b.GroundZ, 3),
            ["base_z"] = Math.Round(b.BaseZ, 3),
            ["top_z"] = Math.Round(b.TopZ, 3),
            ["ring_lonlat"] = ring(b.Ring),
        };

        JsonNode tree(ContextTree t) => new JsonObject
        {
            ["id"] = t.Id,
            ["kind"] = t.Kind,
            ["lon"] = Math.Round(frame.ToGeographic(t.X, t.Y).Item1, 8),
            ["lat"] = Math.Round(frame.ToGeographic(t.X, t.Y).Item2, 8),
            ["x"] = Math.Round(t.X, 3),
            ["y"] = Math.Round(t.Y, 3),
            ["ground_z"] = Math.Round(t.GroundZ, 3),
            ["height_m"] = t.HeightM,
            ["height_kind"] = t.HeightKind,
            ["crown_radius_m"] = t.CrownRadiusM,
            ["under_canopy_map"] = t.CoveredByCanopy,
        };

        JsonObject z0PerDirection = new JsonObject();
        // Keys come from the requested directions rather than from the results. If fewer roughness
        // values are stored than directions were requested, the missing entries are written as
        // null, not left out.
        for (int i = 0; i < result.Request.Directions.Count; i++)
            z0PerDirection[result.Request.Directions[i].ToString("0.###", CultureInfo.InvariantCulture)] =
                result.Z0PerDirection.Count > i ? result.Z0PerDirection[i] : null;

        var document = new JsonObject
        {
            ["report"] = JsonSerializer.SerializeToNode(result.Report),
            ["site_elevation_m"] = result.CentreElevationM,
            ["z0_per_direction"] = z0PerDirection,
            ["ground_zones"] = new JsonArray(result.Zones.Select(z => (JsonNode)new JsonObject
            {
                ["name"] = z.Region + "_" + z.Class,
                ["region"] = z.Region,
                ["class"] = z.Class,
                ["worldcover_code"] = z.Code,
                ["z0"] = z.Z0,
                ["area_fraction"] = z.AreaFraction,
                ["n_faces"] = z.Mesh.Faces.Count,
            }).ToArray()),
            ["buildings"] = new JsonArray(result.Buildings.Select(building).ToArray()),
            ["trees"] = new JsonArray(result.Trees.Select(tree).ToArray()),
        };
        return document;
    }
}
