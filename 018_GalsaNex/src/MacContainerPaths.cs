using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalsaNex;

/// <summary>
/// Where the container runtimes keep themselves on macOS.
///
/// A .app or launchd process is handed launchd's PATH — <c>/usr/bin:/bin:/usr/sbin:/sbin</c>
/// — not the shell's, so a Docker Desktop cask (which ships its CLI inside the app
/// bundle) and a `brew install docker` twin (which symlinks into Homebrew) are both
/// invisible to a plain `which` even with the daemon running.
/// </summary>
public static class MacContainerPaths
{
    /// <summary>The fixed system locations, in search order.</summary>
    private const string SystemBinDirs =
        "/usr/local/bin" +
        ":/opt/homebrew/bin" +
        ":/Applications/Docker.app/Contents/Resources/bin" +
        ":/opt/podman/bin";

    /// <summary>Shell line that puts the container bins ahead of the existing PATH.</summary>
    public const string ShellPathExport =
        "export PATH=\"/usr/local/bin:/opt/homebrew/bin:/Applications/Docker.app/Contents/Resources/bin:/opt/podman/bin:$HOME/.docker/bin:$PATH\"";

    /// <summary>The system bin dirs ahead of the docker CLI's own profile entry.</summary>
    public static string[] BinDirs => SystemBinDirs.Split(':')
        .Concat(new[] { System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker/bin") })
        .ToArray();

    /// <summary>
    /// Paths to probe for each CLI, in preference order: the fixed system locations, then
    /// the docker CLI's own profile entry (~/.docker/bin).
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> CliCandidates =>
        BinDirs.Select(dir => System.IO.Path.Combine(dir, "docker"))
            .Concat(BinDirs.Select(dir => System.IO.Path.Combine(dir, "podman")));

    /// <summary>
    /// Adds the container bins to a macOS child process's own PATH, mirroring
    /// <see cref="ShellPathExport"/>. A no-op off macOS.
    /// </summary>
    public static void PrependToProcessPath(ProcessStartInfo psi)
    {
        // Off macOS the PATH of psi is left untouched.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        // The PATH of this process is read, not the one in psi, and the container bins go in
        // front. If PATH is unset, /usr/bin:/bin is used.
        string rest = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin";
        // This mirrors ShellPathExport, but $HOME/.docker/bin is resolved through the user profile
        // folder.
        psi.Environment["PATH"] = string.Join(":", BinDirs) + ":" + rest;
    }
}
