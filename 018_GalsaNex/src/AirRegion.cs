/*
 * Builds the air fluid region. The setting's entries are applied first. The wind direction is then
 * read from the "front" patch of its 0/air/U file and turned into the wind-aligned OutdoorPlane
 * that other regions read.
 */
using System.Globalization;

namespace GalsaNex;

public class AirRegion : Region
{
    public AirRegion(Setting setting) : base("air", "fluid", setting)
    {
        foreach (var entry in setting.Entries)
            entry.Modify(this);

        // U is read only after the entries above are applied, so a flowDir set by the setting is
        // the one used here.
        if (!TryGetFileContainer(new Address(TopFolder.Zero, "air", "U"), out var file, out _))
            throw new Exception("U file not found");

        var flowDirStr = (file.Foamonary.GetFoamonary("boundaryField")!
            .GetFoamonary("front") ?? throw new Exception("'front' Patch was not found in 'U' file."))
            .GetValue("flowDir")
            ?? throw new Exception("Wind direction 'flowDir' was not found in 'U' file.");
        var flowDir = ParseVec3(flowDirStr).Unitized();

        OutdoorPlane = WindPlane.FromWindDirection(flowDir);
    }

    public AirRegion(AirRegion toCopy) : base(toCopy)
    {
        OutdoorPlane = toCopy.OutdoorPlane;
    }

    public WindPlane OutdoorPlane { get; set; }

    public override string GetRegionDirectoryPath() => "GT_campus_terrain_01/air";

    public override void ProcessEntries(Case @case)
    {
    }

    // "(10.0 0.0 0.0)" -> Vec3, in OpenFOAM's own dictionary syntax.
    internal static Vec3 ParseVec3(string s)
    {
        // Whitespace and brackets are stripped, and runs of spaces or tabs separate the parts.
        // Invariant culture keeps '.' as the decimal mark. Tokens past the third are ignored, and
        // fewer than three throws.
        var parts = s.Trim().TrimStart('(').TrimEnd(')').Split([' ', '\t'],
            StringSplitOptions.RemoveEmptyEntries);
        return new Vec3(
            double.Parse(parts[0], CultureInfo.InvariantCulture),
            double.Parse(parts[1], CultureInfo.InvariantCulture),
            double.Parse(parts[2], CultureInfo.InvariantCulture));
    }
}
