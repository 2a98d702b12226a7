/*
 * Turns mesh options into a Setting of dictionary entries for snappyHexMeshDict and blockMeshDict
 * in the system folder. Each nullable level or count adds its refinement or layer entries only
 * when it has a value. The castellatedMesh, addLayers and snap switches, the two gradings and the
 * adaptive flag are written on every call. The layer-addition controls and the fallback
 * nCellsBetweenLevels are added only when addLayers is true. Each call builds and returns a new
 * Setting and keeps no state between calls.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace GalsaNex;

public static class WindMeshSettings
{
    /// <summary>
    /// Sentinel for the cellsBetweenLevels parameter. Any value below 1 writes no explicit
    /// nCellsBetweenLevels, which leaves it to the addLayers fallback of 8 or, without layers,
    /// unset.
    /// </summary>
    public const int AutoCellsBetweenLevels = -1;

    /// <summary>
    /// Both ground surfaces always receive the same refinement level and the same layer count, so a
    /// name added here goes through both loops below.
    /// </summary>
    public static readonly string[] GroundSurfaces = new[] { "ground", "ground_perim" };

    public static Setting BuildSetting(int? refBoxLevel, int? buildingLevel, int? buildingFeatureLevel, int? groundLevel, int? layerCount, bool addLayers, bool snap, double gradingHorizontal = 6.0, double gradingVertical = 6.0, bool adaptiveGrading = true, int cellsBetweenLevels = AutoCellsBetweenLevels)
    {
        var setting = new Setting();
        var snappyAddr = new Address(TopFolder.system, "snappyHexMeshDict");
        // Levels are written as OpenFOAM tuples: a refinement box level 3 becomes ((0 3)), and a
        // building level 2 becomes (2 2), with the same minimum and maximum.
        if (refBoxLevel is int rbLevel)
        {
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "refinementRegions", "refinementBox", "levels"), $"((0 {rbLevel}))", false));
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "refinementRegions", "refinementBox", "mode"), "inside", false));
        }
        if (buildingLevel is int bLevel)
        {
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "refinementSurfaces", "building", "level"), $"({bLevel} {bLevel})", false));
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "refinementSurfaces", "building", "patchInfo", "type"), "wall", false));
        }
        if (buildingFeatureLevel is int bfLevel)
        {
            // The shell level is capped at 5, and the search distance shrinks with the level but
            // not below 0.1. Level 2 gives distance 0.15 and shell 2. Level 7 gives 0.1 and 5,
            // since 0.3/7 is under 0.1 and the shell is capped. Level 0 or below divides by 1,
            // giving 0.3. Feature entries 0 and 1 both get the same tuple.
            int shellLevel = Math.Min(bfLevel, 5);
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "resolveFeatureAngle"), 60.ToString(), false));
            double searchDist = Math.Max(0.1, 0.3 / Math.Max(1, bfLevel));
            string featureLevel = FoamFormat.Inv($"(({searchDist} {shellLevel}))");
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "features", "0", "levels"), $"{featureLevel}", false));
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "features", "1", "levels"), $"{featureLevel}", false));
        }
        if (groundLevel is int gLevel)
        {
            foreach (var groundName in GroundSurfaces)
            {
                setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "refinementSurfaces", groundName, "level"), $"({gLevel} {gLevel})", false));
            }
        }
        if (layerCount is int lCount)
        {
            // Buildings get half the requested layers, rounded down but at least one, while ground
            // surfaces get the full count. A count of 5 gives 2 and 5, 1 gives 1 and 1, and 0
            // gives 1 and 0.
            int buildingLayers = Math.Max(1, lCount / 2);
            int groundLayers = lCount;
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("addLayersControls", "layers", "building", "nSurfaceLayers"), buildingLayers.ToString(CultureInfo.InvariantCulture), false));
            foreach (var groundName in GroundSurfaces)
            {
                setting.AddEntry(new Entry(snappyAddr, new EntryKey("addLayersControls", "layers", groundName, "nSurfaceLayers"), groundLayers.ToString(CultureInfo.InvariantCulture), false));
            }
        }
        setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMesh"), "true", false));
        setting.AddEntry(new Entry(snappyAddr, new EntryKey("addLayers"), addLayers ? "true" : "false", false));
        // An explicit count of 1 or more is written here whatever addLayers is. The addLayers
        // branch below only fills the gap when this one did not run, so the key is never added
        // twice.
        if (cellsBetweenLevels >= 1)
        {
            setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "nCellsBetweenLevels"), cellsBetweenLevels.ToString(CultureInfo.InvariantCulture), false));
        }
        if (addLayers)
        {
            // OpenFOAM's default is 3 cells between refinement levels, which
            // leaves the base<->refined transition a near-vertical step of ~9
            // small cells — a wall-blockage in the flow path. 8 gives a
            // proper ~25-cell transition. Set only when the caller did not
            // pick a count, so cellsBetweenLevels stays directly tunable.
            if (cellsBetweenLevels < 1)
            {
                setting.AddEntry(new Entry(snappyAddr, new EntryKey("castellatedMeshControls", "nCellsBetweenLevels"), "8", false));
            }
            // Fixed layer-addition controls, written under addLayersControls whenever addLayers is
            // on; none of them depends on the method's parameters.
            foreach (var (key, value) in new[]
            {
                ("firstLayerThickness", "0.5"),
                ("expansionRatio", "1.2"),
                ("minThickness", "0.3"),
                ("nGrow", "0"),
                ("featureAngle", "150"),
                ("nSmoothSurfaceNormals", "5"),
                ("nSmoothNormals", "10"),
                ("nSmoothThickness", "5"),
                ("maxFaceThicknessRatio", "0.3"),
                ("minMedialAxisAngle", "90"),
                ("maxThicknessToMedialRatio", "0.2"),
                ("nRelaxIter", "3"),
                ("nRelaxedIter", "15"),
                ("nLayerIter", "30"),
                ("nBufferCellsNoExtrude", "0"),
                ("slipFeatureAngle", "30"),
                ("mergePatchFacesAngle", "45"),
                ("concaveAngle", "30"),
                ("layerTerminationAngle", "30"),
                ("nSmoothDisplacement", "0"),
                ("detectExtrusionIsland", "true"),
            })
            {
                setting.AddEntry(new Entry(snappyAddr, new EntryKey("addLayersControls", key), value, false));
            }
        }
        setting.AddEntry(new Entry(snappyAddr, new EntryKey("snap"), snap ? "true" : "false", false));
        var blockAddr = new Address(TopFolder.system, "blockMeshDict");
        // Clamp to a reasonable range
        gradingHorizontal = Math.Max(1, Math.Min(10, gradingHorizontal));
        gradingVertical = Math.Max(1, Math.Min(10, gradingVertical));
        // OpenFOAM blockMeshDict expects e.g. "6.00" so it's read as a double,
        // not an integer (a bare "6" can be parsed as an integer and crash).
        setting.AddEntry(new Entry(blockAddr, new EntryKey("gradingHorizontal"), gradingHorizontal.ToString("F2", CultureInfo.InvariantCulture), false));
        setting.AddEntry(new Entry(blockAddr, new EntryKey("gradingVertical"), gradingVertical.ToString("F2", CultureInfo.InvariantCulture), false));
        setting.AddEntry(new Entry(blockAddr, new EntryKey("adaptiveGrading"), adaptiveGrading ? "true" : "false", false));
        return setting;
    }
}
