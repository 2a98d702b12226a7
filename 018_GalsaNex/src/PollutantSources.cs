/*
 * Adds passive pollutant scalars to a case. Apply groups the source specs by species and handles
 * each species in turn. For each one it writes a 0/ field file, adds the fvSchemes and fvSolution
 * entries, adds one semi-implicit source per spec to constant/fvModels, and registers a
 * scalarTransport function object in controlDict. SanitizeSpecies turns raw user text into a field
 * name that is a valid identifier and does not collide with other names. SurfaceCellZoneAction
 * builds the topoSet action that creates the cell zone each source refers to.
 */
using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>
/// Sct is the turbulent Schmidt number; a value of zero or less falls back to DefaultSct in Apply.
/// </summary>
public sealed record PollutantSourceSpec(string Species, string Zone, double RateKgPerS, double Sct);

public static class PollutantScalars
{
    public const double DefaultSct = 0.7;

    public static readonly string[] CommonSpecies =
        ["tracer", "exhaust", "NO2", "NOx", "CO", "CO2", "SO2", "PM25", "PM10", "odour"];

    /// <summary>
    /// The match is case-insensitive, so "t" or "P" is suffixed just like "T" or "p".
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "U", "p", "p_rgh", "k", "epsilon", "omega", "nut", "nuTilda", "phi", "T", "age",
        "aoa", "Cp", "w", "Phi", "ABLConditions", "initialConditions",
    };

    /// <summary>
    /// For example, index 3 gives "PolSrc_3".
    /// </summary>
    public static string ZoneName(int index) => $"PolSrc_{index}";

    /// <summary>
    /// When used is given, each accepted name is added to that set, so later calls see it as taken.
    /// For example, "NO 2" becomes "NO_2", "2-ethyl" becomes "s_2_ethyl", and blank input becomes
    /// "tracer".
    /// </summary>
    public static string SanitizeSpecies(string raw, ISet<string>? used)
    {
        var cleaned = new StringBuilder();
        foreach (char c in (raw ?? "").Trim())
            cleaned.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');

        // Trimming the underscores turns "(CO)" into "CO" instead of "_CO_".
        string baseName = cleaned.ToString().Trim('_');
        if (baseName.Length == 0)
            baseName = "tracer";
        if (char.IsDigit(baseName[0]))
            baseName = "s_" + baseName;
        if (Reserved.Contains(baseName))
            baseName += "_tracer";

        if (used is null)
            return baseName;

        string candidate = baseName;
        int n = 2;
        // If "NOx" is already taken, the loop tries "NOx_2", then "NOx_3", and so on.
        while (!used.Add(candidate))
            candidate = $"{baseName}_{n++}";
        return candidate;
    }

    public static void Apply(Case directionCase, IReadOnlyList<PollutantSourceSpec> sources,
        StringBuilder? log)
    {
        // A null case, a null list or an empty list writes nothing and logs nothing.
        if (directionCase is null || sources is null || sources.Count == 0)
            return;

        // Species are grouped case-insensitively, so "NO2" and "no2" share one field, named by
        // whichever spelling GroupBy meets first. Species are not sanitized here.
        foreach (var group in sources
            .GroupBy(s => s.Species, StringComparer.OrdinalIgnoreCase))
        {
            string species = group.Key;
            var groupSources = group.ToList();
            // Only the first spec's Sct counts for the whole group; the Sct values of the other
            // specs are ignored.
            double sct = groupSources[0].Sct > 0 ? groupSources[0].Sct : DefaultSct;

            AddFieldFile(directionCase, species, log);
            AddNumerics(directionCase, species, log);
            AddTransportFunctionObject(directionCase, species, sct, groupSources, log);

            log?.AppendLine($"Added pollutant species '{species}' ({groupSources.Count} source(s), Sct {sct.ToString("0.##", CultureInfo.InvariantCulture)})");
        }
    }

    private static void AddFieldFile(Case directionCase, string field, StringBuilder? log)
    {
        var header = new Foamonary();
        header.AddValue("version", "2.0");
        header.AddValue("format", "ascii");
        header.AddValue("class", "volScalarField");
        header.AddValue("object", field);

        var root = new Foamonary();
        root.AddFoamanary("FoamFile", header);
        // [1 -3 0 ...] is mass per volume, which matches source rates given in kg/s.
        root.AddValue("dimensions", "[1 -3 0 0 0 0 0]");
        root.AddValue("internalField", "uniform 0");

        var boundary = new Foamonary();
        var inlet = new Foamonary();
        inlet.AddValue("type", "fixedValue");
        inlet.AddValue("value", "uniform 0");
        boundary.AddFoamanary("inlet", inlet);

        var outlet = new Foamonary();
        // inletOutlet gives any backflow through the outlet a concentration of zero.
        outlet.AddValue("type", "inletOutlet");
        outlet.AddValue("inletValue", "uniform 0");
        outlet.AddValue("value", "uniform 0");
        boundary.AddFoamanary("outlet", outlet);

        foreach (string patch in new[] { "ground", "ground_perim", "building", "frontAndBack" })
        {
            var z = new Foamonary();
            z.AddValue("type", "zeroGradient");
            boundary.AddFoamanary(patch, z);
        }

        root.AddFoamanary("boundaryField", boundary);
        directionCase.AddFileContainer(new DictionaryContainer(new Address(TopFolder.Zero, field), root));
        log?.AppendLine($"Wrote 0/{field}");
    }

    private static void AddNumerics(Case directionCase, string field, StringBuilder? log)
    {
        // schemesField in the function object points at this div(phi,field) entry, so both must
        // use the same field name.
        string result = new Entry(new Address(TopFolder.system, "fvSchemes"),
            new EntryKey("divSchemes", $"div(phi,{field})"), "bounded Gauss upwind").Modify(directionCase);
        log?.AppendLine(result);

        var fvSolution = new Address(TopFolder.system, "fvSolution");
        var solverBlock = new Foamonary();
        solverBlock.AddValue("solver", "PBiCGStab");
        solverBlock.AddValue("preconditioner", "DILU");
        solverBlock.AddValue("tolerance", "1e-12");
        solverBlock.AddValue("relTol", "0.1");
        solverBlock.AddValue("minIter", "1");
        solverBlock.AddValue("maxIter", "10");

        string solverResult = new Entry(fvSolution,
            new EntryKey("solvers", field), solverBlock).Modify(directionCase);
        log?.AppendLine(solverResult);

        // Sets an equation relaxation factor of 0.5 for this field under
        // relaxationFactors/equations.
        string relResult = new Entry(fvSolution,
            new EntryKey("relaxationFactors", "equations", field), "0.5").Modify(directionCase);
        log?.AppendLine(relResult);
    }

    private static void AddTransportFunctionObject(Case directionCase, string field, double sct,
        IReadOnlyList<PollutantSourceSpec> groupSources, StringBuilder? log)
    {
        Foamonary fvModels;
        // An existing fvModels tree is reused so that sources from earlier species are kept;
        // otherwise a new tree is created and registered with the case.
        if (directionCase.TryGetFileContainer(new Address(TopFolder.constant, "fvModels"),
                out var container, out _) && container?.Foamonary is not null)
        {
            fvModels = container.Foamonary;
        }
        else
        {
            fvModels = FvModels.NewDict();
            directionCase.AddFileContainer(FvModels.Container(fvModels));
        }

        // Names are numbered per species, for example "NO2Source_0" and "NO2Source_1".
        for (int i = 0; i < groupSources.Count; i++)
            AddFoundationSemiImplicitSource(fvModels,
                $"{field}Source_{i}", groupSources[i].Zone, field, groupSources[i].RateKgPerS);

        var fo = new Foamonary();
        fo.AddValue("type", "scalarTransport");
        fo.AddValue("libs", "(\"libsolverFunctionObjects.so\")");
        fo.AddValue("field", field);
        fo.AddValue("schemesField", field);
        fo.AddValue("diffusivity", "viscosity");
        fo.AddValue("alphal", "1");
        // The turbulent diffusivity factor is the inverse of Sct; with the default 0.7 this writes
        // "1.428571".
        fo.AddValue("alphat", (1.0 / sct).ToString("0.######", CultureInfo.InvariantCulture));
        fo.AddValue("nCorr", "1");
        fo.AddValue("writeControl", "writeTime");

        string result = new Entry(new Address(TopFolder.system, "controlDict"),
            new EntryKey("functions", "scalarTransport_" + field), fo).Modify(directionCase);
        log?.AppendLine(result);
    }

    internal static void AddFoundationSemiImplicitSource(Foamonary fvModels, string name,
        string cellZone, string field, double rate, string volumeMode = "absolute")
    {
        var injection = new Foamonary();
        injection.AddValue("explicit", rate.ToString(CultureInfo.InvariantCulture));
        injection.AddValue("implicit", "0");

        var sources = new Foamonary();
        sources.AddFoamanary(field, injection);

        var coeffs = new Foamonary();
        coeffs.AddValue("selectionMode", "cellZone");
        coeffs.AddValue("cellZone", cellZone);
        coeffs.AddValue("volumeMode", volumeMode);
        coeffs.AddFoamanary("sources", sources);

        var model = new Foamonary();
        model.AddValue("type", "semiImplicitSource");
        model.AddFoamanary("semiImplicitSourceCoeffs", coeffs);
        fvModels.AddFoamanary(name, model);
    }

    /// <summary>
    /// Selects the cells inside, or cut by, the given STL surface into a new cell zone. The
    /// returned action must still be placed into a topoSet action list by the caller.
    /// </summary>
    public static Foamonary SurfaceCellZoneAction(string zoneName, string stlFileName,
        (double X, double Y, double Z) outsidePoint)
    {
        var sourceInfo = new Foamonary();
        sourceInfo.AddValue("surface", "triSurfaceMesh");
        sourceInfo.AddValue("file", "\"./constant/triSurface/" + stlFileName + "\"");
        // The formatting is invariant, so (10, 0, 2.5) is written as "((10 0 2.5))" in every
        // locale.
        sourceInfo.AddValue("outsidePoints", FormattableString.Invariant(
            $"(({outsidePoint.X} {outsidePoint.Y} {outsidePoint.Z}))"));
        sourceInfo.AddValue("includeCut", "yes");
        sourceInfo.AddValue("includeInside", "yes");
        sourceInfo.AddValue("includeOutside", "no");
        sourceInfo.AddValue("nearDistance", "0.08");
        sourceInfo.AddValue("curvature", "-100");

        var action = new Foamonary();
        action.AddValue("name", zoneName);
        action.AddValue("type", "cellZoneSet");
        action.AddValue("action", "new");
        action.AddValue("source", "surfaceToCell");
        action.AddFoamanary("sourceInfo", sourceInfo);
        return action;
    }
}
