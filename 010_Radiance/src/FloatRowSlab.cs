using System;

namespace Radiance
{
    /// <summary>
    /// Chunked row-major <c>float</c> slab. One block caps well below .NET's
    /// &lt;2 GB array limit, so large point clouds can exceed a single array.
    /// All blocks are allocated up front and never resized.
    /// </summary>
    public sealed class FloatRowSlab
    {
        private const int DefaultBlockBytes = 128 * 1024 * 1024;

        private readonly float[][] _blocks;
        private readonly int _rowsPerBlock;
        private readonly int _cols;

        public FloatRowSlab(int rows, int cols, int blockBytes = DefaultBlockBytes)
        {
            if (rows < 0) throw new ArgumentOutOfRangeException(nameof(rows));
            if (cols < 0) throw new ArgumentOutOfRangeException(nameof(cols));
            _cols = cols;
            // For example, 128 MiB with 1000 cols gives 33554 rows per block. At least one row per
            // block is kept even when a row exceeds blockBytes, and 0 cols divides as 1.
            _rowsPerBlock = Math.Max(1, blockBytes / sizeof(float) / Math.Max(1, cols));
            // This is ceiling division, and 0 rows gives no blocks.
            int nBlocks = rows == 0 ? 0 : (rows + _rowsPerBlock - 1) / _rowsPerBlock;
            _blocks = new float[nBlocks][];
            for (int b = 0; b < nBlocks; b++)
            {
                long firstRow = (long)b * _rowsPerBlock;
                // The last block holds only the remaining rows.
                int rowsInBlock = (int)Math.Min(_rowsPerBlock, rows - firstRow);
                _blocks[b] = new float[(long)rowsInBlock * cols];
            }
        }

        /// <summary>Row segment for <paramref name="i"/>.</summary>
        public ArraySegment<float> Row(int i)
        {
            // Blocks hold whole rows, so a row never straddles two blocks and one segment covers
            // it.
            return new ArraySegment<float>(
                _blocks[i / _rowsPerBlock],
                (i % _rowsPerBlock) * _cols, _cols);
        }

        /// <summary>(block, offset) pair for direct span slicing.</summary>
        public (float[] Block, int Offset) RawRow(int i)
            => (_blocks[i / _rowsPerBlock], (i % _rowsPerBlock) * _cols);
    }
}
