using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GUI;

/// <summary>Parsing, formatting and arithmetic for a point held as three non-negative weights.</summary>
public static class TriangleWeights
{
    /// <summary>Reads three non-negative numbers separated by commas, semicolons or blanks, normalised to sum to one.</summary>
    public static bool TryParse(string? text, out (double, double, double) weights)
    {
        // On any failure weights stays default, (0,0,0).
        weights = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Commas and blanks both separate, so "1, 2, 3" yields three parts because empty entries
        // are removed.
        var parts = text.Trim().Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
            return false;

        var values = new double[3];
        for (var index = 0; index < 3; index++)
        {
            // Invariant culture: a comma is never a decimal mark here, only a separator.
            if (!double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]))
                return false;
            if (double.IsNaN(values[index]) || double.IsInfinity(values[index]) || values[index] < 0)
                return false;
        }

        var sum = values[0] + values[1] + values[2];
        // Written as !(sum > 0) so an all-zero triple is refused; a NaN sum would also be refused.
        if (!(sum > 0))
            return false;

        // Example: "2,1,1" becomes (0.5, 0.25, 0.25).
        weights = (values[0] / sum, values[1] / sum, values[2] / sum);
        return true;
    }

    /// <summary>The normalised weights joined by commas, up to three decimals each.</summary>
    public static string Format((double, double, double) w)
    {
        var (a, b, c) = Normalize(w);
        // "0.###" drops trailing zeros, so (0.5, 0.25, 0.25) formats as "0.5,0.25,0.25"; the
        // rounded parts may not sum exactly to one.
        return string.Join(",", new[] { a, b, c }.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)));
    }

    /// <summary>Clamps negatives and NaN to zero and scales the weights to sum to one; all zero stays all zero.</summary>
    public static (double, double, double) Normalize((double, double, double) w)
    {
        // Clamping before summing means a negative weight cannot cancel a positive one.
        var a = Math.Max(0, double.IsNaN(w.Item1) ? 0 : w.Item1);
        var b = Math.Max(0, double.IsNaN(w.Item2) ? 0 : w.Item2);
        var c = Math.Max(0, double.IsNaN(w.Item3) ? 0 : w.Item3);
        var sum = a + b + c;
        // Also catches a positive-infinity input, whose division would yield NaN.
        if (!(sum > 0))
            return (0, 0, 0);
        return (a / sum, b / sum, c / sum);
    }

    /// <summary>The Euclidean distance between two normalised weight triples.</summary>
    public static double Distance((double, double, double) p, (double, double, double) q)
    {
        // Both sides are normalised, so unnormalised triples compare by proportion: (2,0,0) and
        // (1,0,0) are distance 0.
        p = Normalize(p);
        q = Normalize(q);
        var da = p.Item1 - q.Item1;
        var db = p.Item2 - q.Item2;
        var dc = p.Item3 - q.Item3;
        return Math.Sqrt(da * da + db * db + dc * dc);
    }

    /// <summary>A readout such as "A 50 % · B 25 % · C 25 %".</summary>
    public static string Describe((double, double, double) w, IReadOnlyList<string> labels)
    {
        static string Pct(double v) =>
            ((int)Math.Round(v * 100)).ToString(CultureInfo.InvariantCulture) + " %";

        var (a, b, c) = Normalize(w);
        return $"{labels[0]} {Pct(a)} · {labels[1]} {Pct(b)} · {labels[2]} {Pct(c)}";
    }
}
