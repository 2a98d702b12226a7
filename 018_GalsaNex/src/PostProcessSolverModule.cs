namespace GalsaNex;
using System.IO;

/// <summary>
/// Names the solver module a case was set up to run — and only that.
/// </summary>
/// <remarks>
/// A function object that
/// derives something from the momentum transport (<c>forces</c>, <c>yPlus</c>) finds its
/// model only when the process knows the case's module. Passing a module the case never
/// used is not neutral — it changes behaviour the case named neither —
/// so the flag comes from <c>system/controlDict</c> or not at all.
/// </remarks>
public static class PostProcessSolverModule
{
    /// <summary>
    /// The module the case's <c>system/controlDict</c> names, or <c>""</c> when it
    /// names none.
    /// </summary>
    /// <remarks>
    /// A <c>solver</c> entry wins; otherwise the first <c>application</c> entry is used.
    /// </remarks>
    public static string ForCase(string? caseDir)
    {
        if (string.IsNullOrEmpty(caseDir)) return string.Empty;
        var path = Path.Combine(caseDir, "system", "controlDict");
        if (!File.Exists(path)) return string.Empty;
        try
        {
            string? application = null;
            // Util.CleanLinesForParsing is the only preprocessing done here; a line that is not a
            // single "key value;" pair is skipped below.
            foreach (var line in Util.CleanLinesForParsing(File.ReadAllLines(path)))
            {
                var trimmed = line.Trim();
                if (!trimmed.EndsWith(';')) continue;
                trimmed = trimmed[..^1].Trim();
                var ws = trimmed.IndexOfAny([' ', '\t']);
                // A negative index means the line has no whitespace, and zero means it starts with
                // a key of length zero; neither is a key/value pair.
                if (ws <= 0) continue;
                var key = trimmed[..ws];
                var value = trimmed[(ws + 1)..].Trim();
                // Only a bare identifier is accepted, so a quoted, macro or list value never
                // reaches the -solver flag.
                if (!IsModuleName(value)) continue;
                // Returns at once, so a solver entry wins even when an application entry came
                // earlier in the file.
                if (key == "solver") return value;
                // The ??= assignment keeps the first application entry and ignores any later one.
                if (key == "application") application ??= value;
            }
            return application ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// <c>"-solver &lt;module&gt; "</c> for a function object whose type needs the case's
    /// momentum-transport model, or <c>""</c> for any that does not — and for one whose
    /// case names no module.
    /// </summary>
    /// <remarks>
    /// The trailing space lets a gated and an ungated command build the same way; the
    /// empty one contributes nothing.
    /// </remarks>
    public static string FlagFor(string? functionObjectType, string? caseDir)
    {
        if (!FunctionObjectReplay.For(functionObjectType).RequiresSolverModule)
            return string.Empty;
        return Flag(ForCase(caseDir));
    }

    /// <summary>The same flag, for a module already read.</summary>
    public static string Flag(string? module) =>
        string.IsNullOrWhiteSpace(module) ? string.Empty : "-solver " + module.Trim() + " ";

    /// <summary>
    /// The reason a function object cannot be run over an already-solved case — a
    /// non-replayable object, or a module object whose case names no module — or
    /// <c>null</c> for one that can.
    /// </summary>
    public static string? Refuse(string? functionObjectType, string? caseDir)
    {
        var verdict = FunctionObjectReplay.For(functionObjectType);
        // A NotReplayable verdict is final, whatever the case names.
        if (verdict.Kind == ReplayKind.NotReplayable)
            return "'" + functionObjectType
                + "' cannot be run over an already-solved case: " + verdict.Why;
        if (!verdict.RequiresSolverModule) return null;
        // An object that needs the module can run only when the case itself names one.
        if (!string.IsNullOrEmpty(ForCase(caseDir))) return null;
        return "'" + functionObjectType
            + "' needs the case's solver module (-solver), but system/controlDict names "
            + "neither a 'solver' nor an 'application'. Without it OpenFOAM aborts on "
            + "\"No valid model for viscous stress calculation\".";
    }

    private static bool IsModuleName(string s)
    {
        // The value must start with a letter and contain only letters, digits and underscores.
        if (string.IsNullOrEmpty(s) || !char.IsLetter(s[0])) return false;
        foreach (var c in s)
            if (!char.IsLetterOrDigit(c) && c != '_') return false;
        return true;
    }
}
