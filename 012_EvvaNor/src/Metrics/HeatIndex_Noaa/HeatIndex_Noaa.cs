using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvaNor.Metrics.HeatIndex_Noaa
{
    /// <summary>
    /// Represents the result of a heat index calculation
    /// </summary>
    /// <param name="HeatIndexC">Heat index in Celsius</param>
    /// <param name="HeatIndexF">Heat index in Fahrenheit</param>
    /// <param name="HeatStressLevel">Qualitative heat stress level</param>
    /// <param name="Guidance">Operational guidance</param>
    /// <param name="Details">Diagnostic details used in the calculation</param>
    public record HeatIndexResult(
        double HeatIndexC,
        double HeatIndexF,
        string HeatStressLevel,
        string Guidance,
        Dictionary<string, double> Details);

    /// <summary>
    /// Calculates NOAA/NWS heat index from air temperature and relative humidity.
    /// </summary>
    public static class HeatIndexCalculator
    {
        /// <summary>
        /// Calculates NOAA/NWS heat index from air temperature and relative humidity.
        /// </summary>
        /// <param name="airTemperatureC">
        /// Air temperature in degrees Celsius.
        /// </param>
        /// <param name="relativeHumidityPercent">
        /// Relative humidity as a percentage. This should normally be between 0 and 100.
        /// </param>
        /// <returns>
        /// A <see cref="HeatIndexResult"/> containing heat index, classification, and diagnostic details.
        /// </returns>
        /// <remarks>
        /// The official NOAA/NWS heat index is formulated in degrees Fahrenheit and percent relative humidity.
        /// This implementation accepts Celsius input, converts to Fahrenheit internally, and returns both
        /// Fahrenheit and Celsius values.
        ///
        /// When the initial heat index is below approximately 80 degrees F, the simple NWS formula is used.
        /// When the initial heat index is at or above approximately 80 degrees F, the full Rothfusz regression
        /// is applied, followed by standard low-humidity and high-humidity adjustments.
        ///
        /// This function reports heat stress estimates only. It should not be used as the sole basis for
        /// emergency, occupational safety, or medical decisions.
        /// </remarks>
        public static HeatIndexResult Calculate(
            double airTemperatureC,
            double relativeHumidityPercent)
        {
            // NaN compares false with every bound, so without these finiteness checks a NaN would
            // slip past the range test below and flow through every formula.
            if (double.IsNaN(airTemperatureC) || double.IsInfinity(airTemperatureC))
                throw new ArgumentOutOfRangeException(
                    nameof(airTemperatureC),
                    "Air temperature must be a finite number.");

            if (double.IsNaN(relativeHumidityPercent) || double.IsInfinity(relativeHumidityPercent))
                throw new ArgumentOutOfRangeException(
                    nameof(relativeHumidityPercent),
                    "Relative humidity must be a finite number.");

            // Both 0 and 100 are accepted; only values outside the closed range are rejected.
            if (relativeHumidityPercent < 0.0 || relativeHumidityPercent > 100.0)
                throw new ArgumentOutOfRangeException(
                    nameof(relativeHumidityPercent),
                    "Relative humidity must be between 0 and 100 percent.");

            // All NOAA constants below are in Fahrenheit, so the conversion must happen before any
            // formula; for example 30 C becomes 86 F.
            double airTemperatureF = CelsiusToFahrenheit(airTemperatureC);

            // Step 1: simple NWS heat-index formula.
            // NOAA gives this as the average of temperature, 61 F, and (temperature - 68) * 1.2,
            // plus RH * 0.094.
            double simpleHeatIndexF =
                0.5 *
                (
                    airTemperatureF +
                    61.0 +
                    (airTemperatureF - 68.0) * 1.2 +
                    relativeHumidityPercent * 0.094
                );

            // Average with air temperature, as NOAA specifies.
            simpleHeatIndexF = (simpleHeatIndexF + airTemperatureF) / 2.0;

            // The simple estimate is kept as the result unless the regression threshold below is
            // reached.
            double heatIndexF = simpleHeatIndexF;

            // These stay at false and zero when the regression or an adjustment does not apply, so
            // the details dictionary always holds all nine entries.
            bool usedRothfuszRegression = false;
            double lowHumidityAdjustment = 0.0;
            double highHumidityAdjustment = 0.0;

            // Apply full Rothfusz regression when the simple estimate indicates apparent temperature >= ~80 F.
            if (heatIndexF >= 80.0)
            {
                usedRothfuszRegression = true;
                // The threshold is tested on the simple estimate, not on the air temperature, so
                // the regression can run for air below 80 F when humidity lifts the estimate.
                heatIndexF = RothfuszRegression(airTemperatureF, relativeHumidityPercent);

                // Low humidity adjustment:
                // Applies for RH below 13%, temperature between 80 and 112 F.
                if (relativeHumidityPercent < 13.0 &&
                    airTemperatureF >= 80.0 &&
                    airTemperatureF <= 112.0)
                {
                    // Worked example: RH 5% at 95 F gives (8/4) * sqrt(17/17) = 2.0 F subtracted;
                    // at 80 or 112 F the root term falls to 0, and the 80 to 112 F bound keeps the
                    // root argument non-negative.
                    lowHumidityAdjustment =
                        ((13.0 - relativeHumidityPercent) / 4.0) *
                        Math.Sqrt((17.0 - Math.Abs(airTemperatureF - 95.0)) / 17.0);

                    // Subtracted because dry air lowers the apparent temperature the regression
                    // reports.
                    heatIndexF -= lowHumidityAdjustment;
                }

                // High humidity adjustment:
                // Applies for RH above 85%, temperature between 80 and 87 F.
                else if (relativeHumidityPercent > 85.0 &&
                         airTemperatureF >= 80.0 &&
                         airTemperatureF <= 87.0)
                {
                    // Worked example: RH 95% at 82 F gives (10/10) * (5/5) = 1.0 F added; at 87 F
                    // the term is zero.
                    highHumidityAdjustment =
                        ((relativeHumidityPercent - 85.0) / 10.0) *
                        ((87.0 - airTemperatureF) / 5.0);

                    // The two adjustments are exclusive: RH cannot be both below 13 and above 85,
                    // so at most one is nonzero.
                    heatIndexF += highHumidityAdjustment;
                }
            }

            // Classification uses the final adjusted Fahrenheit value, so the bands are read in
            // Fahrenheit.
            var (heatStressLevel, guidance) = ClassifyHeatRisk(heatIndexF);

            var details = new Dictionary<string, double>
            {
                { "Air Temperature (deg C)", airTemperatureC },
                { "Air Temperature (deg F)", airTemperatureF },
                { "Relative Humidity (%)", relativeHumidityPercent },
                { "Simple Heat Index (deg F)", simpleHeatIndexF },
                { "Heat Index (deg F)", heatIndexF },
                { "Heat Index (deg C)", FahrenheitToCelsius(heatIndexF) },
                { "Used Rothfusz Regression (1=yes, 0=no)", usedRothfuszRegression ? 1.0 : 0.0 },
                { "Low Humidity Adjustment (deg F)", lowHumidityAdjustment },
                { "High Humidity Adjustment (deg F)", highHumidityAdjustment }
            };

            // Celsius is derived from the final Fahrenheit value, so both outputs agree after
            // adjustments.
            return new HeatIndexResult(
                HeatIndexC: FahrenheitToCelsius(heatIndexF),
                HeatIndexF: heatIndexF,
                HeatStressLevel: heatStressLevel,
                Guidance: guidance,
                Details: details);
        }

        /// <summary>
        /// NOAA/NWS Rothfusz heat-index regression, computed in degrees Fahrenheit and percent RH.
        ///
        /// Regression form:
        /// HI =
        ///   -42.379
        ///   + 2.04901523 * T
        ///   + 10.14333127 * RH
        ///   - 0.22475541 * T * RH
        ///   - 0.00683783 * T^2
        ///   - 0.05481717 * RH^2
        ///   + 0.00122874 * T^2 * RH
        ///   + 0.00085282 * T * RH^2
        ///   - 0.00000199 * T^2 * RH^2
        /// </summary>
        /// <param name="temperatureF">
        /// Air temperature in Fahrenheit.
        /// </param>
        /// <param name="relativeHumidityPercent">
        /// Relative humidity as a percentage.
        /// </param>
        /// <returns>
        /// Heat index in Fahrenheit computed using the NOAA/NWS Rothfusz regression.
        /// </returns>
        private static double RothfuszRegression(
            double temperatureF,
            double relativeHumidityPercent)
        {
            double T = temperatureF;
            double RH = relativeHumidityPercent;

            // Valid only in Fahrenheit and percent; the coefficients give wrong results if fed
            // Celsius or a 0 to 1 fraction.
            return
                -42.379
                + 2.04901523 * T
                + 10.14333127 * RH
                - 0.22475541 * T * RH
                - 0.00683783 * T * T
                - 0.05481717 * RH * RH
                + 0.00122874 * T * T * RH
                + 0.00085282 * T * RH * RH
                - 0.00000199 * T * T * RH * RH;
        }

        /// <summary>
        /// Classifies heat stress level and operational guidance based on Apparent Temperature (AT).
        /// </summary>
        /// <param name="heatIndexF">
        /// Apparent Temperature in Fahrenheit.
        /// </param>
        /// <returns>
        /// Tuple containing:
        /// HeatStressLevel and Guidance.
        /// </returns>
        private static (string HeatStressLevel, string Guidance) ClassifyHeatRisk(double heatIndexF)
        {
            // Apparent Temperature (F), Risk level, physiological interpretation.
            if (heatIndexF < 80.0)
            {
                // Bands are tested in ascending order with strict less-than, so a boundary value
                // such as exactly 90 F falls into the higher band.
                return (
                    "Lower Risk",
                    "Fatigue is possible with prolonged exposure and physical activity.");
            }

            if (heatIndexF < 90.0)
            {
                return (
                    "Caution",
                    "Fatigue is possible. Continue hydration and limit prolonged exertion.");
            }

            if (heatIndexF < 103.0)
            {
                return (
                    "Extreme Caution",
                    "Heat cramps and heat exhaustion are possible.");
            }

            if (heatIndexF < 125.0)
            {
                return (
                    "Danger",
                    "Heat cramps and heat exhaustion are likely; heat stroke is possible.");
            }

            // Anything at or above 125 F, including very large values, ends here.
            return (
                "Extreme Danger",
                "Heat stroke is highly likely with continued exposure.");
        }

        /// <summary>
        /// Converts temperature from Celsius to Fahrenheit.
        /// </summary>
        /// <param name="celsius">
        /// Temperature in degrees Celsius.
        /// </param>
        /// <returns>
        /// Temperature in degrees Fahrenheit.
        /// </returns>
        private static double CelsiusToFahrenheit(double celsius)
        {
            return (celsius * 9.0 / 5.0) + 32.0;
        }

        /// <summary>
        /// Converts temperature from Fahrenheit to Celsius.
        /// </summary>
        /// <param name="fahrenheit">
        /// Temperature in degrees Fahrenheit.
        /// </param>
        /// <returns>
        /// Temperature in degrees Celsius.
        /// </returns>
        private static double FahrenheitToCelsius(double fahrenheit)
        {
            return (fahrenheit - 32.0) * 5.0 / 9.0;
        }
    }
}
