namespace Radiance;

public sealed partial class ShadowBvh
{
    private sealed partial class BinaryBuilder
    {
        /// <summary>
        /// Binned surface-area-heuristic split of the range [start, start + count) along
        /// <paramref name="axis"/>: triangles are binned by centroid into <see cref="Bins"/>
        /// equal slabs of the centroid extent, each boundary between bins is costed as one
        /// traversal plus each side's triangle count weighted by its bound's area over the
        /// parent's, and the cheapest boundary partitions the index range in place. Returns the
        /// first index of the right half, or -1 when <paramref name="allowLeaf"/> is set and
        /// keeping the range as a leaf costs no more.
        /// </summary>
        private int BinnedSahSplit(int start, int count, int axis, double cMin, double extent,
            double parentHalfArea, bool allowLeaf)
        {
            Span<int> binCount = stackalloc int[Bins];
            Span<double> binBounds = stackalloc double[Bins * 6];
            for (int b = 0; b < Bins; b++)
            {
                binBounds[b * 6] = binBounds[b * 6 + 1] = binBounds[b * 6 + 2] = double.MaxValue;
                binBounds[b * 6 + 3] = binBounds[b * 6 + 4] = binBounds[b * 6 + 5] = double.MinValue;
            }
            for (int i = start; i < start + count; i++)
            {
                int t = _idx[i] * 3;
                int b = BinOf(_cent[t + axis], cMin, extent);
                binCount[b]++;
                for (int k = 0; k < 3; k++)
                {
                    binBounds[b * 6 + k] = Math.Min(binBounds[b * 6 + k], _bmin[t + k]);
                    binBounds[b * 6 + 3 + k] = Math.Max(binBounds[b * 6 + 3 + k], _bmax[t + k]);
                }
            }

            // Sweep from the right: area-weighted counts of every right side.
            Span<double> rightCost = stackalloc double[Bins];
            Span<double> box = stackalloc double[6];
            Reset(box);
            int n = 0;
            for (int b = Bins - 1; b > 0; b--)
            {
                Grow(box, binBounds.Slice(b * 6, 6));
                n += binCount[b];
                rightCost[b] = n == 0 ? 0 : n * HalfAreaOf(box);
            }

            Reset(box);
            n = 0;
            int best = -1;
            double bestCost = double.MaxValue;
            for (int b = 0; b < Bins - 1; b++)
            {
                Grow(box, binBounds.Slice(b * 6, 6));
                n += binCount[b];
                if (n == 0 || n == count) continue;
                double cost = 1.0 + (n * HalfAreaOf(box) + rightCost[b + 1]) / Math.Max(parentHalfArea, 1e-300);
                if (cost < bestCost) { bestCost = cost; best = b; }
            }
            if (best < 0) return count > MaxLeaf ? start + count / 2 : -1;
            if (allowLeaf && bestCost >= count) return -1;

            // Partition: centroids in bins up to best go left.
            int lo = start, hi = start + count - 1;
            while (lo <= hi)
            {
                if (BinOf(_cent[_idx[lo] * 3 + axis], cMin, extent) <= best) lo++;
                else { (_idx[lo], _idx[hi]) = (_idx[hi], _idx[lo]); hi--; }
            }
            return lo;
        }

        private static int BinOf(double c, double cMin, double extent)
            => Math.Clamp((int)(Bins * (c - cMin) / extent), 0, Bins - 1);

        private static void Reset(Span<double> box)
        {
            box[0] = box[1] = box[2] = double.MaxValue;
            box[3] = box[4] = box[5] = double.MinValue;
        }

        private static void Grow(Span<double> box, ReadOnlySpan<double> add)
        {
            if (add[0] > add[3]) return;   // empty bin
            for (int k = 0; k < 3; k++)
            {
                box[k] = Math.Min(box[k], add[k]);
                box[3 + k] = Math.Max(box[3 + k], add[3 + k]);
            }
        }

        private static double HalfAreaOf(ReadOnlySpan<double> box)
            => box[0] > box[3] ? 0 : HalfArea(box[3] - box[0], box[4] - box[1], box[5] - box[2]);
    }
}
