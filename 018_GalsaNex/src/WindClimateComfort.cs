using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalsaNex;

/// <summary>
/// Classification of study probes against a comfort table using a climate table: for each probe
/// and each row, the exceedance probability of the row's test, assigned to one category.
/// </summary>
public static class WindClimateComfort
{
    /// <summary>ln 2, the zero-allowance threshold in hours per year.</summary>
    public static readonly double ZeroAllowanceHoursPerYear = Math.Log(2.0);

    /// <summary>
    /// Directional weights of the probe at direction <paramref name="direction"/> over the
    /// given study grid. Exact study directions get weight 1 on that sector and 0 elsewhere.
    /// </summary>
    public static (int A, int B, double WA, double WB) Weights(
        double[] studyDirections, double direction, bool interpolate = true)
    {
        int n = studyDirections.Length;
        if (n == 0) throw new ArgumentException("No study directions.");
        // Normalised to [0, 360), so that −10° and 350° match the same sector.
        double h = Norm(direction);

        int a = -1, b = -1;
        double da = double.MaxValue, db = double.MaxValue;
        for (int k = 0; k < n; k++)
        {
            double s = Norm(studyDirections[k]);
            // The second test catches directions one full turn apart that survive normalising,
            // such as 0 against 360.
            if (Math.Abs(s - h) < 1e-9 || Math.Abs(Math.Abs(s - h) - 360.0) < 1e-9)
                return (k, k, 1.0, 0.0);                    // exact study direction (incl. wrap-exact)
            // Each gap is measured in one rotational sense within [0, 360), so a and b are the
            // nearest study directions on either side.
            double clockwiseGap = Norm(h - s), anticlockwiseGap = Norm(s - h);
            if (clockwiseGap < da) { da = clockwiseGap; a = k; }
            if (anticlockwiseGap < db) { db = anticlockwiseGap; b = k; }
        }
        // With a single study direction, or both neighbours the same, all the weight goes to the
        // nearer one.
        if (!interpolate || a == b)
        {
            int only = da <= db ? a : b;
            return (only, only, 1.0, 0.0);
        }

        // Linear in the gap to each neighbour.
        double total = da + db;
        // Weights sum to 1, with the closer neighbour weighted more. For gaps of 10° and 30°: 0.75
        // and 0.25.
        return (a, b, 1.0 - da / total, 1.0 - db / total);
    }

    /// <summary>
    /// The double modulo maps negative input into range; for example −10 gives 350.
    /// </summary>
    static double Norm(double deg) => ((deg % 360) + 360) % 360;

    /// <summary>
    /// Exceedance of one row's test at one probe's directional weighting.
    /// </summary>
    internal static double RowExceedance(WindComfortThreshold th, WindClimatePeriod period,
        double truncation, ReadOnlySpan<double> mean, ReadOnlySpan<double> gust,
        Span<double> scratch, double peakFactor)
    {
        switch (th.Reference)
        {
            case SpeedReference.HourlyMean:
                return Exceedance(period, truncation, mean, th.UThreshold);
            case SpeedReference.Gust:
                return Exceedance(period, truncation, gust, th.UThreshold);
            case SpeedReference.MeanAndGemWorse:
                // Whichever of the two exceedances is larger.
                double meanExceedance = Exceedance(period, truncation, mean, th.UThreshold);
                for (int s = 0; s < mean.Length; s++) scratch[s] = gust[s] / 1.85;
                return Math.Max(meanExceedance,
                                Exceedance(period, truncation, scratch, th.UThreshold));
            default:
                for (int s = 0; s < mean.Length; s++)
                    scratch[s] = WindComfort.ReferenceSpeed(th.Reference, mean[s], gust[s], peakFactor);
                return Exceedance(period, truncation, scratch, th.UThreshold);
        }
    }

    /// <summary>
    /// P(V > u): the sector-probability-weighted sum of the period's per-sector Weibull
    /// survivals, with <paramref name="sectorRatios"/> the per-sector speed factors at the probe.
    /// </summary>
    public static double Exceedance(
        WindClimatePeriod period, double truncation, ReadOnlySpan<double> sectorRatios, double u)
    {
        double p = 0;
        var sectors = period.Sectors;
        for (int s = 0; s < sectors.Count; s++)
        {
            var sector = sectors[s];
            double ratio = sectorRatios[s];
            // Sectors with no probability, or a zero or negative speed ratio at the probe, add
            // nothing and never divide by zero.
            if (sector.Probability <= 0 || ratio <= 0) continue;
            // A sector without both parameters contributes nothing.
            if (sector.WeibullC is not double c || sector.WeibullK is not double k) continue;
            // The local speed exceeds u when the reference speed exceeds u / ratio. A ratio of 0.5
            // at u = 5 tests 10 m/s.
            p += sector.Probability * WindClimateWeibull.Survival(u / ratio, k, c, truncation);
        }
        return p;
    }

    /// <summary>
    /// Whether exceedance <paramref name="p"/> satisfies the row. A row with no time allowance
    /// that is not a "smaller" test compares the hours per year with
    /// <see cref="ZeroAllowanceHoursPerYear"/>.
    /// </summary>
    public static bool Satisfies(WindComfortThreshold th, double p)
    {
        // With no time allowance the row holds only once the expected hours per year pass ln 2.
        // Here 8766 is hours per year; p = 1e-4 gives about 0.88 hours, which satisfies it.
        if (th.TimeFraction <= 0 && th.Operator != ComfortOperator.Smaller)
            return p * 8766.0 > ZeroAllowanceHoursPerYear;
        return th.Operator switch
        {
            ComfortOperator.Greater => p > th.TimeFraction,
            ComfortOperator.GreaterOrEqual => p > 0 && p >= th.TimeFraction,
            _ => p < th.TimeFraction,
        };
    }

    /// <summary>
    /// Walks every row in order: the last satisfied row that is not a "smaller" test wins;
    /// otherwise the first satisfied "smaller" row; otherwise the last row of the table.
    /// </summary>
    public static WindComfortThreshold Walk(
        IReadOnlyList<WindComfortThreshold> table, ReadOnlySpan<double> exceedance)
    {
        WindComfortThreshold? firmest = null, exacting = null;
        for (int i = 0; i < table.Count; i++)
        {
            if (!Satisfies(table[i], exceedance[i])) continue;
            if (table[i].Operator == ComfortOperator.Smaller)
            {
                // the first satisfied "smaller" row is kept
                firmest ??= table[i];
            }
            else
                exacting = table[i];
        }
        // With nothing satisfied, the last row is the fallback, so the table must not be empty.
        return exacting ?? firmest ?? table[table.Count - 1];
    }

    /// <summary>
    /// Classify every study probe against the table for one annual period of the site's
    /// wind climate. Pass <see cref="AnnualPeriod.Year"/> for the annual classification.
    /// </summary>
    public static WindClimateComfortResult ClassifyAll(
        IReadOnlyList<WindComfortThreshold> table,
        WindClimate climate,
        AnnualPeriod period,
        WindSpeedRatios ratios,
        double? gustFactor = null,
        bool interpolate = true)
    {
        var row = climate.For(period);
        return Classify(table, climate, ratios, gustFactor, interpolate, (_, _) => row, row.Name);
    }

    /// <summary>
    /// Worst-season classification: safety rows are evaluated on the annual period, the other
    /// rows on each season in turn, and each probe keeps its most exposed category.
    /// </summary>
    public static WindClimateComfortResult ClassifyWorstSeason(
        IReadOnlyList<WindComfortThreshold> table,
        WindClimate climate,
        WindSpeedRatios ratios,
        double? gustFactor = null,
        bool interpolate = true)
    {
        var annual = climate.For(AnnualPeriod.Year);
        WindClimateComfortResult best = null;
        foreach (var q in new[] { AnnualPeriod.Winter, AnnualPeriod.Spring, AnnualPeriod.Summer, AnnualPeriod.Autumn })
        {
            var sp = climate.For(q);
            // per-row period: safety rows use the annual period, the others this season
            var per = Classify(table, climate, ratios, gustFactor, interpolate,
                (row, _) => IsSafetyRow(row) ? annual : sp, "Worst season");
            // The first season seeds the result, and later seasons replace it only per probe.
            if (best == null) { best = per; continue; }
            // keep the more exposed category (higher table index) per probe
            for (int j = 0; j < per.Categories.Length; j++)
            {
                if (per.Categories[j] is not WindComfortThreshold x) continue;
                // A later table index counts as more exposed. A tie keeps the earlier season, so
                // the order of seasons matters.
                if (best.Categories[j] is WindComfortThreshold y && IndexOf(table, x.Cat) <= IndexOf(table, y.Cat))
                    continue;
                best.Categories[j] = x;
                // Copies the exceedances together with the category, so that each probe row stays
                // consistent with its category.
                for (int i = 0; i < table.Count; i++) best.Exceedance[j, i] = per.Exceedance[j, i];
            }
        }
        return best;
    }

    /// <summary>Safety rows (<c>T &lt; 0.01</c>) are not season-ruled.</summary>
    public static bool IsSafetyRow(WindComfortThreshold row) =>
        row.IsSafety || row.TimeFraction < 0.01;

    static int IndexOf(IReadOnlyList<WindComfortThreshold> table, int cat)
    {
        for (int i = 0; i < table.Count; i++) if (table[i].Cat == cat) return i;
        return -1;
    }

    static WindClimateComfortResult Classify(
        IReadOnlyList<WindComfortThreshold> table, WindClimate climate, WindSpeedRatios ratios,
        double? gustFactor, bool interpolate,
        Func<WindComfortThreshold, int, WindClimatePeriod> periodOfRow, string label)
    {
        if (table == null || table.Count == 0) throw new ArgumentException("Empty comfort table.");
        if (ratios == null) throw new ArgumentNullException(nameof(ratios));

        bool needsGust = WindComfort.NeedsGust(table);
        if (needsGust && ratios.GustRatios == null)
        {
            // without gust ratios, a gust factor is required
            if (gustFactor is not > 0)
                throw new ArgumentException("The criterion tests a GUST speed, and neither TKE-based gust ratios nor a gust factor were given.");
        }

        int nSectors = climate.SectorCount;
        var directions = climate.Directions;   // the climate's own sector centres
        // One neighbour pair is computed per climate sector centre and reused across every probe
        // and row.
        var weights = directions.Select(d => Weights(ratios.Directions, d, interpolate)).ToArray();
        // Brings the probe ratios to the climate's reference height before they scale the Weibull
        // speeds.
        double hf = ratios.HeightFactor(climate.ReferenceHeightM);
        double truncation = climate.TruncationMs;

        // Probability rows are per period.
        var periods = new WindClimatePeriod[table.Count];
        // Periods are resolved once, before the parallel loop, so every worker reads the same
        // array.
        for (int i = 0; i < table.Count; i++) periods[i] = periodOfRow(table[i], i);

        double peakFactor = ratios.PeakFactor;
        int nProbes = ratios.ProbeCount;
        var categories = new WindComfortThreshold?[nProbes];
        var exceedance = new double[nProbes, table.Count];

        // Probes are independent; each worker owns its category, row of exceedance, and scratch,
        // so the result is identical to the sequential loop.
        Parallel.For(0, nProbes, p =>
        {
            // Arrays per probe avoid sharing buffers between workers.
            var mean = new double[nSectors];
            var gust = new double[nSectors];
            var scratch = new double[nSectors];
            // The sector ratios depend on the probe alone, so they are blended once for every row.
            for (int s = 0; s < nSectors; s++)
            {
                var k = weights[s];
                double Blend(double[,] r) => k.A == k.B ? r[p, k.A] : k.WA * r[p, k.A] + k.WB * r[p, k.B];
                mean[s] = hf * Blend(ratios.Ratios);
                // Gust ratios, where present, are used as they stand; otherwise the gust is the
                // mean times the gust factor.
                gust[s] = ratios.GustRatios is { } g ? hf * Blend(g) : mean[s] * gustFactor.GetValueOrDefault();
            }
            for (int t = 0; t < table.Count; t++)
                exceedance[p, t] = RowExceedance(table[t], periods[t], truncation, mean, gust, scratch, peakFactor);
            var probe = new double[table.Count];
            // Copies the row out because Walk takes a span, not a row of the 2-D array.
            for (int t = 0; t < table.Count; t++) probe[t] = exceedance[p, t];
            categories[p] = Walk(table, probe);
        });

        return new WindClimateComfortResult
        {
            Categories = categories,
            Exceedance = exceedance,
            Table = table,
            PeriodLabel = label,
        };
    }
}
