namespace GalsaNex;

/// <summary>
/// The slab-insulation-bridge CHT case: a concrete slab passing through an insulation
/// wall, with a cold air pocket on one side and a warm one on the other, both cast as
/// convective exteriors. Steady state by default.
/// </summary>
public static class ChtSlabInsulationBridge
{
    // The breakpoints the case is laid out on, in metres.
    public const double X0 = -511.049e-3, X1 = -479.294e-3, X2 = -92.792e-3,
                        X3 = 106.789e-3, X4 = 439.038e-3;
    /// <summary>
    /// The Y breakpoints are not centred: the slab strip Y1..Y2 lies a little on the positive side
    /// of zero.
    /// </summary>
    public const double Y0 = -413.918e-3, Y1 = 39.894e-3, Y2 = 142.515e-3, Y3 = 585.692e-3;
    public const double Z0 = 0.0,
                        Z1 = 486.294e-3, Z2 = 536.434e-3, Z3 = 1000.798e-3;

    // Derived dimensions and their rounding-noise values, kept for reference:
    public const double WallThickness = X3 - X2;        // 0.199581
    /// <summary>
    /// Floating-point subtraction leaves the trailing noise. The intended value is 0.05014 m, or
    /// 536.434 − 486.294 mm.
    /// </summary>
    public const double SlabThickness = Z2 - Z1;        // 0.05013999999999996
    public const double SlabWidth = Y2 - Y1;            // 0.102621
    /// <summary>
    /// This is how far the slab reaches past the insulation into the cold pocket, from X1 up to the
    /// wall face X2.
    /// </summary>
    public const double SlabProtrusion = X2 - X1;       // 0.386502

    // Film coefficient W/(m²·K) and air temperatures of the two pockets.
    public const double FilmCoefficient = 10.0;
    /// <summary>
    /// The two pockets differ by only 1 K, so the heat flow scales with this 1 K difference.
    /// </summary>
    public const double ColdAirK = 273.15;
    public const double WarmAirK = 274.15;

    /// <summary>
    /// These two materials are specific to this case and are not in ChtMaterialLibrary, so a name
    /// lookup will not find them.
    /// </summary>
    public static readonly ChtMaterial SlabMaterial = new("Slab", 50.0, 2000, 1100);
    /// <summary>
    /// Insulation at 0.10 W/(m·K) against a slab at 50 W/(m·K) gives a conductivity contrast of
    /// 500.
    /// </summary>
    public static readonly ChtMaterial InsulationMaterial = new("Insulation", 0.10, 2000, 1450);

    // The solid groups, in the order the case lists them.
    public static IReadOnlyList<(string Name, ChtMaterial Mat, Aabb Box, Vec3 Seed)> Solids { get; } = new[]
    {
        ("Insulationleft", InsulationMaterial, B(X2, X3, Y0, Y1, Z0, Z3), new Vec3(0.005711, -0.254735, 0.549779)),
        ("Insulationright", InsulationMaterial, B(X2, X3, Y2, Y3, Z0, Z3), new Vec3(0.000000, 0.388295, 0.386525)),
        ("Insulationdown", InsulationMaterial, B(X2, X3, Y1, Y2, Z0, Z1), new Vec3(0.062216, 0.088264, 0.119193)),
        ("Slab", SlabMaterial, B(X2, X3, Y1, Y2, Z1, Z2), new Vec3(0.003135, 0.086947, 0.510458)),
        ("Insulationup", InsulationMaterial, B(X2, X3, Y1, Y2, Z2, Z3), new Vec3(0.008981, 0.096169, 0.768616)),
        ("Slab2", SlabMaterial, B(X1, X2, Y1, Y2, Z1, Z2), new Vec3(-0.224137, 0.073941, 0.509764)),
    };

    // The two pockets. The cold one wraps around the slab's protruding part, so it is
    // not a box: five boxes around it. `B` takes (x0,x1, y0,y1, z0,z1).
    public static IReadOnlyList<Aabb> ColdPocketBoxes { get; } = new[]
    {
        B(X0, X1, Y0, Y3, Z0, Z3),       // beyond the slab's end
        B(X1, X2, Y0, Y1, Z0, Z3),       // beside the slab, one side
        B(X1, X2, Y2, Y3, Z0, Z3),       // beside the slab, other side
        B(X1, X2, Y1, Y2, Z0, Z1),       // below the slab
        B(X1, X2, Y1, Y2, Z2, Z3),       // above the slab
    };

    /// <summary>
    /// The warm pocket fills the whole height and depth on the far side of the wall, from X3 to X4.
    /// </summary>
    public static Aabb WarmPocketBox { get; } = B(X3, X4, Y0, Y3, Z0, Z3);

    // A point inside each pocket, metres.
    public static Vec3 ColdPocketSeed { get; } = new(-0.249992, 0.000556, 0.207399);
    public static Vec3 WarmPocketSeed { get; } = new(0.284783, 0.000556, 0.285138);

    /// <summary>
    /// The domain spans the outer breakpoints. The solids and pockets together tile it completely,
    /// so RegionVolume should equal its volume.
    /// </summary>
    public static Aabb Domain { get; } = new(new Vec3(X0, Y0, Z0), new Vec3(X4, Y3, Z3));

    /// <summary>
    /// Corner order is (x0, x1, y0, y1, z0, z1), pairs per axis, which is not the ISO case's
    /// min/max order.
    /// </summary>
    private static Aabb B(double x0, double x1, double y0, double y1, double z0, double z1)
        => new(new Vec3(x0, y0, z0), new Vec3(x1, y1, z1));

    /// <summary>Sum of every solid and pocket box.</summary>
    public static double RegionVolume =>
        Solids.Sum(s => s.Box.Size.X * s.Box.Size.Y * s.Box.Size.Z)
        + ColdPocketBoxes.Sum(b => b.Size.X * b.Size.Y * b.Size.Z)
        + WarmPocketBox.Size.X * WarmPocketBox.Size.Y * WarmPocketBox.Size.Z;

    /// <summary>
    /// Assemble the case: every solid group as its own box, and the two pockets as
    /// convective exteriors at their air temperatures.
    /// </summary>
    public static ChtCaseCore Build(string name, string workDir, double cellSize = 0.02,
        bool steady = true, int iterations = 500, int cpus = 4)
    {
        // No Boundaries are added here. The heat exchange comes only from the two convective
        // exteriors.
        var core = new ChtCaseCore(name, workDir)
        {
            CellSize = cellSize,
            Refinement = (1, 1),
            // Midway between the two air temperatures.
            InitialTemperatureK = 273.65,
            SteadyState = steady,
            SteadyIterations = iterations,
            EndTimeSeconds = 10000,
            Cpus = cpus,
        };
        // Each solid is a single box, so MeshPrimitives.Box is enough here and no union is needed.
        foreach (var (solidName, material, box, seed) in Solids)
            core.Solids.Add(new ChtSolidSpec(solidName, MeshPrimitives.Box(box), material, seed));
        // The cold pocket is meshed as one union so it forms a single exterior region with one
        // seed, even though it is five boxes.
        core.Exteriors.Add(new ChtExteriorSpec("ExtAirBottom",
            MeshPrimitives.BoxUnion(ColdPocketBoxes.ToArray()), ColdPocketSeed,
            ChtBoundaryKind.Convective, ColdAirK, FilmCoefficient));
        core.Exteriors.Add(new ChtExteriorSpec("ExtAirTop", MeshPrimitives.Box(WarmPocketBox),
            WarmPocketSeed, ChtBoundaryKind.Convective, WarmAirK, FilmCoefficient));
        return core;
    }
}
