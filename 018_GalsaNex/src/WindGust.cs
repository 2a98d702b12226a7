using System;

namespace GalsaNex {

    /// <summary>
    /// The gust wind speed at a point, from the mean flow and its turbulence field:
    ///
    ///   gust = meanSpeed + peakFactor * sigma(u)
    ///
    /// with sigma(u) = sqrt(2 * k / 3). A factor-on-mean form (gustFactor * meanSpeed) is
    /// also exposed for a site with no turbulence field.
    /// </summary>
    public static class WindGust {

        /// <summary>Peak factor 3.5: gust = mean + 3.5 * sigma_u.</summary>
        public const double DefaultPeakFactor = 3.5;

        /// <summary>The gust factor 1.85: gust = 1.85 * mean.</summary>
        public const double DefaultGustFactor = 1.85;

        /// <summary>The gust-to-mean scale 1.85.</summary>
        public const double GemDivisor = 1.85;

        /// <summary>
        /// Gust speeds from the mean speed and the per-probe turbulent kinetic energy.
        /// A negative k clamps to k = 0 (gust = mean).
        /// </summary>
        public static float[][] FromTke(float[][] meanSpeeds, float[][] annualK,
                                       double peakFactor = DefaultPeakFactor) {

            if (meanSpeeds is null) throw new ArgumentNullException(nameof(meanSpeeds));
            if (annualK is null) throw new ArgumentNullException(nameof(annualK));
            // Only the probe counts must match. Within a probe, the shorter of the two series sets
            // the length.
            if (annualK.Length != meanSpeeds.Length) {
                throw new ArgumentException(
                    $"TKE has {annualK.Length} probes, the mean speed {meanSpeeds.Length}.");
            }

            var result = new float[meanSpeeds.Length][];
            System.Threading.Tasks.Parallel.For(0, meanSpeeds.Length, p => {
                float[]? s = meanSpeeds[p];
                float[]? k = annualK[p];
                // A null series on either side leaves result[p] null.
                if (s is null || k is null) return;
                int n = Math.Min(s.Length, k.Length);
                var gust = new float[n];
                for (int i = 0; i < n; i++) {
                    // Example: k = 1.5 gives sigma_u = sqrt(1) = 1, so a mean of 4 with peak
                    // factor 3.5 gives a gust of 7.5.
                    gust[i] = (float)(s[i] + peakFactor * SigmaU(k[i]));
                }
                result[p] = gust;
            });
            return result;
        }

        /// <summary>
        /// Gust speeds as a fixed multiple of the mean.
        /// </summary>
        public static float[][] FromFactor(float[][] meanSpeeds, double gustFactor = DefaultGustFactor) {
            if (meanSpeeds is null) throw new ArgumentNullException(nameof(meanSpeeds));
            // The negated test also rejects NaN, not just zero and negative factors.
            if (!(gustFactor > 0)) throw new ArgumentOutOfRangeException(nameof(gustFactor),
                "gust factor must be positive");

            var result = new float[meanSpeeds.Length][];
            System.Threading.Tasks.Parallel.For(0, meanSpeeds.Length, p => {
                float[]? s = meanSpeeds[p];
                if (s is null) return;
                var gust = new float[s.Length];
                for (int i = 0; i < s.Length; i++) {
                    gust[i] = (float)(s[i] * gustFactor);
                }
                result[p] = gust;
            });
            return result;
        }

        /// <summary>Standard deviation of a velocity fluctuation from its kinetic energy: sigma_u = sqrt(2 * k / 3).</summary>
        public static double SigmaU(double k) => Math.Sqrt(2.0 * Math.Max(k, 0.0) / 3.0);
    }
}
