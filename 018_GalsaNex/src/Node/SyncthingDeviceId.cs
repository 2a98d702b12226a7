using System.Linq;

namespace GalsaNex.Node;

// A Syncthing device ID: 56 base32 characters, grouped.
public static class SyncthingDeviceId
{
    // Syncthing writes it upper-case, with a dash every seven characters, e.g.
    // MFZWI3D-BONSGYC-YLTMRWG-C43ENR5-QXGZDMM-FZWI3DP-BONSGYY-LTMRWAD.
    public static string? Normalize(string? value)
    {
        // Null, empty or blank input gives null rather than an exception.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Dashes and whitespace anywhere are dropped before the length check, so any grouping and
        // case is accepted.
        var raw = new string(value.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        if (raw.Length != 56 || !raw.All(c => c is >= 'A' and <= 'Z' or >= '2' and <= '7')) return null;
        return string.Join("-", Enumerable.Range(0, 8).Select(i => raw.Substring(i * 7, 7)));
    }

    /// <summary>
    /// Two invalid IDs are never the same, even if the strings are equal.
    /// </summary>
    public static bool Same(string? a, string? b) => Normalize(a) is { } x && x == Normalize(b);
}
