using System;

namespace Radiance;

/// <summary>
/// The five-bin thermal stress scale for Heat Index (NWS): caution .. extreme
/// danger. Shared by every metric that uses this scale.
/// </summary>
public static class HeatIndex
{
    /// <summary>
    /// These are the Fahrenheit cut-offs 80, 90, 103 and 125 °F in Celsius; for example (80 - 32) ×
    /// 5/9 = 26.6667.
    /// </summary>
    public const double CautionC = 26.6667;
    public const double ExtremeCautionC = 32.2222;
    public const double DangerC = 39.4444;
    public const double ExtremeDangerC = 51.6667;

    /// <summary>0 = no heat stress .. 4 = extreme danger (Celsius).</summary>
    public static int ThermalStressCategory(double heatIndexC)
    {
        // Lower bounds are inclusive, so 32.2222 °C is already "extreme caution".
        if (heatIndexC < CautionC) return 0;
        if (heatIndexC < ExtremeCautionC) return 1;
        if (heatIndexC < DangerC) return 2;
        if (heatIndexC < ExtremeDangerC) return 3;
        return 4;
    }

    public static string CategoryName(int category) => category switch
    {
        <= 0 => "no heat stress",
        1 => "caution",
        2 => "extreme caution",
        3 => "danger",
        _ => "extreme danger",
    };

    public static int[] Categories => new[] { 0, 1, 2, 3, 4 };

    public static string[] Labels => new[]
    {
        "< 26.7°C\nNo heat\nstress",
        "26.7 to 32.2°C\nCaution",
        "32.2 to 39.4°C\nExtreme\ncaution",
        "39.4 to 51.7°C\nDanger",
        ">= 51.7°C\nExtreme\ndanger",
    };

    /// <summary>
    /// Label positions inside each bin; the end bins have no bound on one side, so 20 and 56 are
    /// set by hand.
    /// </summary>
    public static double[] Anchors => new[] { 20.0, 29.5, 35.8, 45.5, 56.0 };
}
