using System;
using System.Collections.Generic;
using System.Linq;

namespace Radiance
{
    /// <summary>
    /// Maps EnergyPlus results onto the surfaces drawn in Radiance by joining
    /// the result's zone name to the surface name (case-insensitive).
    ///
    /// Surfaces with no matching EnergyPlus series are left untouched.
    /// </summary>
    public static class EsoResultMapper
    {
        public const string SurfaceTempTag = "Surface Outside Face Temperature";

        /// <summary>
        /// Fills <see cref="RadPolygon.SurfaceTemperature"/> from the ESO result
        /// set and returns how many surfaces were matched.
        /// </summary>
        /// <param name="runPeriod">
        /// The run's window, or null/full-year when EnergyPlus returned all
        /// 8,760 hours. For a shorter window the values are placed at the
        /// window's offset in a full year and the remaining hours are NaN.
        /// </param>
        public static int Map(
            IReadOnlyList<RadPolygon> polys,
            IReadOnlyList<EsoResult> esoResults,
            string tag = SurfaceTempTag,
            EpRunPeriod runPeriod = null)
        {
            // A null input maps nothing and leaves every surface as it was.
            if (polys == null || esoResults == null) return 0;

            // Prefer series carrying the requested tag; if there are none, fall
            // back to every series with data rather than leaving surfaces unmapped.
            var candidates = esoResults
                .Where(r => r != null && !string.IsNullOrEmpty(r.Zone) && r.Values.Count > 0)
                .Where(r => tag == null || string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidates.Count == 0)
                candidates = esoResults.Where(r => r != null && !string.IsNullOrEmpty(r.Zone) && r.Values.Count > 0).ToList();

            // The lookup ignores case. Several series for one zone keep their input order.
            var byZone = candidates.ToLookup(r => r.Zone, StringComparer.OrdinalIgnoreCase);

            int matched = 0;
            foreach (RadPolygon p in polys)
            {
                // Only simulated surfaces (the ones EpJsonBuilder wrote) that have a name are
                // considered, and the others keep their previous temperature.
                if (p == null || p.SimulationType != SimulationType.Simulated || string.IsNullOrEmpty(p.SurfaceName))
                    continue;

                // When several series share a zone, the earliest one in esoResults wins.
                EsoResult hit = byZone[p.SurfaceName].FirstOrDefault();
                if (hit == null) continue;

                // A window that does not cover the year is placed at its own
                // offset in a full year, with every other hour NaN: a 24-hour
                // window starting on day 244 fills rows 5832‥5855.
                p.SurfaceTemperature = runPeriod == null || runPeriod.IsFullYear
                    ? hit.ToFloatArray()
                    : PlaceInYear(hit.Values, runPeriod.FirstHourIndex);

                matched++;
            }
            return matched;
        }

        /// <summary>
        /// This always returns 8,760 entries, whatever the length of values.
        /// </summary>
        internal static float[] PlaceInYear(IReadOnlyList<double> values, int firstHourIndex)
        {
            const int hoursPerYear = 8760;
            var full = new float[hoursPerYear];
            System.Array.Fill(full, float.NaN);

            // Values past hour 8760 are dropped, and a short series leaves trailing NaN. Starting
            // at index 8736, 48 values copy only 24.
            int n = System.Math.Min(values.Count, hoursPerYear - firstHourIndex);
            for (int i = 0; i < n; i++)
                full[firstHourIndex + i] = (float)values[i];

            return full;
        }
    }
}
