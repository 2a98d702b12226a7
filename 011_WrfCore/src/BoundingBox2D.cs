/*
 * Holds an immutable axis-aligned box that rejects reversed bounds, derives its size, center and
 * corners from the stored extremes, and prints them culture-invariantly.
 */
using System.Globalization;

namespace Wrf.Core;

/// <summary>
/// An axis-aligned box from its minimum to its maximum corner.
/// </summary>
public readonly struct BoundingBox2D
{
    public BoundingBox2D(double minX, double minY, double maxX, double maxY)
    {
        // Equal minimum and maximum pass, so a zero-width or zero-height box is valid; only
        // reversed bounds throw.
        if (minX > maxX)
            throw new ArgumentException($"minX ({minX}) must not exceed maxX ({maxX}).");
        if (minY > maxY)
            throw new ArgumentException($"minY ({minY}) must not exceed maxY ({maxY}).");

        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    /// <summary>
    /// Averages each axis; for example, minX 2 and maxX 6 give a center x of 4.
    /// </summary>
    public Coordinate2D Center => new Coordinate2D((MinX + MaxX) / 2.0, (MinY + MaxY) / 2.0);

    /// <summary>
    /// Bottom means MinY, so these corner names treat Y as growing upward.
    /// </summary>
    public Coordinate2D BottomLeft => new Coordinate2D(MinX, MinY);
    public Coordinate2D BottomRight => new Coordinate2D(MaxX, MinY);
    public Coordinate2D TopLeft => new Coordinate2D(MinX, MaxY);
    public Coordinate2D TopRight => new Coordinate2D(MaxX, MaxY);

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot whatever the machine's locale.
    /// </summary>
    public override string ToString() => string.Format(
        CultureInfo.InvariantCulture,
        "{0}(minx={1}, miny={2}, maxx={3}, maxy={4})",
        nameof(BoundingBox2D),
        MinX,
        MinY,
        MaxX,
        MaxY);
}
