using Wrf.Core;

namespace Palm.Core;

/// <summary>
/// Maps a Working Directory + Case Name pair to the on-disk PALM layout. palmrun keeps a run under
/// <c>JOBS/&lt;run identifier&gt;/</c>: <c>INPUT</c> (the _p3d namelist and the static driver),
/// <c>OUTPUT</c> (the NetCDF results) and <c>MONITORING</c> (the RUN_CONTROL copy); the live run
/// works in the case's <c>tmp</c> tree.
/// </summary>
public static class PalmCasePaths
{
    /// <summary>The run identifier every case is written and run under.</summary>
    public const string RunIdentifier = "galredor";

    /// <summary>This machine's PALM root directory, ~/GalreDor/PALM.</summary>
    public static string DefaultRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GalreDor", "PALM");

    /// <summary>
    /// Working Directory defaults to <see cref="DefaultRootDirectory"/> when empty. An empty Case Name returns the
    /// Working Directory itself; otherwise Case Name names a case folder directly below it.
    /// </summary>
    public static string Resolve(string? workingDirectory, string? caseName) =>
        WrfCasePaths.Resolve(string.IsNullOrWhiteSpace(workingDirectory) ? DefaultRootDirectory : workingDirectory, caseName);

    public static string JobDirectory(string caseDirectory) => Path.Combine(caseDirectory, "JOBS", RunIdentifier);

    public static string InputDirectory(string caseDirectory) => Path.Combine(JobDirectory(caseDirectory), "INPUT");

    public static string OutputDirectory(string caseDirectory) => Path.Combine(JobDirectory(caseDirectory), "OUTPUT");

    public static string MonitoringDirectory(string caseDirectory) => Path.Combine(JobDirectory(caseDirectory), "MONITORING");

    public static string StaticDriverPath(string caseDirectory) => Path.Combine(InputDirectory(caseDirectory), RunIdentifier + "_static");

    public static string NamelistPath(string caseDirectory) => Path.Combine(InputDirectory(caseDirectory), RunIdentifier + "_p3d");

    /// <summary>Where palmrun leaves the run's RUN_CONTROL once the run has ended.</summary>
    public static string RunControlPath(string caseDirectory) => Path.Combine(MonitoringDirectory(caseDirectory), RunIdentifier + "_rc");

    /// <summary>The live run's working tree (palmrun's fast_io_catalog).</summary>
    public static string TmpDirectory(string caseDirectory) => Path.Combine(caseDirectory, "tmp");

    /// <summary>The launch script a run is started from, with the engine's script extension.</summary>
    public static string LaunchScriptPath(string caseDirectory, string extension) =>
        Path.Combine(caseDirectory, "run_palm" + extension);

    /// <summary>
    /// The newest RUN_CONTROL of the case: the live run's <c>RUN_CONTROL</c> in the tmp tree, or palmrun's
    /// copies under MONITORING (<c>_rc</c>, with a cycle number on restarts); null when there is none.
    /// </summary>
    public static string? FindRunControl(string caseDirectory)
    {
        var candidates = new List<string>();
        var tmp = TmpDirectory(caseDirectory);
        if (Directory.Exists(tmp))
            candidates.AddRange(Directory.EnumerateFiles(tmp, "RUN_CONTROL", SearchOption.AllDirectories));
        var monitoring = MonitoringDirectory(caseDirectory);
        if (Directory.Exists(monitoring))
            candidates.AddRange(Directory.EnumerateFiles(monitoring, RunIdentifier + "_rc*"));
        return candidates.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }
}
