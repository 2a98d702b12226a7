namespace Radiance;
// Pre-flight for the DDS-on-queue dynamic daylighting path: checks that the emitted Radiance input
// files exist and are non-empty before a long-running dispatch starts.
public static class RadianceDdsPreflight
{
    /// <summary>
    /// Inputs whose absence (or zero length) means the daylighting model is degenerate.
    /// </summary>
    public static readonly string[] RequiredInputs = ["scene.rad", "sceneBlack.rad", "sensors.pts"];

    /// <summary>
    /// Zero variants means only the three base files are checked.
    /// </summary>
    public static void CheckRequiredInputs(string radDir)
        => CheckRequiredInputs(radDir, 0);

    /// <summary>
    /// Base daylight inputs plus the per-canopy material files the scene references. A missing or
    /// empty file fails fast with the exact file name.
    /// </summary>
    public static void CheckRequiredInputs(string radDir, int canopyVariants)
    {
        foreach (var name in RequiredInputsFor(canopyVariants))
        {
            var path = System.IO.Path.Combine(radDir, name);
            // A zero-length file counts as missing. The check stops at the first failure in list
            // order, so only that one file is reported.
            if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length == 0)
                throw new System.IO.FileNotFoundException(
                    $"Radiance DDS input '{name}' is missing or empty (empty scene or no probes?): {path}",
                    path);
        }
    }

    /// <summary>
    /// The required-input list for <c>canopyVariants</c> on-disk canopy variants: the base scene files
    /// plus <c>canopy.rad</c> and, for each variant, its material and black material file.
    /// </summary>
    public static IEnumerable<string> RequiredInputsFor(int canopyVariants)
    {
        // Lazy sequence: it is built on each enumeration, and the base files always come first.
        foreach (var name in RequiredInputs) yield return name;
        // Zero or negative variant counts both add nothing beyond the base files.
        if (canopyVariants <= 0) yield break;
        yield return "canopy.rad";
        // For example, two variants give 3 base files + canopy.rad + 4 material files = 8 checks.
        for (var k = 0; k < canopyVariants; k++)
        {
            yield return RadianceCanopy.MaterialFile(k);
            yield return RadianceCanopy.BlackMaterialFile(k);
        }
    }
}
