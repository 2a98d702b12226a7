using System;

namespace GalsaNex {

    /// <summary>
    /// Per-probe fill of the wind comfort kernel's spatial-factor matrices from the
    /// per-direction result arrays (speed[direction][probe], k[direction][probe]). The fill
    /// is parallel across probes; each probe's row is written by exactly one task.
    /// </summary>
    public static class WindComfortSpatialFactors {

        /// <summary>
        /// spatialFactors[p,a] = speed[a][p] / divisor and kValues[p,a] = max(k[a][p], 0),
        /// only where speed[a] has the probe; negative k values are clamped to zero.
        ///
        /// When the roof results are given (<paramref name="roofSpeed"/> and
        /// <paramref name="spatialFactorsRoof"/> not null), the roof matrices are filled the
        /// same way from <paramref name="roofSpeed"/> and <paramref name="roofK"/>.
        /// </summary>
        public static void Fill(int numProbes, int numDirs, double[][] speed, double[][] k,
            double[][] roofSpeed, double[][] roofK, double divisor, double[,] spatialFactors,
            double[,] kValues, double[,] spatialFactorsRoof, double[,] kValuesRoof) {

            if (spatialFactors is null) throw new ArgumentNullException(nameof(spatialFactors));
            if (speed is null) throw new ArgumentNullException(nameof(speed));
            // Roof cells are written only when both the roof speeds and the roof factor matrix are
            // given. roofK or kValuesRoof may still be null, and then only the roof factors are
            // filled.
            bool doRoof = roofSpeed is not null && spatialFactorsRoof is not null;
            // Each task writes only row p of each matrix, so no two tasks touch the same element.
            System.Threading.Tasks.Parallel.For(0, numProbes, p => {
                for (int a = 0; a < numDirs; a++) {
                    double[]? speedDir = speed[a];
                    // A null direction, or one without probe p, leaves the cell untouched. The k
                    // and roof cells of that direction are then skipped as well, even when their
                    // arrays have the probe.
                    if (speedDir is not null && p < speedDir.Length) {
                        spatialFactors[p, a] = speedDir[p] / divisor;
                        double[]? kDir = k?[a];
                        if (kDir is not null && p < kDir.Length && kValues is not null) {
                            kValues[p, a] = Math.Max(kDir[p], 0.0);
                        }
                        if (doRoof) {
                            double[]? roofDir = roofSpeed![a];
                            if (roofDir is not null && p < roofDir.Length) {
                                spatialFactorsRoof![p, a] = roofDir[p] / divisor;
                                double[]? roofKDir = roofK?[a];
                                if (roofKDir is not null && p < roofKDir.Length &&
                                    kValuesRoof is not null) {
                                    kValuesRoof[p, a] = Math.Max(roofKDir[p], 0.0);
                                }
                            }
                        }
                    }
                }
            });
        }
    }
}
