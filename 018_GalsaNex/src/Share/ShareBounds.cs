namespace GalsaNex.Share;

/// <summary>
/// An axis-aligned box in model metres. <see cref="Empty"/> holds nothing (its minima lie above
/// its maxima), so a union can start from it.
/// </summary>
public readonly struct ShareBounds
{
    public ShareBounds(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        MinX = minX; MinY = minY; MinZ = minZ;
        MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
    }

    public static ShareBounds Empty { get; } = new(double.PositiveInfinity, double.PositiveInfinity,
        double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

    public double MinX { get; }
    public double MinY { get; }
    public double MinZ { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double MaxZ { get; }

    public bool IsEmpty => !(MinX <= MaxX && MinY <= MaxY && MinZ <= MaxZ);
    public double Width => IsEmpty ? 0 : MaxX - MinX;
    public double Height => IsEmpty ? 0 : MaxY - MinY;

    /// <summary>The bounds of x,y,z triples; null or fewer than three numbers give Empty.</summary>
    public static ShareBounds Of(double[]? xyz)
    {
        var b = Empty;
        if (xyz is null) return b;
        for (int i = 0; i + 2 < xyz.Length; i += 3)
            b = b.Union(new ShareBounds(xyz[i], xyz[i + 1], xyz[i + 2], xyz[i], xyz[i + 1], xyz[i + 2]));
        return b;
    }

    public ShareBounds Union(ShareBounds o)
    {
        if (o.IsEmpty) return this;
        if (IsEmpty) return o;
        return new ShareBounds(Math.Min(MinX, o.MinX), Math.Min(MinY, o.MinY), Math.Min(MinZ, o.MinZ),
            Math.Max(MaxX, o.MaxX), Math.Max(MaxY, o.MaxY), Math.Max(MaxZ, o.MaxZ));
    }

    /// <summary>Grows the box by <paramref name="d"/> on each side in plan (x and y); z is kept.</summary>
    public ShareBounds Inflate(double d)
        => IsEmpty ? this : new ShareBounds(MinX - d, MinY - d, MinZ, MaxX + d, MaxY + d, MaxZ);
}
