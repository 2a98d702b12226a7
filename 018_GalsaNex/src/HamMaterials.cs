namespace GalsaNex;

/// <summary>
/// The runtime buildingMaterialModel vocabulary — vendored from the canonical source,
/// <c>materialModels.H</c>. Exact string identity, never enumeration indices.
/// </summary>
public static class HamMaterials
{
    /// <summary>All runtime-known buildingMaterialModel names, case-exact (materialModels.H).</summary>
    public static IReadOnlyList<string> Models { get; } = new[]
    {
        "AcrylicPaint",               // Acrylfarbe
        "BuildingPaper",               // Baupapier
        "GlassFiberInsulation",        // Glasfaserdaemmstoff
        "GypsumBoard",                 // Gipsplatte
        "Hamstad1Concrete",            // HAMSTAD benchmark 1
        "Hamstad1Insulation",          // HAMSTAD benchmark 1
        "Hamstad3Wall",                // HAMSTAD benchmark 3
        "Hamstad4Brick",               // HAMSTAD benchmark 4
        "Hamstad4Plaster",             // HAMSTAD benchmark 4
        "Hamstad5Brick",               // HAMSTAD benchmark 5
        "Hamstad5Insulation",          // HAMSTAD benchmark 5
        "Hamstad5Mortar",              // HAMSTAD benchmark 5
        "Masonry",                     // Ziegelmauerwerk
        "OSB",                         // Grobspanplatte
        "SBPO",
        "Soil",                        // Erdreich
        "VWC",
        "VanGenuchten",
        "VanGenuchtenVapDiff",
    };

    /// <summary>Whether a buildingMaterialModel name is one the runtime implements (exact case).</summary>
    public static bool IsKnown(string model) => Models.Contains(model, StringComparer.Ordinal);
}
