namespace GalsaNex;

/// <summary>One wall/base-support layer that becomes a HAM material zone — runtime property keys verbatim,
/// SI units (density kg/m³, specificHeat J/kgK, lambda1 W/mK, thickness m). Optional Cells/Grading emit
/// the per-layer insertLayer multigrading.</summary>
public sealed record HamLayer(
    string Name,
    string MaterialModel,
    double Thickness,
    double Density,
    double SpecificHeat,
    double Lambda1,
    double Lambda2 = 0)           // only for the Hamstad models
{
    /// <summary>Optional cell count for this layer.</summary>
    public int? Cells { get; init; }

    /// <summary>Optional grading for this layer.</summary>
    public double? Grading { get; init; }

    /// <summary>Validate identifier-safety, the known buildingMaterialModel vocabulary, and physical
    /// bounds — runtime-exact, not mesh-aware.</summary>
    public void Validate()
    {
        // Checked first because the name becomes a cellZone name.
        Util.ValidateIdentifier(Name);
        if (!HamMaterials.IsKnown(MaterialModel))
            throw new ArgumentException(
                $"Layer '{Name}': unknown buildingMaterialModel '{MaterialModel}'. " +
                $"Valid: {string.Join(", ", HamMaterials.Models)}.");
        if (Thickness <= 0 || Density <= 0 || SpecificHeat <= 0 || Lambda1 <= 0)
            throw new ArgumentException(
                $"Layer '{Name}': thickness, rho, cap and lambda1 must be > 0.");
        // A null Cells or Grading is allowed and skips the check.
        if (Cells is { } cells && cells <= 0)
            throw new ArgumentException($"Layer '{Name}': Cells must be > 0.");
        if (Grading is { } grading && grading <= 0)
            throw new ArgumentException($"Layer '{Name}': Grading must be > 0.");
    }
}
