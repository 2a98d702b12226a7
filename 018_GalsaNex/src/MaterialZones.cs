namespace GalsaNex;

/// <summary>
/// Material zones of a solid region: the <c>buildingMaterials</c> records of its
/// <c>constant/&lt;region&gt;/transportProperties</c>, one per cell zone, each naming its zone.
/// </summary>
public static class MaterialZones
{
    private const string TransportProperties = "transportProperties";
    private const string MaterialsKey = "buildingMaterials";

    /// <summary>
    /// A copy of <paramref name="material"/> whose material record is written to
    /// <paramref name="zoneName"/> of <paramref name="region"/>. The first record is used; a
    /// record made for one of <paramref name="otherZones"/> is moved to this zone, and further
    /// records are left out. <paramref name="note"/> says what was changed or left out, and is
    /// null when the material landed as it was made. Entries that are not material records are
    /// kept as they are.
    /// </summary>
    public static Setting AssignZone(Setting material, string region, string zoneName, out string? note,
        params string[] otherZones)
    {
        var assigned = new Setting();
        var notes = new List<string>();
        int records = 0;
        foreach (Entry entry in material?.Entries ?? [])
        {
            if (!IsMaterialRecord(entry, out Foamonary record))
            {
                assigned.AddEntry(new Entry(entry));
                continue;
            }
            records++;
            string madeFor = record.TryGetText("name", out string name) ? name.Trim() : "";
            if (records > 1)
            {
                notes.Add($"a further material record ('{madeFor}') was left out, only one material fills '{zoneName}'");
                continue;
            }
            if (otherZones.Contains(madeFor, StringComparer.Ordinal))
                notes.Add($"it was made for '{madeFor}' and was applied to '{zoneName}'");

            var copy = new Foamonary();
            foreach (var pair in record.content)
            {
                if (pair.Value is Foamonary nested) copy.AddFoamanary(pair.Key, nested);
                else copy.AddValue(pair.Key, pair.Value as string ?? "");
            }
            copy.AddValue("name", zoneName);
            assigned.AddEntry(new Entry(new Address(TopFolder.constant, region, TransportProperties),
                new EntryKey(MaterialsKey), copy, true));
        }
        if (records == 0)
            notes.Add($"it carries no material record, so '{zoneName}' keeps no material from it");
        assigned.StartHourOfYear = material?.StartHourOfYear;
        note = notes.Count == 0 ? null : string.Join("; ", notes);
        return assigned;
    }

    /// <summary>Zone names that more than one record of <paramref name="materials"/> claims, in first-seen order.</summary>
    public static IReadOnlyList<string> DuplicateZoneNames(Foamonary materials)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var duplicates = new List<string>();
        foreach (string name in ZoneNames(materials))
            if (!seen.Add(name) && !duplicates.Contains(name))
                duplicates.Add(name);
        return duplicates;
    }

    /// <summary>The names of <paramref name="expected"/> that no record of <paramref name="materials"/> claims.</summary>
    public static IReadOnlyList<string> MissingZoneNames(Foamonary materials, IEnumerable<string> expected)
    {
        var present = new HashSet<string>(ZoneNames(materials), StringComparer.Ordinal);
        return expected.Where(zone => !present.Contains(zone)).ToList();
    }

    public static string BuildDuplicateWarning(string region, IReadOnlyList<string> duplicates) =>
        $"Region '{region}': more than one material is assigned to zone(s) {string.Join(", ", duplicates.Select(d => "'" + d + "'"))}; " +
        "the solver uses only one of them. Wire one material per zone.";

    public static string BuildMissingWarning(string region, IReadOnlyList<string> missing) =>
        $"Region '{region}': no material is assigned to zone(s) {string.Join(", ", missing.Select(m => "'" + m + "'"))}; " +
        "wire a material for each, or the solver stops when it reads the region.";

    private static IEnumerable<string> ZoneNames(Foamonary materials)
    {
        foreach (object value in materials.content.Values)
            if (value is Foamonary record && record.TryGetText("name", out string name) && !string.IsNullOrWhiteSpace(name))
                yield return name.Trim();
    }

    private static bool IsMaterialRecord(Entry entry, out Foamonary record)
    {
        record = entry.Value as Foamonary;
        return record != null
            && string.Equals(entry.Address.FileName, TransportProperties, StringComparison.Ordinal)
            && entry.Key.Key is [MaterialsKey];
    }
}
