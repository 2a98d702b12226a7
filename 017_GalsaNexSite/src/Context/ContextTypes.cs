using System.Globalization;

using GalsaNex.Site.Mesh;

namespace GalsaNex.Site.Context;

/// <summary>
/// A Site Context request: what to take for free around a site origin.
/// </summary>
/// <param name="Lat">The site origin's latitude, in degrees, WGS84.</param>
/// <param name="Lon">The site origin's longitude, in degrees, WGS84.</param>
/// <param name="RadiusM">The building/tree search radius, in metres.</param>
/// <param name="TerrainRadiusM">The terrain search radius, in metres. Zero means 2 &#215; <see cref="RadiusM"/>.</param>
/// <param name="Layers">Which layers to fetch.</param>
/// <param name="FallbackHeightM">The building height to use when no layer or attribute gives one.</param>
/// <param name="Directions">The facade ray directions, in degrees from north.</param>
public sealed record ContextRequest(
    double Lat,
    double Lon,
    double RadiusM,
    double TerrainRadiusM,
    ContextLayers Layers,
    double FallbackHeightM,
    IReadOnlyList<double> Directions)
{
    /// <summary>
    /// The largest building/tree radius. A larger one in one Overpass query is tens of MB.
    /// </summary>
    public const double MaxRadiusM = 3000.0;

    /// <summary>
    /// The largest terrain radius.
    /// </summary>
    public const double MaxTerrainRadiusM = 10000.0;

    /// <summary>
    /// Checks the request.
    /// </summary>
    /// <returns><c>null</c>, or the first broken field.</returns>
    public string? Validate()
    {
        // NaN is tested explicitly because it slips through the range patterns, which are false
        // for NaN.
        if (double.IsNaN(Lat) || Lat is < -90.0 or > 90.0 || double.IsNaN(Lon) || Lon is < -180.0 or > 180.0)
        {
            return "Latitude must be in [-90, 90] and longitude in [-180, 180] decimal degrees.";
        }

        // The local frame is a flat equirectangular one, and the sources end at 84°.
        if (Math.Abs(Lat) > 84.0)
        {
            return "Site Context covers latitudes up to ±84°: the local frame is a flat equirectangular one, and the sources end there.";
        }

        // Written as a negated comparison so that NaN, which fails every comparison, is refused
        // along with zero and negatives.
        if (!(RadiusM > 0.0))
        {
            return "Radius must be positive.";
        }

        if (RadiusM > MaxRadiusM)
        {
            // Invariant culture keeps the numbers in the message free of locale-specific
            // separators.
            return string.Create(CultureInfo.InvariantCulture, $"Radius {RadiusM:0} m is over {MaxRadiusM:0} m: the building and tree queries would ask a public Overpass server for tens of MB. Split the site, or use galredor-cli site-context.");
        }

        // Checked against the derived radius, so a zero terrain radius still fails here once twice
        // the building radius is over the limit, as with a building radius of 6000 m, and 3000 m
        // gives 6000 m, which passes.
        if (EffectiveTerrainRadiusM > MaxTerrainRadiusM)
        {
            return string.Create(CultureInfo.InvariantCulture, $"Terrain Radius {EffectiveTerrainRadiusM:0} m is over {MaxTerrainRadiusM:0} m.");
        }

        // Any single flag is enough; only the empty set is refused.
        if (Layers == ContextLayers.None)
        {
            return "No layer selected.";
        }

        // Fields are checked in order and only the first failure is reported, so the coordinates
        // are checked before the radii.
        return null;
    }

    /// <summary>
    /// The terrain search radius: the one asked for, but at least the building radius, or twice the
    /// building radius when none is asked for.
    /// </summary>
    public double EffectiveTerrainRadiusM => TerrainRadiusM > 0.0 ? Math.Max(TerrainRadiusM, RadiusM) : 2.0 * RadiusM;

    /// <summary>
    /// A versioned fingerprint of the request, which names its cache entry.
    /// </summary>
    public string CacheKey
    {
        get
        {
            // Invariant culture with at most three decimals keeps the key identical across machine
            // locales; the directions keep their given order, so the same set in another order
            // gives another key.
            string directions = string.Join(",", Directions.Select(d => d.ToString("0.###", CultureInfo.InvariantCulture)));
            // The leading version number changes every key, so cached entries from another key
            // format are never reused; bump it when the key's fields or formats change.
            // Coordinates keep seven decimals and radii two, so requests that differ by less than
            // that share one entry.
            return FormattableString.Invariant(
                $"site-context-v{1}|{Lat:0.0000000}|{Lon:0.0000000}|{RadiusM:0.00}|{EffectiveTerrainRadiusM:0.00}|{(int)Layers}|{FallbackHeightM:0.###}|{directions}");
        }
    }
}

/// <summary>
/// One building, fetched for free and placed in the local frame.
/// </summary>
/// <param name="Ring">The footprint outline in local metres.</param>
/// <param name="BaseZ">The local-frame height of the building's base.</param>
/// <param name="TopZ">The local-frame height of the building's top.</param>
/// <param name="GroundZ">The local-frame height of the ground under the footprint.</param>
/// <param name="HeightM">The height above ground, in metres.</param>
/// <param name="HeightKind">Where <see cref="HeightM"/> came from.</param>
/// <param name="Source">The source.</param>
/// <param name="Id">An identifier within the layer.</param>
/// <param name="Solid">The extruded solid, in the local frame, or <c>null</c>.</param>
public sealed record ContextBuilding(
    (double X, double Y)[] Ring,
    double BaseZ,
    double TopZ,
    double GroundZ,
    double HeightM,
    string HeightKind,
    string Source,
    string Id,
    TriMesh? Solid = null);

/// <summary>
/// A tree crown, fetched for free and placed in the local frame.
/// </summary>
/// <param name="Shell">The crown shell.</param>
/// <param name="Source">The source.</param>
/// <param name="TopZ">The local-frame height of the crown's top point.</param>
public sealed record ContextCrown(TriMesh Shell, string Source, double TopZ);

/// <summary>
/// A bundle of footprints.
/// </summary>
/// <param name="Footprints">The footprints.</param>
/// <param name="Source">The source.</param>
/// <param name="Timestamp">The timestamp.</param>
/// <param name="Notes">Any notes attached to the bundle.</param>
public sealed record FootprintSet(
    List<ContextFootprint> Footprints,
    string Source,
    string Timestamp,
    List<string> Notes);
