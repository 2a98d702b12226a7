using System;

namespace GalsaNex {

    /// <summary>
    /// The natural-ventilation air exchange through an opening driven by wind and
    /// the thermal stack:
    ///
    ///   Q = 1800 * A * sqrt(0.0056 * V² + 0.0037 * S * |dTheta| + 0.012)   [m³/hr]
    ///
    ///   A   = effective opening area (m²)
    ///   V   = wind speed at 10 m (m/s)
    ///   S   = sash height of the opening (m)
    ///   dTheta = air temperature difference (inside - outside) (K)
    /// </summary>
    public static class WindowAirExchange {

        /// <summary>The wind coefficient.</summary>
        private const double C1 = 0.0056;

        /// <summary>The sash-height coefficient.</summary>
        private const double C2 = 0.0037;

        /// <summary>The constant term.</summary>
        private const double C3 = 0.012;

        /// <summary>
        /// The flow in m³/hr for an opening driven by wind and the thermal stack.
        /// effectiveAreaM2 = the opening area (zero = closed, zero flow),
        /// windSpeed10mMs = wind speed at 10 m, sashHeightM = the opening's sash height,
        /// deltaThetaK = air temperature difference (its absolute value is used).
        /// </summary>
        public static double FlowM3PerHour(double effectiveAreaM2, double windSpeed10mMs,
            double sashHeightM, double deltaThetaK) {
            // A zero area is allowed and gives zero flow. Wind speed and temperature difference
            // are not range-checked; V enters squared, so its sign has no effect.
            if (effectiveAreaM2 < 0) throw new ArgumentOutOfRangeException(nameof(effectiveAreaM2));
            if (sashHeightM < 0) throw new ArgumentOutOfRangeException(nameof(sashHeightM));
            // C3 keeps the root positive. With no wind and no temperature difference the flow is
            // still 1800 * A * sqrt(0.012) ≈ 197 m³/hr per m² of opening.
            double headM = C1 * windSpeed10mMs * windSpeed10mMs +
                           C2 * sashHeightM * Math.Abs(deltaThetaK) +
                           C3;
            // Example: A = 0.5, V = 3, S = 1, dTheta = 10 gives 0.0504 + 0.037 + 0.012 = 0.0994,
            // sqrt ≈ 0.315, so about 284 m³/hr.
            double flow = 1800.0 * effectiveAreaM2 * Math.Sqrt(headM);
            return flow;
        }

        /// <summary>
        /// The air changes per hour — the flow divided by the room volume in m³.
        /// </summary>
        public static double AirChangesPerHour(double effectiveAreaM2, double windSpeed10mMs,
            double sashHeightM, double deltaThetaK, double roomVolumeM3) {
            if (roomVolumeM3 <= 0) throw new ArgumentOutOfRangeException(nameof(roomVolumeM3));
            return FlowM3PerHour(effectiveAreaM2, windSpeed10mMs, sashHeightM, deltaThetaK) / roomVolumeM3;
        }

        /// <summary>
        /// The steady-state indoor CO₂ in ppm for a ventilation flow: the outdoor ppm plus
        /// the generation occupants * co2LitrePerSecond * 3.6, times 1e6, divided by the flow.
        /// </summary>
        public static double SteadyStateCo2Ppm(double flowM3PerHour, double co2LitrePerSecond,
            int occupants = 1, double outdoorPpm = 400.0) {
            // The flow is a divisor below, so zero or negative flow is rejected.
            if (flowM3PerHour <= 0) throw new ArgumentOutOfRangeException(nameof(flowM3PerHour));
            if (occupants < 0) throw new ArgumentOutOfRangeException(nameof(occupants));
            // The factor 3.6 turns L/s into m³/h. Example: 0.005 L/s gives 0.018 m³/h, and at 36
            // m³/h that is 400 + 500 = 900 ppm.
            double generationLpm = occupants * co2LitrePerSecond * 3.6;
            return outdoorPpm + 1e6 * generationLpm / flowM3PerHour;
        }
    }
}
