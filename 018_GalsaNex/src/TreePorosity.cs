namespace GalsaNex;

/// <summary>
/// The porosity constants for one tree crown: per-axis viscous (D) and inertial (F)
/// coefficients, with the leaf-area density and index. Air's density and viscosity are fixed
/// (1.2041 kg/m³, 1.81e-5 Pa·s); every length is in metres.
/// </summary>
public sealed class TreePorosity
{
    /// <summary>Default leaf drag coefficient.</summary>
    public const double DefaultDragCoefficient = 0.2;

    /// <summary>Air density (kg/m³) and dynamic viscosity (Pa·s).</summary>
    public const double AirRho = 1.2041;
    public const double AirMu = 1.81e-5;

    public double[] D { get; }
    public double[] F { get; }
    public double[] Dimensions { get; }

    /// <summary>Leaf-area density, m²/m³.</summary>
    public double LAD { get; }

    /// <summary>LAD × crown height, the leaf-area index.</summary>
    public double LAI { get; }

    private TreePorosity(double[] dimensions, double[] d, double[] f, double lad, double lai)
    {
        Dimensions = dimensions;
        D = d;
        F = f;
        LAD = lad;
        LAI = lai;
    }

    /// <summary>From per-axis coefficients: D[i] = A[i]/d[i]/μ, F[i] = 2·B[i]/d[i]/ρ; LAD from
    /// the mean of B, LAI = LAD × height.</summary>
    public static TreePorosity FromCoefficients(double[] dimensions, double[] coefficientsB, double[] coefficientsA)
    {
        Require(dimensions);
        if (coefficientsA == null || coefficientsA.Length != 3 || coefficientsB == null || coefficientsB.Length != 3)
            throw new ArgumentException("Coefficients need three components (X Y Z).");
        var d = new double[3];
        var f = new double[3];
        for (var axis = 0; axis < 3; axis++)
        {
            d[axis] = coefficientsA[axis] / dimensions[axis] / AirMu;
            // Example: B = 0.6 and d = 2 give F = 0.6/2·2/1.2041 ≈ 0.498.
            f[axis] = coefficientsB[axis] / dimensions[axis] * 2d / AirRho;
        }
        // LAD depends only on the mean of B, divided by 0.24082. The values of A do not affect it.
        var lad = coefficientsB.Average() / 0.24082;
        // The third dimension is taken as the crown height.
        return new TreePorosity(dimensions, d, f, lad, lad * dimensions[2]);
    }

    /// <summary>From a known leaf-area density: D is zero and F = 2·LAD·Cd on every axis.</summary>
    public static TreePorosity FromLad(double[] dimensions, double lad, double dragCoefficient)
    {
        Require(dimensions);
        // The ρ factors cancel, so F = 2·LAD·Cd. For example, LAD 0.5 and Cd 0.2 give 0.2 on every
        // axis.
        var f = AirRho * lad * dragCoefficient * 2d / AirRho;
        return new TreePorosity(dimensions, [ 0, 0, 0 ], [ f, f, f ], lad, lad * dimensions[2]);
    }

    /// <summary>From a known leaf-area index spread over the crown height, with the default drag
    /// coefficient.</summary>
    public static TreePorosity FromLai(double[] dimensions, double lai)
    {
        Require(dimensions);
        // This is safe from division by zero because Require has rejected a zero height. LAI 4
        // over 8 m gives LAD 0.5.
        var lad = lai / dimensions[2];
        return FromLad(dimensions, lad, DefaultDragCoefficient);
    }

    /// <summary>The extents of a bounding box as (X Y Z).</summary>
    public static double[] DimensionsOf(Aabb bounds) => [ bounds.Size.X, bounds.Size.Y, bounds.Size.Z ];

    private static void Require(double[] dimensions)
    {
        if (dimensions == null || dimensions.Length != 3)
            throw new ArgumentException("Dimensions need three components (X Y Z).");
        // Every extent is a divisor, so zero or negative extents are rejected here.
        if (dimensions.Any(d => d <= 0))
            throw new ArgumentException("A tree crown needs a positive extent on every axis; got (" + string.Join(" ", dimensions) + ").");
    }
}
