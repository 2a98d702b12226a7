namespace GalsaNex;

/// <summary>
/// How run scripts are named and how they end, per engine: blueCFD runs Windows batch files, the
/// WSL and container engines run bash.
/// </summary>
public static class ScriptConventions
{
    /// <summary>The script file name with the engine's extension: ".bat" for blueCFD, ".sh" otherwise.</summary>
    public static string ScriptName(OpenFoamEngine engine, string baseName) =>
        baseName + (engine == OpenFoamEngine.BlueCFD ? ".bat" : ".sh");

    /// <summary>
    /// The last command of a script, announcing that the labelled step is done. An interactive
    /// script then waits, so its window stays open long enough to be read; a headless one does not.
    /// </summary>
    public static string DoneLine(OpenFoamEngine engine, string label, bool headless)
    {
        if (engine == OpenFoamEngine.BlueCFD)
            return headless ? $"echo === {label} DONE ===" : $"echo === {label} DONE === & pause";
        return headless ? $"echo \"=== {label} DONE ===\"" : $"echo \"=== {label} DONE ===\" && sleep 5";
    }
}
