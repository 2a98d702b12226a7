namespace GalsaNex;

/// <summary>
/// One exterior of a case: a named region outside the solids, with a point inside
/// it, whose shared surface is cast as a boundary — adiabatic, fixed temperature
/// or convective with a film coefficient.
/// </summary>
public sealed class ChtExteriorSpec
{
    /// <summary>
    /// The defaults give an adiabatic exterior. Temperature and h are checked only for the kinds
    /// that use them.
    /// </summary>
    public ChtExteriorSpec(string name, STLMesh geometry, Vec3 insidePoint,
        ChtBoundaryKind kind = ChtBoundaryKind.Adiabatic,
        double temperatureK = 293.15, double heatTransferCoefficient = 10.0)
    {
        Util.ValidateIdentifier(name);
        Name = name;
        Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
        InsidePoint = insidePoint;
        Kind = kind;
        TemperatureK = temperatureK;
        HeatTransferCoefficient = heatTransferCoefficient;
        if (geometry.Faces.Count < 4)
            throw new ArgumentException(
                $"Exterior '{name}' needs a closed volume mesh (got {geometry.Faces.Count} faces).");
        // Validate runs last, after every property has been set, because it reads Kind,
        // TemperatureK and HeatTransferCoefficient.
        Validate();
    }

    public string Name { get; }
    public STLMesh Geometry { get; }
    public Vec3 InsidePoint { get; }
    public ChtBoundaryKind Kind { get; }
    public double TemperatureK { get; }
    public double HeatTransferCoefficient { get; }

    public void Validate()
    {
        // An adiabatic exterior ignores temperature, so any value passes for that kind.
        if (Kind != ChtBoundaryKind.Adiabatic)
        {
            // The 1000 K ceiling catches a Celsius value passed unconverted, such as 20 meant as
            // 293.15 K, only when it is at or below zero.
            if (TemperatureK <= 0 || TemperatureK > 1000)
                throw new ArgumentException(
                    $"Exterior '{Name}': temperature {TemperatureK} K is not physical " +
                    "(did a °C value miss the Kelvin conversion?).");
        }
        // An h of zero would make a convective face act like an adiabatic one. A negative h would
        // reverse the heat flow.
        if (Kind == ChtBoundaryKind.Convective && HeatTransferCoefficient <= 0)
            throw new ArgumentException(
                $"Exterior '{Name}': convective h must be > 0 W/m²K.");
    }

}
