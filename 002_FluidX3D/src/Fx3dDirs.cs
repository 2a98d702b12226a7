using System;
using System.IO;
using System.Linq;

namespace FluidX3D;

/// <summary>
/// Deterministic GalreDor/FluidX3D artifact directory resolver.
/// Used by tests to verify the path alignment without starting a solver.
/// </summary>
public static class Fx3dDirs
{
    private static string UserProfile =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Base GalreDor install directory.</summary>
    public static string GalreDorInstallDir =>
        Path.Combine(UserProfile, "GalreDor");

    /// <summary>Legacy exact fallback before specialist setup persists a Working Directory.</summary>
    public static string LegacyDefaultWorkingDirectory =>
        Path.Combine(UserProfile, "GalreDor", "FluidX3D");

    /// <summary>
    /// Resolve the parent artifact folder from empty/UI/persisted configuration state.
    /// Empty means the GalreDor auto-install location, never the current shell directory.
    /// </summary>
    public static string ResolveWorkingDirectory(string? dirInput) =>
        string.IsNullOrWhiteSpace(dirInput)
            ? Path.Combine(UserProfile, "GalreDor", "Cases", "FluidX3D")
            : dirInput.Trim();

    private static StringComparison PathComparison =>
        Environment.OSVersion.Platform == PlatformID.Unix
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;

    private static string TrimSeparators(string? path) =>
        (path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Resolve the single artifact directory owned by Working Directory plus Case Name.</summary>
    public static string ResolveCase(string? workingDirectory, string? caseName)
    {
        // Relative inputs become absolute against the process current directory here, so every
        // later comparison works on full paths.
        var parent = Path.GetFullPath(ResolveWorkingDirectory(workingDirectory));
        var name = (caseName ?? string.Empty).Trim();
        if (name.Length == 0) return parent;
        // Only letters, digits, '-' and '_' pass, so separators and ".." are rejected before the
        // path is combined.
        ValidateCaseName(name);
        var resolved = Path.GetFullPath(Path.Combine(parent, name));
        // A second check after normalisation: the case folder's parent must equal Working
        // Directory exactly, with trailing separators ignored and case ignored except on Unix.
        if (!string.Equals(TrimSeparators(Path.GetDirectoryName(resolved)), TrimSeparators(parent),
                          PathComparison))
            throw new ArgumentException("Case Name must resolve directly below Working Directory.");
        return resolved;
    }

    /// <summary>Delete one resolved, link-rejected case folder.</summary>
    public static bool ClearNamedCase(string? workingDirectory, string? caseName)
    {
        // An empty name would resolve to the Working Directory itself, so it is rejected here
        // rather than deleting the whole parent.
        var name = (caseName ?? string.Empty).Trim();
        if (name.Length == 0) throw new ArgumentException("Case Name is required before Clear can delete a case folder.");
        var path = ResolveCase(workingDirectory, name);
        if (!Directory.Exists(path)) return false;
        // Linked folders are refused before the recursive delete, so the delete never starts from
        // a link.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Clear refused a linked/reparse-point case folder.");
        Directory.Delete(path, true);
        return true;
    }

    /// <summary>Validate one relative folder-name component.</summary>
    public static void ValidateCaseName(string caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName))
            throw new ArgumentException("Case Name cannot be empty.");
        foreach (var character in caseName)
            if (!char.IsLetterOrDigit(character) && character != '-' && character != '_')
                throw new ArgumentException("Case Name may contain only letters, numbers, hyphens, and underscores.");
    }

    /// <summary>True when the directory exists and contains no entries.</summary>
    public static bool IsEmpty(string path) =>
        !Directory.EnumerateFileSystemEntries(path).Any();

    /// <summary>
    /// Guard against shell metacharacter injection in user-supplied paths.
    /// Throws <see cref="InvalidOperationException"/> if dangerous characters are found.
    /// </summary>
    public static void ValidatePathForShell(string path)
    {
        // Null or empty input passes without error; callers must handle an empty path themselves.
        if (string.IsNullOrEmpty(path)) return;

        // Common shell metacharacters
        var unsafeChars = new[] { ';', '&', '|', '`', '$', '\n', '\r', '"', '\'', '<', '>' };
        if (path.IndexOfAny(unsafeChars) >= 0)
            throw new InvalidOperationException($"Path contains shell metacharacters: {path}");
    }
}
