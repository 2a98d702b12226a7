/*
 * Builds a fixed wind climate from published tables rather than from fitted data. CityOfLondon
 * assembles a 36-sector climate quoted at 120 m with no truncation, holding an annual period and
 * four seasonal ones. Period turns three parallel arrays per period (sector probability, Weibull
 * scale c, Weibull shape k), each indexed by sector, into sector records. CityOfLondonHeightFactor
 * interpolates the height table so that the 120 m scales can be carried to another height.
 */
using System;
using MathNet.Numerics;

namespace GalsaNex;

/// <summary>
/// Ready-made wind climates.
/// </summary>
public static class WindClimatePresets
{
        /// <summary>
        /// Used as the Name of the climate that CityOfLondon returns.
        /// </summary>
        public const string CityOfLondonName = "City of London Annex A";

        /// <summary>
        /// Annex A, Table 2 of the City of London <b>Wind Microclimate Guidelines for Developments
        /// in the City of London</b> (2019).
        /// </summary>
        public const string CityOfLondonCitation =
            "City of London Corporation (2019). Wind Microclimate Guidelines for Developments in the"
            + " City of London, Annex A: Wind climate properties, Tables 1-2 (Weibull p, c, k for 36"
            + " directions, annual and seasonal, c at 120 m; LHR 1973-2017 and LCY 1988-2017, ESDU"
            + " 01008 terrain-corrected). https://www.cityoflondon.gov.uk/assets/Services-Environment/"
            + "wind-microclimate-guidelines.pdf";

        /// <summary>
        /// c(z)/c(120 m) of the guideline's Table 1(b): the climate is quoted at 120 m and the
        /// factor carries it to another height. The table is linearly interpolated across height.
        /// </summary>
        public static double CityOfLondonHeightFactor(double heightM)
        {
            // The loop below relies on ascending heights; an unsorted table would stop at the
            // wrong bracket.
            var table = CityOfLondonHeightFactors;         // ascending, covers [100, 600] m
            // Heights at or below the first entry are clamped, so 50 m and 100 m both give 0.96.
            if (heightM <= table[0].Height) return table[0].Factor;
            // The first entry at or above the height bounds the bracket. For example, 140 m stops
            // at 160 m and gives 1.00 + 0.07 × (140 − 120) / (160 − 120) = 1.035.
            for (int i = 1; i < table.Length; i++)
                if (heightM <= table[i].Height)
                    return table[i - 1].Factor + (table[i].Factor - table[i - 1].Factor)
                        * (heightM - table[i - 1].Height) / (table[i].Height - table[i - 1].Height);
            // Above the last height the factor is held at 1.48 rather than extrapolated.
            return table[^1].Factor;
        }

        /// <summary>
        /// Each call builds a fresh climate whose sectors hold copies of the table values, so a
        /// caller can change the result without touching the static arrays or other callers'
        /// climates.
        /// </summary>
        public static WindClimate CityOfLondon()
        {
            // With TruncationMs at 0, WindClimateWeibull.Survival drops its lower term and returns
            // 1 only for speeds at or below zero.
            return new WindClimate
            {
                Name = CityOfLondonName,
                SectorCount = 36,
                CalmThresholdMs = 0,
                TruncationMs = 0,
                ReferenceHeightM = 120,
                Citation = CityOfLondonCitation,
                Provenance = new WindClimateProvenance
                {
                    Source = "Table",
                    SourceLabel = "City of London Wind Microclimate Guidelines (2019), Annex A Table 2",
                    StationId = "LHR+LCY",
                    StationName = "London Heathrow (1973-2017) and London City Airport (1988-2017)",
                    Latitude = 51.5155,
                    Longitude = -0.0922,
                    HeightM = 120,
                    Exposure = "City of London terrain (ESDU 01008)",
                    ExposureNote = "Already transferred to the City of London's terrain at 120 m by the"
                                 + " guideline (ESDU 01008); not valid outside the City, and exposed"
                                 + " sites (next to the Thames) need an adjustment.",
                    Coverage = "LHR 1973-2017, LCY 1988-2017",
                    BuiltUtc = new DateTime(2019, 8, 1, 0, 0, 0, DateTimeKind.Utc),
                },
                TransferStandard = null,
                Periods =
                {
                    Period(AnnualPeriod.Year,   AnnualP, AnnualC, AnnualK),
                    Period(AnnualPeriod.Winter, WinterP, WinterC, WinterK),
                    Period(AnnualPeriod.Spring, SpringP, SpringC, SpringK),
                    Period(AnnualPeriod.Summer, SummerP, SummerC, SummerK),
                    Period(AnnualPeriod.Autumn, AutumnP, AutumnC, AutumnK),
                },
            };
        }

        /// <summary>
        /// The three arrays are read in step by sector index, so they must describe the same
        /// sectors in the same order.
        /// </summary>
        static WindClimatePeriod Period(AnnualPeriod period, double[] probability, double[] c, double[] k)
        {
            // The calm fraction is zero, so all of the period's probability sits in the sectors.
            // In the comfort exceedance no calm term is added beside the sector sum.
            var set = new WindClimatePeriod
            {
                Period = period,
                Name = WindClimate.SeasonName(period, 51.5),
                // Calms are not listed in the Weibull source.
                CalmFraction = 0,
            };
            // The count is fixed at 36 to match SectorCount. An array shorter than 36 throws, and
            // entries beyond 36 are ignored.
            for (int s = 0; s < 36; s++)
            {
                // Sector s is centred on s × 10°, so index 0 is 0° and index 35 is 350°.
                set.Sectors.Add(new WindClimateSector
                {
                    Direction = s * 10.0,
                    Probability = probability[s],
                    WeibullC = c[s],
                    WeibullK = k[s],
                    // The guideline prints c and k, not the directional mean.
                    MeanSpeed = c[s] * SpecialFunctions.Gamma(1 + 1 / k[s]),
                    MaxSpeed = double.NaN,
                    Fit = "table",
                });
            }
            // Sectors are added in index order, so a sector's list position equals its direction
            // bin, which per-sector ratio spans rely on.
            return set;
        }

        // ==================== City of London Annex A, Table 2 ====================
        // Direction in 10° bins.

        /// <summary>c(z)/c(120 m) of the guideline's Table 1(b), by tower height in metres.</summary>
        public static readonly (double Height, double Factor)[] CityOfLondonHeightFactors =
        {
            (100, 0.96), (120, 1.00), (160, 1.07), (200, 1.13),
            (250, 1.19), (300, 1.24), (450, 1.37), (600, 1.48),
        };

        /// <summary>
        /// Annual probability of each 10° sector, index s at s × 10°. These are the weights that
        /// the exceedance sum multiplies each sector's survival by.
        /// </summary>
        static readonly double[] AnnualP =
        {
            0.021, 0.020, 0.024, 0.026, 0.023, 0.021, 0.020, 0.020, 0.021, 0.028, 0.021, 0.015,
            0.013, 0.013, 0.013, 0.014, 0.015, 0.020, 0.025, 0.033, 0.041, 0.056, 0.057, 0.053,
            0.055, 0.058, 0.044, 0.043, 0.034, 0.030, 0.025, 0.023, 0.020, 0.020, 0.018, 0.020,
        };
        /// <summary>
        /// Annual Weibull scale c per sector, quoted at the 120 m reference height. With k = 1.70,
        /// the first entry gives a mean speed of about 4.63 × Γ(1.588) ≈ 4.13.
        /// </summary>
        static readonly double[] AnnualC =
        {
            4.63, 5.06, 5.40, 5.65, 5.85, 6.07, 6.29, 6.45, 6.77, 6.66, 6.38, 5.71, 5.36, 5.26,
            5.21, 5.27, 5.50, 5.72, 5.98, 6.34, 6.67, 6.89, 6.91, 7.03, 7.06, 6.90, 6.58, 6.02,
            5.67, 5.37, 5.13, 5.02, 4.86, 4.79, 4.72, 4.64,
        };
        /// <summary>
        /// Annual Weibull shape k per sector. Period divides by it, so every entry must be
        /// non-zero.
        /// </summary>
        static readonly double[] AnnualK =
        {
            1.70, 1.80, 1.87, 1.92, 1.99, 2.07, 2.08, 2.06, 2.09, 2.16, 2.20, 2.18, 2.11, 2.08,
            2.03, 1.92, 1.83, 1.79, 1.81, 1.87, 1.92, 1.96, 1.99, 2.04, 2.01, 1.88, 1.78, 1.64,
            1.58, 1.57, 1.63, 1.69, 1.73, 1.70, 1.65, 1.64,
        };
        /// <summary>
        /// Spring sector probabilities, in the same sector order as the annual array.
        /// </summary>
        static readonly double[] SpringP =
        {
            0.024, 0.026, 0.035, 0.038, 0.034, 0.030, 0.028, 0.027, 0.028, 0.033, 0.022, 0.014,
            0.011, 0.012, 0.012, 0.013, 0.014, 0.019, 0.024, 0.030, 0.037, 0.048, 0.046, 0.041,
            0.041, 0.049, 0.040, 0.039, 0.030, 0.027, 0.023, 0.022, 0.020, 0.020, 0.020, 0.022,
        };
        /// <summary>
        /// Spring scale c per sector, at 120 m.
        /// </summary>
        static readonly double[] SpringC =
        {
            5.02, 5.47, 5.94, 6.24, 6.46, 6.62, 6.79, 6.84, 7.08, 6.94, 6.65, 6.00, 5.63, 5.53,
            5.48, 5.44, 5.55, 5.80, 6.01, 6.28, 6.65, 6.92, 6.92, 6.98, 7.08, 7.19, 6.97, 6.52,
            6.20, 5.89, 5.50, 5.23, 5.00, 4.97, 5.04, 5.02,
        };
        /// <summary>
        /// Spring shape k per sector.
        /// </summary>
        static readonly double[] SpringK =
        {
            1.83, 1.92, 2.01, 2.06, 2.14, 2.20, 2.23, 2.21, 2.22, 2.28, 2.30, 2.25, 2.15, 2.13,
            2.14, 2.03, 1.93, 1.89, 1.91, 1.96, 2.02, 2.05, 2.04, 2.06, 2.09, 2.04, 1.90, 1.78,
            1.69, 1.64, 1.66, 1.71, 1.77, 1.78, 1.82, 1.82,
        };

        /// <summary>
        /// Summer sector probabilities, indexed like the other probability arrays.
        /// </summary>
        static readonly double[] SummerP =
        {
            0.020, 0.018, 0.020, 0.022, 0.020, 0.017, 0.016, 0.015, 0.019, 0.028, 0.021, 0.014,
            0.010, 0.009, 0.008, 0.010, 0.011, 0.015, 0.021, 0.029, 0.041, 0.063, 0.064, 0.056,
            0.059, 0.064, 0.050, 0.050, 0.039, 0.033, 0.029, 0.025, 0.023, 0.022, 0.019, 0.019,
        };
        /// <summary>
        /// Summer scale c per sector, at 120 m.
        /// </summary>
        static readonly double[] SummerC =
        {
            4.42, 4.85, 5.16, 5.41, 5.60, 5.81, 5.90, 6.05, 6.57, 6.76, 6.66, 5.94, 5.44, 5.18,
            4.96, 4.94, 5.08, 5.22, 5.41, 5.74, 6.15, 6.47, 6.49, 6.51, 6.55, 6.54, 6.34, 6.02,
            5.67, 5.37, 5.08, 4.86, 4.64, 4.49, 4.42, 4.38,
        };
        /// <summary>
        /// Summer shape k per sector.
        /// </summary>
        static readonly double[] SummerK =
        {
            1.98, 2.08, 2.18, 2.21, 2.21, 2.19, 2.14, 2.17, 2.28, 2.38, 2.40, 2.34, 2.21, 2.10,
            2.10, 2.06, 2.04, 2.05, 2.13, 2.24, 2.30, 2.26, 2.24, 2.25, 2.23, 2.20, 2.15, 2.10,
            2.07, 2.00, 1.92, 1.90, 1.93, 1.97, 1.96, 1.95,
        };

        /// <summary>
        /// Autumn sector probabilities, indexed by 10° sector from 0°.
        /// </summary>
        static readonly double[] AutumnP =
        {
            0.021, 0.020, 0.020, 0.020, 0.017, 0.016, 0.017, 0.018, 0.019, 0.027, 0.021, 0.017,
            0.016, 0.017, 0.016, 0.018, 0.019, 0.023, 0.028, 0.035, 0.043, 0.058, 0.059, 0.055,
            0.056, 0.057, 0.040, 0.039, 0.033, 0.030, 0.026, 0.024, 0.020, 0.019, 0.017, 0.021,
        };
        /// <summary>
        /// Autumn scale c per sector, at 120 m.
        /// </summary>
        static readonly double[] AutumnC =
        {
            4.42, 4.79, 4.90, 4.86, 4.87, 5.07, 5.39, 5.76, 6.20, 6.18, 5.96, 5.43, 5.25, 5.24,
            5.17, 5.13, 5.30, 5.43, 5.66, 6.00, 6.33, 6.48, 6.49, 6.72, 6.88, 6.75, 6.26, 5.82,
            5.51, 5.16, 4.87, 4.76, 4.74, 4.73, 4.60, 4.46,
        };
        /// <summary>
        /// Autumn shape k per sector.
        /// </summary>
        static readonly double[] AutumnK =
        {
            1.67, 1.75, 1.74, 1.78, 1.86, 1.98, 2.02, 2.04, 2.08, 2.15, 2.14, 2.08, 2.02, 2.07,
            2.10, 1.98, 1.89, 1.85, 1.86, 1.87, 1.91, 1.94, 1.99, 2.03, 2.03, 1.93, 1.79, 1.68,
            1.66, 1.64, 1.67, 1.68, 1.70, 1.69, 1.63, 1.63,
        };

        /// <summary>
        /// Winter sector probabilities. CityOfLondon passes them to Period for AnnualPeriod.Winter.
        /// </summary>
        static readonly double[] WinterP =
        {
            0.018, 0.018, 0.022, 0.023, 0.021, 0.020, 0.020, 0.019, 0.019, 0.023, 0.019, 0.014,
            0.013, 0.014, 0.014, 0.015, 0.017, 0.023, 0.028, 0.037, 0.044, 0.057, 0.060, 0.059,
            0.062, 0.065, 0.045, 0.042, 0.035, 0.029, 0.023, 0.020, 0.017, 0.016, 0.015, 0.017,
        };
        /// <summary>
        /// Winter scale c per sector, at 120 m. Like every scale array, it is multiplied by the
        /// height factor when moved to another height.
        /// </summary>
        static readonly double[] WinterC =
        {
            4.50, 4.82, 5.07, 5.45, 5.82, 6.20, 6.60, 6.76, 6.89, 6.56, 6.20, 5.44, 5.06, 5.00,
            5.11, 5.49, 6.01, 6.27, 6.60, 7.04, 7.32, 7.53, 7.52, 7.65, 7.77, 7.67, 7.21, 6.71,
            6.29, 5.89, 5.53, 5.34, 5.08, 4.98, 4.79, 4.55,
        };
        /// <summary>
        /// Winter shape k per sector. It feeds both the survival function and the derived mean
        /// speed.
        /// </summary>
        static readonly double[] WinterK =
        {
            1.51, 1.62, 1.68, 1.77, 1.91, 2.04, 2.07, 1.98, 1.93, 1.97, 2.07, 2.15, 2.11, 2.04,
            1.91, 1.83, 1.82, 1.78, 1.80, 1.86, 1.90, 1.95, 1.99, 2.05, 2.05, 1.93, 1.78, 1.67,
            1.63, 1.61, 1.62, 1.65, 1.64, 1.58, 1.49, 1.44,
        };
}
