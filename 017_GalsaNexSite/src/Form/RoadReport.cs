using System.Text.Json.Serialization;

namespace GalsaNex.Site.Form;

/// <summary>
/// road_area_m2: CARRIAGEWAY area in the window. Footway/cycleway/path/track/service are
/// EXCLUDED - they are not a road surface.
/// </summary>
public sealed class RoadReport
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>
    /// Nullable metrics stay null when the report fails; Ok and Error carry the outcome.
    /// </summary>
    [JsonPropertyName("rar")] public double? Rar { get; set; }
    [JsonPropertyName("road_area_m2")] public double? RoadAreaM2 { get; set; }
    [JsonPropertyName("rar_summed")] public double? RarSummed { get; set; }
    [JsonPropertyName("n_ways")] public int Ways { get; set; }
    [JsonPropertyName("length_m_by_class")] public Dictionary<string, double>? LengthByClass { get; set; }
    [JsonPropertyName("width_table")] public string WidthTable { get; set; } = "carriageways-v1";
    /// <summary>
    /// Recorded in the output so consumers know widths come from the per-class table, not from the
    /// tags on each way.
    /// </summary>
    [JsonPropertyName("widths")] public string Widths { get; set; } = "per-class kerb-to-kerb; the OSM width tag is NOT used";
    // The data source and its timestamp, so a verifier can recompute road_area_m2 independently.
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("osm_timestamp")] public string? OsmTimestamp { get; set; }
}
