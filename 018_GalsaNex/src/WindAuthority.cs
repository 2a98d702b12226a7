namespace GalsaNex;

using System;

/// <summary>
/// Selects which authority's wind-comfort rules the Wind Report is checked against.
/// Every check is specific to that authority's CFD method statement — a different authority
/// is a different selection, which runs only its own checks and reports only its own
/// merits diagnostics. Nothing changes unless an authority is selected.
/// </summary>
public enum WindAuthority
{
    /// <summary>No rules — the report carries no "meets / fails" statement and no city limits apply.</summary>
    None = 0,

    /// <summary>City of London — CFD Wind Report Requirements, 06 August 2019, matching method statement.</summary>
    CityOfLondon2019,
}

public static class WindAuthorities
{
    /// <summary>
    /// Label order must match the enum values, since the index is cast straight to WindAuthority.
    /// </summary>
    public static readonly string[] Labels = { "None", "City of London (2019)" };

    public static string Label(WindAuthority a) =>
        (int)a >= 0 && (int)a < Labels.Length ? Labels[(int)a] : a.ToString();

    /// <summary>Maps a label, an enum name or an index to an authority. Index order is the
    /// enum order, which is what the headless --wind-authority flag uses.</summary>
    public static bool TryResolve(string text, out WindAuthority authority)
    {
        authority = WindAuthority.None;
        string s = text?.Trim();
        // Null or blank input succeeds as None rather than failing.
        if (string.IsNullOrEmpty(s)) return true;  // empty leaves "None" in place
        for (int i = 0; i < Labels.Length; i++)
            if (string.Equals(Labels[i], s, StringComparison.OrdinalIgnoreCase))
            { authority = (WindAuthority)i; return true; }
        // IsDefined rejects numeric strings that Enum.TryParse accepts but that name no member.
        if (Enum.TryParse<WindAuthority>(s, true, out authority) && Enum.IsDefined(typeof(WindAuthority), authority))
            return true;
        // Lenient aliases — anything else must resolve to something, or no authority applies.
        string compact = s.Replace(" ", "").ToLowerInvariant();
        if (compact == "col" || compact == "london" || compact == "cityoflondon")
        { authority = WindAuthority.CityOfLondon2019; return true; }
        // Numeric indices are only reached here after the name and alias checks miss.
        if (int.TryParse(s, out int n) && n >= 0 && n < Labels.Length)
        { authority = (WindAuthority)n; return true; }
        // Any text that matches nothing returns false and leaves None.
        authority = WindAuthority.None;
        return false;
    }
}
