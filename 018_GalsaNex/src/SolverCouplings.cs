namespace GalsaNex;

/// <summary>
/// Which pressure-velocity coupling the wind field is solved with, given as a name or as an
/// index into <see cref="All"/>.
/// </summary>
public static class SolverCouplings
{
    public const string Simple = "SIMPLE";
    public const string Simplec = "SIMPLEC";
    public const string Pimple = "PIMPLE";

    /// <summary>The supported algorithms; their order gives the accepted integer indices.</summary>
    public static readonly string[] All = [ Simple, Simplec, Pimple ];

    public static bool IsTransient(string algorithm)
        => string.Equals(algorithm, Pimple, StringComparison.OrdinalIgnoreCase);

    public static bool TryResolve(string text, out string algorithm)
    {
        algorithm = Simple;
        // On any failure the output stays SIMPLE, so callers can use it as a fallback.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();
        if (Array.Exists(All, a => string.Equals(a, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            // This returns the canonical spelling, so "pimple" resolves to "PIMPLE".
            algorithm = Array.Find(All, a => string.Equals(a, trimmed, StringComparison.OrdinalIgnoreCase))!;
            return true;
        }
        // Indices follow All, so "2" means PIMPLE. Values like -1 or 3 fail.
        if (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var index)
            && index >= 0 && index < All.Length)
        {
            algorithm = All[index];
            return true;
        }
        return false;
    }
}
