namespace GalsaNex;

/// <summary>
/// ISO 10211 Annex A test-case 3: a three-dimensional thermal bridge of a brick wall,
/// an insulation layer and a concrete floor slab, with the air pockets beside them.
/// Every region is laid out as axis-aligned boxes, in metres.
/// </summary>
public static class ChtIso10211A3
{
    /// <summary>
    /// Domain x0=0 y0=0 z0=-1 to x1=1.9 y1=1.3 z1=1.15.
    /// </summary>
    public static Aabb Domain { get; } = new(new Vec3(0.0, 0.0, -1.0), new Vec3(1.9, 1.3, 1.15));

    // Every region is a union of axis-aligned boxes.
    public static IReadOnlyList<RegionSpec> Solids { get; } = new[]
    {
        Solid("Brick", "Brick", S(1.175231, 1.255102, 0.848999),
            B(0.6, 0.0, -1.0, 0.7, 1.3, 0.0), B(0.6, 0.0, 0.15, 0.7, 1.3, 1.15),
            B(0.6, 1.15, 0.0, 0.7, 1.3, 0.15), B(0.7, 1.2, -1.0, 1.9, 1.3, 1.15)),
        Solid("Insulation", "Insulation (XPS)", S(1.775245, 1.18045, 1.078743),
            B(0.7, 0.0, -1.0, 0.75, 1.2, 0.0), B(0.7, 0.0, 0.15, 0.75, 1.2, 1.15),
            B(0.7, 1.15, 0.0, 1.9, 1.2, 0.15), B(0.75, 1.15, -1.0, 1.9, 1.2, 0.0),
            B(0.75, 1.15, 0.15, 1.9, 1.2, 1.15)),
        Solid("ConcreteTop", "Concrete (reinforced)", S(1.775245, 1.070556, 0.848999),
            B(0.75, 0.0, 0.15, 0.9, 1.15, 1.15), B(0.9, 1.0, 0.15, 1.9, 1.15, 1.15)),
        Solid("ConcreteBottom", "Concrete (reinforced)", S(0.81769, 0.555799, -0.385073),
            B(0.75, 0.0, -1.0, 0.9, 1.15, 0.0), B(0.9, 1.0, -1.0, 1.9, 1.15, 0.0)),
        Solid("Slab", "Concrete (reinforced)", S(1.775245, 0.555799, 0.040435),
            B(0.0, 0.0, 0.0, 1.9, 1.15, 0.15)),
        Solid("Plaster", "Plaster (cement render)", S(1.775245, 0.555799, 0.171727),
            B(0.9, 0.0, 0.15, 1.9, 1.0, 0.2)),
    };

    /// <summary>
    /// Air pockets carry no material, so Build never resolves them against ChtMaterialLibrary; each
    /// one needs only its boxes and one point inside it.
    /// </summary>
    public static IReadOnlyList<RegionSpec> Cavities { get; } = new[]
    {
        Cavity("ExtAirTop", S(0.22897, 0.555799, 0.579575), B(0.0, 0.0, 0.15, 0.6, 1.3, 1.15)),
        Cavity("ExtAirBottom", S(0.22897, 0.555799, -0.385073),
            B(0.0, 0.0, -1.0, 0.6, 1.3, 0.0), B(0.0, 1.15, 0.0, 0.6, 1.3, 0.15)),
        Cavity("IntairTop", S(1.775245, 0.555799, 1.078743), B(0.9, 0.0, 0.2, 1.9, 1.0, 1.15)),
        Cavity("IntairBottom", S(1.775245, 0.555799, -0.658539),
            B(0.9, 0.0, -1.0, 1.9, 1.0, 0.0)),
    };

    /// <summary>
    /// Fixed temperatures (K) on four faces of the domain.
    /// </summary>
    public static IReadOnlyList<ChtBoundarySpec> Boundaries { get; } = new[]
    {
        new ChtBoundarySpec(ChtFace.MinX, ChtBoundaryKind.FixedTemperature, 273, 10),
        new ChtBoundarySpec(ChtFace.MaxX, ChtBoundaryKind.FixedTemperature, 293, 10),
        new ChtBoundarySpec(ChtFace.MaxY, ChtBoundaryKind.FixedTemperature, 270, 10),
        new ChtBoundarySpec(ChtFace.MinZ, ChtBoundaryKind.FixedTemperature, 293, 10),
    };

    /// <summary>
    /// Corner order is (x0, y0, z0, x1, y1, z1), min corner first. This differs from the B helper
    /// in ChtSlabInsulationBridge, which takes the pairs per axis.
    /// </summary>
    private static Aabb B(double x0, double y0, double z0, double x1, double y1, double z1)
        => new(new Vec3(x0, y0, z0), new Vec3(x1, y1, z1));

    private static Vec3 S(double x, double y, double z) => new(x, y, z);

    private static RegionSpec Solid(string name, string material, Vec3 seed, params Aabb[] boxes)
        => new(name, material, seed, boxes);

    private static RegionSpec Cavity(string name, Vec3 seed, params Aabb[] boxes)
        => new(name, null, seed, boxes);

    /// <summary>
    /// One region of the case: a material group or an air pocket, with one point
    /// inside it and the boxes that make it up. Material null marks a pocket.
    /// </summary>
    public sealed record RegionSpec(string Name, string? Material, Vec3 InsidePoint,
        Aabb[] Boxes)
    {
        /// <summary>
        /// Only Cavity passes null, so every entry in Solids reports false here. Build depends on
        /// that when it uses the null-forgiving Material.
        /// </summary>
        public bool IsCavity => Material is null;

        /// <summary>
        /// This sums the box volumes without removing overlap. It is the true region volume only
        /// while a region's boxes do not intersect.
        /// </summary>
        public double Volume => Boxes.Sum(b => b.Size.X * b.Size.Y * b.Size.Z);

        public STLMesh Geometry() => MeshPrimitives.BoxUnion(Boxes);
    }

    public static IEnumerable<RegionSpec> AllRegions => Solids.Concat(Cavities);

    /// <summary>
    /// Assemble the CHT case: every solid with its material resolved from
    /// ChtMaterialLibrary, every air pocket, and the fixed-temperature faces.
    /// </summary>
    public static ChtCaseCore Build(string name, string workDir, double cellSize = 0.05,
        bool steady = true, int iterations = 500)
    {
        // 283.15 K starts the field between the 273 K and 293 K fixed faces. Boundaries itself
        // uses whole-kelvin values.
        var core = new ChtCaseCore(name, workDir)
        {
            CellSize = cellSize,
            Refinement = (1, 1),
            InitialTemperatureK = 283.15,
            SteadyState = steady,
            SteadyIterations = iterations,
            EndTimeSeconds = 10000,
        };
        // Solids go in before cavities, and each group keeps its list order, so the region order
        // in the case is fixed.
        foreach (var r in Solids)
        {
            // The material is looked up by name when Build runs. A misspelt material name in
            // Solids fails here with the region named in the message, not later inside the solver
            // setup.
            if (!ChtMaterialLibrary.TryResolve(r.Material!, out var m))
                throw new InvalidOperationException(
                    $"ISO 10211 A.3 region '{r.Name}' names material '{r.Material}', " +
                    "which is not in ChtMaterialLibrary.");
            core.Solids.Add(new ChtSolidSpec(r.Name, r.Geometry(), m, r.InsidePoint));
        }
        foreach (var r in Cavities)
            core.Cavities.Add(new ChtCavitySpec(r.Name, r.Geometry(), r.InsidePoint));
        // The Boundaries list is added as it stands. Faces that are not listed (MinY and MaxZ) are
        // left to ChtCaseCore's default handling.
        core.Boundaries.AddRange(Boundaries);
        return core;
    }
}
