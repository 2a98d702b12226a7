using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex;

/// <summary>
/// Numerics altitude as a normalized weighting of three terms: accuracy alpha,
/// robustness beta and speed gamma, with alpha + beta + gamma = 1.
/// </summary>
/// <param name="Accuracy">alpha: weight on the accuracy corner.</param>
/// <param name="Robustness">beta: weight on the robustness corner.</param>
/// <param name="Speed">gamma: weight on the speed corner.</param>
public readonly record struct NumericsWeights(double Accuracy, double Robustness, double Speed)
{
    /// <summary>Largest distance from a named rung that still snaps to it.</summary>
    public const double SnapRadius = 0.08;

    public static readonly NumericsWeights AccuracyCorner = new(1, 0, 0);
    public static readonly NumericsWeights RobustnessCorner = new(0, 1, 0);
    public static readonly NumericsWeights SpeedCorner = new(0, 0, 1);

    /// <summary>Named rungs 1..5, from the accuracy corner to the robustness corner.</summary>
    public static readonly IReadOnlyDictionary<int, NumericsWeights> NamedPoints = new Dictionary<int, NumericsWeights>
    {
        [1] = AccuracyCorner,
        [2] = new(0.75, 0.25, 0),
        [3] = new(0.50, 0.50, 0),
        [4] = new(0, 0.50, 0.50),
        [5] = RobustnessCorner,
    };

    /// <summary>Default numerics altitude - level 4, half robustness and half speed.</summary>
    public static NumericsWeights Default => ForLevel(4);

    /// <summary>
    /// Out-of-range levels clamp instead of throwing, so 0 gives rung 1 and 9 gives rung 5.
    /// </summary>
    public static NumericsWeights ForLevel(int level) => NamedPoints[Math.Clamp(level, 1, 5)];

    /// <summary>
    /// The weights scaled to sum 1. Negative or NaN components clamp to zero; a
    /// degenerate all-zero triple - reachable through the public record constructor and
    /// with-expressions - normalizes to <see cref="Default"/>.
    /// </summary>
    public NumericsWeights Normalized
    {
        get
        {
            // Negative and NaN weights count as zero, so (-1, 2, 2) normalizes to (0, 0.5, 0.5).
            static double Clamp(double v) => double.IsNaN(v) || v < 0 ? 0 : v;

            var a = Clamp(Accuracy);
            var b = Clamp(Robustness);
            var c = Clamp(Speed);
            var sum = a + b + c;
            // Example: (1, 3, 0) sums to 4 and becomes (0.25, 0.75, 0).
            return sum > 0 ? new NumericsWeights(a / sum, b / sum, c / sum) : Default;
        }
    }

    /// <summary>Euclidean distance between the normalized triples.</summary>
    public double DistanceTo(NumericsWeights other)
    {
        // Both sides are normalized first, so scale does not matter: (2, 2, 0) is at distance 0
        // from rung 3.
        var a = Normalized;
        var b = other.Normalized;
        var da = a.Accuracy - b.Accuracy;
        var db = a.Robustness - b.Robustness;
        var dc = a.Speed - b.Speed;
        return Math.Sqrt(da * da + db * db + dc * dc);
    }

    /// <summary>The nearest named altitude and the distance to it.</summary>
    public int NearestLevel(out double distance)
    {
        // Level 4 is the fallback when no distance compares below infinity, for example when an
        // infinite component makes the normalized weights NaN.
        var best = 4;
        distance = double.PositiveInfinity;
        foreach (var (level, ruler) in NamedPoints)
        {
            var d = DistanceTo(ruler);
            // A strict comparison keeps the earlier-enumerated rung on a tie.
            if (d < distance)
            {
                distance = d;
                best = level;
            }
        }

        return best;
    }

    /// <summary>The named altitude this mix rounds to, or null when it is farther than <see cref="SnapRadius"/> from every rung.</summary>
    public int? SnappedLevel => NearestLevel(out var distance) is var level && distance <= SnapRadius ? level : null;

    /// <summary>Which corner this mix leans to - the largest weight wins.</summary>
    public NumericsCorner Region
    {
        get
        {
            var n = Normalized;
            // Ties favour robustness, then speed over accuracy, so rung 3 (0.5, 0.5, 0) and rung 4
            // (0, 0.5, 0.5) both report Robustness.
            if (n.Robustness >= n.Accuracy && n.Robustness >= n.Speed)
            {
                return NumericsCorner.Robustness;
            }

            return n.Speed >= n.Accuracy ? NumericsCorner.Speed : NumericsCorner.Accuracy;
        }
    }

    /// <summary>
    /// Returns the stored component, not the normalized one. Any corner value other than Accuracy
    /// or Robustness reads Speed.
    /// </summary>
    public double this[NumericsCorner corner] => corner switch
    {
        NumericsCorner.Accuracy => Accuracy,
        NumericsCorner.Robustness => Robustness,
        _ => Speed,
    };

    /// <summary>Canonical CLI form of the normalized triple: "a,r,s"; up to three decimals, so a 1:3 split is "0.25,0.75,0".</summary>
    public override string ToString()
    {
        var n = Normalized;
        // Rounds to three decimals and drops trailing zeros, so thirds print as
        // "0.333,0.333,0.333" and need not sum to exactly 1.
        return string.Join(",", new[] { n.Accuracy, n.Robustness, n.Speed }
            .Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
    }

    /// <summary>Human form, e.g. "A 25 % · R 75 % · S 0 %" - whole percentages.</summary>
    public string Describe()
    {
        var n = Normalized;
        return $"A {Percent(n.Accuracy)} · R {Percent(n.Robustness)} · S {Percent(n.Speed)}";
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 0.125 gives "12 %". Thirds give 33 each, so the
    /// percentages need not add to 100.
    /// </summary>
    internal static string Percent(double v) => ((int)Math.Round(v * 100)).ToString(CultureInfo.InvariantCulture) + " %";

    /// <summary>
    /// Strictly parses the altitude spelling: a bare number 1..5 (a named rung), or
    /// accuracy,robustness,speed - three finite non-negative reals, not all zero.
    /// Accepts exactly three fields. A valid input that names no altitude still
    /// parses - <see cref="SnappedLevel"/> tells them apart.
    /// </summary>
    public static bool TryParse(string text, out NumericsWeights weights)
    {
        // Failure also leaves the output at Default, never at a partial value.
        weights = Default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        // Integers are tried first so that "3" means rung 3. "3.0" is not an integer and, being a
        // single field, is rejected below.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
        {
            if (level < 1 || level > 5)
            {
                return false;
            }

            weights = ForLevel(level);
            return true;
        }

        // Runs of separators collapse, so "1, 0, 0" and "1;;0 0" both give three fields.
        var fields = trimmed.Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length != 3)
        {
            return false;
        }

        var values = new double[3];
        for (var i = 0; i < 3; i++)
        {
            // Overflowing input such as "1e400" parses to infinity and is rejected here.
            if (!double.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || double.IsNaN(values[i]) || double.IsInfinity(values[i]) || values[i] < 0)
            {
                return false;
            }
        }

        // All zero is rejected rather than allowed to normalize to Default.
        if (values[0] + values[1] + values[2] <= 0)
        {
            return false;
        }

        // The triple is stored normalized, so ToString of the result round-trips through TryParse.
        weights = new NumericsWeights(values[0], values[1], values[2]).Normalized;
        return true;
    }
}
