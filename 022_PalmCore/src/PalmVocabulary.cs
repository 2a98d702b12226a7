using System.Linq;

namespace Palm.Core;

/// <summary>
/// Fixed vocabularies PALM uses for the static driver's type fields (vegetation, pavement, water, soil,
/// building). The numeric id written into each cell is the 1-based row of the type in PALM's list.
/// </summary>
public static class PalmVocabulary
{
    // Defaults used where no type has been chosen.
    public const sbyte DefaultVegetationType = 3;   // short grass
    /// <summary>
    /// Each default must be an id that exists in its matching table below.
    /// </summary>
    public const sbyte DefaultPavementType = 1;     // asphalt/concrete mix
    public const sbyte DefaultWaterType = 1;        // lake
    public const sbyte DefaultBuildingType = 3;     // residential — after 2000
    public const sbyte DefaultSoilType = 3;         // medium-fine

    /// <summary>"1 — bare soil" style labels for a combo box.</summary>
    public static string[] Labels(System.Collections.Generic.IReadOnlyList<(sbyte Id, string Label)> table)
        => table.Select(t => $"{t.Id} — {t.Label}").ToArray();

    /// <summary>Resolve a combo-box entry back to its id: the leading integer of “id — label”, else a case-insensitive label match, else a unique partial label match.</summary>
    public static bool TryResolve(System.Collections.Generic.IReadOnlyList<(sbyte Id, string Label)> table, string? text, out sbyte id)
    {
        // id stays 0 on every failure path; 0 is not an id in any table.
        id = 0;
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0) return false;
        // The separator is the em dash produced by Labels; a plain hyphen is not recognised, so
        // such text falls through to label matching.
        var sep = t.IndexOf('—');
        // A leading number always decides the result: if it parses but is not in the table, the
        // method returns false without trying label matches. For example "2 — River" resolves to 2
        // in WaterTypes, but "9 — Lake" fails.
        if (sbyte.TryParse(sep > 0 ? t.Substring(0, sep).Trim() : t, out var byId))
        {
            foreach (var e in table) if (e.Id == byId) { id = e.Id; return true; }
            // Returning here keeps a text like "7" from also matching a label that happens to
            // contain "7".
            return false;
        }
        // An exact label match wins over partial matching, so "Asphalt" gives 2 even though
        // "Asphalt / concrete mix" also contains it.
        foreach (var e in table) if (string.Equals(e.Label, t, System.StringComparison.OrdinalIgnoreCase)) { id = e.Id; return true; }

        var exact = t.Trim();
        // Partial matches need at least 4 characters and exactly one hit; for example "gravel"
        // hits both Gravel and Fine gravel in PavementTypes and is rejected, while "cobble" gives
        // 6.
        if (exact.Length >= 4)
        {
            var matches = table.Where(label => label.Label.Contains(exact, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1) { id = matches[0].Id; return true; }
        }

        return false;
    }

    /// <summary>Whether an output variable is a biometeorological one (name starts with "bio_").</summary>
    public static bool IsBiomet(string variable) => variable != null && variable.StartsWith("bio_", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Vegetation types.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(sbyte Id, string Label)> VegetationTypes =
    [
        (1, "Bare soil"), (2, "Crops / mixed farming"), (3, "Short grass"),
        (4, "Evergreen needleleaf trees"), (5, "Deciduous needleleaf trees"),
        (6, "Evergreen broadleaf trees"), (7, "Deciduous broadleaf trees"), (8, "Tall grass"),
        (9, "Desert"), (10, "Tundra"), (11, "Irrigated crops"), (12, "Semidesert"),
        (13, "Ice caps and glaciers"), (14, "Bogs and marshes"), (15, "Evergreen shrubs"), (16, "Deciduous shrubs"),
        (17, "Mixed forest / woodland"), (18, "Interrupted forest"),
    ];

    /// <summary>Pavement types.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(sbyte Id, string Label)> PavementTypes =
    [
        (1, "Asphalt / concrete mix"), (2, "Asphalt"), (3, "Concrete"), (4, "Sett"), (5, "Paving stones"),
        (6, "Cobblestone"), (7, "Metal"), (8, "Wood"), (9, "Gravel"), (10, "Fine gravel"), (11, "Pebblestone"),
        (12, "Woodchips"), (13, "Tartan (sports)"), (14, "Artificial turf"), (15, "Clay (sports)"),
    ];

    /// <summary>Soil types.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(sbyte Id, string Label)> SoilTypes =
    [
        (1, "Coarse"), (2, "Medium"), (3, "Medium-fine"), (4, "Fine"), (5, "Very fine"), (6, "Organic"),
    ];

    /// <summary>Water types.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(sbyte Id, string Label)> WaterTypes =
    [
        (1, "Lake"), (2, "River"), (3, "Ocean"), (4, "Pond"), (5, "Fountain"),
    ];

    /// <summary>Building types.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(sbyte Id, string Label)> BuildingTypes =
    [
        (1, "Residential — before 1950"), (2, "Residential — 1950 to 2000"), (3, "Residential — after 2000"),
        (4, "Office — before 1950"), (5, "Office — 1950 to 2000"), (6, "Office — after 2000"),
    ];

    /// <summary>The default output variables of a run.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> DefaultOutputVariables =
        ["u_xy", "v_xy", "w_xy", "theta_xy", "u_xy_av", "v_xy_av", "theta_xy_av", "tsurf*_xy", "tsurf*_xy_av",
         "bio_pet*_xy", "bio_pet*_xy_av", "bio_utci*_xy", "bio_utci*_xy_av", "bio_perct*_xy", "bio_perct*_xy_av", "bio_mrt*_xy"];

    /// <summary>The defaults plus further commonly used output variables.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> CommonOutputVariables =
        [.. DefaultOutputVariables,
         "q_xy", "e_xy", "p_xy", "u", "v", "w", "theta",
         "shf*_xy", "ghf*_xy", "us*_xy", "z0*_xy", "t*_xy", "rad_net*_xy", "rad_sw_in*_xy", "rad_lw_in*_xy",
         "pcm_lad", "pcm_heatrate", "m_soil", "t_soil"];
}
