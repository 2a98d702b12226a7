namespace GalsaNex.Site.Context;

/// <summary>Which context layers to include.</summary>
[Flags]
public enum ContextLayers
{
    None = 0,
    Buildings = 1,
    Terrain = 2,
    Trees = 4,
    LandCover = 8,
    /// <summary>
    /// Covers every single-layer flag. A new layer must be added here as well.
    /// </summary>
    All = Buildings | Terrain | Trees | LandCover
}
