namespace GalsaNex;

/// <summary>
/// The parametric HAM material catalog — constructed materials addressed by the runtime's
/// buildingMaterialModel name. This is the curated layer above the identity-only
/// <see cref="HamMaterials"/> vocabulary: <see cref="Seeded"/> are exact, from a published benchmark
/// (Hamstad A.4/B.5 parameter tables).
/// </summary>
public static class HamMaterialLibrary
{
    /// <summary>The full buildingMaterialModel catalog, in the runtime's order.</summary>
    public static IReadOnlyList<string> Names => HamMaterials.Models;

    /// <summary>Resolve a seeded (exact, benchmark-backed) material by buildingMaterialModel name,
    /// case-insensitively; falls back to an index into the full <see cref="Names"/> catalog for any value
    /// that isn't a seeded name. Only seeded materials resolve.</summary>
    public static bool TrySeed(string model, out HamMaterial? material)
    {
        // Cleared first so every false return leaves material null.
        material = null;
        if (string.IsNullOrWhiteSpace(model)) return false;
        var m = model.Trim();
        material = Seeded.FirstOrDefault(x => string.Equals(x.MaterialModel, m, StringComparison.OrdinalIgnoreCase));
        if (material is not null) return true;
        // A numeric value is an index into the full catalog, not the seeded list; the index must
        // name a seeded material or this fails. Example: index 7 is "Hamstad4Brick" and resolves,
        // index 0 does not.
        return int.TryParse(m, out var i) && i >= 0 && i < Names.Count && TrySeed(Names[i], out material);
    }

    /// <summary>Resolve a buildingMaterialModel name from the full <see cref="Names"/> catalog,
    /// case-insensitively, or from an index into it.</summary>
    public static bool TryResolveModel(string value, out string? model)
    {
        model = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.Trim();
        // A name match is tried before the index, so a value that is both gets the name meaning.
        model = Names.FirstOrDefault(n => string.Equals(n, v, StringComparison.OrdinalIgnoreCase));
        if (model is not null) return true;
        // Indices are zero-based and bounded by the catalog count, so "0" gives "AcrylicPaint".
        if (int.TryParse(v, out var i) && i >= 0 && i < Names.Count)
        {
            model = Names[i];
            return true;
        }
        return false;
    }

    /// <summary>Materials seeded to their published benchmark parameters (Hamstad:
    /// A.4 brick/plaster and B.5 brick/mortar/insulation wall). Density in kg/m³, specificHeat in J/kgK,
    /// lambda1 in W/mK, lambda2 — the Hamstad buildingMaterialModels' second moisture-dependent
    /// conductivity — in W/mK.</summary>
    private static readonly HamMaterial[] Seeded = new HamMaterial[]
    {
        new("Hamstad4Brick",      "Hamstad4Brick",      2005,  840, 0.50, 0.0045),
        new("Hamstad4Plaster",    "Hamstad4Plaster",     790,  870, 0.20, 0.0045),
        new("Hamstad5Brick",      "Hamstad5Brick",      1600, 1000, 0.682, 0.0),
        new("Hamstad5Mortar",     "Hamstad5Mortar",      230,  920, 0.60, 0.00056),
        new("Hamstad5Insulation", "Hamstad5Insulation",  212, 1000, 0.06, 0.00056),
    };

    /// <summary>Names of all seeded (exact, benchmark-backed) materials.</summary>
    public static IReadOnlyList<string> SeededModels { get; } =
        Seeded.Select(m => m.MaterialModel).ToArray();
}
