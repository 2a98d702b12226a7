using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GalsaNex;
using GalsaNex.Node;

namespace Radiance;

/// <summary>
/// The native Radiance DDS engine. Converts the EPW to a weather block, builds the
/// gendaymtx → rflux/rcontrib → dctimestep chain against the <see cref="ToolPaths"/>
/// Radiance dirs, writes a bash driver with RAYPATH/PATH exports, executes it through
/// GalsaNex (bash on every OS — Git Bash on Windows), and returns the output.
/// </summary>
public sealed class RadianceEngine
{
    /// <summary>
    /// Sensor chunks used by the LAST <see cref="RunDdsNative"/> call.
    /// </summary>
    public int LastChunkCount { get; private set; } = 1;

    /// <summary>
    /// Runs the driver script; a test double can be injected through the constructor.
    /// </summary>
    private readonly ICommandExecutor _executor;

    public RadianceEngine(ICommandExecutor? executor = null) =>
        _executor = executor ?? new ProcessCommandExecutor();

    public string Name => "Radiance (native)";

    public bool IsAvailable(out string reason)
    {
        // Any failure from the Radiance check is reported as the unavailability reason instead of
        // being thrown.
        try
        {
            ToolPaths.CheckRadiance();
            return FindBashPath(out reason) is not null;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Git Bash is the supported Windows path for the Radiance pipe chain
    /// (<see cref="WriteScript"/> emits Unix exports with ':'-joined paths) — the
    /// WSL bash.exe is deliberately avoided. Searched in the standard
    /// Git-for-Windows and scoop locations; PATH is NOT consulted, so a WSL bash on
    /// PATH cannot win.
    /// </summary>
    internal static string? FindBashPath(out string reason)
    {
        // On non-Windows hosts /bin/bash is assumed without checking that it exists.
        if (!IsWindows)
        {
            reason = "";
            return "/bin/bash";
        }

        // Honours a relocated scoop root; otherwise the default scoop folder under the user
        // profile is used.
        string scoop = Environment.GetEnvironmentVariable("SCOOP")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop");
        string?[] candidates =
        {
            CombineOrNull(Environment.GetEnvironmentVariable("ProgramFiles"), "Git", "bin", "bash.exe"),
            CombineOrNull(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Git", "bin", "bash.exe"),
            Path.Combine(scoop, "apps", "git", "current", "bin", "bash.exe"),
        };
        // First match in this order wins, so the Program Files install takes precedence over
        // per-user and scoop installs.
        foreach (string? candidate in candidates)
        {
            if (candidate is not null && File.Exists(candidate))
            {
                reason = "";
                return candidate;
            }
        }
        reason = "Git Bash not found (it drives the Radiance pipe chain on Windows). " +
                 "Install Git for Windows or use the containerized engine.";
        return null;
    }

    /// <summary>
    /// Returns null for an unset variable so the candidate is skipped rather than resolved against
    /// a relative root.
    /// </summary>
    private static string? CombineOrNull(string? root, params string[] parts) =>
        string.IsNullOrEmpty(root) ? null : Path.Combine(root, Path.Combine(parts));

    /// <summary>
    /// Stages .rad assets into <c>&lt;caseDir&gt;/Rad</c>, converts the EPW to a
    /// weather block, runs the DDS command set via bash, and returns the raw
    /// stdout + stderr for <see cref="Flux.RunDds"/>. Timeout is in minutes.
    /// </summary>
    public string RunDdsNative(string caseDir, string epwPath, int sensorCount,
        int procCount = 0, int timeoutMinutes = 30, MrtQualityParameters? quality = null,
        System.Threading.CancellationToken ct = default, Action<string>? onOutput = null,
        int chunkCountOverride = 0, int canopyVariants = 0)
    {
        ToolPaths.CheckRadiance();
        if (!File.Exists(epwPath))
            throw new FileNotFoundException("EPW not found: " + epwPath);

        string rad = Path.Combine(caseDir, "Rad");
        string output = Path.Combine(rad, "output");
        Directory.CreateDirectory(output);

        // Both sky-glow files are rewritten on every run, so stale copies in the case dir are
        // replaced.
        RadianceAssets.WriteSkyGlow(Path.Combine(rad, "skyglowr1.rad"), "r1");
        RadianceAssets.WriteSkyGlow(Path.Combine(rad, "skyglowr4.rad"), "r4");
        string reinsrcCal = RadianceAssets.EnsureReinhartSourceCal(ToolPaths.RadianceLibDir, output);
        string reinhartCal = Path.Combine(ToolPaths.RadianceLibDir, "reinhart.cal");
        if (!File.Exists(reinhartCal))
            // rcontrib fails opaquely mid-chain on a missing cal set.
            throw new FileNotFoundException(
                "reinhart.cal is missing from the Radiance lib directory — the " +
                "install is incomplete and rcontrib would fail mid-chain with an " +
                "opaque error: " + reinhartCal, reinhartCal);

        // A missing/misnamed required input fails the run HERE — not downstream as a
        // truncated pipeline or an empty result.
        RadianceDdsPreflight.CheckRequiredInputs(rad, canopyVariants);

        string weaName = Path.GetFileNameWithoutExtension(epwPath);
        // Leaves one core free, but never drops below one process.
        if (procCount <= 0)
            procCount = Math.Max(1, MachineCores.Available() - 1);

        // Sky-matrix reuse (spec SS11): for the same EPW bytes the matrices are
        // reused, so the weather conversion and the gendaymtx runs are skipped. Any
        // miss recomputes and restamps.
        string? skyStamp = RadianceSkyCache.Stamp(epwPath);
        // A null stamp, from an unreadable EPW, always forces recomputation.
        bool reuseSkyMatrices = RadianceSkyCache.CanReuse(caseDir, weaName, skyStamp);
        if (!reuseSkyMatrices)
        {
            // Local EPW to WEA conversion; the chain then runs with convertEpw off.
            EpwWeaConverter.Convert(epwPath, Path.Combine(output, weaName + ".wea"));
        }

        int chunkCount = chunkCountOverride > 0
            ? chunkCountOverride
            : RadianceSensorChunks.Plan(sensorCount, procCount);
        // Split may return fewer ranges than requested when there are few sensors; the actual
        // count is taken from it.
        var ranges = RadianceSensorChunks.Split(
            caseDir, Path.Combine(rad, "sensors.pts"), chunkCount);
        chunkCount = ranges.Length;
        var chunkSensorCounts =
            Array.ConvertAll(ranges, r => r.Count);
        // Paths go to bash with forward slashes.
        var commands = RadianceDdsSteps.Build(
            Fs(epwPath), weaName, sensorCount, procCount,
            Fs(reinsrcCal), Fs(reinhartCal), convertEpw: false, quality, reuseSkyMatrices,
            chunkCount, chunkSensorCounts, canopyVariants);
        // Set before the run, so it reflects this call even when the run throws.
        LastChunkCount = chunkCount;
        string script = WriteScript(caseDir, commands);

        string? bash = FindBashPath(out string bashReason)
            ?? throw new InvalidOperationException(bashReason);
        var psi = new ProcessStartInfo(bash);
        psi.ArgumentList.Add(Fs(script));
        var result = _executor.Execute(psi, timeoutMinutes, ct, onOutput);
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                $"Radiance DDS failed (exit {result.ExitCode}).\n{result.StdErr}\n{result.StdOut}");
        // The stamp is written only after a successful exit, so a failed or cancelled run never
        // marks its matrices reusable.
        if (!reuseSkyMatrices)
            RadianceSkyCache.Write(caseDir, weaName, skyStamp);
        return result.StdOut + result.StdErr;
    }

    /// <summary>
    /// RAYPATH/PATH exports for the driver script: the current directory first,
    /// then the Radiance lib and bin dirs, then the inherited value.
    /// </summary>
    public static IReadOnlyList<string> EnvPreamble()
    {
        string lib = ToolPaths.RadianceLibDir;
        string bin = ToolPaths.RadianceBinDir;
        if (!IsWindows)
        {
            // RAYPATH's `.` in the FIRST position lets relative includes resolve
            // from the case dir the script changes into.
            return new[]
            {
                $"export RAYPATH=\".:{lib}:{bin}:$RAYPATH\"",
                $"export PATH=\".:{lib}:{bin}:$PATH\"",
            };
        }
        return new[]
        {
            // Windows Radiance reads RAYPATH as a ';'-separated list.
            $"export RAYPATH=\".;{Fs(lib)};{Fs(bin)};$RAYPATH\"",
            // Bash itself needs POSIX-style drive paths on PATH.
            $"export PATH=\".:{Posix(lib)}:{Posix(bin)}:$PATH\"",
        };
    }

    private static string Fs(string path) => path.Replace('\\', '/');

    private static string Posix(string path)
    {
        string p = Fs(path);
        // Turns a drive path into the Git Bash form, e.g. C:/Radiance/bin becomes /c/Radiance/bin.
        return p.Length >= 2 && p[1] == ':'
            ? "/" + char.ToLowerInvariant(p[0]) + p[2..]
            : p;
    }

    /// <summary>Lib-dir Reinhart cal file (spec §2.2).</summary>
    public static string ReinhartCal => Fs(Path.Combine(ToolPaths.RadianceLibDir, "reinhart.cal"));

    /// <summary>
    /// Runs an arbitrary Radiance command chain through the SAME preamble and
    /// script path as the DDS chain.
    /// </summary>
    public string RunScript(string caseDir, string name, IReadOnlyList<string> commands,
        int timeoutMinutes, System.Threading.CancellationToken ct = default,
        Action<string>? onOutput = null)
    {
        ToolPaths.CheckRadiance();
        string? bash = FindBashPath(out string bashReason)
            ?? throw new InvalidOperationException(bashReason);
        string script = WriteScript(caseDir, commands, name + ".sh");
        var psi = new ProcessStartInfo(bash);
        psi.ArgumentList.Add(Fs(script));
        var result = _executor.Execute(psi, timeoutMinutes, ct, onOutput);
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                $"Radiance script {name} failed (exit {result.ExitCode}).\n{result.StdErr}\n{result.StdOut}");
        return result.StdOut + result.StdErr;
    }

    // Writes the driver script (shebang, strict mode, exports, cd into the case dir,
    // commands) and returns its path.
    private string WriteScript(string caseDir, IReadOnlyList<string> commands,
        string fileName = "run_radiance_dds.sh")
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("#!/bin/bash\n");
        // With strict mode, the first failing command or pipe stage ends the script with a
        // non-zero exit, which the caller raises as an error.
        sb.Append("set -e\n");
        sb.Append("set -o pipefail\n");
        foreach (string line in EnvPreamble())
            sb.Append(line).Append('\n');
        // The commands use paths relative to the case dir, so this cd must come before them.
        sb.Append($"cd \"{Fs(caseDir)}\"\n");
        foreach (string cmd in commands)
            sb.Append(cmd).Append('\n');
        string path = Path.Combine(caseDir, fileName);
        File.WriteAllText(path, sb.ToString());
        // The script is passed to bash as an argument, so the execute bits matter only for running
        // it directly.
        if (!IsWindows)
            File.SetUnixFileMode(path, File.GetUnixFileMode(path)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        return path;
    }

    private static readonly bool IsWindows =
        System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);
}
