namespace Wrf.Core;

/// <summary>Maps a Working Directory + Case Name pair to the on-disk WRF layout.</summary>
public static class WrfCasePaths
{
    /// <summary>This machine's WRF root directory.</summary>
    public static string DefaultRootDirectory => WrfPaths.Root;

    /// <summary>
    /// Working Directory defaults to WrfPaths.Root when empty. An empty Case Name returns the Working Directory itself;
    /// otherwise Case Name identifies a case folder directly below it.
    /// </summary>
    public static string Resolve(string? workingDirectory, string? caseName)
    {
        // GetFullPath makes the later parent-folder comparison work on absolute, normalised paths.
        var root = Path.GetFullPath(string.IsNullOrWhiteSpace(workingDirectory) ? DefaultRootDirectory : workingDirectory.Trim());
        var name = (caseName ?? string.Empty).Trim();
        // An empty or whitespace name means the working directory itself is the case folder.
        if (name.Length == 0) return root;
        ValidateCaseName(name);
        var candidate = Path.GetFullPath(Path.Combine(root, name));
        // The parent must equal the root exactly, so the case folder is one level below it and
        // never deeper or outside. Trailing separators are trimmed so a root such as C:\ still
        // compares equal.
        if (!string.Equals(TrimSeparators(Path.GetDirectoryName(candidate)), TrimSeparators(root), PathComparison))
            throw new ArgumentException("Case Name must resolve directly below Working Directory.");
        return candidate;
    }

    /// <summary>Raw meteorology folder under a case folder.</summary>
    public static string GribDirectory(string caseDirectory) => Path.Combine(caseDirectory, "grib");

    /// <summary>Case Name is a folder name only; never a relative or absolute path.</summary>
    public static void ValidateCaseName(string caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName)) throw new ArgumentException("Case Name cannot be empty.");
        // Only letters, digits, '-' and '_' pass, which already rules out separators, dots and
        // drive colons.
        foreach (var c in caseName)
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_')
                throw new ArgumentException("Case Name may contain only letters, numbers, hyphens, and underscores.");
    }

    /// <summary>
    /// Windows paths are case-insensitive; elsewhere a difference in case means a different folder.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static string TrimSeparators(string? path) => (path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
