namespace GalsaNex;

using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Drives OpenFOAM through the blueCFD-Core 2024 kit on Windows (MS MPI, no WSL).
/// Kept separate from <see cref="WslFoamEngine"/>. Commands are written to a .bat file
/// and run by cmd.exe; Unix-style MPI launches are rewritten for MS MPI's <c>mpiexec</c>.
/// </summary>
public sealed class BlueCfdEngine : IOpenFoamEngine
{
    private readonly ICommandExecutor _executor;
    private readonly Func<bool> _mpiexecAvailable;

    public BlueCfdEngine(ICommandExecutor? executor = null, Func<bool>? mpiexecAvailable = null)
    {
        _executor = executor ?? new ProcessCommandExecutor();
        // The default probe asks whether MS MPI is installed; tests can inject their own probe.
        _mpiexecAvailable = mpiexecAvailable ?? MsMpi.IsInstalled;
    }

    public string Name => "BlueCFD";

    /// <summary>
    /// Fails fast with a named exception when any command launches MPI and MS MPI's
    /// <c>mpiexec</c> is not available, instead of failing later inside a rank.
    /// Commands that do not launch MPI never reach the throw.
    /// </summary>
    private void RequireMpiFor(IReadOnlyList<string> commands)
    {
        // Commands are normalized before detection so that "mpirun" lines are caught as MPI
        // launches, the same as "mpiexec" lines.
        var normalized = commands.Select(NormalizeForBlueCfd).ToList();
        var mpi = normalized.Where(MpiPreflight.LaunchesMpi).ToList();
        if (mpi.Count == 0) return;
        // The availability probe runs only when some command actually launches MPI.
        if (_mpiexecAvailable()) return;
        // Rank counts only shape the error message. When no MPI command states a count, 2 is
        // reported; otherwise the largest stated count is used.
        int ranks = mpi.Select(MpiPreflight.RanksOf)
            .Where(n => n.HasValue).Select(n => n!.Value).DefaultIfEmpty(2).Max();
        throw new InvalidOperationException(MpiPreflight.NotInstalledMessage(ranks));
    }

    public bool IsAvailable(out string reason) => IsAvailable(UmfInstallConfig.BlueCfdSetvarsBatch, out reason);

    public bool IsAvailable(OpenFoamInstallProfile profile, out string reason) =>
        IsAvailable(profile.BlueCfdSetvarsBatch, out reason);

    private static bool IsAvailable(string setvarsBatch, out string reason)
    {
        if (!OperatingSystem.IsWindows())
        {
            reason = "BlueCFD is only available on Windows.";
            return false;
        }
        if (!File.Exists(setvarsBatch))
        {
            reason = $"BlueCFD setvars batch not found at '{setvarsBatch}'. " +
                     "Install blueCFD-Core 2024 under 'C:\\blueCFD-Core\\2024', " +
                     "or set GALREDOR_BLUECFD_DIR to the install folder.";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The batch preamble that initialises the blueCFD environment and enters the case folder.
    /// </summary>
    public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx) =>
    [
        "setlocal enableextensions",
        $"call \"{ctx.Profile.BlueCfdSetvarsBatch}\"",
        $"set PATH={ctx.Profile.BlueCfdPathPrepend};%PATH%",
        $"cd /d \"{ctx.CaseDir}\""
    ];

    public string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands)
    {
        string scriptPath = Path.Combine(ctx.CaseDir, fileName);
        // Overwrites any existing script of the same name in the case folder.
        File.WriteAllLines(scriptPath, NormalizeAll(commands));
        return scriptPath;
    }

    private static IReadOnlyList<string> NormalizeAll(IReadOnlyList<string> commands)
    {
        var normalized = new string[commands.Count];
        for (int i = 0; i < commands.Count; i++)
            normalized[i] = NormalizeForBlueCfd(commands[i]);
        return normalized;
    }

    /// <summary>
    /// Rewrites a Unix-style OpenFOAM command line for cmd.exe and MS MPI.
    /// </summary>
    public static string NormalizeForBlueCfd(string command)
    {
        // Null, empty or whitespace-only commands are returned unchanged, so blank lines survive
        // into the script.
        if (string.IsNullOrWhiteSpace(command)) return command;

        // Shell for-loops are passed through to bash -c.
        if (Regex.IsMatch(command, @"^\s*for\s.+;\s*do\s"))
            return $"bash -c \"{command.Replace("\"", "\\\"").Replace("%", "%%")}\"";

        // Calls to user-built binaries become quoted Windows paths, e.g.
        // "$FOAM_USER_APPBIN/mySolver" turns into "%FOAM_USER_APPBIN%\mySolver" in quotes. These
        // run before the bare replacements below, which would otherwise consume the prefix first.
        command = Regex.Replace(command, @"\$FOAM_USER_APPBIN/([A-Za-z0-9_]+)", "\"%FOAM_USER_APPBIN%\\\\$1\"");
        command = Regex.Replace(command, @"\$FOAM_USER_LIBBIN/([A-Za-z0-9_]+)", "\"%FOAM_USER_LIBBIN%\\\\$1\"");
        // Remaining bare references become cmd.exe variables.
        command = command.Replace("$FOAM_USER_APPBIN", "%FOAM_USER_APPBIN%");
        command = command.Replace("$FOAM_USER_LIBBIN", "%FOAM_USER_LIBBIN%");

        command = Regex.Replace(command, @"\bmpirun\b", "mpiexec");
        if (Regex.IsMatch(command, @"\bmpiexec\b"))
        {
            // The exact Open MPI flag run is dropped as one piece first; the patterns below then
            // remove any remaining --bind-to, --mca key/value pairs and oversubscribe or hwthread
            // flags that mpiexec would reject.
            command = command.Replace(" --oversubscribe --bind-to core:overload-allowed --mca rtc ^hwloc", "");
            command = Regex.Replace(command, @"\s--bind-to\s+\S+", "");
            command = Regex.Replace(command, @"\s--mca\s+\S+\s+\S+", "");
            command = Regex.Replace(command, @"\s--(?:oversubscribe|use-hwthread-cpus)\b", "");
        }
        // This rewrite runs on every command, not only MPI launches, so any " -np N" becomes " -n
        // N".
        command = Regex.Replace(command, @"\s-np\s+", " -n ");
        return command;
    }

    public string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands,
        string? scriptFileName = null)
    {
        // The MPI check runs before the script is written, so a missing mpiexec leaves no new
        // batch file in the case folder.
        RequireMpiFor(commands);
        string scriptPath = WriteRunScript(ctx, scriptFileName ?? "Run.bat", commands);
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            RedirectStandardOutput = false,
            CreateNoWindow = false,
            WorkingDirectory = ctx.CaseDir
        };
        psi.ArgumentList.Add("/C");
        psi.ArgumentList.Add(scriptPath);
        _executor.Start(psi);
        // Returns right after starting the console, without waiting; the result is only a summary
        // of the original, unnormalized commands.
        return string.Join(", ", commands);
    }

    public string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands, int timeoutMinutes = 120,
        string? scriptFileName = null)
    {
        RequireMpiFor(commands);
        string scriptPath = WriteRunScript(ctx, scriptFileName ?? "Run_headless.bat", commands);
        var psi = new ProcessStartInfo { FileName = "cmd.exe", WorkingDirectory = ctx.CaseDir };
        psi.ArgumentList.Add("/c");
        psi.ArgumentList.Add(scriptPath);
        return EngineExecution.ExecuteHeadless(_executor, psi, timeoutMinutes, $"Batch '{scriptPath}'");
    }
}
