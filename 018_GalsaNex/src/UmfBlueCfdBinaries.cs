namespace GalsaNex;

/// <summary>
/// The solver programs the case calls, looked up as .exe files in blueCFD's user bin
/// directory, and the message shown when they are missing. Meshing does not need them.
/// </summary>
public static class UmfBlueCfdBinaries
{
    /// <summary>The required programs, as bare file names without the .exe extension.</summary>
    public static readonly IReadOnlyList<string> Programs =
        ["urbanMicroclimateFoam", "calcLAI", "solarRayTracingGen"];

    /// <summary>What to do when the programs are missing.</summary>
    public const string Remedy =
        "Open GalreDor Setup (GalreDor → 00 | Setup) and run the urbanMicroclimateFoam (blueCFD) row, or the " +
        "Install Engines component → BlueCFD → Install UMF; then run the simulation again. " +
        "Meshing does not need these programs and is unaffected.";

    /// <summary>The programs with no .exe in <paramref name="binDir"/>; all of them when the
    /// directory is not given or does not exist.</summary>
    public static IReadOnlyList<string> Missing(string binDir)
    {
        // A blank or absent directory counts as every program missing, so a wrong path is reported
        // and never passed over.
        if (string.IsNullOrWhiteSpace(binDir) || !Directory.Exists(binDir))
            return Programs.ToArray();
        // The check only tests that the .exe file exists. It does not run the program.
        return Programs.Where(p => !File.Exists(Path.Combine(binDir, p + ".exe"))).ToArray();
    }

    /// <summary>True when every program is present in <paramref name="binDir"/>.</summary>
    public static bool Present(string binDir, out IReadOnlyList<string> missing)
    {
        missing = Missing(binDir);
        return missing.Count == 0;
    }

    /// <summary>The message for missing programs: the list, where they were looked for, and the
    /// <see cref="Remedy"/>.</summary>
    public static string MissingMessage(string binDir, IReadOnlyList<string> missing)
    {
        // A null or empty list falls back to naming every program, so the message never shows an
        // empty list.
        var list = missing == null || missing.Count == 0 ? string.Join(", ", Programs) : string.Join(", ", (IEnumerable<string>)missing);
        var where = string.IsNullOrWhiteSpace(binDir) ? "blueCFD's user bin directory" : $"'{binDir}'";
        return $"urbanMicroclimateFoam is not installed for blueCFD on this machine: {list} not found in {where}. " +
               "blueCFD-Core is present, but the UMF solver is compiled per machine by a separate setup step that has not run here. " +
               "Without it the solve script still runs every step, and the logs show MS-MPI's " +
               "\"failed to launch … The system cannot find the file specified\" at calcLAI. " + Remedy;
    }
}
