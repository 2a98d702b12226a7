namespace GalsaNex;

/// <summary>
/// A direction towards the sun as a three-component vector; <see cref="Zero"/> stands for no sun.
/// </summary>
public readonly struct SunVector
{
    public SunVector(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    /// <summary>
    /// default(SunVector) is this same all-zero value.
    /// </summary>
    public static SunVector Zero => new(0, 0, 0);
    /// <summary>
    /// The comparison is exact: a vector with a tiny non-zero component still counts as a sun.
    /// </summary>
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
}
