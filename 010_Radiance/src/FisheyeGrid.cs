using System;
using GalsaNex;

namespace Radiance
{
    /// <summary>
    /// The radial–azimuthal fisheye grid the sky is judged on: <c>rings</c>
    /// annuli of equal zenith-angle width over the hemisphere, each split into
    /// <c>sectors</c> equal azimuth sectors.
    /// </summary>
    public static class FisheyeGrid
    {
        /// <summary>
        /// Weight of a cell in annulus ring <paramref name="ri"/> of a <c>rings</c> ×
        /// <c>sectors</c> radial–azimuthal grid, which subtends ZENITH ANGLES
        /// [ri·π/2/rings, (ri+1)·π/2/rings]. The weight is the cell's share of
        /// the cosine-weighted hemisphere, so the weights of all cells sum to 1.
        /// </summary>
        public static double CellWeight(int ri, int rings, int sectors)
        {
            double t0 = ri       * (Math.PI / 2.0) / rings;
            double t1 = (ri + 1) * (Math.PI / 2.0) / rings;
            // The ∫cosθ·sinθ dθ over the ring is (sin²t1 − sin²t0)/2. It is multiplied by the
            // sector's azimuth width and divided by π, the cosine-weighted hemisphere total. With
            // 2 rings, the inner ring gets 0.5/sectors per cell.
            return (Math.Sin(t1) * Math.Sin(t1) - Math.Sin(t0) * Math.Sin(t0))
                   / 2.0 * (2.0 * Math.PI / sectors) / Math.PI;
        }

        /// <summary>Unit direction vector of cell (<paramref name="ri"/>, <paramref name="si"/>)'s centre.</summary>
        public static Vec3 CellDirection(int ri, int si, int rings, int sectors)
        {
            double t0 = ri       * (Math.PI / 2.0) / rings;
            double t1 = (ri + 1) * (Math.PI / 2.0) / rings;
            double t  = (t0 + t1) / 2.0;
            // Azimuth is measured from +Y toward +X, at the sector's middle. Zenith is the
            // midpoint of the ring's angles.
            double p  = (si + 0.5) / sectors * 2.0 * Math.PI;
            return new Vec3(Math.Sin(t) * Math.Sin(p),
                            Math.Sin(t) * Math.Cos(p),
                            Math.Cos(t));
        }

        /// <summary>
        /// The fraction of the sky one point sees: Σ of <see cref="CellWeight"/>
        /// over the cells flagged as sky in <paramref name="cellSky"/>
        /// (row-major, ring by ring).
        /// </summary>
        public static double SkyViewFraction(ReadOnlySpan<bool> cellSky,
                                             int rings, int sectors)
        {
            double fraction = 0.0;
            for (int ri = 0; ri < rings; ri++)
            {
                // The weight depends only on the ring. cellSky must hold at least rings·sectors
                // entries.
                double w = CellWeight(ri, rings, sectors);
                for (int si = 0; si < sectors; si++)
                    if (cellSky[ri * sectors + si]) fraction += w;
            }
            return fraction;
        }
    }
}
