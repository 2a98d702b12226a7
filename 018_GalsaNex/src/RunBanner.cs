namespace GalsaNex; // shared through GlobalUsings

/// <summary>
/// Names where a case runs, for the activity report — single source for the Runs page banner and the
/// TUI.
/// </summary>
public static class RunBanner
{
    public static string Text(OpenFoamEngine engine, bool parallel, int cpus)
    {
        string where = engine.ToString();
        // Exactly one CPU reads as serial even when parallel is asked for.
        if (!parallel || cpus == 1) return $"{where} · serial";
        string launcher = OpenFoamEngines.MpiLauncherFor(engine);
        // Only zero or negative counts reach this point, and they are shown as "auto".
        return cpus <= 1
            ? $"{where} · {launcher} · auto"
            : $"{where} · {cpus.ToString(System.Globalization.CultureInfo.InvariantCulture)} CPU · {launcher}";
    }
}
