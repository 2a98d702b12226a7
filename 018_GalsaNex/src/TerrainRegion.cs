using System.Globalization;

namespace GalsaNex;

/// <summary>
/// The solid terrain region, extruded in two layers from a supplied surface or a flat one made from
/// the domain floor.
/// </summary>
public class TerrainRegion : Region
{
    public STLMesh? Mesh { get; set; }

    /// <summary>
    /// Footprint of the open water whose cells are taken off the terrain zone; null when there is none.
    /// </summary>
    public Aabb? WaterFootprint { get; set; }

    public TerrainRegion(Setting setting, double thickness01, double thickness02, STLMesh? mesh = null) : this(setting, thickness01, thickness02, mesh, null) { }


    /// <summary>
    /// initial 'terrain' surface thickness
    /// </summary>
    public double Thickness01 { get; } = -1;

    /// <summary>
    /// 'terrain' thickness after extruded
    /// </summary>
    public double Thickness02 { get; } = -1;

    /// <summary>
    /// The surface zones carved into the terrain surface. Each gets its own meshes and topoSet
    /// actions chained after the terrain zones. Empty when none were given.
    /// </summary>
    public IReadOnlyList<TerrainSurfaceZone> SurfaceZones { get; } = Array.Empty<TerrainSurfaceZone>();

    /// <param name="carvedZones">
    /// Zones whose meshes are carved into the same terrain surface; null for none.
    /// </param>
    public TerrainRegion(Setting setting, double thickness01, double thickness02, STLMesh? mesh, IReadOnlyList<TerrainSurfaceZone>? carvedZones)
        : base("terrain", "solid", setting)
    {
        // Thickness01 and Thickness02 default to -1 and are only set here and in the copy
        // constructor.
        Thickness01 = thickness01;
        Thickness02 = thickness02;
        Mesh = mesh;

        // True exactly when the caller handed over a surface; a flat domain's surface is generated later.
        SuppliedMesh = mesh != null;

        SurfaceZones = carvedZones ?? Array.Empty<TerrainSurfaceZone>();

        if (Mesh != null)
        {
            var addr = new Address(TopFolder.constant, ["triSurface"], this.Name);
            AddFileContainer(new MeshContainer(addr, Mesh));
        }

        foreach (var zone in SurfaceZones)
            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, ["triSurface"], zone.ZoneName), zone.Mesh));

        var extrudeMeshAddr = new Address(TopFolder.system, this.Name, "extrudeMeshDict_terrain_layer1");
        // A supplied mesh is written as STL; without one the extrusion expects the .obj surface
        // made later.
        this.Setting.AddEntry(new(extrudeMeshAddr, new EntryKey("surface"), mesh != null ? "\"constant/triSurface/terrain.stl\"" : "\"constant/triSurface/terrain.obj\""));
        this.Setting.AddEntry(new(extrudeMeshAddr, new EntryKey("linearNormalCoeffs", "thickness"), thickness01.ToString(CultureInfo.InvariantCulture)));

        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "extrudeMeshDict_terrain_layer2"),
            new EntryKey("linearNormalCoeffs", "thickness"), thickness02.ToString(CultureInfo.InvariantCulture)));
    }

    public TerrainRegion(TerrainRegion toCopy) : base(toCopy)
    {
        Thickness01 = toCopy.Thickness01;
        Thickness02 = toCopy.Thickness02;

        if (toCopy.Mesh != null)
            Mesh = new(toCopy.Mesh);

        SuppliedMesh = toCopy.SuppliedMesh;
        // The zone list and the water footprint are shared with the source, not copied.
        SurfaceZones = toCopy.SurfaceZones;
        WaterFootprint = toCopy.WaterFootprint;
    }

    /// <summary>
    /// Whether the terrain surface is user-given rather than the default flat surface generated
    /// from the domain.
    /// </summary>
    public bool SuppliedMesh { get; }

    /// <summary>
    /// Margin for the terrain trim: 5% of the shorter domain side, at most one cell size and at
    /// least half a metre.
    /// </summary>
    public static double TrimMargin(OrientedBox domain, double cellSize) =>
        Math.Max(0.5, Math.Min(cellSize, 0.05 * Math.Min(domain.X.Length, domain.Y.Length)));

    /// <summary>
    /// Cuts the supplied terrain surface to the air domain's plan footprint expanded by
    /// <paramref name="margin"/>, and returns an explanation - null when nothing was cut.
    /// </summary>
    public string? TrimToFootprint(OrientedBox domain, double margin)
    {
        // Only a supplied, non-empty surface is trimmed; a generated flat floor already matches
        // the domain.
        if (!SuppliedMesh || Mesh == null || Mesh.Faces.Count == 0)
            return null;

        // A zero, negative or NaN margin is replaced by 1 m.
        if (!(margin > 0))
            margin = 1.0;

        var target = new Extent(domain.X.Min - margin, domain.X.Max + margin);
        var crossTarget = new Extent(domain.Y.Min - margin, domain.Y.Max + margin);

        var extent = OrientedBox.FromMesh(domain.Plane, Mesh);
        // A surface already inside the expanded footprint is left untouched and nothing is
        // reported.
        if (extent.X.Min >= target.Min && extent.X.Max <= target.Max
            && extent.Y.Min >= crossTarget.Min && extent.Y.Max <= crossTarget.Max)
            return null;

        // The clip tolerance is 5% of the margin, e.g. 0.25 m for a 5 m margin.
        var trimmed = MeshClip.ToPlanRect(Mesh, domain.Plane, target, crossTarget, 0.05 * margin);
        // If the clip removes everything, the original mesh is kept rather than writing an empty
        // surface.
        if (trimmed.Faces.Count == 0)
            return null;

        int was = Mesh.Faces.Count;

        var addr = new Address(TopFolder.constant, ["triSurface"], this.Name);
        // The registered STL container is swapped too, so the written file matches Mesh.
        if (TryGetFileContainer(addr, out var existing, out _) && existing is MeshContainer container)
            container.STLMesh = trimmed;

        Mesh = trimmed;

        var outside = new List<string>();
        foreach (var zone in SurfaceZones)
            if (MeshClip.ToPlanRect(zone.Mesh, domain.Plane, domain.X, domain.Y, 0).Faces.Count == 0)
                outside.Add(zone.ZoneName);

        var after = OrientedBox.FromMesh(domain.Plane, trimmed);

        var note =
            FormattableString.Invariant($"Terrain trimmed to the domain: the supplied surface spanned {extent.X.Length:F0} x {extent.Y.Length:F0} m (wind-aligned frame) ") +
            FormattableString.Invariant($"against a {domain.X.Length:F0} x {domain.Y.Length:F0} m domain floor, and everything more than {margin:F0} m beyond the floor was cut ") +
            FormattableString.Invariant($"({was} -> {trimmed.Faces.Count} faces, now {after.X.Length:F0} x {after.Y.Length:F0} m). The solid terrain is extruded from this surface, ") +
            "and a solid reaching far past the air floor on one side cannot be coupled to it: OpenFOAM refuses with " +
            "\"Patches terrain and terrain_to_air are potentially not geometrically similar enough to be coupled\" " +
            "(the patch centres are further apart than the patch length scale multiplied by the match tolerance).";

        if (outside.Count > 0)
            note += $" Terrain material piece(s) lying entirely outside the domain, so their material applies nowhere: {string.Join(", ", outside)}.";

        return note;
    }

    /// <summary>
    /// Points out a terrain surface that does not cover the air domain's floor, in the
    /// same wind-aligned frame the domain box is generated in, or null when it does.
    /// </summary>
    public static string? UncoveredFloor(OrientedBox domain, STLMesh? terrain)
    {
        static string P(Vec3 v) => FormattableString.Invariant($"({v.X:F1}, {v.Y:F1})");

        if (terrain == null || terrain.Vertices.Count == 0)
            return null;

        var extent = OrientedBox.FromMesh(domain.Plane, terrain);
        // Gaps up to 1 m, or 1% of the shorter domain side if larger, are ignored; e.g. 300 m
        // gives 3 m.
        var tolerance = Math.Max(1.0, 0.01 * Math.Min(domain.X.Length, domain.Y.Length));

        var gaps = new List<string>();
        void Gap(string side, double metres)
        {
            if (metres > tolerance)
                gaps.Add(FormattableString.Invariant($"{side} {metres:F0} m"));
        }

        // Each value is positive when the terrain stops short of the domain on that side.
        Gap("-X", extent.X.Min - domain.X.Min);
        Gap("+X", domain.X.Max - extent.X.Max);
        Gap("-Y", extent.Y.Min - domain.Y.Min);
        Gap("+Y", domain.Y.Max - extent.Y.Max);

        if (gaps.Count == 0)
            return null;

        // Both the domain corners and the terrain's world bounds, so the message shows the frame it used.
        var corners = domain.GetCorners();
        var bounds = Aabb.FromMesh(terrain);
        return
            FormattableString.Invariant($"Terrain geometry does not cover the domain floor: it falls short by {string.Join(", ", gaps)} (terrain footprint {extent.X.Length:F0} x {extent.Y.Length:F0} m, ") +
            FormattableString.Invariant($"domain {domain.X.Length:F0} x {domain.Y.Length:F0} m, in the wind-aligned frame). The air region's 'terrain' patch is the ENTIRE domain floor, and every floor face outside ") +
            $"the terrain surface has no solid partner, so urbanMicroclimateFoam aborts with \"Mapping failed for patch: terrain\" at the first region coupling. Extend the terrain surface " +
            FormattableString.Invariant($"beyond the domain box, or leave Terrain Region's Geometry empty to get a flat floor at the domain base. Domain floor corners (world x, y): {P(corners[0])} {P(corners[1])} {P(corners[2])} {P(corners[3])}; ") +
            FormattableString.Invariant($"terrain surface spans x {bounds.Min.X:F1} .. {bounds.Max.X:F1}, y {bounds.Min.Y:F1} .. {bounds.Max.Y:F1}. The Domain Box output still shows the box.");
    }

    public override void ProcessEntries(Case @case)
    {
        var domain = ((EvvaNorCaseCore)@case).Domain;

        // A missing surface becomes the domain's bottom face subdivided with 10, so the terrain
        // always has a mesh after this step.
        if (Mesh == null)
            Mesh = MeshPrimitives.SubdividedBottomFace(domain, 10);

        // create boxes
        var set1 = new Foamonary();
        set1.AddValue("name", "terrain_layer1");
        set1.AddValue("type", "cellSet");
        set1.AddValue("action", "new");
        set1.AddValue("source", "boxToCell");
        var set2 = new Foamonary();
        set2.AddValue("box", "(-1e10 -1e10 -1e10) (1e10 1e10 1e10)");
        set1.AddFoamanary("sourceInfo", set2);
        // Appended in order: all cells into terrain_layer1, layer2's added cells removed, then
        // both sets made zones. The order decides which cells each zone holds.
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set1, true));

        var set3 = new Foamonary();
        set3.AddValue("name", "terrain_layer1");
        set3.AddValue("type", "cellSet");
        set3.AddValue("action", "delete");
        set3.AddValue("source", "cellToCell");
        var set4 = new Foamonary();
        set4.AddValue("set", "addedCells_layer2");
        set3.AddFoamanary("sourceInfo", set4);
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set3, true));

        var set5 = new Foamonary();
        set5.AddValue("name", "terrain_layer1");
        set5.AddValue("type", "cellZoneSet");
        set5.AddValue("action", "new");
        set5.AddValue("source", "setToCellZone");
        var set6 = new Foamonary();
        set6.AddValue("set", "terrain_layer1");
        set5.AddFoamanary("sourceInfo", set6);
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set5, true));

        var set7 = new Foamonary();
        set7.AddValue("name", "terrain_layer2");
        set7.AddValue("type", "cellZoneSet");
        set7.AddValue("action", "new");
        set7.AddValue("source", "setToCellZone");
        var set8 = new Foamonary();
        set8.AddValue("set", "addedCells_layer2");
        set7.AddFoamanary("sourceInfo", set8);
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set7, true));

        // Each surface zone is chained after the zones assembled before it.
        var claimedBefore = new List<string> { "terrain_layer1" };
        // Each zone is handed the names claimed before it, so the list grows by one zone name per
        // pass.
        foreach (var zone in SurfaceZones)
        {
            TerrainSurfaceZones.AddTopoSetActions(this.Setting, zone, Thickness01, claimedBefore, this.Name);
            claimedBefore.Add(zone.ZoneName);
        }

        // Open water on the terrain mesh gets its own topoSet actions.
        if (WaterFootprint.HasValue)
            WaterBody.AddTopoSetActions(this.Setting, WaterFootprint.Value, Name, "terrain_water");
    }

    public override string GetRegionDirectoryPath()
    {
        return "GT_campus_terrain_01/terrain";
    }
}
