namespace GalsaNex;

using System.Globalization;

/// <summary>
/// Log-law wind speed, dynamic pressure, and the <c>pressure</c> function object that
/// writes the pressure coefficient <c>Cp</c>.
/// </summary>
public static class PressureCoefficient
{
    /// <summary>The von Kármán constant.</summary>
    public const double VonKarman = 0.4;

    /// <summary>
    /// 1.2 kg/m^3, standard-atmosphere air density.
    /// </summary>
    public const double AirDensity = 1.2;

    /// <summary>
    /// Log-law wind speed at <paramref name="height"/>, from a reference speed
    /// <paramref name="uref"/> at <paramref name="zref"/> and roughness length
    /// <paramref name="z0"/>.
    /// </summary>
    public static double VelocityAtHeight(double uref, double zref, double z0, double height)
    {
        // A roughness length of zero or less would divide by zero or take the log of a
        // non-positive number, so it is clamped to 0.0001 m.
        if (z0 <= 0d) z0 = 0.0001;
        // Example: uref 10 m/s at zref 10 m with z0 0.1 gives u* = 0.4*10/ln(101) ≈ 0.867 m/s.
        var uStar = VonKarman * uref / System.Math.Log((zref + z0) / z0);
        // Negative heights are clamped to zero, which gives zero speed; at height zref the result
        // equals uref.
        return uStar / VonKarman * System.Math.Log((System.Math.Max(0d, height) + z0) / z0);
    }

    /// <summary>Dynamic pressure <c>0.5 * rho * u^2</c> of air.</summary>
    public static double DynamicPressure(double u) => 0.6 * u * u;

    /// <summary>
    /// The <c>pressure</c> function object computing <c>Cp</c> against a free-stream
    /// velocity of <paramref name="uAtHeight"/> along <paramref name="flowDirUnit"/>.
    /// </summary>
    public static Foamonary Build((double X, double Y, double Z) flowDirUnit,
        double uAtHeight, int writeInterval)
    {
        var ic = CultureInfo.InvariantCulture;
        var dict = new Foamonary();
        dict.AddValue("type", "pressure");
        dict.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
        dict.AddValue("writeControl", "timeStep");
        dict.AddValue("writeInterval", writeInterval.ToString(ic));
        dict.AddValue("field", "p");
        dict.AddValue("calcTotal", "false");
        dict.AddValue("calcCoeff", "true");
        dict.AddValue("result", "Cp");
        // The velocity components are written with three decimals and the invariant culture, so a
        // locale with comma decimals cannot break the dictionary.
        dict.AddValue("UInf", $"({(flowDirUnit.X * uAtHeight).ToString("F3", ic)} {(flowDirUnit.Y * uAtHeight).ToString("F3", ic)} {(flowDirUnit.Z * uAtHeight).ToString("F3", ic)})");
        // pInf and pRef are set to 0, so Cp is computed from p alone, divided by the dynamic
        // pressure.
        dict.AddValue("pInf", "0");
        dict.AddValue("pRef", "0");
        dict.AddValue("rhoInf", AirDensity.ToString("F2", ic));
        return dict;
    }
}
