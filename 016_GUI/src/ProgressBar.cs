using System;
using System.Globalization;

namespace GUI;

/// <summary>
/// A fixed-width text progress bar — <c>███░░░░░░░ 30%</c> — for showing progress
/// as text where drawing it is not an option.
///
/// The filled and empty cells differ by a single character — █ against ░ — rather
/// than by a colour the eye misses.
/// </summary>
public static class ProgressBar
{
    public const char Filled = '█';
    public const char Empty = '░';

    /// <summary>Ten cells: coarse enough to read at a glance, fine enough to move.</summary>
    public const int DefaultCells = 10;

    /// <summary>The bar, the percentage, and nothing else.</summary>
    public static string Text(double fraction, int cells = DefaultCells)
    {
        // At least one cell, so the bar always has something to show.
        if (cells < 1)
            cells = 1;
        // NaN would survive Math.Clamp, so it is mapped to zero first.
        if (double.IsNaN(fraction))
            fraction = 0;
        fraction = Math.Clamp(fraction, 0.0, 1.0);

        // Truncate both the filled run and the percentage, so the bar never runs ahead of the work.
        var filled = (int)(fraction * cells);
        // After clamping fraction ≤ 1, so filled cannot exceed cells; this is a guard only.
        if (filled > cells)
            filled = cells;

        // Truncated like the bar: 0.999 shows 99%, and 100% only when the work is fully done.
        var percent = (int)(fraction * 100.0);
        return new string(Filled, filled)
               + new string(Empty, cells - filled)
               + " "
               + percent.ToString(CultureInfo.InvariantCulture)
               + "%";
    }

    /// <summary>The bar with a label before it — "Brightness ███░░░░░░░ 30%".</summary>
    public static string Text(string? label, double fraction, int cells = DefaultCells)
        => string.IsNullOrEmpty(label)
            ? Text(fraction, cells)
            : label + " " + Text(fraction, cells);

    /// <summary>The bar for "k of n" — the form a sweep wants.</summary>
    public static string Text(string label, int done, int total, int cells = DefaultCells)
    {
        // With total zero or negative the bar shows empty and the label carries no count; done
        // above total still clamps to full.
        var fraction = total > 0 ? (double)done / total : 0.0;
        var head = total > 0
            ? $"{label} {done.ToString(CultureInfo.InvariantCulture)}/{total.ToString(CultureInfo.InvariantCulture)}"
            : label;
        return Text(head, fraction, cells);
    }

    /// <summary>The bar at its widest — for measuring how much text to reserve.</summary>
    public static string Widest(string? label, int cells = DefaultCells)
        => Text(label, 1.0, cells);
}
