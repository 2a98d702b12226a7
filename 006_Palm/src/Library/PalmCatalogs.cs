using System.Collections.Generic;
using System.Linq;
using GUI.Library;
using Palm.Core;

namespace Palm.Library;

/// <summary>
/// Built-in PALM catalogues, so vegetation / pavement / water / building / soil pickers can select
/// PALM-4U configuration ids by name without typing the integer. Each entry's
/// <see cref="LibraryEntry.Value"/> is the integer PALM expects; the name is PALM's own
/// <c>*_type_*</c> label.
/// </summary>
public static class PalmCatalogs
{
    private static string VegetationGroup(string label)
    {
        // Matching is case-insensitive and takes the first hit, so a label with both "tree" and
        // "grass" lands in "Trees".
        string s = label.ToLowerInvariant();
        if (s.Contains("tree") || s.Contains("forest") || s.Contains("woodland")) return "Trees";
        if (s.Contains("shrub")) return "Shrubs";
        if (s.Contains("grass") || s.Contains("crop") || s.Contains("farming")) return "Grass / crops";
        return "Bare / other";
    }

    private static ILibraryCatalog Build(string title, IReadOnlyList<(sbyte Id, string Label)> table, string pidsName, string model,
        System.Func<string, string> group)
    {
        // Keys line up with table rows by index, so the label list must keep the table's order and
        // length.
        string[] keys = PalmVocabulary.Labels(table);
        // The id is stored as a double in the single Id column; the raw PALM label travels as the
        // last argument alongside the display key.
        IEnumerable<LibraryEntry> entries = table.Select((t, i) => new LibraryEntry(keys[i],
            group(t.Label),
            $"PIDS {pidsName} = {t.Id}. Parameters come from the {model}.",
            "PALM Input Data Standard (PIDS) v1.12; PALM model system, IMUK Hannover (GPL-3.0).",
            new object[] { (double)t.Id }, null, null, t.Label));
        // The Id column uses format "0", so ids show as whole numbers.
        return new SimpleCatalog(title, new[] { new LibraryColumn("Id", "", "0", 60) }, entries);
    }

    /// <summary>PALM vegetation surface types (land-surface model: LAD profile, roughness, albedo, root distribution).</summary>
    public static ILibraryCatalog Vegetation { get; } = Build("PALM vegetation types", PalmVocabulary.VegetationTypes,
        "vegetation_type", "land-surface model (LSM): LAD profile, roughness, albedo, emissivity, root distribution", VegetationGroup);

    /// <summary>PALM pavement surface types (land-surface model: layer thermal properties, roughness, albedo).</summary>
    public static ILibraryCatalog Pavement { get; } = Build("PALM pavement types", PalmVocabulary.PavementTypes,
        "pavement_type", "land-surface model (LSM): layer thermal properties, roughness, albedo",
        l => l.Contains("gravel") || l.Contains("stone") || l.Contains("Sett") || l.Contains("Cobble") ? "Loose / stone"
            : l.Contains("sports") || l.Contains("turf") ? "Sports" : "Sealed");

    /// <summary>PALM water surface types (land-surface model: water temperature, roughness, albedo).</summary>
    public static ILibraryCatalog Water { get; } = Build("PALM water types", PalmVocabulary.WaterTypes,
        "water_type", "land-surface model (LSM): water temperature, roughness, albedo", _ => "Water");

    /// <summary>PALM building types (urban-surface model: wall/roof/window layers, albedo, emissivity, indoor schedules).</summary>
    public static ILibraryCatalog Building { get; } = Build("PALM building types", PalmVocabulary.BuildingTypes,
        "building_type", "urban-surface model (USM): wall/roof/window layers, albedo, emissivity, indoor model schedules",
        l => l.StartsWith("Office") ? "Office" : "Residential");

    /// <summary>PALM soil types (land-surface model: hydraulic / thermal conductivity, porosity, field capacity, wilting point).</summary>
    public static ILibraryCatalog Soil { get; } = Build("PALM soil types", PalmVocabulary.SoilTypes, "soil_type",
        "land-surface model (LSM): hydraulic conductivity, porosity, field capacity, wilting point",
        l => l == "Organic" ? "Organic" : "Mineral");
}
