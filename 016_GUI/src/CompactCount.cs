namespace GUI;

/// <summary>
/// Short form for the counts shown inside bricks: below a thousand as is,
/// then with one decimal and a k or M suffix.
/// </summary>
public static class CompactCount
{
    public static string Format(int count) => Format((long)count);

    /// <summary>
    /// For example 999 gives "999", 1,500 gives "1.5k" and -2,000,000 gives "-2.0M". The decimal
    /// separator follows the current culture.
    /// </summary>
    public static string Format(long count)
    {
        var sign = count < 0 ? "-" : string.Empty;
        var magnitude = global::System.Math.Abs(count);

        if (magnitude < 1_000)
        {
            return $"{sign}{magnitude}";
        }

        if (magnitude < 1_000_000)
        {
            return $"{sign}{(magnitude / 1_000.0):0.0}k";
        }

        return $"{sign}{(magnitude / 1_000_000.0):0.0}M";
    }
}
