namespace GalsaNex;

/// <summary>The wall a HAM case is built from: layers ordered from the interior boundary (patch wall,
/// first patch face — the relativeHumidity/temperature patches live on its faces) to the exterior.</summary>
public sealed record HamWallSpec(IReadOnlyList<HamLayer> Layers)
{
    /// <summary>Total wall thickness (m).</summary>
    public double Thickness => Layers.Sum(l => l.Thickness);

    /// <summary>Validate every layer, at least one layer, and unique layer names (layer names become
    /// cellZone names, which must be unique).</summary>
    public void Validate()
    {
        // A null list is reported like an empty one rather than failing on Count.
        if (Layers is null || Layers.Count == 0)
            throw new ArgumentException("A wall needs at least one layer.");
        // Layers are checked before names, so a bad layer's error is raised ahead of a
        // duplicate-name error.
        foreach (var l in Layers)
            l.Validate();
        // Names are compared case-insensitively, so "Brick" and "brick" count as duplicates even
        // though each is valid alone.
        var dup = Layers.GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null)
            throw new ArgumentException(
                $"Layer name '{dup.Key}' is used more than once — layer names become cellZone names, which must be unique.");
    }
}
