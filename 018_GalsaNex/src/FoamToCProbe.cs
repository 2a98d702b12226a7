using System.Collections.Concurrent;

namespace GalsaNex;

/// Reads the selection tables a toolchain's dynamic libraries expose by running
/// <c>foamToC -all</c> once per toolchain, optionally with a case's own <c>libs</c>.
public static class FoamToCProbe
{
    /// The probe that asserts from the declared paths. Launches no solver.
    public const string Command = "foamToC -all";

    /// The probe asserting from <paramref name="libs"/> as well. Quotes each, so a path with a
    /// space in it stays one entry.
    public static string CommandWithLibs(IReadOnlyList<string> libs)
        => libs == null || libs.Count == 0
            ? Command
            : "foamToC -all -libs '(" + string.Join(" ", QuoteEach(libs)) + ")'";

    /// <summary>
    /// Each path is double-quoted inside a single-quoted shell word; a single quote becomes '\'' to
    /// close, escape and reopen it. Blank entries are dropped.
    /// </summary>
    private static IEnumerable<string> QuoteEach(IReadOnlyList<string> libs)
    {
        foreach (string lib in libs)
            if (!string.IsNullOrWhiteSpace(lib)) yield return "\"" + lib.Trim().Replace("'", "'\\''") + "\"";
    }

    /// The <c>libs</c> entries in a case's <c>system/controlDict</c>, for a probe using
    /// exactly what the run will.
    public static IReadOnlyList<string> LibsFromControlDict(string? caseDir)
    {
        // A missing case or file yields an empty list, so the probe falls back to the plain
        // command.
        var libs = new List<string>();
        if (string.IsNullOrEmpty(caseDir)) return libs;
        var path = System.IO.Path.Combine(caseDir!, "system", "controlDict");
        if (!System.IO.File.Exists(path)) return libs;
        try
        {
            foreach (var line in Util.CleanLinesForParsing(System.IO.File.ReadAllLines(path)))
            {
                var t = line.Trim();
                // Only single-line libs entries are read, since open and close brackets must share
                // a line.
                if (!t.StartsWith("libs", StringComparison.Ordinal)) continue;
                // The last closing bracket is used so nested brackets stay inside the slice.
                int open = t.IndexOf('('), close = t.LastIndexOf(')');
                if (open < 0 || close <= open) continue;
                foreach (var item in t.Substring(open + 1, close - open - 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var lib = item.Trim().Trim('"');
                    // Duplicates are dropped in order, which keeps a derived cache key stable.
                    if (lib.Length > 0 && !libs.Contains(lib, StringComparer.Ordinal)) libs.Add(lib);
                }
            }
        }
        catch
        {
            // An unreadable controlDict contributes nothing rather than failing the probe.
        }
        return libs;
    }

    /// The key the probe caches under per toolchain.
    /// Keyed on the launching implementation as well as the distribution, because WSL and
    /// BlueCFD keep a meaningful identity in the <c>WslDistroName</c> / <c>BlueCfdSetvarsBatch</c>
    /// fields rather than <c>Name</c>, and the two read through different environments.
    public static string ToolchainKey(IOpenFoamEngine? engine, OpenFoamInstallProfile? profile)
    {
        // An absent engine keys as "?", so all such callers share one entry.
        string implementation = engine?.Name ?? "?";
        if (profile == null) return implementation;
        switch (implementation)
        {
            // Each implementation keys on the field that tells its installs apart; Name alone
            // would merge them.
            case "Containerized":
                return implementation + "|" + profile.ContainerImageName;
            case "WSL":
                return implementation + "|" + profile.WslDistroName + "|" + profile.WslOpenFoamBashrc;
            case "BlueCFD":
                return implementation + "|" + profile.BlueCfdSetvarsBatch;
            default:
                return implementation + "|" + profile.Name;
        }
    }

    /// <summary>
    /// Concurrent, because probes for different toolchains can run at once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FoamToC> Cache =
        new ConcurrentDictionary<string, FoamToC>(StringComparer.Ordinal);

    /// The tables already read for this toolchain, or null when nothing has been asserted.
    public static FoamToC? Cached(IOpenFoamEngine? engine, OpenFoamInstallProfile? profile)
        => Cache.TryGetValue(ToolchainKey(engine, profile), out var found) ? found : null;

    /// Run the probe once per toolchain and keep the answer. Never throws: a
    /// toolchain whose container cannot start yields an unavailable result, not an exception.
    /// When <paramref name="extraLibs"/> is given the probe uses it and caches under a key
    /// that includes it.
    public static FoamToC Read(IOpenFoamEngine? engine, EngineRunContext? ctx,
        IReadOnlyList<string>? extraLibs = null, int timeoutMinutes = 5)
    {
        if (engine == null || ctx == null) return FoamToC.Unavailable("no engine");
        string key = ToolchainKey(engine, ctx.Profile);
        // The libraries enter the key in their given order, so the same set given in another order
        // is probed again.
        if (extraLibs != null && extraLibs.Count > 0) key = key + "|libs:" + string.Join(",", extraLibs);
        if (Cache.TryGetValue(key, out var cached)) return cached;
        FoamToC result;
        // extraLibs may be null here; CommandWithLibs handles that and returns the plain command.
        try { result = FoamToC.ParseAll(engine.RunHeadless(ctx, new[] { CommandWithLibs(extraLibs!) }, timeoutMinutes)); }
        catch (Exception ex) { return FoamToC.Unavailable("foamToC could not be run: " + ex.Message); }
        // An unreadable answer is not cached: the next run may find the toolchain installed.
        if (result.IsAvailable) Cache[key] = result;
        return result;
    }

    /// Forget the cache.
    public static void Clear() => Cache.Clear();
}
