namespace GalsaNex.Share;

/// <summary>
/// The kinds of file a share request can ask for.
/// </summary>
[Flags]
public enum ShareFormats
{
    None = 0,
    Html = 1 << 0,
    Glb = 1 << 1,
    GeoTiff = 1 << 2,
    Pdf = 1 << 3,
    Png = 1 << 4,
    /// <summary>
    /// This is the union of the five bits, value 31, so a new format needs its own bit and a place
    /// here.
    /// </summary>
    All = Html | Glb | GeoTiff | Pdf | Png
}

/// <summary>
/// Whether a share legend's scale is continuous or categorical.
/// </summary>
public enum ShareLegendKind
{
    Continuous,
    Categorical
}

/// <summary>
/// Where the samples behind an image's values live.
/// </summary>
public enum ShareValueLocation
{
    Points,
    Vertices,
    Faces
}
