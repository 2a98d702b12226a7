namespace Stormwater.Core;

/// <summary>
/// The square grid the raster solver works on: a height field plus two masks.
/// </summary>
/// <remarks>
/// <para>
/// <b>Valid</b> — cells with a surveyed height. Everything else is off the grid and not in the model.
/// </para>
/// <para>
/// <b>Blocked</b> — cells water cannot occupy: buildings and breakline walls. A blocked cell keeps its
/// height, so masks stay masks and the policy lives in the routing.
/// </para>
/// <para>
/// <b>North is up.</b> Row 0 is the southern edge.
/// </para>
/// </remarks>
public sealed class Dem
{
    public Dem(int width, int height, double cellSize, double x0, double y0)
    {
        // Zero or negative extent would produce empty or invalid arrays and break Index.
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "DEM must have positive extent.");
        if (cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize), "Cell size must be positive.");
        Width = width; Height = height; CellSize = cellSize; X0 = x0; Y0 = y0;
        // All three arrays are row-major, length Width × Height, and must stay in step with Index.
        Z = new float[width * height];
        Valid = new bool[width * height];
        Blocked = new bool[width * height];
    }

    /// <summary>Cells across (x).</summary>
    public int Width { get; }

    /// <summary>Cells up (y).</summary>
    public int Height { get; }

    /// <summary>Square cell edge in CRS units (metres for a projected raster).</summary>
    public double CellSize { get; }

    /// <summary>World X of the grid's west edge.</summary>
    public double X0 { get; }

    /// <summary>World Y of the grid's south edge.</summary>
    public double Y0 { get; }

    /// <summary>Total cell count, including cells off the grid.</summary>
    public int CellCount => Width * Height;

    /// <summary>Area of one cell, in CRS units squared.</summary>
    public double CellArea => CellSize * CellSize;

    /// <summary>Ground elevation in metres.</summary>
    public float[] Z { get; }

    /// <summary>Cells with a surveyed height.</summary>
    public bool[] Valid { get; }

    /// <summary>Cells water cannot occupy.</summary>
    public bool[] Blocked { get; }

    /// <summary>Linear index from column and row.</summary>
    public int Index(int col, int row) => row * Width + col;

    /// <summary>Whether a column/row lies on the grid.</summary>
    public bool InBounds(int col, int row) => col >= 0 && col < Width && row >= 0 && row < Height;

    /// <summary>A cell is usable when it has a height and is not blocked.</summary>
    public bool IsActive(int i) => Valid[i] && !Blocked[i];

    /// <summary>Active mask for the whole grid.</summary>
    public bool[] Active()
    {
        var a = new bool[CellCount];
        // Same rule as IsActive, inlined over the whole grid.
        for (var i = 0; i < a.Length; i++) a[i] = Valid[i] && !Blocked[i];
        return a;
    }

    /// <summary>Number of active cells.</summary>
    public int ActiveCount()
    {
        var count = 0;
        for (var i = 0; i < CellCount; i++) if (Valid[i] && !Blocked[i]) count++;
        return count;
    }

    /// <summary>World coordinates of a cell's centre.</summary>
    public (double X, double Y) CellCentre(int col, int row) =>
        (X0 + (col + 0.5) * CellSize, Y0 + (row + 0.5) * CellSize);

    /// <summary>World coordinates resolved to their containing cell. Returns false when off the grid.</summary>
    public bool TryCellAt(double x, double y, out int col, out int row)
    {
        // Floor, not truncation, so points just west or south of the origin give -1 and fail
        // InBounds instead of landing in cell 0.
        col = (int)Math.Floor((x - X0) / CellSize);
        row = (int)Math.Floor((y - Y0) / CellSize);
        return InBounds(col, row);
    }

    /// <summary>
    /// Whether a cell is on the edge of the grid. Edge cells drain to outside; this is a
    /// <i>drainage-to-outside</i> boundary, not a topographic catchment divide.
    /// </summary>
    public bool IsEdge(int col, int row) =>
        col == 0 || row == 0 || col == Width - 1 || row == Height - 1;

    /// <summary>True when a cell drains out of the modelled area — grid edge or a missing neighbour.</summary>
    public bool BordersOutside(int col, int row)
    {
        if (IsEdge(col, row)) return true;
        for (var n = 0; n < 8; n++)
        {
            var c = col + Neighbours.Dx[n]; var r = row + Neighbours.Dy[n];
            // A neighbour without a surveyed height counts as outside, so cells along holes in the
            // survey also drain out.
            if (!InBounds(c, r) || !Valid[Index(c, r)]) return true;
        }
        return false;
    }

    /// <summary>Minimum and maximum elevation over cells with a surveyed height.</summary>
    public (double Min, double Max) ElevationRange()
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        for (var i = 0; i < CellCount; i++)
            if (Valid[i])
            {
                if (Z[i] < min) min = Z[i];
                if (Z[i] > max) max = Z[i];
            }
        // With no valid cell both bounds are NaN rather than infinities.
        return double.IsPositiveInfinity(min) ? (double.NaN, double.NaN) : (min, max);
    }

    /// <summary>A copy with the same extent, heights and masks.</summary>
    public Dem Clone()
    {
        var d = new Dem(Width, Height, CellSize, X0, Y0);
        // Arrays are copied element-wise, so edits to the clone do not reach this DEM.
        Array.Copy(Z, d.Z, Z.Length);
        Array.Copy(Valid, d.Valid, Valid.Length);
        Array.Copy(Blocked, d.Blocked, Blocked.Length);
        return d;
    }
}
