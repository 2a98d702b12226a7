/*
 * Describes a water surface that is not itself a Region. After the constructor validates it, Apply
 * adds its mesh, snappyHexMesh refinement entries and a grassProperties dictionary to the case.
 * ApplyAirBoundaryConditions separately gives the surface a patch in each air field file of the
 * case's 0 folder by copying the terrain or buildings patch. OverpassCacheEntry holds cached JSON
 * with its write time, staleness flag and path behind get-only properties, and renders its age as
 * short text.
 */
using System.Globalization;

namespace GalsaNex;

public sealed class WaterSurfaceRegion
{
    public const string DefaultName = "water_surface";

    public WaterSurfaceRegion(
        STLMesh mesh,
        double depth,
        double albedo = 0.08,
        double emissivity = 0.97,
        double aerodynamicResistance = -1,
        int refinementLevel = 3,
        string name = DefaultName)
    {
        if (mesh == null || mesh.Vertices.Count == 0)
            throw new ArgumentException("Water surface geometry is empty.", nameof(mesh));
        if (depth <= 0)
            throw new ArgumentOutOfRangeException(nameof(depth));
        if (albedo is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(albedo));
        if (emissivity is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(emissivity));
        // Only zero and values below -1 are rejected. The default -1, any positive value and
        // values between -1 and 0 all pass.
        if (aerodynamicResistance == 0 || aerodynamicResistance < -1)
            throw new ArgumentOutOfRangeException(nameof(aerodynamicResistance));
        Util.ValidateIdentifier(name);

        Name = name;
        Mesh = mesh;
        Depth = depth;
        Albedo = albedo;
        Emissivity = emissivity;
        AerodynamicResistance = aerodynamicResistance;
        // Negative levels are clamped without error, so -2 becomes 0.
        RefinementLevel = Math.Max(0, refinementLevel);
    }

    /// <summary>
    /// Chaining to the main constructor re-runs every check and gives the copy a new STLMesh built
    /// from the source's mesh.
    /// </summary>
    public WaterSurfaceRegion(WaterSurfaceRegion other) : this(
        new STLMesh(other.Mesh), other.Depth, other.Albedo,
        other.Emissivity, other.AerodynamicResistance,
        other.RefinementLevel, other.Name)
    {
    }

    public string Name { get; }
    public STLMesh Mesh { get; }
    public double Depth { get; }
    public double Albedo { get; }
    public double Emissivity { get; }
    public double AerodynamicResistance { get; }
    public int RefinementLevel { get; }

    internal void Apply(EvvaNorCaseCore @case)
    {
        // snappyHexMesh on the air region refines around the surface.
        @case.AddFileContainer(new MeshContainer(
            new Address(TopFolder.constant, ["triSurface"], Name), Mesh));

        Foamonary geometry = new();
        geometry.AddValue("type", "triSurfaceMesh");
        geometry.AddValue("file", $"\"{Name}.stl\"");
        new Entry(new Address(TopFolder.system, "snappyHexMeshDict.air"),
            new EntryKey("geometry", Name), geometry).Modify(@case);

        Foamonary patch = new();
        patch.AddValue("type", "wall");
        Foamonary surface = new();
        // Minimum and maximum level are equal, so RefinementLevel 3 gives "(3 3)".
        surface.AddValue("level", $"({RefinementLevel} {RefinementLevel})");
        surface.AddFoamanary("patchInfo", patch);
        new Entry(new Address(TopFolder.system, "snappyHexMeshDict.air"),
            new EntryKey("castellatedMeshControls", "refinementSurfaces", Name),
            surface).Modify(@case);

        // Refine along the surface's feature edges.
        Foamonary feature = new();
        feature.AddValue("file", $"\"{Name}.eMesh\"");
        feature.AddValue("level", RefinementLevel.ToString(CultureInfo.InvariantCulture));
        new Entry(new Address(TopFolder.system, "snappyHexMeshDict.air"),
            new EntryKey("castellatedMeshControls", "features"), feature, true).Modify(@case);

        // Apply writes only to the case. ApplyAirBoundaryConditions is a separate call and changes
        // nothing unless 0/air field files are already among the case's containers.
        AddModelDictionary(@case);
    }

    private void AddModelDictionary(EvvaNorCaseCore @case)
    {
        // "R" with invariant culture prints a double that parses back to the same value with '.'
        // as decimal mark, so 0.08 stays "0.08".
        static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        Foamist patches = new();
        patches.AddValue(Name);

        // grassPatches is written as an empty list, and only this surface's name goes into
        // waterPatches.
        Foamist grassPatches = new();

        Foamonary coeffs = new();
        coeffs.AddFoamanary("waterPatches", patches);
        coeffs.AddFoamanary("grassPatches", grassPatches);
        coeffs.AddValue("depth", F(Depth));
        coeffs.AddValue("albedo", F(Albedo));
        coeffs.AddValue("emissivity", F(Emissivity));
        coeffs.AddValue("aerodynamicResistance", F(AerodynamicResistance));
        coeffs.AddValue("heatCapacity", "4182");
        coeffs.AddValue("density", "998");
        coeffs.AddValue("relaxation", "0.35");
        coeffs.AddValue("maxNormalZ", "-0.5");

        Foamonary header = new();
        header.AddValue("format", "ascii");
        header.AddValue("class", "dictionary");
        header.AddValue("location", "\"constant/air\"");
        header.AddValue("object", "grassProperties");

        Foamonary root = new();
        root.AddFoamanary("FoamFile", header);
        root.AddValue("grassModel", "simpleWater");
        root.AddValue("grass", "true");
        root.AddValue("solverFreq", "1");
        root.AddFoamanary("simpleWaterCoeffs", coeffs);

        @case.AddFileContainer(new DictionaryContainer(
            new Address(TopFolder.constant, "air", "grassProperties"), root));
    }

    internal void ApplyAirBoundaryConditions(EvvaNorCaseCore @case)
    {
        // The water patch copies the terrain (or else buildings) patch of each air field;
        // T and w become zeroGradient and nut a plain wall function.
        foreach (var container in @case.GetFileContainers())
        {
            // Only files in the air region's 0 folder that have a boundaryField are touched.
            if (container.Address.TopFolder != TopFolder.Zero
                || !string.Equals(container.Address.RegionFolder, "air", StringComparison.Ordinal)
                || container.Foamonary == null
                || !container.Foamonary.TryGetFoamonary("boundaryField", out var boundaryField)
                || boundaryField == null)
            {
                continue;
            }

            Foamonary? solid = null;
            // The terrain patch is preferred. Buildings is tried only when terrain is missing or
            // null, and a file with neither is left unchanged.
            if (!boundaryField.TryGetFoamonary("terrain", out solid) || solid == null)
                boundaryField.TryGetFoamonary("buildings", out solid);
            if (solid == null)
                continue;

            // The nut edits below are made on the value returned by GroundRoughness.DeepClone, not
            // on the source patch.
            var clone = GroundRoughness.DeepClone(solid);

            if (container.Address.FileName is "T" or "w")
            {
                // For T and w the clone is replaced by a fresh dictionary, so nothing from the
                // solid patch carries over. Any field other than T, w or nut keeps the clone
                // unchanged.
                clone = new Foamonary();
                clone.AddValue("type", "zeroGradient");
            }
            else if (container.Address.FileName == "nut")
            {
                clone.Remove("#include");
                clone.AddValue("type", "nutkWallFunction");
                clone.AddValue("value", "uniform 0");
            }

            boundaryField.AddFoamanary(this.Name, clone);
        }
    }
}

/// <summary>
/// A cached JSON result with the time it was written, whether it is stale, and its file path.
/// </summary>
public sealed class OverpassCacheEntry
{
    public OverpassCacheEntry(string json, System.DateTimeOffset writtenUtc, bool isStale, string path)
    {
        Json = json;
        WrittenUtc = writtenUtc;
        IsStale = isStale;
        Path = path;
    }

    public string Json { get; }
    public System.DateTimeOffset WrittenUtc { get; }

    /// <summary>
    /// Whether the cached data is out of date.
    /// </summary>
    public bool IsStale { get; }

    public string Path { get; }

    public string AgeDescription(System.DateTimeOffset now)
    {
        // The int casts truncate, so 90 minutes reads "1 h ago" and 47 hours "1 day(s) ago". A now
        // earlier than WrittenUtc gives a negative age, which falls into "just now".
        var age = now - WrittenUtc;
        if (age < System.TimeSpan.FromMinutes(1)) return "just now";
        if (age < System.TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min ago";
        if (age < System.TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} h ago";
        return $"{(int)age.TotalDays} day(s) ago";
    }
}
