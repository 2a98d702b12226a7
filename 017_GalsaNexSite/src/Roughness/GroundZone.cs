using System.Text.Json.Serialization;

namespace GalsaNex.Site.Roughness;

/// <summary>One upstream roughness zone's verdict: class, z0, face count, and the fraction of
/// the area it covers.</summary>
public sealed class GroundZone
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("region")] public string Region { get; set; } = "";
    [JsonPropertyName("class")] public string Class { get; set; } = "";
    [JsonPropertyName("z0")] public double Z0 { get; set; }
    [JsonPropertyName("n_faces")] public int Faces { get; set; }
    [JsonPropertyName("area_fraction")] public double AreaFraction { get; set; }
    /// <summary>The file carrying this zone's faces.</summary>
    [JsonPropertyName("stl")] public string Stl { get; set; } = "";
}

/// <summary>Per-input resolved ground roughness, as emitted by the upstream adapter: the core
/// and ring z0 log means, the unclassified fraction, the per-zone verdicts and the core's class
/// fractions, with the land-cover source and the value table that produced them.</summary>
public sealed class GroundCoverReport
{
    /// <summary>
    /// Ok defaults to true, so a report that omits "ok" reads as a success.
    /// </summary>
    [JsonPropertyName("ok")] public bool Ok { get; set; } = true;
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("method")] public string Method { get; set; } = "terrain triangles classed by the WorldCover pixel under their centroid; core uses the RESOLVED table, ring the upstream one";
    /// <summary>The land-cover source the resolver consumed.</summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "esa-worldcover-2021-v200";
    /// <summary>The table that decided the per-class values.</summary>
    [JsonPropertyName("table")] public string Table { get; set; } = "resolved-ground-v1";
    /// <summary>
    /// The default text describes the meaning of these fields and is written out as-is unless the
    /// producer overrides it.
    /// </summary>
    [JsonPropertyName("canopy_resolved")] public bool CanopyResolved { get; set; }
    /// <summary>
    /// These values are null when there was nothing to average. They are log means, so convert back
    /// before using them as z0.
    /// </summary>
    [JsonPropertyName("core_z0_log_mean")] public double? CoreZ0LogMean { get; set; }
    [JsonPropertyName("ring_z0_log_mean")] public double? RingZ0LogMean { get; set; }
    /// <summary>
    /// This is the share of the area with no land-cover class; it is left out of the per-class
    /// fractions.
    /// </summary>
    [JsonPropertyName("frac_unclassified")] public double FracUnclassified { get; set; }
    /// <summary>The upstream roughness algorithm's per-zone verdicts.</summary>
    [JsonPropertyName("zones")] public List<GroundZone> Zones { get; set; } = [];
    /// <summary>
    /// This maps class name to area fraction within the core zone. It is empty when the report
    /// carries none.
    /// </summary>
    [JsonPropertyName("core_class_fraction")] public Dictionary<string, double> CoreClassFraction { get; set; } = [];
}
