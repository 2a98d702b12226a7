using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace GalsaNex;

/// <summary>
/// <see cref="IOpenFoamEngine"/> that runs OpenFOAM inside a Docker or Podman container.
/// </summary>
public sealed class ContainerEngine : IOpenFoamEngine
{
    private readonly ICommandExecutor _executor;
    /// <summary>
    /// The probe memo is static, shared by every engine instance, so one lock guards both reading
    /// and writing it.
    /// </summary>
    private static readonly object DaemonProbeLock = new object();
    public const int DaemonProbeTimeoutMs = 10_000;
    private static (long ticks, bool running, string reason)? _daemonProbe;

    /// <summary>File beside <c>run_docker.bat</c> that holds the bash command chain run inside the container.</summary>
    public const string WindowsContainerScriptName = "run_docker_cmd.sh";

    public ContainerEngine(ICommandExecutor executor = null)
    {
        _executor = executor ?? new ProcessCommandExecutor();
    }

    public string Name => "Containerized";

    public bool IsAvailable(out string reason)
    {
        if (!ContainerCli.IsInstalled())
        {
            reason = ContainerCli.NotFoundMessage;
            return false;
        }

        // A 15s cache window, so repeated availability checks don't respawn the daemon probe every time.
        if (!IsDaemonRunningCached(out string daemonReason, ttlSeconds: 15))
        {
            reason = daemonReason;
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// <see cref="IsDaemonRunning(out string, int)"/> memoized for
    /// <paramref name="ttlSeconds"/>. Failures are memoized too, so a daemon that is down is not
    /// re-probed on every call.
    /// </summary>
    public static bool IsDaemonRunningCached(out string reason, int ttlSeconds = 15)
    {
        lock (DaemonProbeLock)
        {
            // TickCount64 is monotonic, so a change to the wall clock cannot stretch or cut short
            // the cache window.
            if (_daemonProbe is { } memo && Environment.TickCount64 - memo.ticks < ttlSeconds * 1000L)
            {
                reason = memo.reason;
                return memo.running;
            }

            // The probe runs while the lock is held, so concurrent callers wait for a single probe
            // rather than each spawning their own.
            bool running = IsDaemonRunning(out reason, DaemonProbeTimeoutMs);
            _daemonProbe = (Environment.TickCount64, running, reason);
            return running;
        }
    }

    /// <summary>
    /// Runs the daemon probe with its own timeout and stores the result in the memo.
    /// </summary>
    public static bool WarmDaemonProbe(out string reason, int timeoutMs = 60_000)
    {
        // The probe runs outside the lock, so a slow warm-up does not block cached readers; its
        // result then replaces whatever memo is there.
        bool running = IsDaemonRunning(out reason, timeoutMs);
        lock (DaemonProbeLock)
        {
            _daemonProbe = (Environment.TickCount64, running, reason);
        }
        return running;
    }

    /// <summary>
    /// Quick daemon-liveness probe (<c>docker|podman info</c> against the resolved binary), bounded by a
    /// timeout so a daemon that accepts the connection but never answers counts as not running.
    /// </summary>
    public static bool IsDaemonRunning(out string reason)
    {
        return IsDaemonRunning(out reason, timeoutMs: 15000);
    }

    public static bool IsDaemonRunning(out string reason, int timeoutMs)
    {
        string cliPath = GetContainerCliPath();
        if (string.IsNullOrEmpty(cliPath))
        {
            reason = ContainerCli.NotFoundMessage;
            return false;
        }

        try
        {
            // ProcessCapture.Run, not the executor's WaitForExit(60_000): a hung Docker daemon
            // must surface as a deterministic preflight reason, not an unbounded block.
            var psi = new ProcessStartInfo
            {
                FileName = cliPath,
                Arguments = "info",
            };

            ProcessCaptureResult result =
                ProcessCapture.Run(psi, timeoutMs, CancellationToken.None);

            if (!result.Started)
            {
                reason = "Could not start the docker CLI.";
                return false;
            }

            if (result.TimedOut)
            {
                // Integer division: a 10,000 ms timeout reads as 10s, while 1,500 ms would read as
                // 1s.
                reason =
                    $"Docker daemon did not respond within {timeoutMs / 1000}s " +
                    "(is Docker Desktop still starting?).";
                return false;
            }

            if (result.ExitCode != 0)
            {
                reason = ContainerCli.DaemonDownMessage(cliPath);
                return false;
            }

            reason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            reason = $"Container daemon probe failed: {ex.Message}";
            return false;
        }
    }

    private static string CpusArg(EngineRunContext ctx)
    {
        // Ends with a space so it can sit directly before the next flag in a script; 0 or less
        // leaves out the CPU limit.
        return ctx.Cpus > 0 ? $"--cpus={ctx.Cpus} " : "";
    }

    public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx)
    {
        return new[]
        {
            "set -o pipefail",
            "cd " + ctx.ContainerCaseDir,
            "export PATH=" + ctx.Profile.ContainerMpiPath + ":$PATH",
            "source " + ctx.Profile.ContainerOpenFoamBashrc
        };
    }

    public static string GetContainerCliPath()
    {
        return ContainerCli.Resolve();
    }

    private static void WriteUnixScript(string path, string content)
    {
        // CRLF would leave a CR on each line, which bash reads as part of the command, so all line
        // endings become LF; the UTF-8 encoding is written without a BOM so the shebang stays the
        // first bytes.
        string normalized = content.Replace("\r\n", "\n").Replace("\r", "\n");
        File.WriteAllText(path, normalized, new UTF8Encoding(false));
    }

    public string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands)
    {
        string scriptPath = Path.Combine(ctx.CaseDir, fileName);
        string containerCommand = string.Join(" && ", commands);
        // The resolver returns null on a macOS host with no container runtime; fall back to Docker's usual path.
        string cliPath = GetContainerCliPath() ?? "/usr/local/bin/docker";
        string image = ctx.Profile.ContainerImageName;
        string mountPath = ctx.MountDir;
        // Single-quote-safe inner command: the chain is passed as one `-c` string, so escape single quotes
        // the long way via '"'"'.
        string innerCommand = $"export PATH={ctx.Profile.ContainerMpiPath}:$PATH && source {ctx.Profile.ContainerOpenFoamBashrc} && {containerCommand.Replace("'", "'\"'\"'")}";

        string script = $@"#!/bin/bash
# Auto-generated script for GalreDor Docker execution
# Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}

export PATH=""/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:/opt/podman/bin:$HOME/.docker/bin:$PATH""

echo ""GalreDor Container Runner""
echo ""Image: {image}""
echo ""Case: {mountPath}""
echo ""----------------------------------------""

{cliPath} run --rm -it --network=none {CpusArg(ctx)}--platform {ctx.Profile.ContainerPlatform} --entrypoint /bin/bash \
  -v ""{mountPath}:{ctx.ContainerMountPoint}"" \
  -w {ctx.ContainerMountPoint} {image} \
  -c '{innerCommand}'

echo """"
echo ""----------------------------------------""
echo ""Container execution complete.""
";

        WriteUnixScript(scriptPath, script);
        MakeExecutable(scriptPath);
        WriteMacCommandWrapper(scriptPath);

        return scriptPath;
    }

    /// <summary>
    /// Script for a macOS Terminal window that runs the command chain in a container. On success the window
    /// closes itself (matched by its own tty); on failure it stays open so the error remains readable.
    /// </summary>
    public static string BuildMacInteractiveScript(EngineRunContext ctx, string bashCmd, string dockerExe)
    {
        string mountPath = ctx.MountDir;
        string image = ctx.Profile.ContainerImageName;
        // Same quote splicing as WriteRunScript, because the chain is placed inside -c '...'.
        string escapedCmd = bashCmd.Replace("'", "'\"'\"'");
        return $@"#!/bin/bash
# Auto-generated script for GalreDor Docker execution
export PATH=""/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:/opt/podman/bin:$HOME/.docker/bin:$PATH""
# Capture this window's tty so it can close ITSELF on success — closing the generic
# ""front window"" races when several probing/run windows are open at once.
export EDDY_TTY=$(tty)

echo ""Starting container...""
echo ""Image: {image}""
echo ""Case: {mountPath}""
echo ""----------------------------------------""

{dockerExe} run --rm -it --network=none {CpusArg(ctx)}--platform {ctx.Profile.ContainerPlatform} --entrypoint /bin/bash \
  -v ""{mountPath}:{ctx.ContainerMountPoint}"" \
  -w {ctx.ContainerMountPoint} {image} \
  -c '{escapedCmd}'
STATUS=$?

echo """"
echo ""----------------------------------------""
if [ ""${{STATUS:-1}}"" = ""0"" ]; then
  echo ""Container execution complete. Closing window...""
  # Auto-close on success (the run already lingered briefly inside the container). Close THIS
  # window only, matched by its tty, so concurrent run/probe windows never close each other.
  # The osascript call is deliberately ONE physical line: the old form chained -e '...' args
  # with backslash line continuations, where a single stray character after any backslash
  # (trailing space, CR) broke the continuation, flipped bash's quoting state, and killed the
  # whole tail of the script with ""syntax error near unexpected token '('"". One line has no
  # continuations to break and keeps every quote pair on the same line.
  osascript -e 'tell application ""Terminal""' -e 'repeat with w in windows' -e 'repeat with t in tabs of w' -e 'if tty of t is (system attribute ""EDDY_TTY"") then close w saving no' -e 'end repeat' -e 'end repeat' -e 'end tell' >/dev/null 2>&1 &
else
  # The && chain stops at the first failed step, so the in-container linger is skipped.
  # Keep the window open instead of closing it, so the error above stays readable.
  printf '\033[38;5;196mRUN FAILED (exit %s) - window kept open so you can read the error above.\033[0m\n' ""${{STATUS:-unknown}}""
  echo ""Press Return to close this window.""
  read _
fi
";
    }

    /// <summary>
    /// The container command chain as a script file, so no shell between the launcher and bash can rewrite it.
    /// </summary>
    public static string BuildContainerScript(string bashCmd)
    {
        // Uses LF only, since the file is run by bash inside the container.
        return "#!/bin/bash\n# Auto-generated by GalreDor: the container command chain, run as a file so no\n# shell between here and bash can rewrite it.\n" + bashCmd + "\n";
    }

    public static string BuildWindowsInteractiveBatch(EngineRunContext ctx, string dockerExe, string image)
    {
        string mountPath = ctx.MountDir;
        // %% in this verbatim string becomes % in the batch file; only the script path reaches
        // cmd, never the chain itself.
        return $@"@echo off
REM Auto-generated script for GalreDor Docker execution.
REM The command chain is in {WindowsContainerScriptName} beside this file and runs inside the
REM container: cmd cuts a line at 8191 characters and rewrites %%...%% spans, so no bash text
REM may live in this file.
echo Starting container...
echo Image: {image}
echo Case: {mountPath}
echo ----------------------------------------

""{dockerExe}"" run --rm -it --network=none {CpusArg(ctx)}--platform {ctx.Profile.ContainerPlatform} --entrypoint /bin/bash -v ""{mountPath}:{ctx.ContainerMountPoint}"" -w {ctx.ContainerMountPoint} {image} {ctx.ContainerCaseDir}/{WindowsContainerScriptName}

echo.
echo ----------------------------------------
echo Container execution complete.
pause
";
    }

    /// <summary>
    /// Creates a script for interactive container execution and opens it in a visible terminal window:
    /// Terminal on macOS, Windows Terminal or cmd on Windows.
    /// </summary>
    public string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands, string scriptFileName = null)
    {
        if (scriptFileName != null)
        {
            // Writing the named script is optional, and is done in addition to the launcher files
            // written below.
            WriteRunScript(ctx, scriptFileName, commands);
        }
        string containerCommand = string.Join(" && ", commands);
        var sb = new StringBuilder();

        try
        {
            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Preparing interactive container command...");
            string dockerExe = GetContainerCliPath();
            if (string.IsNullOrEmpty(dockerExe))
            {
                sb.AppendLine("ERROR: " + ContainerCli.NotFoundMessage);
                return sb.ToString();
            }
            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Using container CLI: {dockerExe}");

            string image = ctx.Profile.ContainerImageName;

            // macOS: write a .sh and open it in a Terminal window.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string shPath = Path.Combine(ctx.CaseDir, "run_docker.sh");
                string shContent = BuildMacInteractiveScript(ctx, containerCommand, dockerExe);
                WriteUnixScript(shPath, shContent);
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Created script: {shPath}");

                MakeExecutable(shPath);
                WriteMacCommandWrapper(shPath);

                var openPsi = new ProcessStartInfo("/usr/bin/open") { CreateNoWindow = true };
                openPsi.ArgumentList.Add("-a");
                openPsi.ArgumentList.Add("Terminal");
                openPsi.ArgumentList.Add(shPath);
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Opening Terminal window...");
                _executor.StartAndWait(openPsi);
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Terminal window opened for container command.");
            }
            // Windows: the bash chain goes into its own file beside the .bat, which only starts the container.
            else
            {
                string batPath = Path.Combine(ctx.CaseDir, "run_docker.bat");

                // The chain file is written before the .bat that runs it; the .bat is ASCII
                // because cmd reads it in the console code page.
                WriteUnixScript(Path.Combine(ctx.CaseDir, WindowsContainerScriptName), BuildContainerScript(containerCommand));
                File.WriteAllText(batPath, BuildWindowsInteractiveBatch(ctx, dockerExe, image), Encoding.ASCII);
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Created script: {batPath} (chain in {WindowsContainerScriptName})");

                EngineExecution.LaunchInWindowsTerminalOrCmd(_executor, batPath, _ => { });
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Terminal window opened for container command.");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"Error launching interactive container run: {ex.Message}");
        }

        return sb.ToString();
    }

    public string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands, int timeoutMinutes = 120, string scriptFileName = null)
    {
        if (scriptFileName != null)
        {
            WriteRunScript(ctx, scriptFileName, commands);
        }
        string containerCommand = string.Join(" && ", commands);
        var sb = new StringBuilder();
        sb.AppendLine($"{DateTime.Now:HH:mm:ss} Preparing container command...");
        string cliPath = GetContainerCliPath();
        if (string.IsNullOrEmpty(cliPath))
        {
            // Headless runs throw rather than return an error message, so callers can tell failure
            // apart from output.
            throw new Exception(ContainerCli.NotFoundMessage);
        }
        sb.AppendLine($"{DateTime.Now:HH:mm:ss} Using container CLI: {cliPath}");
        sb.AppendLine($"{DateTime.Now:HH:mm:ss} Launching container CLI with command: {containerCommand}");

        var psi = new ProcessStartInfo
        {
            FileName = cliPath,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
        
        // Argv-separated on purpose (no quoting layer to break on a path with spaces). --network=none: the
        // container needs no network at all.
        psi.ArgumentList.Add("run");
        psi.ArgumentList.Add("--rm");
        psi.ArgumentList.Add("--network=none");
        if (ctx.Cpus > 0)
        {
            psi.ArgumentList.Add($"--cpus={ctx.Cpus}");
        }

        // Optional run-wide label from the environment, so every container of a run can be reaped later.
        string runLabel = ContainerCli.RunLabel();
        if (runLabel != null)
        {
            psi.ArgumentList.Add("--label");
            psi.ArgumentList.Add(runLabel);
        }

        // A per-container label, so this container can be killed if the command times out.
        string stepLabel = ContainerCli.NewStepLabel();
        psi.ArgumentList.Add("--label");
        psi.ArgumentList.Add(stepLabel);

        psi.ArgumentList.Add("--platform");
        psi.ArgumentList.Add(ctx.Profile.ContainerPlatform);
        psi.ArgumentList.Add("--entrypoint");
        psi.ArgumentList.Add("/bin/bash");
        psi.ArgumentList.Add("-v");
        psi.ArgumentList.Add(ctx.MountDir + ":" + ctx.ContainerMountPoint);
        psi.ArgumentList.Add("-w");
        psi.ArgumentList.Add(ctx.ContainerMountPoint);
        psi.ArgumentList.Add(ctx.Profile.ContainerImageName);
        psi.ArgumentList.Add("-c");
        // The whole && chain is a single argv element, so bash -c receives it without any host
        // shell quoting.
        psi.ArgumentList.Add(containerCommand);

        // The PATH change is applied to the child process so the CLI can find its helper binaries
        // on macOS.
        MacContainerPaths.PrependToProcessPath(psi);

        CommandResult execution;
        try
        {
            execution = EngineExecution.ExecuteWithTimeout(
                _executor, psi, timeoutMinutes, "Container command");
        }
        catch (TimeoutException)
        {
            // A timed-out CLI can leave its container running; kill it by its step label.
            ContainerCli.KillLabelled(stepLabel, cliPath, _executor);
            throw;
        }

        sb.Append(execution.StdOut);
        sb.Append(execution.StdErr);
        sb.AppendLine($"{DateTime.Now:HH:mm:ss} Container execution finished with exit code {execution.ExitCode}");

        if (execution.ExitCode != 0)
        {
            // A locally cached image pulled for another CPU architecture fails with this message.
            string suffix = (execution.StdOut + execution.StdErr).Contains("cannot overwrite digest")
                ? $"{Environment.NewLine}The locally cached copy of {ctx.Profile.ContainerImageName} was pulled " +
                  $"for a different CPU architecture. Remove it once and re-run: " +
                  $"{ContainerCli.CliName(cliPath)} image rm -f {ctx.Profile.ContainerImageName}"
                : string.Empty;
            throw new Exception(
                $"Container command failed with exit code {execution.ExitCode}.{suffix}{Environment.NewLine}{sb}");
        }

        return sb.ToString();
    }

    private static void WriteMacCommandWrapper(string shPath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        // Finder opens .command files in Terminal, so a sibling file is written only for .sh
        // scripts.
        if (!shPath.EndsWith(".sh", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            string dir = Path.GetDirectoryName(shPath) ?? ".";
            string shName = Path.GetFileName(shPath);
            string commandName = Path.GetFileNameWithoutExtension(shPath) + ".command";
            string commandPath = Path.Combine(dir, commandName);
            string wrapper = "#!/bin/bash\n" +
                "# Auto-generated double-click launcher for " + shName + " (Finder runs .command in Terminal).\n" +
                "cd \"$(dirname \"$0\")\" || exit 1\n" +
                "exec ./" + shName + "\n";
            WriteUnixScript(commandPath, wrapper);
            MakeExecutable(commandPath);
        }
        catch
        {
            // Wrapper is optional; the .sh file still carries the real logic.
        }
    }

    private static void MakeExecutable(string filePath)
    {
        // Windows has no execute bit, so the chmod step is skipped there.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        try
        {
            var psi = new ProcessStartInfo();
            psi.FileName = "/bin/chmod";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.ArgumentList.Add("+x");
            psi.ArgumentList.Add(filePath);
            using (var process = Process.Start(psi))
            {
                process?.WaitForExit();
            }
        }
        catch
        {
            // Ignore chmod errors on non-POSIX or restricted filesystems
        }
    }
}
