using System.Text;

namespace Radiance;

/// <summary>
/// Names a model run. Everything is written where the project lives —
/// <c>Working Folder</c>\<c>Name</c> for artifacts and
/// <c>Working Folder</c>\<c>Name</c>\<c>_cache</c> for build work — so a second model never
/// stomps another's output. With no name the legacy behaviour is kept: artifacts in the
/// given working directory and one shared cache under the default root.
/// </summary>
public sealed class MrtProjectPaths {
    private MrtProjectPaths(string name, string workingDirectory, string cacheDirectory) {
        Name = name;
        WorkingDirectory = workingDirectory;
        CacheDirectory = cacheDirectory;
    }

    /// <summary>The sanitized name ("" = no project).</summary>
    public string Name { get; }
    public string WorkingDirectory { get; }
    public string CacheDirectory { get; }
    public bool HasProject => Name.Length > 0;

    /// <summary>Resolves the paths; a missing working folder falls back to the default root.</summary>
    public static MrtProjectPaths Resolve(string workingDirectory, string project, string defaultRoot) {
        if (string.IsNullOrWhiteSpace(defaultRoot))
            throw new ArgumentException("A default root is required.", nameof(defaultRoot));
        string name = SanitizeName(project);
        // Without a project the cache always sits under defaultRoot, and workingDirectory is
        // passed through unchanged, even when blank.
        if (name.Length == 0)
            return new MrtProjectPaths("", workingDirectory, Path.Combine(defaultRoot, "_cache"));

        // Only a blank working folder falls back to defaultRoot.
        string root = string.IsNullOrWhiteSpace(workingDirectory) ? defaultRoot : workingDirectory;
        string dir = Path.Combine(root, name);
        return new MrtProjectPaths(name, dir, Path.Combine(dir, "_cache"));
    }

    /// <summary>Turns a free-text name into a single path segment: trims, replaces whitespace,
    /// separators and filesystem-illegal characters with underscores, and strips leading/trailing
    /// dots and underscores. Empty means "no project".</summary>
    public static string SanitizeName(string raw) {
        // Null and whitespace-only names both end as "", meaning no project.
        string s = raw?.Trim();
        if (string.IsNullOrEmpty(s)) return "";
        var illegal = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(char.IsWhiteSpace(c) || c == '/' || c == '\\' || Array.IndexOf(illegal, c) >= 0 ? '_' : c);
        // A name made only of dots and underscores, such as "..", trims to "" and so means no
        // project.
        return sb.ToString().Trim('.', '_');
    }
}
