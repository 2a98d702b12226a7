namespace GalsaNex;

/// <summary>
/// A material as the CHT model sees it: its conductivity, density and specific heat.
/// The values are textbook figures for the material at room temperature.
/// </summary>
public sealed record ChtMaterial(string Name, double Conductivity, double Density,
    double SpecificHeat)
{
    /// <summary>
    /// Zero or negative values are rejected: zero conductivity or heat capacity cannot carry heat,
    /// and a negative value is not physical.
    /// </summary>
    public void Validate()
    {
        if (Conductivity <= 0 || Density <= 0 || SpecificHeat <= 0)
            throw new ArgumentException(
                $"Material '{Name}' needs positive conductivity, density and specific heat " +
                $"(got λ={Conductivity}, ρ={Density}, c={SpecificHeat}).");
    }
}

/// <summary>
/// Named materials. A material also resolves by its index, so order matters — append only.
/// Conductivity, density and specific heat of the common BUILDING materials at
/// room temperature — typical reference values (W/(m·K), kg/m³, J/(kg·K)).
/// Every one resolves by name, case-insensitively, so a case never needs the index.
/// </summary>
public static class ChtMaterialLibrary
{
    /// <summary>
    /// This array's order defines the index lookup in TryResolve. Insert or reorder here and stored
    /// indices shift to other materials; "1" currently means reinforced concrete.
    /// </summary>
    private static readonly ChtMaterial[] All =
    {
        new("Brick", 0.72, 1920, 835),
        new("Concrete (reinforced)", 2.50, 2400, 1000),
        new("Concrete (lightweight)", 0.38, 1200, 1000),
        new("Aerated concrete (AAC)", 0.16, 600, 1000),
        new("Insulation (EPS)", 0.035, 25, 1450),
        new("Insulation (mineral wool)", 0.035, 40, 1030),
        new("Insulation (XPS)", 0.034, 35, 1450),
        new("Plaster (gypsum)", 0.51, 1120, 960),
        new("Plaster (cement render)", 1.00, 1800, 1000),
        new("Gypsum board", 0.25, 900, 1000),
        new("Wood (softwood)", 0.13, 500, 1600),
        new("Glass", 1.00, 2500, 750),
        new("Steel", 50.0, 7850, 450),
    };

    public static IReadOnlyList<string> Names { get; } = All.Select(m => m.Name).ToArray();

    /// <summary>Resolve by name or by palette index, whitespace-trimmed.</summary>
    public static bool TryResolve(string value, out ChtMaterial material)
    {
        // On failure the out value is null despite the non-null type, so callers must check the
        // return value first.
        material = null!;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string v = value.Trim();
        // Name matching runs first. A material whose name is a number therefore shadows the index
        // with that value.
        if (All.FirstOrDefault(m => string.Equals(m.Name, v, StringComparison.OrdinalIgnoreCase))
            is { } byName)
        {
            material = byName;
            return true;
        }
        // The index is bounds-checked, so "-1" or "13" return false and never throw.
        if (int.TryParse(v, out int index) && index >= 0 && index < All.Length)
        {
            material = All[index];
            return true;
        }
        return false;
    }

    public static ChtMaterial Get(string value)
    {
        // The error message lists every valid name, so a typo can be corrected from the message
        // alone.
        return TryResolve(value, out var m)
            ? m
            : throw new ArgumentException(
                $"Unknown CHT material '{value}'. Valid names: {string.Join(", ", Names)}.");
    }
}
