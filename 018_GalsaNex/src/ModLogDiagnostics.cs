using System.Collections.Generic;
using System.Linq;

namespace GalsaNex;

/// <summary>
/// Reads the modification log of a run for the entries that were rejected, so a
/// replacement that never landed in the case can be reported.
/// </summary>
public static class ModLogDiagnostics
{
    // Markers of a rejected modification; a clean log contains neither, so it yields [].
    private const string NotFoundMarker = "was not found";

    private const string FailedMarker = "FAILED MODIFICATION";

    public static bool IsFailure(string line)
    {
        return !string.IsNullOrEmpty(line)
            && (line.Contains(FailedMarker, System.StringComparison.Ordinal)
                || line.Contains(NotFoundMarker, System.StringComparison.Ordinal));
    }

    /// <summary>
    /// The failure lines in <paramref name="modLogs"/>, optionally restricted to those that
    /// mention <paramref name="fileNameFilter"/>. Empty when nothing was rejected.
    /// </summary>
    public static IReadOnlyList<string> FailedModifications(string? modLogs, string? fileNameFilter = null)
    {
        // Null and empty logs both yield an empty list, never null.
        if (string.IsNullOrEmpty(modLogs))
        {
            return System.Array.Empty<string>();
        }

        var failures = new List<string>();
        foreach (var raw in modLogs.Split('\n'))
        {
            // Trimming drops the '\r' left by splitting CRLF logs on '\n', so the same line from
            // either ending deduplicates.
            var line = raw.Trim();
            if (line.Length == 0 || !IsFailure(line))
            {
                continue;
            }

            // The filter is case-insensitive while the failure markers are case-sensitive.
            if (!string.IsNullOrEmpty(fileNameFilter)
                && line.IndexOf(fileNameFilter, System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            // Repeated lines are kept once, in first-seen order; the list scan is quadratic in the
            // number of distinct failures.
            if (!failures.Contains(line))
            {
                failures.Add(line);
            }
        }

        return failures;
    }

    /// <summary>
    /// A user-facing note for a rejection, or null when the log shows none. At most
    /// <paramref name="maxListed"/> failure lines are listed.
    /// <paramref name="fileNameFilter"/> scopes the check to the failures that mention it.
    /// </summary>
    public static string? BuildWarning(string? modLogs, string what, string? fileNameFilter, int maxListed = 5)
    {
        var failures = FailedModifications(modLogs, fileNameFilter);
        if (failures.Count == 0)
        {
            return null;
        }

        var shown = string.Join("; ", failures.Take(maxListed));
        // The count reported covers all failures, not just the listed ones; e.g. 8 failures with
        // maxListed 5 shows five and "(+3 more)".
        var more = failures.Count > maxListed ? $" (+{failures.Count - maxListed} more)" : string.Empty;

        return $"{what}: {failures.Count} entr{(failures.Count == 1 ? "y" : "ies")} did not reach the case and "
            + $"were dropped, so those inputs have no effect on the written case. {shown}{more}";
    }
}
