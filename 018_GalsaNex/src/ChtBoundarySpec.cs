namespace GalsaNex;

/// <summary>One user-specified boundary condition on a CHT faceZone. Keys in user-facing terms (°C, W/m²K);
/// units and canonical names are applied by <see cref="CarefoamChtRig.GenerateChtCaseFiles"/>.</summary>
public sealed record ChtBoundarySpec(
    ChtFace Face,
    ChtBoundaryKind Kind,
    double TemperatureK = 293.15,             // fixedTemperature + externalTemperature for mixed
    double HeatTransferCoefficient = 10.0)    // W/(m²·K), used for mixed only
{
    /// <summary>Validate the spec against the face valid set and physical bounds. Call before
    /// <see cref="CarefoamChtRig.GenerateChtCaseFiles"/>.</summary>
    public void Validate()
    {
        // Adiabatic faces carry no temperature, so the default or any value is ignored for them;
        // every other kind must hold a Kelvin value in (0, 1000].
        if (Kind != ChtBoundaryKind.Adiabatic &&
            (TemperatureK <= 0 || TemperatureK > 1000))
            throw new ArgumentException(
                $"Boundary on {ChtFaces.PatchName(Face)}: temperature {TemperatureK} K is not physical " +
                "(did a °C value miss the Kelvin conversion?).");

        // Only convective faces use h; a non-positive h would mean no or reversed exchange, so it
        // is rejected here and not checked for other kinds.
        if (Kind == ChtBoundaryKind.Convective && HeatTransferCoefficient <= 0)
            throw new ArgumentException(
                $"Boundary on {ChtFaces.PatchName(Face)}: convective h must be > 0 W/m²K.");
    }
}
