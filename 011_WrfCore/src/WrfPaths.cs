namespace Wrf.Core;

/// <summary>
/// On-disk layout for standalone WPS/WRF runs, kept under the interactive user's profile:
/// <para/>
///   %USERPROFILE%\GalreDor\WRF\
///     geog\              static geography archive (read-only input).
///     Atlanta\           default project folder.
///       grib\            raw meteorology (ungrib input).
///       run_wps\         WPS working directory (ungrib / geogrid / metgrid run here).
///       run_wrf\         WRF working directory (wrf.exe runs here).
/// </summary>
public static class WrfPaths
{
    /// <summary>
    /// These folder names make up the on-disk case layout; renaming one moves where existing runs
    /// are looked for.
    /// </summary>
    public const string WpsRunFolder = "run_wps";
    public const string WrfRunFolder = "run_wrf";
    public const string GribFolder = "grib";
    public const string GeogFolder = "geog";
    public const string DefaultProjectName = "Atlanta";

    /// <summary>Root of the WPS/WRF tree under the user's profile.</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "GalreDor", "WRF");

    /// <summary>Root of the static geog archive; resides directly under the WRF root.</summary>
    public static string Geog => Path.Combine(Root, GeogFolder);

    /// <summary>A named project folder under the WRF root.</summary>
    public static string Project(string name) => Path.Combine(Root, name);

    /// <summary>Default project folder.</summary>
    public static string DefaultProject => Project(DefaultProjectName);

    /// <summary>Raw meteorology folder under a project folder.</summary>
    public static string Grib(string projectDir) => Path.Combine(projectDir, GribFolder);

    /// <summary>Grib folder for the default project.</summary>
    public static string DefaultGrib => Grib(DefaultProject);

    /// <summary>WPS working directory under a project folder.</summary>
    public static string WpsRun(string projectDir) => Path.Combine(projectDir, WpsRunFolder);

    /// <summary>WRF working directory under a project folder.</summary>
    public static string WrfRun(string projectDir) => Path.Combine(projectDir, WrfRunFolder);

    /// <summary>
    /// Accepts either a case folder or its run_wrf folder; a path that is already run_wrf is returned as is,
    /// otherwise run_wrf is appended under the case folder.
    /// </summary>
    public static string ResolveWrfRun(string caseOrRunFolder)
        => string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(caseOrRunFolder)), WrfRunFolder, StringComparison.OrdinalIgnoreCase)
            ? caseOrRunFolder
            : WrfRun(caseOrRunFolder);

    /// <summary>Default run_wrf for the default project.</summary>
    public static string DefaultWrfRun => WrfRun(DefaultProject);
}
