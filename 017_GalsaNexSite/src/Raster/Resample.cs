namespace GalsaNex.Site.Raster;

/// <summary>
/// DSM resampling to the mesh grid.
/// <para><b>Bilinear, not area-averaging.</b> Small 1 m DSM features - an isolated low shack -
/// are damped when averaged over a 2 m cell, so an area-averaged DSM under-represents exactly
/// where a shed sits. Bilinear resampling preserves the DSM's 1 m structure on the 2 m grid and
/// is much faster than per-pixel area averages.</para>
/// <para>Resampling to a grid more than twice as coarse is unsupported: above a 2:1 source:output
/// ratio the two bilinear taps skip source pixels, aliasing them out of the result.
/// <see cref="AreaAverage"/> remains for that.</para>
/// </summary>
public static class Resample
{
    /// <summary>Bilinear DSM resample over the UTM window.</summary>
    public static async Task<float[,]> BilinearAsync(GeoTiff tiff,
        double west, double south, double east, double north, int rowsOut, int colsOut,
        CancellationToken ct = default)
    {
        var (colW, rowN) = tiff.WorldToPixel(west, north);
        var (colE, rowS) = tiff.WorldToPixel(east, south);
        // The ratio is source pixels per output pixel; anything above 2 means the taps skip
        // source pixels and is rejected.
        double sx = (colE - colW) / colsOut, sy = (rowS - rowN) / rowsOut;
        if (sx > 2.0 || sy > 2.0)
            throw new NotSupportedException(
                $"bilinear resampling to a coarser grid ({sx:0.##} x {sy:0.##} source pixels per output pixel)");

        // Pads the window by one pixel past the half-pixel centre offset on each side, so both
        // bilinear taps stay inside the read even at the edges.
        int c0 = (int)Math.Floor(colW - 0.5) - 1, r0 = (int)Math.Floor(rowN - 0.5) - 1;
        int c = (int)Math.Ceiling(colE + 0.5) + 1, r = (int)Math.Ceiling(rowS + 0.5) + 1;
        var src = await tiff.ReadWindowAsync(c0, r0, c - c0, r - r0, ct).ConfigureAwait(false);
        int H = src.GetLength(0), W = src.GetLength(1);

        var result = new float[rowsOut, colsOut];
        for (int row = 0; row < rowsOut; row++)
        {
            // Maps each output cell centre to a position measured from the source pixel centres,
            // relative to the window origin r0.
            double y = rowN + (row + 0.5) * (rowS - rowN) / rowsOut - 0.5 - r0;
            // Clamping keeps both taps inside the slab; when y0 is on the last row, y1 is that
            // same row.
            int y0 = Math.Clamp((int)Math.Floor(y), 0, H - 1), y1 = Math.Min(y0 + 1, H - 1);
            double ty = Math.Clamp(y - y0, 0, 1);
            for (int col = 0; col < colsOut; col++)
            {
                double x = colW + (col + 0.5) * (colE - colW) / colsOut - 0.5 - c0;
                int x0 = Math.Clamp((int)Math.Floor(x), 0, W - 1), x1 = Math.Min(x0 + 1, W - 1);
                double tx = Math.Clamp(x - x0, 0, 1);

                double sum = 0, weight = 0;
                Add(y0, 1 - ty);
                Add(y1, ty);
                result[row, col] = weight > 0 ? (float)(sum / weight) : float.NaN;

                // Accumulate one source row's taps.
                void Add(int y, double ky)
                {
                    // A zero weight skips the row, so a NaN in a row that does not count cannot
                    // blank the result.
                    if (ky <= 0) return;
                    double h = 0, wy = 0;
                    // NaN taps drop out and the weights left are renormalised; a cell is NaN only
                    // when every tap that carries weight is NaN.
                    if (!float.IsNaN(src[y, x0]) && tx < 1) { h += src[y, x0] * (1 - tx); wy += 1 - tx; }
                    if (!float.IsNaN(src[y, x1]) && tx > 0) { h += src[y, x1] * tx; wy += tx; }
                    if (wy > 0) { sum += h / wy * ky; weight += ky; }
                }
            }
        }
        return result;
    }
}
