/*
 * Sets up a solid building region from an STL mesh. The constructor registers the mesh as
 * snappyHexMesh geometry and points the region's Tamb at T_room.dat. ProcessEntries later fits a
 * wind-aligned box using the air region's OutdoorPlane and adds topoSet actions that split cells
 * into two zones. UpdateBuildTemp extends T_room.dat to the case's end time.
 */
namespace GalsaNex;

public class BuildingRegion : Region
{
    public BuildingRegion(string name, Setting setting, STLMesh mesh) : base(name, "solid", setting)
    {
        if (mesh.Vertices.Count == 0)
            throw new Exception("Mesh given has not vertices");
        this.Mesh = mesh;

        // Tamb of the interior patch in 0/{Name}/Ts reads from T_room.dat, the file that
        // UpdateBuildTemp later extends.
        this.Setting.AddEntry(new(new Address(TopFolder.Zero, this.Name, "Ts"), new EntryKey("boundaryField", "interior", "Tamb"), $"\"$FOAM_CASE/0/{this.Name}/T_room.dat\""));
        var meshsettings = new Foamonary();
        meshsettings.AddValue("type", "triSurfaceMesh");
        meshsettings.AddValue("file", $"\"{this.Name}.stl\"");
        // One meshsettings instance is passed to both the air and the vegetation snappyHexMeshDict
        // entries.
        this.Setting.AddEntry(new(new Address(TopFolder.system, "snappyHexMeshDict.air"), new EntryKey("geometry", this.Name), meshsettings));

        this.Setting.AddEntry(new(new Address(TopFolder.system, "snappyHexMeshDict.veg"), new EntryKey("geometry", this.Name), meshsettings));
    }

    public BuildingRegion(BuildingRegion toCopy) : base(toCopy)
    {
        Mesh = new(toCopy.Mesh);
    }

    public STLMesh Mesh { get; set; }

    public override void ProcessEntries(Case @case)
    {
        // The explicit cast throws InvalidCastException for any other Case type, and the air
        // region's OutdoorPlane must be available to orient the box.
        var outside = (EvvaNorCaseCore)@case;
        var plane = outside.AirRegion.OutdoorPlane;

        // The box is fitted to the mesh in the wind-aligned frame and inflated by 1 along each
        // axis. It is then written as constant/triSurface/{Name}_box.
        var oriented = OrientedBox.FromMesh(plane, Mesh).Inflated(1, 1, 1);
        var box = oriented.ToMesh();

        var boxContainer = new MeshContainer(new Address(TopFolder.constant, ["triSurface"], this.Name + "_box"), box);
        this.FileContainers.Add(boxContainer);

        // The four actions depend on their order. buildings_layer1 first takes every cell (a box
        // spanning ±1e10), then loses the cells of addedCells_layer2, and then becomes a cellZone.
        // buildings_layer2 is a cellZone of addedCells_layer2 alone, so the two zones do not
        // overlap.
        var set1 = new Foamonary();
        set1.AddValue("name", "buildings_layer1");
        set1.AddValue("type", "cellSet");
        set1.AddValue("action", "new");
        set1.AddValue("source", "boxToCell");
        var ssource1 = new Foamonary();
        ssource1.AddValue("box", "(-1e10 -1e10 -1e10) (1e10 1e10 1e10)");
        set1.AddFoamanary("sourceInfo", ssource1);
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set1, true));

        var set2 = new Foamonary();
        set2.AddValue("name", "buildings_layer1");
        set2.AddValue("type", "cellSet");
        set2.AddValue("action", "delete");
        set2.AddValue("source", "cellToCell");
        var ssource2 = new Foamonary();
        ssource2.AddValue("set", "addedCells_layer2");
        set2.AddFoamanary("sourceInfo", ssource2);
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set2, true));

        var set3 = new Foamonary();
        set3.AddValue("name", "buildings_layer1");
        set3.AddValue("type", "cellZoneSet");
        set3.AddValue("action", "new");
        set3.AddValue("source", "setToCellZone");
        var ssource3 = new Foamonary();
        ssource3.AddValue("set", "buildings_layer1");
        set3.AddFoamanary("sourceInfo", ssource3);
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set3, true));

        var set4 = new Foamonary();
        set4.AddValue("name", "buildings_layer2");
        set4.AddValue("type", "cellZoneSet");
        set4.AddValue("action", "new");
        set4.AddValue("source", "setToCellZone");
        var ssource4 = new Foamonary();
        ssource4.AddValue("set", "addedCells_layer2");
        set4.AddFoamanary("sourceInfo", ssource4);
        this.Setting.AddEntry(new(new Address(TopFolder.system, this.Name, "topoSetDict"), new EntryKey("actions"), set4, true));
    }

    /// <summary>
    /// Adds a second row to the building's T_room.dat that holds the first row's temperature at the
    /// case's end time.
    /// </summary>
    public void UpdateBuildTemp(Case @case)
    {
        // A failed lookup, or a T_room.dat that is not a list, ends the method with no change.
        if (!@case.TryGetFileContainer(new Address(TopFolder.system, "controlDict"), out var controlDickyFile, out _))
            return;

        var endTime = controlDickyFile.Foamonary.GetValue("endTime");
        if (!TryGetFileContainer(new Address(TopFolder.Zero, this.Name, "T_room.dat"), out var roomTempFile, out _))
            return;

        if (roomTempFile is not ListContainer roomTempFileAsList)
            return;

        // First throws on an empty list. Example: a first row "(0 293)" splits into "0" and "293".
        // The last token, 293, is kept, and row "1" is written as "(<endTime>   293)" into the
        // case rather than this region.
        var values = roomTempFileAsList.GetValues().First();
        var removedChars = values.Replace('(', ' ').Replace(')', ' ');
        var splitted = removedChars.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var newEntry = new Entry(new Address(TopFolder.Zero, this.Name, "T_room.dat"), new EntryKey("1"), $"({endTime}   {splitted.Last()})");
        newEntry.Modify(@case);
    }

    public override string GetRegionDirectoryPath()
    {
        return "GT_campus_terrain_01/buildings";
    }
}
