/*
 * Runs OpenFOAM command lists inside a Docker container and checks whether the Docker CLI and
 * daemon can be used. Availability checks share one static probe result, guarded by a lock, that
 * the cached check and the background warm-up both write. Interactive runs write a bash script on
 * macOS (opened in Terminal) or a batch file elsewhere (handed to a terminal launcher), while
 * headless runs start `docker run` directly through the command executor and return the captured
 * output. Command lists are always joined with `&&`, so the first failing step ends the
 * container's shell. Generated scripts are written with LF endings, made executable, and on macOS
 * get a double-clickable `.command` launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GalsaNex
{
    /// <summary>
    /// Implements the engine contract for Docker; instances keep only the executor, while
    /// daemon-probe state is static and so shared by every instance.
    /// </summary>
    public sealed class DockerEngine : IOpenFoamEngine
    {
        /// <summary>
        /// Starts the macOS `open` call and the headless `docker run`; the daemon probe and chmod
        /// bypass it and call Process.Start directly.
        /// </summary>
        private readonly ICommandExecutor _executor;

        /// <summary>Time the daemon probe gets to answer before it is declared unreachable.</summary>
        public const int DaemonProbeTimeoutMs = 10000;

        /// <summary>
        /// Serialises reads and writes of the cached probe result across threads and across all
        /// instances.
        /// </summary>
        private static readonly object DaemonProbeLock = new object();
        /// <summary>
        /// Last probe outcome; AtMs is an Environment.TickCount64 reading in milliseconds, and null
        /// means no probe has finished yet.
        /// </summary>
        private static (long AtMs, bool Running, string Reason)? _daemonProbe;

        /// <summary>
        /// A null executor falls back to a process-based one, so callers can pass a stub to keep
        /// real processes out of the run and headless paths.
        /// </summary>
        public DockerEngine(ICommandExecutor executor = null)
        {
            _executor = executor ?? new ProcessCommandExecutor();
        }

        public string Name => "Docker";

        /// <summary>
        /// Checks the CLI first, then the daemon through the 15-second cache; the reason is empty
        /// only when true is returned.
        /// </summary>
        public bool IsAvailable(out string reason)
        {
            if (string.IsNullOrEmpty(GetDockerPath()))
            {
                reason = "Docker not found. Please install Docker Desktop.";
                return false;
            }
            // A cached result up to 15 s old is reused here, so a daemon that has just started may
            // still be reported as down until the entry expires.
            if (!IsDaemonRunningCached(out string r, 15))
            {
                reason = r;
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Caches the daemon check result for a short TTL so repeated callers don't each start a
        /// `docker info` subprocess. The probe runs under the lock, so concurrent callers wait for
        /// a single probe.
        /// </summary>
        public static bool IsDaemonRunningCached(out string reason, int ttlSeconds = 15)
        {
            // The probe runs while the lock is held, so concurrent callers block for up to
            // DaemonProbeTimeoutMs and then read the fresh entry rather than each spawning `docker
            // info`.
            lock (DaemonProbeLock)
            {
                // Example with ttlSeconds 15: a probe stored at tick 100000 is reused at tick
                // 110000 (10000 < 15000) but re-run at tick 116000 (16000 is not below 15000).
                if (_daemonProbe is { } cached
                    && Environment.TickCount64 - cached.AtMs < ttlSeconds * 1000L)
                {
                    reason = cached.Reason;
                    return cached.Running;
                }

                // Uses the fixed 10 s budget, not the ttl, as the process timeout; failures are
                // cached too, so a down daemon is not re-probed for the TTL.
                bool running = IsDaemonRunning(out reason, DaemonProbeTimeoutMs);
                _daemonProbe = (Environment.TickCount64, running, reason);
                return running;
            }
        }

        /// <summary>
        /// Background warm-up with a longer timeout. A slow Docker Desktop wake-up can take longer
        /// than the normal probe budget; recording the final outcome lets later cached checks pick
        /// up readiness.
        /// </summary>
        public static bool WarmDaemonProbe(out string reason, int timeoutMs = 60000)
        {
            // The long probe runs outside the lock so cached checks are not stalled for up to a
            // minute; only the store of the outcome is locked.
            bool running = IsDaemonRunning(out reason, timeoutMs);
            lock (DaemonProbeLock)
            {
                // Overwrites whatever entry exists with this outcome and a fresh timestamp, so the
                // next cached check within the TTL sees it.
                _daemonProbe = (Environment.TickCount64, running, reason);
            }
            return running;
        }

        /// <summary>
        /// Convenience overload with a 15 s budget; it does not read or update the cache.
        /// </summary>
        public static bool IsDaemonRunning(out string reason) =>
            IsDaemonRunning(out reason, 15000);

        /// <summary>
        /// `docker info` with a hard timeout. A timed-out probe is reported as "not running" with
        /// a daemon-specific reason.
        /// </summary>
        public static bool IsDaemonRunning(out string reason, int timeoutMs)
        {
            // On platforms other than macOS the path is never empty, so this early return only
            // happens when no macOS candidate exists.
            string cli = GetDockerPath();
            if (string.IsNullOrEmpty(cli))
            {
                reason = "Docker not found. Please install Docker Desktop.";
                return false;
            }

            try
            {
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = cli,
                    // ServerVersion forces a round trip to the daemon (the client version alone
                    // doesn't touch the socket) and the template keeps the output to one token.
                    Arguments = "info --format {{.ServerVersion}}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (p == null)
                {
                    reason = "Could not start the docker CLI.";
                    return false;
                }

                // WaitForExit returns false once timeoutMs passes without exit; the whole process
                // tree is then killed so a hung CLI does not linger.
                if (!p.WaitForExit(timeoutMs))
                {
                    // Kill can throw if the process exits between the wait and the kill; that case
                    // is ignored because the probe is already reported as failed.
                    try { p.Kill(entireProcessTree: true); } catch { }
                    // Integer division rounds the seconds down: 10000 ms prints "10s", 1500 ms
                    // prints "1s".
                    reason = $"Docker daemon did not respond within {timeoutMs / 1000}s " +
                             "(is Docker Desktop still starting?).";
                    return false;
                }

                // A CLI that runs but cannot reach the daemon exits non-zero; stdout and stderr
                // are redirected but never read, so only the exit code decides.
                if (p.ExitCode != 0)
                {
                    reason = "Docker daemon is not running. Start Docker Desktop.";
                    return false;
                }

                reason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // Covers a Process.Start failure such as a candidate path that cannot be executed.
                reason = "Docker daemon probe failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>Leading `--cpus=N ` segment, or empty when the cap is off.</summary>
        private static string CpusArg(EngineRunContext ctx) =>
            ctx.Cpus > 0 ? $"--cpus={ctx.Cpus} " : "";

        /// <summary>
        /// Setup lines for a bash session in the container; pipefail makes a pipeline fail when any
        /// stage fails, so a piped solver error is not hidden by the exit status of the last stage.
        /// </summary>
        public IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx) => new[]
        {
            "set -o pipefail",
            "cd " + ctx.ContainerCaseDir,
            "export PATH=" + ctx.Profile.DockerMpiPath + ":$PATH",
            "source " + ctx.Profile.DockerOpenFoamBashrc,
        };

        /// <summary>
        /// Locates the Docker CLI. On macOS the known install locations are checked for actual
        /// existence and null is returned when none is present. On Windows the Docker Desktop
        /// install paths are tried, falling back to the bare <c>docker.exe</c>.
        /// </summary>
        public static string GetDockerPath()
        {
            // macOS returns only a candidate file that exists, trying the directories in
            // MacDockerPaths order so /usr/local/bin wins over the others.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                foreach (var candidate in MacDockerPaths.CliCandidates)
                    if (File.Exists(candidate))
                        return candidate;
                return null;
            }

            // Every platform other than macOS takes this branch, including ones where ProgramFiles
            // may resolve to an empty string.
            string programFiles = Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles);

            var candidates = new[]
            {
                Path.Combine(programFiles, "Docker", "Docker", "resources", "bin", "docker.exe"),
                Path.Combine(programFiles, "Docker", "Docker", "resources", "docker.exe"),
                "docker.exe",   // bare CLI — last resort
            };

            // The bare name is accepted without an existence check and is resolved through PATH
            // when started, so this branch never returns null.
            foreach (var candidate in candidates)
                if (candidate == "docker.exe" || File.Exists(candidate))
                    return candidate;

            return "docker.exe";
        }

        // bash scripts need LF line endings and no UTF-8 BOM.
        private static void WriteUnixScript(string path, string content)
        {
            // CRLF is replaced before lone CR, so "a\r\nb" becomes "a\nb" and not "a\n\nb".
            string unix = content.Replace("\r\n", "\n").Replace("\r", "\n");
            File.WriteAllText(path, unix, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        /// <summary>
        /// Writes a rerunnable script into the case directory and returns its path; the order
        /// write, chmod, wrapper matters because the wrapper execs the script and needs its
        /// executable bit.
        /// </summary>
        public string WriteRunScript(EngineRunContext ctx, string fileName,
                                     IReadOnlyList<string> commands)
        {
            string scriptPath    = Path.Combine(ctx.CaseDir, fileName);
            // Joining with `&&` makes the container shell stop at the first failing command, so
            // later steps never run on a broken case.
            string commandString = string.Join(" && ", commands);

            // Only macOS can yield null here; the fallback path is written into the script even if
            // no such file exists.
            string dockerExe = GetDockerPath() ?? "/usr/local/bin/docker";

            string imageName      = ctx.Profile.DockerImageName;
            string mountDir       = ctx.MountDir;

            // Each single quote becomes '"'"', which closes the single-quoted -c argument, adds a
            // double-quoted quote and reopens it, so `echo 'a'` survives inside '...'.
            string bashCmd = commandString.Replace("'", "'\"'\"'");
            // PATH and the OpenFOAM bashrc are set inside the container before the user commands,
            // because the entrypoint is overridden to plain bash.
            string fullCommand =
                $"export PATH={ctx.Profile.DockerMpiPath}:$PATH && " +
                $"source {ctx.Profile.DockerOpenFoamBashrc} && " +
                bashCmd;

            // The script exports the macOS CLI directories first, so `docker` resolves even when
            // launched from Finder; `-it` needs a terminal, so the script is meant to be run from
            // one.
            string scriptContent =
                $"#!/bin/bash\n" +
                $"# Auto-generated script for GalreDor Docker execution\n" +
                $"# Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n" +
                $"{MacDockerPaths.ShellPathExport}\n\n" +
                $"echo \"GalreDor Docker Runner\"\n" +
                $"echo \"Image: {imageName}\"\n" +
                $"echo \"Case: {mountDir}\"\n" +
                $"echo \"----------------------------------------\"\n\n" +
                $"{dockerExe} run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash \\\n" +
                $"  -v \"{mountDir}:{ctx.ContainerMountPoint}\" \\\n" +
                $"  -w {ctx.ContainerMountPoint} {imageName} \\\n" +
                $"  -c '{fullCommand}'\n\n" +
                $"echo \"\"\n" +
                $"echo \"----------------------------------------\"\n" +
                $"echo \"Docker execution complete.\"\n";

            WriteUnixScript(scriptPath, scriptContent);
            MakeExecutable(scriptPath);
            WriteMacCommandWrapper(scriptPath);
            return scriptPath;
        }

        /// <summary>
        /// Builds the Terminal-run macOS script; bashCmd is quoted here, so callers pass it
        /// unescaped.
        /// </summary>
        public static string BuildMacInteractiveScript(EngineRunContext ctx, string bashCmd, string dockerExe)
        {
            string mountDir = ctx.MountDir;
            string imageName = ctx.Profile.DockerImageName;
            // STATUS captures the exit code of `docker run`, which with this entrypoint is the
            // exit code of the in-container bash; an unset value is treated as 1 (failure).
            return
                $"#!/bin/bash\n" +
                $"# Auto-generated script for GalreDor Docker execution\n" +
                $"{MacDockerPaths.ShellPathExport}\n" +
                $"# Capture this window's tty so it can close ITSELF on success — closing the generic\n" +
                $"# \"front window\" races when several probing/run windows are open at once.\n" +
                $"export EDDY_TTY=$(tty)\n\n" +
                $"echo \"Starting Docker container...\"\n" +
                $"echo \"Image: {imageName}\"\n" +
                $"echo \"Case: {mountDir}\"\n" +
                $"echo \"----------------------------------------\"\n\n" +
                $"{dockerExe} run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} --entrypoint /bin/bash \\\n" +
                $"  -v \"{mountDir}:{ctx.ContainerMountPoint}\" \\\n" +
                $"  -w {ctx.ContainerMountPoint} {imageName} \\\n" +
                $"  -c '{bashCmd.Replace("'", "'\"'\"'")}'\n" +
                $"STATUS=$?\n\n" +
                $"echo \"\"\n" +
                $"echo \"----------------------------------------\"\n" +
                $"if [ \"${{STATUS:-1}}\" = \"0\" ]; then\n" +
                $"  echo \"Docker execution complete. Closing window...\"\n" +
                $"  # Auto-close on success (the run already lingered briefly inside the container). Close THIS\n" +
                $"  # window only, matched by its tty, so concurrent run/probe windows never close each other.\n" +
                $"  # The osascript call is deliberately ONE physical line: the old form chained -e '...' args\n" +
                $"  # with backslash line continuations, where a single stray character after any backslash\n" +
                $"  # (trailing space, CR) broke the continuation, flipped bash's quoting state, and killed the\n" +
                $"  # whole tail of the script with \"syntax error near unexpected token '('\". One line has no\n" +
                $"  # continuations to break and keeps every quote pair on the same line.\n" +
                $"  osascript -e 'tell application \"Terminal\"' -e 'repeat with w in windows' -e 'repeat with t in tabs of w' -e 'if tty of t is (system attribute \"EDDY_TTY\") then close w saving no' -e 'end repeat' -e 'end repeat' -e 'end tell' >/dev/null 2>&1 &\n" +
                $"else\n" +
                $"  # The && chain stops at the first failed step, so the in-container linger is skipped.\n" +
                $"  # Keep the window open instead of closing it, so the error above stays readable.\n" +
                $"  printf '\\033[38;5;196mRUN FAILED (exit %s) - window kept open so you can read the error above.\\033[0m\\n' \"${{STATUS:-unknown}}\"\n" +
                $"  echo \"Press Return to close this window.\"\n" +
                $"  read _\n" +
                $"fi\n";
        }

        /// <summary>
        /// Launches a visible terminal and returns a timestamped log; failures are appended to the
        /// log rather than thrown, unlike the headless path.
        /// </summary>
        public string RunInteractive(EngineRunContext ctx, IReadOnlyList<string> commands,
                                     string scriptFileName = null)
        {
            // The optional named script is written alongside the run_docker script, so the case
            // directory can hold both.
            if (scriptFileName != null)
                WriteRunScript(ctx, scriptFileName, commands);

            string bashCmd = string.Join(" && ", commands);

            var sb = new StringBuilder();
            try
            {
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Preparing interactive Docker command...");
                string dockerExe = GetDockerPath();
                if (string.IsNullOrEmpty(dockerExe))
                {
                    sb.AppendLine("ERROR: Docker not found. Please install Docker Desktop.");
                    return sb.ToString();
                }
                sb.AppendLine($"{DateTime.Now:HH:mm:ss} Using Docker: {dockerExe}");

                string mountDir  = ctx.MountDir;
                string imageName = ctx.Profile.DockerImageName;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // run_docker.sh is overwritten on each interactive run, and
                    // WriteMacCommandWrapper derives run_docker.command from it.
                    string scriptPath = Path.Combine(ctx.CaseDir, "run_docker.sh");
                    string scriptContent = BuildMacInteractiveScript(ctx, bashCmd, dockerExe);

                    WriteUnixScript(scriptPath, scriptContent);
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Created script: {scriptPath}");
                    MakeExecutable(scriptPath);
                    WriteMacCommandWrapper(scriptPath);

                    // Absolute path to `open`, so it doesn't depend on $PATH resolution.
                    var psi = new ProcessStartInfo("/usr/bin/open") { CreateNoWindow = true };
                    psi.ArgumentList.Add("-a");
                    psi.ArgumentList.Add("Terminal");
                    psi.ArgumentList.Add(scriptPath);

                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Opening Terminal window...");
                    // `open` returns once Terminal has been asked to run the script, so this waits
                    // only for the launch, not for the container.
                    _executor.StartAndWait(psi);
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Terminal window opened for Docker command.");
                }
                else
                {
                    string scriptPath = Path.Combine(ctx.CaseDir, "run_docker.bat");
                    // Double quotes are backslash-escaped so the command survives inside the -c
                    // "..." argument of the batch line; other characters are passed through as is.
                    string cmdSafe = bashCmd.Replace("\"", "\\\"");

                    string scriptContent =
                        $"@echo off\n" +
                        $"REM Auto-generated script for GalreDor Docker execution\n" +
                        $"echo Starting Docker container...\n" +
                        $"echo Image: {imageName}\n" +
                        $"echo Case: {mountDir}\n" +
                        $"echo ----------------------------------------\n\n" +
                        $"\"{dockerExe}\" run --rm -it {CpusArg(ctx)}--platform {ctx.Profile.DockerPlatform} " +
                        $"--entrypoint /bin/bash -v \"{mountDir}:{ctx.ContainerMountPoint}\" -w {ctx.ContainerMountPoint} {imageName} " +
                        $"-c \"{cmdSafe}\"\n\n" +
                        $"echo.\necho ----------------------------------------\necho Docker execution complete.\npause\n";

                    // Written as ASCII, so characters outside ASCII in paths or commands are
                    // replaced by the encoder rather than kept.
                    File.WriteAllText(scriptPath, scriptContent, Encoding.ASCII);
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Created script: {scriptPath}");

                    // The empty callback discards any output from the launcher.
                    EngineExecution.LaunchInWindowsTerminalOrCmd(_executor, scriptPath, _ => { });
                    sb.AppendLine($"{DateTime.Now:HH:mm:ss} Terminal window opened for Docker command.");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error launching interactive Docker: {ex.Message}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs the container without a terminal and blocks until it ends or timeoutMinutes passes;
        /// returns the combined log, or throws with the full log on failure.
        /// </summary>
        public string RunHeadless(EngineRunContext ctx, IReadOnlyList<string> commands,
                                  int timeoutMinutes = 120, string scriptFileName = null)
        {
            if (scriptFileName != null)
                WriteRunScript(ctx, scriptFileName, commands);

            string bashCmds = string.Join(" && ", commands);

            var sb = new StringBuilder();
            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Preparing Docker command...");

            string dockerExe = GetDockerPath();
            // Only reachable on macOS, since other platforms always get at least the bare
            // docker.exe.
            if (string.IsNullOrEmpty(dockerExe))
                throw new Exception("Docker not found. Please install Docker Desktop.");

            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Using Docker: {dockerExe}");

            // No `-it` is passed because there is no terminal attached to forward.
            var psi = new ProcessStartInfo
            {
                FileName  = dockerExe,
                // Neutral working directory; the case is reached through the volume mount.
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Launching Docker with command: {bashCmds}");

            // ArgumentList passes each entry as one argument without shell parsing, so bashCmds
            // needs none of the quote escaping the script paths use.
            psi.ArgumentList.Add("run");
            psi.ArgumentList.Add("--rm");
            if (ctx.Cpus > 0) psi.ArgumentList.Add($"--cpus={ctx.Cpus}");
            psi.ArgumentList.Add("--platform");
            psi.ArgumentList.Add(ctx.Profile.DockerPlatform);
            psi.ArgumentList.Add("--entrypoint");
            psi.ArgumentList.Add("/bin/bash");
            psi.ArgumentList.Add("-v");
            // The host case directory is mounted at the container mount point and made the working
            // directory via -w.
            psi.ArgumentList.Add(ctx.MountDir + ":" + ctx.ContainerMountPoint);
            psi.ArgumentList.Add("-w");
            psi.ArgumentList.Add(ctx.ContainerMountPoint);
            psi.ArgumentList.Add(ctx.Profile.DockerImageName);
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(bashCmds);

            // Matters when the app is started without the login-shell PATH, where "docker"'s
            // install directories aren't on PATH.
            MacDockerPaths.PrependToProcessPath(psi);

            var result = EngineExecution.ExecuteWithTimeout(
                _executor, psi, timeoutMinutes, "Docker command");

            // Stdout is appended before stderr, so their original interleaving is not preserved in
            // the log.
            sb.Append(result.StdOut);
            sb.Append(result.StdErr);

            sb.AppendLine($"{DateTime.Now:HH:mm:ss} Docker execution finished with exit code {result.ExitCode}");

            // A non-zero exit throws with the whole log attached, so callers see the captured
            // output in the exception message.
            if (result.ExitCode != 0)
            {
                // A locally cached image pulled for another platform can't be overwritten;
                // the fix is a one-off `docker image rm`.
                string osMismatch =
                    (result.StdOut + result.StdErr).Contains("cannot overwrite digest")
                        ? $"{Environment.NewLine}The locally cached copy of {ctx.Profile.DockerImageName} was pulled " +
                          $"for a different CPU architecture. Remove it once and re-run: " +
                          $"docker image rm -f {ctx.Profile.DockerImageName}"
                        : string.Empty;
                throw new Exception($"Docker command failed with exit code {result.ExitCode}.{osMismatch}{Environment.NewLine}{sb}");
            }

            return sb.ToString();
        }

        // A .sh file is already executable on macOS, but Finder still shows a Terminal/text icon and
        // makes people worried it is unsafe. A `.command` wrapper is the native Finder convention:
        // double-clicking it runs in Terminal with the engine's normal cd + exec.
        private static void WriteMacCommandWrapper(string shPath)
        {
            // Does nothing off macOS or for paths not ending in .sh, so Windows .bat scripts never
            // get a launcher.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
            if (!shPath.EndsWith(".sh", StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                string dir = Path.GetDirectoryName(shPath) ?? ".";
                string name = Path.GetFileName(shPath);
                string stem = Path.GetFileNameWithoutExtension(shPath);
                // Example: /case/run_docker.sh gets /case/run_docker.command written beside it.
                string commandPath = Path.Combine(dir, stem + ".command");

                string content =
                    "#!/bin/bash\n" +
                    "# Auto-generated double-click launcher for " + name + " (Finder runs .command in Terminal).\n" +
                    "cd \"$(dirname \"$0\")\" || exit 1\n" +
                    "exec ./" + name + "\n";

                WriteUnixScript(commandPath, content);
                MakeExecutable(commandPath);
            }
            catch
            {
                // Best-effort UX only; the .sh script itself is the source of truth.
            }
        }

        /// <summary>
        /// Sets the executable bit so the generated scripts and launchers can run directly; skipped
        /// on Windows, where there is no such bit.
        /// </summary>
        private static void MakeExecutable(string filePath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;

            try
            {
                var chmod = new ProcessStartInfo();
                chmod.FileName = "/bin/chmod";   // absolute — macOS tools inherit a bare PATH
                chmod.UseShellExecute = false;
                chmod.CreateNoWindow = true;
                chmod.ArgumentList.Add("+x");
                chmod.ArgumentList.Add(filePath);
                using var process = Process.Start(chmod);
                // Waits without a timeout so the bit is set before a following step, such as
                // opening the script, tries to execute it.
                process?.WaitForExit();
            }
            catch
            {
                // Best-effort: if chmod fails, script may not be runnable.
            }
        }
    }

    /// <summary>
    /// Locations of the Docker CLI on macOS for anyone who launches via
    /// Finder/Dock and doesn't inherit the login-shell PATH (Intel Docker Desktop symlinks to
    /// /usr/local/bin, Apple-Silicon Docker Desktop to /opt/homebrew/bin, some installs non-symlinked under
    /// Docker.app).
    /// </summary>
    public static class MacDockerPaths
    {
        private const string SystemBinDirs =
            "/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin";

        /// <summary>
        /// Same list, in shell syntax, for the scripts the engine writes, so the generated .sh
        /// finds the Docker CLI regardless of how it was launched.
        /// </summary>
        public const string ShellPathExport =
            "export PATH=\"/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:$HOME/.docker/bin:$PATH\"";

        /// <summary>
        /// Order sets lookup priority for CliCandidates and the order of PATH prepending; a new
        /// array is built on each access.
        /// </summary>
        public static string[] BinDirs => new[]
        {
            "/usr/local/bin",
            "/opt/homebrew/bin",
            "/Applications/Docker.app/Contents/Resources/bin",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker/bin"),
        };

        /// <summary>
        /// Example: "/opt/homebrew/bin" yields "/opt/homebrew/bin/docker".
        /// </summary>
        public static IEnumerable<string> CliCandidates =>
            BinDirs.Select(dir => Path.Combine(dir, "docker"));

        /// <summary>
        /// Only macOS is changed; elsewhere the child process inherits PATH untouched.
        /// </summary>
        public static void PrependToProcessPath(ProcessStartInfo psi)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
            // Reads this process's PATH, falling back to "/usr/bin:/bin" when it is unset.
            string path = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin";
            // Example: an inherited PATH "/usr/bin:/bin" becomes
            // "/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:<home>/.docker/bin:/usr/bin:/bin".
            psi.Environment["PATH"] = string.Join(":", BinDirs) + ":" + path;
        }
    }
}
