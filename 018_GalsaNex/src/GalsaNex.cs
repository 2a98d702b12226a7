using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaNex
{
    public static class IndoorComfortField
    {
        /// <summary>
        /// The category given to a point that meets none of the comfort category bounds.
        /// </summary>
        public const string Outside = "Outside";
        // ISO 7730 category bounds: |PMV| < bound, PPD < bound, DR < bound, and the percentage
        // dissatisfied from the vertical temperature difference < bound.
        private static readonly (string Category, double Pmv, double Ppd, double DraughtPct, double VerticalK)[] IsoBands =
        {
            ("A", 0.2, 6d, 10d, 3d),
            ("B", 0.5, 10d, 20d, 5d),
            ("C", 0.7, 15d, 30d, 10d)
        };
        // EN 16798-1 category I–IV ranges.
        private static readonly (string Category, double Pmv, double Ppd, double? DraughtPct, double? VerticalK)[] EnBands =
        {
            ("I", 0.2, 6d, 10d, 3d),
            ("II", 0.5, 10d, 20d, 5d),
            ("III", 0.7, 15d, 30d, 10d),
            ("IV", 1.0, 25d, null, null as double?)   // the outer band applies no separate draught/PD bound
        };
        /// <summary>The comfort category names in grid order (Outside excluded) — for the
        /// percentage summaries and a band/legend switcher.</summary>
        public static IReadOnlyList<string> IsoCategories { get; } = IsoBands.Select(b => b.Category).ToArray();
        public static IReadOnlyList<string> EnCategories { get; } = EnBands.Select(b => b.Category).ToArray();

        /// <summary>
        /// Evaluates ISO 7730 / EN 16798-1 indoor comfort at every one of <paramref name="points"/>:
        /// PMV/PPD through <see cref="FangerPmv"/>, the draught rate and vertical temperature
        /// difference through <see cref="LocalDiscomfort"/> (40 % turbulence intensity for a point
        /// with none, and such a point is tagged), plus the ADPI and ASHRAE 55 summaries.
        /// </summary>
        public static IndoorComfortMap Evaluate(IReadOnlyList<IndoorComfortPointInput> points, IndoorComfortSettings? settings = null)
        {
            // Rejecting an empty list keeps the averages, minima and maxima at the end from
            // throwing on an empty sequence.
            if (points == null || points.Count == 0) throw new ArgumentException("At least one point is needed.", nameof(points));
            settings ??= new IndoorComfortSettings();
            if (settings.MetabolicRateMet <= 0d) throw new ArgumentException("Metabolic rate must be > 0 met.", nameof(settings));
            if (settings.ClothingClo < 0d) throw new ArgumentException("Clothing insulation cannot be negative.", nameof(settings));

            var (headH, ankleH, nostrilH) = LocalDiscomfort.Heights(settings.Posture);
            double gap = nostrilH - headH;
            // Without an explicit control temperature the mean air temperature of all points is
            // used, so the effective draft temperature of each point depends on every other point.
            double control = settings.ControlTempC ?? points.Average(p => p.AirTempC);
            var result = new List<IndoorComfortPoint>(points.Count);
            foreach (var p in points)
            {
                // Humidity outside 0–100 % stops the whole evaluation; no partial map is returned.
                if (p.RelativeHumidityPct < 0 || p.RelativeHumidityPct > 100)
                    throw new ArgumentException($"Relative humidity must be 0-100 % (got {p.RelativeHumidityPct}).", nameof(points));
                // Relative air speed for an active occupant when enabled, else the measured speed.
                double vAdj = settings.ApplyRelativeAirSpeed
                    ? LocalDiscomfort.RelativeAirSpeed(p.AirSpeed, settings.MetabolicRateMet)
                    : p.AirSpeed;
                // The external work passed to the PMV model is fixed at zero.
                var fanger = FangerPmv.Evaluate(settings.MetabolicRateMet, 0d, settings.ClothingClo,
                    p.AirTempC, p.MeanRadiantTempC, vAdj, p.RelativeHumidityPct);
                double pa = FangerPmv.VapourPressurePa(p.AirTempC, p.RelativeHumidityPct);
                // A point only counts as within the standard range when the inputs pass the range
                // check and |PMV| is below 2.
                bool standardRange = FangerPmv.IsWithinStandardRange(settings.MetabolicRateMet, settings.ClothingClo,
                    p.AirTempC, p.MeanRadiantTempC, vAdj, pa) && Math.Abs(fanger.Pmv) < 2.0;
                // The neck temperature falls back to the head temperature and then to the air
                // temperature, so the draught rate is always computable even with no local
                // readings.
                double neck = p.NeckAirTempC ?? p.HeadTempC ?? p.AirTempC;
                double neckSpeed = p.NeckAirSpeed ?? p.AirSpeed;
                var (ti, tiConservative) = Turbulence(p, neckSpeed);
                double dr = LocalDiscomfort.DraughtRate(neck, neckSpeed, ti);
                // Speed cooling is only flagged for a neck temperature of 20–26 °C inclusive and a
                // neck speed under 0.5 m/s; outside that window it stays false.
                bool speedCooling = neck >= 20 && neck <= 26 && neckSpeed < 0.5;
                double? vertK = null, tempPmv = null, tempDrPct = null;
                // Both head and ankle temperatures are needed; with either missing the vertical
                // terms stay null and the vertical bound is skipped when grading.
                if (p.HeadTempC is { } h && p.AnkleTempC is { } a)
                {
                    vertK = h - a;
                    tempPmv = LocalDiscomfort.VerticalDifferencePd(vertK.Value);
                    // The gradient per unit height divides by the nostril-to-head gap for the
                    // posture, so a zero gap would give an infinite or NaN gradient.
                    tempDrPct = LocalDiscomfort.AshraeVerticalGradientPpd(fanger.Pmv, vertK.Value / gap);
                }
                // The effective draft temperature and ADPI use the measured air speed, not the
                // relative speed used for PMV.
                double tdb = LocalDiscomfort.EffectiveDraftTemperature(p.AirTempC, control, p.AirSpeed);
                bool adpi = LocalDiscomfort.IsAdpiComfortable(tdb, p.AirSpeed);

                // Bands are tried from tightest to loosest and the first match wins, so a point
                // lands in its best category and stays Outside if none match.
                string iso = Outside, en = Outside;
                foreach (var b in IsoBands)
                    if (Meets(fanger, dr, tempPmv, b.Pmv, b.Ppd, b.DraughtPct, b.VerticalK)) { iso = b.Category; break; }
                foreach (var b in EnBands)
                    if (Meets(fanger, dr, tempPmv, b.Pmv, b.Ppd, b.DraughtPct, b.VerticalK)) { en = b.Category; break; }
                // Elevated air speed (> 0.2 m/s) voids the PMV/PPD criteria, so it trumps
                // Non-compliant rather than competing with it.
                var verdict = vAdj > 0.2 ? Ashrae55Outcome.ElevatedAirSpeed
                    : Math.Abs(fanger.Pmv) <= 0.5 && (tempDrPct is null || tempDrPct.Value <= 5) ? Ashrae55Outcome.Compliant
                    : Ashrae55Outcome.NotCompliant;
                result.Add(new IndoorComfortPoint(fanger.Pmv, fanger.Ppd,
                    LocalDiscomfort.OperativeTemperatureIso(p.AirTempC, p.MeanRadiantTempC, p.AirSpeed), vAdj,
                    ti, tiConservative, dr, vertK, tempPmv, tempDrPct, tdb, adpi, iso, en, verdict,
                    standardRange, speedCooling));
            }

            // n is never zero here because an empty point list is rejected on entry, so the
            // percentage divisions below cannot divide by zero.
            double n = result.Count;
            // Cumulative, as ISO 7730 reports the categories: at least X % in Class A, X+Y % in
            // Class A or B, X+Y+Z % in A, B or C.
            var isoPercentagePoint = new Dictionary<string, double>();
            for (int i = 0; i < IsoBands.Length; i++)
            {
                // Each category counts the points in it or any tighter band, e.g. with 2 A and 3 B
                // points out of 10, A reports 20 % and B reports 50 %.
                var allowed = IsoBands.Take(i + 1).Select(b => b.Category).ToHashSet();
                isoPercentagePoint[IsoBands[i].Category] = 100d * result.Count(r => allowed.Contains(r.IsoCategory)) / n;
            }
            var enPercentagePoint = new Dictionary<string, double>();
            for (int i = 0; i < EnBands.Length; i++)
            {
                var allowed = EnBands.Take(i + 1).Select(b => b.Category).ToHashSet();
                enPercentagePoint[EnBands[i].Category] = 100d * result.Count(r => allowed.Contains(r.EnCategory)) / n;
            }
            // ASHRAE 55 over the points it applies to. Elevated-air points are excluded from
            // the denominator (NaN when every point is elevated).
            var elevated = result.Where(r => r.Ashrae55 != Ashrae55Outcome.ElevatedAirSpeed).ToList();
            // Because elevated-air points leave the denominator, 3 compliant out of 4 non-elevated
            // points gives 75 % even if ten more points are elevated.
            double ashrae = elevated.Count == 0 ? double.NaN : 100d * elevated.Count(r => r.Ashrae55 == Ashrae55Outcome.Compliant) / elevated.Count;
            var gradientPoints = result.Where(r => r.VerticalDifferenceK is not null).ToList();
            return new IndoorComfortMap(result, settings, control,
                100d * result.Count(r => r.AdpiComfortable) / n,
                result.Average(r => r.Pmv),
                result.Min(r => r.Pmv),
                result.Max(r => r.Pmv),
                result.Average(r => r.Ppd),
                result.Max(r => r.DraughtRatePct),
                gradientPoints.Count == 0 ? null : gradientPoints.Max(r => r.VerticalDifferenceK!.Value),
                isoPercentagePoint, enPercentagePoint,
                ashrae,
                result.Count - elevated.Count,
                gradientPoints.Count == result.Count && result.Count > 0,
                result.Count(r => !r.WithinPmvRange),
                result.Count(r => !r.WithinDraughtRange));
        }

        /// <summary>
        /// A null bound or a null vertical PD passes that criterion, so points without head and
        /// ankle readings are graded on PMV, PPD and draught alone.
        /// </summary>
        private static bool Meets(PmvResult pmv, double dr, double? pd, double pmvBound, double ppdBound,
            double? drBound, double? pdBound)
            => Math.Abs(pmv.Pmv) < pmvBound && pmv.Ppd < ppdBound
                && (drBound is null || dr < drBound.Value)
                && (pdBound is null || pd is null || pd.Value < pdBound.Value);

        /// <summary>
        /// Turbulence intensity (%) for one location, 40 % where none can be obtained — and that
        /// fallback tags the point. An explicit TI, or one derived from the turbulent kinetic
        /// energy, is clamped to the model's 10–60 % validity.
        /// </summary>
        private static (double Ti, bool Conservative) Turbulence(IndoorComfortPointInput p, double speed)
        {
            // An explicit turbulence intensity takes precedence over a turbulent kinetic energy
            // value even when both are given.
            if (p.TurbulenceIntensityPct is { } ti) return (Math.Clamp(ti, 10d, 60d), false);   // explicit value, clamped to the model's range
            if (p.TurbulentKineticEnergy is { } k)
            {
                double tu = LocalDiscomfort.TurbulenceIntensityFromK(k, speed);
                // A NaN result from the kinetic energy falls through to the tagged 40 % fallback
                // rather than being clamped.
                if (!double.IsNaN(tu)) return (Math.Clamp(tu, 10d, 60d), false);
            }
            return (40d, true);   // nothing to go on: the conservative value, tagged explicitly
        }
    }

    /// <summary>
    /// One well-mixed room scenario: the inputs of the conservative well-mixed exposure model.
    /// </summary>
    public sealed record WellMixedScenario(
        double RoomVolumeM3,
        double EquivalentCleanAirflowLps,
        double Infectors,
        double QuantaPerHourPerInfector,
        double BreathingRateM3PerHour,
        double ExposureHours,
        double DepositionPerHour = 0.24,
        double InactivationPerHour = 0.63,
        double Susceptibles = 1d);
}
