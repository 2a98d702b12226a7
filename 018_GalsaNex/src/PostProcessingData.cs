using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GalsaNex;

/// <summary>One function-object output as it stands on disk: a function, the time
/// directories it wrote into, and the file of that name found in each of them.</summary>
public sealed class PostProcessingDataset
{
    public PostProcessingDataset(string function, string region, string file,
        IReadOnlyList<(double Time, string Path)> slices)
    {
        Function = function;
        Region = region ?? string.Empty;
        File = file;
        Slices = slices ?? Array.Empty<(double, string)>();
    }

    public string Function { get; }            // the function-object directory, e.g. forces
    public string Region { get; }              // its region subdirectory, or empty
    public string File { get; }                // forceCoeffs.dat, raw_P.xy…
    public IReadOnlyList<(double Time, string Path)> Slices { get; }   // oldest first

    /// <summary>Identifies the dataset across scans of the same case.</summary>
    public string Key => Region.Length > 0 ? Region + "/" + Function + "/" + File : Function + "/" + File;

    public override string ToString() => Key + " (" + Slices.Count + (Slices.Count == 1 ? " slice)" : " slices)");
}

public static class PostProcessingTree
{
    // Extensions of files that are not tabular data.
    static readonly HashSet<string> NonTabular = new(StringComparer.OrdinalIgnoreCase)
    {
        ".vtk", ".vtp", ".vtu", ".pvd", ".obj", ".stl", ".png", ".jpg", ".raw", ".case", ".ensight", ".bin",
        ".gz", ".txt",
    };

    static bool IsResidualFile(string function, string file) =>
        function.StartsWith("residuals", StringComparison.OrdinalIgnoreCase) ||
        file.StartsWith("residuals", StringComparison.OrdinalIgnoreCase);

    /// <summary>Everything under <c>caseDir/postProcessing</c>: each function directory's
    /// time directories merged into per-file series, sorted by key. Residuals files are
    /// left out.</summary>
    public static IReadOnlyList<PostProcessingDataset> Scan(string caseDir)
    {
        var datasets = new List<PostProcessingDataset>();
        if (string.IsNullOrEmpty(caseDir)) return datasets;
        string root = Path.Combine(caseDir, "postProcessing");
        if (!Directory.Exists(root)) return datasets;
        try
        {
            foreach (var functionDir in Directory.EnumerateDirectories(root))
            {
                string function = Path.GetFileName(functionDir);
                // A directory with numeric subdirectories is a function; otherwise it is taken as
                // a region holding functions, and its name becomes the region.
                if (HasTimeChildren(functionDir))
                    ScanFunction(functionDir, function, string.Empty, datasets);
                else
                    foreach (var regionDir in Directory.EnumerateDirectories(functionDir))
                        if (HasTimeChildren(regionDir))
                            ScanFunction(regionDir, Path.GetFileName(regionDir), function, datasets);
            }
        }
        catch { }
        datasets.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.Ordinal));
        return datasets;
    }

    /// <summary>Resolve a stored key back to a dataset. A key that names only the function,
    /// or the region and function, matches only when it is unambiguous.</summary>
    public static PostProcessingDataset Find(IReadOnlyList<PostProcessingDataset> datasets, string key)
    {
        if (datasets == null || string.IsNullOrWhiteSpace(key)) return null;
        string wanted = key.Trim().Replace('\\', '/');
        foreach (var d in datasets)
            if (string.Equals(d.Key, wanted, StringComparison.Ordinal)) return d;
        PostProcessingDataset only = null;
        // Falls back to matching "function" or "region/function" without the file name; two
        // matches give null rather than a guess.
        foreach (var d in datasets)
            if (string.Equals(d.Function, wanted, StringComparison.Ordinal) ||
                string.Equals(d.Region + "/" + d.Function, wanted, StringComparison.Ordinal))
            {
                if (only != null) return null;
                only = d;
            }
        return only;
    }

    static void ScanFunction(string functionDir, string function, string region, List<PostProcessingDataset> into)
    {
        var slices = new Dictionary<string, List<(double Time, string Path)>>(StringComparer.Ordinal);
        foreach (var timeDir in Directory.EnumerateDirectories(functionDir))
        {
            // Only directories whose names parse as numbers count as time directories; others are
            // ignored.
            if (!double.TryParse(Path.GetFileName(timeDir), NumberStyles.Float, CultureInfo.InvariantCulture, out double time)) continue;
            foreach (var file in Directory.EnumerateFiles(timeDir))
            {
                string name = Path.GetFileName(file);
                if (NonTabular.Contains(Path.GetExtension(name))) continue;
                if (IsResidualFile(function, name)) continue;
                // Files of the same name in different time directories form one dataset.
                if (!slices.TryGetValue(name, out var list)) slices[name] = list = new List<(double, string)>();
                list.Add((time, file));
            }
        }
        foreach (var pair in slices)
        {
            // Sorting by numeric time gives oldest-first slices, e.g. 0, 0.5, 10 rather than the
            // string order 0, 10, 0.5.
            pair.Value.Sort((a, b) => a.Time.CompareTo(b.Time));
            into.Add(new PostProcessingDataset(function, region, pair.Key, pair.Value));
        }
    }

    static bool HasTimeChildren(string dir)
    {
        try
        {
            foreach (var child in Directory.EnumerateDirectories(dir))
                if (double.TryParse(Path.GetFileName(child), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return true;
        }
        catch { }
        return false;
    }
}
