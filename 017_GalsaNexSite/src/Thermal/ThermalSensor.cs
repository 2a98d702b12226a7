namespace GalsaNex.Site.Thermal;

/// <summary>
/// One instrument position in the computational domain, in its coordinates, with the
/// outward surface normal of the surface it sits on. <see cref="Kind"/> and
/// <see cref="Material"/> are compact table indices.
/// </summary>
public readonly record struct ThermalSensor(
    float X, float Y, float Z, float Nx, float Ny, float Nz, byte Kind, byte Material);
