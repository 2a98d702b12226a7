using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalsaNex;

/// <summary>
/// Exit code and captured output of one command run. Return type of
/// <see cref="ICommandExecutor.Execute"/>.
/// </summary>
public readonly struct CommandResult
{
    public CommandResult(int exitCode, string stdout, string stderr)
    {
        ExitCode = exitCode;
        StdOut = stdout;
        StdErr = stderr;
    }

    public int ExitCode { get; }

    public string StdOut { get; }

    public string StdErr { get; }
}

/// <summary>
/// Container-runtime discovery — Docker or Podman, whichever is installed.
/// </summary>
public static class ContainerCli
{
    /// <summary>
    /// Developer/CI escape hatch: point at a specific container binary by absolute path or by name.
    /// </summary>
    public const string OverrideVariable = "GALREDOR_CONTAINER_CLI";

    /// <summary>The download the UI links to when no container runtime is installed.</summary>
    public const string PodmanDownloadUrl = "https://podman-desktop.io/downloads";

    /// <summary>
    /// The problem statement shown when no container runtime is found.
    /// </summary>
    public const string NotFoundMessage =
        "No container engine found. Install Podman (" + PodmanDownloadUrl + ") or Docker Desktop, start " +
        "it, then re-check.";

    /// <summary>
    /// Environment variable holding a per-run container label (<c>name=value</c>), so the containers of a run
    /// can be found and killed even when no process handle to them is held any more.
    /// <para>Only ever read from this environment variable, never from request input.</para>
    /// </summary>
    public const string LabelVariable = "GALREDOR_CONTAINER_LABEL";

    /// <summary>The label NAME of the per-container step label.</summary>
    public const string StepLabelKey = "e3d.step";

    /// <summary>
    /// The reaping label for this request, or <c>null</c> if none was passed or it is malformed — a
    /// malformed one degrades to the old unlabelled behaviour rather than failing every container run over an
    /// environment variable.
    /// </summary>
    public static string RunLabel()
    {
        string raw = Environment.GetEnvironmentVariable(LabelVariable);
        return IsSafeLabel(raw) ? raw : null;
    }

    /// <summary>A strict allow-list, because a label value is glued into a filter and must come nowhere near a shell.</summary>
    public static bool IsSafeLabel(string label)
    {
        // Exactly one '=' with text on both sides, at most 128 chars from ASCII letters, digits,
        // '-', '.' and '_'; "run=abc" passes, while "=abc", "a=b=c" and "run=a b" fail.
        return !string.IsNullOrEmpty(label)
            && label.Length <= 128
            && label.Count(c => c == '=') == 1
            && label[0] != '='
            && label[^1] != '='
            && label.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '=');
    }

    /// <summary>
    /// Kills every container carrying the given run label.
    /// </summary>
    /// <returns>The number of containers that were killed; 0 on any failure, because reaping is best-effort
    /// and must never itself break anything.</returns>
    public static int KillLabelled(string label, string cliPath = null)
    {
        // An unsafe label returns 0 before any process starts, so nothing malformed reaches the
        // filter.
        if (!IsSafeLabel(label))
        {
            return 0;
        }

        cliPath = cliPath ?? Resolve();
        if (string.IsNullOrEmpty(cliPath))
        {
            return 0;
        }

        try
        {
            // The CLI prints one container id per line; splitting on both CR and LF handles either
            // line ending.
            string[] ids = Capture(cliPath, "ps", "-q", "--filter", "label=" + label)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string id in ids)
            {
                // Kill output is ignored; the count returned is the number of ids listed, not the
                // number actually killed.
                Capture(cliPath, "kill", id);
            }

            return ids.Length;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A fresh per-container step label (<c>name=value</c>) to tag one container run with.
    /// </summary>
    public static string NewStepLabel()
    {
        // The "N" format gives 32 hex digits with no dashes, which stays within the IsSafeLabel
        // character set.
        return StepLabelKey + "=" + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Kills every container carrying the given label through <paramref name="executor"/>, then waits until
    /// each of them has exited.
    /// </summary>
    /// <returns>The number of matched containers; 0 on any failure.</returns>
    public static int KillLabelled(string label, string cliPath, ICommandExecutor executor)
    {
        if (!IsSafeLabel(label) || string.IsNullOrEmpty(cliPath))
        {
            return 0;
        }

        try
        {
            CommandResult ps = executor.Execute(CliCall(cliPath, "ps", "-q", "--filter", "label=" + label), timeoutMinutes: 1);
            // Only lines that look like container ids are kept, so stray warnings in the ps output
            // are never passed to kill or wait.
            string[] ids = ps.StdOut
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(IsContainerId)
                .ToArray();
            foreach (string id in ids)
            {
                executor.Execute(CliCall(cliPath, "kill", id), timeoutMinutes: 1);
            }
            // Waiting starts only after every kill has been sent, so the containers shut down in
            // parallel instead of one after another.
            foreach (string id in ids)
            {
                executor.Execute(CliCall(cliPath, "wait", id), timeoutMinutes: 1);
            }
            return ids.Length;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or TimeoutException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Accepts the 12-character short id up to the 64-character full id, hex digits only.
    /// </summary>
    private static bool IsContainerId(string s)
    {
        int n = s.Length;
        return n >= 12 && n <= 64 && s.All(char.IsAsciiHexDigit);
    }

    private static ProcessStartInfo CliCall(string cliPath, params string[] args)
    {
        var psi = new ProcessStartInfo(cliPath);
        foreach (string a in args)
        {
            psi.ArgumentList.Add(a);
        }
        MacContainerPaths.PrependToProcessPath(psi);
        return psi;
    }

    private static string Capture(string cliPath, params string[] args)
    {
        var psi = new ProcessStartInfo(cliPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string a in args)
        {
            psi.ArgumentList.Add(a);
        }

        MacContainerPaths.PrependToProcessPath(psi);
        using Process process = Process.Start(psi);
        string output = process.StandardOutput.ReadToEnd();
        // Stdout is read to the end before waiting, so a full pipe cannot deadlock the child;
        // stderr is redirected but never read.
        process.WaitForExit(30000);
        return output;
    }

    /// <summary>Whether an executable path names Podman (vs Docker).</summary>
    public static bool IsPodman(string cliPath)
    {
        return cliPath != null
            && CliName(cliPath).Contains("podman", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The bare CLI name (<c>podman</c> / <c>docker</c>) for a full path, for user-facing text.</summary>
    public static string CliName(string cliPath)
    {
        if (string.IsNullOrEmpty(cliPath))
        {
            return "docker";
        }

        // Splits on both separators so Windows and POSIX paths both work on any host;
        // "C:\\x\\podman.exe" gives "podman".
        string base_ = cliPath.Split('/', '\\')[^1];
        return Path.GetFileNameWithoutExtension(base_);
    }

    /// <summary>
    /// The user-facing "daemon not running" text, naming the engine that was actually found.
    /// </summary>
    public static string DaemonDownMessage(string cliPath)
    {
        return IsPodman(cliPath)
            ? "Podman machine is not running. Run 'podman machine start'."
            : "Docker daemon is not running. Start Docker Desktop.";
    }

    /// <summary>
    /// Absolute path to the container CLI, or a bare <c>docker</c> name when none is found (callers treat that
    /// as "not installed"); <c>null</c> on macOS when none is found. Discovery checks well-known install
    /// directories before falling back to <c>PATH</c> itself.
    /// </summary>
    public static string Resolve()
    {
        string explicitCli = Environment.GetEnvironmentVariable(OverrideVariable)?.Trim();
        if (!string.IsNullOrEmpty(explicitCli))
        {
            // A value containing a separator is used as given, without checking that it exists.
            if (IsPathLike(explicitCli))
            {
                return explicitCli;
            }

            // A bare name that is not found is still returned, so the spawn attempt fails later
            // with the user's own name in the error.
            return FindCli(explicitCli) ?? explicitCli;
        }

        // Podman is preferred.
        return FindCli("podman") ?? FindCli("docker") ?? SpawnFallback();
    }

    /// <summary>
    /// Like <see cref="Resolve"/>, but returns <c>null</c> when no container engine is actually installed instead of
    /// falling back to a bare <c>docker</c>/<c>docker.exe</c> command.
    /// </summary>
    public static string ResolveInstalled()
    {
        string explicitCli = Environment.GetEnvironmentVariable(OverrideVariable)?.Trim();
        if (!string.IsNullOrEmpty(explicitCli))
        {
            if (!IsPathLike(explicitCli))
            {
                return FindCli(explicitCli);
            }

            // An explicit path counts as installed only if the file is actually there, unlike
            // Resolve, which returns it unchecked.
            return File.Exists(explicitCli) ? explicitCli : null;
        }

        return FindCli("podman") ?? FindCli("docker");
    }

    /// <summary>Whether Docker or Podman is installed, checked fresh on disk.</summary>
    public static bool IsInstalled()
    {
        return ResolveInstalled() != null;
    }

    private static bool IsPathLike(string value)
    {
        return value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar);
    }

    private static string SpawnFallback()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // No container runtime: deliberately NOT falling back to a bare "docker" name, which would make the
            // engine constructible and let preflight SUCCEED on a machine with nothing to run a case in.
            return null;
        }
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "docker.exe" : "docker";
    }

    private static string FindCli(string name)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            foreach (string dir in MacContainerPaths.BinDirs)
            {
                string candidate = Path.Combine(dir, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        // macOS returned earlier, so only Windows adds ".exe" here.
        string exe = name + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "");
        foreach (string dir in WellKnownDirs(name))
        {
            string candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        string pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (string dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Path.Combine can throw on an entry with invalid characters; the catch below
                // skips that entry and keeps searching.
                string candidate = Path.Combine(dir.Trim(), exe);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // Skip malformed PATH entries.
            }
        }

        return null;
    }

    private static IEnumerable<string> WellKnownDirs(string name)
    {
        // Only Windows has extra install folders; elsewhere the PATH scan alone does the search.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            yield break;
        }

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (name == "docker")
        {
            yield return Path.Combine(programFiles, "Docker", "Docker", "resources", "bin");
            yield return Path.Combine(programFiles, "Docker", "Docker", "resources");
        }
        // Podman for Windows lands in its own folder.
        else if (name == "podman")
        {
            yield return Path.Combine(programFiles, "RedHat", "Podman");
        }
    }
}
