namespace GalsaNex;

/// <summary>Finds the solver logs a case wrote at its root.</summary>
public static class OpenFOAMLogLocator
{
    // A solver log names the equations it solves near its top; meshing and utility logs never do.
    private const string SolverMarker = "Solving for ";
    private const int HeadBytes = 256 * 1024;

    /// <summary>
    /// The newest log at the case root (<c>*.txt</c>, <c>*.log</c> or <c>log.*</c>) that a solver
    /// wrote, or null when there is none.
    /// </summary>
    public static string? FindLatestSimulationLog(string caseDir)
    {
        if (string.IsNullOrEmpty(caseDir) || !Directory.Exists(caseDir))
            return null;
        return Directory.GetFiles(caseDir)
            .Where(f =>
            {
                string name = Path.GetFileName(f);
                return name.StartsWith("log.", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
            })
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault(IsSolverLog);
    }

    private static bool IsSolverLog(string path)
    {
        try
        {
            using var stream = Deploy.LiveFile.OpenRead(path);
            var buffer = new byte[(int)Math.Min(HeadBytes, stream.Length)];
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return System.Text.Encoding.UTF8.GetString(buffer, 0, read).Contains(SolverMarker, StringComparison.Ordinal);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
