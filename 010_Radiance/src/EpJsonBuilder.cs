/*
 * Turns radiation polygons into EnergyPlus epJSON content and writes it into an embedded template.
 * Build drops sky, non-simulated and rarely seen polygons using a percentile threshold on
 * SeenByProbes, gives the rest sequential names (written back onto each polygon), offsets their
 * vertices along the normal and registers one material or vegetation material plus one
 * construction per distinct construction name. Shading faces at or above an area cutoff are added
 * as detailed shading. WriteEpJsonFile then loads the template, optionally patches its run period,
 * and replaces placeholder entries with the serialized surfaces, materials, constructions and
 * vegetation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GalsaNex;
using Newtonsoft.Json;

namespace Radiance;

public static class EpJsonBuilder
{
    /// <summary>
    /// Everything WriteEpJsonFile needs, plus the count of thermal surfaces and the threshold used,
    /// for reporting.
    /// </summary>
    public sealed class BuildResult
    {
        public EpJsonFormat Format { get; init; } = null!;
        public Dictionary<string, EpMaterial> Materials { get; init; } = null!;
        public Dictionary<string, EpConstruction> Constructions { get; init; } = null!;
        public Dictionary<string, EpVegetationMaterial> Vegetation { get; init; } = null!;
        public int SurfaceCount { get; init; }
        public double ViewFactorThreshold { get; init; }
        public List<string> Warnings { get; init; } = new();
    }

    /// <summary>
    /// cumulativeViewFactorCutoff is a fraction in 0..1 picking a percentile of SeenByProbes;
    /// smallFaceCutoff is a minimum area for shading faces.
    /// </summary>
    public static BuildResult Build(IReadOnlyList<RadPolygon> polys, double cumulativeViewFactorCutoff = 0.2, double smallFaceCutoff = 0.1, IReadOnlyList<Vec3[]>? shadingPolygons = null)
    {
        var epJson = new EpJsonFormat();
        var materials = new Dictionary<string, EpMaterial>();
        var constructions = new Dictionary<string, EpConstruction>();
        var vegetation = new Dictionary<string, EpVegetationMaterial>();
        var warnings = new List<string>();

        // Compute dynamic threshold at the given percentile of view factor contribution
        double vfThreshold = CalculateViewFactorCutoffThreshold(polys, cumulativeViewFactorCutoff);
        Console.WriteLine($"[EP] Surface temperature VF cutoff percentile: {cumulativeViewFactorCutoff:P0}, threshold: {vfThreshold:G4}");

        // Counts only surfaces actually built, so names stay contiguous across types: S_0, G_1,
        // V_2 and so on share one counter.
        int built = 0;
        foreach (var s in polys)
        {
            // The threshold test runs before the vertex check, but both must pass; a surface with
            // fewer than three vertices is dropped without using a number.
            if (ShouldSkipSurface(s, vfThreshold)) continue;
            if (s.Vertices == null || s.Vertices.Length < 3) continue;

            string prefix = GetSurfacePrefix(s.Type);
            string name = $"{prefix}_{built}";
            // Writes the generated name back onto the caller's polygon.
            s.SurfaceName = name;

            var epSurf = CreateDetailedSurface(s);

            // The construction step overwrites the construction name CreateDetailedSurface set,
            // and fills the shared dictionaries the first time each name appears.
            if (s.Type == RadiationSurfaceType.Vegetation)
                AddVegetationConstruction(s, epSurf, vegetation, constructions, warnings);
            else
                AddStandardConstruction(s, epSurf, materials, constructions);

            epJson.AllThermalSurfaces.Add(name, epSurf);
            built++;
        }

        // Shading faces are independent of the thermal surfaces and get their own Shader
        // numbering.
        AddShadingSurfaces(epJson, shadingPolygons, smallFaceCutoff);

        return new BuildResult
        {
            Format = epJson,
            Materials = materials,
            Constructions = constructions,
            Vegetation = vegetation,
            SurfaceCount = built,
            ViewFactorThreshold = vfThreshold,
            Warnings = warnings
        };
    }

    public static string WriteEpJsonFile(BuildResult result, string outputDir, string projectName = "EddySim", EpRunPeriod? runPeriod = null)
    {
        Directory.CreateDirectory(outputDir);
        string epName = Path.Combine(outputDir, $"{projectName}.epjson");

        // The run period is patched before any placeholders are filled, so the regex search only
        // sees template text and not serialized surface data.
        string str = LoadTemplate();

        // A full-year run keeps the template's own run period untouched.
        if (runPeriod != null && !runPeriod.IsFullYear)
            str = ApplyRunPeriod(str, runPeriod);

        // Placeholder replacement needs the exact text, including the trailing comma; if the
        // template differs, Replace leaves it in place.
        string surfJson = SerializeTrimmed(result.Format);
        string filled = str.Replace("\"@@SURFS@@\": null,", surfJson);
        filled = InjectDictionary(filled, "@@MATERIALS@@", result.Materials);
        filled = InjectDictionary(filled, "@@CONSTRUCTIONS@@", result.Constructions);
        filled = InjectDictionary(filled, "@@VEGETATION@@", result.Vegetation);

        Console.WriteLine("Writing EnergyPlus input files...");
        // Overwrites any existing file of the same name.
        File.WriteAllText(epName, filled);

        return epName;
    }

    internal static string ApplyRunPeriod(string template, EpRunPeriod runPeriod)
    {
        var (beginMonth, beginDay) = EpRunPeriod.ToMonthDay(runPeriod.StartDayOfYear);
        var (endMonth, endDay) = EpRunPeriod.ToMonthDay(runPeriod.EndDayOfYear);

        // Each key's number in the template is replaced by the month or day derived from the start
        // and end day of year.
        foreach (var (key, value) in new[]
        {
            ("begin_month", beginMonth),
            ("begin_day_of_month", beginDay),
            ("end_month", endMonth),
            ("end_day_of_month", endDay)
        })
        {
            // The template must carry exactly one of these.
            var matcher = new System.Text.RegularExpressions.Regex($"\"{key}\":\\s*\\d+");
            // Zero matches or several matches both throw, so the replacement never silently skips
            // a field or changes more than one.
            if (matcher.Matches(template).Count != 1)
                throw new InvalidOperationException($"Box.epJSON must carry exactly one '{key}' for the run period to be set.");
            template = matcher.Replace(template, $"\"{key}\": {value}");
        }
        return template;
    }

    internal static bool ShouldSkipSurface(RadPolygon s, double vfThreshold)
    {
        // Equality with the threshold keeps a surface, since the test is strictly less than.
        return s.Type == RadiationSurfaceType.Sky ||
               s.SimulationType != SimulationType.Simulated ||
               s.SeenByProbes < vfThreshold;
    }

    internal static double CalculateViewFactorCutoffThreshold(IReadOnlyList<RadPolygon> polys, double percentile)
    {
        if (polys == null)
            return 0.0;

        // Uses the same candidate set as ShouldSkipSurface, so the percentile is taken only over
        // surfaces that could be built.
        var sorted = polys
            .Where(s => s.Type != RadiationSurfaceType.Sky && s.SimulationType == SimulationType.Simulated)
            .Select(s => s.SeenByProbes)
            .OrderBy(v => v)
            .ToList();

        if (sorted.Count == 0) return 0.0;

        // Out-of-range fractions are clamped: 0 or less gives threshold 0, and 1 or more gives the
        // largest value, keeping only surfaces equal to the maximum.
        double p = Math.Max(0.0, Math.Min(1.0, percentile));

        if (p <= 0.0) return 0.0;
        if (p >= 1.0) return sorted[^1];

        // Linear interpolation between ranks. Example: sorted values 0.1, 0.2, 0.4, 0.8, 1.0 and p
        // 0.2 give position 0.8, indices 0 and 1, fraction 0.8, so the threshold is 0.1 + 0.1 *
        // 0.8 = 0.18.
        double position = p * (sorted.Count - 1);
        int lowerIndex = (int)Math.Floor(position);
        int upperIndex = (int)Math.Ceiling(position);

        if (lowerIndex == upperIndex) return sorted[lowerIndex];

        double fraction = position - lowerIndex;
        return sorted[lowerIndex] + (sorted[upperIndex] - sorted[lowerIndex]) * fraction;
    }

    private static string GetSurfacePrefix(RadiationSurfaceType type) => type switch
    {
        RadiationSurfaceType.Building => "S",
        RadiationSurfaceType.Ground => "G",
        RadiationSurfaceType.Vegetation => "V",
        _ => "X"
    };

    private static EpBuildingSurface CreateDetailedSurface(RadPolygon s)
    {
        var epSurf = new EpBuildingSurface
        {
            Vertices = new List<EpVertex>(),
            ConstructionName = s.Type == RadiationSurfaceType.Vegetation ? "GreenRoofConstruction" : "DefaultConstruction"
        };
        
        foreach (var v in s.Vertices)
        {
            // Each vertex moves 0.05 along the normal, which is 5 cm if the normal is a unit
            // vector in metres.
            epSurf.Vertices.Add(new EpVertex
            {
                X = v.X + s.Normal.X * 0.05,
                Y = v.Y + s.Normal.Y * 0.05,
                Z = v.Z + s.Normal.Z * 0.05
            });
        }
        epSurf.NumberOfVertices = s.Vertices.Length;

        return epSurf;
    }

    private static void AddStandardConstruction(RadPolygon s, EpBuildingSurface epSurf,
        Dictionary<string, EpMaterial> materials, Dictionary<string, EpConstruction> constructions)
    {
        // Precedence: the material's construction name, then the polygon name, then
        // DefaultConstruction.
        string constName = !string.IsNullOrEmpty(s.Material?.ConstructionName)
            ? s.Material!.ConstructionName!
            : string.IsNullOrEmpty(s.Name) ? "DefaultConstruction" : s.Name;
        epSurf.ConstructionName = constName;

        // The first polygon with a given name defines the material; later polygons sharing the
        // name reuse it even if their reflectance or material differs.
        if (!materials.ContainsKey(constName) && !constructions.ContainsKey(constName))
        {
            materials.Add(constName, MaterialFor(s.Type, s.refl, s.Material));
            // The material and construction share one name; the construction's single layer is
            // that material.
            constructions.Add(constName, new EpConstruction { OutsideLayer = constName });
        }
    }

    private static void AddVegetationConstruction(RadPolygon s, EpBuildingSurface epSurf,
        Dictionary<string, EpVegetationMaterial> vegetation, Dictionary<string, EpConstruction> constructions,
        List<string> warnings)
    {
        // Each distinct physical vegetation definition needs a separate EnergyPlus
        // construction/material pair. Reusing the polygon name alone would hide
        // roof-specific leaf or soil properties. A downstream service that stored
        // an explicit construction name still wins, since it may already have a
        // matching EnergyPlus input definition.
        string constName = VegetationConstructionName(s.Name, s.Material);
        epSurf.ConstructionName = constName;

        if (!vegetation.ContainsKey(constName) && !constructions.ContainsKey(constName))
        {
            vegetation.Add(constName, VegetationMaterialFor(s.Material, warnings, constName));
            constructions.Add(constName, new EpConstruction { OutsideLayer = constName });
        }
    }

    public static string VegetationConstructionName(string? polygonName, RadiationSurfaceMaterial? material)
    {
        // Formats a value with up to four decimals in invariant culture and swaps the point for an
        // underscore; a missing value becomes d.
        static string N(double? v) => v is { } d ? d.ToString("0.####", CultureInfo.InvariantCulture).Replace('.', '_') : "d";
        string baseName = string.IsNullOrEmpty(polygonName) ? "GreenRoofConstruction" : polygonName;
        if (material is null) return baseName;
        // An explicit construction name wins over the polygon name and every property.
        if (!string.IsNullOrEmpty(material.ConstructionName)) return material.ConstructionName!;
        bool distinct = material.HeightOfPlants is not null ||
            material.LeafAreaIndex is not null ||
            material.LeafReflectivity is not null ||
            material.LeafEmissivity is not null ||
            material.MinStomatalResistance is not null ||
            material.Conductivity is not null ||
            material.Density is not null ||
            material.SpecificHeat is not null ||
            material.Thickness is not null;
        // With no property set, all such polygons share the base name and the default vegetation
        // material.
        if (!distinct) return baseName;
        // Example: polygon Roof1 with only leaf area index 3.5 gives
        // Roof1_hd_lai3_5_lrd_led_rsd_kd_rhod_cpd_td, so differing properties yield differing
        // names.
        return $"{baseName}_h{N(material.HeightOfPlants)}_lai{N(material.LeafAreaIndex)}_lr{N(material.LeafReflectivity)}_le{N(material.LeafEmissivity)}_rs{N(material.MinStomatalResistance)}_k{N(material.Conductivity)}_rho{N(material.Density)}_cp{N(material.SpecificHeat)}_t{N(material.Thickness)}";
    }

    public static EpVegetationMaterial VegetationMaterialFor(
        RadiationSurfaceMaterial? material,
        List<string>? warnings = null,
        string? constructionName = null)
    {
        var result = DefaultVegetationMaterial();
        // Without a material every field keeps its default.
        if (material is null) return result;

        // EnergyPlus' ExteriorNaturalVegetation range check rejects an input
        // outside its documented interval. A design value the downstream
        // service supplies is kept, but clamped to that interval here, so a
        // value outside it costs a warning rather than the run.
        result.HeightOfPlants = ValidatedVegetation(material.HeightOfPlants, result.HeightOfPlants, 0, warnings, constructionName);
        result.LeafAreaIndex = ValidatedVegetation(material.LeafAreaIndex, result.LeafAreaIndex, 1, warnings, constructionName);
        result.LeafReflectivity = ValidatedVegetation(material.LeafReflectivity, result.LeafReflectivity, 2, warnings, constructionName);
        result.LeafEmissivity = ValidatedVegetation(material.LeafEmissivity, result.LeafEmissivity, 3, warnings, constructionName);
        result.MinStomatalResistance = ValidatedVegetation(material.MinStomatalResistance, result.MinStomatalResistance, 4, warnings, constructionName);

        // Soil properties are taken only when positive; zero or negative values keep the defaults
        // without a warning.
        if (material.Conductivity is { } roofK && roofK > 0)
            result.ConductivityOfDrySoil = material.Conductivity;
        if (material.Density is { } roofRho && roofRho > 0)
            result.DensityOfDrySoil = material.Density;
        if (material.SpecificHeat is { } roofCp && roofCp > 0)
            result.SpecificHeatOfDrySoil = material.SpecificHeat;
        if (material.Thickness is { } roofT && roofT > 0)
            result.Thickness = material.Thickness;

        // Absorptances are copied as supplied, without range checks.
        result.SolarAbsorptance = material.SolarAbsorptance ?? result.SolarAbsorptance;
        result.ThermalAbsorptance = material.ThermalAbsorptance ?? result.ThermalAbsorptance;
        result.VisibleAbsorptance = material.VisibleAbsorptance ?? result.VisibleAbsorptance;

        return result;
    }

    /// <summary>
    /// The EnergyPlus-documented input ranges for a roof vegetation layer.
    /// </summary>
    public static readonly (string Field, double Min, double Max)[] RoofVegetationLimits =
    {
        ("height of plants (m)", 0.005, 1.0),
        ("leaf area index", 0.001, 5.0),
        ("leaf reflectivity", 0.05, 0.5),
        ("leaf emissivity", 0.8, 1.0),
        ("minimum stomatal resistance (s/m)", 50, 300)
    };

    private static double? ValidatedVegetation(double? supplied, double? fallback, int limit,
        List<string>? warnings, string? constructionName)
    {
        // A missing, NaN or infinite value falls back to the default without a warning.
        if (supplied is not { } value || !double.IsFinite(value)) return fallback;
        var (field, lower, upper) = RoofVegetationLimits[limit];
        // Clamps into the interval; a warning is added only when clamping changed the value, and
        // only if a warnings list was passed.
        var accepted = Math.Max(lower, Math.Min(upper, value));
        if (accepted != value)
            warnings?.Add(
                $"{constructionName ?? "vegetation"}: {field} {value:G4} is outside EnergyPlus' " +
                $"range {lower:G4}-{upper:G4}; using {accepted:G4}");
        return accepted;
    }

    private static void AddShadingSurfaces(EpJsonFormat epJson, IReadOnlyList<Vec3[]>? shadingPolygons, double smallFaceCutoff)
    {
        if (shadingPolygons == null) return;
        // Advances only for faces that are kept, so shader names stay contiguous.
        int idx = 0;
        foreach (var faceVerts in shadingPolygons)
        {
            if (faceVerts == null || faceVerts.Length < 3) continue;

            // Skip faces below area cutoff
            double area = PolygonArea(faceVerts);
            // Faces with area exactly at the cutoff are kept; shading vertices are copied without
            // the normal offset used for thermal surfaces.
            if (area < smallFaceCutoff) continue;

            var shading = new EpShadingSurface
            {
                Vertices = faceVerts.Select(v => new EpVertex { X = v.X, Y = v.Y, Z = v.Z }).ToList(),
                NumberOfVertices = faceVerts.Length
            };
            epJson.AllShaders.Add($"Shader{idx++}", shading);
        }
    }

    /// <summary>Computes polygon area by fan triangulation.</summary>
    private static double PolygonArea(Vec3[] verts)
    {
        if (verts.Length < 3) return 0;
        var v0 = verts[0];
        double area = 0;
        // Sums the triangles (v0, vi, vi+1); each area is half the cross-product length. Example:
        // the unit square (0,0,0), (1,0,0), (1,1,0), (0,1,0) gives two halves totalling 1. The
        // result is exact for convex planar polygons.
        for (int i = 1; i < verts.Length - 1; i++)
        {
            var e1 = new Vec3(verts[i].X - v0.X, verts[i].Y - v0.Y, verts[i].Z - v0.Z);
            var e2 = new Vec3(verts[i + 1].X - v0.X, verts[i + 1].Y - v0.Y, verts[i + 1].Z - v0.Z);
            double cx = e1.Y * e2.Z - e1.Z * e2.Y;
            double cy = e1.Z * e2.X - e1.X * e2.Z;
            double cz = e1.X * e2.Y - e1.Y * e2.X;
            area += System.Math.Sqrt(cx * cx + cy * cy + cz * cz) * 0.5;
        }
        return area;
    }

    private static EpMaterial MaterialFor(RadiationSurfaceType type, double refl, RadiationSurfaceMaterial? material)
    {
        // Example: refl 0.3 gives solar and visible absorptance 0.7 unless the material overrides
        // them.
        double alpha = 1 - refl;

        // Ground gets thick rough soil-like defaults; every other type gets concrete-like
        // defaults.
        var defaultMat = type == RadiationSurfaceType.Ground
            ? new EpMaterial
            {
                Conductivity = 0.9, Density = 1500, SpecificHeat = 840, Thickness = 0.3,
                Roughness = EpRoughness.Rough, SolarAbsorptance = alpha, ThermalAbsorptance = 0.9, VisibleAbsorptance = alpha
            }
            : new EpMaterial
            {
                Conductivity = 1.95, Density = 2240, SpecificHeat = 900, Thickness = 0.1,
                Roughness = EpRoughness.MediumRough, SolarAbsorptance = alpha, ThermalAbsorptance = 0.9, VisibleAbsorptance = alpha
            };

        if (material == null) return defaultMat;

        defaultMat.Conductivity = material.Conductivity ?? defaultMat.Conductivity;
        defaultMat.Density = material.Density ?? defaultMat.Density;
        defaultMat.SpecificHeat = material.SpecificHeat ?? defaultMat.SpecificHeat;
        defaultMat.Thickness = material.Thickness ?? defaultMat.Thickness;
        // Solar absorptance precedence: an explicit value, then 1 minus the material's
        // reflectance, then 1 minus the polygon's refl.
        defaultMat.SolarAbsorptance = material.SolarAbsorptance ?? (material.Reflectance != null ? 1.0 - material.Reflectance.Value : defaultMat.SolarAbsorptance);
        // Thermal absorptance precedence: an explicit value, then emissivity, then 0.9.
        defaultMat.ThermalAbsorptance = material.ThermalAbsorptance ?? material.Emissivity ?? defaultMat.ThermalAbsorptance;
        defaultMat.VisibleAbsorptance = material.VisibleAbsorptance ?? defaultMat.VisibleAbsorptance;

        return defaultMat;
    }

    /// <summary>
    /// Defaults used whenever a vegetation field is missing or, for the five range-checked fields,
    /// not finite; they lie inside RoofVegetationLimits.
    /// </summary>
    public static EpVegetationMaterial DefaultVegetationMaterial() => new()
    {
        HeightOfPlants = 0.5,
        LeafAreaIndex = 2.5,
        LeafReflectivity = 0.22,
        LeafEmissivity = 0.95,
        MinStomatalResistance = 180,
        Roughness = EpRoughness.MediumSmooth,
        Thickness = 0.3,
        ConductivityOfDrySoil = 0.35,
        DensityOfDrySoil = 1100,
        SpecificHeatOfDrySoil = 1200,
        SolarAbsorptance = 0.7,
        ThermalAbsorptance = 0.9,
        VisibleAbsorptance = 0.7,
        SaturationVolumetric = 0.3,
        ResidualVolumetric = 0.010,
        InitialVolumetric = 0.15
    };

    private static string LoadTemplate()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The resource name has to match the embedded template's manifest name, otherwise this
        // throws.
        using var stream = asm.GetManifestResourceStream("Radiance.Radiation.Box.epJSON")
            ?? throw new FileNotFoundException("Embedded Box.epJSON template not found.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string SerializeTrimmed(object obj)
    {
        // Removes the outer braces so the members splice into the template's top-level object, and
        // always appends a comma; empty dictionaries still serialize as empty objects under their
        // section keys.
        return JsonConvert.SerializeObject(obj, Formatting.Indented)
            .Trim().TrimStart('{').TrimEnd('}').Trim() + ",";
    }

    private static string InjectDictionary<T>(string json, string placeholder, Dictionary<string, T> dict)
    {
        var serialized = JsonConvert.SerializeObject(dict, Formatting.Indented)
            .Trim().TrimStart('{').TrimEnd('}').Trim();
        // An empty dictionary serializes to {} and trims to nothing, so the placeholder entry is
        // removed with no stray comma.
        if (!string.IsNullOrWhiteSpace(serialized)) serialized += ",";
        return json.Replace($"\"{placeholder}\": null,", serialized);
    }

}
