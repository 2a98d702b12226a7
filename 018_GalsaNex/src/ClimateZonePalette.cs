namespace GalsaNex;

/// <summary>The one ASHRAE climate-zone colour source. Colours are ARGB (0xAARRGGBB, opaque),
/// one per climate band, in the order of <see cref="Zones"/>.</summary>
public static class ClimateZonePalette
{
    /// <summary>Colour for a zone that is missing or not recognised.</summary>
    public const uint Unknown = 0xFF8C96A0u;

    /// <summary>The 7A/7B and 8A/8B spellings share the rows of zones 7 and 8; "**" means no zone.</summary>
    private static string Canonical(string key) => key switch
    {
        "7A" or "7B" => "7",
        "8A" or "8B" => "8",
        "**" => "",
        _ => key,
    };

    /// <summary>ASHRAE key from a climate-zone string: the first space-separated token, or "".</summary>
    public static string Key(string? climateZone)
    {
        // Null, empty and whitespace input all map to "", which IndexOf treats as no zone.
        if (string.IsNullOrWhiteSpace(climateZone)) return "";
        string zone = climateZone.Trim();
        int sp = zone.IndexOf(' ');
        // The test sp > 0 skips index 0, but the string is already trimmed, so a leading space
        // cannot occur here.
        return sp > 0 ? zone.Substring(0, sp) : zone;
    }

    /// <summary>Position of the key's family, 0..Count-1; -1 for an unrecognized key.</summary>
    public static int IndexOf(string? climateZone)
    {
        // Canonicalizing after key extraction makes "7A xyz" resolve to the "7" row, and "**"
        // becomes empty, so it maps to -1.
        string key = Canonical(Key(climateZone));
        if (key.Length == 0) return -1;
        for (int i = 0; i < Zones.Count; i++)
            if (string.Equals(Zones[i].Key, key, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Fill colour for any climate-zone string. Unknown -> <see cref="Unknown"/>.</summary>
    public static uint ArgbFor(string? climateZone)
    {
        int i = IndexOf(climateZone);
        // The index and colour come from the same row, so adding or reordering rows changes the
        // colour each index maps to.
        return i < 0 ? Unknown : Zones[i].Argb;
    }

    /// <summary>The canonical zone sequence, 0A through 8, one row per climate band. The 7A/7B and
    /// 8A/8B spellings are not entries; <see cref="IndexOf"/> canonicalizes them.</summary>
    public static readonly IReadOnlyList<(string Key, uint Argb)> Zones = new (string, uint)[]
    {
        ("0A", 0xFF8A1A14u),
        ("0B", 0xFFA03C18u),
        ("1A", 0xFFB3261Eu),
        ("1B", 0xFFC44A22u),
        ("2A", 0xFFD9542Bu),
        ("2B", 0xFFE58A2Eu),
        ("3A", 0xFFE5B62Eu),
        ("3B", 0xFFD5C63Au),
        ("3C", 0xFFA9C74Bu),
        ("4A", 0xFF63B36Bu),
        ("4B", 0xFF3FA88Cu),
        ("4C", 0xFF3C9FB8u),
        ("5A", 0xFF3B7FC4u),
        ("5B", 0xFF4C68C2u),
        ("5C", 0xFF5E56B3u),
        ("6A", 0xFF6A4CA6u),
        ("6B", 0xFF7B3F92u),
        ("7", 0xFF5B2E6Eu),
        ("8", 0xFF3D1F4Cu),
    };
}
