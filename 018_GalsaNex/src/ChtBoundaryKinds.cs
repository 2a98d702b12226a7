namespace GalsaNex;

/// <summary>
/// Labels and lookup for the three boundary conditions a CHT region's exposed
/// surface can be cast as. The GUI's index contract — append only.
/// </summary>
public static class ChtBoundaryKinds
{
    /// <summary>Resolve a name or an index; false when nothing matches.</summary>
    public static bool TryResolve(string value, out ChtBoundaryKind kind)
    {
        // Adiabatic doubles as both a valid result and the failure default, so only the return
        // value signals whether a match was found.
        kind = ChtBoundaryKind.Adiabatic;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string v = value.Trim();
        for (int i = 0; i < Labels.Count; i++)
        {
            // Both the label ("Fixed Temperature") and the enum name ("FixedTemperature") are
            // matched, ignoring case.
            if (string.Equals(Labels[i], v, StringComparison.OrdinalIgnoreCase)
                || string.Equals(((ChtBoundaryKind)i).ToString(), v, StringComparison.OrdinalIgnoreCase))
            {
                kind = (ChtBoundaryKind)i;
                return true;
            }
        }
        // The index check uses Labels.Count, which assumes Labels has exactly one entry per enum
        // value, in the same order.
        if (int.TryParse(v, out int index) && index >= 0 && index < Labels.Count)
        {
            kind = (ChtBoundaryKind)index;
            return true;
        }
        return false;
    }

    /// <summary>GUI labels, in enum (Combo choice) order.</summary>
    public static IReadOnlyList<string> Labels { get; } =
        new[] { "Adiabatic", "Fixed Temperature", "Convective (h, T)" };
}
