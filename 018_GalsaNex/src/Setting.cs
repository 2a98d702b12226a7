// OpenFOAM settings

namespace GalsaNex; // shared through GlobalUsings
public class Setting
{
    public int? StartHourOfYear { get; set; } // null until the user asks for it
    public List<Entry> Entries { get; } = [];
    /// <summary>
    /// Text from the export that this form's named entries do not say — the rest of the GalsaNex settings file.
    /// Empty for a form with no predecessor: the packaged factory constants list exactly what it names.
    /// </summary>
    public UserCaseExtras Extras { get; } = new();

    public Setting()
    {
    }

    /// <summary>
    /// Copies the entries one by one, the start hour and the extras.
    /// </summary>
    /// <param name="toCopy"></param>
    public Setting(Setting toCopy)
    {
        // Each entry is copied, so editing the copy leaves the source's entries untouched.
        List<Entry> copyEntries = new List<Entry>();
        foreach (var entry in toCopy.Entries)
        {
            copyEntries.Add(new Entry(entry));
        }

        Entries = copyEntries;
        StartHourOfYear = toCopy.StartHourOfYear;
        Extras.Adopt(toCopy.Extras);
    }

    public Setting(List<Entry> entries)
    {
        // The caller's list itself is kept, not copied, so later changes to it show up here.
        Entries = entries;
    }
    public override string ToString()
    {
        return $"Settings with {Entries.Count} entries";
    }

    public void AddSetting(Setting otherSetting)
    {
        // Entries are appended by reference with no duplicate check, so both settings then share
        // the same Entry objects.
        Entries.AddRange(otherSetting.Entries);
        // Only a present hour overrides; a null on the other side keeps ours.
        if (otherSetting.StartHourOfYear is { } h) StartHourOfYear = h; // zero is a real hour, not "absent"
        Extras.Adopt(otherSetting.Extras);
    }

    public void AddEntry(Entry entry)
    {
        Entries.Add(entry);
    }
}
