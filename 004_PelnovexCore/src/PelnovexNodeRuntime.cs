using System.Runtime.InteropServices;

namespace Pelnovex.Core;

/// <summary>
/// Resolves the Node.js runtime executable.
/// Grasshopper normally starts from launchd, so PATH and version manager shims are not visible to the process and a
/// bare <c>node</c> would fail to start. Resolution order: <c>GALREDOR_NODE</c>, then each fixed global bin directory,
/// then the newest installed nvm version's bin.
/// </summary>
public static class PelnovexNodeRuntime
{
    public const string EnvironmentOverride = "GALREDOR_NODE";

    /// <summary>Returns the resolved Node executable, or the bare name for PATH lookup when no candidate exists.</summary>
    public static string Resolve() => Candidates().FirstOrDefault(File.Exists) ?? ExecutableName;

    public static string ExecutableName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "node.exe" : "node";

    public static IEnumerable<string> Candidates()
    {
        string? configured = Environment.GetEnvironmentVariable(EnvironmentOverride);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // An explicit override always comes first, even when it names a file that does not
            // exist.
            yield return configured!;
        }

        foreach (var directory in BinDirs())
        {
            yield return Path.Combine(directory, ExecutableName);
        }
    }

    private static IEnumerable<string> BinDirs()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "nodejs");
            yield return Path.Combine(home, "scoop", "shims");
            // Windows stops here, so the Unix paths and nvm are never tried on it.
            yield break;
        }

        yield return "/opt/homebrew/bin";
        yield return "/usr/local/bin";
        yield return "/opt/local/bin";
        yield return Path.Combine(home, ".volta", "bin");
        yield return "/usr/bin";

        // nvm switches versions by editing the shell, so the newest installed version is picked.
        string? nvmBin = PickNewestNodeDir(SafeEnumerateDirectories(Path.Combine(home, ".nvm", "versions", "node")));
        if (nvmBin is not null)
        {
            yield return Path.Combine(nvmBin, "bin");
        }
    }

    internal static string? PickNewestNodeDir(IEnumerable<string> directories) =>
        directories
            .OrderByDescending(d => ParseNodeVersion(Path.GetFileName(d)))
            .FirstOrDefault();

    private static Version? ParseNodeVersion(string? name) =>
        string.IsNullOrEmpty(name) ? null : Version.TryParse(name!.TrimStart('v', 'V'), out var version) ? version : null;

    private static IEnumerable<string> SafeEnumerateDirectories(string root)
    {
        try
        {
            // A missing or unreadable nvm folder yields no candidates, so resolution keeps going
            // instead of throwing.
            return Directory.Exists(root) ? Directory.EnumerateDirectories(root) : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
