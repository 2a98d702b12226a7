using System.Text.RegularExpressions;

namespace GalsaNex;

/// <summary>
/// Removes generated artefacts from study output: numeric time directories, "processor" MPI leftovers and
/// postProcessing in a case, and mesh working directories or case directories in a study.
/// </summary>
public static class CaseCleaner
{
    // Numeric time directory names such as "100" or "0.5".
    public static readonly Regex TimeDirectory = new(@"^\d+(\.\d+)?$", RegexOptions.Compiled);

    /// <summary>Removes generated transient artefacts under one case directory; returns the paths removed.</summary>
    public static IReadOnlyList<string> CleanOpenFoamCase(string caseDir)
    {
        var removed = new List<string>();
        if (!Directory.Exists(caseDir))
            return removed;

        // system, constant and 0 are inputs and always stay.
        foreach (var dir in Directory.GetDirectories(caseDir))
        {
            var name = Path.GetFileName(dir);
            if (name == "system" || name == "constant" || name == "0")
                continue;
            // Matches names that start with "processor", as MPI decomposition produces.
            if (TimeDirectory.IsMatch(name) || name.StartsWith("processor"))
            {
                // Failures are swallowed, so a directory that is still locked simply does not
                // appear in the returned list.
                try { Directory.Delete(dir, true); removed.Add(dir); } catch { /* best effort */ }
            }
        }
        var post = Path.Combine(caseDir, "postProcessing");
        if (Directory.Exists(post))
        {
            try { Directory.Delete(post, true); removed.Add(post); } catch { }
        }
        return removed;
    }

    /// <summary>mode: 0 = mesh working directories ("mesh*"); 1 = case directories ("case_N");
    /// 2 = both.</summary>
    public static IReadOnlyList<string> CleanStudy(string studyDir, int mode)
    {
        var removed = new List<string>();
        if (!Directory.Exists(studyDir))
            return removed;
        if (mode is 0 or 2)
        {
            foreach (var dir in Directory.GetDirectories(studyDir, "mesh*").OrderBy(d => d))
            {
                // A mesh directory is reported if anything was removed from it or if it exists;
                // the directory itself is never deleted.
                if (CleanOpenFoamCase(dir).Count > 0 || Directory.Exists(dir))
                    removed.Add(dir);
            }
        }
        if (mode is 1 or 2)
        {
            foreach (var dir in Directory.GetDirectories(studyDir)
                .Where(d => Regex.IsMatch(Path.GetFileName(d), @"^case_\d+$")).OrderBy(d => d))
            {
                CleanOpenFoamCase(dir);
                // Added whether or not anything was actually removed from it.
                removed.Add(dir);
            }
        }
        return removed;
    }
}
