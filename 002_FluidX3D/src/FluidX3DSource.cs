using System.Diagnostics;

namespace FluidX3D;

/// <summary>
/// The FluidX3D source tree GalreDor builds the solver from: where it is, whether it is usable,
/// and fetching it with git.
/// </summary>
public static class FluidX3DSource
{
    /// <summary>Environment variable that points at an existing source tree.</summary>
    public const string SourceVariable = "EDDY_FLUIDX3D_SOURCE";

    /// <summary>Environment variable holding the repository to clone from.</summary>
    public const string RepositoryVariable = "EDDY_FLUIDX3D_REPO";

    /// <summary>Environment variable holding the commit to check out.</summary>
    public const string CommitVariable = "EDDY_FLUIDX3D_COMMIT";

    public const string DefaultRepository = "https://github.com/ProjectPhysX/FluidX3D.git";

    /// <summary>Files every usable tree holds.</summary>
    private static readonly string[] Markers =
    {
        Path.Combine("src", "setup.cpp"), Path.Combine("src", "defines.hpp"), Path.Combine("src", "lbm.hpp"),
    };

    public static string DefaultSourceDirectory => Path.Combine(Fx3dDirs.GalreDorInstallDir, "Engines", "FluidX3D");

    /// <summary>A non-blank override, then <see cref="SourceVariable"/>, then the default install path.</summary>
    public static string ResolveSourceDirectory(string? overrideDirectory)
    {
        if (!string.IsNullOrWhiteSpace(overrideDirectory)) return overrideDirectory.Trim();
        var env = Environment.GetEnvironmentVariable(SourceVariable);
        return string.IsNullOrWhiteSpace(env) ? DefaultSourceDirectory : env.Trim();
    }

    public static bool IsValid(string? directory) =>
        !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)
        && Markers.All(m => File.Exists(Path.Combine(directory, m)));

    /// <summary>The commit to check out from <see cref="CommitVariable"/>; null follows the default branch.</summary>
    public static string? ResolvePinnedCommit()
    {
        var commit = Environment.GetEnvironmentVariable(CommitVariable)?.Trim();
        return string.IsNullOrEmpty(commit) ? null : commit;
    }

    /// <summary>
    /// Makes sure a usable tree is at <paramref name="directory"/>: kept as is when valid (unless
    /// <paramref name="refresh"/>), otherwise cloned with git from <see cref="RepositoryVariable"/>
    /// (default upstream), then checked out at <paramref name="commit"/> when one is given.
    /// Throws when git fails.
    /// </summary>
    public static bool Ensure(string directory, bool refresh, out string report, string? commit = null)
    {
        if (IsValid(directory) && !refresh)
        {
            report = "FluidX3D source already present at " + directory + ".";
            return true;
        }
        var repository = Environment.GetEnvironmentVariable(RepositoryVariable)?.Trim();
        if (string.IsNullOrEmpty(repository)) repository = DefaultRepository;
        var log = new List<string>();
        if (Directory.Exists(Path.Combine(directory, ".git")))
        {
            log.Add(Git(directory, "fetch", "--all"));
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(directory))!);
            log.Add(Git(null, "clone", repository, directory));
        }
        log.Add(commit is null ? Git(directory, "pull", "--ff-only") : Git(directory, "checkout", "--force", commit));
        if (!IsValid(directory))
            throw new InvalidOperationException("The fetched tree at " + directory + " is not a FluidX3D source tree.");
        report = string.Join("\n", log.Where(l => l.Length > 0));
        return true;
    }

    private static string Git(string? workingDirectory, params string[] args)
    {
        var psi = new ProcessStartInfo("git")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("git could not be started.");
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        var output = (stdout.Result + stderr.Result).Trim();
        if (p.ExitCode != 0) throw new InvalidOperationException($"git {args[0]} failed: {output}");
        return output;
    }
}
