/*
 * Builds climate entries from the EPW files under a set of folders. Scan walks each existing
 * folder recursively. It first keys the future-climate outputs that FwgOutputs reports by full
 * path, so that matching files are tagged Morphed rather than Local. It then turns each file into
 * an entry through EntryFor, which parses only the first 4096 bytes with EpwHeader. Entries are
 * de-duplicated by Key across all folders. The skipped count grows for each folder listing that
 * throws and for each file whose header can't be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GalsaNex;

public static class LocalEpwScanner
{
    /// <summary>
    /// Any header lines past this byte count are never seen by EpwHeader.Parse.
    /// </summary>
    const int HeaderBytes = 4096;

    public static (IReadOnlyList<ClimateEntry> Entries, int Skipped) Scan(IEnumerable<string> folders)
    {
        var list = new List<ClimateEntry>();
        // Case-insensitive on Key, so when two entries share a key, the one from the earlier
        // folder, or the earlier sorted path, is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int skipped = 0;
        if (folders == null) return (list, 0);

        foreach (string folder in folders)
        {
            // Blank or missing folders are passed over without counting as skipped.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
            string[] files;
            try { files = Directory.GetFiles(folder, "*.epw", SearchOption.AllDirectories); }
            catch { skipped++; continue; }

            // Morph-output file paths, so a future-climate file under an output tree is Morphed rather
            // than Local.
            var morphed = new Dictionary<string, FwgOutput>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only outputs that are not present-day and carry a scenario or timeframe are
                // keyed. The keys are full paths, which is why EntryFor normalises its lookup path
                // the same way.
                foreach (FwgOutput o in FwgOutputs.Collect(folder))
                    if (!o.IsPresentDay && (!string.IsNullOrEmpty(o.Scenario) || !string.IsNullOrEmpty(o.Timeframe)))
                        morphed[Path.GetFullPath(o.EpwPath)] = o;
            }
            catch { /* best effort */ }

            // Sorting fixes the order, so the same entry wins de-duplication on every run.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string path in files)
            {
                ClimateEntry entry = EntryFor(path, morphed);
                // A file whose header fails counts as skipped; a duplicate key is dropped without
                // counting.
                if (entry == null) { skipped++; continue; }
                if (seen.Add(entry.Key)) list.Add(entry);
            }
        }
        return (list, skipped);
    }

    public static ClimateEntry EntryFor(string epwPath, IReadOnlyDictionary<string, FwgOutput> morphed = null)
    {
        EpwHeader hdr = ReadHeader(epwPath);
        if (hdr == null) return null;

        string file = Path.GetFileNameWithoutExtension(epwPath);
        FwgOutput o = null;
        // With no map, or no matching key, o stays null and the entry is Local.
        morphed?.TryGetValue(SafeFullPath(epwPath), out o);

        string scenario = o != null
            ? string.Join(" ", new[] { "Morph Weather", o.Scenario, o.Model }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : hdr.DataSource;
        // For local files, the label is the last underscore token of the file name
        // ("XYZ_City_TMYx" gives "TMYx"); with no underscore, it is the header's data source.
        string label = o != null ? o.Label : (file.Split('_') is { Length: > 1 } parts ? parts[^1] : hdr.DataSource);

        return new ClimateEntry(
            file, string.IsNullOrWhiteSpace(hdr.City) ? file.Replace('.', ' ') : hdr.City, hdr.Country,
            hdr.State, hdr.Wmo, label,
            o != null ? ClimateSource.Morphed : ClimateSource.Local,
            hdr.Latitude, hdr.Longitude, hdr.Elevation, hdr.TimeZone,
            "", "",
            hdr.HeatingDb99, hdr.CoolingDb1, double.NaN,
            18, double.NaN, 10,
            o?.Timeframe ?? "", scenario, epwPath);
    }

    public static EpwHeader ReadHeader(string epwPath)
    {
        try
        {
            using FileStream fs = File.OpenRead(epwPath);
            var buffer = new byte[HeaderBytes];
            int read = fs.Read(buffer, 0, buffer.Length);
            // An empty file, or any I/O or parse exception below, yields null, which Scan counts
            // as skipped.
            if (read <= 0) return null;
            // Latin-1 maps every byte to one character, so decoding never fails, whatever the
            // bytes.
            return EpwHeader.Parse(Encoding.Latin1.GetString(buffer, 0, read));
        }
        catch { return null; }
    }

    static string SafeFullPath(string path)
    {
        // If GetFullPath throws, the raw path is used, which then matches a morphed key only if it
        // is already identical.
        try { return Path.GetFullPath(path); } catch { return path; }
    }
}
