namespace Wrf.Core;

/// <summary>
/// One WRF executable and the log it writes.
/// </summary>
public sealed class WrfStep
{
    /// <summary>
    /// Internal so only the fixed table in WrfSteps defines steps; Order feeds the two-digit log
    /// name and the script's exit code.
    /// </summary>
    internal WrfStep(
        int order,
        string name,
        string executable,
        WrfWorkDir workDir,
        WrfParallelism parallelism,
        string logFile,
        IReadOnlyList<string> successMarkers)
    {
        Order = order;
        Name = name;
        Executable = executable;
        WorkDir = workDir;
        Parallelism = parallelism;
        LogFile = logFile;
        SuccessMarkers = successMarkers;
    }

    public int Order { get; }
    public string Name { get; }
    public string Executable { get; }
    public WrfWorkDir WorkDir { get; }
    public WrfParallelism Parallelism { get; }

    /// <summary>
    /// The tool's own log in its working directory: rsl.error.0000 for
    /// real.exe and wrf.exe, geogrid.log, ungrib.log and metgrid.log for the
    /// WPS programs.
    /// </summary>
    public string LogFile { get; }

    /// <summary>
    /// Text that marks success, looked for in LogFile and StdoutLog after the
    /// step exits.
    /// </summary>
    public IReadOnlyList<string> SuccessMarkers { get; }

    /// <summary>The captured-stdout file name.</summary>
    public string StdoutLog => $"{Order:00}_{Name}.stdout.log";

    /// <summary>How many ranks this step gets given the run's budget.</summary>
    public int RanksFor(int budget) =>
        Parallelism == WrfParallelism.Parallel ? Math.Max(1, budget) : 1;

    /// <summary>
    /// Order is zero-padded to two digits, e.g. 4 gives "04 real (SerialByDefault)".
    /// </summary>
    public override string ToString() => $"{Order:00} {Name} ({Parallelism})";
}

/// <summary>
/// The five steps. Only wrf runs on more than one rank.
/// </summary>
public static class WrfSteps
{
    /// <summary>In canonical run order.</summary>
    public static IReadOnlyList<WrfStep> All { get; } = new[]
    {
        new WrfStep(1, "geogrid", "geogrid.exe", WrfWorkDir.Wps, WrfParallelism.SerialForStability,
            "geogrid.log", new[] { "Successful completion of program geogrid.exe" }),

        new WrfStep(2, "ungrib", "ungrib.exe", WrfWorkDir.Wps, WrfParallelism.NotParallel,
            "ungrib.log", new[] { "Successful completion of program ungrib.exe" }),

        new WrfStep(3, "metgrid", "metgrid.exe", WrfWorkDir.Wps, WrfParallelism.SerialForStability,
            "metgrid.log", new[] { "Successful completion of program metgrid.exe" }),

        new WrfStep(4, "real", "real.exe", WrfWorkDir.Wrf, WrfParallelism.SerialByDefault,
            "rsl.error.0000", new[] { "SUCCESS COMPLETE REAL_EM INIT" }),

        new WrfStep(5, "wrf", "wrf.exe", WrfWorkDir.Wrf, WrfParallelism.Parallel,
            "rsl.error.0000", new[] { "SUCCESS COMPLETE WRF" }),
    };

    /// <summary>
    /// Built fresh on each read from All, so the result keeps canonical order and callers may not
    /// rely on instance identity.
    /// </summary>
    public static IReadOnlyList<WrfStep> Wps => All.Where(s => s.WorkDir == WrfWorkDir.Wps).ToList();
    public static IReadOnlyList<WrfStep> Wrf => All.Where(s => s.WorkDir == WrfWorkDir.Wrf).ToList();

    /// <summary>
    /// Case-insensitive match, so "WRF" and "wrf" both find step 5; an unknown name throws rather
    /// than returning null.
    /// </summary>
    public static WrfStep ByName(string name) =>
        All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException($"No WRF step called '{name}'.");

    /// <summary>
    /// The WPS half, the WRF half, or both. Both flags false is an error.
    /// </summary>
    public static IReadOnlyList<WrfStep> Select(bool wps = true, bool wrf = true)
    {
        // WPS steps are added before WRF steps, which keeps the combined list in run order.
        var s = new List<WrfStep>();
        if (wps) s.AddRange(Wps);
        if (wrf) s.AddRange(Wrf);
        // An empty plan is rejected here so later code can assume at least one step.
        if (s.Count == 0) throw new ArgumentException("Nothing to run — enable the WPS half, the WRF half, or both.");
        return s;
    }
}
