using System.Globalization;

namespace GalsaNex;

// A single scalar from a dictionary entry; a leading "uniform" is dropped before parsing.
public static class FoamScalar
{
    public static bool TryRead(Foamonary dict, string key, out double value)
    {
        value = 0;
        if (dict is null || !dict.TryGetText(key, out var raw) || string.IsNullOrWhiteSpace(raw)) return false;
        // Removes "uniform" wherever it appears, not only at the start. Text that still is not a
        // number returns false with value 0.
        raw = raw.Replace("uniform", "").Trim();
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
