/*
 * Classes that Newtonsoft.Json serializes into EnergyPlus epJSON objects; each JsonProperty name
 * is the epJSON field key. EpJsonFormat holds one dictionary per object type, keyed by object
 * name, and its serialized members are spliced into the template as top-level sections.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Radiance;

// --- Root Format Class ---
public class EpJsonFormat
{
    /// <summary>
    /// Each section is written even when empty, because the dictionaries start non-null and only
    /// null values are skipped.
    /// </summary>
    [JsonProperty("Shading:Building:Detailed", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, EpShadingSurface> AllShaders { get; set; } = new();

    [JsonProperty("BuildingSurface:Detailed", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, EpBuildingSurface> AllThermalSurfaces { get; set; } = new();

    [JsonProperty("FenestrationSurface:Detailed", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, EpFenestrationSurface> AllWindows { get; set; } = new();
}

public class EpShadingSurface
{
    /// <summary>
    /// Set from the same vertex array as Vertices.
    /// </summary>
    [JsonProperty("number_of_vertices", NullValueHandling = NullValueHandling.Ignore)]
    public int NumberOfVertices { get; set; }

    [JsonProperty("vertices", NullValueHandling = NullValueHandling.Ignore)]
    public List<EpVertex> Vertices { get; set; } = null!;

    /// <summary>
    /// Serialized as Off unless changed.
    /// </summary>
    [JsonProperty("transmittance_schedule_name", NullValueHandling = NullValueHandling.Ignore)]
    public string TransmittanceScheduleName { get; set; } = "Off";
}

// --- Fenestration Surface:Detailed ---
public class EpFenestrationSurface
{
    /// <summary>
    /// Names the host BuildingSurface:Detailed object this window belongs to.
    /// </summary>
    [JsonProperty("building_surface_name")]
    public string BuildingSurfaceName { get; set; } = null!;

    /// <summary>
    /// Written as the enum member's name rather than its number.
    /// </summary>
    [JsonProperty("surface_type")]
    [JsonConverter(typeof(StringEnumConverter))]
    public EpFenSurfaceType SurfaceType { get; set; }

    /// <summary>
    /// Vertices are flat coordinate fields here rather than a vertex list.
    /// </summary>
    [JsonProperty("vertex_1_x_coordinate")] public double V1X { get; set; }
    [JsonProperty("vertex_1_y_coordinate")] public double V1Y { get; set; }
    [JsonProperty("vertex_1_z_coordinate")] public double V1Z { get; set; }

    [JsonProperty("vertex_2_x_coordinate")] public double V2X { get; set; }
    [JsonProperty("vertex_2_y_coordinate")] public double V2Y { get; set; }
    [JsonProperty("vertex_2_z_coordinate")] public double V2Z { get; set; }

    [JsonProperty("vertex_3_x_coordinate")] public double V3X { get; set; }
    [JsonProperty("vertex_3_y_coordinate")] public double V3Y { get; set; }
    [JsonProperty("vertex_3_z_coordinate")] public double V3Z { get; set; }

    /// <summary>
    /// Left null for a three-vertex window, in which case these fields are omitted from the output.
    /// </summary>
    [JsonProperty("vertex_4_x_coordinate", NullValueHandling = NullValueHandling.Ignore)] public double? V4X { get; set; }
    [JsonProperty("vertex_4_y_coordinate", NullValueHandling = NullValueHandling.Ignore)] public double? V4Y { get; set; }
    [JsonProperty("vertex_4_z_coordinate", NullValueHandling = NullValueHandling.Ignore)] public double? V4Z { get; set; }

    /// <summary>
    /// Serialized as DoublePaneClr unless changed.
    /// </summary>
    [JsonProperty("construction_name")]
    public string ConstructionName { get; set; } = "DoublePaneClr";

    /// <summary>
    /// Autocalculate asks EnergyPlus to compute the value.
    /// </summary>
    [JsonProperty("view_factor_to_ground", NullValueHandling = NullValueHandling.Ignore)]
    public string ViewFactorToGround { get; set; } = "Autocalculate";
}

// --- BuildingSurface:Detailed ---
/// <summary>
/// An outdoor-facing surface of the thermal model's one zone. NumberOfVertices must equal the
/// Vertices count; the builder sets both from the same array.
/// </summary>
public class EpBuildingSurface
{
    /// <summary>
    /// Build's surfaces keep this default, since CreateDetailedSurface does not set it.
    /// </summary>
    [JsonProperty("surface_type")]
    public string SurfaceType { get; set; } = "Wall";

    /// <summary>
    /// The builder always replaces this with the name of a registered construction.
    /// </summary>
    [JsonProperty("construction_name")]
    public string ConstructionName { get; set; } = "DefaultConstruction";

    /// <summary>The zone the template declares.</summary>
    [JsonProperty("zone_name")]
    public string ZoneName { get; set; } = "Zone";

    /// <summary>
    /// Together with the sun, wind and ground-view defaults below, this marks the surface as
    /// exposed to the outdoors.
    /// </summary>
    [JsonProperty("outside_boundary_condition")]
    public string OutsideBoundaryCondition { get; set; } = "Outdoors";

    [JsonProperty("sun_exposure")]
    public string SunExposure { get; set; } = "SunExposed";

    [JsonProperty("wind_exposure")]
    public string WindExposure { get; set; } = "WindExposed";

    [JsonProperty("view_factor_to_ground")]
    public string ViewFactorToGround { get; set; } = "Autocalculate";

    /// <summary>
    /// Zero unless the builder sets it; it is still written, because an int is never null.
    /// </summary>
    [JsonProperty("number_of_vertices", NullValueHandling = NullValueHandling.Ignore)]
    public int NumberOfVertices { get; set; }

    /// <summary>
    /// Each entry is one vertex after the normal offset applied by the builder.
    /// </summary>
    [JsonProperty("vertices", NullValueHandling = NullValueHandling.Ignore)]
    public List<EpVertex> Vertices { get; set; } = null!;
}
