/*
 * Holds the data of a share pack: run metadata, the geographic anchor of the model, triangle
 * meshes, value layers and small tables. Metadata turns its text fields into a citation sentence
 * and a list of label–value rows that keeps only the non-blank fields. ShareSite converts between
 * local model metres and latitude/longitude around one origin. A layer puts its values on points,
 * mesh vertices or mesh triangles, and the Location setting decides how many values it must have.
 * Layer.Validate checks that the layer's geometry exists, calls Mesh.Validate for mesh layers and
 * then matches the value count one to one.
 */
#pragma warning disable CS1591, CA1305, CA1847, CA2016
namespace GalsaNex.Share
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Globalization;
  using System.Linq;
  using GalsaNex;

  public sealed class ShareMetadata
  {
    public string Solver { get; set; }

    /// <summary>Turbulence closure / calculation method.</summary>
    public string Engine { get; set; }

    /// <summary>Wind-comfort criteria name.</summary>
    public string Criteria { get; set; }

    public string WeatherSource { get; set; }
    public string Directions { get; set; }
    public double? PedestrianHeightM { get; set; }

    /// <summary>Normally GalreDorHeader.Version.</summary>
    public string GalreDorVersion { get; set; } = GalreDorHeader.Version;

    public string Date { get; set; }

    public List<KeyValuePair<string, string>> Extra { get; set; } = new List<KeyValuePair<string, string>>();

    /// <summary>
    /// Solver wins over Engine as the subject, and Engine is added in brackets only when both are
    /// set. For example, Solver "A" and Engine "B" give "Results computed with A (B); …", and
    /// Engine "B" alone gives "…with the B engine; …". When both are blank, the fixed generic
    /// sentence is returned.
    /// </summary>
    public string CitationLine
    {
      get
      {
        string solver = string.IsNullOrWhiteSpace(Solver) ? null : Solver.Trim();
        string engine = string.IsNullOrWhiteSpace(Engine) ? null : Engine.Trim();
        string subject = solver ?? (engine == null ? null : "the " + engine + " engine");
        return subject == null
          ? "Results computed with the solver named in the study; GalreDor is the front end."
          : "Results computed with " + subject + (solver != null && engine != null ? " (" + engine + ")" : "") + "; GalreDor is the front end.";
      }
    }

    /// <summary>
    /// Rows come in a fixed order with the Extra entries last. Blank or whitespace values are
    /// dropped and kept values are trimmed, so the list can be shorter than the number of fields. A
    /// null Extra list adds nothing.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Rows()
    {
      var rows = new List<KeyValuePair<string, string>>();
      void add(string k, string v)
      {
        if (!string.IsNullOrWhiteSpace(v))
          rows.Add(new KeyValuePair<string, string>(k, v.Trim()));
      }
      add("Solver", Solver);
      add("Engine", Engine);
      add("Criteria", Criteria);
      add("Weather", WeatherSource);
      add("Directions", Directions);
      // Shows up to two decimals in the invariant culture: 2 gives "2 m", 1.5 gives "1.5 m" and
      // 1.756 gives "1.76 m".
      if (PedestrianHeightM is double h)
        add("Pedestrian height", h.ToString("0.##", CultureInfo.InvariantCulture) + " m");
      add("Date", Date);
      add("GalreDor", GalreDorVersion);
      foreach (var kv in Extra ?? new List<KeyValuePair<string, string>>())
        add(kv.Key, kv.Value);
      return rows;
    }
  }

  /// <summary>
  /// Where the model sits on Earth: local metres are added to these.
  /// </summary>
  public sealed class ShareSite
  {
    public ShareSite(double latitude, double longitude)
    {
      // The comparisons are negated so that NaN fails the range test and throws. The exception
      // names the latitude parameter even when only the longitude is out of range.
      if (!(latitude >= -90 && latitude <= 90) || !(longitude >= -180 && longitude <= 180))
        throw new ArgumentOutOfRangeException(nameof(latitude), $"Site ({latitude}, {longitude}) is not a latitude/longitude pair.");
      Latitude = latitude;
      Longitude = longitude;
    }

    public double Latitude { get; }
    public double Longitude { get; }

    /// <summary>
    /// Applies a spherical small-offset approximation, with x as metres east and y as metres north
    /// of the site. One degree of latitude is about 111,195 m at this radius. Longitude is divided
    /// by cos(latitude), so at 60° latitude x = 55,597 m also adds about one degree.
    /// </summary>
    public (double lat, double lon) ToGeographic(double x, double y)
    {
      double earthRadiusM = 6.3710088e6;
      double lat = Latitude + y / earthRadiusM * 180.0 / Math.PI;
      double lon = Longitude + x / (earthRadiusM * Math.Cos(Latitude * Math.PI / 180)) * 180.0 / Math.PI;
      return (lat, lon);
    }

    /// <summary>
    /// Delegates to LandCoverRoughness.ProjectToMeters with this site as the origin.
    /// </summary>
    public (double x, double y) ToModel(double lat, double lon) =>
      LandCoverRoughness.ProjectToMeters(lat, lon, Latitude, Longitude);
  }

  /// <summary>
  /// An indexed triangle set.
  /// </summary>
  public sealed class ShareMesh
  {
    public string Name { get; set; } = "";

    /// <summary>x,y,z triples.</summary>
    public double[] Vertices { get; set; } = Array.Empty<double>();

    /// <summary>Three indices per triangle.</summary>
    public int[] Triangles { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Integer division drops a trailing partial triple, which is why Validate rejects lengths that
    /// are not multiples of 3.
    /// </summary>
    public int VertexCount => Vertices.Length / 3;
    public int TriangleCount => Triangles.Length / 3;

    /// <summary>
    /// Checks run in order: array lengths, then index range, then coordinate finiteness. The first
    /// failure throws, with `what` and Name as the message prefix. Empty arrays pass.
    /// </summary>
    public void Validate(string what)
    {
      if (Vertices.Length % 3 != 0)
        throw new ArgumentException($"{what} '{Name}': vertex array length {Vertices.Length} is not a multiple of 3.");
      if (Triangles.Length % 3 != 0)
        throw new ArgumentException($"{what} '{Name}': triangle array length {Triangles.Length} is not a multiple of 3.");
      int n = VertexCount;
      foreach (int i in Triangles)
        if (i < 0 || i >= n)
          throw new ArgumentException($"{what} '{Name}': triangle index {i} is outside its {n} vertices.");
      foreach (double c in Vertices)
        if (!double.IsFinite(c))
          throw new ArgumentException($"{what} '{Name}': a vertex coordinate is not finite.");
    }
  }

  /// <summary>
  /// One field: per point, per vertex or per triangle.
  /// </summary>
  public sealed class ShareLayer
  {
    public string Name { get; set; } = "Layer";

    /// <summary>The group it belongs to, so layers of several sets can be told apart.</summary>
    public string Group { get; set; } = "";

    public string Units { get; set; } = "";
    public string Description { get; set; } = "";
    public ShareValueLocation Location { get; set; }
    public double[] Values { get; set; } = Array.Empty<double>();

    /// <summary>For point layers: x,y,z triples.</summary>
    public double[] Points { get; set; }

    /// <summary>For vertex and face layers.</summary>
    public ShareMesh Mesh { get; set; }

    public ShareLegend Legend { get; set; }
    public double? PointSize { get; set; }

    public int PointCount => Points == null ? 0 : Points.Length / 3;

    /// <summary>
    /// Any location other than Points or Vertices counts triangles. A missing mesh gives 0.
    /// </summary>
    public int ExpectedValueCount => Location switch
    {
      ShareValueLocation.Points => PointCount,
      ShareValueLocation.Vertices => Mesh?.VertexCount ?? 0,
      _ => Mesh?.TriangleCount ?? 0,
    };

    public ShareLegend EffectiveLegend => Legend ?? ShareLegend.ContinuousOver(Values, Units);

    /// <summary>
    /// A null, zero or negative PointSize falls back to a spacing estimated from Points.
    /// </summary>
    public double EffectivePointSize =>
      PointSize is double p && p > 0 ? p : ShareGeometry.EstimateSpacing(Points);

    public void Validate()
    {
      // Point layers need at least one whole triple. Other layers need a mesh, and that mesh must
      // pass its own validation before the values are counted.
      if (Location == ShareValueLocation.Points)
      {
        if (Points == null || Points.Length == 0 || Points.Length % 3 != 0)
          throw new ArgumentException($"Layer '{Name}': a point layer needs x,y,z triples.");
      }
      else
      {
        if (Mesh == null)
          throw new ArgumentException($"Layer '{Name}': a {Location} layer needs a mesh.");
        Mesh.Validate($"layer '{Name}' mesh");
      }
      // For example, a face layer on a mesh of 100 triangles needs exactly 100 values. A null
      // Values array is reported as 0 values.
      if (Values == null || Values.Length != ExpectedValueCount)
        throw new ArgumentException($"Layer '{Name}': {Values?.Length ?? 0} values for {ExpectedValueCount} {Location.ToString().ToLowerInvariant()} — they must match one to one.");
    }
  }

  /// <summary>
  /// A small table.
  /// </summary>
  public sealed class ShareKpiTable
  {
    public string Title { get; set; } = "";
    public List<string> Columns { get; set; } = new List<string>();
    public List<List<string>> Rows { get; set; } = new List<List<string>>();

    /// <summary>Optional colour per row.</summary>
    public List<string> RowColors { get; set; } = new List<string>();

    /// <summary>
    /// The layer the table was made from, and the group it came from, when the sender knows them.
    /// </summary>
    public string LayerName { get; set; }
    public string LayerGroup { get; set; }
  }
}
#pragma warning restore CS1591
