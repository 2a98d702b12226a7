/*
 * Registers the vegetation mesh and writes the dictionary entries that mark its cells in the air
 * mesh and give them a leaf area density. All of the work happens in the constructor, and
 * ProcessEntries adds nothing.
 */
namespace GalsaNex;

public class VegetationRegion : Region
{
    public VegetationRegion(Setting setting, STLMesh mesh, double LAD) : base("vegetation", "vegetation", setting)
    {
        AddFileContainer(new MeshContainer(new Address(TopFolder.constant, ["triSurface"], this.Name), mesh));
        this.Mesh = mesh;

        // The air setFieldsDict sets field LAD in the zone named after this region. Invariant
        // formatting keeps '.' as the decimal mark, so LAD 1.5 gives "volScalarFieldValue LAD
        // 1.5".
        this.Setting.AddEntry(new Entry(new Address(TopFolder.system, "air", "setFieldsDict"), new EntryKey("regions", "zoneToCell", "zone"), this.Name));
        var foamyst = new Foamist();
        foamyst.AddValue(FormattableString.Invariant($"volScalarFieldValue LAD {LAD}"));
        this.Setting.AddEntry(new Entry(new Address(TopFolder.system, "air", "setFieldsDict"), new EntryKey("regions", "zoneToCell", "fieldValues"), foamyst));

        this.Setting.AddEntry(new Entry(new Address(TopFolder.system, this.Name, "createPatchDict"), new EntryKey("patches", "0", "patches"), $"({this.Name})"));

        // Air topoSetDict actions 0 and 1 are both named after this region. Action 0 reads the STL
        // registered above, and action 1 takes the set of the same name.
        this.Setting.AddEntry(new Entry(new Address(TopFolder.system, "air", "topoSetDict"), new EntryKey("actions", "0", "name"), this.Name));
        this.Setting.AddEntry(new Entry(new Address(TopFolder.system, "air", "topoSetDict"), new EntryKey("actions", "0", "sourceInfo", "file"), $"\"constant/triSurface/{this.Name}.stl\""));
        this.Setting.AddEntry(new Entry(new Address(TopFolder.system, "air", "topoSetDict"), new EntryKey("actions", "1", "sourceInfo", "set"), this.Name));
        this.Setting.AddEntry(new Entry(new Address(TopFolder.system, "air", "topoSetDict"), new EntryKey("actions", "1", "name"), this.Name));

        Foamonary meshsettings = new();
        meshsettings.AddValue("type", "triSurfaceMesh");
        meshsettings.AddValue("file", $"\"{this.Name}.stl\"");
        // The same meshsettings instance serves both snappyHexMeshDict entries.
        this.Setting.AddEntry(new(new Address(TopFolder.system, "snappyHexMeshDict.air"), new EntryKey("geometry", this.Name), meshsettings));

        // prepare for snappy hex mesh in vegetation
        this.Setting.AddEntry(new(new Address(TopFolder.system, "snappyHexMeshDict.veg"), new EntryKey("geometry", this.Name), meshsettings));
    }

    public VegetationRegion(VegetationRegion toCopy) : base(toCopy)
    {
        Mesh = new(toCopy.Mesh);
    }

    public STLMesh Mesh { get; set; }


    public override void ProcessEntries(Case @case)
    {
    }

    public override string GetRegionDirectoryPath()
    {
        return "GT_campus_terrain_01/vegetation";
    }
}
