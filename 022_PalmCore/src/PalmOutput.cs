using PureHDF;

namespace Palm.Core;

/// <summary>What kind of output file a name denotes.</summary>
public enum PalmOutputKind
{
    /// <summary>Instantaneous 2-D horizontal slice.</summary>
    CrossSectionXy,

    /// <summary>Time-averaged 2-D horizontal slice.</summary>
    CrossSectionXyAveraged,

    /// <summary>Instantaneous 3-D volume.</summary>
    Volume3D,

    /// <summary>3-D volume averaged over time.</summary>
    Volume3DAveraged,

    /// <summary>Time series (<c>_ts</c>).</summary>
    TimeSeries,

    /// <summary>1-D horizontally averaged profiles (<c>_pr</c>).</summary>
    Profiles,

    /// <summary>
    /// Anything not matching a known suffix, including stray files that Enumerate skips unless they
    /// end in .nc.
    /// </summary>
    Other,
}

/// <summary>One file found under PALM's output directory.</summary>
public sealed record PalmOutputFile(string Path, PalmOutputKind Kind)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>Discovers and reads what a PALM run wrote, so a caller never hardcodes a filename.</summary>
public static class PalmOutput
{
    /// <summary>Every file under <c>OUTPUT/</c>, classified by what PALM names them for.</summary>
    public static List<PalmOutputFile> Enumerate(string caseDirectory)
    {
        var directory = PalmCasePaths.OutputDirectory(caseDirectory);
        if (!Directory.Exists(directory))
        {
            // Returns an empty list rather than throwing before the run has written output.
            return [];
        }

        return Directory.EnumerateFiles(directory)
            .Where(f => f.EndsWith(".nc", StringComparison.OrdinalIgnoreCase) || Classify(f) != PalmOutputKind.Other)
            .Select(f => new PalmOutputFile(f, Classify(f)))
            .OrderBy(f => f.Kind)
            .ThenBy(f => f.FileName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Classifies a file by the suffix PALM gives each output set; the averaged suffixes are
    /// checked before their instantaneous counterparts.
    /// </summary>
    public static PalmOutputKind Classify(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        // Substring match, so "_av_xy" would also hit the "_xy" test below; the averaged checks
        // must stay first.
        if (name.Contains("_av_xy", StringComparison.Ordinal))
        {
            return PalmOutputKind.CrossSectionXyAveraged;
        }

        if (name.Contains("_av_3d", StringComparison.Ordinal))
        {
            return PalmOutputKind.Volume3DAveraged;
        }

        if (name.Contains("_xy", StringComparison.Ordinal))
        {
            return PalmOutputKind.CrossSectionXy;
        }

        if (name.Contains("_3d", StringComparison.Ordinal))
        {
            return PalmOutputKind.Volume3D;
        }

        if (name.Contains("_ts", StringComparison.Ordinal))
        {
            return PalmOutputKind.TimeSeries;
        }

        if (name.Contains("_pr", StringComparison.Ordinal))
        {
            return PalmOutputKind.Profiles;
        }

        return PalmOutputKind.Other;
    }

    /// <summary>A cross-section file's data variables, minus the axes and the <c>time</c> coordinate.</summary>
    public static List<string> DataVariables(PalmNcFile file)
    {
        HashSet<string> axes = new(StringComparer.OrdinalIgnoreCase)
        {
            "time", "x", "y", "xu", "yv",
            "zu_xy", "zw_xy", "zu1_xy", "zs_xy", "zu_3d", "zw_3d",
            "x_yz", "y_xz", "ind_z_xy", "crs",
        };

        // Derived time variables such as time_ bounds are dropped along with the axes.
        return file.Variables.Where(v => !axes.Contains(v) && !v.StartsWith("time_", StringComparison.Ordinal))
            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The time axis's values, in seconds of model time.</summary>
    public static double[] Times(PalmNcFile file) => file.Has("time") ? file.Read1D("time") : [];
}
