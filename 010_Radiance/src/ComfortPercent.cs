namespace Radiance;

/// <summary>
/// The five-bin thermal stress scale for comfort as a percentage of the year
/// -- rarely / seldom / sometimes / mostly / predominantly comfortable, with
/// cut-offs at 20/40/60/80 %. Shared by every metric that is categorised as a
/// percentage of a reference comfortable.
/// </summary>
public static class ComfortPercent
{
    public const double RarelyPct = 20.0;
    public const double SeldomPct = 40.0;
    public const double SometimesPct = 60.0;
    public const double MostlyPct = 80.0;

    /// <summary>0 = rarely .. 4 = predominantly comfortable (percentages in 0..100).</summary>
    public static int ThermalStressCategory(double comfortPct)
    {
        // Cut-offs are lower-inclusive: exactly 20 % is already "seldom", and exactly 80 % is
        // "predominantly".
        if (comfortPct < RarelyPct) return 0;
        if (comfortPct < SeldomPct) return 1;
        if (comfortPct < SometimesPct) return 2;
        if (comfortPct < MostlyPct) return 3;
        return 4;
    }

    /// <summary>
    /// Out-of-range categories clamp: negatives read as the lowest bin, anything above 3 as the
    /// highest.
    /// </summary>
    public static string CategoryName(int category) => category switch
    {
        <= 0 => "rarely comfortable",
        1 => "seldom comfortable",
        2 => "sometimes comfortable",
        3 => "mostly comfortable",
        _ => "predominantly comfortable",
    };

    /// <summary>
    /// A fresh array on every read, so callers may modify the result without affecting later
    /// readers.
    /// </summary>
    public static int[] Categories => new[] { 0, 1, 2, 3, 4 };

    public static string[] Labels => new[]
    {
        "< 20%\nRarely\ncomfortable",
        "20 to 40%\nSeldom\ncomfortable",
        "40 to 60%\nSometimes\ncomfortable",
        "60 to 80%\nMostly\ncomfortable",
        ">= 80%\nPredominantly\ncomfortable",
    };

    /// <summary>
    /// Each anchor is the middle of its bin (10 for 0..20, 30 for 20..40); the top anchor assumes a
    /// 100 % ceiling.
    /// </summary>
    public static double[] Anchors => new[] { 10.0, 30.0, 50.0, 70.0, 90.0 };
}
