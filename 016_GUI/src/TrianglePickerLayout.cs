/*
 * Places an upright equilateral triangle in a rectangle and converts between three weights and a
 * position inside it. Fit computes the corners once. ToPoint blends the corners by normalised
 * weights. FromPoint reverses this with barycentric coordinates, and when the position lies
 * outside the triangle it falls back to the closest point on a side. Weights going into ToPoint
 * and coming out of FromPoint pass through TriangleWeights.Normalize.
 */
using System;

namespace GUI;

/// <summary>
/// An upright equilateral triangle fitted into a rectangle: corner A on top, B bottom left,
/// C bottom right. Maps weights to points and back, clamping outside points onto the nearest side.
/// </summary>
public sealed class TrianglePickerLayout
{
    public (double X, double Y) A { get; }
    public (double X, double Y) B { get; }
    public (double X, double Y) C { get; }

    private TrianglePickerLayout((double X, double Y) a, (double X, double Y) b, (double X, double Y) c)
    {
        A = a;
        B = b;
        C = c;
    }

    /// <summary>The largest triangle that fits the rectangle less <paramref name="inset"/> on each side, centred.</summary>
    public static TrianglePickerLayout Fit(double left, double top, double width, double height, double inset = 0)
    {
        // If the insets use up the whole rectangle, the usable size clamps to zero and all three
        // corners meet at the centre.
        var usableWidth = Math.Max(0, width - 2 * inset);
        var usableHeight = Math.Max(0, height - 2 * inset);
        // The side is limited either by the width or by the height available for a triangle of
        // that side, since height is side·√3/2. For the dialog, usable 248 by 198 gives min(248,
        // 228.6) ≈ 228.6.
        var side = Math.Min(usableWidth, usableHeight * 2 / Math.Sqrt(3));
        var triangleHeight = side * Math.Sqrt(3) / 2;
        var centreX = left + width / 2;
        // The triangle is centred on the whole rectangle; because the insets are equal on both
        // sides, this is also the centre of the usable area.
        var apexY = top + (height - triangleHeight) / 2;
        return new TrianglePickerLayout(
            (centreX, apexY),
            (centreX - side / 2, apexY + triangleHeight),
            (centreX + side / 2, apexY + triangleHeight));
    }

    /// <summary>The point for the given weights.</summary>
    public (double X, double Y) ToPoint(double a, double b, double c)
    {
        (a, b, c) = TriangleWeights.Normalize((a, b, c));
        // The point is the weighted average of the corners: (1,0,0) is A, and (0,0.5,0.5) is the
        // middle of the bottom side. All-zero weights give (0, 0).
        return (a * A.X + b * B.X + c * C.X, a * A.Y + b * B.Y + c * C.Y);
    }

    /// <summary>The weights for a point; a point outside sticks to the nearest side.</summary>
    public (double, double, double) FromPoint(double x, double y)
    {
        // Inside the triangle or on an edge, all three barycentric weights are non-negative and
        // are used as they are.
        var (a, b, c) = Barycentric(x, y);
        if (a >= 0 && b >= 0 && c >= 0)
            return TriangleWeights.Normalize((a, b, c));

        (double, double, double) nearest = (0, 0, 0);
        var nearestDistance = double.PositiveInfinity;
        // Each side is paired with a function that turns the projection parameter t into weights,
        // measured from From to To: on A to B, t=0 is pure A and t=1 is pure B.
        var sides = new ((double X, double Y) From, (double X, double Y) To, Func<double, (double, double, double)> Weights)[]
        {
            (A, B, t => (1 - t, t, 0)),
            (B, C, t => (0, 1 - t, t)),
            (C, A, t => (t, 0, 1 - t)),
        };
        foreach (var (from, to, weights) in sides)
        {
            var t = ProjectOntoSegment(x, y, from, to);
            var px = from.X + t * (to.X - from.X);
            var py = from.Y + t * (to.Y - from.Y);
            // Squared distances are enough to find the minimum; on a tie the first side wins, in
            // the order AB, BC, CA.
            var distance = (px - x) * (px - x) + (py - y) * (py - y);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = weights(t);
            }
        }
        return TriangleWeights.Normalize(nearest);
    }

    private (double, double, double) Barycentric(double x, double y)
    {
        var determinant = (B.Y - C.Y) * (A.X - C.X) + (C.X - B.X) * (A.Y - C.Y);
        // A zero-area triangle, which Fit produces when the insets use up the rectangle, has no
        // barycentric coordinates, so every point reads as corner A.
        if (Math.Abs(determinant) < 1e-12)
            return (1, 0, 0);

        var weightA = ((B.Y - C.Y) * (x - C.X) + (C.X - B.X) * (y - C.Y)) / determinant;
        var weightB = ((C.Y - A.Y) * (x - C.X) + (A.X - C.X) * (y - C.Y)) / determinant;
        // The third weight is the remainder, so the raw triple sums to one even when one weight is
        // negative.
        return (weightA, weightB, 1 - weightA - weightB);
    }

    private static double ProjectOntoSegment(double x, double y, (double X, double Y) p, (double X, double Y) q)
    {
        var dx = q.X - p.X;
        var dy = q.Y - p.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared < 1e-12)
            return 0;
        // A zero-length side projects to its start; otherwise t is the fraction along the segment
        // at the foot of the perpendicular, clamped to the segment's ends.
        return Math.Clamp(((x - p.X) * dx + (y - p.Y) * dy) / lengthSquared, 0, 1);
    }
}
