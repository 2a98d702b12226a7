using System.Globalization;

namespace GalsaNex;

/// <summary>
/// The terrain's weld-free pieces as separate face zones, one per piece. The first piece keeps
/// <see cref="FirstZoneName"/>, and every further piece gets its own zone.
/// <see cref="FirstZoneName"/> and <see cref="SoilCellSetName"/> are the shared constants.
/// </summary>
public static class TerrainSurfaceZones
{
    /// <summary>The zone name of the first terrain piece.</summary>
    public const string FirstZoneName = "terrain_layer1";

    /// <summary>The cellSet that is removed from each piece's surface cell set.</summary>
    public const string SoilCellSetName = "addedCells_layer2";

    /// <summary>Piece n's zone/patch name; piece 0 keeps <see cref="FirstZoneName"/>.</summary>
    public static string ZoneName(int pieceIndex)
        => pieceIndex == 0 ? FirstZoneName : "terrain_surface" + (pieceIndex + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// This is the path relative to the case folder. It is quoted when written into topoSetDict.
    /// </summary>
    public static string SurfaceFile(string zoneName)
        => "constant/triSurface/" + zoneName + ".stl";

    /// <summary>
    /// Concatenates the pieces into one terrain mesh and assigns the surface materials.
    /// <paramref name="surfaceMaterials"/>: ONE material for the whole terrain, or exactly one per
    /// piece in the SAME order as <paramref name="pieces"/>. Every piece after the first is also
    /// returned as an extra zone.
    /// </summary>
    public static (Setting settings, STLMesh terrain, IReadOnlyList<TerrainSurfaceZone> extraZones, IReadOnlyList<string> warnings)
        Assemble(IReadOnlyList<STLMesh> pieces, IReadOnlyList<Setting> surfaceMaterials, string region = "terrain")
    {
        // Null and empty inputs are rejected before anything is built, so the terrain mesh is
        // never empty.
        if (pieces == null || pieces.Count == 0) throw new ArgumentException("at least one terrain piece", nameof(pieces));
        if (surfaceMaterials == null || surfaceMaterials.Count == 0) throw new ArgumentException("a surface material", nameof(surfaceMaterials));
        // Any other count is ambiguous. With 3 pieces, 1 or 3 materials pass and 2 throws.
        if (surfaceMaterials.Count != 1 && surfaceMaterials.Count != pieces.Count)
            throw new ArgumentException($"{pieces.Count} terrain piece(s) but {surfaceMaterials.Count} surface material(s): wire ONE material (applied to every piece) or exactly one per piece, in the same order.");
        // Pieces are concatenated in input order. That order is what pairs piece i with material i
        // and with ZoneName(i).
        var terrain = new STLMesh(pieces[0]);
        for (var i = 1; i < pieces.Count; i++) terrain.Append(pieces[i]);
        var settings = new Setting();
        var warnings = new List<string>();
        var extras = new List<TerrainSurfaceZone>();
        // With a single material every piece stays in FirstZoneName, so no extra zones are
        // returned even when there are several pieces.
        if (surfaceMaterials.Count == 1)
        {
            settings.AddSetting(MaterialZones.AssignZone(surfaceMaterials[0], region, FirstZoneName, out var warning, [ "terrain_layer2" ]));
            if (warning != null) warnings.Add(warning);
            return (settings, terrain, extras, warnings);
        }
        // Each material is assigned to its own piece's zone only.
        for (var i = 0; i < pieces.Count; i++)
        {
            // Piece 0 maps to terrain_layer1, piece 1 to terrain_surface2, piece 2 to
            // terrain_surface3.
            var name = ZoneName(i);
            settings.AddSetting(MaterialZones.AssignZone(surfaceMaterials[i], region, name, out var warning, [ "terrain_layer2" ]));
            // The warning is numbered from 1 to match how pieces are counted for the user.
            if (warning != null) warnings.Add($"piece {i + 1}: {warning}");
            // Piece 0 already owns FirstZoneName, so only later pieces need their own zones.
            if (i > 0) extras.Add(new TerrainSurfaceZone(name, pieces[i]));
        }
        return (settings, terrain, extras, warnings);
    }

    /// <summary>Adds the topoSet actions for one zone: a cellSet from the zone's surface, with the
    /// soil cell set removed, taken out of the earlier zones' cellZones and made into its own
    /// cellZone.</summary>
    public static void AddTopoSetActions(Setting setting, TerrainSurfaceZone zone, double surfaceThickness, IReadOnlyList<string> earlierZones, string region = "terrain")
    {
        var topo = new Address(TopFolder.system, region, "topoSetDict");
        Foamonary Step(string name, string type, string action, string source, Foamonary info)
        {
            var d = new Foamonary();
            d.AddValue("name", name);
            d.AddValue("type", type);
            d.AddValue("action", action);
            d.AddValue("source", source);
            d.AddFoamanary("sourceInfo", info);
            return d;
        }
        static Foamonary Set(string set) { var d = new Foamonary(); d.AddValue("set", set); return d; }
        void Action(Foamonary a) => setting.AddEntry(new Entry(topo, new EntryKey("actions"), a, true));
        var info = new Foamonary();
        info.AddValue("file", "\"" + SurfaceFile(zone.ZoneName) + "\"");
        // With includeCut, includeInside and includeOutside all false, only nearDistance selects
        // cells. The outside point just sits far above any terrain.
        info.AddValue("outsidePoints", "((0 0 1e5))");
        info.AddValue("includeCut", "false");
        info.AddValue("includeInside", "false");
        info.AddValue("includeOutside", "false");
        info.AddValue("useSurfaceOrientation", "false");
        // This takes cells within 1.2 times the surface thickness of the piece's surface. A
        // thickness of 0.5 gives a nearDistance of 0.6.
        info.AddValue("nearDistance", FoamFormat.Inv($"{surfaceThickness * 1.2}"));
        info.AddValue("curvature", "-100");
        // Keep these actions in this order. The set is built, the soil cells are taken out, the
        // earlier zones give up those cells, and then the new zone is created from the set.
        Action(Step(zone.ZoneName, "cellSet", "new", "surfaceToCell", info));
        Action(Step(zone.ZoneName, "cellSet", "delete", "cellToCell", Set(SoilCellSetName)));
        // The piece's cells are removed from the zones of the earlier pieces before its own zone is created.
        foreach (var earlier in earlierZones)
            Action(Step(earlier, "cellZoneSet", "delete", "setToCellZone", Set(zone.ZoneName)));
        // This comes last so that each cell ends up in exactly one terrain zone. Later pieces win
        // over earlier ones.
        Action(Step(zone.ZoneName, "cellZoneSet", "new", "setToCellZone", Set(zone.ZoneName)));
    }
}
