namespace GalsaNex.Site.Raster;

public static class AreaAverage
{
    /// <summary>
    /// Mean of the source pixels each target cell's area covers, weighted by overlap fraction -
    /// a cell-centre sample would beat-alias at 2 m off 1 m or 30 m off 3 m. The grid is read
    /// ONCE per tiff, then all cells are resampled from the in-memory slab.
    /// </summary>
    public static async Task<float[,]> ReadAsync(IReadOnlyList<GeoTiff> tiffs,
        double west, double south, double east, double north, int rowsOut, int colsOut,
        CancellationToken ct = default)
    {
        var sum = new double[rowsOut, colsOut];
        var weight = new double[rowsOut, colsOut];
        // Weights add up across tiffs, so where two tiffs overlap a cell it gets the
        // overlap-weighted mean of both.
        foreach (var g in tiffs)
        {
            var (colW, rowN) = g.WorldToPixel(west, north);
            var (colE, rowS) = g.WorldToPixel(east, south);
            // Floor and ceiling widen the window to whole pixels so partly covered edge pixels are
            // read too.
            int c0 = (int)Math.Floor(colW), r0 = (int)Math.Floor(rowN);
            int c = (int)Math.Ceiling(colE), r = (int)Math.Ceiling(rowS);
            // Skips a tiff that lies wholly outside the window; windows that overlap only in part
            // are read and filtered per pixel below.
            if (c <= 0 || r <= 0 || c0 >= g.Width || r0 >= g.Height) continue;

            var src = await g.ReadWindowAsync(c0, r0, c - c0, r - r0, ct).ConfigureAwait(false);
            double sx = (colE - colW) / colsOut, sy = (rowS - rowN) / rowsOut;
            for (int row = 0; row < rowsOut; row++)
            {
                double y0 = rowN + row * sy - r0, y1 = y0 + sy;
                for (int col = 0; col < colsOut; col++)
                {
                    double x0 = colW + col * sx - c0, x1 = x0 + sx;
                    for (int iy = (int)Math.Floor(y0); iy < Math.Ceiling(y1); iy++)
                    {
                        // wy is the fraction of source row iy inside the cell: a cell spanning 0.5
                        // to 2.5 gives 0.5, 1 and 0.5.
                        double wy = Math.Min(y1, iy + 1) - Math.Max(y0, iy);
                        if (wy <= 0 || iy < 0 || iy >= src.GetLength(0)) continue;
                        for (int ix = (int)Math.Floor(x0); ix < Math.Ceiling(x1); ix++)
                        {
                            double wx = Math.Min(x1, ix + 1) - Math.Max(x0, ix);
                            if (wx <= 0 || ix < 0 || ix >= src.GetLength(1)) continue;
                            float h = src[iy, ix];
                            if (float.IsNaN(h)) continue;            // NaN is "no data", never elevation
                            sum[row, col] += h * wx * wy;
                            weight[row, col] += wx * wy;
                        }
                    }
                }
            }
        }
        var result = new float[rowsOut, colsOut];
        for (int row = 0; row < rowsOut; row++)
            for (int col = 0; col < colsOut; col++)
                result[row, col] = weight[row, col] > 0 ? (float)(sum[row, col] / weight[row, col]) : float.NaN;
        return result;
    }
}
