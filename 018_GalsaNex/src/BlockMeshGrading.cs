using System.Collections.Generic;
using System.Globalization;

namespace GalsaNex;

/// <summary>
/// blockMeshDict grading for the localized domain. A refined axis is split into a
/// cell-expansion zone, a constant-size zone around the building, and another
/// expansion zone.
/// </summary>
public static class BlockMeshGrading
{
    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Segments (span fraction, cell fraction, expansion ratio) of a refined axis whose
    /// constant-size zone spans the fractions <paramref name="f1"/> to <paramref name="f2"/>.
    /// </summary>
    public static List<(double Span, double Cells, double Ratio)> RefinementSegments(
        double f1, double f2, double expansion = 5.0)
    {
        // An expansion below one would invert the grading direction, so it is raised to at least
        // 1.
        double depth = System.Math.Max(1.0, expansion);
        // Capping f1 at 0.90 leaves room for the constant-size span that follows it.
        f1 = System.Math.Clamp(f1, 0.0, 0.90);
        f2 = System.Math.Clamp(f2, f1, 1.0);
        double minMiddleSpan = System.Math.Min(0.08, 1.0 - f1);
        // A building narrower than the minimum span is widened symmetrically about its centre, and
        // the centre is clamped so the widened span stays inside [0,1].
        if (f2 - f1 < minMiddleSpan)
        {
            double mid = System.Math.Clamp((f1 + f2) * 0.5, minMiddleSpan,
                1.0 - minMiddleSpan);
            f1 = mid - minMiddleSpan * 0.5;
            f2 = mid + minMiddleSpan * 0.5;
        }
        double leftExtent = f1;
        double rightExtent = 1.0 - f2;
        const double edgeThreshold = 0.03;
        bool leftZone = leftExtent > edgeThreshold;
        bool rightZone = rightExtent > edgeThreshold;
        // Edge zones too thin to grade are folded into the constant-size span.
        double constantSpan = f2 - f1 + (leftZone ? 0.0 : leftExtent)
            + (rightZone ? 0.0 : rightExtent);
        // For expansion 5 the mean cell size in an expansion zone is (1+5)/2 = 3 times the
        // constant cell size, so that zone needs a third as many cells per unit length.
        double averageRegionRatio = (1.0 + depth) * 0.5;
        double leftRatio = leftZone
            ? leftExtent / constantSpan / averageRegionRatio
            : 0.0;
        double rightRatio = rightZone
            ? rightExtent / constantSpan / averageRegionRatio
            : 0.0;
        // Cell fractions are normalized so they sum to 1. Example: f1 = 0.4, f2 = 0.6, expansion 5
        // gives left and right ratios 0.4/0.2/3 ≈ 0.667, a middle share of 1/2.333 ≈ 0.4286 and
        // about 0.2857 on each side.
        double total = 1.0 / (1.0 + leftRatio + rightRatio);
        // This value is the left zone's cell fraction despite its name.
        double middleFraction = total * leftRatio;
        double rightFraction = total * rightRatio;

        var segments = new List<(double Span, double Cells, double Ratio)>(3);
        if (leftZone)
            segments.Add((leftExtent, middleFraction, 1.0 / depth));
        segments.Add((constantSpan, total, 1.0));
        if (rightZone)
            segments.Add((rightExtent, rightFraction, depth));
        return segments;
    }

    /// <summary>
    /// Writes one segment per non-empty zone. The left zone uses the ratio 1/expansion
    /// (cells shrink toward the constant-size zone), the right zone the ratio expansion.
    /// </summary>
    public static string RefinementBiasedAxis(double f1, double f2, double expansion = 5.0)
    {
        var strings = new List<string>(3);
        foreach (var (span, cells, ratio) in
            RefinementSegments(f1, f2, expansion))
        {
            strings.Add($"({F(span)} {F(cells)} {F(ratio)})");
        }
        return "( " + string.Join(" ", strings) + " )";
    }

    /// <summary>
    /// The ordered fractional node coordinates of an axis graded by
    /// <see cref="RefinementBiasedAxis"/>, beginning at the left boundary and ending at
    /// the right boundary.
    /// </summary>
    public static List<double> AxisNodeFractions(
        double f1, double f2, double expansion, int totalCells)
    {
        var fractions = new List<double> { 0.0 };
        if (totalCells < 1)
        {
            fractions.Add(1.0);
            return fractions;
        }
        double covered = 0.0;
        List<(double Span, double Cells, double Ratio)> segments =
            RefinementSegments(f1, f2, expansion);
        foreach (var (span, fraction, ratio) in segments)
        {
            // Every zone keeps at least one cell even if its rounded share is zero, so the counts
            // may not sum exactly to totalCells.
            int n = System.Math.Max(1, (int)System.Math.Round(fraction * totalCells));
            // The per-cell growth q is the (n-1)th root of the end-to-end ratio, matching
            // OpenFOAM's last/first convention.
            double q = n == 1 || System.Math.Abs(ratio - 1.0) < 1e-9
                ? 1.0
                : System.Math.Pow(ratio, 1.0 / (n - 1));
            // The first cell comes from the geometric series sum: span = first·(1-qⁿ)/(1-q).
            double first = System.Math.Abs(q - 1.0) < 1e-9
                ? span / n
                : span * (1.0 - q) / (1.0 - System.Math.Pow(q, n));
            for (int c = 0; c < n; c++)
            {
                covered += first;
                // Rounding drift can push the running total past 1, so each node is capped at the
                // right boundary.
                fractions.Add(System.Math.Min(1.0, covered));
                first *= q;
            }
        }
        // Rounding can leave the last node short of 1, so the boundary is appended explicitly.
        if (fractions[^1] < 1.0)
            fractions.Add(1.0);
        return fractions;
    }

    /// <summary>Single-ratio OpenFOAM grading. A ratio greater than one grows cells from start to end.</summary>
    public static string SingleRatioAxis(double expansion) =>
        F(System.Math.Max(0.01, expansion));

    /// <summary>
    /// Largest cell count for one axis whose first cell is no smaller than
    /// <paramref name="firstCell"/> under the given grading (OpenFOAM expansion is
    /// last/first). Without grading this is floor(length / firstCell), at least 1.
    /// </summary>
    public static int GeometricDivisions(double length, double firstCell, double grading)
    {
        // Non-positive input yields a single cell instead of throwing.
        if (length <= 0 || firstCell <= 0) return 1;
        int n = System.Math.Max(1, (int)(length / firstCell));
        if (grading <= 1.000000001 || n <= 1) return n;
        // Grading shrinks the first cell below length/n, so the loop lowers n until the first cell
        // meets the minimum size.
        for (int n2 = n; n2 >= 2; n2--)
        {
            double q = System.Math.Pow(grading, 1.0 / (n2 - 1));
            double first = length * (q - 1.0) / (System.Math.Pow(q, n2) - 1.0);
            if (first >= firstCell) return n2;
        }
        return 1;
    }

    /// <summary>
    /// Fractional locations of blockMesh's uniform-axis vertices. Grading greater than
    /// one lets cell size increase from start to end.
    /// </summary>
    public static List<double> UniformAxisNodeFractions(double grading, int totalCells)
    {
        var fractions = new List<double> { 0.0 };
        int n = System.Math.Max(1, totalCells);
        double ratio = System.Math.Max(0.01, grading);
        double q = n == 1 || System.Math.Abs(ratio - 1.0) < 1e-9
            ? 1.0
            : System.Math.Pow(ratio, 1.0 / (n - 1));
        double first = System.Math.Abs(q - 1.0) < 1e-9
            ? 1.0 / n
            : (1.0 - q) / (1.0 - System.Math.Pow(q, n));
        double covered = 0.0;
        for (int i = 0; i < n; i++)
        {
            covered += first;
            fractions.Add(System.Math.Min(1.0, covered));
            first *= q;
        }
        if (fractions[^1] < 1.0)
            fractions.Add(1.0);
        return fractions;
    }

    /// <summary>
    /// Builds the blockMeshDict <c>simpleGrading</c> entry from the building's
    /// fractional bounds on each axis, refining each axis around those bounds.
    /// </summary>
    public static string BuildAdaptive(
        double f1x, double f2x, double f1y, double f2y, double f1z, double f2z,
        double expansionXY = 6.0, double expansionZ = 6.0) =>
        $"simpleGrading ({RefinementBiasedAxis(f1x, f2x, expansionXY)} " +
        $"{RefinementBiasedAxis(f1y, f2y, expansionXY)} " +
        $"{RefinementBiasedAxis(f1z, f2z, expansionZ)})";

    /// <summary>Per-axis grading uses the same single-ratio OpenFOAM convention.</summary>
    public static string BuildUniform(double xGrading, double yGrading, double zGrading) =>
        $"simpleGrading ({F(xGrading)} {F(yGrading)} {F(zGrading)})";

    /// <summary>
    /// Clamped [0,1] fraction of a building coordinate within a domain axis.
    /// Returns 0.5 for a degenerate or zero-length axis.
    /// </summary>
    public static double Fraction(double value, double min, double max)
    {
        double span = max - min;
        // A zero-length axis would divide by zero, so the building is treated as centred.
        if (System.Math.Abs(span) < 1e-9) return 0.5;
        return System.Math.Clamp((value - min) / span, 0.0, 1.0);
    }
}
