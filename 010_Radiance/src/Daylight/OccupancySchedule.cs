using System;
using System.Collections.Generic;
using System.Linq;

namespace Radiance.Daylight;

/// <summary>
/// Hour-of-year occupancy masks for annual daylight metrics, which are
/// defined only over occupied hours.
/// <para>Hours are non-leap-year indices 0..8759 with hour 0 = 1 January
/// 00:00.</para>
/// </summary>
public sealed class OccupancySchedule
{
    /// <summary>
    /// Non-leap year; a leap-year matrix's last 24 hours read as unoccupied.
    /// </summary>
    public const int HoursPerYear = 8760;

    readonly bool[] _occupied;

    OccupancySchedule(bool[] occupied, string description)
    {
        // The array is held without copying; FromMask copies before passing it in, and Daily
        // builds a fresh one.
        _occupied = occupied;
        Description = description;
        OccupiedHours = occupied.Count(v => v);
    }

    public int OccupiedHours { get; }

    /// <summary>Human-readable, e.g. "08:00-18:00 daily, all year" — the
    /// schedule is part of any number's provenance.</summary>
    public string Description { get; }

    /// <summary>
    /// Out-of-range hours read as unoccupied rather than throwing.
    /// </summary>
    public bool IsOccupied(int hourOfYear) =>
        hourOfYear >= 0 && hourOfYear < _occupied.Length && _occupied[hourOfYear];

    /// <summary>Occupied between hours <paramref name="startHour"/> (inclusive)
    /// and <paramref name="endHour"/> (exclusive) of every day.</summary>
    public static OccupancySchedule Daily(int startHour, int endHour)
    {
        if (startHour < 0 || startHour > 24) throw new ArgumentOutOfRangeException(nameof(startHour));
        if (endHour < 0 || endHour > 24) throw new ArgumentOutOfRangeException(nameof(endHour));
        // The window cannot wrap past midnight; a night shift needs FromMask.
        if (endHour <= startHour)
            throw new ArgumentException(
                $"Occupied window must be non-empty: got {startHour}:00 to {endHour}:00.", nameof(endHour));

        var mask = new bool[HoursPerYear];
        for (int h = 0; h < HoursPerYear; h++)
        {
            // Every day has the same hours, so daylight saving is not modelled.
            int hourOfDay = h % 24;
            mask[h] = hourOfDay >= startHour && hourOfDay < endHour;
        }
        return new OccupancySchedule(mask, $"{startHour:00}:00-{endHour:00}:00 daily, all year");
    }

    /// <summary>08:00–18:00 daily.</summary>
    public static OccupancySchedule Default => Daily(8, 18);

    /// <summary>A schedule from an explicit per-hour mask covering the
    /// whole year.</summary>
    /// <exception cref="ArgumentException">If the mask is not 8760 hours.</exception>
    public static OccupancySchedule FromMask(IReadOnlyList<bool> mask, string description)
    {
        if (mask is null) throw new ArgumentNullException(nameof(mask));
        if (mask.Count != HoursPerYear)
            throw new ArgumentException(
                $"An occupancy mask must cover all {HoursPerYear} hours of the year, got {mask.Count}.", nameof(mask));
        var copy = new bool[HoursPerYear];
        for (int i = 0; i < HoursPerYear; i++) copy[i] = mask[i];
        return new OccupancySchedule(copy,
            string.IsNullOrWhiteSpace(description) ? "custom schedule" : description);
    }

    /// <summary>The schedule together with how much of the year counted —
    /// "08:00-18:00 daily, all year (3650 h)".</summary>
    public string Describe() => $"{Description} ({OccupiedHours} h)";
}
