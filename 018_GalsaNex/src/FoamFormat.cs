using System.Globalization;

namespace GalsaNex;

/// <summary>
/// The smallest shared notion of writing values so the generated case is
/// readable by <c>foamDictionary</c>: every number in an OpenFOAM dictionary
/// is parsed with the ordinary C locale.
/// </summary>
public static class FoamFormat {
    /// <summary>
    /// Interpolates with the invariant culture, for the formatting this file
    /// does not introduce (names, indices, identifiers).
    /// </summary>
    public static string Inv(FormattableString s) => FormattableString.Invariant(s);

    /// <summary>
    /// A value of a dictionary. <c>"R"</c> round-trips every double exactly,
    /// and a decimal comma would fail to parse on a German Windows.
    /// </summary>
    public static string Num(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// A <c>(x y z)</c> vector literal.
    /// </summary>
    public static string Vector(double x, double y, double z)
        => Inv($"({x} {y} {z})");
}
