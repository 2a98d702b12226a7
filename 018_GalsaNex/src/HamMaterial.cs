namespace GalsaNex;

/// <summary>A named, reusable HAM material — density, heat capacity and the lambda1 (and optional
/// Hamstad lambda2) models, keyed by the HAM buildingMaterialModel vocabulary. Seeds a
/// <see cref="HamLayer"/> at a chosen thickness via <see cref="ToLayer"/>.</summary>
public sealed record HamMaterial(
    string Name,
    string MaterialModel,
    double Density,
    double SpecificHeat,
    double Lambda1,
    double Lambda2 = 0)
{
    /// <summary>Validate the material — known buildingMaterialModel, positive properties.</summary>
    public void Validate()
    {
        // IsKnown compares case-exactly, so "hamstad4brick" fails here even though the library
        // lookups accept it.
        if (!HamMaterials.IsKnown(MaterialModel))
            throw new ArgumentException(
                $"Material '{Name}': unknown buildingMaterialModel '{MaterialModel}'. " +
                $"Valid: {string.Join(", ", HamMaterials.Models)}.");

        // Lambda2 is not checked here; it stays 0 for models that do not use it.
        if (Density <= 0 || SpecificHeat <= 0 || Lambda1 <= 0)
            throw new ArgumentException(
                $"Material '{Name}' needs positive density, specific heat and lambda1 " +
                $"(got ρ={Density}, c={SpecificHeat}, λ1={Lambda1}).");
    }

    /// <summary>Seed a validated <see cref="HamLayer"/> with the given layer name at a chosen thickness,
    /// with optional cell-count/grading passed through.</summary>
    public HamLayer ToLayer(string layerName, double thickness, int? cells = null, double? grading = null)
    {
        // Cells and Grading are set after construction because they are init properties, not
        // record parameters.
        var l = new HamLayer(layerName, MaterialModel, thickness,
                             Density, SpecificHeat, Lambda1, Lambda2)
        {
            Cells = cells,
            Grading = grading
        };
        // Validate runs on the layer, not on this material, so the layer name and thickness are
        // checked too and a bad material still throws.
        l.Validate();
        return l;
    }
}
