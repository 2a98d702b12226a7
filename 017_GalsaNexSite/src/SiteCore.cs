using System.Text.Json.Serialization;

namespace GalsaNex.Site;

/// <summary>
/// The site's local planar frame: centred at an epicentre, X east, Y north, metres.
///
/// <para>The geographic frame (degrees) is what the external data needs. A centred
/// metre frame is what the builder builds in: it keeps the coordinates the STLs hold
/// small, and it keeps an <c>f32</c> vertex honest - a metre at the model centre,
/// not a degree.</para>
///
/// <para>This type is pure: no IO, no projections, no annotations. It is the one
/// place the deg &rarr; m conversion lives.</para>
/// </summary>
public readonly record struct SiteFrame(double Lat, double Lon)
{
    /// <summary>Metres per degree of latitude.</summary>
    public const double MetresPerDegLat = 110_540.0;

    /// <summary>Metres per degree of longitude at the equator; see
    /// <see cref="MetresPerDegLon"/> for the value at a real latitude.</summary>
    public const double MetresPerDegLonAtEquator = 111_320.0;

    /// <summary>Metres per degree of longitude at this site's latitude.
    /// The degree argument is converted to radians for the cosine.</summary>
    public double MetresPerDegLon => MetresPerDegLonAtEquator * Math.Cos(Lat * Math.PI / 180.0);

    /// <summary>A geographic window of half-width <paramref name="halfM"/> metres
    /// each side of the centre, as (minLon, minLat, maxLon, maxLat) in degrees.</summary>
    public (double MinLon, double MinLat, double MaxLon, double MaxLat) Bounds(double halfM)
    {
        // 500 m half-width gives 500 / 110,540, about 0.0045° of latitude each side.
        double dLat = halfM / MetresPerDegLat;
        // Longitude degrees shrink with the cosine of latitude, so the same half-width spans more
        // degrees away from the equator: at 60° a degree of longitude is about 55,660 m, so 500 m
        // is about 0.009°. Near a pole the cosine approaches zero and the result grows without
        // bound.
        double dLon = halfM / MetresPerDegLon;
        // The order is (minLon, minLat, maxLon, maxLat), longitude first, matching the x-before-y
        // order of the local frame.
        return (Lon - dLon, Lat - dLat, Lon + dLon, Lat + dLat);
    }

    /// <summary>Geographic (lon°, lat°) to local (x, y) metres.</summary>
    public (double X, double Y) ToLocal(double lon, double lat)
        => ((lon - Lon) * MetresPerDegLon, (lat - Lat) * MetresPerDegLat);

    /// <summary>Local (x, y) metres back to geographic (lon°, lat°). The exact
    /// inverse of <see cref="ToLocal"/>.</summary>
    public (double Lon, double Lat) ToGeographic(double x, double y)
        => (Lon + x / MetresPerDegLon, Lat + y / MetresPerDegLat);
}

/// <summary>
/// <c>site_report.json</c>: the record of what was boundary-conditioned and how.
///
/// <para>The builder writes one per run, next to the geometry. Each property carries
/// its snake_case key explicitly through <see cref="JsonPropertyNameAttribute"/>.
/// The diagnostic fields serialise as <c>null</c> where the derived numbers were not
/// produced, rather than being omitted.</para>
/// </summary>
public sealed class SiteReport
{
    // data source tags - the CLI sets these
    [JsonPropertyName("site")]              public string Site { get; set; } = "";
    /// <summary>
    /// The epicentre of the site frame; local (0, 0) maps back to exactly these coordinates.
    /// </summary>
    [JsonPropertyName("lat")]               public double Lat { get; set; }
    [JsonPropertyName("lon")]               public double Lon { get; set; }
    /// <summary>
    /// Defaults to this builder's tag; the CLI may overwrite it along with the other source tags.
    /// </summary>
    [JsonPropertyName("builder")]           public string Builder { get; set; } = "galredor-native";

    // terrain
    [JsonPropertyName("terrain_stl")]       public string TerrainStl { get; set; } = "";
    [JsonPropertyName("dem")]               public string Dem { get; set; } = "";
    [JsonPropertyName("terrain_patch_m")]   public double TerrainPatchM { get; set; }
    [JsonPropertyName("terrain_stride_m")]  public double TerrainStrideM { get; set; }
    [JsonPropertyName("terrain_z_min")]     public double TerrainZMin { get; set; }
    [JsonPropertyName("terrain_z_max")]     public double TerrainZMax { get; set; }
    /// <summary>
    /// Kept apart from terrain_z_min because the written STL may not share the raw DEM range.
    /// </summary>
    [JsonPropertyName("terrain_stl_z_min")] public double TerrainStlZMin { get; set; }
    [JsonPropertyName("terrain_centre_elevation_m")]
    public double CentreElevationM { get; set; }
    [JsonPropertyName("slab_base_z")]       public double SlabBaseZ { get; set; }

    // buildings
    [JsonPropertyName("height_source")]     public string HeightSource { get; set; } = "gba-lod1";
    [JsonPropertyName("height_kind")]       public string HeightKind { get; set; } = "predicted";
    [JsonPropertyName("n_buildings_fetched")] public int BuildingsFetched { get; set; }
    [JsonPropertyName("n_buildings_in")]    public int BuildingsIn { get; set; }
    /// <summary>
    /// Counted separately from the buildings kept, so fetched minus kept can be accounted for.
    /// </summary>
    [JsonPropertyName("n_degenerate_footprints")] public int DegenerateFootprints { get; set; }
    [JsonPropertyName("n_faces_buildings")] public int FacesBuildings { get; set; }
    [JsonPropertyName("n_faces_terrain")]   public int FacesTerrain { get; set; }
    [JsonPropertyName("buildings_unioned")] public bool BuildingsUnioned { get; set; }
    [JsonPropertyName("buildings_stl")]     public string? BuildingsStl { get; set; }
    /// <summary>
    /// Nullable so that a run with no building mesh writes null rather than a misleading zero.
    /// </summary>
    [JsonPropertyName("buildings_z_max")]   public double? BuildingsZMax { get; set; }
    /// <summary>
    /// These variance statistics stay null unless the height spread was computed; consumers must
    /// treat null as not produced, not as zero variance.
    /// </summary>
    [JsonPropertyName("height_var_median")] public double? HeightVarMedian { get; set; }
    [JsonPropertyName("height_var_p90")]    public double? HeightVarP90 { get; set; }
    [JsonPropertyName("height_var_max")]    public double? HeightVarMax { get; set; }
    /// <summary>
    /// Null alongside the variance statistics when those numbers were not derived.
    /// </summary>
    [JsonPropertyName("n_high_variance")]   public int? HighVariance { get; set; }

    // canopy
    [JsonPropertyName("canopy_stl")]        public string? CanopyStl { get; set; }
    /// <summary>
    /// Null when no canopy summary was produced; the canopy_stl key is likewise null when no canopy
    /// surface was written.
    /// </summary>
    [JsonPropertyName("canopy")]            public Canopy.CanopyReport? Canopy { get; set; }
    [JsonPropertyName("vegetation")]        public Canopy.VegetationClass Vegetation { get; set; }

    // surface roughness by wind direction
    [JsonPropertyName("z0_by_direction")]        public Dictionary<string, double?>? Z0ByDirection { get; set; }
    [JsonPropertyName("z0_provenance")]          public Roughness.RoughnessReport? Z0Provenance { get; set; }
    /// <summary>Cover fractions for the record.</summary>
    [JsonPropertyName("ground_cover")]           public Roughness.GroundCoverReport? GroundCover { get; set; }

    // urban form of the building stock, for the record
    [JsonPropertyName("urban_form")]             public Form.UrbanFormReport? UrbanForm { get; set; }
}

/// <summary>
/// Raised when a region holds no building footprints after the centre filter.
/// A site with nothing to condition is refused rather than built degraded.
///
/// <para>Carries the half-resolved report, so the failure path can still record
/// what was fetched and removed before the abort.</para>
/// </summary>
public sealed class NoBuildingsException(string message, SiteReport? report = null)
    : Exception(message)
{
    /// <summary>
    /// May be null when the abort happens before any report exists, so handlers must check before
    /// recording from it.
    /// </summary>
    public SiteReport? Report { get; } = report;
}
