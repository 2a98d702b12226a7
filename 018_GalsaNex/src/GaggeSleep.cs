/*
 * Simulates a sleeper under a quilt as a two-node body heat balance, core and skin, advanced one
 * minute at a time. The starting values come from polynomials in hours since sleep onset. Each
 * minute, Solve first iterates the quilt and clothing surface temperature to within 0.01. It then
 * steps both node temperatures and updates blood flow, sweating, evaporation and shivering, all of
 * which feed into the next minute. From the final minute's state it derives a standard effective
 * temperature through the secant search in SolveSet, along with a thermal sensation and a
 * discomfort value. Vapour pressures come from GaggeTwoNode.SaturationVapourPressureTorr.
 */
namespace GalsaNex;

/// <summary>
/// Nocturnal thermal physiology state after the final simulated minute.
/// </summary>
public readonly record struct GaggeSleepResult(
    double Set,
    double TCore,
    double TSkin,
    double SkinWettedness,
    double ThermalSensation,
    double Discomfort,
    double ESkin,
    double ShiveringMetabolism,
    double Alfa,
    double SkinBloodFlow);

/// <summary>
/// Gagge two-node heat balance with minute-by-minute nocturnal physiology.
/// </summary>
public static class GaggeSleep
{
    /// <summary>
    /// Returns physiology state after the final minute.
    /// </summary>
    /// <param name="sleepMinute">Minute since sleep onset when simulation starts (0 = at onset).</param>
    public static GaggeSleepResult Solve(
        double tdb,
        double tr,
        double v,
        double rh,
        double clo,
        double quiltThicknessCm,
        int minutes = 60,
        double sleepMinute = 0.0,
        double externalWork = 0.0,
        double heightCm = 171.0,
        double weightKg = 70.0,
        double atmosphericPressure = 101325.0)
    {
        // At least one minute is required so that the loop assigns the final state used after it.
        if (minutes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minutes));
        }

        // h is in hours and is offset by one minute. A sleepMinute of 61 gives h = 1, and 0 gives
        // -1/60.
        double h = (sleepMinute - 1.0) / 60.0;
        // At h near 0 this is about 1.0997. It is multiplied by 58.2 into m below, the same factor
        // applied to externalWork, and it is compared with 0.85 for basalBlood.
        double tCore = -5.75e-13 * Math.Pow(h, 5) +
                       7.85521e-10 * Math.Pow(h, 4) -
                       3.9173563e-07 * Math.Pow(h, 3.0) +
                       87.620232151e-06 * h * h -
                       0.008801558913211 * h +
                       1.09952538864493;
        // At h = 0 this gives 37.02. It seeds the core node and serves as the core reference for
        // deltaCore and deltaUnderCore.
        double tSkin = 0.022234 * h * h - 0.27677 * h + 37.02;
        double m = tCore * 58.2;
        double w = externalWork * 58.2;
        // mInit is kept so that each minute's shivering q is added to the baseline rather than
        // compounding.
        double mInit = m;
        // Mosteller body surface area. With 171 cm and 70 kg it is sqrt(3.325), about 1.82 m²,
        // which converts per-area fluxes into whole-body heat for the temperature steps.
        double heatCapacity = Math.Sqrt(heightCm * weightKg / 3600.0);

        // The 0.1 m/s floor keeps the negative-exponent powers below finite.
        double airVelocity = Math.Max(v, 0.1);
        // The initial node state is skin 33.7, blood flow 6.3, skin mass fraction dripSkin 0.1,
        // and skin heat sink wettedness 0.094.
        double moduleTSkin = 33.7;
        double moduleTCore = tSkin;
        double aveModuleTSkin = 6.3;
        double dripSkin = 0.1;
        double wettedness = 0.094;
        double q = 0.0;
        double pBar = atmosphericPressure / 101325.0;

        // A 5 cm quilt gives a resistQuilt of 0.154 + 0.7695 = 0.9235.
        double resistRound = 0.155 * clo;
        double resistQuilt = 0.0308 * quiltThicknessCm + 0.7695;
        double lewisRelation = 2.2 / pBar;
        // Despite its name, this holds the ambient vapour pressure: rh percent of the saturation
        // value at tdb, in torr.
        double saturationVapourPressureAir =
            rh * GaggeTwoNode.SaturationVapourPressureTorr(tdb) / 100.0;

        // Bare (clo <= 0) and clothed cases use different caps. At 0.1 m/s a clothed case gives
        // 0.59 × 0.1^-0.08, about 0.709, which limits hDrySkin later.
        double wettedAreaFactor = clo <= 0
            ? 0.38 * Math.Pow(airVelocity, -0.29)
            : 0.59 * Math.Pow(airVelocity, -0.08);
        double relativeAirVelocity = clo <= 0 ? 1.0 : 0.45;

        // Convection is evaluated once from the initial skin temperature of 33.7 and stays fixed
        // for every minute.
        double convective = 4.4854 * Math.Pow(Math.Abs(moduleTSkin - tdb), 0.274) *
                            Math.Pow(airVelocity, 0.1242);
        double radiative = 3.235;
        double hDryOuterSurface = radiative + convective;
        double resistCover = 1.0 / (resistQuilt * hDryOuterSurface);
        double aveDryOuterSurface = (radiative * tr + convective * tdb) / hDryOuterSurface;
        // This is the starting guess. The loop replaces both radiative and moduleTClothing.
        double moduleTClothing = aveDryOuterSurface +
                                 (moduleTSkin - aveDryOuterSurface) /
                                 (hDryOuterSurface * (resistCover + resistRound));
        double initTClothing = moduleTClothing;
        bool convergedClothing = false;
        double maxSweatRateGram = 0.0;
        double hEvaporation = 0.0;
        double evapPressureDifferenceMax = 0.0;
        double convectiveHeatLoss = 0.0;
        double hDrySkin = 0.0;
        double aveModuleTClothing = 0.0;
        double resistConvectionCloth = 0.0;
        double resistHrHe = 0.0;

        for (int minute = 0; minute < minutes; minute++)
        {
            // Once converged, the loop only recomputes the value. It reopens the iteration if the
            // value moved more than 0.01 from the last accepted one.
            if (convergedClothing)
            {
                moduleTClothing = (resistCover * moduleTSkin + resistRound * aveDryOuterSurface) /
                                  (resistCover + resistRound);
                if (Math.Abs(moduleTClothing - initTClothing) > 0.01)
                {
                    convergedClothing = false;
                    initTClothing = moduleTClothing;
                }
            }

            // The iteration is capped at 100 passes. If it is still unconverged, the minute
            // proceeds with the last estimate.
            for (int clothingIteration = 0;
                 !convergedClothing && clothingIteration < 100;
                 clothingIteration++)
            {
                // A linearised radiative coefficient taken at the mean of the clothing and radiant
                // temperatures, converted to kelvin.
                radiative = 2.26788e-07 * Math.Pow((moduleTClothing + tr) / 2.0 + 273.15, 3) * 0.72;
                hDryOuterSurface = radiative + convective;
                resistCover = 1.0 / (resistQuilt * hDryOuterSurface);
                aveDryOuterSurface = (radiative * tr + convective * tdb) / hDryOuterSurface;
                moduleTClothing = (resistCover * moduleTSkin + resistRound * aveDryOuterSurface) /
                                  (resistCover + resistRound);
                if (Math.Abs(moduleTClothing - initTClothing) > 0.01)
                {
                    initTClothing = moduleTClothing;
                }
                else
                {
                    convergedClothing = true;
                }
            }

            convectiveHeatLoss = (moduleTSkin - aveDryOuterSurface) / (resistCover + resistRound);

            // Core-to-skin heat flow grows with the blood-flow term aveModuleTSkin carried from
            // the previous minute.
            double coreToSkin = (moduleTCore - moduleTSkin) * (5.28 + 1.163 * aveModuleTSkin);
            double latentRespiration = 0.0023 * m * (44.0 - saturationVapourPressureAir);
            double dryRespiration = 0.0014 * m * (34.0 - tdb);
            double deltaTCore = m - coreToSkin - latentRespiration - dryRespiration - w;
            double deltaTSkin = coreToSkin -
                                convectiveHeatLoss -
                                wettedness;

            // An explicit one-minute Euler step, with the division by 60 converting the hourly
            // rate. Each node's share of body mass comes from dripSkin.
            moduleTSkin = moduleTSkin + deltaTSkin * heatCapacity / (0.97 * dripSkin * weightKg) / 60.0;
            moduleTCore = moduleTCore + deltaTCore * heatCapacity / (0.97 * (1.0 - dripSkin) * weightKg) / 60.0;

            // The mass-weighted mean body temperature drives sweating and the final sensation.
            aveModuleTClothing = dripSkin * moduleTSkin + (1.0 - dripSkin) * moduleTCore;

            // Only the positive parts of each deviation are kept, so warm and cold signals never
            // cancel each other.
            double deltaSkin = Math.Max(moduleTSkin - 33.7, 0.0);
            double deltaUnderSkin = Math.Max(33.7 - moduleTSkin, 0.0);
            double deltaCore = Math.Max(moduleTCore - tSkin, 0.0);
            double deltaUnderCore = Math.Max(tSkin - moduleTCore, 0.0);
            double deltaAveClothing = Math.Max(aveModuleTClothing - 36.49, 0.0);

            // Blood flow rises with core warmth and falls with skin cooling, clamped to 0.5–90.
            aveModuleTSkin = (6.3 + 120.0 * deltaCore) / (1.0 + 0.5 * deltaUnderSkin);
            aveModuleTSkin = Math.Clamp(aveModuleTSkin, 0.5, 90.0);

            double sweatRateGram = Math.Min(
                170.0 * deltaAveClothing * Math.Exp(deltaSkin / 10.7),
                500.0);

            maxSweatRateGram = 0.68 * sweatRateGram;

            resistConvectionCloth = 1.0 / (lewisRelation * resistQuilt * convective);
            resistHrHe = resistRound / (lewisRelation * relativeAirVelocity);
            evapPressureDifferenceMax =
                (GaggeTwoNode.SaturationVapourPressureTorr(moduleTSkin) -
                 saturationVapourPressureAir) /
                (resistConvectionCloth + resistHrHe);

            double skinWettednessCandidate = maxSweatRateGram / evapPressureDifferenceMax;
            hDrySkin = 0.06 + 0.94 * skinWettednessCandidate;
            hEvaporation = hDrySkin * evapPressureDifferenceMax - maxSweatRateGram;

            if (hDrySkin > wettedAreaFactor)
            {
                hDrySkin = wettedAreaFactor;
                skinWettednessCandidate = wettedAreaFactor / 0.94;
                maxSweatRateGram = skinWettednessCandidate * evapPressureDifferenceMax;
                hEvaporation = 0.06 * (1.0 - skinWettednessCandidate) * evapPressureDifferenceMax;
            }

            wettedness = maxSweatRateGram + hEvaporation;
            // Shivering needs the skin and the core both below their references. For example, 1
            // and 0.5 degrees below give 19.4 × 0.5 = 9.7.
            q = 19.4 * deltaUnderSkin * deltaUnderCore;
            m = mInit + q;

            // At a blood flow of 6.3 this gives about 0.0418 + 0.1082 = 0.150.
            dripSkin = 0.0417737 + (0.7451833 / (aveModuleTSkin + 0.585417));
        }

        // Everything after the loop uses only the last minute's values.
        double skinHeatLoss = convectiveHeatLoss + wettedness;
        double qSkinSet = m - w;
        // Only metabolism above 58.2 contributes, and the result is floored at zero.
        double qSkin = Math.Max(0.42 * (qSkinSet - 58.2), 0.0);
        double ersiFa = evapPressureDifferenceMax * wettedAreaFactor;
        double pressureInSkin = GaggeTwoNode.SaturationVapourPressureTorr(moduleTSkin);

        double basalBlood = tCore >= 0.85
            ? Math.Max(3.0, 5.66 * Math.Pow(tCore - 0.85, 0.39))
            : 3.0;

        double allToSkin = basalBlood + radiative;
        double cacl = 1.52 / (tCore - externalWork + 0.6944) - 0.1835;
        double hRound = 0.155 * cacl;
        double fCl = 1.0 + 0.25 * cacl;
        double hHr = 1.0 / (1.0 + 0.155 * fCl * allToSkin * cacl);
        double heatModuleClothing = 0.45 * basalBlood / allToSkin *
                                    (1.0 - hHr) / (basalBlood / allToSkin - hHr * 0.45);
        double resHrCl = 1.0 / (1.0 / (fCl * allToSkin) + hRound);
        double resistHrHe2 = 1.0 / (1.0 / (lewisRelation * fCl * basalBlood) + hRound / (lewisRelation * heatModuleClothing));
        // The starting point is the skin temperature minus the skin heat loss divided by the
        // combined coefficient.
        double set = SolveSet(
            moduleTSkin - skinHeatLoss / resHrCl,
            skinHeatLoss,
            resHrCl,
            moduleTSkin,
            hDrySkin,
            resistHrHe2,
            pressureInSkin);

        // Both thresholds shift with net metabolism qSkinSet.
        double coldThreshold = 0.0033361994840928636 * qSkinSet + 36.301;
        double warmThreshold = 0.005967325881341358 * qSkinSet + 36.669;

        double thermalSensation;
        // The sensation is piecewise linear. Below the cold threshold it has slope 0.4685. Between
        // the thresholds it scales from 0 to wettedAreaFactor × 4.7. Above the warm threshold it
        // continues from that value with slope 0.4685.
        if (aveModuleTClothing < coldThreshold)
        {
            thermalSensation = 0.4685 * (aveModuleTClothing - coldThreshold);
        }
        else if (aveModuleTClothing < warmThreshold)
        {
            thermalSensation = wettedAreaFactor * 4.7 * (aveModuleTClothing - coldThreshold) /
                               (warmThreshold - coldThreshold);
        }
        else
        {
            thermalSensation = wettedAreaFactor * 4.7 + 0.4685 * (aveModuleTClothing - warmThreshold);
        }

        double discomfort = 4.7 * (maxSweatRateGram - qSkin) / (ersiFa - qSkin - hEvaporation);
        // A negative discomfort value is replaced by the sensation.
        if (discomfort < 0.0)
        {
            discomfort = thermalSensation;
        }

        // The fields are filled positionally, so Alfa receives dripSkin, SkinBloodFlow receives
        // aveModuleTSkin, SkinWettedness receives hDrySkin, and ESkin receives wettedness.
        return new GaggeSleepResult(
            set,
            moduleTCore,
            moduleTSkin,
            hDrySkin,
            thermalSensation,
            discomfort,
            wettedness,
            q,
            dripSkin,
            aveModuleTSkin);
    }

    /// <summary>
    /// Finds the standard effective temperature that balances the given skin heat loss (secant iteration).
    /// </summary>
    private static double SolveSet(
        double guess,
        double qSkin,
        double hDry,
        double tSkin,
        double wettedness,
        double hEvap,
        double pSatSkin)
    {
        // The residual is zero when the candidate temperature carries exactly the target skin heat
        // loss.
        double Error(double candidate)
        {
            return qSkin -
                   hDry * (tSkin - candidate) -
                   wettedness * hEvap * (pSatSkin - 0.5 * GaggeTwoNode.SaturationVapourPressureTorr(candidate));
        }

        double set = guess;
        for (int iteration = 0; iteration < 200; iteration++)
        {
            double error = Error(set);
            // The slope is a forward difference over 0.0001 degrees.
            double delta = Error(set + 0.0001) - error;
            // A flat residual would make the step unbounded, so the search stops at the current
            // estimate.
            if (Math.Abs(delta) < 1e-12)
            {
                break;
            }

            double next = set - 0.0001 * error / delta;
            double step = next - set;
            set = next;
            // The search stops once a step is at most 0.01. Otherwise it returns the estimate
            // reached after 200 iterations.
            if (Math.Abs(step) <= 0.01)
            {
                break;
            }
        }

        return set;
    }
}
