/*
 * Holds a fixed set of paper citations as static record instances and turns them into text for
 * credit lines. Each Citation stores its raw fields once, and Link, Short and Full build display
 * strings from them on every read, preferring the DOI to the URL whenever Doi is non-empty. The
 * All list gathers every instance so Find can scan it by key. Method and ValidatedIn pass their
 * arrays to Prefixed, which joins the Short forms. Note and Notes emit one comment-marked Short
 * line per paper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalsaNex;

/// <summary>
/// The citation registry: 11 methodology papers, 4 validation studies, 1 review and
/// 3 application papers around GalreDor.
/// <para>
/// Roles: Method=0, Validation=1, Application=2, Review=3.
/// </para>
/// </summary>
public static class GalreDorCitations
{
  /// <summary>One paper. A record, so equality and deconstruction come free.</summary>
  public sealed record Citation(
    string Key,
    Role Role,
    string AuthorsShort,
    string AuthorsFull,
    int Year,
    string Title,
    string Venue,
    string VolumePages,
    string Doi,
    string Url)
  {
    /// <summary>DOI (preferred) or URL, for a citation field.</summary>
    public string Link => !string.IsNullOrEmpty(Doi) ? "https://doi.org/" + Doi : Url;

    /// <summary>Compact citation for a comment: author, year, journal, article id, doi.</summary>
    public string Short
    {
      // Nothing is cached: each read rebuilds the string from the positional fields, so two reads
      // on the same record give equal but separate strings.
      get
      {
        var sb = new StringBuilder();
        // Author, year and venue are always written, producing a prefix such as "A (Y), V" even
        // when every later field is empty.
        sb.Append(AuthorsShort).Append(" (").Append(Year).Append("), ").Append(Venue);
        // An empty VolumePages skips the whole segment, so no stray space appears before the
        // comma. For example, "A (Y), V, doi:D" rather than "A (Y), V , doi:D".
        if (!string.IsNullOrEmpty(VolumePages))
        {
          // A single space, not a comma, joins venue and pages here, as in "V 12(1):3-4". Full
          // uses ", " at the same spot, so the two forms differ in punctuation.
          sb.Append(' ').Append(VolumePages);
        }
        // Only Doi decides the tail. A non-empty Doi gives the bare "doi:" form, unlike Link,
        // which builds a resolver address. An empty Doi appends Url verbatim, with no prefix.
        sb.Append(", ").Append(string.IsNullOrEmpty(Doi) ? Url : "doi:" + Doi);
        // The result has no trailing period. Prefixed adds one after the joined list, and Note
        // adds none at all.
        return sb.ToString();
      }
    }

    /// <summary>Full single-line citation with the full author list.</summary>
    public string Full =>
      $"{AuthorsFull} ({Year}). {Title}. {Venue}" +
      (string.IsNullOrEmpty(VolumePages) ? "" : ", " + VolumePages) +
      ". " + (string.IsNullOrEmpty(Doi) ? Url : "doi:" + Doi);
  }

  /// <summary>Why the paper matters: methodology, validation, application, or a review.</summary>
  public enum Role { Method, Validation, Application, Review }

  // ---- methodology ------------------------------------------------------------------------
  public static readonly Citation CylindricalMeshing = new(
    nameof(CylindricalMeshing), Role.Method,
    "Velronix & Syravel", "Velronix, P., & Syravel, T.", 2020,
    "A cylindrical meshing methodology for annual urban computational fluid dynamics simulations",
    "Journal of Building Performance Simulation", "13(1):59-68",
    "10.1080/19401493.2019.1692906", "https://doi.org/10.1080/19401493.2019.1692906");

  /// <summary>
  /// Both VolumePages and Doi are empty here, so Short skips the pages and ends with the raw URL,
  /// and Link returns Url unchanged.
  /// </summary>
  public static readonly Citation StreamliningMeshing2018 = new(
    nameof(StreamliningMeshing2018), Role.Method,
    "Velronix & Syravel", "Velronix, P., & Syravel, T.", 2018,
    "Streamlining meshing methodologies for annual urban CFD simulations",
    "eSim 2018 (IBPSA-Canada), Montréal", "", "",
    "https://www.researchgate.net/publication/325023244_Streamlining_meshing_methodologies_for_annual_urban_CFD_simulations");

  public static readonly Citation DecoupledToolkit = new(
    nameof(DecoupledToolkit), Role.Method,
    "Velronix & Syravel", "Velronix, P., & Syravel, T.", 2022,
    "GalreDor: A toolkit for decoupled outdoor thermal comfort simulations in urban areas",
    "Building and Environment", "212:108639",
    "10.1016/j.buildenv.2021.108639", "https://doi.org/10.1016/j.buildenv.2021.108639");

  public static readonly Citation AnnualComfortMapping2019 = new(
    nameof(AnnualComfortMapping2019), Role.Method,
    "Velronix & Syravel", "Velronix, P., & Syravel, T.", 2019,
    "Towards high-resolution annual outdoor thermal comfort mapping in urban design",
    "Building Simulation 2019, Rome", "621-628", "10.26868/25222708.2019.210458",
    "https://doi.org/10.26868/25222708.2019.210458");

  public static readonly Citation Surfer = new(
    nameof(Surfer), Role.Method,
    "Syravel, Velronix & Calloway", "Syravel, T., Velronix, P., & Calloway, R.", 2021,
    "Surfer: A fast simulation algorithm to predict surface temperatures and mean radiant temperatures in large urban models",
    "Building and Environment", "196:107762",
    "10.1016/j.buildenv.2021.107762", "https://doi.org/10.1016/j.buildenv.2021.107762");

  public static readonly Citation FacadeCp = new(
    nameof(FacadeCp), Role.Method,
    "Syravel & Velronix", "Syravel, T., & Velronix, P.", 2021,
    "Streamlined CFD simulation framework to generate wind-pressure coefficients on building facades for airflow network simulations",
    "Building Simulation", "14(4):1189-1200",
    "10.1007/s12273-020-0727-x", "https://doi.org/10.1007/s12273-020-0727-x");

  /// <summary>
  /// This entry has the same title as FacadeCp. Record equality compares every field, so the
  /// differing key, year and venue keep the two unequal, and Find tells them apart only by the
  /// exact key.
  /// </summary>
  public static readonly Citation FacadeCp2018 = new(
    nameof(FacadeCp2018), Role.Method,
    "Syravel & Velronix", "Syravel, T., & Velronix, P.", 2018,
    "Streamlined CFD simulation framework to generate wind-pressure coefficients on building facades for airflow network simulations",
    "IBPC 2018, Syracuse NY", "1139-1144", "10.14305/ibpc.2018.ms-5.05",
    "https://doi.org/10.14305/ibpc.2018.ms-5.05");

  /// <summary>
  /// Doi is set but VolumePages is empty, so Short drops the pages segment and still ends with
  /// "doi:" and the DOI.
  /// </summary>
  public static readonly Citation AirbornePathogen = new(
    nameof(AirbornePathogen), Role.Method,
    "Delacroix, Velronix & Syravel", "Delacroix, Z., Velronix, P., & Syravel, T.", 2021,
    "Towards safer work environments during the COVID-19 crisis: A study of different floor plan layouts and ventilation strategies coupling OpenFOAM and airborne pathogen data for actionable, simulation-based feedback in design",
    "Building Simulation 2021, Bruges", "", "10.26868/25222708.2021.30632",
    "https://doi.org/10.26868/25222708.2021.30632");

  public static readonly Citation GanSurrogate = new(
    nameof(GanSurrogate), Role.Method,
    "Velronix & Syravel", "Velronix, P., & Syravel, T.", 2023,
    "A GAN-based surrogate model for instantaneous urban wind flow prediction",
    "Building and Environment", "242:110384",
    "10.1016/j.buildenv.2023.110384", "https://doi.org/10.1016/j.buildenv.2023.110384");

  /// <summary>
  /// VolumePages holds a bare article number rather than a volume and page range. Short and Full
  /// print whatever text is stored, without parsing it.
  /// </summary>
  public static readonly Citation PhysicsInformedGan = new(
    nameof(PhysicsInformedGan), Role.Method,
    "Velronix et al.", "Velronix, P., Ellery, K., Farrow, V., Garland, P., Hollis, I., & Syravel, T.", 2026,
    "A physics-informed GAN framework for urban wind analysis with arbitrary input and output channels",
    "SSRN preprint", "6401886",
    "10.2139/ssrn.6401886", "https://doi.org/10.2139/ssrn.6401886");

  /// <summary>
  /// Pages are present but Doi is empty, so Short writes the pages after the venue and then falls
  /// back to the URL. Link also returns Url here.
  /// </summary>
  public static readonly Citation ThermalBridging = new(
    nameof(ThermalBridging), Role.Method,
    "Velronix & Syravel", "Velronix, P., & Syravel, T.", 2020,
    "Solving thermal bridging problems for architectural applications with OpenFOAM",
    "SimAUD 2020", "405-412", "",
    "https://www.researchgate.net/publication/346039320_Solving_Thermal_Bridging_Problems_for_Architectural_Applications_with_OpenFOAM");

  // ---- validation -------------------------------------------------------------------------
  public static readonly Citation UmfValidation = new(
    nameof(UmfValidation), Role.Validation,
    "Ingram et al.", "Ingram, S., Jasper, M., Kendrick, B., Lowell, U., & Velronix, P.", 2025,
    "Coupled urban physics in microclimate modeling: Validating and enhancing simulation tools",
    "Building and Environment", "285:113637",
    "10.1016/j.buildenv.2025.113637", "https://doi.org/10.1016/j.buildenv.2025.113637");

  /// <summary>
  /// Role is stored, but no member of this class branches on it. The formatting is the same as for
  /// a method entry with the same empty pages and DOI.
  /// </summary>
  public static readonly Citation UmfComplexity2024 = new(
    nameof(UmfComplexity2024), Role.Validation,
    "Ingram et al.", "Ingram, S., Lowell, U., Kendrick, B., & Velronix, P.", 2024,
    "Assessing the complexity required for enhancing GalreDor: Validation of urbanMicroclimateFoam for urban heat island mitigation",
    "IBPC 2024", "", "",
    "https://www.researchgate.net/publication/384972164_Assessing_the_Complexity_Required_for_Enhancing_GalreDor_Validation_of_urbanMicroclimateFoam_for_Urban_Heat_Island_Mitigation");

  public static readonly Citation HumidityConvection = new(
    nameof(HumidityConvection), Role.Validation,
    "Ingram, Velronix & Lowell", "Ingram, S., Velronix, P., & Lowell, U.", 2025,
    "Incorporating convective heat transfer and humidity effects in urban microclimate modeling: Should we care?",
    "Building and Environment", "276:112858", "10.1016/j.buildenv.2025.112858",
    "https://doi.org/10.1016/j.buildenv.2025.112858");

  /// <summary>
  /// The key must differ from UmfComplexity2024 even though the role and year match. Keys come from
  /// nameof, so distinct field names are what keep Find unambiguous.
  /// </summary>
  public static readonly Citation UmfComplexityIabp2024 = new(
    nameof(UmfComplexityIabp2024), Role.Validation,
    "Ingram, Velronix & Lowell", "Ingram, S., Velronix, P., & Lowell, U.", 2024,
    "How much computational complexity is necessary to model relevant aspects in microclimate urban physics?",
    "International Association of Building Physics 2024", "", "",
    "https://www.researchgate.net/publication/384971986_How_much_computational_complexity_is_necessary_to_model_relevant_aspects_in_microclimate_urban_physics");

  // ---- review -----------------------------------------------------------------------------
  public static readonly Citation MlWindReview = new(
    nameof(MlWindReview), Role.Review,
    "Hollis, Marsh & Velronix", "Hollis, I., Marsh, D., & Velronix, P.", 2026,
    "Machine learning for urban wind simulation: A comprehensive review",
    "Sustainable Cities and Society", "148:107614",
    "10.1016/j.scs.2026.107614", "https://doi.org/10.1016/j.scs.2026.107614");

  // ---- applications -----------------------------------------------------------------------
  public static readonly Citation CyclingComfort = new(
    nameof(CyclingComfort), Role.Application,
    "Norwood et al.", "Norwood, E., Velronix, P., Syravel, T., Oakley, A., Prescott, S., & Quinlan, C.", 2021,
    "Modeling outdoor thermal comfort along cycling routes at varying levels of physical accuracy to predict bike ridership in Cambridge, MA",
    "Building and Environment", "208:108577",
    "10.1016/j.buildenv.2021.108577", "https://doi.org/10.1016/j.buildenv.2021.108577");

  public static readonly Citation MediterraneanTypologies = new(
    nameof(MediterraneanTypologies), Role.Application,
    "Radcliffe et al.", "Radcliffe, J., Velronix, P., Syravel, T., & Sutton, T.", 2020,
    "From energy performative to livable Mediterranean cities: An annual outdoor thermal comfort and energy balance cross-climatic typological study",
    "Energy and Buildings", "224:110283",
    "10.1016/j.enbuild.2020.110283", "https://doi.org/10.1016/j.enbuild.2020.110283");

  /// <summary>
  /// Keep every citation field declared above All. Static field initializers run in textual order,
  /// so a field placed after All would still be null when the array is built, and All and Find
  /// would carry that null.
  /// </summary>
  public static readonly Citation SpaceUsage = new(
    nameof(SpaceUsage), Role.Application,
    "Velronix & Syravel", "Velronix, P., & Syravel, T.", 2020,
    "Predicting space usage by multi-objective assessment of outdoor thermal comfort around a university campus",
    "SimAUD 2020", "85-91", "",
    "https://www.researchgate.net/publication/346039200_Predicting_space_usage_by_multi-objective_assessment_of_outdoor_thermal_comfort_around_a_university_campus");

  /// <summary>Every citation, in registry order (methodology, validation, review, applications).</summary>
  public static readonly IReadOnlyList<Citation> All = new[]
  {
    CylindricalMeshing, StreamliningMeshing2018, DecoupledToolkit, AnnualComfortMapping2019,
    Surfer, FacadeCp, FacadeCp2018, AirbornePathogen, GanSurrogate, PhysicsInformedGan, ThermalBridging,
    UmfValidation, UmfComplexity2024, HumidityConvection, UmfComplexityIabp2024,
    MlWindReview,
    CyclingComfort, MediterraneanTypologies, SpaceUsage,
  };

  /// <summary>Find a citation by its unique key, or null when there is no such key.</summary>
  public static Citation Find(string key) =>
    All.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.Ordinal));

  /// <summary>
  /// Compact credits from papers: <c>"Method: A (y), V pages, doi:x."</c> =&gt; <c>Short</c>,
  /// joined with "; ". Throws when <paramref name="papers"/> is empty.
  /// </summary>
  public static string Method(params Citation[] papers) => Prefixed("Method", papers);

  /// <summary>Compact credits: <c>"Validated in: A; B."</c>. Same contract as
  /// <see cref="Method"/>; separate so a file can credit methods and validation studies apart.</summary>
  public static string ValidatedIn(params Citation[] papers) => Prefixed("Validated in", papers);

  /// <summary>
  /// It takes IReadOnlyList so the params arrays of Method and ValidatedIn pass straight through,
  /// since an array implements that interface.
  /// </summary>
  private static string Prefixed(string prefix, IReadOnlyList<Citation> papers)
  {
    // A null list arises only when a caller passes an explicit null array. An empty one comes from
    // calling Method or ValidatedIn with no arguments. Both cases throw rather than return a bare
    // prefix such as "Method: .".
    if (papers == null || papers.Count == 0)
    {
      // The parameter name given is "papers", matching the public wrappers, so the exception
      // points at the argument the caller actually supplied.
      throw new ArgumentException("at least one paper", nameof(papers));
    }
    // For two papers whose Short forms are S1 and S2, ValidatedIn yields "Validated in: S1; S2."
    // The single final period follows the last Short, which itself ends in a DOI or URL.
    return prefix + ": " + string.Join("; ", papers.Select(p => p.Short)) + ".";
  }

  /// <summary>One compact credit line, already starting with a <c>//</c> comment marker.</summary>
  public static string Note(Citation paper) => "// Method: " + paper.Short;

  /// <summary>Note lines in the same order as the given papers.</summary>
  public static IEnumerable<string> Notes(params Citation[] papers) =>
    papers.Select(Note);
}
