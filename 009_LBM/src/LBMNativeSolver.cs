namespace LBM;

/// <summary>
/// The native, container-free OpenLB wind solver (galredorWind): a host executable that runs a
/// case.xml from the case folder. CPU (OpenMP) only.
/// </summary>
public static class LBMNativeSolver
{
    /// <summary>Environment variable holding an explicit path to the solver executable.</summary>
    public const string PathVariable = "GALREDOR_LBM_NATIVE";

    public static string ExecutableName => OperatingSystem.IsWindows() ? "galredorWind.exe" : "galredorWind";

    /// <summary>Where the installer puts the solver.</summary>
    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "GalreDor", "LBM", "native");

    /// <summary>
    /// The solver executable, or null: the path variable when it names an existing file, then the
    /// install directory, then PATH.
    /// </summary>
    public static string? Resolve()
    {
        var explicitPath = Environment.GetEnvironmentVariable(PathVariable)?.Trim();
        if (!string.IsNullOrEmpty(explicitPath) && File.Exists(explicitPath)) return explicitPath;
        var installed = Path.Combine(InstallDirectory, ExecutableName);
        if (File.Exists(installed)) return installed;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim(), ExecutableName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>OpenMP threads the native solver runs: one per logical processor.</summary>
    public static int Threads() => Math.Max(1, Environment.ProcessorCount);

    public static string NotInstalledHint() =>
        $"Install it with 'Install Engines' → Install LBM (Native), or put {ExecutableName} on PATH (or set {PathVariable} to its path).";
}
