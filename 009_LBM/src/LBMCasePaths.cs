using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LBM;

/// <summary>
/// Resolves and clears Case Name folders below a working directory.
/// </summary>
public static class LBMCasePaths
{
    /// <summary>
    /// Files a run writes into a case folder. Finding any one identifies a case in the
    /// <i>solver's</i> layout, so Clear's mistakes become diagnosable rather than silent.
    /// </summary>
    static readonly string[] CaseMarkers = { LBMCaseXml.CaseFileName, LBMCaseMeta.FileName };

    /// <summary>Default root for case folders under the user's profile.</summary>
    public static string DefaultRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "GalreDor",
        "Cases",
        "LBM");

    public static string Resolve(string workingDirectory, string caseName)
    {
        // An empty Working Directory means the default root under the user profile.
        var root = Path.GetFullPath(string.IsNullOrWhiteSpace(workingDirectory)
            ? DefaultRootDirectory
            : workingDirectory.Trim());
        var name = (caseName ?? string.Empty).Trim();
        // An empty Case Name resolves to the root itself, so an unnamed run writes straight into
        // the working directory.
        if (name.Length == 0) return root;

        ValidateCaseName(name);
        var candidate = Path.GetFullPath(Path.Combine(root, name));
        // The parent of the resolved path must equal the root, so a name can only ever land one
        // level below it.
        if (!string.Equals(TrimSeparators(Path.GetDirectoryName(candidate)), TrimSeparators(root), PathComparison))
            throw new ArgumentException("Case Name must resolve directly below Working Directory.");
        return candidate;
    }

    public static bool ClearNamedCase(string workingDirectory, string caseName)
    {
        var name = (caseName ?? string.Empty).Trim();
        // Clear needs a name so it can never reach the working directory itself through the
        // empty-name path above.
        if (name.Length == 0)
            throw new ArgumentException("Case Name is required before Clear can delete a case folder.");

        var caseDirectory = Resolve(workingDirectory, name);
        if (!Directory.Exists(caseDirectory)) return false;
        // A linked folder is refused because a recursive delete would act on the link's target.
        if ((File.GetAttributes(caseDirectory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Clear refused a linked/reparse-point case folder.");
        Directory.Delete(caseDirectory, true);
        return true;
    }

    /// <summary>Whether a directory is a case folder in OUR (solver-written) layout.</summary>
    public static bool LooksLikeCase(string directory)
        => !string.IsNullOrWhiteSpace(directory)
           && Directory.Exists(directory)
           && CaseMarkers.Any(m => File.Exists(Path.Combine(directory, m)));

    /// <summary>
    /// Name the real mistake when a run cannot be found there — so the message
    /// says <i>what is wrong</i>, not just that the run reported failure.
    /// </summary>
    public static string DescribeMissingCase(string workingDirectory, string caseName)
    {
        var root = Path.GetFullPath(string.IsNullOrWhiteSpace(workingDirectory)
            ? DefaultRootDirectory
            : workingDirectory.Trim());
        // The wording assumes a preceding sentence about the case folder, which is why it says
        // "either".
        if (!Directory.Exists(root))
            return $"Its parent does not exist either ({root}), so nothing has been written here yet.";

        var hints = new List<string>();

        // The run writes into the working directory ITSELF when the Case Name is
        // empty, and a named run writes a sub-folder. Pointing Clear at an unnamed
        // case's own folder is therefore a real mistake, and the distinctive one:
        // tell the user what the folder IS (a case) and the only thing Clear can do
        // with it (point at its parent with the case's real name) — without touching
        // anything that was asked about.
        if (LooksLikeCase(root))
            hints.Add($"{root} is ITSELF a written case (the layout a run with an empty Case Name produces). "
                + "Clear only ever deletes a NAMED folder below the working directory — it will not "
                + "delete the working directory itself, because that would take every other case with "
                + "it. Clear that one by pointing Working Directory at its parent and naming this folder.");

        // List the cases that do exist beside the requested name.
        var neighbours = Directory.EnumerateDirectories(root)
            .Where(LooksLikeCase)
            .Select(Path.GetFileName)
            .Where(n => !string.Equals(n, (caseName ?? "").Trim(), PathComparison))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        if (neighbours.Count > 0)
            hints.Add("Cases that DO exist there: " + string.Join(", ", neighbours) + ".");

        return hints.Count > 0 ? string.Join(" ", hints) : $"{root} holds no cases at all.";
    }

    public static void ValidateCaseName(string caseName)
    {
        if (string.IsNullOrWhiteSpace(caseName))
            throw new ArgumentException("Case Name cannot be empty.");
        foreach (var ch in caseName)
        {
            // Only letters, digits, '-' and '_' pass, so separators and ".." cannot appear in a
            // name.
            if (!char.IsLetterOrDigit(ch) && ch is not '-' and not '_')
                throw new ArgumentException("Case Name may contain only letters, numbers, hyphens, and underscores.");
        }
    }

    /// <summary>
    /// Windows paths compare case-insensitively; elsewhere the comparison is exact.
    /// </summary>
    static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    static string TrimSeparators(string path)
        => (path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
