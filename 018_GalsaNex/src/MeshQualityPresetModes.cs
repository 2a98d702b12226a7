namespace GalsaNex;

/// <summary>
/// Canonical strings for the mesh-quality preset modes.
/// </summary>
public static class MeshQualityPresetModes
{
    /// <summary>No operator forcing.</summary>
    public const string Auto = "auto";

    /// <summary>No <c>qualityControls</c> write; raw snappyHexMesh defaults.</summary>
    public const string Off = "off";

    /// <summary>Screening-oriented quality numbers.</summary>
    public const string Robust = "robust";

    /// <summary>Strict quality numbers.</summary>
    public const string Hardened = "hardened";

    /// <summary>
    /// Null, empty or blank input means Auto. Any other value is trimmed and lower-cased, but it is
    /// not checked against All.
    /// </summary>
    public static string Normalize(string? mode) =>
        string.IsNullOrWhiteSpace(mode) ? Auto : mode.Trim().ToLowerInvariant();

    /// <summary>
    /// The check runs after Normalize, so " ROBUST " and an empty string both count as known.
    /// </summary>
    public static bool IsKnown(string mode) =>
        Array.IndexOf(All, Normalize(mode)) >= 0;

    /// <summary>
    /// This is a public mutable array. IsKnown reads it at call time, so any change to its contents
    /// changes what counts as known.
    /// </summary>
    public static readonly string[] All = [Auto, Off, Robust, Hardened];
}
