namespace GalsaNex;

/// <summary>
/// The six sides of the footprint — which one an exterior faces. The order
/// is the GUI's combo order and each face's index into the labels and patch names.
/// </summary>
public enum ChtFace { MinX, MaxX, MinY, MaxY, MinZ, MaxZ }

/// <summary>
/// Labels and PatchNames must stay index-aligned with the ChtFace enum, because every lookup casts
/// the position to ChtFace.
/// </summary>
public static class ChtFaces
{
    /// <summary>The OpenFOAM patch a face's exposed surface casts as.</summary>
    public static string PatchName(ChtFace face) => PatchNames[(int)face];

    /// <summary>Resolve a name (either form) or an index; false when nothing matches.</summary>
    public static bool TryResolve(string value, out ChtFace face)
    {
        // MinX is only a placeholder out value. Callers must check the return value, since MinX is
        // also a real face.
        face = ChtFace.MinX;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string v = value.Trim();
        for (int i = 0; i < Labels.Count; i++)
        {
            // Three spellings are accepted: the GUI label ("X- (west)"), the patch name ("minX")
            // and the enum name ("MinX").
            if (string.Equals(Labels[i], v, StringComparison.OrdinalIgnoreCase)
                || string.Equals(PatchNames[i], v, StringComparison.OrdinalIgnoreCase)
                || string.Equals(((ChtFace)i).ToString(), v, StringComparison.OrdinalIgnoreCase))
            {
                face = (ChtFace)i;
                return true;
            }
        }
        // Names are tried before the index, so the text "0" resolves to MinX only through this
        // index branch.
        if (int.TryParse(v, out int index) && index >= 0 && index < Labels.Count)
        {
            face = (ChtFace)index;
            return true;
        }
        return false;
    }

    /// <summary>GUI labels, in enum (Combo choice) order.</summary>
    public static IReadOnlyList<string> Labels { get; } =
        new[] { "X- (west)", "X+ (east)", "Y- (south)", "Y+ (north)", "Z- (bottom)", "Z+ (top)" };

    /// <summary>The Foam patch names ("minX" ...), in enum (array) order.</summary>
    public static IReadOnlyList<string> PatchNames { get; } =
        new[] { "minX", "maxX", "minY", "maxY", "minZ", "maxZ" };
}
