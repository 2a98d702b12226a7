namespace GalsaNex;

/// <summary>
/// Default thermal properties of the urbanMicroclimateFoam <c>buildingMaterialModel</c> presets,
/// keyed by preset name: density, heat capacity and the two conductivity terms (λ = λ1 + w·λ2).
/// </summary>
public static class MaterialLibrary
{
    private static CampusMaterial M(string model, double rho, double cap, double lambda1, double lambda2) =>
        new() { Model = model, Rho = rho, Cap = cap, Lambda1 = lambda1, Lambda2 = lambda2 };

    /// <summary>Every preset, in the order the material pickers list them.</summary>
    public static IReadOnlyDictionary<string, CampusMaterial> Defaults { get; } =
        new[]
        {
            M("AsphaltConcrete", 2100, 920, 0.75, 0),
            M("CalciumSilicate", 270, 1000, 0.06, 0),
            M("Hamstad5Brick", 1600, 1000, 0.682, 0),
            M("Hamstad5Insulation", 130, 1000, 0.04, 0),
            M("Hamstad5Mortar", 1900, 1000, 0.82, 0),
            M("HamstadBrick", 2005, 840, 0.5, 0.0045),
            M("HamstadCase2", 1600, 1000, 0.682, 0),
            M("HamstadConcrete", 2400, 840, 1.6, 0),
            M("HamstadPlaster", 790, 870, 0.2, 0.0045),
            M("Impermeable", 2400, 1000, 1.0, 0),
            M("PorousAsphalt", 2000, 900, 0.7, 0),
            M("SabaBrick", 1608, 1000, 0.73, 0),
            M("SabaBrickMod", 1608, 1000, 0.73, 0),
            M("Savonnieres", 1830, 1000, 1.2, 0),
            M("Soil", 1150, 650, 1.5, 0),
            M("VanGenuchten", 1500, 1000, 1.0, 0),
            M("VanGenuchtenVapDiff", 1500, 1000, 1.0, 0),
        }.ToDictionary(m => m.Model, StringComparer.Ordinal);

    /// <summary>The defaults of one preset; the name must be one of <see cref="Defaults"/>.</summary>
    public static CampusMaterial For(string materialName) =>
        materialName != null && Defaults.TryGetValue(materialName, out var m)
            ? m
            : throw new ArgumentException(
                $"Unknown material '{materialName}'. Valid: {string.Join(", ", Defaults.Keys)}.", nameof(materialName));
}
